/*
 * Declares lot history writes on a caller-supplied NpgsqlConnection, plus a lookup that finds the
 * long id of a matching history entry on that same connection.
 */
using LorveNo.Domain.Models;
using Npgsql;

namespace LorveNo.Domain.Repository
{
    public interface IHistoryLotRepository
    {
        HistoryLot CreateCommand(HistoryLot historyLot, NpgsqlConnection conn);
        long GetIdByHistory(HistoryLot historyLot, NpgsqlConnection conn);
    }
}
