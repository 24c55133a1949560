using LorveNo.Domain.Models;
using System.Collections.Generic;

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
