/*
 * Application service for lots. It validates lots before saving, hands persistence and queries to
 * ILotRepository, and records history when a lot changes area or an animal is linked to a lot.
 * Create and Update call ValidateSave first, then persist the lot, then call CreateHistoryLotArea,
 * which skips the write when the lot's last recorded area already matches. The id-based
 * Association links the animal and unlinks its previous current history inside one transaction,
 * then writes the new animal-lot history afterwards. Repository failures inside the try blocks are
 * rethrown as ServiceException, while validation failures surface as ValidationException with
 * localized messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Reports;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Report;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace LorveNo.Domain.Services.Implementation
{
    public class LotService : BaseService, ILotService
    {
        private readonly ILogger _logger;
        private readonly ILotRepository _lotRepository;
        private readonly IHistoryAreaRepository _historyAreaRepository;
        private readonly IHistoryAnimalLotRepository _historyAnimalLotRepository;
        private readonly IUserRepository _userRepository;
        /// <summary>
        /// Supplies the messages of ValidationException by resource key; the ServiceException
        /// messages in this class are literal strings and are not localized.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public LotService(
            ILogger<LotService> logger,
            ILotRepository lotRepository,
            IHistoryAreaRepository historyAreaRepository,
            IHistoryAnimalLotRepository historyAnimalLotRepository,
            IUserRepository userRepository,
            IStringLocalizer<ServiceResource> localizer
        )
        {
            _logger = logger;
            _lotRepository = lotRepository;
            _historyAreaRepository = historyAreaRepository;
            _historyAnimalLotRepository = historyAnimalLotRepository;
            _userRepository = userRepository;
            _localizer = localizer;
        }

        public Lot Create(Lot lot, string username)
        {
            _logger.LogDebug("enter in: Lot Create(Lot lot, string username)");
            _logger.LogDebug("lot: [{0}]", lot);
            _logger.LogDebug("username: [{0}]", username);
            // Runs before the try block, so its ValidationException, and any RepositoryException
            // from the duplicate check, reach the caller without being wrapped in
            // ServiceException.
            ValidateSave(lot);

            try
            {
                // The creation timestamp is local server time set by the service, overwriting
                // whatever the caller put in DateCreated.
                lot.DateCreated = DateTime.Now;
                _lotRepository.Create(lot);

                // A lot saved without a current area gets no area history. When it has one, the
                // history entry uses lot.Id as it stands after the repository Create call.
                if (lot.AreaCurrent != null)
                {
                    CreateHistoryLotArea(lot.Id, lot.AreaCurrent.Id, username);
                }
            }
            catch (RepositoryException exception)
            {
                throw new ServiceException("Erro ao tentar criar Lote.", exception);
            }

            _logger.LogDebug("exit: Lot Create(Lot lot, string username)");
            _logger.LogDebug("return: [{0}]", lot);
            return lot;
        }

        public Lot Update(Lot lot, string username)
        {
            _logger.LogDebug("enter in: Lot Update(Lot lot, string username)");
            _logger.LogDebug("lot: [{0}]", lot);
            _logger.LogDebug("username: [{0}]", username);
            ValidateSave(lot);

            try
            {
                // Valida se editou a área e criar entrada no histórico
                var lotAndArea = _lotRepository.GetAreaById(lot.Id);

                _lotRepository.Update(lot);

                // Clearing the area (AreaCurrent null) writes no history; only a move to a
                // different area id does. For example, stored 3 and incoming 4 creates an entry,
                // while stored 4 and incoming 4 does not.
                if (lot.AreaCurrent != null && lotAndArea.Id != lot.AreaCurrent.Id)
                {
                    CreateHistoryLotArea(lot.Id, lot.AreaCurrent.Id, username);
                }
            }
            catch (RepositoryException exception)
            {
                throw new ServiceException("Erro ao tentar atualizar Lote.", exception);
            }

            _logger.LogDebug("exit: Lot Create(Lot lot, string username)");
            _logger.LogDebug("return: [{0}]", lot);
            return lot;
        }

        /// <summary>
        /// Delegates directly with no existence check, so the outcome for an unknown id is whatever
        /// the repository does with it.
        /// </summary>
        public void Delete(long id)
        {
            _logger.LogDebug("enter in: void Delete(int id)");
            _logger.LogDebug("id: [{0}]", id);

            try
            {
                _lotRepository.Delete(id);
            }
            catch (RepositoryException exception)
            {
                throw new ServiceException("Erro ao tentar excluir Lot", exception);
            }

            _logger.LogDebug("exit: void Delete(int id)");
            _logger.LogDebug("return: [{0}]", id);
        }

        public Lot GetById(long id)
        {
            _logger.LogDebug("enter in: Lot GetById(int id)");
            _logger.LogDebug("id: [{0}]", id);

            Lot lot;
            try
            {
                lot = _lotRepository.GetById(id);
            }
            catch (RepositoryException exception)
            {
                throw new ServiceException("Erro ao tentar obter Lote. ", exception);
            }

            _logger.LogDebug("exit: Lot GetById(int id)");
            _logger.LogDebug("return: [{0}]", lot);

            return lot;
        }

        public ICollection<Lot> GetAll(long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Lot> GetAll(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<Lot> lots;
            try
            {
                lots = _lotRepository.GetAll(propertyId);
            }
            catch (RepositoryException exception)
            {
                throw new ServiceException("Erro ao tentar listar Lot", exception);
            }

            _logger.LogDebug("exit: ICollection<Lot> GetAll(long propertyId)");
            _logger.LogDebug("return: [{0}]", lots);

            return lots;
        }

        public ICollection<Lot> GetAllWithWeight(long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Lot> GetAllWithWeight(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<Lot> lots = new List<Lot>();
            try
            {
                lots = _lotRepository.GetAllWithWeight(propertyId);
            }
            catch (RepositoryException exception)
            {
                throw new ServiceException("Erro ao tentar listar Animal", exception);
            }

            _logger.LogDebug("exit: ICollection<Lot> GetAllWithWeight(long propertyId)");
            _logger.LogDebug("return: [{0}]", lots);

            return lots;
        }

        /// <summary>
        /// Passes search and paging straight to the repository; ListDataTable fills lenght and
        /// start from dtRequest.Length and dtRequest.Start.
        /// </summary>
        public ICollection<Lot> List(string search, int lenght, long start, long propertyId)
        {
            _logger.LogDebug("enter in: Lot List(string search, int lenght, long start, long propertyId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<Lot> Lots = new List<Lot>();
            try
            {
                Lots = _lotRepository.List(search, lenght, start, propertyId);
            }
            catch (RepositoryException exception)
            {
                throw new ServiceException("Erro ao tentar listar Lote. ", exception);
            }

            _logger.LogDebug("exit: ICollection<Lot> List(string search, int lenght, long start, long propertyId)");
            _logger.LogDebug("return: [{0}]", Lots);

            return Lots;
        }

        /// <summary>
        /// Builds the response for a DataTable request: it echoes the request's Draw value, fetches
        /// one page through List, and derives the filtered total and the page count from that page.
        /// </summary>
        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId)
        {
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId)");
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            var response = new DataTableResponseDTO
            {
                Draw = dtRequest.Draw
            };

            // Length is the divisor of the page count below, so a zero length is rejected with a
            // ValidationException before any query runs.
            if (dtRequest.Length == 0)
            {
                throw new ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);
            }

            try
            {
                response.Data = List(dtRequest.Search, dtRequest.Length, dtRequest.Start, propertyId);

                // The casts require List to have returned a List<Lot>. The filtered total is read
                // from the Count property of the first lot on the page, and an empty or null page
                // yields zero.
                if (response.Data != null && ((List<Lot>)response.Data).Count > 0)
                {
                    response.RecordsFiltered = ((List<Lot>)response.Data)[0].Count;
                }
                else
                {
                    response.RecordsFiltered = 0;
                }

                // The page count is the ceiling of total over page size, computed in double. For
                // example, 23 records with Length 10 gives 2.3, rounded up to 3 pages, and 0
                // records gives 0 pages.
                response.PagesTotal = Convert.ToInt32(Math.Ceiling((double)((long)response.RecordsFiltered / (double)dtRequest.Length)));
            }
            catch (RepositoryException exception)
            {
                throw new ServiceException("Erro ao tentar listar Lote", exception);
            }

            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest)");
            _logger.LogDebug("return: [{0}]", response);

            return response;
        }

        /// <summary>
        /// Rejects the lot with the localized name-already-used message whenever VerifyExist
        /// reports a conflict; Create and Update both call it before anything is written.
        /// </summary>
        private void ValidateSave(Lot lot)
        {
            var alreadyExists = _lotRepository.VerifyExist(lot);

            if (alreadyExists)
            {
                throw new ValidationException(_localizer["Lot.NameAlreadyUsed"]);
            }
        }

        /// <summary>
        /// Only PeriodOption 2 is checked. It requires both StartDate and EndDate and allows
        /// EndDate equal to StartDate but not earlier; every other option passes with no date
        /// checks.
        /// </summary>
        private void ValidateReport(LotFilterReport filter)
         {
            if (filter.PeriodOption == 2)
            {
                if (filter.StartDate == null || filter.EndDate == null)
                {
                    throw new ValidationException(_localizer["Lot.DateNull"]);
                }
                else if (filter.EndDate < filter.StartDate)
                {
                    throw new ValidationException(_localizer["Lot.EndPeriodBeforeStartPeriod"]);
                }
            }
        }

        /// <summary>
        /// Moves an animal into a lot. The current history row is read, the link is written and
        /// that previous row is unlinked, all on the same transaction connection, and Commit runs
        /// only if all three succeed. An exception skips Commit and propagates unchanged, since
        /// this method has no catch, and the connection is closed in the finally block either way.
        /// </summary>
        public void Association(long idAnimal, long idLot ,bool isNew, string username)
        {
            _logger.LogDebug("enter in: void Association(long idAnimal, long idLot, bool isNew, string username)");
            _logger.LogDebug("idAnimal: [{0}]", idAnimal);
            _logger.LogDebug("idLot: [{0}]", idLot);
            _logger.LogDebug("isNew: [{0}]", isNew);

            var utilsRepo = new Repository.Implementation.UtilsRepository();
            using (var transaction = utilsRepo.ReturnTransaction())
            {
                try
                {
                    // Read before Association so it captures the animal's history row from before
                    // the move; an animal with no current row skips the unlink step.
                    var current = _historyAnimalLotRepository.GetHistoryByAnimal(idAnimal, transaction.Connection);
                    _lotRepository.Association(idAnimal, idLot, isNew, transaction.Connection);
                    if (current != null)
                        _historyAnimalLotRepository.UpdateHistoryAnimalLotUnlink(current.Id, transaction.Connection);
                    transaction.Commit();
                }
                finally
                {
                    utilsRepo.CloseResources(transaction.Connection);
                }
            }

            // The new history row is written only when isNew is set, and only after the commit and
            // the using block. It goes through CreateHistoryAnimalLot's own repository call, not
            // the transaction connection.
            if (isNew)
                CreateHistoryAnimalLot(idAnimal, idLot, username);

            _logger.LogDebug("exit: void Association(long idAnimal, long idLot, bool isNew, string username)");
        }

        /// <summary>
        /// Links by animal code instead of id. Unlike the id overload, it opens no transaction and
        /// writes no history, and repository failures become ServiceException.
        /// </summary>
        public void Association(string code, long idLot, bool isNew)
        {
            _logger.LogDebug("enter in: void Association(string code, long idLot, bool isNew)");
            _logger.LogDebug("code: [{0}]", code);
            _logger.LogDebug("idLot: [{0}]", idLot);
            _logger.LogDebug("isNew: [{0}]", isNew);

            try
            {
                _lotRepository.Association(code, idLot,  isNew);
            }
            catch (RepositoryException exception)
            {
                throw new ServiceException("Erro ao tentar excluir Lote. ", exception);
            }

            _logger.LogDebug("exit: void Association(string code, long idLot, bool isNew)");
        }

        /// <summary>
        /// Appends a lot-to-area history entry unless the last area recorded for the lot is already
        /// idArea, so repeated calls with the same area write only one entry. For example, last
        /// area 5 with idArea 5 does nothing, while idArea 7 writes a new entry. Create and Update
        /// call it after persisting the lot.
        /// </summary>
        public void CreateHistoryLotArea(long idLot, long idArea, string username)
        {
            _logger.LogDebug("enter in: void CreateHistoryLotArea(long idLot, long idArea, string username)");
            _logger.LogDebug("idLot: [{0}]", idLot);
            _logger.LogDebug("idArea: [{0}]", idArea);
            _logger.LogDebug("username: [{0}]", username);

            try
            {
                var area = _historyAreaRepository.GetLastAreaInHistoryByLotId(idLot);

                if (area == null || area.Id != idArea)
                {
                    // Lot and Area are stubs carrying only their Id, and the user is looked up by
                    // username on each call.
                    var areaHistory = new HistoryArea()
                    {
                        History = new HistoryLot()
                        {
                            User = _userRepository.GetByUsername(username),
                            HistoryType = HistoryTypeEnum.Area,
                            InputType = InputTypeEnum.Lot,
                            CreatedDateTime = DateTime.Now,
                            Lot = new Lot()
                            {
                                Id = idLot
                            }
                        },
                        Area = new Area() { Id = idArea }
                    };

                    _historyAreaRepository.CreateLot(areaHistory);
                }

            }
            catch (RepositoryException exception)
            {
                throw new ServiceException("Erro criar histOrico entre lote e area", exception);
            }

            _logger.LogDebug("exit: void CreateHistoryLotArea(long idLot, long idArea, string username))");
        }

        public void CreateHistoryAnimalLot(long idAnimal, long idLot, string username)
        {
            _logger.LogDebug("enter in: void CreateHistoryAnimalLot(long idAnimal, long idLot, string username)");
            _logger.LogDebug("idAnimal: [{0}]", idAnimal);
            _logger.LogDebug("idLot: [{0}]", idLot);
            _logger.LogDebug("username: [{0}]", username);

            try
            {
                // The user and timestamp are fetched once and shared, so the animal side and the
                // lot side of the record carry the same user and the same CreatedDateTime.
                var user = _userRepository.GetByUsername(username);
                var createdDateTime = DateTime.Now;

                // Builds one record with two sides, both typed AnimalToLot: an animal history for
                // idAnimal and a lot history for idLot, flagged IsCurrent. The id-based
                // Association unlinks the animal's previous current row before calling this.
                var animalLotHistory = new HistoryAnimalLot()
                {
                    IsCurrent = true,
                    HistoryAnimal = new HistoryAnimal()
                    {
                        User = user,
                        HistoryType = HistoryTypeEnum.AnimalToLot,
                        InputType = InputTypeEnum.Animal,
                        CreatedDateTime = createdDateTime,
                        Animal = new Animal() { Id = idAnimal }
                    },
                    HistoryLot = new HistoryLot()
                    {
                        User = user,
                        HistoryType = HistoryTypeEnum.AnimalToLot,
                        InputType = InputTypeEnum.Lot,
                        CreatedDateTime = createdDateTime,
                        Lot = new Lot() { Id = idLot }
                    }
                };

                _historyAnimalLotRepository.Create(animalLotHistory);

            }
            catch (RepositoryException exception)
            {
                throw new ServiceException("Erro criar histórico entre animal e lote", exception);
            }

            _logger.LogDebug("exit: void CreateHistoryAnimalLot(long idAnimal, long idLot, string username)");
        }

        /// <summary>
        /// Returns one page of the lot report. ValidateReport runs before the try block, so an
        /// invalid date range surfaces as ValidationException rather than ServiceException.
        /// </summary>
        public ICollection<LotReportDTO> Report(LotFilterReport filter, int lenght, long start, long propertyId)
        {
            _logger.LogDebug("enter in:  ICollection<LotReportDTO> Report(LotFilterReport filter, int lenght, long start, long property)");
            _logger.LogDebug("filter: [{0}]", filter);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);
            _logger.LogDebug("property: [{0}]", propertyId);

            ICollection<LotReportDTO> report = new List<LotReportDTO>();

            this.ValidateReport(filter);

            try
            {
                report = _lotRepository.Report(filter, lenght, start, propertyId);
            }
            catch (RepositoryException exception)
            {
                throw new ServiceException("Erro ao tentar listar os animais em lote", exception);
            }

            _logger.LogDebug("exit: ICollection<LotReportDTO> Report(LotFilterReport filter, int lenght, long start, long property)");
            _logger.LogDebug("return: [{0}]", report);

            return report;
        }


        /// <summary>
        /// Produces the whole report as a file. Unlike Report it takes no paging: it reads
        /// SimplifiedReport, renders it as Excel or PDF in the culture named by filter.Language,
        /// and returns the bytes with a localized name.
        /// </summary>
        public ReportFile DownloadReport(LotFilterReport filter, int downloadType, long propertyId)
        {
            _logger.LogDebug("enter in:  byte[] ReportInXls(LotFilterReport filter, int downloadType, long propertyId)");
            _logger.LogDebug("filter: [{0}]", filter);
            _logger.LogDebug("downloadType: [{0}]", downloadType);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            byte[] fileData = null;
            MemoryStream report = null;
            ReportFile file = null;
            try
            {
                // filter.Language must be a culture name that CultureInfo accepts. Otherwise
                // CultureInfo throws, and since that exception is not a RepositoryException it is
                // not wrapped.
                var _localizerCulture = _localizer.WithCulture(new System.Globalization.CultureInfo(filter.Language));

                // Only the Excel enum value selects the spreadsheet; any other downloadType, not
                // just the PDF value, falls through to the PDF branch.
                if (downloadType == (int)DownloadTypeEnum.Excel)  //caso o tipo seja excel
                {
                    var reportExcel = new LotReportExcel(_localizerCulture);
                    report = reportExcel.CreateExcelDoc(_lotRepository.SimplifiedReport(filter, propertyId));
                }
                else  //caso o tipo seja pdf
                {
                    // The PDF builder also receives the repository and the filter, whereas the
                    // Excel builder gets only the rows.
                    var reportPdf = new LotReportPdf(_localizerCulture, _lotRepository);
                    report = reportPdf.CreateReport(_lotRepository.SimplifiedReport(filter, propertyId), filter);
                }

                // The stream is rewound and its contents copied into a byte array, which becomes
                // the file data.
                report.Seek(0, SeekOrigin.Begin);
                fileData = report.ToArray();

                // The file name is the localized report title in the requested culture; no
                // extension is added here.
                file = new ReportFile
                {
                    Data = fileData,
                    Name = _localizerCulture["report.title.animalsInLot"]
                };
            } 
            catch (RepositoryException exception)
            {
                throw new ServiceException("Erro ao tentar listar os animais em lote.", exception);
            }

            _logger.LogDebug("exit: byte[] DownloadReport(LotFilterReport filter, int downloadType, long propertyId) ");
            _logger.LogDebug("return: [{0}]", fileData);

            return file;
        }

    }
}
