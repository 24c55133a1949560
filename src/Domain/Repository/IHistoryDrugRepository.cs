/*
 * Declares the history of drugs given. It offers a connection-based command, separate creates for
 * a single animal and for a lot, and a paged report for one animal within a property.
 */
using LorveNo.Domain.Models;
using Npgsql;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IHistoryDrugRepository
    {
        HistoryDrug CreateCommand(HistoryDrug historyDrug, NpgsqlConnection conn);
        HistoryDrug CreateAnimal(HistoryDrug historyDrug);
        HistoryDrug CreateLot(HistoryDrug historyDrug);
        /// <summary>
        /// Paging uses an int limit and a long offset.
        /// </summary>
        ICollection<HistoryDrug> DrugReport(int limit, long offset, long animalId, long propertyId);
    }
}
