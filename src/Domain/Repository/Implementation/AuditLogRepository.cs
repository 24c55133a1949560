/*
 * Stores one audit entry in the audit_log table of the "WorkFlow" database and returns the same
 * object with its creation time and new key filled in. Create opens its own connection for each
 * call, sends the INSERT and a key lookup as one command, and reads the key back with
 * ExecuteScalar. Only PostgreSQL server errors are wrapped in a RepositoryException; any other
 * exception leaves the method unchanged.
 */
using System;
using LorveNo.Domain.Models;
using Npgsql;
using NpgsqlTypes;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using LorveNo.Domain.Exceptions;

namespace LorveNo.Domain.Repository.Implementation
{
    public class AuditLogRepository : NpgsqlBaseRepository, IAuditLogRepository
    {
        private readonly ILogger _logger;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public AuditLogRepository(ILogger<AuditLogRepository> logger, IStringLocalizer<ServiceResource> localizer) {
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// Changes the instance it is given: CreatedOn and Id are overwritten, and that same
        /// instance is returned, so callers can read the new key from either reference.
        /// </summary>
        public AuditLog Create(AuditLog auditLog) {
            _logger.LogDebug("enter in: AuditLog Create(AuditLog)");
            _logger.LogDebug("auditLog: [{0}]", auditLog);

            // The connection is opened and released inside this call, so no connection is kept
            // between calls.
            using (var conn = new NpgsqlConnection(this.GetConnectionString("WorkFlow"))) {
                try {
                    conn.Open();
                    using (var command = conn.CreateCommand()) {
                        var sql = new System.Text.StringBuilder();

                        sql.AppendLine("INSERT INTO public.\"audit_log\" ");
                        sql.AppendLine("           (\"created_on\" ");
                        sql.AppendLine("           ,\"property_id\" ");
                        sql.AppendLine("           ,\"user_id\" ");
                        sql.AppendLine("           ,\"target_type\" ");
                        sql.AppendLine("           ,\"target_id\" ");
                        sql.AppendLine("           ,\"action\" )");
                        sql.AppendLine("VALUES ");
                        sql.AppendLine("           (@CreatedOn    ");
                        sql.AppendLine("           ,@PropertyId   ");
                        sql.AppendLine("           ,@UserId       ");
                        sql.AppendLine("           ,@TargetType   ");
                        sql.AppendLine("           ,@TargetId     ");
                        sql.AppendLine("           ,@Action     );");
                        // Runs in the same command and session as the INSERT, so lastval() returns
                        // the sequence value the INSERT just drew, which becomes the new row's
                        // key.
                        sql.AppendLine("SELECT lastval(); ");

                        command.CommandText = sql.ToString();
                        
                        // The insert time comes from the local server clock at this point, and any
                        // CreatedOn the caller set is replaced.
                        auditLog.CreatedOn = DateTime.Now;

                        command.Parameters.AddWithValue("CreatedOn", NpgsqlDbType.Date).Value = auditLog.CreatedOn;
                        // A null PropertyId is sent as DBNull.Value so the column is stored as SQL
                        // NULL.
                        if (auditLog.PropertyId != null) {
                            command.Parameters.AddWithValue("PropertyId", NpgsqlDbType.Double).Value = auditLog.PropertyId;
                        } else {
                            command.Parameters.AddWithValue("PropertyId", NpgsqlDbType.Double).Value = DBNull.Value;
                        }
                        
                        // User must be set, because its Id is read here without a null check.
                        command.Parameters.AddWithValue("UserId", auditLog.User.Id);
                        command.Parameters.AddWithValue("TargetType", auditLog.TargetType);
                        command.Parameters.AddWithValue("TargetId", auditLog.TargetId);
                        // A null Action is stored as an empty string, not as NULL.
                        command.Parameters.AddWithValue("Action",  (auditLog.Action == null) ? String.Empty : auditLog.Action);
                        
                        // The INSERT gives no rows, so the first value ExecuteScalar sees is the
                        // bigint from lastval(), which is cast to long.
                        auditLog.Id = (long)command.ExecuteScalar();
                    }
                    
                } catch(PostgresException e) {
                    throw new RepositoryException("Error creating AuditLog", e);
                } finally {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: AuditLog Create(AuditLog)");
            _logger.LogDebug("return: [{0}]", auditLog);

            return auditLog;
        }
        
    }
}
