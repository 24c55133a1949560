/*
 * Provides create, update, delete and listing of Pelage records on top of the pelage repository,
 * with localized validation errors. Create and Update first reject a pelage that the repository
 * reports as already existing, then write it. The listing calls either return records sorted by
 * name or pass paging through to the repository, and ListDataTable wraps a paged list into a
 * data-table response with filtered count and page total. Repository failures are rethrown as
 * ServiceException.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorveNo.Domain.Services.Implementation
{
    public class PelageService : BaseService, IPelageService
    {

        private readonly ILogger _logger;
        private readonly IPelageRepository _pelageRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public PelageService(ILogger<PelageService> logger,
                            IPelageRepository pelageRepository,
                            IStringLocalizer<ServiceResource> localizer)
        {

            _logger = logger;
            _pelageRepository = pelageRepository;
            _localizer = localizer;
        }

        /// <summary>
        /// Validation runs before the write, so a duplicate never reaches the repository.
        /// </summary>
        public Pelage Create(Pelage pelage)
        {
            _logger.LogDebug("enter in: Pelage Create(Pelage pelage)");
            _logger.LogDebug("pelage: [{0}]", pelage);

            // Throws ValidationException with the localized "name already used" text when
            // VerifyExist returns true.
            ValidateSave(pelage);

            try
            {
                _pelageRepository.Create(pelage);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar criar Pelage", e);
            }

            _logger.LogDebug("exit: Pelage Create(Pelage pelage)");
            _logger.LogDebug("return: [{0}]", pelage);
            return pelage;
        }

        /// <summary>
        /// Same duplicate check as Create; whether a record is matched against itself here depends
        /// on VerifyExist.
        /// </summary>
        public Pelage Update(Pelage pelage)
        {
            _logger.LogDebug("enter in: Pelage Update(Pelage pelage)");
            _logger.LogDebug("pelage: [{0}]", pelage);

            ValidateSave(pelage);

            try
            {
                _pelageRepository.Update(pelage);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar atualizar Pelage", e);
            }

            _logger.LogDebug("exit: Pelage Create(Pelage pelage)");
            _logger.LogDebug("return: [{0}]", pelage);
            return pelage;
        }

        /// <summary>
        /// Deletes by id, wrapping repository errors; the id is logged again on exit as the return
        /// value.
        /// </summary>
        public void Delete(int id)
        {
            _logger.LogDebug("enter in: void Delete(int id)");
            _logger.LogDebug("id: [{0}]", id);

            try
            {
                _pelageRepository.Delete(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar excluir Pelage", e);
            }

            _logger.LogDebug("exit: void Delete(int id)");
            _logger.LogDebug("return: [{0}]", id);
        }

        /// <summary>
        /// Returns every pelage, sorted by Name in the service rather than relying on the
        /// repository order.
        /// </summary>
        public ICollection<Pelage> GetAll()
        {
            _logger.LogDebug("enter in: ICollection<Pelage> GetAll()");

            ICollection<Pelage> lstPelage = new List<Pelage>();

            try
            {
                var pelages = _pelageRepository.GetAll().ToList();
                // string.CompareTo compares using the current culture, and a null Name on x would
                // throw during the sort.
                pelages.Sort((x, y) => x.Name.CompareTo(y.Name));
                lstPelage = new List<Pelage>(pelages);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar as Pelagens", e);
            }

            _logger.LogDebug("exit: ICollection<Pelage> GetAll()");
            _logger.LogDebug("return: [{0}]", lstPelage);
            return lstPelage;
        }

        public Pelage GetById(int id)
        {
            _logger.LogDebug("enter in: Pelage GetById(int id)");
            _logger.LogDebug("id: [{0}]", id);

            Pelage pelage;

            try
            {
                pelage = _pelageRepository.GetById(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter Pelage", e);
            }

            _logger.LogDebug("exit: Pelage GetById(int id)");
            _logger.LogDebug("return: [{0}]", pelage);
            return pelage;
        }

        /// <summary>
        /// Passes search text, page size and start offset straight to the repository and returns
        /// its page unchanged.
        /// </summary>
        public ICollection<Pelage> List(string search, int lenght, long start)
        {
            _logger.LogDebug("enter in: Pelage List(string search, int lenght, long start)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);

            ICollection<Pelage> lstPelage = new List<Pelage>();

            try
            {
                lstPelage = _pelageRepository.List(search, lenght, start);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar Pelage", e);
            }

            _logger.LogDebug("exit: ICollection<Pelage> List(string search, int lenght, long start)");
            _logger.LogDebug("return: [{0}]", lstPelage);
            return lstPelage;
        }

        /// <summary>
        /// Builds a paged data-table response: Draw is echoed back, the page comes from List, and
        /// the totals are derived from it.
        /// </summary>
        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)
        {
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)");
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);

            DataTableResponseDTO dtResponse = new DataTableResponseDTO();
            // Draw is copied before validation, so it is set even on the path that throws.
            dtResponse.Draw = dtRequest.Draw;

            // A length of zero is rejected, which also keeps the page-total division below from
            // dividing by zero.
            if (dtRequest.Length == 0)
            {
                throw new ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);
            }

            try
            {
                dtResponse.Data = List(dtRequest.Search, dtRequest.Length, dtRequest.Start);
                // The cast assumes List returned a List<Pelage>; any other collection type would
                // throw InvalidCastException here.
                if ((dtResponse.Data != null) && (((List<Pelage>)dtResponse.Data).Count > 0))
                {
                    // The filtered total comes from the Count property carried on the first row,
                    // not from how many rows the page holds.
                    dtResponse.RecordsFiltered = ((List<Pelage>)dtResponse.Data)[0].Count;
                }
                else
                {
                    dtResponse.RecordsFiltered = 0;
                }
                // Example: RecordsFiltered 23 with Length 10 gives 23/10 = 2.3, rounded up to 3
                // pages; 0 records gives 0 pages.
                dtResponse.PagesTotal = Convert.ToInt32(Math.Ceiling((double)dtResponse.RecordsFiltered / dtRequest.Length));


            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar Pelage", e);
            }

            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest)");
            _logger.LogDebug("return: [{0}]", dtResponse);
            return dtResponse;
        }

        /// <summary>
        /// Returns the pelages the repository links to the subspecies, sorted by Name the same way
        /// as GetAll.
        /// </summary>
        public ICollection<Pelage> GetBySubspecies(int subSpecieId)
        {
            _logger.LogDebug("enter in: ICollection<Pelage> GetBySubspecies(int subSpecieId)");
            _logger.LogDebug("id: [{0}]", subSpecieId);

            ICollection<Pelage> lstPelage;

            try
            {
                var pelages = _pelageRepository.GetBySubSpecie(subSpecieId).ToList();
                pelages.Sort((x, y) => x.Name.CompareTo(y.Name));
                lstPelage = new List<Pelage>(pelages);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter Pelage", e);
            }

            _logger.LogDebug("exit in: ICollection<Pelage> GetBySubspecies(int subSpecieId)");
            _logger.LogDebug("return: [{0}]", lstPelage);
            return lstPelage;
        }

        /// <summary>
        /// Shared by Create and Update; its only rule is that VerifyExist must report no match.
        /// </summary>
        private void ValidateSave(Pelage pelage)
        {
            if (_pelageRepository.VerifyExist(pelage))
            {
                throw new ValidationException(_localizer["Pelage.NameAlreadyUsed"]);
            }
        }

    }
}
