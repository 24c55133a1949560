/*
 * Declares upkeep of species with paged and DataTables listings; GetAll returns every species or
 * only active ones, and can be narrowed to one classification type.
 */
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;

namespace LorveNo.Domain.Services
{

    public interface ISpeciesService
    {

        Species Create(Species species);

        Species Update(Species species);

        Species GetById(int id);

        ICollection<Species> List(string search, int lenght, long start);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest);

        void Delete(int id);

        ICollection<Species> GetAll(bool OnlyActives);

        ICollection<Species> GetAll(long classificationTypeId, bool onlyActives);
    }
}
