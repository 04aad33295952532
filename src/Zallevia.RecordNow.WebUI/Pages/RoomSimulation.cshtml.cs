/*
 * Razor page that lets a user pick an IPv4 address to act as the simulated lectern source IP, or
 * drop that choice, holding it in the session through RoomSimulationSession. Every handler returns
 * 404 unless Available, which needs Entra mode, an override allowed by the device validation
 * service and a Development or Test environment. GET sends anonymous users to /Launch and
 * pre-fills the field. Continue validates, stores and redirects to /Launch, while Clear removes
 * the override and redirects there too.
 */
using Zallevia.RecordNow.WebUI.Auth;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Options;

namespace Zallevia.RecordNow.WebUI.Pages;

public class RoomSimulationModel : PageModel
{
    private readonly IDeviceValidationService _deviceValidation;
    private readonly AuthenticationSettings _authSettings;
    private readonly IWebHostEnvironment _environment;
    private readonly ILogger<RoomSimulationModel> _log;

    /// <summary>
    /// Initial fallback only; PrepareDefault overwrites it from the device validation service
    /// before the page renders.
    /// </summary>
    public string DefaultSimulatedSourceIp { get; private set; } = "192.0.2.10";

    public RoomSimulationModel(
        IDeviceValidationService deviceValidation,
        IOptions<AuthenticationSettings> authOptions,
        IWebHostEnvironment environment,
        ILogger<RoomSimulationModel> log)
    {
        _deviceValidation = deviceValidation ?? throw new ArgumentNullException(nameof(deviceValidation));
        _authSettings = authOptions.Value;
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    [BindProperty]
    public string? SimulatedSourceIp { get; set; }

    public string? ValidationError { get; private set; }

    /// <summary>Whether the override surface is reachable at all.</summary>
    public bool Available =>
        _authSettings.Mode == AuthenticationMode.Entra
        && _deviceValidation.AllowSourceIpOverride
        && IsDevelopmentOrTest;

    /// <summary>
    /// Matched case-insensitively against exact names, so "test" passes but a name such as
    /// "Testing" does not.
    /// </summary>
    private bool IsDevelopmentOrTest =>
        string.Equals(_environment.EnvironmentName, Environments.Development, StringComparison.OrdinalIgnoreCase)
        || string.Equals(_environment.EnvironmentName, "Test", StringComparison.OrdinalIgnoreCase);

    public IActionResult OnGet()
    {
        if (!Available) return NotFound();

        // The override applies to the signed-in room flow — an anonymous
        // visit has nothing to simulate, so send it to the launch page instead.
        if (User.Identity?.IsAuthenticated != true)
        {
            return RedirectToPage("/Launch");
        }

        PrepareDefault();
        // Without SupportsGet, BindProperty does not bind on GET, so this normally fills from the
        // session value, then the default.
        if (string.IsNullOrWhiteSpace(SimulatedSourceIp))
        {
            SimulatedSourceIp = RoomSimulationSession.GetSimulatedIp(HttpContext.Session)
                ?? DefaultSimulatedSourceIp;
        }

        return Page();
    }

    public IActionResult OnPostContinue()
    {
        if (!Available) return NotFound();

        var value = (SimulatedSourceIp ?? string.Empty).Trim();
        // A failed value re-renders the page rather than redirecting, so the typed text and error
        // stay visible; PrepareDefault runs first because the page shows the default too.
        if (!IsValidIpv4(value))
        {
            PrepareDefault();
            ValidationError = "Enter a valid IPv4 address.";
            return Page();
        }

        RoomSimulationSession.SetSimulatedIp(HttpContext.Session, value);
        _log.LogInformation(
            "[RoomSimulation] Simulated lectern IP set to {SimulatedIp} (env={Env}) user={User}",
            value,
            _environment.EnvironmentName,
            User.Identity?.Name);

        return RedirectToPage("/Launch");
    }

    public IActionResult OnPostClear()
    {
        if (!Available) return NotFound();

        RoomSimulationSession.ClearOverride(HttpContext.Session);
        _log.LogInformation(
            "[RoomSimulation] Source-IP override cleared — using the real request IP (env={Env}) user={User}",
            _environment.EnvironmentName,
            User.Identity?.Name);

        return RedirectToPage("/Launch");
    }

    private void PrepareDefault()
    {
        // A blank or whitespace service default falls back to the same fixed address as the
        // initializer.
        DefaultSimulatedSourceIp = string.IsNullOrWhiteSpace(_deviceValidation.DefaultSimulatedSourceIp)
            ? "192.0.2.10"
            : _deviceValidation.DefaultSimulatedSourceIp;
    }

    private static bool IsValidIpv4(string ip)
    {
        if (string.IsNullOrWhiteSpace(ip))
        {
            return false;
        }

        var trimmed = ip.Trim();
        if (trimmed.Count(c => c == '.') != 3)
        {
            return false;
        }

        // The address-family check rejects IPv6 text that happens to contain three dots.
        return System.Net.IPAddress.TryParse(trimmed, out var address)
            && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
    }
}
