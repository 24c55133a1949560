/*
 * Declares write commands for an event's drugs. Each command runs on a caller-supplied
 * NpgsqlConnection, so it can be issued together with other writes on that same connection.
 */
using LorveNo.Domain.Models;
using Npgsql;

namespace LorveNo.Domain.Repository
{
    public interface IEventDrugRepository
    {
        void CreateCommand(EventDrug eventDrug, NpgsqlConnection conn);
        void UpdateCommand(EventDrug eventDrug, NpgsqlConnection conn);
        /// <summary>
        /// Removes by event id, not by the drug link's own id.
        /// </summary>
        void DeleteByEventIdCommand(long eventId, NpgsqlConnection conn);
    }
}
