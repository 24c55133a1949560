/*
 * Wraps an ingredient repository with account-scoped reads, paged listing for a DataTables grid,
 * and create, update and delete operations. Each call goes straight to the repository, and a
 * RepositoryException from it is rethrown as a ServiceException with a message for that operation.
 * Create and Update first run ValidateSave, which trims the name and rejects a name that another
 * ingredient of the same account already uses. ListDataTable builds on List and adds the paging
 * totals the grid needs. Entry, arguments and results are logged at debug level.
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
    public class IngredientService : BaseService, IIngredientService
    {
        private readonly ILogger _logger;
        private readonly IIngredientRepository _ingredientRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public IngredientService(ILogger<IngredientService> logger,
            IIngredientRepository ingredientRepository,
            IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _ingredientRepository = ingredientRepository;
            _localizer = localizer;
        }
        /// <summary>
        /// Returns the same instance it was given, after validation has trimmed its name and the
        /// repository has stored it. A ValidationException from ValidateSave is not caught here, so
        /// it reaches the caller unwrapped.
        /// </summary>
        public Ingredient Create(Ingredient ingredient)
        {
            _logger.LogDebug("enter in: Ingredient Create(Ingredient ingredient)");
            _logger.LogDebug("ingredient: [{0}]", ingredient);
            ValidateSave(ingredient);
            try
            {
                _ingredientRepository.Create(ingredient);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar criar Ingredient", e);
            }
            _logger.LogDebug("exit: Ingredient Create(Ingredient ingredient)");
            _logger.LogDebug("return: [{0}]", ingredient);
            return ingredient;
        }
        /// <summary>
        /// Follows the same flow as Create. Because ValidateSave ignores a match with the same Id,
        /// an ingredient can keep its own name on update.
        /// </summary>
        public Ingredient Update(Ingredient ingredient)
        {
            _logger.LogDebug("enter in: Ingredient Update(Ingredient ingredient)");
            _logger.LogDebug("ingredient: [{0}]", ingredient);            
            ValidateSave(ingredient);
            try
            {
                _ingredientRepository.Update(ingredient);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar atualizar Ingredient", e);
            }
            _logger.LogDebug("exit: Ingredient Create(Ingredient ingredient)");
            _logger.LogDebug("return: [{0}]", ingredient);
            return ingredient;

        }
        /// <summary>
        /// Both id and accountId go to the repository, so the lookup is limited to that account.
        /// Whatever the repository returns is handed back unchanged.
        /// </summary>
        public Ingredient GetById(long id, long accountId)
        {
            _logger.LogDebug("enter in: Ingredient GetById(int id)");
            _logger.LogDebug("id: [{0}]", id);
            Ingredient ingredient;
            try
            {
                ingredient = _ingredientRepository.GetById(id, accountId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter Ingredient", e);
            }
            _logger.LogDebug("exit: Ingredient GetById(int id)");
            _logger.LogDebug("return: [{0}]", ingredient);
            return ingredient;

        }
        public ICollection<Ingredient> GetAll(long accountId)
        {
            _logger.LogDebug("enter in: ICollection<Ingredient> GetAll(long accountId)");
            _logger.LogDebug("id: [{0}]", accountId);
            ICollection<Ingredient> ingredients;
            try
            {
                ingredients = _ingredientRepository.GetAll(accountId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter Ingredient", e);
            }
            _logger.LogDebug("exit: ICollection<Ingredient> GetAll(long accountId)");
            _logger.LogDebug("return: [{0}]", ingredients);
            return ingredients;

        }
        /// <summary>
        /// search, lenght and start are forwarded untouched to the repository, so the paging rules
        /// live there and in ListDataTable.
        /// </summary>
        public ICollection<Ingredient> List(string search, int lenght, long start, long accountId)
        {
            _logger.LogDebug("enter in: Ingredient List(string search, int lenght, long start, long accountId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);
            ICollection<Ingredient> ingredients = new List<Ingredient>();
            try
            {
                ingredients = _ingredientRepository.List(search, lenght, start, accountId);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar Ingredient", e);
            }
            _logger.LogDebug("exit: ICollection<Ingredient> List(string search, int lenght, long start)");
            _logger.LogDebug("return: [{0}]", ingredients);
            return ingredients;

        }
        /// <summary>
        /// Builds the reply to a DataTables request. It echoes Draw so the grid can match the reply
        /// to its request, fetches one page through List, and derives the filtered total and the
        /// page count.
        /// </summary>
        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long accountId)
        {
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest)");
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);
            DataTableResponseDTO response = new DataTableResponseDTO();

            response.Draw = dtRequest.Draw;
            // This check runs before the page count is computed, because the division below needs
            // a non-zero Length. The ValidationException is thrown outside the try block, so it is
            // not wrapped.
            if (dtRequest.Length == 0) //DataTables is requesting this validation in docs
            {
                throw new ValidationException("Número de registros por página dever ser maior que zero");
            }
            try
            {
                response.Data = List(dtRequest.Search, dtRequest.Length, dtRequest.Start, accountId);                       

                // The filtered total is read from the Count carried by the first returned row, not
                // from the size of the page. A null or empty page therefore means zero matches.
                if (response.Data != null && ((List<Ingredient>)response.Data).Count > 0)
                {
                    response.RecordsFiltered = ((List<Ingredient>)response.Data)[0].Count;
                }
                else
                {
                    response.RecordsFiltered = 0;
                }

                // Rounds up so a partial last page still counts. For example, 25 matches at Length
                // 10 gives 25 / 10.0 = 2.5, which rounds up to 3 pages; zero matches gives 0
                // pages.
                response.PagesTotal = Convert.ToInt32(Math.Ceiling(response.RecordsFiltered / (double)dtRequest.Length));
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar listar Ingredient", e);
            }
            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest)");
            _logger.LogDebug("return: [{0}]", response);
            return response;
        }
        /// <summary>
        /// Takes only the id, so the repository decides what is removed. Since nothing is returned,
        /// the id is logged as the return value.
        /// </summary>
        public void Delete(long id)
        {
            _logger.LogDebug("enter in: void Delete(int id)");
            _logger.LogDebug("id: [{0}]", id);
            
            try
            {
                _ingredientRepository.Delete(id);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar excluir Ingredient", e);
            }

            _logger.LogDebug("exit: void Delete(int id)");
            _logger.LogDebug("return: [{0}]", id);
        }

        /// <summary>
        /// Trims the name in place, so the trimmed form is what gets stored, then looks up an
        /// ingredient with that name in the same account. A hit with a different Id means the name
        /// is taken and raises a localized ValidationException. A hit with the same Id is the
        /// record itself. ingredient.Account must be set, because its Id scopes the lookup.
        /// </summary>
        private void ValidateSave(Ingredient ingredient)
        {
            // A null name skips trimming and is passed to GetByName as is.
            if (ingredient.Name != null)
            {
                ingredient.Name = ingredient.Name.Trim();
            }

            Ingredient ingredientFind = _ingredientRepository.GetByName(ingredient.Name, ingredient.Account.Id);
            if (ingredientFind != null && ingredientFind.Id != ingredient.Id)
            {
                throw new ValidationException(_localizer["Ingredient.NameAlreadyUsed"]);
            }
        }
    }
}
