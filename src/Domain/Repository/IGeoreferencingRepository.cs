/*
 * Declares storage access to georeferencing records. It offers paged search with a matching Count,
 * so callers can work out the total number of pages.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IGeoreferencingRepository
    {
        Georeferencing Create(Georeferencing georeferencing);
        Georeferencing Update(Georeferencing georeferencing);
        Georeferencing GetById(long id);
        ICollection<Georeferencing> List(string search, int limit, long offset);
        /// <summary>
        /// Takes the same search text as List and no paging arguments, so the result is a total.
        /// </summary>
        int Count(string search);
        void Delete(long id);
    }
}
