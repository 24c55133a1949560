/*
 * Stores and reads per-device alert switches in the DeviceAlertPermissions table, where each row
 * is keyed by DeviceId and holds six boolean flags. Create and Delete run on a connection the
 * caller supplies and never open or close it, so the caller controls the connection's lifetime and
 * can group these writes with others. GetByDeviceId instead opens its own connection from the
 * WorkFlow connection string. All three methods bind values as named parameters and rethrow a
 * PostgresException as a new exception that carries a Portuguese message; other exceptions pass
 * through unchanged.
 */
using LorveNo.Domain.Models;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Text;
using LorveNo.Domain.Exceptions;

namespace LorveNo.Domain.Repository.Implementation
{
    public class DeviceAlertPermissionsRepository : NpgsqlBaseRepository, IDeviceAlertPermissionsRepository
    {
        private readonly ILogger _logger;

        public DeviceAlertPermissionsRepository(ILogger<DeviceAlertPermissionsRepository> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Inserts one row built from the model's seven values. conn must already be open, because
        /// nothing here opens it, and it stays open afterwards.
        /// </summary>
        public void Create(DeviceAlertPermissions deviceAlertPermissions, NpgsqlConnection conn)
        {
            _logger.LogDebug($"enter in: void Create(DeviceAlertPermissions deviceAlertPermissions, NpgsqlConnection conn)");
            _logger.LogDebug($"deviceAlertPermissions: [{deviceAlertPermissions}]");
            _logger.LogDebug($"conn: [{conn}]");
            try
            {
                using (var cmd = conn.CreateCommand())
                {
                    // Column names are double-quoted because PostgreSQL folds unquoted identifiers
                    // to lower case and these names are mixed case. The constructor's text has no
                    // newline, so the first appended line follows it on the same line after the
                    // trailing space.
                    var sql = new StringBuilder("INSERT INTO public.\"DeviceAlertPermissions\" ");
                    sql.AppendLine("   (\"DeviceId\" ");
                    sql.AppendLine("   ,\"BatteryAlert\" ");
                    sql.AppendLine("   ,\"AnimalOutAreaAlert\" ");
                    sql.AppendLine("   ,\"AnimalOutPropertyAlert\" ");
                    sql.AppendLine("   ,\"AnomalyOnDeviceAlert\"  ");
                    sql.AppendLine("   ,\"DeviceResetAlert\"  ");
                    sql.AppendLine("   ,\"FallenDeviceAlert\")  ");
                    sql.AppendLine("VALUES ");
                    sql.AppendLine("   (@DeviceId ");
                    sql.AppendLine("   ,@BatteryAlert ");
                    sql.AppendLine("   ,@AnimalOutAreaAlert ");
                    sql.AppendLine("   ,@AnimalOutPropertyAlert ");
                    sql.AppendLine("   ,@AnomalyOnDeviceAlert  ");
                    sql.AppendLine("   ,@DeviceResetAlert ");
                    sql.AppendLine("   ,@FallenDeviceAlert);");

                    cmd.CommandText = sql.ToString();
                    // The parameter names leave out the @ prefix, and Npgsql matches each one to
                    // its @-prefixed placeholder in the statement text.
                    cmd.Parameters.AddWithValue("DeviceId", deviceAlertPermissions.DeviceId);
                    cmd.Parameters.AddWithValue("BatteryAlert", deviceAlertPermissions.BatteryAlert);
                    cmd.Parameters.AddWithValue("AnimalOutAreaAlert", deviceAlertPermissions.AnimalOutAreaAlert);
                    cmd.Parameters.AddWithValue("AnimalOutPropertyAlert", deviceAlertPermissions.AnimalOutPropertyAlert);
                    cmd.Parameters.AddWithValue("AnomalyOnDeviceAlert", deviceAlertPermissions.AnomalyOnDeviceAlert);
                    cmd.Parameters.AddWithValue("DeviceResetAlert", deviceAlertPermissions.DeviceResetAlert);
                    cmd.Parameters.AddWithValue("FallenDeviceAlert", deviceAlertPermissions.FallenDeviceAlert);

                    // The INSERT returns no value worth reading, so the result is discarded and
                    // success means only that no exception was thrown.
                    cmd.ExecuteScalar();
                }
            }
            catch (PostgresException ex)
            {
                // Any server-side error, such as a constraint violation, is rethrown as a plain
                // Exception with the PostgresException kept as InnerException, not as the
                // RepositoryException that the other two methods use.
                throw new Exception("Erro ao tentar criar permissões de alerta para o dispositivo", ex);
            }

            _logger.LogDebug($"exit: void Create(DeviceAlertPermissions deviceAlertPermissions, NpgsqlConnection conn)");
        }

        /// <summary>
        /// Deletes every row whose DeviceId matches. If none match, zero rows are affected and the
        /// method returns normally.
        /// </summary>
        public void Delete(long deviceId, NpgsqlConnection conn)
        {
            _logger.LogDebug($"enter in: void Delete(long id, NpgsqlConnection conn)");
            _logger.LogDebug($"deviceId: [{deviceId}]");
            _logger.LogDebug($"conn: [{conn}]");
            try
            {
                using (var cmd = conn.CreateCommand())
                {
                    var sql = new StringBuilder("DELETE FROM public.\"DeviceAlertPermissions\" ");
                    sql.AppendLine("WHERE \"DeviceId\" = @DeviceId");

                    cmd.CommandText = sql.ToString();
                    cmd.Parameters.AddWithValue("DeviceId", deviceId);
                    cmd.ExecuteScalar();
                }
            }
            catch (PostgresException ex)
            {
                // The server error is wrapped so that callers catch RepositoryException, with the
                // PostgresException as its inner exception.
                throw new RepositoryException("Erro ao tentar remover as permissões de alertas de um dispositivo", ex);
            }

            _logger.LogDebug($"exit: void Delete(long id, NpgsqlConnection conn)");
        }

        /// <summary>
        /// Returns null when no row exists for deviceId. If several rows matched, only the first
        /// one read is mapped.
        /// </summary>
        public DeviceAlertPermissions GetByDeviceId(long deviceId)
        {
            _logger.LogDebug($"enter in: DeviceAlertPermissions GetByDeviceId(long deviceId)");
            _logger.LogDebug($"deviceId: [{deviceId}]");
            DeviceAlertPermissions deviceAlertPermissions = null;

            // Unlike Create and Delete, this method owns its connection and opens it itself.
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder("SELECT ");
                        sql.AppendLine("   d.\"BatteryAlert\" ");
                        sql.AppendLine("  ,d.\"AnimalOutAreaAlert\" ");
                        sql.AppendLine("  ,d.\"AnimalOutPropertyAlert\" ");
                        sql.AppendLine("  ,d.\"AnomalyOnDeviceAlert\"  ");
                        sql.AppendLine("  ,d.\"DeviceResetAlert\"  ");
                        sql.AppendLine("  ,d.\"FallenDeviceAlert\"  ");
                        sql.AppendLine("FROM public.\"DeviceAlertPermissions\" d ");
                        sql.AppendLine("WHERE d.\"DeviceId\" = @DeviceId ");

                        cmd.CommandText = sql.ToString();
                        cmd.Parameters.AddWithValue("DeviceId", deviceId);
                        var dr = cmd.ExecuteReader();
                        // A single Read call is enough, because at most one permission set is
                        // mapped per device.
                        if (dr.Read())
                        {
                            // Each flag is read back through its string form, for example true
                            // becomes "True" and parses back to true. A NULL column becomes an
                            // empty string, which Convert.ToBoolean rejects with FormatException,
                            // and that exception is not wrapped by the catch below.
                            deviceAlertPermissions = new DeviceAlertPermissions
                            {
                                DeviceId = deviceId,
                                BatteryAlert = Convert.ToBoolean(dr["BatteryAlert"].ToString()),
                                AnimalOutAreaAlert = Convert.ToBoolean(dr["AnimalOutAreaAlert"].ToString()),
                                AnimalOutPropertyAlert = Convert.ToBoolean(dr["AnimalOutPropertyAlert"].ToString()),
                                AnomalyOnDeviceAlert = Convert.ToBoolean(dr["AnomalyOnDeviceAlert"].ToString()),
                                DeviceResetAlert = Convert.ToBoolean(dr["DeviceResetAlert"].ToString()),
                                FallenDeviceAlert = Convert.ToBoolean(dr["FallenDeviceAlert"].ToString())
                            };
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao obter as permissões de alerta do dispositivo", ex);
                }
                finally
                {
                    // CloseResources runs on both the success path and the error path, before the
                    // using block disposes conn.
                    CloseResources(conn);
                }
            }
            _logger.LogDebug($"exit: DeviceAlertPermissions GetByDeviceId(long deviceId)");
            _logger.LogDebug($"return: [{deviceAlertPermissions}]");
            return deviceAlertPermissions;
        }
    }
}
