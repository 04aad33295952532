using System;

namespace Zallevia.RecordNow.Service.Domain;

/// <summary>
/// Result of attempting to stop a RecordNow session.
/// </summary>
public sealed class StopResult
{
    /// <summary>
    /// Gets a value indicating whether the stop attempt was successful.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Gets the message to display to the user.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>
    /// Gets the session id.
    /// </summary>
    public Guid SessionId { get; init; }

    /// <summary>
    /// Gets the time the session was stopped (UTC), when known.
    /// </summary>
    public DateTime? StoppedAtUtc { get; init; }
}
