/*
 * Declares history entry creation on a caller-supplied connection and removal of entries by task
 * event id.
 */
using LorveNo.Domain.Models;
using Npgsql;

namespace LorveNo.Domain.Repository
{
    public interface IHistoryRepository
    {
        History CreateCommand(History history, NpgsqlConnection conn);
        /// <summary>
        /// Unlike CreateCommand, this removal takes no connection.
        /// </summary>
        void DeleteByTaskEventCommand(long taskEventId);
    }
}
