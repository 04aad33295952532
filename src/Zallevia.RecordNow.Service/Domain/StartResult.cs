using System;
using Zallevia.Panopto.Service.Domain;

namespace Zallevia.RecordNow.Service.Domain;

/// <summary>
/// Result of attempting to start a RecordNow session.
/// </summary>
public sealed class StartResult
{
    /// <summary>
    /// Gets a value indicating whether the recording start was successful.
    /// </summary>
    public bool CanStart { get; init; }

    /// <summary>
    /// Gets the failure reason if <see cref="CanStart"/> is false.
    /// </summary>
    public StartFailureReason FailureReason { get; init; }

    /// <summary>
    /// Gets the message to display to the user.
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Gets the session id if the start was successful.
    /// </summary>
    public Guid? SessionId { get; init; }

    /// <summary>
    /// Gets the session title if the start was successful.
    /// </summary>
    public string? SessionTitle { get; init; }

    /// <summary>
    /// Gets the scheduled start time of the recording.
    /// </summary>
    public DateTime? StartTimeUtc { get;  init; }

    /// <summary>
    /// Gets the scheduled end time of the recording.
    /// </summary>
    public DateTime? EndTimeUtc { get; init; }

    /// <summary>
    /// Gets the room availability decision at the time of the recording.
    /// </summary>
    public AvailabilityDecision? Availability { get; init; }

    /// <summary>
    /// Gets the amount of time that is available for the recording.
    /// </summary>
    public TimeSpan AvailableDuration { get; init; }

    /// <summary>
    /// Gets a value indicating whether the recording duration was clipped to the next booking.
    /// </summary>
    public bool IsClippedToNextBooking { get; init; }

    /// <summary>
    /// Gets the summary of the timetable booking that is blocking this recording, if present.
    /// </summary>
    public RoomBookingSummary? BlockingBooking { get; init; }

    /// <summary>
    /// Gets the summary of the next timetable booking for the room, if present.
    /// </summary>
    public RoomBookingSummary? NextBooking { get; init; }

    /// <summary>
    /// Gets the name of the physical recorder that will be used for the session.
    /// </summary>
    public string? RecorderName { get; init; }

    /// <summary>
    /// Gets the physical recorder id that will be used for the session.
    /// </summary>
    public Guid? RecorderId { get; init; }

    /// <summary>
    /// Gets the name of the target folder for the session.
    /// </summary>
    public string? FolderName { get; init; }

    /// <summary>
    /// Gets the target folder id in the panopto folder hierarchy for the session.
    /// </summary>
    public Guid? FolderId { get; init; }

    /// <summary>
    /// Gets a value indicating whether overwrite removed stale RecordNow sessions before scheduling.
    /// </summary>
    public bool OverwroteExistingSessions { get; init; }

    /// <summary>
    /// Gets the stale session external ids removed when overwrite was applied (for backup correlation).
    /// </summary>
    public string[] OverwrittenSessionExternalIds { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Gets the correlation id for tracking the start flow.
    /// </summary>
    public string CorrelationId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the log lines for the start flow.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<LogLine> Log { get; init; } = System.Array.Empty<LogLine>();
}
