/*
 * Audit log that ignores every event; share the static Instance.
 */
namespace Zallevia.RecordNow.Abstractions;

public sealed class NullAuditLog : IAuditLog
{
    public static readonly NullAuditLog Instance = new();

    public void Record(AuditEvent auditEvent)
    {
    }
}
