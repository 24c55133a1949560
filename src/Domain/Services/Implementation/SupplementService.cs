/*
 * Application service for supplements, supplement types and supplement history reports, with most
 * reads taking an account id. Create and Update first run ValidateSave, which trims the name,
 * rejects a name already used by another supplement of the same account, and requires ingredient
 * percentages that sum to 100. They then pass the object to the supplement repository. Each
 * repository call is wrapped so that a RepositoryException reaches callers as a ServiceException.
 * ListDataTable and SupplementReport both fill a DataTableResponseDTO by taking the filtered total
 * from the first returned row and rounding up a page count.
 */
using System;
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace LorveNo.Domain.Services.Implementation
{
    /// <summary>
    /// Keeps only injected dependencies, each set once in the constructor.
    /// </summary>
    public class SupplementService : BaseService, ISupplementService
    {
        private readonly ILogger _logger;
        private readonly ISupplementRepository _supplementRepository;
        private readonly ISupplementTypeRepository _supplementTypeRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;
        private readonly IHistorySupplementRepository _historySupplementRepository;

        public SupplementService(
            ILogger<SupplementService> logger,
            ISupplementRepository supplementRepository,
            ISupplementTypeRepository supplementTypeRepository,
            IStringLocalizer<ServiceResource> localizer,
            IHistorySupplementRepository historySupplementRepository)
        {
            _logger = logger;
            _supplementRepository = supplementRepository;
            _supplementTypeRepository = supplementTypeRepository;
            _localizer = localizer;
            _historySupplementRepository = historySupplementRepository;
        }

        public Supplement Create(Supplement supplement)
        {
            _logger.LogDebug("enter in: Supplement Create(Supplement supplement)");
            _logger.LogDebug("supplement: [{0}]", supplement);

            // ValidateSave runs outside the try block, so its ValidationException, and any
            // RepositoryException from its GetByName lookup, are not converted into a
            // ServiceException.
            ValidateSave(supplement);
            
            try
            {
                // The same instance is stored and returned, including the name as trimmed by
                // ValidateSave.
                _supplementRepository.Create(supplement);
            }
            catch (RepositoryException exc)
            {
                throw new ServiceException("Erro ao tentar criar Supplement", exc);
            }
            
            _logger.LogDebug("exit: Supplement Create(Supplement supplement)");
            _logger.LogDebug("return: [{0}]", supplement);
            
            return supplement;
        }

        public Supplement Update(Supplement supplement)
        {
            _logger.LogDebug("enter in: Supplement Update(Supplement supplement)");
            _logger.LogDebug("supplement: [{0}]", supplement);
            
            // Update shares Create's rules. The duplicate-name check ignores a match whose Id
            // equals this supplement's Id, which is what lets an unchanged name be saved again.
            ValidateSave(supplement);
            
            try
            {
                _supplementRepository.Update(supplement);
            }
            catch (RepositoryException exc)
            {
                throw new ServiceException("Erro ao tentar atualizar Supplement", exc);
            }
            
            _logger.LogDebug("exit: Supplement Create(Supplement supplement)");
            _logger.LogDebug("return: [{0}]", supplement);

            return supplement;
        }



        public Supplement GetById(long id, long accountId)
        {
            _logger.LogDebug("enter in: Supplement GetById(long id, long accountId)");
            _logger.LogDebug("id: [{0}]", id);

            Supplement supplement;

            try
            {
                // Both the id and the account id go to the repository, although only the id is
                // logged.
                supplement = _supplementRepository.GetById(id, accountId);
            }
            catch (RepositoryException exc)
            {
                throw new ServiceException("Erro ao tentar obter Supplement", exc);
            }

            _logger.LogDebug("exit: Supplement GetById(long id, long accountId)");
            _logger.LogDebug("return: [{0}]", supplement);

            return supplement;
        }

        public ICollection<Supplement> GetAll(long accountId)
        {
            _logger.LogDebug("enter in: ICollection<Supplement> GetAll(long accountId)");
            _logger.LogDebug("accountId: [{0}]", accountId);

            ICollection<Supplement> supplements;
            
            try
            {
                // All supplements for the given account, returned as the repository yields them.
                supplements = _supplementRepository.GetAll(accountId);
            }
            catch (RepositoryException exc)
            {
                throw new ServiceException("Erro ao tentar obter Supplement", exc);
            }
            
            _logger.LogDebug("exit: ICollection<Supplement> GetAll(long accountId)");
            _logger.LogDebug("return: [{0}]", supplements);

            return supplements;
        }

        public ICollection<Supplement> List(string search, int lenght, long start, long accountId)
        {
            _logger.LogDebug("enter in: Supplement List(string search, int lenght, long start, long accountId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);
            _logger.LogDebug("accountId: [{0}]", accountId);
                
            ICollection<Supplement> supplements = new List<Supplement>();

            try
            {
                supplements = _supplementRepository.List(search, lenght, start, accountId);

                // A null repository result is tolerated here and returned as null.
                if (supplements != null)
                {
                    foreach (var supplement in supplements)
                    {
                        // ConcatIngredient is called on every listed supplement before it is
                        // returned, a step GetAll does not perform.
                        supplement.ConcatIngredient();
                    }
                }
            }
            catch (RepositoryException exc)
            {
                throw new ServiceException("Erro ao tentar listar Supplement", exc);
            }

            _logger.LogDebug("exit: ICollection<Supplement> List(string search, int lenght, long start, long accountId)");
            _logger.LogDebug("return: [{0}]", supplements);

            return supplements;
        }

        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long accountId)
        {
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long accountId)");
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);

            DataTableResponseDTO dataTableResponse = new DataTableResponseDTO();
            dataTableResponse.Draw = dtRequest.Draw;

            // Only a zero Length is rejected. This keeps the PagesTotal division from producing
            // infinity, which would make Convert.ToInt32 throw an OverflowException.
            if (dtRequest.Length == 0)
            {
                throw new ValidationException("Número de registros por página dever ser maior que zero");
            }

            try
            {
                dataTableResponse.Data = List(dtRequest.Search, dtRequest.Length, dtRequest.Start, accountId);

                // This requires List to hand back a List<Supplement>. The filtered total comes
                // from the first row's Count, and null or empty data gives 0.
                if (dataTableResponse.Data != null && ((List<Supplement>)dataTableResponse.Data).Count > 0)
                {
                    dataTableResponse.RecordsFiltered = ((List<Supplement>)dataTableResponse.Data)[0].Count;
                }
                else
                {
                    dataTableResponse.RecordsFiltered = 0;
                }

                // The page count rounds up: 21 records with Length 10 is 2.1, which gives 3 pages.
                dataTableResponse.PagesTotal = Convert.ToInt32(Math.Ceiling((double)dataTableResponse.RecordsFiltered / dtRequest.Length));
            }
            catch (RepositoryException exc)
            {
                throw new ServiceException("Erro ao tentar listar Supplement", exc);
            }
            
            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest, long accountId)");
            _logger.LogDebug("return: [{0}]", dataTableResponse);
            
            return dataTableResponse;
        }

        public void Delete(int id)
        {
            _logger.LogDebug("enter in: void Delete(int id)");
            _logger.LogDebug("id: [{0}]", id);

            try
            {
                // The id is forwarded directly to the repository.
                _supplementRepository.Delete(id);
            }
            catch (RepositoryException exc)
            {
                throw new ServiceException("Erro ao tentar excluir Supplement", exc);
            }  
            
            _logger.LogDebug("exit: void Delete(int id)");
            _logger.LogDebug("return: [{0}]", id);
        }

        private void ValidateSave(Supplement supplement)
        {
            // The trimmed name is written back to the caller's object, so both the duplicate
            // lookup and the later save use it. A null name stays null and is still looked up.
            if (supplement.Name != null)
                supplement.Name = supplement.Name.Trim();

            // This dereferences supplement.Account, so an Account must be set before Create or
            // Update is called.
            var supplementToValidate = _supplementRepository.GetByName(supplement.Name, supplement.Account.Id);

            // A match with the same Id is the record being updated, not a duplicate. A match with
            // a different Id means the name is already taken within that account.
            if (supplementToValidate != null && supplementToValidate.Id != supplement.Id)
            {
                throw new ValidationException(_localizer["Supplement.NameAlreadyUsed"]);
            }

            // A missing ingredient list is reported with the same message as a wrong sum.
            if (supplement.Ingredient == null)
            {
                throw new ValidationException(_localizer["Supplement.SumIngredient"]);
            }

            // An empty ingredient list sums to 0 and is rejected by the check below.
            double sum = 0;
            foreach (var item in supplement.Ingredient)
            {
                // Rounding to 12 decimals after each addition removes binary floating-point
                // residue. For example, 0.1 + 0.2 is 0.30000000000000004 as a double and becomes
                // 0.3, so percentages such as 30.1, 30.2 and 39.7 can compare exactly equal to
                // 100.
                sum = Math.Round(sum + item.Percentage, 12);
            }

            // The exact comparison relies on the rounding above, and totals such as 99.5 or 100.5
            // are rejected.
            if (sum != 100)
            {
                throw new ValidationException(_localizer["Supplement.SumIngredient"]);
            }
        }

        public ICollection<SupplementType> GetAllSupplementType(long accountId)
        {
            _logger.LogDebug("enter in: ICollection<SupplementType> GetAllSupplementType()");

            ICollection<SupplementType> supplementTypes = new List<SupplementType>();

            try
            {
                // Supplement types are the account's own copies. The repository result is returned
                // as given.
                supplementTypes = _supplementTypeRepository.GetAll(accountId);
                
            }
            catch (RepositoryException exc)
            {
                throw new ServiceException("Erro ao tentar listar SupplementType", exc);
            }

            _logger.LogDebug("exit: ICollection<SupplementType> GetAllSupplementType()");
            _logger.LogDebug("return: [{0}]", supplementTypes );
            
            return supplementTypes;
        }

        public DataTableResponseDTO SupplementReport(DataTableRequestDTO dtRequest, long animalId, long propertyId)
        {
            _logger.LogDebug("enter in:  DataTableResponseDTO SupplementReport(DataTableRequestDTO dtRequest, long animalId, long propertyId)");
            _logger.LogDebug("animalId: [{0}]", animalId);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);

            // Draw echoes the request counter. Unlike ListDataTable, this method has no
            // zero-Length check and does not use the search text.
            DataTableResponseDTO dataTableResponse = new DataTableResponseDTO()
            {
                Draw = dtRequest.Draw
            };

            try
            {
                // Length and Start page the history rows for the given animal and property.
                dataTableResponse.Data = _historySupplementRepository.SupplementReport(dtRequest.Length, dtRequest.Start, animalId, propertyId);

                // The cast requires the repository to return a List<HistorySupplement>, and the
                // filtered total is read from the first row's Count.
                if (dataTableResponse.Data != null && ((List<HistorySupplement>)dataTableResponse.Data).Count > 0)
                {
                    dataTableResponse.RecordsFiltered = ((List<HistorySupplement>)dataTableResponse.Data)[0].Count;
                }
                else
                {
                    dataTableResponse.RecordsFiltered = 0;
                }

                // The page count uses dtRequest.Length rows per page, or 10 when Length is not positive.
                // For example, 25 records with Length 10 gives 3 pages, and 0 records gives 0.
                dataTableResponse.PagesTotal = Convert.ToInt32(Math.Ceiling((double)dataTableResponse.RecordsFiltered / (dtRequest.Length > 0 ? dtRequest.Length : 10)));
            }
            catch (RepositoryException exc)
            {
                throw new ServiceException("Erro ao tentar listar Histórico de Suplementação", exc);
            }
            
            _logger.LogDebug("exit: DataTableResponseDTO SupplementReport(DataTableRequestDTO dtRequest, long animalId, long propertyId)");
            _logger.LogDebug("return: [{0}]", dataTableResponse);
            
            return dataTableResponse;
        }
    }
}
