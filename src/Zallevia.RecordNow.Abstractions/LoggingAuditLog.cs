/*
 * Writes audit events to a logger under the fixed RecordNow.Audit category. Each event becomes one
 * log entry with its fields as message arguments. That entry is written inside a scope whose
 * dictionary carries the same fields plus the event's Properties.
 */
using Microsoft.Extensions.Logging;

namespace Zallevia.RecordNow.Abstractions;

public sealed class LoggingAuditLog : IAuditLog
{
    public const string Category = "RecordNow.Audit";

    private readonly ILogger _log;

    public LoggingAuditLog(ILoggerFactory loggerFactory)
    {
        _log = loggerFactory.CreateLogger(Category);
    }

    public void Record(AuditEvent e)
    {
        // A null event is dropped silently rather than throwing.
        if (e is null)
        {
            return;
        }

        try
        {
            using (_log.BeginScope(BuildScope(e)))
            {
                // Diagnostic events log at Debug, so they vanish wherever that level is filtered
                // out; every other class logs at Information.
                var level = e.Class == TelemetryClass.Diagnostic ? LogLevel.Debug : LogLevel.Information;
                _log.Log(
                    level,
                    "AUDIT {AuditName} class={TelemetryClass} actor={Actor} target={Target} outcome={Outcome} " +
                    "corr={CorrelationId}",
                    e.Name,
                    e.Class,
                    e.Actor,
                    e.Target,
                    e.Outcome,
                    e.CorrelationId);
            }
        }
        catch
        {
            // Audit records must never throw into a caller.
        }
    }

    /// <summary>
    /// Properties are copied last and the comparer ignores case, so a property named "actor" or
    /// "AuditName" replaces the built-in entry of that name.
    /// </summary>
    private static Dictionary<string, object> BuildScope(AuditEvent e)
    {
        var scope = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["TelemetryClass"] = e.Class.ToString(),
            ["AuditName"] = e.Name,
        };

        if (e.Actor is not null)
        {
            scope["Actor"] = e.Actor;
        }

        if (e.Target is not null)
        {
            scope["Target"] = e.Target;
        }

        if (e.Outcome is not null)
        {
            scope["Outcome"] = e.Outcome;
        }

        if (e.CorrelationId is not null)
        {
            scope["CorrelationId"] = e.CorrelationId;
        }

        foreach (var kvp in e.Properties)
        {
            scope[kvp.Key] = kvp.Value;
        }

        return scope;
    }
}
