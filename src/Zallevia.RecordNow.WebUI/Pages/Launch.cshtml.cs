/*
 * Handles the browser launch page: it identifies the presenter either from a posted room username
 * (manual mode) or from an OpenID Connect sign-in (Entra mode), picks a recorder, and on success
 * stores a launch context in the session and redirects to /RecordNow. Both modes funnel into
 * CreateSessionOrError, which turns the resolution outcome into either that redirect or the same
 * page with ValidationError set and an audit event. The recorder comes from a simulated IP, from
 * the configured default recorder when enforcement is off, or from the device validation service
 * looking up the real source IP. Simulation is gated differently per mode: ApplySimulationContext
 * for manual posts, ShouldOfferRoomSimulation plus a session value for Entra.
 */
using System.Net;
using System.Net.Sockets;
using Zallevia.RecordNow.Abstractions;
using Zallevia.RecordNow.WebUI.Auth;
using Zallevia.RecordNow.WebUI.Messages;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Options;

namespace Zallevia.RecordNow.WebUI.Pages;

/// <summary>
/// Lightweight browser entry page. Captures a room username (manual mode) or
/// authenticates via Entra (Entra mode), resolves the recorder via the configured
/// device validation service, creates a normal browser session, and redirects to /RecordNow.
/// </summary>
public class LaunchModel : PageModel
{
    private readonly ILogger<LaunchModel> _log;
    private readonly IDeviceValidationService _deviceValidation;
    private readonly AuthenticationSettings _authSettings;
    private readonly RecordNowMessageOptions _messages;
    private readonly IWebHostEnvironment _environment;
    private readonly IAuditLog _audit;
    /// <summary>
    /// Optional; when it is not registered, manual mode accepts any non-blank username and never
    /// looks at Password.
    /// </summary>
    private readonly IPresenterSignInCheck? _signInCheck;

    /// <summary>
    /// Filled by ApplySimulationContext and copied into an empty SimulatedSourceIp on GET.
    /// </summary>
    public string DefaultSimulatedSourceIp { get; private set; } = string.Empty;

