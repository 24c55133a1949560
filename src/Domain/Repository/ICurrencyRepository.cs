/*
 * Declares read-only access to currencies: lookup by code, lookup by the property that uses it,
 * and the full list.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface ICurrencyRepository
    {
        Currency GetByCode(string code);
        Currency GetByPropertyId(long propertyId);
        ICollection<Currency> GetAll();
    }
}
