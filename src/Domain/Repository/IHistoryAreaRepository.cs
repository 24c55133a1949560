/*
 * Declares the history of which area a lot was in. It offers two create forms, a read of the lot's
 * most recent area and a bool check for whether a lot has any such history.
 */
using LorveNo.Domain.Models;
using Npgsql;

namespace LorveNo.Domain.Repository
{
    public interface IHistoryAreaRepository
    {
        HistoryArea CreateCommand(HistoryArea historyArea, NpgsqlConnection conn);
        HistoryArea CreateLot(HistoryArea historyArea);
        /// <summary>
        /// Returns an Area rather than a history row.
        /// </summary>
        Area GetLastAreaInHistoryByLotId(long idLot);
        bool VerifyIfLotHasHistoryArea(long idLot);
    }
}
