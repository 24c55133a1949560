using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    /// <summary>
    /// Countries can be created and updated but have no delete or search.
    /// </summary>
    public interface ICountryRepository
    {
        Country Create(Country device);
        Country Update(Country device);
        Country GetById(long Id);
        ICollection<Country> GetAll();
    }
}
