/*
 * Declares one command, which writes an animal history entry on a caller-supplied NpgsqlConnection
 * and hands back the entry.
 */
using LorveNo.Domain.Models;
using Npgsql;

namespace LorveNo.Domain.Repository
{
    public interface IHistoryAnimalRepository
    {
        HistoryAnimal CreateCommand(HistoryAnimal historyAnimal, NpgsqlConnection conn);
    }
}
