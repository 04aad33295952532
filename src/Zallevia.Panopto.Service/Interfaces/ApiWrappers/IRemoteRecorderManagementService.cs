using RemoteRecorderManagement;
using Zallevia.Panopto.Service.Domain;

namespace Zallevia.Panopto.Service.Interfaces.ApiWrappers;

/// <summary>The recorder side of Panopto: finding recorders and booking and moving their recordings.</summary>
public interface IRemoteRecorderManagementService
{
    /// <summary>The recorder with that id, or null when Panopto does not know it.</summary>
    RemoteRecorder? GetRemoteRecorderById(Guid recorderId);

    /// <summary>The ids of the sessions booked on the recorder of that name; empty when there is none.</summary>
    Guid[] GetSessionsByRecorderName(string recorderName);

    /// <summary>Every recorder on the site, read page by page.</summary>
    Task<IReadOnlyList<RecorderInfo>> ListAllRecordersAsync(CancellationToken ct = default);

    /// <summary>
    /// Books a recording. A clash with booked sessions is a failed result; with
    /// allowOverwriteExisting, clashing sessions that have not started are deleted and the booking
    /// is tried once more.
    /// </summary>
    Task<SchedulingResult> ScheduleRecordingAsync(
        string title,
        Guid folderId,
        bool isBroadcast,
        DateTime scheduleStart,
        DateTime scheduleEnd,
        RecorderSettings[] recorderSettings,
        bool allowOverwriteExisting,
        CancellationToken ct = default);

    /// <summary>Moves a booked session's times; a refusal or a failed call is a failed result.</summary>
    Task<SchedulingResult> UpdateRecordingTimeAsync(
        Guid sessionId,
        DateTime startUtc,
        DateTime endUtc,
        CancellationToken ct = default);
}
