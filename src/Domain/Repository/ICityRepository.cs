/*
 * Declares update and read access to cities, with no create or delete, plus a read filtered by
 * state id.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface ICityRepository
    {
        City Update(City city);
        City GetById(long Id);
        ICollection<City> GetAll();
        ICollection<City> GetAllByState(long stateId);
    }
}
