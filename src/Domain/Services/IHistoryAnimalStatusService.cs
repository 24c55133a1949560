/*
 * Creates HistoryAnimalStatus entries and reports over them, either as paged AnimalStatusReportDTO
 * rows or as a ReportFile. Both report methods take an AnimalStatusFilterReport and a property id.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using LorveNo.Domain.DTO.Reports.Filter;
using System.Collections.Generic;
using LorveNo.Domain.DTO.Reports;

namespace LorveNo.Domain.Services
{
    public interface IHistoryAnimalStatusService
    {
        HistoryAnimalStatus Create(HistoryAnimalStatus historyAnimalStatus);

        ICollection<AnimalStatusReportDTO> Report(AnimalStatusFilterReport filter, int lenght, long start, long propertyId);

        ReportFile DownloadReport(AnimalStatusFilterReport filter, int downloadType, long propertyId);
    }
}
