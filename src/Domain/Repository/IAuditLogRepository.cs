/*
 * Declares one operation, which writes an audit log entry and hands back the resulting AuditLog;
 * nothing here reads or removes entries.
 */
using LorveNo.Domain.Models;

namespace LorveNo.Domain.Repository
{
    public interface IAuditLogRepository
    {
        AuditLog Create(AuditLog auditLog);
    }
}
