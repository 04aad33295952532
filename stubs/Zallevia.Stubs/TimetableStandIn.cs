// Stands in for the institution's timetable REST API: a room's booked events in a window.
namespace Zallevia.Stubs;

public static class TimetableStandIn
{
    /// <summary>
    /// GET /timetable/room-events?roomCode&amp;fromUtc&amp;toUtc: the seeded events of that room that
    /// overlap the window, earliest first, shaped as CustomApiTimetableService reads them.
    /// </summary>
    public static void MapTimetable(this WebApplication app, StubData data)
        => app.MapGet("/timetable/room-events", (string? roomCode, DateTime? fromUtc, DateTime? toUtc) =>
        {
            if (string.IsNullOrWhiteSpace(roomCode) || fromUtc is not { } from || toUtc is not { } to
                || PanoptoSoapStandIn.Utc(to) <= PanoptoSoapStandIn.Utc(from))
            {
                return Results.BadRequest("roomCode, fromUtc and a later toUtc are required.");
            }

            (from, to) = (PanoptoSoapStandIn.Utc(from), PanoptoSoapStandIn.Utc(to));
            lock (data.Gate)
            {
                return Results.Ok(data.TimetableEvents
                    .Where(e => string.Equals(e.RoomCode, roomCode.Trim(), StringComparison.OrdinalIgnoreCase)
                        && e.StartUtc < to && from < e.EndUtc)
                    .OrderBy(e => e.StartUtc)
                    .Select(e => new
                    {
                        e.ActivityName, e.ModuleCode, e.ModuleName, e.ModuleCrn, e.StaffName, e.StaffUserName,
                        e.StartUtc, e.EndUtc, LocationName = e.RoomCode, e.RecorderName, e.RecordingProvision,
                    })
                    .ToList());
            }
        });
}
