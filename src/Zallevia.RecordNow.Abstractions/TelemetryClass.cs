namespace Zallevia.RecordNow.Abstractions;

/// <summary>
/// Classification of a telemetry event.
/// </summary>
public enum TelemetryClass
{
    /// <summary>
    /// LoggingAuditLog writes this class at Debug and every other class at Information.
    /// </summary>
    Diagnostic = 0,
    Audit = 1,
    Security = 2,
    Monitoring = 3,
    WorkflowProgress = 4,
    RequestDecision = 5,
    Behavioural = 6,
    Operational = 7,
}
