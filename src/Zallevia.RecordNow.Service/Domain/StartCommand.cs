using System;

namespace Zallevia.RecordNow.Service.Domain;

/// <summary>
/// Identifies the LP user for personal-folder resolution and session limits.
/// User identity is taken from this command, never from the recorder or the IP address.
/// </summary>
/// <remarks>
/// The recorder is identified by LP IP (request source). <see cref="RecorderId"/> is an optional relay hint for tooling.
/// </remarks>
public sealed class StartCommand
{
    /// <summary>
    /// Optional recorder hint when IP compliance is satisfied.
    /// </summary>
    public Guid? RecorderId { get; init; }

    /// <summary>
    /// Gets the username or email used to resolve the user's personal folder in Panopto.
    /// </summary>
    public string? UserId { get; init; }

    /// <summary>
    /// Gets the human display name used as a fallback when the username cannot be resolved.
    /// </summary>
    public string? DisplayName { get; init; }

    /// <summary>
    /// Gets the room number/code the user wants to book (e.g. "200A", "G2", "EAP24").
    /// </summary>
    public string RoomCode { get; init; } = string.Empty;

    /// <summary>
    /// Gets the requested duration in minutes for the recording.
    /// </summary>
    public TimeSpan RequestedDuration { get; set; }

    /// <summary>
    /// Gets the recording mode.
    /// </summary>
    public RecordingMode Mode { get; init; } = RecordingMode.ScreenAndCamera;

    /// <summary>
    /// Gets a value indicating whether a shorter duration is acceptable when the request collides with the next booking.
    /// </summary>
    public bool AllowShorterIfLimitedBySchedule { get; init; } = true;

    /// <summary>
    /// Gets the optional caller-supplied session title. When supplied, used directly; otherwise room code is used.
    /// </summary>
    public string? CustomTitle { get; init; }

    /// <summary>
    /// Gets a value indicating whether to include video in the recording.
    /// </summary>
    public bool IncludeVideo { get; init; } = true;

    /// <summary>
    /// When explicitly true (not implied by device registration alone), delete any existing Draft or Created RecordNow
    /// sessions for the same room and scheduled time before starting. Never set by the LP client; use for manual overrides only.
    /// </summary>
    public bool AllowOverwriteExisting { get; init; }

    /// <summary>
    /// Gets optional simulated source IP for testing when a configuration flag permits it.
    /// </summary>
    public string? SimulatedSourceIp { get; init; }
}
