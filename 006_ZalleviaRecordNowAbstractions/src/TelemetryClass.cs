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
}
