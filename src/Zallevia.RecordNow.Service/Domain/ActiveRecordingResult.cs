using System;

namespace Zallevia.RecordNow.Service.Domain;

/// <summary>
/// Result of querying an active recording for a recorder.
/// </summary>
public sealed class ActiveRecordingResult
{
    /// <summary>
    /// Gets a value indicating whether there is an active recording.
    /// </summary>
    public bool HasActiveRecording { get; init; }

    /// <summary>
    /// Gets the session ID if there is an active recording.
    /// </summary>
    public Guid? SessionId { get; init; }

    /// <summary>
    /// Gets the session name if there is an active recording.
    /// </summary>
    public string? SessionName { get; init; }

    /// <summary>
    /// Gets the recorder ID if there is an active recording.
    /// </summary>
    public Guid? RecorderId { get; init; }

    /// <summary>
    /// Gets the room name if there is an active recording.
    /// </summary>
    public string? RoomName { get; init; }

    /// <summary>
    /// Gets the start time of the recording if there is an active recording.
    /// </summary>
    public DateTime? StartTimeUtc { get; init; }

    /// <summary>
    /// Gets the scheduled end time of the recording if there is an active recording.
    /// </summary>
    public DateTime? ScheduledEndTimeUtc { get; init; }

    /// <summary>
    /// Gets the state of the recording if there is an active recording.
    /// </summary>
    public string? State { get; init; }

    /// <summary>
    /// Gets a value indicating whether the recording can be stopped.
    /// </summary>
    public bool CanStop { get; init; }

    /// <summary>
    /// Gets a value indicating whether the recording can be paused.
    /// </summary>
    public bool CanPause { get; init; }

    /// <summary>
    /// No active recording result.
    /// </summary>
    public static ActiveRecordingResult None => new()
    {
        HasActiveRecording = false,
    };
}
