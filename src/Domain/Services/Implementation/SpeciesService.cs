using LorveNo.Domain.DTO;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace LorveNo.Domain.Services.Implementation
{
    /// <summary>
    /// Service for animal species. Species are not scoped to an account in any of these methods.
    /// </summary>
    public class SpeciesService : BaseService, ISpeciesService
    {
        private readonly ILogger _logger;
        private readonly ISpeciesRepository _speciesRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public SpeciesService(ILogger<SpeciesService> logger,
                          ISpeciesRepository speciesRepository,
                          IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _speciesRepository = speciesRepository;
            _localizer = localizer;
            
        }

        /// <summary>
        /// Create a new species on database
        /// </summary>
        /// <param name="species"></param>
        /// <returns></returns>
        public Models.Species Create(Models.Species species)
        {
            // enter in
            _logger.LogDebug("enter in: Species Create(Species species)");
            // add param in logger
            _logger.LogDebug("species: [{0}]", species);

            // validate values of species fields
            ValidateSave(species);

            try
            {
                _speciesRepository.Create(species);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar criar Esp&eacute;cies", e);
            }
            // exit
            _logger.LogDebug("exit: Species Create(Species species)");
            // add return value in logger
            _logger.LogDebug("return: [{0}]", species);

            return species;
        }

        /// <summary>
        /// Update existing species on database
        /// </summary>
        /// <param name="species"></param>
        /// <returns></returns>
        public Models.Species Update(Models.Species species)
        {
            // enter in
            _logger.LogDebug("enter in: Species Update(Species species)");
            // add param in logger
            _logger.LogDebug("species: [{0}]", species);

            // validate values of species fields
            ValidateSave(species);

            try
            {
                _speciesRepository.Update(species);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar atualizar Esp&eacute;cies", e);
            }
            // exit
            _logger.LogDebug("exit: Species Create(Species species)");
            // add return value in logger
            _logger.LogDebug("return: [{0}]", species);

            return species;
        }

        /// <summary>
        /// Get species by id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Models.Species GetById(int id)
        {
            // enter in
            _logger.LogDebug("enter in: Species GetById(int id)");
            // add param in logger
            _logger.LogDebug("id: [{0}]", id);

            Models.Species result;
            try
            {
                result = _speciesRepository.GetById(id);

            }
            catch (RepositoryException e)
            {
                // error on get Species from database, then throw exception to up layer
                throw new ServiceException("Erro ao tentar obter Esp&eacute;cies", e);
            }

            // exit 
            _logger.LogDebug("exit: Species GetById(int id)");
            // return value
            _logger.LogDebug("return: [{0}]", result);

            return result;
        }

        /// <summary>
        /// Get all species with filters (searchkey, registers length start at control register) 
        /// </summary>
        /// <param name="search"> searchKey to find </param>
        /// <param name="lenght"> limit of rows in result query </param>
        /// <param name="start"> offset results </param>
        /// <returns>ICollection<Species></returns>
        public ICollection<Models.Species> List(string search, int lenght, long start)
        {
            // enter in
            _logger.LogDebug("enter in: Species List(string search, int lenght, long start)");
            // add param in logger
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);
            // prepare result
            ICollection<Models.Species> result = new List<Models.Species>();
            try
            {
                result = _speciesRepository.List(search, lenght, start);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar Esp&eacute;cies", e);
            }
            // exit
            _logger.LogDebug("exit: ICollection<Species> List(string search, int lenght, long start)");
            // add return value in logger
            _logger.LogDebug("return: [{0}]", result);

            return result;
        }

        /// <summary>
        /// Get all dataTable species with filters (searchkey, registers length start at control register)
        /// </summary>
        /// <param name="dtRequest"></param>
        /// <returns></returns>
        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)
        {
            // enter in
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)");
            // add param in logger
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);
            // prepare result
            DataTableResponseDTO result = new DataTableResponseDTO();
            result.Draw = dtRequest.Draw;

            // a length of zero is not allowed
            if (dtRequest.Length == 0)
            {
                throw new ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);
            }

            try
            {
                result.Data = List(dtRequest.Search, dtRequest.Length, dtRequest.Start);

                // if contain any register,then get value of totalfiltered rows
                if (result.Data != null && ((List<Models.Species>)result.Data).Count > 0)
                {
                    result.RecordsFiltered = ((List<Models.Species>)result.Data)[0].Count;
                }
                else
                {
                    result.RecordsFiltered = 0;
                }

                // Pages are rounded up. For example, 21 rows with a length of 20 gives 2 pages.
                result.PagesTotal = Convert.ToInt32(Math.Ceiling(((double)result.RecordsFiltered / dtRequest.Length)));
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar Species", e);
            }
            // exit
            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest)");
            // add return value in logger
            _logger.LogDebug("return: [{0}]", result);

            return result;
        }

        /// <summary>
        /// Delete a species from database
        /// </summary>
        /// <param name="id"></param>
        public void Delete(int id)
        {
            // enter in
            _logger.LogDebug("enter in: void Delete(int id)");
            // add param in logger
            _logger.LogDebug("id: [{0}]", id);

            try
            {
                _speciesRepository.Delete(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar excluir Species", e);
            }
            // exit
            _logger.LogDebug("exit: void Delete(int id)");
            // add return value in logger
            _logger.LogDebug("return: [{0}]", id);
        }


        /// <summary>
        /// Validate data for create or update species
        /// </summary>
        /// <param name="species"></param>
        private void ValidateSave(Models.Species species)
        {
            // check if species already exists
            if (_speciesRepository.VerifyExist(species))
            {
                throw new ValidationException(_localizer["Species.AreaNotBase"]);
            }
        }

        /// <summary>
        /// Gat all species with option to get only actives
        /// </summary>
        /// <param name="OnlyActives"></param>
        /// <returns></returns>
        public ICollection<Models.Species> GetAll(bool OnlyActives)
        {
            // enter in
            _logger.LogDebug("enter in: Species GetAll(bool OnlyActives)");
            // add param in logger
            _logger.LogDebug("OnlyActives: [{0}]", OnlyActives);
            // prepare result
            ICollection<Models.Species> result = new List<Models.Species>();
            try
            {
                result = _speciesRepository.GetAll(OnlyActives);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar Esp&eacute;cies", e);
            }
            // exit
            _logger.LogDebug("exit: ICollection<Species> GetAll(bool OnlyActives)");
            // add return value in logger
            _logger.LogDebug("return: [{0}]", result);

            return result;
        }

        /// <summary>
        /// Get all species by classification type
        /// </summary>
        /// <param name="classificationTypeId"></param>
        /// <param name="onlyActives"></param>
        /// <returns></returns>
        public ICollection<Models.Species> GetAll(long classificationTypeId, bool onlyActives)
        {
            // enter in
            _logger.LogDebug("enter in: ICollection<Species> GetAll(long classificationTypeId, bool onlyActives)");
            // add param in logger
            _logger.LogDebug("classificationTypeId: [{0}]", classificationTypeId);
            _logger.LogDebug("onlyActives: [{0}]", onlyActives);
            // prepare result
            ICollection<Models.Species> result = new List<Models.Species>();
            try
            {
                result = _speciesRepository.GetAll(classificationTypeId, onlyActives);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar Esp&eacute;cies", e);
            }
            // exit
            _logger.LogDebug("exit: ICollection<Species> GetAll(long classificationTypeId, bool onlyActives)");
            // add return value in logger
            _logger.LogDebug("return: [{0}]", result);

            return result;
        }
    }
}
