namespace Zallevia.CaptureStart.Desktop.Core.Setup;

/// <summary>The answer to a site check and the words a person is told about it.</summary>
public sealed record SiteCheckResult(SiteCheckOutcome Outcome, string Message);
