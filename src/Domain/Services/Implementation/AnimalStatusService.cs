/*
 * Wraps the animal status repository with debug logging, a duplicate check before saving, and
 * conversion of RepositoryException into ServiceException that keeps the original as its inner
 * exception. Create and Update both run ValidateSave before any write, so a rejected status never
 * reaches the repository. ListDataTable builds on List and derives the filtered record total and
 * the page count from what List returns. GetAll is the only method that reorders data; it sorts by
 * Label before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using LorveNo.Domain.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace LorveNo.Domain.Services.Implementation
{
    public class AnimalStatusService : BaseService, IAnimalStatusService
    {
        #region Attributes
        
        private readonly ILogger _logger;
        private readonly IAnimalStatusRepository _animalStatusRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;
        
        #endregion
        
        public AnimalStatusService(ILogger<AnimalStatusService> logger, IAnimalStatusRepository animalStatusRepository, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _animalStatusRepository = animalStatusRepository;
            _localizer = localizer;
        }

        /// <summary>
        /// Validation runs outside the try, so its ValidationException reaches the caller
        /// unwrapped, while repository failures become ServiceException. The same instance passed
        /// in is returned, carrying whatever the repository set on it during Create.
        /// </summary>
        public AnimalStatus Create(AnimalStatus animalStatus)
        {
            _logger.LogDebug("enter in: AnimalStatus Create(AnimalStatus animalStatus)");
            _logger.LogDebug("animalStatus: [{0}]", animalStatus);
            
            ValidateSave(animalStatus);
            
            try
            {
                _animalStatusRepository.Create(animalStatus);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar criar AnimalStatus", e);
            }
                
            _logger.LogDebug("exit: AnimalStatus Create(AnimalStatus animalStatus)");
            _logger.LogDebug("return: [{0}]", animalStatus);
            return animalStatus;
        }

        /// <summary>
        /// Same flow as Create: the duplicate check first, then the repository update, then the
        /// passed-in object is returned.
        /// </summary>
        public AnimalStatus Update(AnimalStatus animalStatus)
        {
            _logger.LogDebug("enter in: AnimalStatus Update(AnimalStatus animalStatus)");
            _logger.LogDebug("animalStatus: [{0}]", animalStatus);
            
            ValidateSave(animalStatus);
            
            try
            {
                _animalStatusRepository.Update(animalStatus);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar atualizar AnimalStatus", e);
            }
                
            _logger.LogDebug("exit: AnimalStatus Create(AnimalStatus animalStatus)");
            _logger.LogDebug("return: [{0}]", animalStatus);
            return animalStatus;
        }

        /// <summary>
        /// No existence check is made here; the outcome for an unknown id depends on the
        /// repository, and only a RepositoryException is translated.
        /// </summary>
        public void Delete(long id)
        {
            _logger.LogDebug("enter in: void Delete(int id)");
            _logger.LogDebug("id: [{0}]", id);
            
            try
            {
                _animalStatusRepository.Delete(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar excluir AnimalStatus", e);
            }
                
            _logger.LogDebug("exit: void Delete(int id)");
            _logger.LogDebug("return: [{0}]", id);
        }

        /// <summary>
        /// The repository result is returned as is, with no null check, so callers must handle
        /// whatever comes back for an unknown id.
        /// </summary>
        public AnimalStatus GetById(long id)
        {
            _logger.LogDebug("enter in: AnimalStatus GetById(int id)");
            _logger.LogDebug("id: [{0}]", id);
            
            AnimalStatus animalStatus;
            try
            {
                animalStatus = _animalStatusRepository.GetById(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter AnimalStatus", e);
            }
                
            _logger.LogDebug("exit: AnimalStatus GetById(int id)");
            _logger.LogDebug("return: [{0}]", animalStatus);
            return animalStatus;
        }

        /// <summary>
        /// The empty list set just below is always replaced by the repository result or abandoned
        /// when the exception is rethrown, so an empty result on failure is never returned.
        /// </summary>
        public ICollection<AnimalStatus> List(string search, int lenght, long start)
        {
            _logger.LogDebug("enter in: AnimalStatus List(string search, int lenght, long start)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);
            
            ICollection<AnimalStatus> lstAnimalStatus = new List<AnimalStatus>();
            try
            {
                lstAnimalStatus = _animalStatusRepository.List(search, lenght, start);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar AnimalStatus", e);
            }
                
            _logger.LogDebug("exit: ICollection<AnimalStatus> List(string search, int lenght, long start)");
            _logger.LogDebug("return: [{0}]", lstAnimalStatus);
            return lstAnimalStatus;
        }
        
        /// <summary>
        /// Draw is echoed from the request so the caller can match this response to the request
        /// that produced it.
        /// </summary>
        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)
        {
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)");
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);
            
            DataTableResponseDTO datatable = new DataTableResponseDTO() { Draw = dtRequest.Draw};
            
            // Length is the divisor in the page count below, so zero is rejected before any query
            // runs; only zero is checked here.
            if (dtRequest.Length == 0)
                throw new ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);
            
            try
            {
                datatable.Data = List(dtRequest.Search, dtRequest.Length, dtRequest.Start);

                // The cast assumes the repository returns a List<AnimalStatus>; any other
                // collection type would throw InvalidCastException. RecordsFiltered is read from
                // the Count of the first row, so the repository must put the total match count on
                // each row, not the page size.
                if (datatable.Data !=null && ((List<AnimalStatus>)datatable.Data).Count > 0)
                {
                    datatable.RecordsFiltered = ((List<AnimalStatus>)datatable.Data)[0].Count;
                }
                else
                {
                    datatable.RecordsFiltered = 0;
                }
                
                // Pages round up: 23 filtered records with Length 10 gives 23 / 10 = 2.3, which
                // becomes 3 pages. With no rows, RecordsFiltered is 0 and the result is 0 pages.
                datatable.PagesTotal = Convert.ToInt32(Math.Ceiling(
                    (double) datatable.RecordsFiltered / (double) dtRequest.Length));
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar AnimalStatus", e);
            }
            
            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest)");
            _logger.LogDebug("return: [{0}]", datatable);
            return datatable;
        }
        
        
        /// <summary>
        /// OnlyActives is passed to the repository unchanged. The results are copied into a list,
        /// sorted in place, then copied again into the returned collection.
        /// </summary>
        public ICollection<AnimalStatus> GetAll(bool OnlyActives)
        {
            _logger.LogDebug("enter in: AnimalStatus GetAll(bool OnlyActives)");
            _logger.LogDebug("OnlyActives: [{0}]", OnlyActives);

            ICollection<AnimalStatus> lstAnimalStatus = new List<AnimalStatus>();
            try
            {
                List<AnimalStatus> auxlst = _animalStatusRepository.GetAll(OnlyActives).ToList();
                
                // string.CompareTo compares using the current culture, so the order of labels can
                // change with the culture. A null Label on the left-hand item would throw
                // NullReferenceException.
                auxlst.Sort(delegate (AnimalStatus x, AnimalStatus y) {
                    return x.Label.CompareTo(y.Label);
                });
                lstAnimalStatus = new List<AnimalStatus>(auxlst);
                
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar os Status de Animal", e);
            }

            _logger.LogDebug("exit: ICollection<AnimalStatus> GetAll(bool OnlyActives)");
            _logger.LogDebug("return: [{0}]", lstAnimalStatus);
            
            return lstAnimalStatus;
        }
        
        
        /// <summary>
        /// The repository decides what counts as an existing record. A match raises a localized
        /// ValidationException whose key refers to the label, and this happens before any write in
        /// Create or Update.
        /// </summary>
        private void ValidateSave(AnimalStatus animalStatus)
        {
            if (_animalStatusRepository.VerifyExist(animalStatus))
                throw new ValidationException(_localizer["AnimalStatus.LabelAlreadyUsed"]);
        }
    }
}
