/*
 * Inserts one row into the AIGSG table from four caller-supplied strings, opening a fresh
 * connection from the "WorkFlow" connection string for the call. The values go in as named
 * parameters, never spliced into the SQL text. Server-side PostgreSQL errors are rethrown as
 * RepositoryException, and the connection is closed through the base class's CloseResources in a
 * finally block whether or not the insert succeeds.
 */
using Microsoft.Extensions.Logging;
using System.Text;
using LorveNo.Domain.Exceptions;
using Npgsql;
using NpgsqlTypes;
using LorveNo.Domain.Models;
using System;

namespace LorveNo.Domain.Repository.Implementation
{
    public class AIGSGRepository : NpgsqlBaseRepository, IAIGSGRepository
    {
        private readonly ILogger _logger;

        /// <summary>
        /// The logger is typed to GeolocationRepository, so its entries carry that category name
        /// rather than this class's.
        /// </summary>
        public AIGSGRepository(ILogger<GeolocationRepository> logger)
        {
            this._logger = logger;
        }

        public void Create(string propertyCode, string serialNumber, string dateTime, string geolocation)
        {
            this._logger.LogDebug("enter in: void Create(string propertyCode, string serialNumber, string dateTime, string geolocation)");
            this._logger.LogDebug("propertyCode: [{0}]", propertyCode);
            this._logger.LogDebug("serialNumber: [{0}]", serialNumber);
            this._logger.LogDebug("dateTime: [{0}]", dateTime);
            this._logger.LogDebug("geolocation: [{0}]", geolocation);
            using (var conn = new NpgsqlConnection(this.GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        // All four values are bound as parameters below, so quotes or other SQL
                        // characters in them cannot alter the statement.
                        sql.AppendLine("INSERT INTO public.\"AIGSG\" ");
                        sql.AppendLine("           (\"PropertyCode\" ");
                        sql.AppendLine("           ,\"SerialNumber\" ");
                        sql.AppendLine("           ,\"DateTime\" ");
                        sql.AppendLine("           ,\"Geolocation\") ");
                        sql.AppendLine("VALUES ");
                        sql.AppendLine("           (@propertyCode ");
                        sql.AppendLine("           ,@serialNumber ");
                        sql.AppendLine("           ,@dateTime ");
                        sql.AppendLine("           ,@geolocation); ");
                        sql.AppendLine("SELECT lastval(); ");
                        cmd.CommandText = sql.ToString();
                        cmd.Parameters.AddWithValue("propertyCode", propertyCode);
                        cmd.Parameters.AddWithValue("serialNumber", serialNumber);
                        cmd.Parameters.AddWithValue("dateTime", dateTime);
                        cmd.Parameters.AddWithValue("geolocation", geolocation);
                        // ExecuteNonQuery runs both the INSERT and the trailing SELECT lastval(),
                        // discarding the value the SELECT returns, so callers learn nothing about
                        // the new row's id.
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (PostgresException ex)
                {
                    // Only PostgresException is wrapped; any other exception, including one from
                    // conn.Open, passes through unchanged.
                    throw new RepositoryException("Erro ao inserir", ex);
                }
                finally
                {
                    // Runs after the rethrow as well, so the connection is closed on both paths
                    // before the using block disposes it.
                    CloseResources(conn);
                }
            }
            this._logger.LogDebug("exit: void Create(string propertyCode, string serialNumber, string dateTime, string geolocation)");
        }
    }
}
