/*
 * Declares the history linking animals to lots. Most calls run on a caller-supplied
 * NpgsqlConnection, and one Create overload takes none. A caller can find the current record id
 * for an animal and lot pair, then mark that record as unlinked.
 */
using LorveNo.Domain.Models;
using Npgsql;

namespace LorveNo.Domain.Repository
{
    public interface IHistoryAnimalLotRepository
    {
        HistoryAnimalLot CreateCommand(HistoryAnimalLot historyAnimalLot, NpgsqlConnection conn);
        HistoryAnimalLot Create(HistoryAnimalLot historyAnimalLot);
        /// <summary>
        /// Returns a long id for the current animal and lot pair, which is the id
        /// UpdateHistoryAnimalLotUnlink takes.
        /// </summary>
        long GetCurrentId(long idAnimal, long idLot, NpgsqlConnection conn);
        void UpdateHistoryAnimalLotUnlink(long id, NpgsqlConnection conn);
        /// <summary>
        /// Reads on the caller's connection, so it can be run in the same sequence as the writes.
        /// </summary>
        HistoryAnimalLot GetHistoryByAnimal(long animalId, NpgsqlConnection conn);
    }
}
