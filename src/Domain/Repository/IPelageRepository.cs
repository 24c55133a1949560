/*
 * Declares storage access to pelages, keyed by int ids. It offers a bool existence check and a
 * lookup by sub-specie id.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IPelageRepository
    {
        Pelage Create(Pelage pelage);
        Pelage Update(Pelage pelage);
        ICollection<Pelage> GetAll();
        Pelage GetById(int id);
        ICollection<Pelage> List(string search, int limit, long offset);
        void Delete(int id);
        bool VerifyExist(Pelage pelage);
        /// <summary>
        /// The sub-specie id is a long, while pelage ids are int.
        /// </summary>
        ICollection<Pelage> GetBySubSpecie(long subSpecieId);
    }
}
