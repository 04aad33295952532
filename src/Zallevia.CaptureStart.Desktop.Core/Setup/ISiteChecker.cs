namespace Zallevia.CaptureStart.Desktop.Core.Setup;

/// <summary>
/// Asks whether a URL is really a Panopto site before anything is saved against it.
/// The real one asks Panopto's own endpoint; the tests substitute their answer.
/// </summary>
public interface ISiteChecker
{
    /// <summary>
    /// Checks the URL and returns what a person is told: confirmed, not Panopto, or unreachable.
    /// Never throws and never stops on its own — the caller owns the cancellation, because the
    /// screen has to be able to walk away from a check that has run too long.
    /// </summary>
    Task<SiteCheckResult> CheckAsync(string baseUrl, CancellationToken ct = default);
}
