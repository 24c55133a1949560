/*
 * Update and reads for State records, including a listing by country id. No create or delete is
 * declared.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{
    public interface IStateService
    {
        State Update(State state);

        State GetById(long id);

        ICollection<State> GetAll();

        ICollection<State> GetAllByCountry(long countryId);
    }
}
