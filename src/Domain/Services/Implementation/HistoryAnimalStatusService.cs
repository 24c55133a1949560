/*
 * Saves animal status history entries, returns a paged status report, and renders the same data as
 * a downloadable Excel or PDF file. Data access goes through IHistoryAnimalStatusRepository, and
 * RepositoryException is rethrown as ServiceException. The downloaded file is localized with a
 * localizer switched to the culture named in the filter.
 */
using LorveNo.Domain.DTO.Reports;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Report;
using LorveNo.Domain.Report.Excel;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LorveNo.Domain.Services.Implementation
{
    public class HistoryAnimalStatusService : BaseService, IHistoryAnimalStatusService
    {
        private readonly ILogger _logger;
        private readonly IHistoryAnimalStatusRepository _historyAnimalStatusRepository;
        private readonly IAnimalRepository _animalRepository;
        private readonly IPropertyRepository _propertyRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public HistoryAnimalStatusService(ILogger<AreaService> logger, IHistoryAnimalStatusRepository historyAnimalStatusRepository, IAnimalRepository animalRepository, IPropertyRepository propertyRepository, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _historyAnimalStatusRepository = historyAnimalStatusRepository;
            _animalRepository = animalRepository;
            _propertyRepository = propertyRepository;
            _localizer = localizer;   
        }

        /// <summary>
        /// Overwrites History.CreatedDateTime with the server's local time before saving. Returns
        /// the object handed back by the repository's CreateAnimal, not the argument.
        /// </summary>
        public HistoryAnimalStatus Create(HistoryAnimalStatus historyAnimalStatus)
        {
            _logger.LogDebug("enter in: HistoryAnimalStatus CreateAnimal(HistoryAnimalStatus historyAnimalStatus)");
            _logger.LogDebug("historyAnimalStatus: [{0}]", historyAnimalStatus);

            historyAnimalStatus.History.CreatedDateTime = DateTime.Now;

            try
            {
                historyAnimalStatus = _historyAnimalStatusRepository.CreateAnimal(historyAnimalStatus);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar criar HistoryAnimalStatus", ex);
            }
            _logger.LogDebug("exit: HistoryAnimalStatus CreateAnimal(HistoryAnimalStatus historyAnimalStatus)");
            _logger.LogDebug("return: [{0}]", historyAnimalStatus);

            return historyAnimalStatus;
        }

        /// <summary>
        /// The filter, paging values and propertyId reach the repository unchanged. A null result
        /// is returned as null.
        /// </summary>
        public ICollection<AnimalStatusReportDTO> Report(AnimalStatusFilterReport filter, int lenght, long start, long propertyId)
        {
            _logger.LogDebug("enter in:  ICollection<AnimalStatusReportDTO> Report(AnimalStatusFilterReport filter, int lenght, long start, long property)");
            _logger.LogDebug("filter: [{0}]", filter);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);

            ICollection<AnimalStatusReportDTO> report = new List<AnimalStatusReportDTO>();

            try
            {
                report = _historyAnimalStatusRepository.Report(filter, lenght, start, propertyId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar os animais em lote", ex);
               
            }

            _logger.LogDebug("exit: ICollection<AnimalStatusReportDTO> Report(AnimalStatusFilterReport filter, int lenght, long start, long property)");
            _logger.LogDebug("return: [{0}]", report);

            return report;
        }

        /// <summary>
        /// filter.Animal.NickName is overwritten with the animal's stored description, so the
        /// caller's filter changes. Both report generators receive the updated filter through
        /// SimplifiedReport.
        /// </summary>
        public ReportFile DownloadReport(AnimalStatusFilterReport filter, int downloadType, long propertyId)
        {
            _logger.LogDebug("enter in:  byte[] DownloadReport(AnimalStatusFilterReport filter, int downloadType, long propertyId)");
            _logger.LogDebug("filter: [{0}]", filter);
            _logger.LogDebug("downloadType: [{0}]", downloadType);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            byte[] returnData = null;
            MemoryStream memory = null;
            ReportFile file = null;

            try
            {
                filter.Animal.NickName = _animalRepository.GetDescriptionById(filter.Animal.Id);

                // filter.Language must be a culture name CultureInfo accepts, such as pt-BR. An
                // unknown or null name throws here and is not wrapped, because only
                // RepositoryException is caught.
                IStringLocalizer localizer = _localizer.WithCulture(new CultureInfo(filter.Language));

                // Only the Excel value picks the spreadsheet. Any other downloadType, including
                // unknown numbers, produces the PDF.
                if (downloadType == (int)DownloadTypeEnum.Excel)
                {
                    var report = new HistoryAnimalStatusReportExcel(localizer);
                    memory = report.CreateExcelDoc(_historyAnimalStatusRepository.SimplifiedReport(filter));
                   
                }
                else
                {
                    // Unlike the Excel generator, the PDF generator also gets the repositories and
                    // propertyId.
                    var report = new HistoryAnimalStatusReportPdf(localizer, _historyAnimalStatusRepository, _propertyRepository);
                    memory = report.CreateReport(_historyAnimalStatusRepository.SimplifiedReport(filter), filter, propertyId);
                }

                memory.Seek(0, SeekOrigin.Begin);

                returnData = memory.ToArray();

                // The bytes are the whole generated stream. The file name is the report title in
                // the filter's language.
                file = new ReportFile();
                file.Data = returnData;
                file.Name = localizer["report.title.animalStatusHistory"];
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao gerar relatório com os status do animal.", ex);
            }

            _logger.LogDebug("exit: byte[] DownloadReport(AnimalStatusFilterReport filter, int downloadType, long propertyId)");
            _logger.LogDebug("return: [{0}]", returnData);

            return file;
        }
    }
}
