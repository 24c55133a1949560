/*
 * Reads for Currency: a lookup by string code, all currencies for a property id, and all
 * currencies with no scope.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{
    public interface ICurrencyService
    {
        

        Currency GetByCode(string code);

        ICollection<Currency> GetAll(long propertyId);

        ICollection<Currency> GetAll();
    }
}
