/*
 * Inserts one HistoryDevice row on a connection the caller has already opened; the caller owns
 * that connection and any transaction around it.
 */
using LorveNo.Domain.Models;
using Microsoft.Extensions.Logging;
using Npgsql;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    public class HistoryDeviceRepository : NpgsqlBaseRepository, IHistoryDeviceRepository
    {
        private readonly ILogger _logger;
        public HistoryDeviceRepository(ILogger<HistoryDeviceRepository> logger) => _logger = logger;

        /// <summary>
        /// Returns the same object unchanged: ExecuteScalar fetches the id from lastval() but the
        /// result is discarded, so historyDevice gains no generated id.
        /// </summary>
        public HistoryDevice Create(HistoryDevice historyDevice, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: HistoryDevice Create(HistoryDevice historyDevice, NpgsqlConnection conn)");
            _logger.LogDebug("historyDevice: [{0}]", historyDevice);
            _logger.LogDebug("conn: [{0}]", conn);

            using (var command = conn.CreateCommand())
            {
                // The constructor text ends without a newline, but the next appended line begins
                // with spaces, so the table name and the column list stay separated.
                StringBuilder query = new StringBuilder("INSERT INTO public.\"HistoryDevice\"");
                query.AppendLine("   (\"HistoryId\" ");
                query.AppendLine("   ,\"DeviceId\" ");
                query.AppendLine("   ,\"AlertDevice\" ");
                query.AppendLine("   ,\"Enabled\") ");
                query.AppendLine("VALUES ");
                query.AppendLine("   (@HistoryId ");
                query.AppendLine("   ,@DeviceId ");
                query.AppendLine("   ,@AlertDevice ");
                query.AppendLine("   ,@Enabled); ");
                query.AppendLine("SELECT lastval(); ");

                command.CommandText = query.ToString();

                command.Parameters.AddWithValue("HistoryId", historyDevice.HistoryId);
                command.Parameters.AddWithValue("DeviceId", historyDevice.DeviceId);
                // AlertDevice is stored as its enum's integer value, so renumbering that enum
                // changes what existing rows mean.
                command.Parameters.AddWithValue("AlertDevice", (int)historyDevice.AlertDevice);
                command.Parameters.AddWithValue("Enabled", historyDevice.Enabled);

                command.ExecuteScalar();
            }

            _logger.LogDebug("exit: HistoryDevice Create(HistoryDevice historyDevice, NpgsqlConnection conn)");
            _logger.LogDebug("return: [{0}]", historyDevice);
            return historyDevice;
        }
    }
}
