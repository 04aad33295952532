using System;

namespace Zallevia.RecordNow.Service.Domain;

/// <summary>
/// A single human-readable trace line. Step names and outcomes only — never secrets.
/// </summary>
public sealed class LogLine
{
    /// <summary>
    /// Gets the timestamp of the log event in UTC.
    /// </summary>
    public DateTime TimestampUtc { get; init; }

    /// <summary>
    /// Gets the short step label (e.g. "FindRoom", "DiscoverRecorders").
    /// </summary>
    public string Step { get; init; } = string.Empty;

    /// <summary>
    /// Gets the human-readable message.
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Gets the optional additional detail.
    /// </summary>
    public string? Detail { get; init; }
}
