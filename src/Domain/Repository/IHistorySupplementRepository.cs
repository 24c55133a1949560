/*
 * Declares the history of supplements given. It offers a connection-based command, creates for an
 * animal and for a lot, and a paged report per animal and property.
 */
using LorveNo.Domain.Models;
using Npgsql;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IHistorySupplementRepository
    {
        HistorySupplement CreateCommand(HistorySupplement historySupplement, NpgsqlConnection conn);
        HistorySupplement CreateAnimal(HistorySupplement historySupplement);
        HistorySupplement CreateLot(HistorySupplement historySupplement);
        /// <summary>
        /// Here both limit and offset are int, while the drug report takes a long offset.
        /// </summary>
        ICollection<HistorySupplement> SupplementReport(int limit, int offset, long animalId, long propertyId);
    }
}
