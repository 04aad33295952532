using System;

namespace Zallevia.RecordNow.Service.Domain;

/// <summary>
/// Structured outcome of resolving the target Panopto folder for RecordNow real-Panopto start.
/// </summary>
public sealed record FolderResolutionResult
{
    /// <summary>
    /// Gets the classified outcome of the folder-resolution attempt.
    /// </summary>
    public FolderResolutionOutcome Outcome { get; init; }

    /// <summary>
    /// Gets the resolved folder identifier. Populated for Resolved and DefaultFallbackUsed.
    /// </summary>
    public Guid? FolderId { get; init; }

    /// <summary>
    /// Gets the resolved folder display name. Populated for Resolved and DefaultFallbackUsed.
    /// </summary>
    public string? FolderName { get; init; }

    /// <summary>
    /// Gets bounded diagnostic detail suitable for the start log. Must not include secrets or cookies.
    /// </summary>
    public string? DiagnosticDetail { get; init; }

    /// <summary>
    /// Creates a successful <see cref="FolderResolutionOutcome.Resolved"/> result.
    /// </summary>
    /// <param name="id">The resolved folder id.</param>
    /// <param name="name">The resolved folder name.</param>
    /// <returns>The result.</returns>
    public static FolderResolutionResult Resolved(Guid id, string name)
        => new()
        {
            Outcome = FolderResolutionOutcome.Resolved,
            FolderId = id,
            FolderName = name,
        };

    /// <summary>
    /// Creates a <see cref="FolderResolutionOutcome.DefaultFallbackUsed"/> result, flagged distinctly for diagnostics.
    /// </summary>
    /// <param name="id">The fallback folder id.</param>
    /// <param name="name">The fallback folder name.</param>
    /// <returns>The result.</returns>
    public static FolderResolutionResult DefaultFallback(Guid id, string name)
        => new()
        {
            Outcome = FolderResolutionOutcome.DefaultFallbackUsed,
            FolderId = id,
            FolderName = name,
        };

    /// <summary>
    /// Creates a <see cref="FolderResolutionOutcome.UserIdentityMissing"/> result.
    /// </summary>
    /// <returns>The result.</returns>
    public static FolderResolutionResult UserIdentityMissing()
        => new() { Outcome = FolderResolutionOutcome.UserIdentityMissing };

    /// <summary>
    /// Creates a <see cref="FolderResolutionOutcome.PersonalFolderNotFound"/> result with detail.
    /// </summary>
    /// <param name="detail">Bounded diagnostic detail, or null.</param>
    /// <returns>The result.</returns>
    public static FolderResolutionResult PersonalFolderNotFound(string? detail)
        => new() { Outcome = FolderResolutionOutcome.PersonalFolderNotFound, DiagnosticDetail = detail };

    /// <summary>
    /// Creates a <see cref="FolderResolutionOutcome.ConfigurationError"/> result with detail.
    /// </summary>
    /// <param name="detail">Bounded diagnostic detail, or null.</param>
    /// <returns>The result.</returns>
    public static FolderResolutionResult ConfigurationError(string? detail)
        => new() { Outcome = FolderResolutionOutcome.ConfigurationError, DiagnosticDetail = detail };

    /// <summary>
    /// Creates a <see cref="FolderResolutionOutcome.PanoptoLookupFailed"/> result with detail.
    /// </summary>
    /// <param name="detail">Bounded diagnostic detail, or null.</param>
    /// <returns>The result.</returns>
    public static FolderResolutionResult PanoptoLookupFailed(string? detail)
        => new() { Outcome = FolderResolutionOutcome.PanoptoLookupFailed, DiagnosticDetail = detail };
}

/// <summary>
/// Classified outcomes for target-folder resolution.
/// </summary>
public enum FolderResolutionOutcome
{
    /// <summary>
    /// The user's personal recordings folder was resolved.
    /// </summary>
    Resolved = 1,

    /// <summary>
    /// The user's identity could not be resolved.
    /// </summary>
    UserIdentityMissing = 3,

    /// <summary>
    /// The user's personal folder could not be found.
    /// </summary>
    PersonalFolderNotFound = 4,

    /// <summary>
    /// The folder-resolution configuration is unusable.
    /// </summary>
    ConfigurationError = 5,

    /// <summary>
    /// The Panopto API could not be reached or returned an error.
    /// </summary>
    PanoptoLookupFailed = 6,

    /// <summary>
    /// Resolution fell back to the default folder; flagged distinctly for diagnostics.
    /// </summary>
    DefaultFallbackUsed = 2,
}
