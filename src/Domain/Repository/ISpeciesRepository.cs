/*
 * Declares storage access to species, keyed by int ids. It has two GetAll overloads: one filtered
 * only by an active flag, and one also filtered by a classification type id.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface ISpeciesRepository
    {
        Species Create(Species species);
        Species Update(Species species);
        Species GetById(int id);
        ICollection<Species> List(string search, int limit, long offset);
        void Delete(int id);
        ICollection<Species> GetAll(bool OnlyActives);
        /// <summary>
        /// Takes a whole Species and answers only whether a matching entry exists.
        /// </summary>
        bool VerifyExist(Species especie);
        /// <summary>
        /// The classification type id is a long, while the species ids here are int.
        /// </summary>
        ICollection<Species> GetAll(long classificationTypeId, bool onlyActives);
    }
}
