/*
 * Application service for subspecies records that sits between callers and the subspecies and
 * pelage repositories. Create and Update run ValidateSave first, then pass the same object to the
 * repository and return it. Every repository call is wrapped so that a RepositoryException reaches
 * callers as a ServiceException with a fixed message, while validation errors pass through
 * unchanged. GetById and GetAllFull fill each subspecies' Pelages with a second repository call,
 * whereas GetAll and List return repository results as given. ListDataTable turns a
 * DataTableRequestDTO into a paged DataTableResponseDTO by calling List and deriving the
 * filtered-record and page totals from the first row.
 */
using System;
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace LorveNo.Domain.Services.Implementation
{
    /// <summary>
    /// Keeps no state beyond its injected dependencies, each assigned once in the constructor.
    /// </summary>
    public class SubSpeciesService : BaseService, ISubSpeciesService
    {
        private readonly ILogger _logger;
        private readonly ISubSpeciesRepository _subSpeciesRepository;
        private readonly IPelageRepository _pelageRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public SubSpeciesService(
            ILogger<SubSpeciesService> logger,
            ISubSpeciesRepository subSpeciesRepository,
            IPelageRepository pelageRepository,
            IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _subSpeciesRepository = subSpeciesRepository;
            _pelageRepository = pelageRepository;
            _localizer = localizer;
        }

        public SubSpecies Create(SubSpecies subSpecies)
        {
            _logger.LogDebug("enter in: SubSpecies Create(SubSpecies subSpecies)");
            _logger.LogDebug("subSpecies: [{0}]", subSpecies);

            // Validation runs before the try block, so a ValidationException, or a
            // RepositoryException raised by the existence check inside ValidateSave, reaches the
            // caller unwrapped; only the Create call itself is translated into a ServiceException.
            ValidateSave(subSpecies);
            
            try
            {
                // The caller's object is passed to the repository and returned as is, so anything
                // the repository sets on it is visible in the returned value.
                _subSpeciesRepository.Create(subSpecies);
            }
            catch (RepositoryException exc)
            {
                throw new ServiceException("Erro ao tentar criar Subesp&eacute;cies", exc);
            }
            
            _logger.LogDebug("exit: SubSpecies Create(SubSpecies subSpecies)");
            _logger.LogDebug("return: [{0}]", subSpecies);
            
            return subSpecies;
        }

        public SubSpecies Update(SubSpecies subSpecies)
        {
            _logger.LogDebug("enter in: SubSpecies Update(SubSpecies subSpecies)");
            _logger.LogDebug("subSpecies: [{0}]", subSpecies);
            // Update applies the same rules as Create, including the repository existence check,
            // before saving.
            ValidateSave(subSpecies);

            try
            {
                _subSpeciesRepository.Update(subSpecies);
            }
            catch (RepositoryException exc)
            {
                throw new ServiceException("Erro ao tentar atualizar Subesp&eacute;cies", exc);
            }
            
            _logger.LogDebug("exit: SubSpecies Create(SubSpecies subSpecies)");
            _logger.LogDebug("return: [{0}]", subSpecies);

            return subSpecies;
        }

        public void Delete(int id)
        {
            _logger.LogDebug("enter in: void Delete(int id)");
            _logger.LogDebug("id: [{0}]", id);

            try
            {
                // The id goes straight to the repository with no validation step in this method.
                _subSpeciesRepository.Delete(id);
            }
            catch (RepositoryException exc)
            {
                throw new ServiceException("Erro ao tentar excluir Subesp&eacute;cies", exc);
            }          
            
            _logger.LogDebug("exit: void Delete(int id)");
            _logger.LogDebug("return: [{0}]", id);
        }

        public SubSpecies GetById(int id)
        {
            _logger.LogDebug("enter in: SubSpecies GetById(int id)");
            _logger.LogDebug("id: [{0}]", id);

            SubSpecies subSpecies;
            
            try
            {
                subSpecies = _subSpeciesRepository.GetById(id);

                // Pelages come from a separate query keyed by the same id and are attached to the
                // loaded subspecies; both calls share one try block, so a repository failure in
                // either surfaces as the same ServiceException.
                subSpecies.Pelages = _pelageRepository.GetBySubSpecie(id);
            }
            catch (RepositoryException exc)
            {
                throw new ServiceException("Erro ao tentar obter Subesp&eacute;cies", exc);
            } 
            
            _logger.LogDebug("exit: SubSpecies GetById(int id)");
            _logger.LogDebug("return: [{0}]", subSpecies);
            
            return subSpecies;
        }

        public Dictionary<long, string> GetAllIdName()
        {
            _logger.LogDebug("enter in: Dictionary<long,string> GetAllIdName()");

            Dictionary<long, string> species;
            
            try
            {
                // The dictionary maps each subspecies id to its name exactly as the repository
                // builds it.
                species = _subSpeciesRepository.GetAllIdName();
            }
            catch (RepositoryException exc)
            {
                throw new ServiceException("Erro ao tentar obter Subesp&eacute;cies", exc);
            }
            
            _logger.LogDebug("exit: Dictionary<long,string> GetAllIdName()");

            return species;

        }

        public ICollection<SubSpecies> GetAll(bool OnlyActives)
        {
            _logger.LogDebug("enter in: SubSpecies GetAll(bool OnlyActives) ");
            _logger.LogDebug("OnlyActives: [{0}]", OnlyActives);

            ICollection<SubSpecies> subSpecies = new List<SubSpecies>();
            
            try
            {
                // OnlyActives is forwarded unchanged, and unlike GetAllFull no pelages are
                // attached to the results.
                subSpecies = _subSpeciesRepository.GetAll(OnlyActives);           
            }
            catch (RepositoryException exc)
            {
                throw new ServiceException("Erro ao tentar listar Subesp&eacute;cies", exc);
            }

            _logger.LogDebug("exit: ICollection<SubSpecies> GetAll(bool OnlyActives)");
            _logger.LogDebug("return: [{0}]", subSpecies);

            return subSpecies;
        }
        public ICollection<SubSpecies> GetAllFull(bool OnlyActives)
        {
            _logger.LogDebug("enter in: SubSpecies GetAll(bool OnlyActives) ");
            _logger.LogDebug("OnlyActives: [{0}]", OnlyActives);

            ICollection<SubSpecies> subSpecies = new List<SubSpecies>();
            
            try
            {
                subSpecies = _subSpeciesRepository.GetAll(OnlyActives);           
                // One pelage repository call is made per returned subspecies, so a list of 50
                // items costs 51 repository calls in total.
                foreach (var item in subSpecies)
                {
                    item.Pelages = _pelageRepository.GetBySubSpecie(item.Id);
                }
            }
            catch (RepositoryException exc)
            {
                throw new ServiceException("Erro ao tentar listar Subesp&eacute;cies", exc);
            }

            _logger.LogDebug("exit: ICollection<SubSpecies> GetAll(bool OnlyActives)");
            _logger.LogDebug("return: [{0}]", subSpecies);

            return subSpecies;
        }

        public ICollection<SubSpecies> GetAll(long speciesId, bool onlyActives)
        {
            _logger.LogDebug("enter in: ICollection<SubSpecies> GetAll(long speciesId, bool onlyActives)");
            _logger.LogDebug("speciesId: [{0}]", speciesId);
            _logger.LogDebug("onlyActives: [{0}]", onlyActives);

            ICollection<SubSpecies> subSpecies = new List<SubSpecies>();

            try
            {
                // The species id and the active flag are forwarded without any checks.
                subSpecies = _subSpeciesRepository.GetAll(speciesId, onlyActives);           
            }
            catch (RepositoryException exc)
            {
                throw new ServiceException("Erro ao tentar listar Subesp&eacute;cies", exc);
            }

            _logger.LogDebug("exit: ICollection<SubSpecies> GetAll(long speciesId, bool onlyActives)");
            _logger.LogDebug("return: [{0}]", subSpecies);

            return subSpecies;
        }

        public ICollection<SubSpecies> List(string search, int lenght, long start)
        {
            _logger.LogDebug("enter in: SubSpecies List(string search, int lenght, long start)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);

            ICollection<SubSpecies> subSpecies = new List<SubSpecies>();
            
            try
            {      
                // Paging is done by the repository: lenght is the page size and start the offset,
                // passed along with the search text.
                subSpecies = _subSpeciesRepository.List(search, lenght, start);
            }
            catch (RepositoryException exc)
            {
                throw new ServiceException("Erro ao tentar listar Subesp&eacute;cies", exc);
            }

            _logger.LogDebug("exit: ICollection<SubSpecies> List(string search, int lenght, long start)");
            _logger.LogDebug("return: [{0}]", subSpecies);

            return subSpecies;
        }

        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)
        {
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)");
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);

            DataTableResponseDTO dataTableResponse = new DataTableResponseDTO();

            dataTableResponse.Draw = dtRequest.Draw;

            // Only a Length of exactly zero is rejected. Without this, the double division for
            // PagesTotal would give infinity and Convert.ToInt32 would throw. The throw happens
            // outside the try block, so it is never wrapped.
            if (dtRequest.Length == 0)
            {
                throw new ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);
            }

            try
            {
                // This calls the service's own List, so that method's logging and exception
                // wrapping also apply.
                dataTableResponse.Data = List(dtRequest.Search, dtRequest.Length, dtRequest.Start);

                // The casts require List to return a List<SubSpecies>. The filtered total is read
                // from the Count property of the first row, so each row is expected to carry that
                // total; null or empty data gives 0.
                if (dataTableResponse.Data != null && ((List<SubSpecies>)dataTableResponse.Data).Count > 0)
                {
                    dataTableResponse.RecordsFiltered = ((List<SubSpecies>)dataTableResponse.Data)[0].Count;
                }
                else
                {
                    dataTableResponse.RecordsFiltered = 0;
                }

                // The page count rounds up: 25 filtered records with Length 10 is 2.5, which gives
                // 3 pages, and zero records gives 0 pages.
                dataTableResponse.PagesTotal = Convert.ToInt32(Math.Ceiling((double)dataTableResponse.RecordsFiltered / dtRequest.Length));
            }
            catch (RepositoryException exc)
            {
                throw new ServiceException("Erro ao tentar listar Subesp&eacute;cies", exc);
            }
            
            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest)");
            _logger.LogDebug("return: [{0}]", dataTableResponse);
            
            return dataTableResponse;
        }
        
        /// <summary>
        /// The checks run in a fixed order: name present, then species chosen, then the repository
        /// existence check. The database is therefore queried only after the two in-memory checks
        /// pass.
        /// </summary>
        private void ValidateSave(SubSpecies subSpecies)
        {
            if(string.IsNullOrEmpty(subSpecies.Name))
            {
                throw new ValidationException(_localizer["SubSpecies.NameEmpty"]);
            }

            // A Species whose Id is 0 or negative counts as not selected, the same as a null
            // Species.
            if(subSpecies.Species == null || subSpecies.Species.Id <= 0)
            {
                throw new ValidationException(_localizer["SubSpecies.SpecieNotSelected"]);
            }

            if (_subSpeciesRepository.VerifyExist(subSpecies))
            {
                throw new ValidationException(_localizer["SubSpecies.NameAlreadyUsed"]);
            }
        }
    }
}
