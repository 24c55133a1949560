/*
 * Declares write commands for an event's supplements. Each command runs on a caller-supplied
 * NpgsqlConnection and follows the same shape as the event drug commands.
 */
using LorveNo.Domain.Models;
using Npgsql;

namespace LorveNo.Domain.Repository
{
    public interface IEventSupplementRepository
    {
        void CreateCommand(EventSupplement eventSupplement, NpgsqlConnection conn);
        void UpdateCommand(EventSupplement eventSupplement, NpgsqlConnection conn);
        /// <summary>
        /// Removes supplement rows by event id rather than by their own id.
        /// </summary>
        void DeleteByEventIdCommand(long eventId, NpgsqlConnection conn);
    }
}