    public LaunchModel(
        ILogger<LaunchModel> log,
        IDeviceValidationService deviceValidation,
        IOptions<AuthenticationSettings> authOptions,
        IWebHostEnvironment environment,
        IOptions<RecordNowMessageOptions>? messages = null,
        IAuditLog? audit = null,
        IPresenterSignInCheck? signInCheck = null)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _deviceValidation = deviceValidation ?? throw new ArgumentNullException(nameof(deviceValidation));
        _authSettings = authOptions.Value;
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        // Messages and audit fall back to defaults so later code never has to check them for null.
        _messages = messages?.Value ?? new RecordNowMessageOptions();
        _audit = audit ?? NullAuditLog.Instance;
        _signInCheck = signInCheck;
    }

    // ── Bound state ──────────────────────────────────────────────────────────

    /// <summary>Optional pre-supplied recorder ID (query string, for testing).</summary>
    [BindProperty(SupportsGet = true)]
    public Guid? RecorderId { get; set; }

    /// <summary>Room username entered by the presenter (manual mode only).</summary>
    [BindProperty]
    public string? Username { get; set; }

    /// <summary>Optional room password (manual mode only).</summary>
    [BindProperty]
    public string? Password { get; set; }

    /// <summary>When true, resolve a personalised recorder from the actual source IP.</summary>
    [BindProperty]
    public bool EnforceDeviceValidation { get; set; }

    /// <summary>When true, resolve via the simulated IP above instead of the real source IP (non-Production only).</summary>
    [BindProperty]
    public bool SimulateDeviceValidation { get; set; }

    /// <summary>The simulated source IP entered by the presenter (used when SimulateDeviceValidation is true).</summary>
    [BindProperty]
    public string? SimulatedSourceIp { get; set; }

    /// <summary>Error message shown on the form when the request could not be completed.</summary>
    public string? ValidationError { get; private set; }

    /// <summary>Whether the device validation feature is enabled in appsettings.</summary>
    public bool DeviceValidationFeatureEnabled => _deviceValidation.IsEnabled;

    /// <summary>
    /// True when simulated device validation is available to this request:
    /// the environment is not Production, AllowSimulation is not explicitly false, and the
    /// current environment is listed in SimulationAllowedEnvironments (or that list is empty).
    /// </summary>
    public bool SimulationAllowed { get; private set; }

    /// <summary>Whether manual mode is configured (username/password form shown).</summary>
    public bool IsManualMode => _authSettings.Mode == AuthenticationMode.Manual;

    /// <summary>
    /// Whether to show the room simulation page on Entra sign-in.
    /// Only available in dev/test environments when device validation is enabled.
    /// </summary>
    private bool ShouldOfferRoomSimulation() =>
        _authSettings.Mode == AuthenticationMode.Entra
        && _deviceValidation.AllowSourceIpOverride
        && (string.Equals(_environment.EnvironmentName, "Development", StringComparison.OrdinalIgnoreCase)
            || string.Equals(_environment.EnvironmentName, "Test", StringComparison.OrdinalIgnoreCase));

    // ── Handlers ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Manual mode  : renders the sign-in form.
    /// Entra mode   : challenges the browser to Entra; on return resolves + redirects.
    /// </summary>
    public async Task<IActionResult> OnGetAsync()
    {
        // Entra mode never renders the form on GET: it challenges, redirects to room simulation,
        // or resolves straight away.
        if (_authSettings.Mode == AuthenticationMode.Entra)
            return await HandleEntraGetAsync();

        // Manual mode
        EnforceDeviceValidation = _deviceValidation.IsEnabled
            && _deviceValidation.DefaultEnforce;

        // Must run before the prefill below, which reads DefaultSimulatedSourceIp.
        ApplySimulationContext();

        if (string.IsNullOrWhiteSpace(SimulatedSourceIp))
            SimulatedSourceIp = DefaultSimulatedSourceIp;

        return Page();
    }

    /// <summary>
    /// Sets both DefaultSimulatedSourceIp and SimulationAllowed from configuration and environment
    /// every time, so calling it more than once per request is harmless.
    /// </summary>
    private void ApplySimulationContext()
    {
        // A fixed address is used when no default is configured, so the simulation field always
        // has a suggestion.
        DefaultSimulatedSourceIp = string.IsNullOrWhiteSpace(_deviceValidation.DefaultSimulatedSourceIp)
            ? "192.0.2.10"
            : _deviceValidation.DefaultSimulatedSourceIp;

        // Simulation is never allowed in Production. An empty environment allowlist
        // permits any non-Production environment.
        if (string.Equals(_environment.EnvironmentName, "Production", StringComparison.OrdinalIgnoreCase))
        {
            SimulationAllowed = false;
            return;
        }
        // A missing AllowSimulation setting counts as allowed; only an explicit false turns
        // simulation off.
        var allowSimulation = _deviceValidation.AllowSimulation ?? true;
        var allowedEnvs = _deviceValidation.SimulationAllowedEnvironments;
        // Comparison ignores case. With the list [Development, Test], env Staging gives false and
        // env test gives true; with an empty list any non-Production env passes.
        var envAllowed = allowedEnvs.Count == 0
            || allowedEnvs.Any(e => string.Equals(e, _environment.EnvironmentName, StringComparison.OrdinalIgnoreCase));
        SimulationAllowed = allowSimulation && envAllowed;
    }

    private static bool IsValidIpv4(string? ip) =>
        !string.IsNullOrWhiteSpace(ip)
        && ip.Trim().Count(c => c == '.') == 3
        && IPAddress.TryParse(ip.Trim(), out var addr)
        && addr.AddressFamily == AddressFamily.InterNetwork;

    /// <summary>
    /// Manual mode: validates credentials against stored presenter credentials, then resolves the recorder.
    /// </summary>
    public async Task<IActionResult> OnPostAsync()
    {
        // The redirect sends the browser back to GET on this page, where the Entra flow runs.
        if (_authSettings.Mode == AuthenticationMode.Entra)
            return RedirectToPage(); // Entra sends users via OnGet only

        // Manual mode
        ApplySimulationContext();
        // ApplySimulationContext has already run, so the form shown on any early return still
        // carries its simulation state.
        if (string.IsNullOrWhiteSpace(Username))
        {
            ValidationError = "Username is required.";
            return Page();
        }

        // Validate presenter credentials when configured.
        if (_signInCheck is not null)
        {
            // A null password is sent as empty; CheckAsync returns an error message to show, or
            // null when the credentials pass.
            var signInError = await _signInCheck.CheckAsync(Username.Trim(), Password ?? "", HttpContext.RequestAborted);
            if (signInError != null)
            {
                ValidationError = signInError;
                return Page();
            }
        }

        // The username is trimmed both for the check and for the session, so the two always agree.
        return await ResolveAndCreateManualSessionAsync(Username.Trim());
    }

    // ── Entra mode helpers ───────────────────────────────────────────────────

    private async Task<IActionResult> HandleEntraGetAsync()
    {
        // If the browser is not yet authenticated, challenge Entra.
        if (User.Identity?.IsAuthenticated != true)
        {
            // After sign-in the authentication middleware returns the browser to /launch, which
            // re-enters this method as an authenticated user.
            return Challenge(
                new AuthenticationProperties { RedirectUri = "/launch" },
                OpenIdConnectDefaults.AuthenticationScheme);
        }

        // Authenticated — extract UPN (preferred_username claim, falls back to email/name).
        var upn = User.FindFirst("preferred_username")?.Value
                  ?? User.FindFirst("email")?.Value
                  ?? User.Identity?.Name
                  ?? string.Empty;

        _log.LogInformation("[Launch/Entra] Authenticated user={Upn}", upn);
        // Recorded on every authenticated GET, including the return trip from the room simulation
        // page.
        _audit.Record(new AuditEvent { Name = "Auth.SignedIn", Class = TelemetryClass.Behavioural, Actor = upn, Outcome = "Success" }
            .With("Mode", "Entra"));

        // Room simulation intermediate page (dev/test only).
        // The user can enter a simulated source IP and then click Continue,
        // which posts to RoomSimulation and redirects back here.
        if (ShouldOfferRoomSimulation() && !RoomSimulationSession.IsCompleted(HttpContext.Session))
        {
            // Repeats on each GET until RoomSimulationSession reports completion for this browser
            // session.
            return RedirectToPage("/RoomSimulation");
        }

        // IsEnabled && DefaultEnforce governs Entra too, matching manual mode behaviour.
        EnforceDeviceValidation = _deviceValidation.IsEnabled && _deviceValidation.DefaultEnforce;

        // EnforceDeviceValidation must be set before this call: Entra has no form post to bind it,
        // and false would send the user to the default recorder unless room simulation applies.
        return await ResolveAndCreateEntraSessionAsync(upn);
    }

    // ── Shared resolution logic ───────────────────────────────────────────────

    private async Task<IActionResult> ResolveAndCreateManualSessionAsync(string username)
    {
        // Makes sure SimulationAllowed is set before it is checked below, whichever handler called
        // in.
        ApplySimulationContext();

        // SimulateDeviceValidation and SimulatedSourceIp come from the posted form, so they are
        // checked against SimulationAllowed rather than taken at face value.
        if (SimulateDeviceValidation)
        {
            if (!SimulationAllowed)
            {
                // Fail-closed: never accept a presenter-supplied spoofed IP outside the
                // allowed environments, even if a hostile/stale form sends it.
                _log.LogWarning(
                    "[Launch] Simulated device validation requested but NOT allowed (env={Env} allowSimulation={Allow}). Ignoring simulated IP. user={User}",
                    _environment.EnvironmentName, _deviceValidation.AllowSimulation, username);
                // Clearing the flag makes the code fall through to the real source IP path below,
                // and CreateSessionOrError then logs and words its errors as non-simulated.
                SimulateDeviceValidation = false;
            }
            else
            {
            var simIp = (SimulatedSourceIp ?? string.Empty).Trim();
            // An invalid simulated address stops here with a form error rather than falling back
            // to the real IP.
            if (!IsValidIpv4(simIp))
            {
                ValidationError = "Enter a valid IPv4 address.";
                return Page();
            }

            _log.LogInformation(
                "[Launch] SIMULATED device validation: env={Env} simulatedIp={SimulatedIp} user={User}",
                _environment.EnvironmentName, simIp, username);

            // forceIpCompliance is true regardless of the Enforce checkbox, so a simulated launch
            // always goes through the IP lookup and never the default recorder shortcut.
            var simResolution = await _deviceValidation.ResolveRecorderAsync(
                simIp, forceIpCompliance: true, HttpContext.RequestAborted);

            _log.LogInformation(
                "[Launch] SIMULATED resolution: simulatedIp={SimulatedIp} outcome={Outcome} recorderId={RecorderId} user={User}",
                simIp, simResolution.Outcome, simResolution.RecorderId, username);

            // Passing the simulated IP stores it in the launch context; the real-IP paths leave it
            // null.
            return CreateSessionOrError(simResolution, username, simulatedSourceIp: simIp);
            }
        }

        // A missing source IP becomes an empty string, which is still passed to the lookup when
        // enforcing.
        var ip = _deviceValidation.GetActualIp(HttpContext) ?? string.Empty;
        // Both the feature switch and the posted checkbox must be on. On a manual post an
        // unchecked box binds as false, so with the feature on and the box off the default
        // recorder is used.
        var effectiveEnforce = _deviceValidation.IsEnabled && EnforceDeviceValidation;

        _log.LogInformation(
            "[Launch] Recorder resolution: enforce={Enforce} sourceIp={SourceIp} user={Username}",
            effectiveEnforce, ip, username);

        RecorderResolutionResult resolution;
        if (!effectiveEnforce)
        {
            // Enforcement disabled: skip per-device lookup and go straight to the default recorder.
            var defaultId = _deviceValidation.DefaultRecorderId;
            // The empty Guid means no default recorder is configured; the presenter gets an error
            // instead of a launch.
            if (defaultId == Guid.Empty)
            {
                _log.LogWarning(
                    "[Launch] Enforcement OFF but DefaultRecorderId is not configured. user={Username}",
                    username);
                ValidationError =
                    "This PC has no room recorder set up yet. Ask your administrator to choose this room's recorder in Capture Start settings.";
                return Page();
            }
            _log.LogInformation(
                "[Launch] Enforcement OFF — using configured default recorder {DefaultRecorderId} for user={Username}",
                defaultId, username);
            // Built here from the configured id; ResolveRecorderAsync is not called on this path.
            resolution = new RecorderResolutionResult(RecorderResolutionOutcome.DefaultRecorder, defaultId);
        }
        else
        {
            // Only reached with effectiveEnforce true, so this always asks for IP compliance, the
            // same as the simulated call.
            resolution = await _deviceValidation.ResolveRecorderAsync(ip, effectiveEnforce, HttpContext.RequestAborted);
        }

        return CreateSessionOrError(resolution, username);
    }

    /// <summary>
    /// Mirrors the manual resolution, but simulation is gated by ShouldOfferRoomSimulation (Entra,
    /// source IP override allowed, Development or Test) and the IP comes from session state, not a
    /// form.
    /// </summary>
    private async Task<IActionResult> ResolveAndCreateEntraSessionAsync(string upn)
    {
        // Check if a room simulation IP was stored from the RoomSimulation intermediate page.
        if (ShouldOfferRoomSimulation())
        {
            var storedSimIp = RoomSimulationSession.GetSimulatedIp(HttpContext.Session);
            // A stored IP that is missing or not valid IPv4 is ignored without an error, and
            // resolution continues from the real source IP.
            if (!string.IsNullOrWhiteSpace(storedSimIp) && IsValidIpv4(storedSimIp))
            {
                var simIp = storedSimIp.Trim();
                // Setting these makes CreateSessionOrError log and word its errors with the
                // simulated IP.
                SimulateDeviceValidation = true;
                SimulatedSourceIp = simIp;

                _log.LogInformation(
                    "[Launch/Entra] Room simulation active: resolving via simulated IP {SimulatedIp} user={Upn}",
                    simIp, upn);

                var simResolution = await _deviceValidation.ResolveRecorderAsync(
                    simIp, forceIpCompliance: true, HttpContext.RequestAborted);
                return CreateSessionOrError(simResolution, upn, simulatedSourceIp: simIp);
            }
        }

        var ip = _deviceValidation.GetActualIp(HttpContext) ?? string.Empty;
        // EnforceDeviceValidation here is the value HandleEntraGetAsync just set from
        // configuration.
        var effectiveEnforce = _deviceValidation.IsEnabled && EnforceDeviceValidation;

        _log.LogInformation(
            "[Launch/Entra] Recorder resolution: enforce={Enforce} sourceIp={SourceIp} user={Upn}",
            effectiveEnforce, ip, upn);

        RecorderResolutionResult entraResolution;
        if (!effectiveEnforce)
        {
            var defaultId = _deviceValidation.DefaultRecorderId;
            if (defaultId == Guid.Empty)
            {
                _log.LogWarning(
                    "[Launch/Entra] No default recorder configured for user={Upn}",
                    upn);
                // The same missing-default case as manual mode, with different wording for Entra
                // users.
                ValidationError =
                    "Capture Start is not fully set up on this PC. Contact IT support — no default recorder is set.";
                return Page();
            }
            entraResolution = new RecorderResolutionResult(RecorderResolutionOutcome.DefaultRecorder, defaultId);
        }
        else
        {
            entraResolution = await _deviceValidation.ResolveRecorderAsync(
                ip, effectiveEnforce, HttpContext.RequestAborted);
        }

        return CreateSessionOrError(entraResolution, upn);
    }

    // ── Common session-creation / error handling ──────────────────────────────

    /// <summary>True when the environment is not Production (Development, Test, Staging, etc.).</summary>
    private bool IsNonProduction =>
        !string.Equals(_environment.EnvironmentName, "Production", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only Resolved and DefaultRecorder create a session and redirect; every other outcome sets
    /// ValidationError, records a Recorder.ResolutionFailed audit event carrying the outcome name,
    /// and re-renders the page.
    /// </summary>
    private IActionResult CreateSessionOrError(RecorderResolutionResult resolution, string username, string? simulatedSourceIp = null)
    {
        _log.LogInformation("[Launch] Resolution outcome={Outcome} recorderId={RecorderId} simulated={Simulated}",
            resolution.Outcome, resolution.RecorderId, SimulateDeviceValidation);

        switch (resolution.Outcome)
        {
            case RecorderResolutionOutcome.NotMapped:
                // Logs the simulated IP when simulating, otherwise asks GetActualIp again for the
                // real one.
                _log.LogWarning("[Launch] Device not mapped: sourceIp={SourceIp} simulated={Simulated} user={Username}",
                    SimulateDeviceValidation ? SimulatedSourceIp : _deviceValidation.GetActualIp(HttpContext), SimulateDeviceValidation, username);
                // The detailed simulated-IP message is shown only outside Production; otherwise
                // the presenter gets the normal device message.
                if (SimulateDeviceValidation && IsNonProduction)
                {
                    ValidationError = $"Simulated IP {SimulatedSourceIp} is not mapped to any recorder.\n\n" +
                        "Check the Recorder Mapping configuration to assign this IP to a recorder.";
                }
                else
                {
                    // Manual mode uses its fixed text, which points at the device validation
                    // checkbox; Entra mode uses the configurable NoRecorderMapping message.
                    ValidationError = IsManualMode
                        ? "This device is not registered for Capture Start in this room.\n\n" +
                          "Contact IT support to configure the room, or uncheck device validation to proceed with the test/demo recorder."
                        : _messages.NoRecorderMapping;
                }
                _audit.Record(new AuditEvent { Name = "Recorder.ResolutionFailed", Class = TelemetryClass.Operational, Actor = username, Outcome = resolution.Outcome.ToString() });
                return Page();

            case RecorderResolutionOutcome.AmbiguousMapping:
                // Logged as an error rather than a warning, since it points to a duplicate mapping
                // in configuration.
                _log.LogError("[Launch] Ambiguous LP mapping: sourceIp={SourceIp} simulated={Simulated} user={Username}",
                    SimulateDeviceValidation ? SimulatedSourceIp : _deviceValidation.GetActualIp(HttpContext), SimulateDeviceValidation, username);
                if (SimulateDeviceValidation && IsNonProduction)
                {
                    ValidationError = $"Simulated IP {SimulatedSourceIp} matches more than one recorder — this is a configuration error.\n\n" +
                        "Fix the duplicate mapping in Recorder Mapping.";
                }
                else
                {
                    ValidationError = "This device matches more than one recorder — this is a configuration error.\n\n" +
                        "Contact IT support to resolve the duplicate IP mapping.";
                }
                _audit.Record(new AuditEvent { Name = "Recorder.ResolutionFailed", Class = TelemetryClass.Operational, Actor = username, Outcome = resolution.Outcome.ToString() });
                return Page();

            case RecorderResolutionOutcome.PanoptoQueryFailed:
                _log.LogError("[Launch] Panopto query failed during recorder resolution. simulated={Simulated} sourceIp={SourceIp} user={Username}",
                    SimulateDeviceValidation, SimulateDeviceValidation ? SimulatedSourceIp : _deviceValidation.GetActualIp(HttpContext), username);
                // Non-Production environments get the technical cause; Production gets a generic
                // retry message.
                ValidationError = IsNonProduction
                    ? "The Panopto recorder service could not be contacted to look up the IP mapping.\n\n" +
                      "Check API Panopto credentials and connectivity, then try again."
                    : "The recorder could not be resolved at this time. Please try again or contact support.";
                _audit.Record(new AuditEvent { Name = "Recorder.ResolutionFailed", Class = TelemetryClass.Operational, Actor = username, Outcome = resolution.Outcome.ToString() });
                return Page();

            case RecorderResolutionOutcome.DefaultRecorderMissing:
                // This outcome can only come from the validation service, since the local
                // default-recorder path above always produces DefaultRecorder.
                _log.LogWarning("[Launch] Default recorder not configured or not found in Panopto. user={Username}", username);
                ValidationError = "The room recorder set up for this PC could not be found in Panopto. " +
                    "Ask your administrator to choose this room's recorder again in Capture Start settings.";
                _audit.Record(new AuditEvent { Name = "Recorder.ResolutionFailed", Class = TelemetryClass.Operational, Actor = username, Outcome = resolution.Outcome.ToString() });
                return Page();

            // Both success outcomes are expected to carry a RecorderId; .Value below throws if one
            // arrives without it.
            case RecorderResolutionOutcome.Resolved:
            case RecorderResolutionOutcome.DefaultRecorder:
            {
                _log.LogInformation("[Launch] Session created: username='{Username}' recorderId={RecorderId} outcome={Outcome}",
                    username, resolution.RecorderId, resolution.Outcome);

                // SimulatedSourceIp stays null unless the caller passed the simulated address.
                var ctx = new BrowserLaunchContext
                {
                    RecorderId = resolution.RecorderId!.Value,
                    Username = username,
                    CreatedUtc = DateTime.UtcNow,
                    SimulatedSourceIp = simulatedSourceIp
                };
                // Saved in session state so it outlives the redirect that follows.
                BrowserLaunchContextSession.Save(HttpContext.Session, ctx);
                _audit.Record(new AuditEvent { Name = "Recorder.Resolved", Class = TelemetryClass.Operational, Actor = username, Target = resolution.RecorderId?.ToString(), Outcome = resolution.Outcome.ToString() }
                    .With("SimulatedSourceIp", simulatedSourceIp));
                return RedirectToPage("/RecordNow");
            }

            // Any outcome not listed above, including any other enum value, is treated like an
            // unreachable API.
            case RecorderResolutionOutcome.ApiUnreachable:
            default:
                _log.LogWarning("[Launch] Recorder resolution failed (API unreachable or unrecognised response). simulated={Simulated} user={Username}",
                    SimulateDeviceValidation, username);
                // As with a failed Panopto query, only non-Production environments see the
                // technical cause.
                ValidationError = IsNonProduction
                    ? "The Capture Start service could not be reached to look up the room recorder.\n\n" +
                      "Please try again. If it keeps happening, use Copy diagnostics and contact support."
                    : "The recorder could not be resolved at this time. Please try again or contact support.";
                _audit.Record(new AuditEvent { Name = "Recorder.ResolutionFailed", Class = TelemetryClass.Operational, Actor = username, Outcome = resolution.Outcome.ToString() });
                return Page();
        }
    }
}
