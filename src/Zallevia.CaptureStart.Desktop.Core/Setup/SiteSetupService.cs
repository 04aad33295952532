/*
 * Turns a typed address into a normalised base URL, asks ISiteChecker whether it is Panopto, and
 * stores it only on a Panopto outcome. Every failure is both written to the error log with a code
 * and returned as a failed DirectoryResult. Saving loads the current settings, changes one field
 * and saves them, so the other settings are kept.
 */
using Microsoft.Extensions.Logging;
using Zallevia.CaptureStart.Desktop.Core.Diagnostics;
using Zallevia.CaptureStart.Desktop.Core.Panopto;
using Zallevia.CaptureStart.Desktop.Core.Settings;

namespace Zallevia.CaptureStart.Desktop.Core.Setup;

/// <summary>
/// Saves the Panopto site, but only once <see cref="ISiteChecker"/> has confirmed it: the address is
/// tidied to an absolute https (or http) address with a trailing slash, checked, then stored.
/// </summary>
public sealed class SiteSetupService
{
    public const string NotAnAddress = "Enter the address of your Panopto site, for example https://yourschool.hosted.panopto.com.";

    private readonly ISiteChecker _checker;
    private readonly ISettingsStore _settings;
    private readonly IErrorLog _errors;
    private readonly ILogger<SiteSetupService> _log;

    public SiteSetupService(ISiteChecker checker, ISettingsStore settings, IErrorLog errors, ILogger<SiteSetupService> log)
    {
        _checker = checker;
        _settings = settings;
        _errors = errors;
        _log = log;
    }

    /// <summary>The confirmed, saved address, or why it was not saved.</summary>
    public async Task<DirectoryResult<string>> SaveAsync(string? address, CancellationToken ct = default)
    {
        var text = (address ?? "").Trim();
        if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var site) || site.Scheme is not ("https" or "http") || site.Host.Length == 0)
        {
            _errors.Record(NotAnAddress, ErrorCodes.SiteUnreachable);
            return DirectoryResult<string>.Fail(NotAnAddress, ErrorCodes.SiteUnreachable);
        }

        var baseUrl = site.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/";
        var check = await _checker.CheckAsync(baseUrl, ct);
        _log.LogInformation("Site check of {Site}: {Outcome}.", baseUrl, check.Outcome);
        if (check.Outcome != SiteCheckOutcome.Panopto)
        {
            // Any outcome other than NotPanopto, including Unreachable, is recorded as
            // SiteUnreachable.
            var code = check.Outcome == SiteCheckOutcome.NotPanopto ? ErrorCodes.SiteNotPanopto : ErrorCodes.SiteUnreachable;
            _errors.Record(check.Message, code);
            return DirectoryResult<string>.Fail(check.Message, code);
        }

        var settings = _settings.Load();
        settings.PanoptoBaseUrl = baseUrl;
        _settings.Save(settings);
        return DirectoryResult<string>.Success(baseUrl);
    }
}
