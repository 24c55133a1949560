/*
 * Declares update and read access to states, with no create or delete, plus a read filtered by
 * country id.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IStateRepository
    {
        State Update(State state);
        State GetById(long Id);
        ICollection<State> GetAll();
        ICollection<State> GetAllByCountry(long countryId);
    }
}
