/*
 * Declares the history of animal status changes. Writes run on a caller-supplied NpgsqlConnection,
 * except CreateAnimal. A caller can find the current record id by status id or by
 * AnimalStatusEnum, and pass that id to UpdateCommand. Reporting comes in a paged form scoped to a
 * property and a simplified form that takes only the filter.
 */
using LorveNo.Domain.DTO.Reports;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Models;
using Npgsql;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IHistoryAnimalStatusRepository
    {
        HistoryAnimalStatus CreateCommand(HistoryAnimalStatus historyAnimalStatus, NpgsqlConnection conn);
        HistoryAnimalStatus CreateAnimal(HistoryAnimalStatus historyAnimalStatus);
        /// <summary>
        /// Two ways to find the current record id: this one by a status id, the next by an
        /// AnimalStatusEnum value.
        /// </summary>
        long GetCurrentId(long animalStatusId, long animalId, NpgsqlConnection conn);
        long GetCurrentIdByName(AnimalStatusEnum animalStatus, long animalId, NpgsqlConnection conn);
        /// <summary>
        /// Takes only the long record id found by the two methods above, on the same
        /// caller-supplied connection.
        /// </summary>
        void UpdateCommand(long id, NpgsqlConnection conn);
        /// <summary>
        /// The paged report takes lenght, start and propertyId, while SimplifiedReport takes the
        /// filter alone.
        /// </summary>
        ICollection<AnimalStatusReportDTO> Report(AnimalStatusFilterReport filter, int lenght, long start, long propertyId);
        ICollection<AnimalStatusReportDTO> SimplifiedReport(AnimalStatusFilterReport filter);
    }
}
