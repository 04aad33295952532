using Zallevia.RecordNow.Abstractions;
using Microsoft.ApplicationInsights;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Zallevia.RecordNow.Telemetry.ApplicationInsights;

/// <summary>DI registration for the backend telemetry seams.</summary>
public static class RecordNowTelemetryExtensions
{
    /// <summary>
    /// Registers the generic telemetry seams with idempotent defaults. These are safe and
    /// inert without configuration; replace them with product classes by registering before
    /// the call.
    /// When a Microsoft Application Insights <see cref="TelemetryClient"/> is registered, the
    /// default <see cref="IAuditLog"/> and <see cref="IAppMetrics"/> become Application Insights-backed.
    /// </summary>
    public static IServiceCollection AddRecordNowTelemetry(this IServiceCollection services)
    {
        // TryAdd keeps any earlier registration, so product classes registered before this call
        // win and repeat calls change nothing.
        services.TryAddSingleton<IAuditLog>(sp =>
        {
            // The client is looked up when the singleton is first resolved, not at registration,
            // so it may be registered after this call.
            var client = sp.GetService<TelemetryClient>();
            return client is null
                ? new LoggingAuditLog(sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>())
                : new AppInsightsAuditLog(client);
        });
        services.TryAddSingleton<IAppMetrics>(sp =>
        {
            var client = sp.GetService<TelemetryClient>();
            // Without a client, metrics go to the shared null instance and are dropped, while
            // audit events fall back to the application log.
            return client is null ? NullAppMetrics.Instance : new AppInsightsAppMetrics(client);
        });
        return services;
    }
}
