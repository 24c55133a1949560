/*
 * Create, update and reads for Country records. No delete is declared.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{
    public interface ICountryService
    {
        Country Create(Country country);

        Country Update(Country country);

        Country GetById(long id);

        ICollection<Country> GetAll();
    }
}
