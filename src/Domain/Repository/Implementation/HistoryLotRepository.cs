/*
 * Writes and looks up rows of the HistoryLot table, each of which ties a lot to an existing
 * History row. Both methods run on a connection the caller has already opened, so they join
 * whatever transaction the caller holds. Neither method opens, commits or closes anything. The
 * History row must be stored first, because HistoryId is read from the passed object.
 */
using LorveNo.Domain.Models;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;
using System.Data;
using System.Security.Cryptography;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    public class HistoryLotRepository : NpgsqlBaseRepository, IHistoryLotRepository
    {
        private readonly ILogger _logger;

        public HistoryLotRepository(ILogger<HistoryLotRepository> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Inserts one HistoryLot row from the lot's Id and the HistoryId. It then stores the new
        /// row's id in HistoryLotId on the same object and returns that object, so callers can pass
        /// it straight on to the supplement link insert.
        /// </summary>
        public HistoryLot CreateCommand(HistoryLot historyLot, NpgsqlConnection conn)
        {
            _logger.LogDebug($"enter in: {nameof(HistoryLot)} {nameof(CreateCommand)}({nameof(HistoryLot)} {nameof(historyLot)}, {nameof(NpgsqlConnection)} {nameof(conn)})");
            _logger.LogDebug($"{nameof(historyLot)}: [{{0}}]", historyLot);

            using (var command = conn.CreateCommand())
            {
                var builder = new StringBuilder();

                builder.AppendLine("INSERT INTO ");
                builder.AppendLine(" \tpublic.\"HistoryLot\"");
                builder.AppendLine("           (\"LotId\" ");
                builder.AppendLine("           ,\"HistoryId\" ) ");
                builder.AppendLine("VALUES ");
                builder.AppendLine("           (@lotId ");
                builder.AppendLine("           ,@historyId); ");
                // lastval() returns the value most recently taken from a sequence in this session.
                // Run right after the INSERT on the same connection, it yields the id generated
                // for the new row, and ExecuteScalar reads that single value; lastval() returns
                // bigint, which matches the cast to long.
                builder.AppendLine("SELECT lastval(); ");

                command.CommandText = builder.ToString();
                command.Parameters.AddWithValue("lotId", historyLot.Lot.Id);
                command.Parameters.AddWithValue("historyId", historyLot.HistoryId);

                historyLot.HistoryLotId = (long)command.ExecuteScalar();
            }

            _logger.LogDebug($"exit: {nameof(HistoryLot)} {nameof(CreateCommand)}({nameof(HistoryLot)} {nameof(historyLot)}, {nameof(NpgsqlConnection)} {nameof(conn)})");
            _logger.LogDebug($"return: [{{0}}]", historyLot);
            return historyLot;
        }

        /// <summary>
        /// Finds the Id of the HistoryLot row that matches both the lot and the history. When
        /// several rows match, only the first one read is returned; when none match, the result
        /// stays 0.
        /// </summary>
        public long GetIdByHistory(HistoryLot historyLot, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: long GetIdByHistoryAndLot(long lotId, long historyId, NpgsqlConnection conn)");
            _logger.LogDebug($"{nameof(historyLot)}: [{{0}}]", historyLot);
            var result = 0L;

            using (NpgsqlCommand command = conn.CreateCommand())
            {
                StringBuilder builder = new StringBuilder();

                builder.AppendLine("SELECT hl.\"Id\" FROM \"HistoryLot\" hl ");
                builder.AppendLine("WHERE hl.\"LotId\" = @LotId and hl.\"HistoryId\" = @HistoryId ");

                command.CommandText = builder.ToString();
                command.Parameters.AddWithValue("LotId", historyLot.Lot.Id);
                command.Parameters.AddWithValue("HistoryId", historyLot.HistoryId);
                command.Parameters.AddWithValue("IsCurrent", true);


                using (var reader = command.ExecuteReader(CommandBehavior.Default))
                {
                    if (reader.Read())
                    {
                        // The value is read through its text form and parsed, so a NULL Id, whose
                        // text is empty, would make long.Parse throw.
                        result = long.Parse(reader["Id"].ToString());
                    }
                }
            }
            _logger.LogDebug("exit: long GetIdByHistoryAndLot(long lotId, long historyId, NpgsqlConnection conn)");
            _logger.LogDebug($"return: [{{0}}]", result);
            return result;
        }
    }
}
