/*
 * Reads device models from the DeviceModel table. GetById loads one model's name and GPS accuracy,
 * and GetAll lists every model's id and name sorted by name. Each method opens its own connection
 * from the WorkFlow connection string and maps reader values through their string forms. Each
 * wraps a PostgresException in a RepositoryException and passes the connection to CloseResources
 * in a finally block before the using block disposes it.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    public class DeviceModelRepository : NpgsqlBaseRepository, IDeviceModelRepository
    {
        private readonly ILogger _logger;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public DeviceModelRepository(ILogger<DeviceModelRepository> logger, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// Returns null when no row has this Id. The Id in the result is the argument, not a value
        /// read from the row.
        /// </summary>
        public DeviceModel GetById(long Id)
        {
            _logger.LogDebug($"enter in: DeviceModel GetById(long Id)");
            _logger.LogDebug($"Id: [{Id}]");
            DeviceModel deviceModel = null;

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		d.\"Name\" ");
                        sql.AppendLine("		,d.\"GPSAccuracy\" ");
                        sql.AppendLine("FROM public.\"DeviceModel\" d ");
                        sql.AppendLine("WHERE d.\"Id\" = @Id ");

                        cmd.CommandText = sql.ToString();
                        cmd.Parameters.AddWithValue("Id", Id);
                        var dr = cmd.ExecuteReader();

                        if (dr.Read())
                        {
                            // A NULL or empty Name becomes null. A NULL GPSAccuracy becomes an
                            // empty string through DBNull and maps to 0.0. Otherwise the value
                            // goes through a string, for example 2.5 becomes "2.5" and then 2.5,
                            // using the current culture for both formatting and parsing.
                            deviceModel = new DeviceModel
                            {
                                Name = string.IsNullOrEmpty(dr["Name"].ToString()) ? null : dr["Name"].ToString(),
                                Id = Id,
                                GPSAccuracy = string.IsNullOrEmpty(dr["GPSAccuracy"].ToString()) ? 0.0 : Convert.ToDouble(dr["GPSAccuracy"].ToString())
                            };
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao obter o DeviceModel", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug($"exit: DeviceModel GetById(long Id)");
            _logger.LogDebug($"return: [{deviceModel}]");
            return deviceModel;
        }

        /// <summary>
        /// Returns an empty list, not null, when the table has no rows. GPSAccuracy is not selected
        /// here, so it stays at its default value in every returned model.
        /// </summary>
        public ICollection<DeviceModel> GetAll()
        {
            _logger.LogDebug($"enter in: ICollection<Device> GetAll()");
            ICollection<DeviceModel> deviceModels = new List<DeviceModel>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		d.\"Id\" ");
                        sql.AppendLine("		,d.\"Name\" ");
                        sql.AppendLine("FROM public.\"DeviceModel\" d ");
                        // Rows come back in ascending name order, and that order is kept because
                        // List preserves insertion order.
                        sql.AppendLine("ORDER BY d.\"Name\" ASC ");

                        cmd.CommandText = sql.ToString();
                        var dr = cmd.ExecuteReader();

                        DeviceModel deviceModel = null;
                        while (dr.Read())
                        {
                            // Unlike GetById, Name is not checked for empty here, so a NULL name
                            // arrives as an empty string. Id is parsed from its string form with
                            // Convert.ToInt64.
                            deviceModel = new DeviceModel
                            {
                                Name = dr["Name"].ToString(),
                                Id = Convert.ToInt64(dr["Id"].ToString())
                            };
                            deviceModels.Add(deviceModel);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    // Only errors reported by the server are wrapped. Conversion errors thrown
                    // while mapping rows propagate unchanged.
                    throw new RepositoryException("Erro ao tentar listar os DeviceModel's", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug($"exit: ICollection<DeviceModel> GetAll()");
            _logger.LogDebug($"return: [{deviceModels}]");
            return deviceModels;
        }
    }
}
