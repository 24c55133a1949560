/*
 * Wraps the drug-classification repository in a service layer. Each public method logs its
 * arguments at debug level, calls the matching repository method, and rethrows any
 * RepositoryException as a ServiceException that keeps the original as its inner exception. Create
 * and Update first pass the entity through ValidateSave, which asks the repository about a
 * conflicting record and rejects it with a localized ValidationException before anything is
 * written. ListDataTable builds on List to produce a paged response, taking the filtered total
 * from the first returned row and deriving the page count from it.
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
    /// <summary>
    /// Holds no state besides its three injected dependencies, so calls share nothing and need no
    /// particular order.
    /// </summary>
    public class DrugClassificationService : BaseService, IDrugClassificationService
    {
        private readonly ILogger _logger;
        private readonly IDrugClassificationRepository _DrugClassificationRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;
        public DrugClassificationService(ILogger<DrugClassificationService> logger,
            IDrugClassificationRepository DrugClassificationRepository, IStringLocalizer<ServiceResource> localizer) 
        {
            _logger = logger;
            _DrugClassificationRepository = DrugClassificationRepository;
            _localizer = localizer;
        }

        /// <summary>
        /// Returns the same instance it was given, so any values the repository sets on it while
        /// creating are visible to the caller. ValidateSave runs outside the try, so a
        /// RepositoryException raised by its check is not wrapped.
        /// </summary>
        public DrugClassification Create(DrugClassification DrugClassification)
        {
            _logger.LogDebug("enter in: DrugClassification Create(DrugClassification DrugClassification)");
            _logger.LogDebug("DrugClassification: [{0}]", DrugClassification);

            ValidateSave(DrugClassification);

            try {               
                _DrugClassificationRepository.Create(DrugClassification);
            }catch(RepositoryException repEx) {
                throw new ServiceException("Erro ao tentar criar DrugClassification", repEx);
            }

            _logger.LogDebug("exit: DrugClassification Create(DrugClassification DrugClassification)");
            _logger.LogDebug("return: [{0}]", DrugClassification);

            return DrugClassification;
        }

        /// <summary>
        /// Runs the same conflict check as Create before writing, then returns the passed instance
        /// rather than reloading it from the repository.
        /// </summary>
        public DrugClassification Update(DrugClassification DrugClassification)
        {
            _logger.LogDebug("enter in: DrugClassification Update(DrugClassification DrugClassification)");
            _logger.LogDebug("DrugClassification: [{0}]", DrugClassification);
            ValidateSave(DrugClassification);   
            try {               
                _DrugClassificationRepository.Update(DrugClassification);
            }catch(RepositoryException repEx) {
                throw new ServiceException("Erro ao tentar atualizar DrugClassification", repEx);
            }
            
            _logger.LogDebug("exit: DrugClassification Create(DrugClassification DrugClassification)");
            _logger.LogDebug("return: [{0}]", DrugClassification);

            return DrugClassification;
        }

        /// <summary>
        /// Returns whatever the repository yields for the id without further checks; only
        /// RepositoryException is translated, and any other exception reaches the caller unchanged.
        /// </summary>
        public DrugClassification GetById(int id)
        {
            _logger.LogDebug("enter in: DrugClassification GetById(int id)");
            _logger.LogDebug("id: [{0}]", id);

            DrugClassification model;
            try {               
                model = _DrugClassificationRepository.GetById(id);
            }catch(RepositoryException repEx) {
                throw new ServiceException("Erro ao tentar obter DrugClassification", repEx);
            }
            _logger.LogDebug("exit: DrugClassification GetById(int id)");
            _logger.LogDebug("return: [{0}]", model);
            return model;
        }

        /// <summary>
        /// Passes search text, page size and offset straight through. The empty list assigned first
        /// is replaced by the repository result, so a null from the repository is returned as null.
        /// </summary>
        public ICollection<DrugClassification> List(string search, int lenght, long start)
        {
            _logger.LogDebug("enter in: DrugClassification List(string search, int lenght, long start)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);
            ICollection<DrugClassification> model = new List<DrugClassification>();
            try {               
                model = _DrugClassificationRepository.List(search, lenght, start);
            }catch(RepositoryException repEx) {
                throw new ServiceException("Erro ao tentar listar DrugClassification", repEx);
            }
            _logger.LogDebug("exit: ICollection<DrugClassification> List(string search, int lenght, long start)");
            _logger.LogDebug("return: [{0}]",model);
            return model;
        }

        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)
        {
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)");
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);
            var dataTable = new DataTableResponseDTO();
            dataTable.Draw = dtRequest.Draw;
            // A zero length is refused before any query, because the page count below divides by
            // it.
            if(dtRequest.Length == 0)
                throw new ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);
                
            try {               
                
                // List already turns repository failures into ServiceException, so those pass
                // through the catch below untouched.
                dataTable.Data = List(dtRequest.Search, dtRequest.Length, dtRequest.Start);

                // The cast requires the repository to hand back a List. The total for the whole
                // filtered set is read from the Count of the first row, and a null or empty page
                // gives 0.
                if(dataTable.Data != null && ((List<DrugClassification>)dataTable.Data).Count > 0) {
                    dataTable.RecordsFiltered = ((List<DrugClassification>)dataTable.Data)[0].Count;
                } else {
                    dataTable.RecordsFiltered = 0;
                }

                // Rounds up so a partial last page counts: 7 filtered rows at a length of 5 give
                // ceiling(1.4) = 2 pages, and 0 rows give 0 pages.
                dataTable.PagesTotal  = Convert.ToInt32(Math.Ceiling((double)dataTable.RecordsFiltered/(double)dtRequest.Length));
            }catch(RepositoryException repEx) {
                throw new ServiceException("Erro ao tentar listar DrugClassification", repEx);
            }
            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest)");
            _logger.LogDebug("return: [{0}]",dataTable);
            return dataTable;
        }

        /// <summary>
        /// Returns every classification with no paging, logging or exception translation, leaving
        /// Draw, RecordsFiltered and PagesTotal at their defaults; a RepositoryException here
        /// reaches the caller unwrapped.
        /// </summary>
        public DataTableResponseDTO GetAllDTO()
        {
            return new DataTableResponseDTO()
            {
                Data = _DrugClassificationRepository.GetAll()
            };
        }

        /// <summary>
        /// Delegates removal by id; it returns nothing, so the id is what gets logged on exit.
        /// </summary>
        public void Delete(int id)
        {
            _logger.LogDebug("enter in: void Delete(int id)");
            _logger.LogDebug("id: [{0}]", id);
            
            try {               
                _DrugClassificationRepository.Delete(id);
            }catch(RepositoryException repEx) {
                throw new ServiceException("Erro ao tentar excluir DrugClassification", repEx);
            }
            _logger.LogDebug("exit: void Delete(int id)");
            _logger.LogDebug("return: [{0}]", id);
        }
        /// <summary>
        /// Uses the same repository call, GetByDrug, that DrugService.GetById uses to fill a drug's
        /// classification list.
        /// </summary>
        public ICollection<DrugClassification> GetByDrugs(long drugsId)
        {
            _logger.LogDebug("enter in: ICollection<DrugClassification> GetByDrugs(long drugsId)");
            _logger.LogDebug("id: [{0}]", drugsId);

            ICollection<DrugClassification> model;
            try
            {
                model = _DrugClassificationRepository.GetByDrug(drugsId);
            }
            catch (RepositoryException repEx)
            {
                throw new ServiceException("Erro ao tentar obter Pelage", repEx);
            }
            _logger.LogDebug("exit in: ICollection<DrugClassification> GetByDrugs(long drugsId)");
            _logger.LogDebug("return: [{0}]", drugsId);
            return model;
        }

       

        #region Metodos Privados

      
        /// <summary>
        /// Called by Create and Update before the write. VerifyExist decides what counts as a
        /// conflict, and a true result aborts the save with the localized message.
        /// </summary>
        private void ValidateSave(DrugClassification DrugClassification)
        {
            if (_DrugClassificationRepository.VerifyExist(DrugClassification))
            {
                throw new ValidationException(_localizer["DrugClassification.NameAlreadyUsed"]);
            }
        }

        #endregion 
        
    }
    }
