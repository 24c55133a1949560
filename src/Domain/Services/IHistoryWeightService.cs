/*
 * Weighing history for animals and lots: creation per animal or per lot, reading and updating a
 * single lot or animal weight, a chart per animal, DataTable listings split by InputTypeEnum,
 * time-based indicators and reports.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using System;
using LorveNo.Domain.Enums;
using LorveNo.Domain.DTO.Chart;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.DTO.Reports;

namespace LorveNo.Domain.Services
{
    public interface IHistoryWeightService
    {

        HistoryWeight CreateAnimal(HistoryWeight historyWeight, long accountId, long propertyId);

        HistoryWeight CreateLot(HistoryWeight historyWeight, long accountId, long propertyId);

        LineChartDTO ChartByAnimal(long animalId, long propertyId);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId, InputTypeEnum inputType);

        HistoryLotWeight GetLotWeight(long id);

        HistoryAnimalWeight GetAnimalWeight(long id);

        /// <summary>
        /// The update methods return void, so a caller that needs the stored values reads them back
        /// through GetLotWeight or GetAnimalWeight.
        /// </summary>
        void UpdateLotWeight(HistoryLotWeight dto);

        void UpdateAnimalWeight(HistoryAnimalWeight dto);

        /// <summary>
        /// For one property, returns a dictionary keyed by long whose values are WeighingIndicator
        /// lists, with beginDateTime as the start.
        /// </summary>
        IDictionary<long, List<WeighingIndicator>> NumberOfWeightsByTime(long propertyId, DateTime beginDateTime);

        ICollection<WeighingIndicator> GetAnimalWeightsByTime(long animalId, DateTime beginDateTime);

        ICollection<WeighingIndicator> GetAnimalLossGainWeightByTime(long animalId, DateTime beginDateTime);

        ICollection<WeighingReportDTO> Report(WeighingFilterReport filter, int lenght, long start, long propertyId);

        ReportFile DownloadReport(WeighingFilterReport filter, int downloadType, long propertyId);
    }
}
