/*
 * Builds the Start page's view model from configuration, the browser launch session and the
 * current user's destination folder. OnGetAsync first copies display-only settings into
 * properties, falling back to defaults where they are missing or blank. It then requires a launch
 * context saved in session, and redirects to Launch when there is none. Only after that context
 * has been applied does it ask the folder resolver for the user's destination folder, so a missing
 * launch never triggers folder resolution.
 */
using Zallevia.RecordNow.WebUI.Auth;
using Zallevia.RecordNow.WebUI.FolderResolution;
using Zallevia.RecordNow.WebUI.Messages;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Options;

namespace Zallevia.RecordNow.WebUI.Pages;

/// <summary>
/// Razor Page model for the Start page.
/// Reads display-only configuration; no editable fields.
/// </summary>
public class RecordNowModel : PageModel
{
    /// <summary>
    /// Injected services; the constructor rejects null for each, so the page fails at construction
    /// rather than partway through OnGetAsync.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly ICurrentUserContext _currentUser;
    private readonly IRecordingDestinationFolderResolver _folderResolver;

    public string ApiBaseUrl { get; private set; } = string.Empty;
    public string RecordNowApiAuthMode { get; private set; } = "ApiKey";
    public string ApiKey { get; private set; } = string.Empty;
    public string TokenEndpoint { get; private set; } = "/auth/token";
    public int AvailabilityWarningThresholdMinutes { get; private set; } = 5;
    public int DefaultDurationMinutes { get; private set; } = 55;
    public string EnvironmentName { get; private set; } = "Unknown";
    public RecordNowMessageOptions Messages { get; }
    public string LegendRequestedLabel { get; private set; } = "Your recording";
    public string LegendScheduledLabel { get; private set; } = "Event to be recorded";
    public bool ShowDebugPanel { get; private set; }
    public string RoomCode { get; private set; } = "—";
    public string Mode { get; private set; } = "browser";
    public string TestScenario { get; private set; } = "—";
    public string MachineIdentity { get; private set; } = "—";
    public string UserUpn { get; private set; } = "—";
    public string UserDisplay { get; private set; } = "Unknown";
    public string CorrelationId { get; private set; } = "—";
    public string IssuedUtc { get; private set; } = "—";
    public string TokenStatus { get; private set; } = "none";
    /// <summary>
    /// Stays Guid.Empty until ApplyBrowserLaunchContext runs, which only happens when a launch
    /// context was found.
    /// </summary>
    public Guid RecorderId { get; private set; } = Guid.Empty;
    public string SimulatedSourceIp { get; private set; } = string.Empty;

    public bool CapabilityDisplayMode { get; private set; }
    public int ScheduleDisplayHours { get; private set; }
    public int AvailabilityRefreshIntervalSeconds { get; private set; }
    public int PreBookingBufferMinutes { get; private set; }
    public bool ShowDiagnostics { get; private set; }
    public bool EnablePauseResume { get; private set; }
    public bool ShowAvailabilitySourceChecks { get; private set; }

