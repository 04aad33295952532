/*
 * Collects the scheduled sessions of one recorder, or of all recorders, that overlap a UTC time
 * window. Recorder names are resolved first, then each recorder's session ids are fetched and each
 * session is looked up on its own. A failed recorder or session lookup is logged and skipped, so
 * one failure does not stop the scan. Sessions without a start time are dropped, and results keep
 * the order they were found in. Cancellation is checked between recorders and between sessions,
 * while the lookups themselves run synchronously.
 */
using Microsoft.Extensions.Logging;
using Zallevia.Panopto.Service.Domain;
using Zallevia.Panopto.Service.Interfaces.ApiWrappers;
using RemoteRecorderManagement;
using SessionManagement;

namespace Zallevia.Panopto.Service;

public static class RecorderScheduleFinder
{
    public static async Task<IReadOnlyList<RecorderScheduledSession>> FindScheduleInWindowAsync(
        IRemoteRecorderManagementService recorders,
        ISessionManagementService sessions,
        Guid? recorderId,
        DateTime windowStartUtc,
        DateTime windowEndUtc,
        ILogger? log,
        CancellationToken ct = default)
    {
        var found = new List<RecorderScheduledSession>();

        var recorderNames = await ResolveRecorderNamesAsync(recorders, recorderId, ct);

        foreach (var recorderName in recorderNames)
        {
            ct.ThrowIfCancellationRequested();

            Guid[] sessionIds;
            try
            {
                sessionIds = recorders.GetSessionsByRecorderName(recorderName) ?? [];
            }
            catch (Exception ex)
            {
                log?.LogWarning(ex, "GetSessionsByRecorderName failed for recorder '{Recorder}'", recorderName);
                continue;
            }

            foreach (var sessionId in sessionIds)
            {
                ct.ThrowIfCancellationRequested();

                // A session booked on several recorders is fetched and listed once.
                if (found.Any(f => f.Id == sessionId))
                {
                    continue;
                }

                Session? session;
                try
                {
                    // Only the first element of the returned array is used; a null or empty result
                    // counts as not found and is skipped below.
                    session = (sessions.GetSessionById(sessionId) ?? []).FirstOrDefault();
                }
                catch (Exception ex)
                {
                    log?.LogWarning(ex, "GetSessionById failed for session {SessionId}", sessionId);
                    continue;
                }

                if (session?.StartTime is null)
                {
                    continue;
                }

                // Duration is in seconds, and a missing duration is taken as one hour.
                var startUtc = session.StartTime.Value.ToUniversalTime();
                var duration = session.Duration is not null
                    ? TimeSpan.FromSeconds(session.Duration.Value)
                    : TimeSpan.FromHours(1);
                var endUtc = startUtc + duration;

                // Overlap test with exclusive ends: a session ending exactly at the window start,
                // or starting exactly at the window end, is left out. For a 10:00–11:00 window,
                // 09:30–10:30 is kept but 09:00–10:00 is not.
                if (startUtc >= windowEndUtc || endUtc <= windowStartUtc)
                {
                    log?.LogDebug("[RecorderSchedule] '{Name}' {Start:O} outside window [{From:O}–{To:O}] — skipped",
                        session.Name, startUtc, windowStartUtc, windowEndUtc);
                    continue;
                }

                found.Add(new RecorderScheduledSession(
                    session.Id,
                    session.Name ?? string.Empty,
                    startUtc,
                    endUtc,
                    session.RemoteRecorderIds ?? []));
            }
        }

        return found;
    }

    public static async Task<IReadOnlyList<string>> ResolveRecorderNamesAsync(
        IRemoteRecorderManagementService recorders,
        Guid? recorderId,
        CancellationToken ct = default)
    {
        // For a specific id, the blocking lookup runs on the thread pool. An unknown recorder or a
        // blank name gives an empty list, so the finder then returns nothing.
        if (recorderId is { } specificId)
        {
            var recorder =
                await Task.Run(() => recorders.GetRemoteRecorderById(specificId), ct);
            return !string.IsNullOrWhiteSpace(recorder?.Name)
                ? [recorder!.Name]
                : [];
        }

        var all = await recorders.ListAllRecordersAsync(ct);
        // Blank names are dropped and duplicates removed because the name is what the per-recorder
        // session lookup takes.
        return all.Select(r => r.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToArray();
    }
}
