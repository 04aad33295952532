using System.ComponentModel.DataAnnotations;
using System.Threading.Channels;
using Zallevia.RecordNow.Abstractions;
using Zallevia.RecordNow.WebUI.Services.Launch;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Zallevia.RecordNow.WebUI.Pages;

public sealed class LaunchModel : PageModel
{
    private readonly IRecorderRegistry _recorderRegistry;
    private readonly IChallengeService _challengeService;
    private readonly IChallengeStore _challengeStore;
    private readonly ISimulationPolicy _simulationPolicy;
    private readonly LaunchFeatureOptions _featureOptions;
    private readonly IRecordNowSessionService _sessionService;
    private readonly ILogger<LaunchModel> _logger;

    public LaunchModel(
        IRecorderRegistry recorderRegistry,
        IChallengeService challengeService,
        IChallengeStore challengeStore,
        ISimulationPolicy simulationPolicy,
        LaunchFeatureOptions featureOptions,
        IRecordNowSessionService sessionService,
        ILogger<LaunchModel> logger)
    {
        _recorderRegistry = recorderRegistry;
        _challengeService = challengeService;
        _challengeStore = challengeStore;
        _simulationPolicy = simulationPolicy;
        _featureOptions = featureOptions;
        _sessionService = sessionService;
        _logger = logger;
    }

    [BindProperty]
    [Required]
    public Guid? RecorderId { get; set; }

    [BindProperty]
    [Required]
    public string Username { get; set; } = string.Empty;

    [BindProperty]
    [Required]
    public string Password { get; set; } = string.Empty;

    [BindProperty]
    public bool EnforceDeviceValidation { get; set; }

    [BindProperty]
    public bool SimulateDeviceValidation { get; set; }

    [BindProperty]
    public string? SimulatedSourceIp { get; set; }

    public bool IsManualMode { get; private set; }
    public bool SimulationAllowed { get; private set; }
    public bool DeviceValidationFeatureEnabled { get; private set; }
    public string? ValidationError { get; private set; }

    public async Task<IActionResult> OnGetAsync(CancellationToken cancellationToken)
    {
        var recorder = await _recorderRegistry.GetDefaultRecorderAsync(cancellationToken);
        if (recorder is null)
        {
            ValidationError = "No recorder has been configured for this service. Contact support.";
            return Page();
        }

        RecorderId = recorder.RecorderId;
        if (_featureOptions.ManualModeForced)
        {
            IsManualMode = true;
            ValidationError = "Direct username/password entry is currently disabled. " +
                              "Please contact support to be connected to your institution’s sign-in service.";
            return Page();
        }

        var pendingChallenge = await _challengeService.StartAsync(
            new CreateChallengeRequest { RecorderId = recorder.RecorderId },
            cancellationToken);

        var encoded = _challengeStore.Encode(pendingChallenge);
        var authorizeUrl = await _sessionService.BuildFederatedAuthorizeAsync(
            recorder.RecorderId,
            encoded,
            deviceValidationOverride: null,
            simulatedSourceIpOverride: null,
            cancellationToken);

        IsManualMode = false;
        _logger.LogRecordNowAuthenticationStarted(
            new
            {
                action = "federated_start",
                recorderId = recorder.RecorderId,
                correlationId = pendingChallenge.CorrelationId
            });

        return Redirect(authorizeUrl.ToString());
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken cancellationToken)
    {
        if (_featureOptions.ManualModeForced)
        {
            return RedirectToPage();
        }

        IsManualMode = true;
        SimulationAllowed = _simulationPolicy.AllowSimulation;
        DeviceValidationFeatureEnabled = _simulationPolicy.IsDeviceValidationEnabled;

        if (!RecorderId.HasValue || !ModelState.IsValid)
        {
            return Page();
        }

        var recorder = await _recorderRegistry.GetDefaultRecorderAsync(cancellationToken);
        if (recorder is null)
        {
            ValidationError = "No recorder has been configured for this service. Contact support.";
            return Page();
        }

        var publicSourceIp = HttpContext.GetPublicSourceIp();
        if (!_simulationPolicy.TryResolveSourceIp(SimulatedSourceIp, SimulateDeviceValidation, publicSourceIp, out var resolvedIp) ||
            !_simulationPolicy.TryResolveDeviceValidation(recorder.RequiresNetworkAuthorization, EnforceDeviceValidation, SimulateDeviceValidation, out var resolvedValidation))
        {
            ValidationError = "Supply a valid simulated source IP address before trying again.";
            return Page();
        }

        var pendingChallenge = await _challengeService.StartAsync(
            new CreateChallengeRequest
            {
                RecorderId = recorder.RecorderId,
                Username = Username,
                Password = Password,
                EnforceDeviceValidation = resolvedValidation,
                SourceIp = resolvedIp
            },
            cancellationToken);

        if (pendingChallenge.Status == ChallengeStatus.Completed)
        {
            return RedirectToPage("/Projects/Index");
        }

        var encoded = _challengeStore.Encode(pendingChallenge);
        _logger.LogRecordNowAuthenticationStarted(
            new
            {
                action = "auth_challenge_start",
                recorderId = recorder.RecorderId,
                correlationId = pendingChallenge.CorrelationId
            });

        var url = Url.Page("/Auth/Callback") ?? "/Auth/Callback";
        return Redirect($"{url}?code={Uri.EscapeDataString(encoded)}");
    }
}
