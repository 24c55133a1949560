/*
 * Writes and reads rows of the PostgreSQL "NotifyDevice" table, which links a notification to a
 * device, a geolocation and an alert type. As in MenuRepository, each call opens a new connection
 * from the "WorkFlow" connection string and closes it in a finally block through CloseResources.
 * Create stores only the ids taken from the related objects and assigns the generated key back.
 * GetByNotifyId rebuilds a NotifyDevice from the joined Device and Area rows, filling only some
 * fields of each related object.
 */
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using Npgsql;
using System;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    public class NotifyDeviceRepository : NpgsqlBaseRepository, INotifyDeviceRepository
    {
        private readonly ILogger _logger;

        public NotifyDeviceRepository(ILogger<NotifyDeviceRepository> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// notify and its Notify, Device and Geolocation members must all be non-null, because the
        /// Id of each is read. The same instance is returned with Id set from lastval(), which
        /// reads the key generated on this connection by the insert.
        /// </summary>
        public NotifyDevice Create(NotifyDevice notify)
        {
            _logger.LogDebug("enter in: NotifyDevice Create(NotifyDevice notify)");
            _logger.LogDebug("notify: [{0}]", notify);

            using (var npgsqlConnection = new NpgsqlConnection(base.GetConnectionString("WorkFlow")))
            {
                try
                {
                    npgsqlConnection.Open();

                    using (var npgsqlCommand = npgsqlConnection.CreateCommand())
                    {
                        StringBuilder SQL = new StringBuilder("INSERT INTO public.\"NotifyDevice\" ");
                        SQL.AppendLine("   (\"NotifyId\" ");
                        SQL.AppendLine("   ,\"Type\" ");
                        SQL.AppendLine("   ,\"DeviceId\" ");
                        SQL.AppendLine("   ,\"GeolocationId\") ");
                        SQL.AppendLine("VALUES ");
                        SQL.AppendLine("   (@NotifyId ");
                        SQL.AppendLine("   ,@Type ");
                        SQL.AppendLine("   ,@DeviceId ");
                        SQL.AppendLine("   ,@GeolocationId);  ");
                        SQL.AppendLine("SELECT lastval(); ");

                        npgsqlCommand.CommandText = SQL.ToString();

                        npgsqlCommand.Parameters.AddWithValue("NotifyId", notify.Notify.Id);
                        // The enum is stored as its integer value; GetByNotifyId casts that
                        // integer back to AlertDeviceEnum, with a NULL column mapped to 0.
                        npgsqlCommand.Parameters.AddWithValue("Type", (int)notify.Type);
                        npgsqlCommand.Parameters.AddWithValue("DeviceId", notify.Device.Id);
                        npgsqlCommand.Parameters.AddWithValue("GeolocationId", notify.Geolocation.Id);

                        notify.Id = (long)npgsqlCommand.ExecuteScalar();
                    }
                }
                catch (PostgresException exception)
                {
                    // Only PostgresException is wrapped; a NullReferenceException from a missing
                    // related object propagates unchanged.
                    throw new Exceptions.RepositoryException("Erro ao tentar criar um NotifyDevice", exception);
                }
                finally
                {
                    this.CloseResources(npgsqlConnection);
                }
            }

            _logger.LogDebug("exit: NotifyDevice Create(NotifyDevice notify)");
            _logger.LogDebug("return: [{0}]", notify);
            return notify;
        }

        /// <summary>
        /// Returns null when no row has this NotifyId. If several rows match, each row read
        /// replaces the previous object, so the last row the reader yields is returned; without an
        /// ORDER BY, which row comes last is not fixed.
        /// </summary>
        public NotifyDevice GetByNotifyId(long NotifyId)
        {
            _logger.LogDebug("enter in: NotifyDevice GetByNotifyId(long NotifyId)");

            _logger.LogDebug("NotifyId: [{0}]", NotifyId);

            NotifyDevice Notify = null;

            using (var npgsqlConnection = new NpgsqlConnection(base.GetConnectionString("WorkFlow")))
            {
                try
                {
                    //abre a conexão
                    npgsqlConnection.Open();

                    //cria o comando SQL
                    using (var npgsqlCommand = npgsqlConnection.CreateCommand())
                    {
                        StringBuilder SQL = new StringBuilder();
                        SQL.AppendLine("SELECT ");
                        SQL.AppendLine("	    n.\"Id\" ");
                        SQL.AppendLine("	   ,n.\"Type\" ");
                        SQL.AppendLine("	   ,dev.\"Code\" AS DeviceCode ");
                        SQL.AppendLine("	   ,n.\"GeolocationId\" ");
                        SQL.AppendLine("	   ,n.\"AreaId\" ");
                        SQL.AppendLine("	   ,a.\"Name\" AS AreaName ");
                        SQL.AppendLine("FROM public.\"NotifyDevice\" n ");
                        // The LEFT JOINs keep the NotifyDevice row even when its area or device
                        // row is missing. Their columns then come back NULL, giving a null
                        // Area.Name and a null Device.Code, while Area.Id comes from the
                        // NotifyDevice row itself.
                        SQL.AppendLine("LEFT JOIN public.\"Area\" a ");
                        SQL.AppendLine("   ON a.\"Id\" = n.\"AreaId\"  ");
                        SQL.AppendLine("LEFT JOIN public.\"Device\" dev ");
                        SQL.AppendLine("   ON dev.\"Id\" = n.\"DeviceId\"  ");
                        SQL.AppendLine("WHERE n.\"NotifyId\" = @NotifyId ");

                        npgsqlCommand.CommandText = SQL.ToString();

                        npgsqlCommand.Parameters.AddWithValue("NotifyId", NotifyId);

                        NpgsqlDataReader reader = npgsqlCommand.ExecuteReader();

                        while (reader.Read())
                        {
                            // Related objects are created for every row but only partly filled:
                            // Device gets only Code and no Id, Geolocation gets only Id, and Area
                            // gets Id and Name. The Notify member is not set here. NULL columns
                            // become 0 or null through the same ToString and empty-string check.
                            Notify = new NotifyDevice
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Type = (Enums.AlertDeviceEnum)(string.IsNullOrEmpty(reader["Type"].ToString()) ? 0 : Convert.ToInt32(reader["Type"].ToString())),
                                Device = new Device
                                {
                                    Code = string.IsNullOrEmpty(reader["DeviceCode"].ToString()) ? null : reader["DeviceCode"].ToString()
                                },
                                Geolocation = new Geolocation
                                {
                                    Id = string.IsNullOrEmpty(reader["GeolocationId"].ToString()) ? 0 : Convert.ToInt64(reader["GeolocationId"].ToString()),
                                },
                                Area = new Area
                                {
                                    Id = string.IsNullOrEmpty(reader["AreaId"].ToString()) ? 0 : Convert.ToInt64(reader["AreaId"].ToString()),
                                    Name = string.IsNullOrEmpty(reader["AreaName"].ToString()) ? null : reader["AreaName"].ToString(),
                                }
                            };
                        }
                    }
                }
                catch (PostgresException exception)
                {
                    // The server error is kept as the inner exception of the RepositoryException.
                    throw new Exceptions.RepositoryException("Erro ao tentar obter NotifyDevice", exception);
                }
                finally
                {
                    //encerra a conexao com a base de dados
                    this.CloseResources(npgsqlConnection);
                }
            }

            _logger.LogDebug("exit: NotifyDevice GetByNotifyId(long NotifyId)");

            _logger.LogDebug("return: [{0}]", Notify);

            return Notify;
        }
    }
}
