/*
 * Creates, updates, saves, reads, lists, pages and deletes georeferencing records through
 * IGeoreferencingRepository, wrapping RepositoryException in ServiceException with the original as
 * inner exception. Every write first runs ValidateSave, which builds the Coordinates polygon from
 * the CoordinatesLine text when only the text was supplied. ListDataTable combines List with the
 * repository's Count to answer a paged table request.
 */
using System;
using System.Collections.Generic;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services.Implementation
{
    public class GeoreferencingService : BaseService, IGeoreferencingService
    {
        private readonly ILogger _logger;
        private readonly IGeoreferencingRepository _georeferencingRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public GeoreferencingService(ILogger<GeoreferencingService> logger, IGeoreferencingRepository georeferencingRepository, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _georeferencingRepository = georeferencingRepository;
            _localizer = localizer;
        }

        /// <summary>
        /// ValidateSave runs outside the try, so an exception from building the Polygon is not
        /// wrapped in ServiceException. The instance passed in is returned.
        /// </summary>
        public Georeferencing Create(Georeferencing georeferencing)
        {
            _logger.LogDebug("enter in: Georeferencing Create(Georeferencing georeferencing)");
            _logger.LogDebug("georeferencing: [{0}]", georeferencing);

            this.ValidateSave(georeferencing);

            try
            {
                _georeferencingRepository.Create(georeferencing);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar criar Georeferência", ex);
            }

            _logger.LogDebug("exit: Georeferencing Create(Georeferencing georeferencing)");
            _logger.LogDebug("return: [{0}]", georeferencing);

            return georeferencing;
        }

        /// <summary>
        /// Mirrors Create but calls the repository's Update. The Polygon step again runs before the
        /// repository call and outside the try.
        /// </summary>
        public Georeferencing Update(Georeferencing georeferencing)
        {
            _logger.LogDebug("enter in: Georeferencing Update(Georeferencing georeferencing)");
            _logger.LogDebug("georeferencing: [{0}]", georeferencing);

            this.ValidateSave(georeferencing);

            try
            {
                _georeferencingRepository.Update(georeferencing);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar atualizar Georeferência", ex);
            }

            _logger.LogDebug("exit: Georeferencing Create(Georeferencing georeferencing)");
            _logger.LogDebug("return: [{0}]", georeferencing);

            return georeferencing;
        }

        /// <summary>
        /// The operation depends on Id: a positive Id updates, and zero or a negative Id creates.
        /// Example: Id 0 goes to Create, Id 42 goes to Update.
        /// </summary>
        public Georeferencing Save(Georeferencing georeferencing)
        {
            _logger.LogDebug("enter in: Georeferencing Save(Georeferencing georeferencing)");
            _logger.LogDebug("georeferencing: [{0}]", georeferencing);

            this.ValidateSave(georeferencing);

            try
            {
                if (georeferencing.Id > 0)
                {
                    _georeferencingRepository.Update(georeferencing);
                }
                else
                {
                    _georeferencingRepository.Create(georeferencing);
                }
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar salvar Georeferência", ex);
            }

            _logger.LogDebug("exit: Georeferencing Save(Georeferencing georeferencing)");
            _logger.LogDebug("return: [{0}]", georeferencing);

            return georeferencing;
        }

        /// <summary>
        /// No not-found check is made here. Whatever the repository returns for an unknown id is
        /// passed back.
        /// </summary>
        public Georeferencing GetById(long id)
        {
            _logger.LogDebug("enter in: Georeferencing GetById(long id)");
            _logger.LogDebug("id: [{0}]", id);

            Georeferencing georeferencing;
            try
            {
                georeferencing = _georeferencingRepository.GetById(id);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter Georeferência", ex);
            }

            _logger.LogDebug("exit: Georeferencing GetById(long id)");
            _logger.LogDebug("return: [{0}]", georeferencing);

            return georeferencing;
        }

        /// <summary>
        /// The arguments reach the repository unchanged. Its result replaces the initial empty
        /// list, so a null from the repository is returned as null.
        /// </summary>
        public ICollection<Georeferencing> List(string search, int lenght, long start)
        {
            _logger.LogDebug("enter in: Georeferencing List(string search, int lenght, long start)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);

            ICollection<Georeferencing> georeferencings = new List<Georeferencing>();
            try
            {
                georeferencings = _georeferencingRepository.List(search, lenght, start);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar Georeferência", ex);
            }

            _logger.LogDebug("exit: ICollection<Georeferencing> List(string search, int lenght, long start)");
            _logger.LogDebug("return: [{0}]", georeferencings);

            return georeferencings;
        }

        /// <summary>
        /// Draw is echoed back. Data is one page from List, RecordsFiltered is the count of records
        /// matching Search, and PagesTotal is the number of pages at the requested length.
        /// </summary>
        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)
        {
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)");
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);

            var responseDTO = new DataTableResponseDTO();
            responseDTO.Draw = dtRequest.Draw;

            // Only zero is rejected, before any query, since Length is the divisor for PagesTotal
            // below.
            if (dtRequest.Length == 0)
            {
                throw new ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);
            }

            try
            {
                // List already turns RepositoryException into ServiceException, so the catch below
                // only sees failures from Count.
                responseDTO.Data = this.List(dtRequest.Search, dtRequest.Length, dtRequest.Start);
                // A null page skips the count query and sets RecordsFiltered to 0, which also
                // makes PagesTotal 0.
                if (responseDTO.Data != null)
                {
                    responseDTO.RecordsFiltered = _georeferencingRepository.Count(dtRequest.Search);
                }
                else
                {
                    responseDTO.RecordsFiltered = 0;
                }

                // The division is done in double so that a partial last page rounds up. Example:
                // 25 records at length 10 give 2.5, rounded up to 3 pages; 20 records give exactly
                // 2.
                responseDTO.PagesTotal = Convert.ToInt32(Math.Ceiling((double) responseDTO.RecordsFiltered / dtRequest.Length));
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar Georeferência", ex);
            }

            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest)");
            _logger.LogDebug("return: [{0}]", responseDTO);

            return responseDTO;
        }

        /// <summary>
        /// Deletes by id only. What happens for an id with no record depends on the repository.
        /// </summary>
        public void Delete(long id)
        {
            _logger.LogDebug("enter in: void Delete(long id)");
            _logger.LogDebug("id: [{0}]", id);

            try
            {
                _georeferencingRepository.Delete(id);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar excluir Georeferência", ex);
            }

            _logger.LogDebug("exit: void Delete(long id)");
            _logger.LogDebug("return: [{0}]", id);
        }

        /// <summary>
        /// Nothing is rejected here. Coordinates is filled from CoordinatesLine only when
        /// Coordinates is null and the line is not blank. A Coordinates that was supplied is kept
        /// even if CoordinatesLine differs, and with both missing the object reaches the repository
        /// without coordinates.
        /// </summary>
        private void ValidateSave(Georeferencing georeferencing)
        {
            if (georeferencing.Coordinates == null && !string.IsNullOrWhiteSpace(georeferencing.CoordinatesLine))
            {
                georeferencing.Coordinates = new Polygon(georeferencing.CoordinatesLine);
            }
        }
    }
}
