/*
 * Update and reads for City records, including a listing by state id. No create or delete is
 * declared.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{
    public interface ICityService
    {
        City Update(City city);

        City GetById(long id);

        ICollection<City> GetAll();

        ICollection<City> GetAllByState(long stateId);
    }
}
