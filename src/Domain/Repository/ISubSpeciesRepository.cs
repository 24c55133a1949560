/*
 * Declares the storage contract for SubSpecies records: create, update, lookup by int id, an
 * existence check, paged search, listings filtered by an active flag or species id, deletion and
 * an id-to-name map.
 */
using LorveNo.Domain.Models;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Dynamic;
using System.Threading.Tasks.Dataflow;

namespace LorveNo.Domain.Repository
{
    public interface ISubSpeciesRepository
    {

        SubSpecies Create(SubSpecies subSpecies);

        SubSpecies Update(SubSpecies subSpecies);

        SubSpecies GetById(int id);

        /// <summary>
        /// Takes a whole SubSpecies rather than an id and answers with a bool.
        /// </summary>
        bool VerifyExist(SubSpecies subs);

        ICollection<SubSpecies> List(string search, int limit, long offset);

        ICollection<SubSpecies> GetAll(bool OnlyActives);

        void Delete(int id);

        ICollection<SubSpecies> GetAll(long speciesId, bool onlyActives);

        Dictionary<long, string> GetAllIdName();
    }
}
