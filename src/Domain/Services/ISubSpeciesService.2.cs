/*
 * Declares upkeep and listing of subspecies; GetAll and GetAllFull take an active-only flag, and
 * one GetAll overload narrows the result to a species id.
 */
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{
    using System.Collections.Generic;

    using LorveNo.Domain.Models;

    public interface ISubSpeciesService
    {
        SubSpecies Create(SubSpecies subSpecies);

        SubSpecies Update(SubSpecies subSpecies);

        SubSpecies GetById(int id);

        ICollection<SubSpecies> List(string search, int lenght, long start);
        ICollection<SubSpecies> GetAll(bool OnlyActives);

        ICollection<SubSpecies> GetAll(long speciesId, bool onlyActives);

        ICollection<SubSpecies> GetAllFull(bool OnlyActives);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest);

        void Delete(int id);

        /// <summary>
        /// Returns the subspecies as a map from id to name.
        /// </summary>
        Dictionary<long, string> GetAllIdName();

     }
}
