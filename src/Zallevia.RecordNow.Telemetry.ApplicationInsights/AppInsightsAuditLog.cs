/*
 * Turns an audit event into an Application Insights custom event named after it. The event's class
 * is stored under TelemetryClass, and actor, target, outcome and correlation id are added only
 * when they are not blank. A correlation id also becomes the operation id, so the event groups
 * with other telemetry from the same operation. Null events are ignored, and failures are
 * swallowed.
 */
using Zallevia.RecordNow.Abstractions;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;

namespace Zallevia.RecordNow.Telemetry.ApplicationInsights;

/// <summary>
/// <see cref="IAuditLog"/> over an Application Insights <see cref="TelemetryClient"/>.
/// Swapped in when a <see cref="TelemetryClient"/> is registered; otherwise
/// the logging-backed default is used.
/// </summary>
public sealed class AppInsightsAuditLog : IAuditLog
{
    private readonly TelemetryClient _client;

    public AppInsightsAuditLog(TelemetryClient client) => _client = client;

    public void Record(AuditEvent e)
    {
        if (e is null)
        {
            return;
        }

        try
        {
            var telemetry = new EventTelemetry(e.Name);
            var props = telemetry.Properties;
            props["TelemetryClass"] = e.Class.ToString();
            if (!string.IsNullOrWhiteSpace(e.Actor))
            {
                props["Actor"] = e.Actor;
            }

            if (!string.IsNullOrWhiteSpace(e.Target))
            {
                props["Target"] = e.Target;
            }

            if (!string.IsNullOrWhiteSpace(e.Outcome))
            {
                props["Outcome"] = e.Outcome;
            }

            if (!string.IsNullOrWhiteSpace(e.CorrelationId))
            {
                props["CorrelationId"] = e.CorrelationId;
                telemetry.Context.Operation.Id = e.CorrelationId;
            }

            // Custom properties are copied last, so a key such as Actor or TelemetryClass in
            // e.Properties overwrites the value set above.
            foreach (var kv in e.Properties)
            {
                props[kv.Key] = kv.Value;
            }

            _client.TrackEvent(telemetry);
        }
        catch
        {
            // Telemetry must never break the host.
        }
    }
}
