using System;

namespace Zallevia.RecordNow.Service.Domain;

/// <summary>
/// Structured outcome of resolving the caller's physical recorder (LP slot).
/// </summary>
public sealed record RecorderResolutionResult
{
    /// <summary>
    /// Gets the classified outcome of the recorder-resolution attempt.
    /// </summary>
    public RecorderResolutionOutcome Outcome { get; init; }

    /// <summary>
    /// Gets the resolved recorder identifier when available.
    /// </summary>
    public Guid? RecorderId { get; init; }

    /// <summary>
    /// Gets the resolved recorder display name when available.
    /// </summary>
    public string? RecorderName { get; init; }

    /// <summary>
    /// Gets how many enrolled LP rows matched when ambiguous.
    /// </summary>
    public int AmbiguousCount { get; init; }

    /// <summary>
    /// Creates a successful <see cref="RecorderResolutionOutcome.Resolved"/> result.
    /// </summary>
    /// <param name="id">The resolved recorder id.</param>
    /// <param name="name">The resolved recorder display name.</param>
    /// <returns>The result.</returns>
    public static RecorderResolutionResult Resolved(Guid id, string name)
        => new()
        {
            Outcome = RecorderResolutionOutcome.Resolved,
            RecorderId = id,
            RecorderName = name,
        };

    /// <summary>
    /// No physical recorder is mapped to the caller IP.
    /// </summary>
    /// <returns>The result.</returns>
    public static RecorderResolutionResult NotMapped()
        => new() { Outcome = RecorderResolutionOutcome.NotMapped };

    /// <summary>
    /// Multiple LP rows match the same IP.
    /// </summary>
    /// <param name="count">The ambiguous match count.</param>
    /// <returns>The result.</returns>
    public static RecorderResolutionResult Ambiguous(int count)
        => new()
        {
            Outcome = RecorderResolutionOutcome.AmbiguousMapping,
            AmbiguousCount = count,
        };

    /// <summary>
    /// The default recorder was used for the caller.
    /// </summary>
    /// <param name="id">The default recorder id.</param>
    /// <param name="name">The default recorder display name.</param>
    /// <returns>The result.</returns>
    public static RecorderResolutionResult DefaultRecorder(Guid id, string name)
        => new()
        {
            Outcome = RecorderResolutionOutcome.DefaultRecorder,
            RecorderId = id,
            RecorderName = name,
        };

    /// <summary>
    /// The default recorder could not be found.
    /// </summary>
    /// <returns>The result.</returns>
    public static RecorderResolutionResult DefaultRecorderMissing()
        => new() { Outcome = RecorderResolutionOutcome.DefaultRecorderMissing };

    /// <summary>
    /// Panopto discovery failed.
    /// </summary>
    /// <returns>The result.</returns>
    public static RecorderResolutionResult QueryFailed()
        => new() { Outcome = RecorderResolutionOutcome.PanoptoQueryFailed };
}

/// <summary>
/// Classified outcomes for RecordNow recorder resolution.
/// </summary>
public enum RecorderResolutionOutcome
{
    /// <summary>
    /// Caller IP maps to exactly one physical recorder.
    /// </summary>
    Resolved = 1,

    /// <summary>
    /// No physical recorder is mapped to the IP.
    /// </summary>
    NotMapped,

    /// <summary>
    /// More than one LP row matches the same IP address.
    /// </summary>
    AmbiguousMapping,

    /// <summary>
    /// The default recorder was used.
    /// </summary>
    DefaultRecorder,

    /// <summary>
    /// The default recorder could not be found.
    /// </summary>
    DefaultRecorderMissing,

    /// <summary>
    /// Panopto discovery could not complete (treated as failure, not NotMapped).
    /// </summary>
    PanoptoQueryFailed,
}
