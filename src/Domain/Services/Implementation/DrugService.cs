/*
 * Drug service that follows the same pattern as the classification service: debug logging around
 * each call, a conflict check through ValidateSave before Create and Update, and translation of
 * RepositoryException into ServiceException. It draws on three repositories: the drug repository
 * for most work, the classification repository to attach classifications when a single drug is
 * loaded, and the drug-history repository for DrugReport. GetAll, List and ListDataTable take an
 * account id that is handed to the repository unchanged. ListDataTable and DrugReport both build
 * paged DataTableResponseDTO objects but treat a zero page length differently.
 */
using System;
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.Repository;
using LorveNo.Domain.Exceptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services.Implementation
{
    public class DrugService : BaseService, IDrugService
    {
        private readonly ILogger _logger;
        private readonly IDrugRepository _DrugRepository;
        /// <summary>
        /// Read only by GetById, to load the classifications of one drug.
        /// </summary>
        private readonly IDrugClassificationRepository _DrugClassificationRepository;

        private readonly IStringLocalizer<ServiceResource> _localizer;
        /// <summary>
        /// Read only by DrugReport.
        /// </summary>
        private readonly IHistoryDrugRepository _historyDrugRepository;

        public DrugService(ILogger<DrugService> logger,
            IDrugRepository DrugRepository, IDrugClassificationRepository DrugClassificationRepository, IStringLocalizer<ServiceResource> localizer, IHistoryDrugRepository historyDrugRepository)
        {
            _logger = logger;
            _DrugRepository = DrugRepository;
            _localizer = localizer;
            _DrugClassificationRepository = DrugClassificationRepository;

            _historyDrugRepository = historyDrugRepository;
        }

        /// <summary>
        /// Returns the instance it was given once the repository has created it; ValidateSave runs
        /// first and outside the try, so its own failures are not wrapped.
        /// </summary>
        public Drug Create(Drug Drug)
        {
            _logger.LogDebug("enter in: Drug Create(Drug Drug)");
            _logger.LogDebug("Drug: [{0}]", Drug);

            ValidateSave(Drug);

            try
            {
                _DrugRepository.Create(Drug);

            }
            catch (RepositoryException repEx)
            {
                throw new ServiceException("Erro ao tentar criar Drug", repEx);
            }

            _logger.LogDebug("exit: Drug Create(Drug Drug)");
            _logger.LogDebug("return: [{0}]", Drug);

            return Drug;
        }

        /// <summary>
        /// Repeats the conflict check before writing and returns the passed instance without
        /// reloading it.
        /// </summary>
        public Drug Update(Drug Drug)
        {
            _logger.LogDebug("enter in: Drug Update(Drug Drug)");
            _logger.LogDebug("Drug: [{0}]", Drug);
            ValidateSave(Drug);
            try
            {
                _DrugRepository.Update(Drug);
            }
            catch (RepositoryException repEx)
            {
                throw new ServiceException("Erro ao tentar atualizar Drug", repEx);
            }

            _logger.LogDebug("exit: Drug Create(Drug Drug)");
            _logger.LogDebug("return: [{0}]", Drug);

            return Drug;
        }

        /// <summary>
        /// Every collection read in this service except DrugReport is scoped by accountId, which
        /// goes to the repository as is; the id is not written to the log.
        /// </summary>
        public ICollection<Drug> GetAll(long accountId)
        {
            _logger.LogDebug("enter in: ICollection<Drug> GetAll()");
            ICollection<Drug> model;
            try
            {
                model = _DrugRepository.GetAll(accountId);
            }
            catch (RepositoryException repEx)
            {
                throw new ServiceException("Erro ao tentar obter Drug", repEx);
            }
            _logger.LogDebug("exit: ICollection<Drug> GetAll()");
            _logger.LogDebug("return: [{0}]", model);
            return model;
        }

        /// <summary>
        /// Makes two repository calls inside one try: the drug is loaded first, then its
        /// DrugClassifications property is replaced by the list GetByDrug returns for the same id,
        /// so a RepositoryException from either call becomes the same ServiceException.
        /// </summary>
        public Drug GetById(int id)
        {
            _logger.LogDebug("enter in: Drug GetById(int id)");
            _logger.LogDebug("id: [{0}]", id);

            Drug model;
            try
            {
                model = _DrugRepository.GetById(id);
                model.DrugClassifications = _DrugClassificationRepository.GetByDrug(id);
            }
            catch (RepositoryException repEx)
            {
                throw new ServiceException("Erro ao tentar obter Drug", repEx);
            }
            _logger.LogDebug("exit: Drug GetById(int id)");
            _logger.LogDebug("return: [{0}]", model);
            return model;
        }

        /// <summary>
        /// Forwards search text, page size, offset and account id; the debug messages record every
        /// argument except accountId.
        /// </summary>
        public ICollection<Drug> List(string search, int lenght, long start, long accountId)
        {
            _logger.LogDebug("enter in: Drug List(string search, int lenght, long start)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);

            ICollection<Drug> model = new List<Drug>();
            try
            {

                model = _DrugRepository.List(search, lenght, start, accountId);
            }
            catch (RepositoryException repEx)
            {
                throw new ServiceException("Erro ao tentar listar Drug", repEx);
            }
            _logger.LogDebug("exit: ICollection<Drug> List(string search, int lenght, long start)");
            _logger.LogDebug("return: [{0}]", model);
            return model;
        }

        /// <summary>
        /// Same paging logic as the classification service's ListDataTable, with the account id
        /// passed on to List.
        /// </summary>
        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long accountId)
        {
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)");
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);
            var dataTable = new DataTableResponseDTO();
            dataTable.Draw = dtRequest.Draw;
            // Zero is refused up front because the page count below divides by the length.
            if (dtRequest.Length == 0)
                throw new ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);


            try
            {
                // List already converts repository failures, so they pass through the catch below
                // as ServiceException.
                dataTable.Data = List(dtRequest.Search, dtRequest.Length, dtRequest.Start, accountId);

                if (dataTable.Data != null && ((List<Drug>)dataTable.Data).Count > 0)
                {
                    // Requires a List back; the filtered total comes from the Count of the first
                    // row, and a null or empty page gives 0.
                    dataTable.RecordsFiltered = ((List<Drug>)dataTable.Data)[0].Count;
                }
                else
                {
                    dataTable.RecordsFiltered = 0;
                }

                // Worked example: 12 filtered rows at a length of 5 give ceiling(2.4) = 3 pages.
                dataTable.PagesTotal = Convert.ToInt32(Math.Ceiling((double)dataTable.RecordsFiltered / (double)dtRequest.Length));
            }
            catch (RepositoryException repEx)
            {
                throw new ServiceException("Erro ao tentar listar Drug", repEx);
            }
            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest)");
            _logger.LogDebug("return: [{0}]", dataTable);
            return dataTable;
        }

        /// <summary>
        /// Delegates removal by id and logs the id on exit, since nothing is returned.
        /// </summary>
        public void Delete(int id)
        {
            _logger.LogDebug("enter in: void Delete(int id)");
            _logger.LogDebug("id: [{0}]", id);

            try
            {
                _DrugRepository.Delete(id);
            }
            catch (RepositoryException repEx)
            {
                throw new ServiceException("Erro ao tentar excluir Drug", repEx);
            }
            _logger.LogDebug("exit: void Delete(int id)");
            _logger.LogDebug("return: [{0}]", id);
        }

        /// <summary>
        /// Builds a paged report of drug history for one animal and property from the history
        /// repository. Unlike ListDataTable it does not reject a zero length, and it reads the
        /// records from the history repository rather than through List.
        /// </summary>
        public DataTableResponseDTO DrugReport(DataTableRequestDTO dtRequest, long animalId, long propertyId)
        {
            _logger.LogDebug("enter in: " + " ICollection<HistoryDrug> DrugReport(long animalId, long propertyId)");
            _logger.LogDebug("animalId: [{0}]", animalId);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            var dataTable = new DataTableResponseDTO();
            dataTable.Draw = dtRequest.Draw;

            try
            {
                // The requested length and start are passed to the repository, and the page count
                // below uses the same length, or 10 when Length is not positive.
                dataTable.Data = _historyDrugRepository.DrugReport(dtRequest.Length, dtRequest.Start, animalId, propertyId);

                // As in ListDataTable, the result must be a List of HistoryDrug, and the total is
                // the first row's Count, or 0 when nothing came back.
                if (dataTable.Data != null && ((List<HistoryDrug>)dataTable.Data).Count > 0)
                {
                    dataTable.RecordsFiltered = ((List<HistoryDrug>)dataTable.Data)[0].Count;
                }
                else
                {
                    dataTable.RecordsFiltered = 0;
                }

                // Worked example: 25 rows at a length of 10 gives ceiling(2.5) = 3 pages.
                dataTable.PagesTotal  = Convert.ToInt32(Math.Ceiling((double)dataTable.RecordsFiltered/(dtRequest.Length > 0 ? dtRequest.Length : 10)));

            }
            catch (RepositoryException repEx)
            {
                throw new ServiceException("Erro ao tentar listar Animal", repEx);
            }

            _logger.LogDebug("exit: ICollection<HistoryDrug> DrugReport(long animalId, long propertyId)");
            _logger.LogDebug("return: [{0}]", dataTable);

            return dataTable;
        }


        #region Metodos Privados


        /// <summary>
        /// Called by Create and Update before any write; a true result from VerifyExist stops the
        /// save with the localized message.
        /// </summary>
        private void ValidateSave(Drug Drug)
        {
            if (_DrugRepository.VerifyExist(Drug))
            {
                throw new ValidationException(_localizer["Drug.NameAlreadyUsed"]);
            }
        }

        #endregion

    }
}
