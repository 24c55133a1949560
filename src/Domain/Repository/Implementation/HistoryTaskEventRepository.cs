/*
 * Stores task-event history entries and records which users must be told about each change. Create
 * opens its own WorkFlow connection and a transaction, then writes the shared History row through
 * IHistoryRepository. It then writes the HistoryTaskEvent link through CreateCommand, adds one
 * TaskEventHistoric row per affected user, and commits all three steps together. CreateCommand can
 * also be used alone on a caller's connection, as long as the History row already exists and
 * HistoryId is set.
 */
using System;
using System.Text;
using LorveNo.Domain.Models;
using LorveNo.Domain.Exceptions;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;
using System.Security.Cryptography;

namespace LorveNo.Domain.Repository.Implementation
{
    public class HistoryTaskEventRepository : NpgsqlBaseRepository, IHistoryTaskEventRepository
    {
        private readonly ILogger _logger;
        private readonly IHistoryRepository _historyRepository;
        public HistoryTaskEventRepository(ILogger<HistoryTaskEventRepository> logger, IHistoryRepository historyRepository)
        {
            _logger = logger;
            _historyRepository = historyRepository;
        }

        /// <summary>
        /// Inserts one HistoryTaskEvent row that ties the task event to HistoryId, with the status
        /// stored as an integer. It puts the generated id in HistoryTaskEventId on the same object
        /// before returning it.
        /// </summary>
        public HistoryTaskEvent CreateCommand(HistoryTaskEvent historyTaskEvent, NpgsqlConnection conn)
        {
            _logger.LogDebug($"enter in: {nameof(HistoryTaskEvent)} {nameof(CreateCommand)}({nameof(HistoryTaskEvent)} {nameof(historyTaskEvent)}, {nameof(NpgsqlConnection)} {nameof(conn)})");
            _logger.LogDebug($"{nameof(historyTaskEvent)}: [{{0}}]", historyTaskEvent);
            using (var command = conn.CreateCommand())
            {
                var builder = new StringBuilder();

                builder.AppendLine("INSERT INTO ");
                builder.AppendLine(" \tpublic.\"HistoryTaskEvent\"");
                builder.AppendLine("           (\"TaskEventId\" ");
                builder.AppendLine("           ,\"HistoryId\" ");
                builder.AppendLine("           ,\"Status\" ) ");
                builder.AppendLine("VALUES ");
                builder.AppendLine("           (@TaskEventId ");
                builder.AppendLine("           ,@HistoryId ");
                builder.AppendLine("           ,@Status); ");
                // lastval() returns the id the INSERT just before it generated in this session,
                // which ExecuteScalar reads as a bigint.
                builder.AppendLine("SELECT lastval(); ");

                command.CommandText = builder.ToString();
                command.Parameters.AddWithValue("TaskEventId", historyTaskEvent.TaskEvent.Id);
                command.Parameters.AddWithValue("HistoryId", historyTaskEvent.HistoryId);
                command.Parameters.AddWithValue("Status", (int)historyTaskEvent.TaskEventStatus);

                historyTaskEvent.HistoryTaskEventId = (long)command.ExecuteScalar();
            }
            _logger.LogDebug($"exit: {nameof(HistoryTaskEvent)} {nameof(CreateCommand)}({nameof(HistoryTaskEvent)} {nameof(historyTaskEvent)}, {nameof(NpgsqlConnection)} {nameof(conn)})");
            _logger.LogDebug($"return: [{{0}}]", historyTaskEvent);
            return historyTaskEvent;
        }

        public HistoryTaskEvent Create(HistoryTaskEvent historyTaskEvent)
        {
            _logger.LogDebug($"enter in: {nameof(HistoryTaskEvent)} CreateTaskEvent({nameof(HistoryTaskEvent)} {nameof(historyTaskEvent)})");
            _logger.LogDebug($"{nameof(historyTaskEvent)}: [{{0}}]", historyTaskEvent);
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            // The HistoryTaskEvent itself is passed as the History. This call
                            // fills in HistoryId, which the next CreateCommand writes into the
                            // link row, so the two calls must stay in this order.
                            _historyRepository.CreateCommand(historyTaskEvent, conn);
                            CreateCommand(historyTaskEvent, conn);

                            // The mobile sync reads TaskEventHistoric: each user the task has, or
                            // had when an event route removed its assignments, gets the change.
                            using (var command = conn.CreateCommand())
                            {
                                var builder = new StringBuilder();
                                builder.AppendLine("INSERT INTO public.\"TaskEventHistoric\" (\"TaskEventId\", \"UserId\", \"Type\", \"Date\") ");
                                // UNION removes duplicate user ids, so each user gets exactly one
                                // row per call. For example, users 4 and 7 assigned now plus user
                                // 9 found only in earlier TaskEventHistoric rows give three new
                                // rows. A task event with no users in either table inserts
                                // nothing.
                                builder.AppendLine("SELECT @TaskEventId, u.\"UserId\", @Type, @Date FROM ");
                                builder.AppendLine("   (SELECT \"UserId\" FROM public.\"TaskEventUser\" WHERE \"TaskEventId\" = @TaskEventId ");
                                builder.AppendLine("    UNION SELECT \"UserId\" FROM public.\"TaskEventHistoric\" WHERE \"TaskEventId\" = @TaskEventId) u ");

                                command.CommandText = builder.ToString();
                                command.Parameters.AddWithValue("TaskEventId", historyTaskEvent.TaskEvent.Id);
                                // Type is "D" when the new status is Deleted and "U" for every
                                // other status.
                                command.Parameters.AddWithValue("Type", historyTaskEvent.TaskEventStatus == Enums.TaskEventStatusEnum.Deleted ? "D" : "U");
                                // Date comes from the UTC clock at write time, not from
                                // History.CreatedDateTime.
                                command.Parameters.AddWithValue("Date", DateTime.UtcNow);
                                // The result of ExecuteScalar is discarded; the statement runs
                                // only for the rows it inserts.
                                command.ExecuteScalar();
                            }

                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Rolling back also removes the History and HistoryTaskEvent rows, so
                            // a failure in any step leaves no partial entry.
                            transaction.Rollback();
                            throw new RepositoryException($"Erro ao tentar criar HistoryTaskEvent", ex);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    // This handler catches PostgreSQL errors raised while opening the connection
                    // or starting the transaction.
                    throw new RepositoryException($"Erro ao tentar criar HistoryTaskEvent", ex);
                }
                finally { CloseResources(conn); }
            }
            _logger.LogDebug($"exit: {nameof(HistoryTaskEvent)} {nameof(Create)}({nameof(HistoryTaskEvent)} {nameof(historyTaskEvent)})");
            _logger.LogDebug($"return: [{{0}}]", historyTaskEvent);
            return historyTaskEvent;
        }

    }
}
