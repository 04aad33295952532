using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Zallevia.RecordNow.Api.Telemetry;

/// <summary>
/// Drops telemetry items produced by the container-app readiness probe so the
/// frequent <c>GET /health</c> calls (one per probe interval, possibly dozens of
/// times per minute) don't flood Application Insights request counts and
/// failure rates.
///
/// <para>
/// The filter only excludes <strong>successful</strong> probe hits — non-200
/// responses (the unhealthy path) keep flowing through so availability alerts
/// still see infrastructure failures.
/// </para>
/// </summary>
internal sealed class HealthCheckTelemetryFilter : ITelemetryProcessor
{
    private readonly ITelemetryProcessor _next;

    public HealthCheckTelemetryFilter(ITelemetryProcessor next) => _next = next;

    public void Process(Microsoft.ApplicationInsights.Channel.ITelemetry item)
    {
        // Only a successful probe is dropped: the path match ignores case, and a request with no
        // URL, another path or any other response code falls through to the next processor.
        if (item is RequestTelemetry r &&
            r.Url?.AbsolutePath.Equals("/health", StringComparison.OrdinalIgnoreCase) == true &&
            r.ResponseCode == "200")
        {
            return;
        }
        // Every item that is not filtered must be passed on, or it never reaches later processors
        // or the channel.
        _next.Process(item);
    }
}
