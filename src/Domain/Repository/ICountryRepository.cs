/*
 * Declares create, update and read access to countries, with no delete.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface ICountryRepository
    {
        Country Create(Country country);
        Country Update(Country country);
        Country GetById(long Id);
        ICollection<Country> GetAll();
    }
}
