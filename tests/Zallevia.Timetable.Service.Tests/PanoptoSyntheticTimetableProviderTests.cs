/*
 * Checks PanoptoSyntheticTimetableProvider against a fake session service that returns fixed
 * sessions and records the window it was asked for. The tests cover matching sessions to a room by
 * name, the fields read from ExternalId, the defaults used when those fields are missing, and the
 * refusal of an empty window.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SessionManagement;
using Zallevia.Panopto.Service.Interfaces.ApiWrappers;
using Zallevia.Timetable.Service.Domain;
using Zallevia.Timetable.Service.TimetableProviders;

namespace Zallevia.Timetable.Service.Tests;

/// <summary>How the Panopto-backed timetable turns sessions into timetable events.</summary>
public class PanoptoSyntheticTimetableProviderTests
{
    private static readonly DateTime From = new(2026, 12, 14, 9, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task Sessions_named_for_the_room_become_required_events_with_their_external_id_values()
    {
        // Only two of the four entries come back for "lt1". The null entry must not make the call
        // throw.
        var sessions = new Sessions(
            new Session { Name = "LT1 Algorithms", ExternalId = "MODULE=CS101; STAFF:Dr Vale; ROOM:LT1", StartTime = From.AddHours(1), Duration = 3000 },
            new Session { Name = "LT10 Seminar", StartTime = From.AddHours(2) },
            new Session { Name = "B202 Lecture", StartTime = From.AddHours(3) },
            null!);
        var provider = new PanoptoSyntheticTimetableProvider(sessions, NullLogger<PanoptoSyntheticTimetableProvider>.Instance);

        var events = await provider.GetEventsForRoomAsync("lt1", From, From.AddHours(8));

        // The provider passes the window through unchanged.
        Assert.Equal((From, From.AddHours(8)), sessions.Asked);
        Assert.Equal(2, events.Count);
        // Module, staff and room come from the MODULE=, STAFF: and ROOM: parts of ExternalId. The
        // end time is start plus Duration, so 10:00 plus 3000 s gives 10:50.
        Assert.Equal(new TimetableEvent("LT1 Algorithms", "CS101", "Ad-hoc recording", "", "Dr Vale", "",
            From.AddHours(1), From.AddHours(1).AddSeconds(3000), "LT1", "", RecordingProvision.Required), events[0]);
        // A session with no ExternalId or Duration gets N/A, UNKNOWN_ROOM and an end time equal to
        // its start.
        Assert.Equal(("N/A", "UNKNOWN_ROOM", events[1].StartUtc), (events[1].ModuleCode, events[1].LocationName, events[1].EndUtc));
    }

    [Fact]
    public async Task A_window_that_ends_before_it_starts_is_refused()
    {
        var provider = new PanoptoSyntheticTimetableProvider(new Sessions(), NullLogger<PanoptoSyntheticTimetableProvider>.Instance);

        // An equal start and end is refused, not only an end that comes before the start.
        await Assert.ThrowsAsync<ArgumentException>(() => provider.GetEventsForRoomAsync("LT1", From, From));
    }

    /// <summary>
    /// Only GetSessionsInDateRange is implemented. The other members throw, so any call to them
    /// fails the test.
    /// </summary>
    private sealed class Sessions(params Session[] sessions) : ISessionManagementService
    {
        public (DateTime, DateTime) Asked { get; private set; }

        public Session[] GetSessionsInDateRange(DateTime fromUtc, DateTime toUtc)
        {
            Asked = (fromUtc, toUtc);
            return sessions;
        }

        public Session[] GetSessionById(Guid sessionId) => throw new NotSupportedException();
        public bool IsOverlap(DateTime a, DateTime b, DateTime c, DateTime d) => throw new NotSupportedException();
        public Folder? GetPersonalFolder() => throw new NotSupportedException();
        public Folder[] GetCreatorFolders(int maxResults) => throw new NotSupportedException();
        public void Dispose() { }
    }
}
