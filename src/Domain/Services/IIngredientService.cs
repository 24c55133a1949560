/*
 * Service operations for Ingredient records. Reads are scoped by account id, while Delete takes
 * only the record id.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{
    public interface IIngredientService
    {

        Ingredient Create(Ingredient ingredient);

        Ingredient Update(Ingredient ingredient);

        /// <summary>
        /// The lookup needs the account id as well as the record id.
        /// </summary>
        Ingredient GetById(long id , long accountId);

        ICollection<Ingredient> List(string search, int lenght, long start, long accountId);

        ICollection<Ingredient> GetAll(long accountId);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long accountId);

        void Delete(long id);
    }
}
