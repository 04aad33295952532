/*
 * Builds timetable events from recording sessions returned by ISessionManagementService rather
 * than from a real timetable. GetEventsForRoomAsync wraps its arguments into a TimetableQuery and
 * delegates to GetEventsAsync. That method fetches the sessions in the time window, keeps those
 * whose name contains the requested location and activity text, and maps each one into a
 * TimetableEvent. Module, staff and room details are parsed from key-value pairs packed into the
 * session's ExternalId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zallevia.Panopto.Service.Interfaces.ApiWrappers;
using Zallevia.Timetable.Service.Domain;
using Zallevia.Timetable.Service.Interfaces;
using Microsoft.Extensions.Logging;
using SessionManagement;

namespace Zallevia.Timetable.Service.TimetableProviders;

public sealed class PanoptoSyntheticTimetableProvider : ITimetableService
{
    private readonly ISessionManagementService _sessions;
    private readonly ILogger<PanoptoSyntheticTimetableProvider> _log;

    public PanoptoSyntheticTimetableProvider(ISessionManagementService sessions,ILogger<PanoptoSyntheticTimetableProvider> log)
    {
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public Task<IReadOnlyList<TimetableEvent>> GetEventsAsync(
        TimetableQuery query,CancellationToken ct = default)
    {
        if (query == null) throw new ArgumentNullException(nameof(query));

        // With no bounds the window starts now and spans 20 hours; with only a start, it ends 20
        // hours after that start.
        var fromUtc = query.StartFromUtc ?? DateTime.UtcNow;
        var toUtc   = query.StartToUtc   ?? fromUtc.AddHours(20);

        if (toUtc <= fromUtc)
            throw new ArgumentException("StartToUtc must be after StartFromUtc.");

        _log.LogDebug("PanoptoSyntheticProvider querying room={Room} | [{From:O} – {To:O}]",query.LocationName ?? "(any)",fromUtc, toUtc);

        // The session call returns an array directly, so all work finishes before Task.FromResult;
        // a null array is treated as no sessions.
        var allSessions = _sessions.GetSessionsInDateRange(fromUtc, toUtc)
                          ?? Array.Empty<Session>();

        _log.LogDebug("PanoptoSyntheticProvider: {Count} real session(s) in [{From:O} – {To:O}]",allSessions.Length, fromUtc, toUtc);

        var result = new List<TimetableEvent>();

        foreach (var session in allSessions)
        {
            // Cancellation is checked once per session; the fetch above does not receive the
            // token.
            ct.ThrowIfCancellationRequested();

            if (session is null) continue;

            _log.LogDebug("  [real] '{Name}' eid='{Eid}' start={Start:O}",session.Name,session.ExternalId,session.StartTime);

            if (!MatchesQuery(session, query))
            {
                _log.LogDebug("    → excluded by MatchesQuery");
                continue;
            }

            var evt = MapToTimetableEvent(session);
            _log.LogDebug("    → included: {Start:O} – {End:O}", evt.StartUtc, evt.EndUtc);
            result.Add(evt);
        }

        _log.LogDebug("PanoptoSyntheticProvider: returning {Count} event(s)",result.Count);
        return Task.FromResult<IReadOnlyList<TimetableEvent>>(result);
    }

    
    
    public Task<IReadOnlyList<TimetableEvent>> GetEventsForRoomAsync(string roomCode,DateTime fromUtc,DateTime toUtc,CancellationToken ct = default)
    {
        var query = new TimetableQuery
        {
            LocationName = roomCode,
            StartFromUtc = fromUtc,
            StartToUtc   = toUtc
        };

        return GetEventsAsync(query, ct);
    }

    
    
    
    
    
    /// <summary>
    /// Location and activity are both matched as case-insensitive substrings of the session name;
    /// blank filters are skipped and a null name fails any non-blank one. For example, location
    /// "b12" matches "Lecture B12 Mon". Module, staff and recorder filters are ignored.
    /// </summary>
    private static bool MatchesQuery(Session s, TimetableQuery q)
    {
        if (s is null) return false;

        if (!string.IsNullOrWhiteSpace(q.LocationName))
        {
            var nameContainsLoc = s.Name?.Contains(q.LocationName, StringComparison.OrdinalIgnoreCase) == true;
            if (!nameContainsLoc) return false;
        }

        if (!string.IsNullOrWhiteSpace(q.ActivityName))
        {
            var nameContainsAct = s.Name?.Contains(q.ActivityName, StringComparison.OrdinalIgnoreCase) == true;
            if (!nameContainsAct) return false;
        }

        return true;
    }

    private static TimetableEvent MapToTimetableEvent(Session s)
    {
        // ToUniversalTime treats Unspecified-kind values as local time; a missing start becomes
        // DateTime.MinValue. Duration is read as seconds, so 3600 ends one hour after start, and a
        // missing one gives a zero-length event.
        var start = s.StartTime.HasValue ? s.StartTime.Value.ToUniversalTime() : DateTime.MinValue;
        var end   = s.Duration.HasValue ? start.AddSeconds(s.Duration.Value) : start;

        // Every mapped session gets RecordingProvision.Required and an empty RecorderName;
        // ModuleCode falls back to "N/A" while the other parsed fields fall back to empty.
        return new TimetableEvent(s.Name ?? "Panopto Session",ModuleCode:   ExtractExternalIdValue(s, "MODULE") ?? "N/A",ModuleName:   "Ad-hoc recording",ModuleCrn:    ExtractExternalIdValue(s, "CRN")  ?? string.Empty,StaffName:    ExtractExternalIdValue(s, "STAFF") ?? string.Empty,StaffUserName:ExtractExternalIdValue(s, "STAFF_UPN") ?? string.Empty,StartUtc:      start,EndUtc:        end,LocationName:  ExtractRoom(s),RecorderName:  string.Empty,RecordingProvision: RecordingProvision.Required);
    }

    /// <summary>
    /// ExternalId is read as ';'-separated pairs, with keys compared case-insensitively and the
    /// first match winning. For example, "MODULE=AB101; ROOM:B12" yields "AB101" for MODULE and
    /// "B12" for ROOM. An absent key returns null.
    /// </summary>
    private static string? ExtractExternalIdValue(Session s, string key)
    {
        if (string.IsNullOrWhiteSpace(s?.ExternalId)) return null;

        var pairs = s.ExternalId.Split(';', StringSplitOptions.RemoveEmptyEntries);
        foreach (var pair in pairs)
        {
            var trimmed = pair.Trim();
            
            var equalsIndex = trimmed.IndexOf('=');
            // '=' is tried before ':', so "CRN=1:2" yields "1:2"; whole-key equality keeps STAFF
            // from matching STAFF_UPN, and index > 0 skips empty keys.
            if (equalsIndex > 0 && trimmed[..equalsIndex].Equals(key, StringComparison.OrdinalIgnoreCase))
                return trimmed[(equalsIndex + 1)..].Trim();

            var colonIndex = trimmed.IndexOf(':');
            if (colonIndex > 0 && trimmed[..colonIndex].Equals(key, StringComparison.OrdinalIgnoreCase))
                return trimmed[(colonIndex + 1)..].Trim();
        }

        return null;
    }

    /// <summary>
    /// Blank or absent ROOM values become UNKNOWN_ROOM, so LocationName is never empty.
    /// </summary>
    private static string ExtractRoom(Session s)
    {
        var room = ExtractExternalIdValue(s, "ROOM");
        if (!string.IsNullOrWhiteSpace(room)) return room;
        return "UNKNOWN_ROOM";
    }
}
