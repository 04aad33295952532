using System;

namespace Zallevia.RecordNow.Service.Domain;

/// <summary>
/// Result of querying the status of a RecordNow session.
/// </summary>
public sealed class StatusResult
{
    /// <summary>
    /// Gets the ID of the session.
    /// </summary>
    public Guid SessionId { get; init; }

    /// <summary>
    /// Gets the current state of the session.
    /// </summary>
    public RecordNowState State { get; init; }

    /// <summary>
    /// Gets the message to display to the user.
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// Gets the time the recording started.
    /// </summary>
    public DateTime? StartedAtUtc { get; init; }

    /// <summary>
    /// Gets the expected end time of the recording.
    /// </summary>
    public DateTime? ExpectedEndUtc { get; init; }

    /// <summary>
    /// Gets the elapsed time of the recording.
    /// </summary>
    public TimeSpan? Elapsed { get; init; }

    /// <summary>
    /// Gets the remaining time of the recording.
    /// </summary>
    public TimeSpan? Remaining { get; init; }

    /// <summary>
    /// Gets the conflict warning message, if any.
    /// </summary>
    public string? ConflictWarning { get; set; }

    /// <summary>
    /// Gets the log lines for the status query.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<LogLine> Log { get; init; } = System.Array.Empty<LogLine>();
}

/// <summary>
/// States of a RecordNow session.
/// </summary>
public enum RecordNowState
{
    /// <summary>
    /// The session state is unknown.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// The session is scheduled to start at a future time.
    /// </summary>
    Scheduled = 1,

    /// <summary>
    /// The session is starting.
    /// </summary>
    Starting = 2,

    /// <summary>
    /// The session is currently recording.
    /// </summary>
    Recording = 3,

    /// <summary>
    /// The session is stopping.
    /// </summary>
    Stopping = 4,

    /// <summary>
    /// The session has completed successfully.
    /// </summary>
    Completed = 5,

    /// <summary>
    /// The session has failed to start or complete.
    /// </summary>
    Failed = 6,

    /// <summary>
    /// The session was cancelled.
    /// </summary>
    Cancelled = 7,

    /// <summary>
    /// The session is in an error state.
    /// </summary>
    Error = 8,
}