    public RecordNowModel(IConfiguration configuration, ICurrentUserContext currentUser, IRecordingDestinationFolderResolver folderResolver, IOptions<RecordNowMessageOptions>? messages = null)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
        _folderResolver = folderResolver ?? throw new ArgumentNullException(nameof(folderResolver));
        // The options are optional, so the page still works with default message texts when no
        // RecordNowMessageOptions are supplied.
        Messages = messages?.Value ?? new RecordNowMessageOptions();
    }

    // Room display name; currently the room code.
    public string RoomName => RoomCode;

    public int InitialStage { get; private set; }

    /// <summary>
    /// Warning shown when the user's personal destination folder could not be resolved
    /// and the recording falls back to another folder; null otherwise.
    /// </summary>
    public string? DestinationFolderWarning { get; private set; }

    /// <summary>True when the user's personal Presenter folder was resolved (friendly name shown).</summary>
    public bool PersonalFolderFound { get; private set; }

    /// <summary>Fallback "Open My Panopto Folder" location when none can be built from configuration.</summary>
    public const string DefaultPanoptoMyFolderUrl = "";

    /// <summary>Path segment after the Panopto site host.</summary>
    public const string PanoptoMyFolderPath = "Panopto/Pages/Sessions/List.aspx";

    public string DestinationFolderName { get; private set; } = string.Empty;

    /// <summary>
    /// Keeps only the scheme, host and port of the base URL and appends PanoptoMyFolderPath, so any
    /// path, query or fragment in the setting is dropped. For example, a base with a sub-path and a
    /// query on port 8443 keeps ":8443" but loses both.
    /// </summary>
    public static string BuildPanoptoMyFolderUrl(string? siteBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(siteBaseUrl))
            return string.Empty;

        // Relative URLs and schemes other than http or https give an empty result, which lets the
        // NonBlank chain in OnGetAsync fall through to the next candidate.
        if (!Uri.TryCreate(siteBaseUrl.Trim(), UriKind.Absolute, out var baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttps && baseUri.Scheme != Uri.UriSchemeHttp))
            return string.Empty;

        return $"{baseUri.GetLeftPart(UriPartial.Authority)}/{PanoptoMyFolderPath}";
    }

    public string PanoptoMyFolderUrl { get; private set; } = string.Empty;

    /// <summary>
    /// Re-checks the final URL because the direct RecordNow:PanoptoMyFolderUrl override is taken as
    /// written and never validated by BuildPanoptoMyFolderUrl.
    /// </summary>
    public bool HasPanoptoMyFolderLink =>
        Uri.TryCreate(PanoptoMyFolderUrl, UriKind.Absolute, out var u)
        && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        // Read from the process environment variable, so this value also decides the default for
        // ShowAvailabilitySourceChecks.
        EnvironmentName = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Unknown";
        ShowDebugPanel = _configuration.GetValue<bool>("RecordNow:EnableDebugPanel", false);
        ApiBaseUrl = _configuration["RecordNowApi:BaseUrl"] ?? string.Empty;
        // When unset, the API auth mode defaults to ApiKey.
        RecordNowApiAuthMode = _configuration["RecordNowApi:AuthenticationMode"] ?? "ApiKey";
        // Precedence is the explicit override, then a URL built from Panopto:BaseUrl, then
        // DefaultPanoptoMyFolderUrl. A whitespace-only value at either level counts as unset.
        PanoptoMyFolderUrl = NonBlank(
            _configuration["RecordNow:PanoptoMyFolderUrl"],
            NonBlank(BuildPanoptoMyFolderUrl(_configuration["Panopto:BaseUrl"]), DefaultPanoptoMyFolderUrl));
        // The mode is compared case-insensitively. In Entra mode the configured API key is not
        // copied onto the page at all.
        var isEntraApiMode = string.Equals(RecordNowApiAuthMode, "Entra", StringComparison.OrdinalIgnoreCase);
        ApiKey = isEntraApiMode ? string.Empty : _configuration["RecordNowApi:ApiKey"] ?? string.Empty;
        CapabilityDisplayMode = _configuration.GetValue<bool>("RecordNow:CapabilityDisplayMode", false);
        ScheduleDisplayHours = _configuration.GetValue<int>("RecordNow:ScheduleDisplayHours", 12);
        AvailabilityRefreshIntervalSeconds = _configuration.GetValue<int>("RecordNow:AvailabilityRefreshIntervalSeconds", 30);
        PreBookingBufferMinutes = _configuration.GetValue<int>("RecordNow:PreBookingBufferMinutes", 5);
        // Values from GetValue are used as read, so zero or negative numbers pass through
        // unchecked, unlike DefaultDurationMinutes below.
        AvailabilityWarningThresholdMinutes = _configuration.GetValue<int>("RecordNow:Availability:WarningThresholdMinutes", 5);
        ShowDiagnostics = _configuration.GetValue<bool>("RecordNow:ShowDiagnostics", false);
        EnablePauseResume = _configuration.GetValue<bool>("RecordNow:EnablePauseResume", false);
        var isDevelopmentEnvironment = string.Equals(EnvironmentName, "Development", StringComparison.OrdinalIgnoreCase);
        // The configured value wins if present. When it is absent, source checks are shown only in
        // Development.
        ShowAvailabilitySourceChecks = _configuration.GetValue<bool>("RecordNow:Availability:ShowSourceChecks", isDevelopmentEnvironment);

        // The property's current initializer value is the fallback, so a blank setting keeps the
        // built-in label.
        LegendRequestedLabel = NonBlank(_configuration["RecordNow:TimelineLegend:RequestedRecordingLabel"], LegendRequestedLabel);
        LegendScheduledLabel = NonBlank(_configuration["RecordNow:TimelineLegend:ScheduledRecordingLabel"], LegendScheduledLabel);

        // Keep the schedule override only if it is a positive whole number of minutes.
        // Unset or invalid → use the local default (55).
        var durationSetting = _configuration["RecordNow:DefaultDurationMinutes"];
        // With "90" the result is 90. With "0", "-5" or "abc" the positivity or parse check fails
        // and the result is 55.
        DefaultDurationMinutes =
            int.TryParse(durationSetting, out var d) && d > 0 ? d : 55;

        // Always require a valid Launch (recorder) context before showing the recording screen.
        // No fallback — RecordNow is never accessible without Launch having run first.
        var browserCtx = BrowserLaunchContextSession.Load(HttpContext.Session);
        // The configuration properties above are already set at this point, but a redirect
        // discards them unrendered.
        if (browserCtx is null)
            return RedirectToPage("/Launch");
        ApplyBrowserLaunchContext(browserCtx);

        // Runs only after the launch context check passed. It resolves for the injected current
        // user, not for the session's username.
        await ResolveDestinationFolderAsync(ct);

        return Page();
    }

    // -------------------------------------------------------------------------
    // Destination folder resolution
    // -------------------------------------------------------------------------

    private async Task ResolveDestinationFolderAsync(CancellationToken ct)
    {
        var result = await _folderResolver.ResolveAsync(_currentUser, ct);

        // friendly folder name — no raw GUID in the UI.
        DestinationFolderName = result.FolderName ?? string.Empty;
        // The warning is kept only for a fallback result; otherwise it is cleared even if the
        // resolver supplied one. PersonalFolderFound is the exact inverse of WasFallback.
        DestinationFolderWarning = result.WasFallback ? result.WarningMessage : null;
        PersonalFolderFound = !result.WasFallback;
    }

    /// <summary>
    /// Overwrites every debug-panel field, so none of the initializer placeholders survive a
    /// successful launch.
    /// </summary>
    private void ApplyBrowserLaunchContext(BrowserLaunchContext ctx)
    {
        RecorderId = ctx.RecorderId;
        UserUpn = ctx.Username;
        UserDisplay = ctx.Username;
        SimulatedSourceIp = ctx.SimulatedSourceIp ?? string.Empty;
        // Without a display name, this uses the first 8 characters of the GUID's hyphenated form.
        // For example, a GUID starting "1a2b3c4d-" shows as "1a2b3c4d…".
        RoomCode = ctx.RoomDisplayName ?? ctx.RecorderId.ToString()[..8] + "…";
        MachineIdentity = "—";
        Mode = "browser";
        TestScenario = "—";
        TokenStatus = "browser-session";
        // The "u" pattern formats CreatedUtc as stored and does no time-zone conversion of its
        // own.
        IssuedUtc = ctx.CreatedUtc.ToString("u");
        // A fresh value is generated per request: 12 hex characters taken from the GUID's "N"
        // form.
        CorrelationId = Guid.NewGuid().ToString("N")[..12];
    }

    /// <summary>
    /// Whitespace-only strings are treated the same as null or empty.
    /// </summary>
    private static string NonBlank(string? value, string fallback)
        => !string.IsNullOrWhiteSpace(value) ? value : fallback;
}
