/*
 * Declares task event history writes, with one overload running on a caller-supplied
 * NpgsqlConnection and one without.
 */
using LorveNo.Domain.Models;
using Npgsql;

namespace LorveNo.Domain.Repository
{
    public interface IHistoryTaskEventRepository
    {
        HistoryTaskEvent CreateCommand(HistoryTaskEvent historyTaskEvent, NpgsqlConnection conn);
        HistoryTaskEvent Create(HistoryTaskEvent historyTaskEvent);

    }
}
