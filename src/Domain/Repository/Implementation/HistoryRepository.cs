/*
 * Inserts and deletes rows of the History table, the parent record that the lot, animal,
 * supplement and task-event link rows point to through HistoryId. CreateCommand and DeleteCommand
 * work on a connection the caller supplies, so they take part in the caller's transaction.
 * DeleteByTaskEventCommand opens its own connection to the WorkFlow database and runs a single
 * statement. PostgreSQL errors from that last method reach callers as RepositoryException.
 */
using System.Text;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Logging;
using NpgsqlTypes;
using Npgsql;
using LorveNo.Domain.Exceptions;

namespace LorveNo.Domain.Repository.Implementation
{
    public class HistoryRepository : NpgsqlBaseRepository, IHistoryRepository
    {
        private readonly ILogger _logger;
        public HistoryRepository(ILogger<HistoryRepository> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Saves the fields that every kind of history shares, then writes the generated id into
        /// HistoryId on the passed object. The link inserts in HistoryLotRepository and
        /// HistoryTaskEventRepository read that HistoryId, so this must run before them on the same
        /// connection.
        /// </summary>
        public History CreateCommand(History history, NpgsqlConnection conn)
        {
            _logger.LogDebug($"enter in: {nameof(History)} {nameof(CreateCommand)}({nameof(History)} {nameof(history)}, {nameof(NpgsqlConnection)} {nameof(conn)})");
            _logger.LogDebug($"{nameof(history)}: [{{0}}]", history);
            _logger.LogDebug($"{nameof(conn)}: [{{0}}]", conn);

            using (NpgsqlCommand command = conn.CreateCommand())
            {
                // The builder starts with the table name, and the column list follows after
                // leading spaces, so the text stays valid SQL even though no newline separates the
                // two.
                StringBuilder builder = new StringBuilder("INSERT INTO public.\"History\"");
                builder.AppendLine("   (\"UserId\" ");
                builder.AppendLine("   ,\"CreatedDateTime\" ");
                builder.AppendLine("   ,\"InputTypeId\" ");
                builder.AppendLine("   ,\"HistoryTypeId\") ");
                builder.AppendLine("VALUES ");
                builder.AppendLine("   (@userId ");
                builder.AppendLine("   ,@createdDateTime ");
                builder.AppendLine("   ,@inputTypeId ");
                builder.AppendLine("   ,@historyTypeId); ");
                builder.AppendLine("SELECT lastval(); ");

                command.CommandText = builder.ToString();
                command.Parameters.AddWithValue("userId", history.User.Id);
                command.Parameters.AddWithValue("createdDateTime", history.CreatedDateTime);
                // Both enums are stored as their integer values, so renumbering an enum member
                // changes what existing rows mean.
                command.Parameters.AddWithValue("inputTypeId", (int)history.InputType);
                command.Parameters.AddWithValue("historyTypeId", (int)history.HistoryType);

                history.HistoryId= (long)command.ExecuteScalar();
            }
            _logger.LogDebug($"exit: {nameof(History)} {nameof(CreateCommand)}({nameof(History)} {nameof(history)}, {nameof(NpgsqlConnection)} {nameof(conn)})");
            _logger.LogDebug($"return: [{{0}}]", history);
            return history;
        }
        
        /// <summary>
        /// Deletes the History row with the given id on the caller's connection. An id that matches
        /// nothing deletes nothing and raises no error.
        /// </summary>
        public void DeleteCommand(long id, NpgsqlConnection conn)
        {
            _logger.LogDebug($"enter in: void {nameof(DeleteCommand)}(long {nameof(id)}, {nameof(NpgsqlConnection)} {nameof(conn)})");
            _logger.LogDebug($"{nameof(id)}: [{{0}}]", id);
            _logger.LogDebug($"conn: [{{0}}]", conn);

            using (NpgsqlCommand command = conn.CreateCommand())
            {
                StringBuilder builder = new StringBuilder("DELETE FROM public.\"History\" WHERE \"Id\" = @id ");

                command.CommandText = builder.ToString();
                command.Parameters.AddWithValue("id", id);
                command.ExecuteNonQuery();
            }
            _logger.LogDebug($"exit: void {nameof(DeleteCommand)}(long {nameof(id)})");
        }

        /// <summary>
        /// Removes every History row that a HistoryTaskEvent row ties to the task event. For
        /// example, if three HistoryTaskEvent rows point at task event 12, the subquery yields
        /// their three HistoryId values and up to three History rows are deleted. No transaction is
        /// opened here.
        /// </summary>
        public void DeleteByTaskEventCommand(long taskEventId)
        {
            _logger.LogDebug($"enter in: void {nameof(DeleteByTaskEventCommand)}(long {nameof(taskEventId)})");
            _logger.LogDebug($"{nameof(taskEventId)}: [{{0}}]", taskEventId);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        StringBuilder builder = new StringBuilder("DELETE FROM public.\"History\" WHERE \"Id\" IN (SELECT \"HistoryId\" FROM public.\"HistoryTaskEvent\" WHERE \"TaskEventId\" = @taskEventId) ");

                        command.CommandText = builder.ToString();
                        command.Parameters.AddWithValue("taskEventId", taskEventId);
                        command.ExecuteNonQuery();
                    }
                }
                catch(PostgresException ex)
                {
                    // Only PostgresException is wrapped here; other failures propagate unchanged,
                    // and the finally block still closes the connection.
                    throw new RepositoryException($"Erro ao tentar excluir History", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug($"exit: void {nameof(DeleteByTaskEventCommand)}(long {nameof(taskEventId)})");
        }
    }
}
