using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{
    /// <summary>
    /// Country records; parameters are named device but take Country instances.
    /// </summary>
    public interface ICountryService
    {
        Country Create(Country device);

        Country Update(Country device);

        /// <summary>
        /// Lookup by the long id; there is no delete here.
        /// </summary>
        Country GetById(long id);

        ICollection<Country> GetAll();
    }
}
