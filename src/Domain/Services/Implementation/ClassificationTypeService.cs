/*
 * Wraps IClassificationTypeRepository for ClassificationType records. Each call is logged at Debug
 * level on entry and exit and forwarded to the repository, and any RepositoryException is rethrown
 * as a ServiceException carrying it as the inner exception. Listing is scoped by an account id,
 * which List and ListDataTable pass through to the repository. Before Create and Update reach
 * storage, ValidateSave asks the repository whether a matching record already exists and rejects
 * the save with a localized message if it does.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace LorveNo.Domain.Services.Implementation
{
    public class ClassificationTypeService : BaseService, IClassificationTypeService
    {
        private readonly ILogger _logger;
        private readonly IClassificationTypeRepository _classificationTypeRepository;
        /// <summary>
        /// Supplies the messages for the zero page-size check in ListDataTable and for the
        /// existence check in ValidateSave.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;


        public ClassificationTypeService(
            ILogger<ClassificationTypeService> logger,
            IClassificationTypeRepository classificationTypeRepository,
            IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _classificationTypeRepository = classificationTypeRepository;
            _localizer = localizer;
        }

        /// <summary>
        /// The existence check runs first, so a rejected save never calls the repository's Create.
        /// Its ValidationException is not wrapped, because it is thrown before the try block.
        /// </summary>
        public ClassificationType Create(ClassificationType classificationType)
        {
            _logger.LogDebug("enter in: ClassificationType Create(ClassificationType classificationType)");
            _logger.LogDebug("classificationType: [{0}]", classificationType);

            ValidateSave(classificationType);

            try
            {
                _classificationTypeRepository.Create(classificationType);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar criar ClassificationType", e);
            }

            _logger.LogDebug("exit: ClassificationType Create(ClassificationType classificationType)");
            _logger.LogDebug("return: [{0}]", classificationType);
            return classificationType;
        }

        /// <summary>
        /// Update runs the same existence check as Create. Whatever VerifyExist treats as a match
        /// decides whether an update of an already stored record gets through; that rule sits in
        /// the repository.
        /// </summary>
        public ClassificationType Update(ClassificationType classificationType)
        {
            _logger.LogDebug("enter in: ClassificationType Update(ClassificationType classificationType)");
            _logger.LogDebug("classificationType: [{0}]", classificationType);

            ValidateSave(classificationType);

            try
            {
                _classificationTypeRepository.Update(classificationType);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar atualizar ClassificationType", e);
            }

            _logger.LogDebug("exit: ClassificationType Create(ClassificationType classificationType)");
            _logger.LogDebug("return: [{0}]", classificationType);
            return classificationType;
        }

        public ClassificationType GetById(int id)
        {
            _logger.LogDebug("enter in: ClassificationType GetById(int id)");
            _logger.LogDebug("id: [{0}]", id);

            ClassificationType classificationType;

            try
            {
                classificationType = _classificationTypeRepository.GetById(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter ClassificationType", e);
            }

            _logger.LogDebug("exit: ClassificationType GetById(int id)");
            _logger.LogDebug("return: [{0}]", classificationType);
            return classificationType;
        }

        /// <summary>
        /// AccountId is forwarded to the repository together with search, page size and start, but
        /// it is not written to the debug log.
        /// </summary>
        public ICollection<ClassificationType> List(string search, int lenght, long start, long AccountId)
        {
            _logger.LogDebug("enter in: ClassificationType List(string search, int lenght, long start)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);

            ICollection<ClassificationType> classificationTypes = new List<ClassificationType>();

            try
            {
                classificationTypes = _classificationTypeRepository.List(search, lenght, start, AccountId);

            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar ClassificationType", e);
            }

            _logger.LogDebug("exit: ICollection<ClassificationType> List(string search, int lenght, long start)");
            _logger.LogDebug("return: [{0}]", classificationTypes);

            return classificationTypes;
        }

        /// <summary>
        /// Uses the same paging steps as the Classification table. Draw is copied from the request,
        /// a zero page size is refused before any query, RecordsFiltered comes from the first row,
        /// and pages are counted by rounding up. For example, 7 matches at 5 per page gives 1.4,
        /// which becomes 2 pages.
        /// </summary>
        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long AccountId)
        {
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)");
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);

            DataTableResponseDTO dtResponse = new DataTableResponseDTO();
            dtResponse.Draw = dtRequest.Draw;

            if (dtRequest.Length == 0)
            {
                throw new ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);
            }

            try
            {
                dtResponse.Data = List(dtRequest.Search, dtRequest.Length, dtRequest.Start, AccountId);

                // The cast requires List to return a List<ClassificationType>. A null or empty
                // page falls through to the branch that sets zero.
                if (dtResponse.Data != null && ((List<ClassificationType>)dtResponse.Data).Count > 0)
                {
                    // The first row's Count is used because each row reports the overall number of
                    // matches. The page's own length would count only the rows on this page.
                    dtResponse.RecordsFiltered = ((List<ClassificationType>)dtResponse.Data)[0].Count;
                }
                else
                {
                    dtResponse.RecordsFiltered = 0;
                }
                dtResponse.PagesTotal = Convert.ToInt32(Math.Ceiling(Convert.ToDouble(dtResponse.RecordsFiltered) / Convert.ToDouble(dtRequest.Length)));
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar ClassificationType", e);
            }

            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest)");
            _logger.LogDebug("return: [{0}]", dtResponse);

            return dtResponse;
        }



        /// <summary>
        /// Forwards the id to the repository; nothing is checked here first.
        /// </summary>
        public void Delete(int id)
        {
            _logger.LogDebug("enter in: void Delete(int id)");
            _logger.LogDebug("id: [{0}]", id);

            try
            {
                _classificationTypeRepository.Delete(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar excluir ClassificationType", e);
            }

            _logger.LogDebug("exit: void Delete(int id)");
            _logger.LogDebug("return: [{0}]", id);
        }
        /// <summary>
        /// The OnlyActives flag is handed to the repository unchanged, so the repository decides
        /// what counts as active. This method adds only logging and exception translation.
        /// </summary>
        public ICollection<ClassificationType> GetAll(bool OnlyActives)
        {
            _logger.LogDebug("enter in: ClassificationType GetAll(bool OnlyActives)");
            ICollection<ClassificationType> classificationTypes = new List<ClassificationType>();
            try
            {
                classificationTypes = _classificationTypeRepository.GetAll(OnlyActives);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar Esp&eacute;cies", e);
            }
            _logger.LogDebug("exit: ICollection<listClassificationType> GetAll(bool OnlyActives)");
            _logger.LogDebug("return: [{0}]", classificationTypes);
            return classificationTypes;
        }
        #region Validate

        /// <summary>
        /// Passes the whole object to VerifyExist, and a true result stops the save with a
        /// ValidationException. The call is outside any try block, so a RepositoryException raised
        /// by VerifyExist reaches the caller unwrapped.
        /// </summary>
        private void ValidateSave(ClassificationType classificationType)
        {
            if (_classificationTypeRepository.VerifyExist(classificationType))
            {
                throw new ValidationException(_localizer["ClassificationType.NameAlreadyUsed"]);
            }
        }
        #endregion
    }
}
