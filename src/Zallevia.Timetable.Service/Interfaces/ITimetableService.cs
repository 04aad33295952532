/*
 * Contract for fetching timetable events, either by a free-form query or for one room over a time
 * window.
 */
namespace Zallevia.Timetable.Service.Interfaces;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zallevia.Timetable.Service.Domain;

public interface ITimetableService
{
    Task<IReadOnlyList<TimetableEvent>> GetEventsAsync(
        TimetableQuery query,
        CancellationToken ct = default);

    /// <summary>
    /// The custom API provider implements only this method; its GetEventsAsync always throws
    /// NotSupportedException.
    /// </summary>
    Task<IReadOnlyList<TimetableEvent>> GetEventsForRoomAsync(
        string roomCode,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken ct = default);
}
