using System;
using System.Threading;
using System.Threading.Tasks;
using Zallevia.RecordNow.Service.Domain;

namespace Zallevia.RecordNow.Service.Interfaces;

/// <summary>
/// Application service that implements the core logic for RecordNow.
/// </summary>
public interface IRecordNowService
{
    /// <summary>
    /// Begins a RecordNow session.
    /// </summary>
    Task<StartResult> StartAsync(StartCommand command, CancellationToken ct = default);

    /// <summary>
    /// Stops (cancels) a scheduled RecordNow session.
    /// </summary>
    Task<StopResult> StopAsync(Guid sessionId, CancellationToken ct = default);

    /// <summary>
    /// Gets the status of a RecordNow session.
    /// </summary>
    Task<StatusResult?> GetStatusAsync(Guid sessionId, CancellationToken ct = default);

    /// <summary>
    /// Gets the active recording for a recorder.
    /// </summary>
    Task<ActiveRecordingResult> GetActiveForRecorderAsync(Guid recorderId, CancellationToken ct = default);

    /// <summary>
    /// Gets the recorder id tracked for a session, if any.
    /// </summary>
    Guid? GetTrackedRecorderId(Guid sessionId);
}
