/*
 * Service-level SubSpecies operations that follow ISubSpeciesRepository, but page with start and
 * lenght, add a DataTable listing and have no VerifyExist.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{
    public interface ISubSpeciesService
    {

        SubSpecies Create(SubSpecies subSpecies);

        SubSpecies Update(SubSpecies subSpecies);

        SubSpecies GetById(int id);

        /// <summary>
        /// start is a long, matching the repository's offset.
        /// </summary>
        ICollection<SubSpecies> List(string search, int lenght, long start);

        ICollection<SubSpecies> GetAll(bool OnlyActives);

        ICollection<SubSpecies> GetAll(long speciesId, bool onlyActives);

        Dictionary<long, string> GetAllIdName();

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest);

        void Delete(int id);

    }
}
