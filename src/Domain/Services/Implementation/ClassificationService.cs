/*
 * Wraps IClassificationRepository for Classification records, forwarding each create, update,
 * read, list and delete call. Any RepositoryException is turned into a ServiceException that keeps
 * the original as its inner exception. Each method logs its arguments on entry and its result on
 * exit at Debug level. ListDataTable builds a paged table response on top of List: it takes the
 * total match count from the first row of the page and derives the page count from that total and
 * the requested page size. Create and Update call ValidateSave before the repository is reached.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace LorveNo.Domain.Services.Implementation
{
    public class ClassificationService : BaseService, IClassificationService
    {
        private readonly ILogger _logger;
        private readonly IClassificationRepository _classificationRepository;
        /// <summary>
        /// Resolves user-facing messages by key; in this class only ListDataTable uses it.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;


        public ClassificationService(
            ILogger<ClassificationService> logger,
            IClassificationRepository classificationRepository,
            IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _classificationRepository = classificationRepository;
            _localizer = localizer;
        }

        /// <summary>
        /// Validates the object, then hands it to the repository and returns the same instance it
        /// received rather than a record read back from storage. Only RepositoryException is
        /// translated. An exception from ValidateSave reaches the caller unchanged because
        /// ValidateSave runs before the try block.
        /// </summary>
        public Classification Create(Classification classification)
        {
            _logger.LogDebug("enter in: Classification Create(Classification classification)");
            _logger.LogDebug("classification: [{0}]", classification);

            ValidateSave(classification);

            try
            {
                _classificationRepository.Create(classification);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar criar Classification", e);
            }

            _logger.LogDebug("exit: Classification Create(Classification classification)");
            _logger.LogDebug("return: [{0}]", classification);
            return classification;
        }

        /// <summary>
        /// Follows the same sequence as Create: validation outside the try, repository Update
        /// inside it, and the argument object returned as given.
        /// </summary>
        public Classification Update(Classification classification)
        {
            _logger.LogDebug("enter in: Classification Update(Classification classification)");
            _logger.LogDebug("classification: [{0}]", classification);

            ValidateSave(classification);

            try
            {
                _classificationRepository.Update(classification);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar atualizar Classification", e);
            }

            _logger.LogDebug("exit: Classification Create(Classification classification)");
            _logger.LogDebug("return: [{0}]", classification);
            return classification;
        }

        /// <summary>
        /// Returns whatever the repository yields for the id. No check for a missing record is made
        /// here, so the outcome for an unknown id depends on the repository.
        /// </summary>
        public Classification GetById(int id)
        {
            _logger.LogDebug("enter in: Classification GetById(int id)");
            _logger.LogDebug("id: [{0}]", id);

            Classification classification;

            try
            {
                classification = _classificationRepository.GetById(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter Classification", e);
            }

            _logger.LogDebug("exit: Classification GetById(int id)");
            _logger.LogDebug("return: [{0}]", classification);
            return classification;
        }

        /// <summary>
        /// Returns the repository's full collection unfiltered; unlike GetById, it does not log the
        /// result.
        /// </summary>
        public ICollection<Classification> GetAll()
        {
            _logger.LogDebug("enter in: ICollection<Classification> GetAll()");

            ICollection<Classification> listClassification;

            try
            {
                listClassification = _classificationRepository.GetAll();

            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter as Classificações", e);
            }

            _logger.LogDebug("exit: ICollection<Classification> GetById()");

            return listClassification;
        }

        /// <summary>
        /// The gender filtering is done entirely by the repository; this method adds only logging
        /// and exception translation.
        /// </summary>
        public ICollection<Classification> GetAllByGender(GenderEnum gender)
        {
            _logger.LogDebug("enter in: ICollection<Classification> GetAllByGender(GenderEnum gender)");
            _logger.LogDebug("gender: [{0}]", gender);

            ICollection<Classification> listClassification;

            try
            {
                listClassification = _classificationRepository.GetAllByGender(gender);

            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter as Classificações", e);
            }

            _logger.LogDebug("exit: ICollection<Classification> GetAllByGender(gender)");

            return listClassification;
        }

        /// <summary>
        /// Passes search text, page size and start offset straight to the repository. No range
        /// check is applied here; ListDataTable is where a zero page size is refused.
        /// </summary>
        public ICollection<Classification> List(string search, int lenght, long start)
        {
            _logger.LogDebug("enter in: Classification List(string search, int lenght, long start)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);

            ICollection<Classification> listClassification = new List<Classification>();

            try
            {
                listClassification = _classificationRepository.List(search, lenght, start);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar Classification", e);
            }

            _logger.LogDebug("exit: ICollection<Classification> List(string search, int lenght, long start)");
            _logger.LogDebug("return: [{0}]", listClassification);

            return listClassification;
        }

        /// <summary>
        /// Draw is copied unchanged from the request into the response. List then fetches one page,
        /// and the filtered total and page count are computed from that page.
        /// </summary>
        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)
        {
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)");
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);

            DataTableResponseDTO dtResponse = new DataTableResponseDTO();
            dtResponse.Draw = dtRequest.Draw;

            // Only zero is rejected. Without this check, the division below would divide by zero,
            // and converting the infinite result to int would fail. The ValidationException is
            // thrown outside the try block, so it is not wrapped in a ServiceException.
            if (dtRequest.Length == 0)
            {
                throw new ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);
            }

            try
            {
                // List is declared to return an ICollection, but the lines below read it back as
                // List<Classification>. The repository must therefore supply that concrete type
                // for the count lookup.
                dtResponse.Data = List(dtRequest.Search, dtRequest.Length, dtRequest.Start);

                if (dtResponse.Data != null && ((List<Classification>)dtResponse.Data).Count > 0)
                {
                    // RecordsFiltered is the total number of rows matching the search, which each
                    // row of the page carries, rather than the size of the page.
                    dtResponse.RecordsFiltered = ((List<Classification>)dtResponse.Data)[0].Count;
                }
                else
                {
                    // A null or empty page gives zero matches and therefore zero pages.
                    dtResponse.RecordsFiltered = 0;
                }
                // The page count is the match total divided by the page size, rounded up. For
                // example, 25 matches at 10 per page gives 2.5, which Math.Ceiling turns into 3
                // pages; 0 matches gives 0 pages.
                dtResponse.PagesTotal = Convert.ToInt32(Math.Ceiling(Convert.ToDouble(dtResponse.RecordsFiltered) / Convert.ToDouble(dtRequest.Length)));
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar Classification", e);
            }

            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest)");
            _logger.LogDebug("return: [{0}]", dtResponse);

            return dtResponse;
        }



        /// <summary>
        /// Forwards the id to the repository and returns nothing. Whether an unknown id counts as
        /// an error is decided by the repository.
        /// </summary>
        public void Delete(int id)
        {
            _logger.LogDebug("enter in: void Delete(int id)");
            _logger.LogDebug("id: [{0}]", id);

            try
            {
                _classificationRepository.Delete(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar excluir Classification", e);
            }

            _logger.LogDebug("exit: void Delete(int id)");
            _logger.LogDebug("return: [{0}]", id);
        }

        #region Validate

        private void ValidateSave(Classification classification)
        {
        }
        #endregion
    }
}
