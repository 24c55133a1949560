/*
 * Serves Currency records from ICurrencyRepository: lookup by code, a plain full listing, and a
 * listing for a given property. In that property listing, each currency's Select flag marks the
 * property's currency. Every repository call is wrapped so that a RepositoryException becomes a
 * ServiceException holding the original as its inner exception. Entry and exit are logged at Debug
 * level.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace LorveNo.Domain.Services.Implementation
{
    public class CurrencyService : BaseService, ICurrencyService
    {
        private readonly ILogger _logger;
        private readonly ICurrencyRepository _currencyRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public CurrencyService(ILogger<CountryService> logger, ICurrencyRepository currencyRepository, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _currencyRepository = currencyRepository;
            _localizer = localizer;
        }
        /// <summary>
        /// Looks up a single currency by its code. The string is passed on as given, with no
        /// trimming or case change applied here.
        /// </summary>
        public Currency GetByCode(string code)
        {
            _logger.LogDebug("enter in: Currency GetByCode(string code)");
            _logger.LogDebug("code: [{0}]", code);

            Currency currency;

            try
            {
                currency = _currencyRepository.GetByCode(code);
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter currency", e);
            }

            _logger.LogDebug("exit: currency GetByCode(string code)");
            _logger.LogDebug("return: [{0}]", currency);
            return currency;
        }
        /// <summary>
        /// Fetches the property's currency first, then the full list, and sets Select on every item
        /// so the items matching that currency are marked. When the property has no currency, a
        /// fixed default name is used instead. Both repository calls sit inside the same try block,
        /// so a failure in either one becomes a ServiceException.
        /// </summary>
        public ICollection<Currency> GetAll(long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Currency> GetAll(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<Currency> currencies;
            Currency currency = null;

            try
            {
                currency = _currencyRepository.GetByPropertyId(propertyId);
                currencies = _currencyRepository.GetAll();
                foreach (var p in currencies)
                {
                    // When the property has no currency, the items whose Name is exactly "Dolar"
                    // are selected. If no item has that name, every item ends up with Select
                    // false.
                    if (currency == null)
                    {
                        if(p.Name == "Dolar")
                        {
                            p.Select = true;
                        }
                        else
                        {
                            // Select is assigned on every path, so any value already on the object
                            // is overwritten.
                            p.Select = false;
                        }
                    }
                    else if (currency.Name.Equals(p.Name))
                    {
                        // Names are compared with string.Equals, which is ordinal and
                        // case-sensitive. For example, if the property's currency is named A, only
                        // items named exactly A get true, and several items sharing that name
                        // would all be selected.
                        p.Select = true;
                    }
                    else
                    {
                        p.Select = false;
                    }                 
                }
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter lista de moedas", e);
            }

            _logger.LogDebug("exit: ICollection<Currency> GetAll(long propertyId)");

            return currencies;
        }
        /// <summary>
        /// Returns the full list without touching Select, so the flags keep whatever values the
        /// repository returned.
        /// </summary>
        public ICollection<Currency> GetAll()
        {
            _logger.LogDebug("enter in: ICollection<Currency> GetAll()");

            ICollection<Currency> currencies;

            try
            {
                currencies = _currencyRepository.GetAll();
            }
            catch (RepositoryException e)
            {
                throw new ServiceException("Erro ao tentar obter lista de moedas", e);
            }

            _logger.LogDebug("exit: ICollection<Currency> GetAll()");

            return currencies;
        }
    }
}
