/*
 * Declares storage access to ingredients. Reads and the paged search are scoped by account id, and
 * Delete takes only the id.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IIngredientRepository
    {
        Ingredient Create(Ingredient ingredient);
        Ingredient Update(Ingredient ingredient);
        /// <summary>
        /// GetById also takes the account id, so the lookup is scoped to that account.
        /// </summary>
        Ingredient GetById(long id, long accountId);
        /// <summary>
        /// Returns a single Ingredient for a name within an account.
        /// </summary>
        Ingredient GetByName(string name, long accountId);
        ICollection<Ingredient> GetAll(long accountId);
        ICollection<Ingredient> List(string search, int limit, long offset, long accountId);
        void Delete(long id);
    }
}
