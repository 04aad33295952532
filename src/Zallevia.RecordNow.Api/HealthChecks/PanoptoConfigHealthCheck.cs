using Zallevia.Panopto.Service.Settings;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;

namespace Zallevia.RecordNow.Api.HealthChecks;

/// <summary>
/// Confirms <see cref="PanoptoOptions"/> has every field the Panopto SOAP
/// client uses.
///
/// Fields enforced:
/// <list type="bullet">
///   <item><c>BaseUrl</c> — host the SOAP client joins request paths against.</item>
///   <item><c>RemoteRecorderManagementPath</c> — remote recorder management service path.</item>
///   <item><c>SessionManagementPath</c> — session management service path.</item>
///   <item><c>Username</c> / <c>Password</c> — credentials.</item>
/// </list>
/// </summary>
internal sealed class PanoptoConfigHealthCheck(IOptions<PanoptoOptions> options) : IHealthCheck
{
    /// <summary>
    /// Options are read once at construction, so a settings change after the check is built is not
    /// seen by it.
    /// </summary>
    private readonly PanoptoOptions _options = options.Value;

    public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken ct)
    {
        // Capacity 5 matches the five settings checked below; every gap is collected so one run
        // reports all of them.
        var missing = new List<string>(5);
        if (string.IsNullOrWhiteSpace(_options.BaseUrl))
            missing.Add("Panopto:BaseUrl");
        if (string.IsNullOrWhiteSpace(_options.RemoteRecorderManagementPath))
            missing.Add("Panopto:RemoteRecorderManagementPath");
        if (string.IsNullOrWhiteSpace(_options.SessionManagementPath))
            missing.Add("Panopto:SessionManagementPath");
        if (string.IsNullOrWhiteSpace(_options.Username))
            missing.Add("Panopto:Username");
        if (string.IsNullOrWhiteSpace(_options.Password))
            missing.Add("Panopto:Password");

        // The healthy message includes the base URL but never the username or password.
        return Task.FromResult(missing.Count > 0
            ? HealthCheckResult.Unhealthy($"Missing Panopto settings: {string.Join(", ", missing)}.")
            : HealthCheckResult.Healthy($"Panopto configured: {_options.BaseUrl}"));
    }
}
