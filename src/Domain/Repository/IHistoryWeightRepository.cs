/*
 * Declares the history of weighings for single animals and for lots. Writes and deletes run on a
 * caller-supplied NpgsqlConnection, and animal and lot weights have separate create, delete, list
 * and get-by-id methods. Indicator reads count or list weighings from a begin date onward.
 * Reporting comes in a paged form and a filter-only simplified form.
 */
using System;
using System.Collections.Generic;
using LorveNo.Domain.DTO.Reports;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Models;
using Npgsql;

namespace LorveNo.Domain.Repository
{
    public interface IHistoryWeightRepository
    {
        HistoryWeight CreateCommand(HistoryWeight historyWeight, NpgsqlConnection conn);
        /// <summary>
        /// CreateAnimal and CreateLot both return the base HistoryWeight type, while the get-by-id
        /// reads return HistoryAnimalWeight and HistoryLotWeight.
        /// </summary>
        HistoryWeight CreateAnimal(HistoryWeight historyWeight, NpgsqlConnection conn);
        HistoryWeight CreateLot(HistoryWeight historyWeight, NpgsqlConnection conn);
        /// <summary>
        /// Takes a property and a begin date, and returns Animal entities rather than weight rows.
        /// </summary>
        ICollection<Animal> GetAnimalWithTwoOrMoreWeights(long propertyId, DateTime beginDateTime);
        /// <summary>
        /// Lot and animal weights are deleted through separate methods, each on the caller's
        /// connection.
        /// </summary>
        void DeleteLotWeight(long id, NpgsqlConnection conn);
        void DeleteAnimalWeight(long id, NpgsqlConnection conn);
        ICollection<HistoryWeight> ReportByAnimal(long animalId, long propertyId);
        ICollection<HistoryWeight> ListAnimal(string search, int limit, long offset, long propertyId);
        ICollection<HistoryWeight> ListLot(string search, int limit, long offset, long propertyId);
        HistoryLotWeight GetLotWeightById(long Id);
        HistoryAnimalWeight GetAnimalWeightById(long Id);
        /// <summary>
        /// Counts weighings over time for a whole property, while GetAnimalWeightsByTime does the
        /// same for one animal id.
        /// </summary>
        ICollection<WeighingIndicator> NumberOfWeightsByTime(long propertyId, DateTime beginDateTime);
        ICollection<WeighingIndicator> GetAnimalWeightsByTime(long animalId, DateTime beginDateTime);
        /// <summary>
        /// Paging uses lenght and start; SimplifiedReport takes only the filter, with no property
        /// id.
        /// </summary>
        ICollection<WeighingReportDTO> Report(WeighingFilterReport filter, int lenght, long start, long propertyId);
        ICollection<WeighingReportDTO> SimplifiedReport(WeighingFilterReport filter);
    }
}
