/*
 * Contract for handing audit events, one per call, to a recorder.
 */
namespace Zallevia.RecordNow.Abstractions;

public interface IAuditLog
{
    void Record(AuditEvent auditEvent);
}
