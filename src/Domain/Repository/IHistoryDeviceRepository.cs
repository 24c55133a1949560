/*
 * Declares one write, which records a device history entry on a caller-supplied NpgsqlConnection.
 */
using LorveNo.Domain.Models;
using Npgsql;

namespace LorveNo.Domain.Repository
{
    public interface IHistoryDeviceRepository
    {
        HistoryDevice Create(HistoryDevice historyDevice, NpgsqlConnection conn);
    }
}
