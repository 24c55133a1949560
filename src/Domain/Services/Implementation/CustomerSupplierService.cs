/*
 * Wraps a customer/supplier repository in a service layer where each public method logs its entry
 * and arguments at debug level, makes one repository call, and turns any RepositoryException into
 * a ServiceException with a Portuguese message, keeping the original as the inner exception. Apart
 * from the three injected dependencies, no state is shared between calls. Every query except
 * GetById and Delete is scoped by an accountId. ListDataTable builds a paged table response on top
 * of List, and GetDataForSelling and GetDataForBuying share one repository query that differs only
 * in the CustomerSupplierEnum value passed.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using LorveNo.Domain.Exceptions;
using Microsoft.Extensions.Localization;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Enums;

namespace LorveNo.Domain.Services.Implementation
{
    public class CustomerSupplierService : BaseService, ICustomerSupplierService
    {
        private readonly ILogger _logger;
        private readonly ICustomerSupplierRepository _customerSupplierRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        /// <summary>
        /// Receives its logger, repository and localizer by constructor injection; the typed
        /// ILogger&lt;CustomerSupplierService&gt; is kept as a plain ILogger, so log entries still
        /// use this class as their category.
        /// </summary>
        public CustomerSupplierService(ILogger<CustomerSupplierService> logger, ICustomerSupplierRepository customerSupplierRepository, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _customerSupplierRepository = customerSupplierRepository;
            _localizer = localizer;
        }

        /// <summary>
        /// Saves a new record through the repository and returns the same instance it received; a
        /// RepositoryException becomes a ServiceException, while any other exception passes through
        /// unchanged.
        /// </summary>
        public CustomerSupplier Create(CustomerSupplier CustomerSupplier)
        {
            _logger.LogDebug("enter in: CustomerSupplier Create(CustomerSupplier CustomerSupplier)");
            _logger.LogDebug("CustomerSupplier: [{0}]", CustomerSupplier);           

            // Runs before the try block, so anything it throws reaches the caller without being
            // wrapped.
            ValidateSave(CustomerSupplier);

            try
            {              

                _customerSupplierRepository.Create(CustomerSupplier);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar criar CustomerSupplier", ex);
            }

            _logger.LogDebug("exit: CustomerSupplier Create(CustomerSupplier CustomerSupplier)");
            _logger.LogDebug("return: [{0}]", CustomerSupplier);
            return CustomerSupplier;
        }

        /// <summary>
        /// Same flow as Create, but calls the repository's Update on the given instance.
        /// </summary>
        public CustomerSupplier Update(CustomerSupplier CustomerSupplier)
        {
            _logger.LogDebug("enter in: CustomerSupplier Update(CustomerSupplier CustomerSupplier)");
            _logger.LogDebug("CustomerSupplier: [{0}]", CustomerSupplier);

            ValidateSave(CustomerSupplier);
            try
            {                
                _customerSupplierRepository.Update(CustomerSupplier);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar atualizar CustomerSupplier", ex);
            }
            _logger.LogDebug("exit: CustomerSupplier Update(CustomerSupplier CustomerSupplier)");
            _logger.LogDebug("return: [{0}]", CustomerSupplier);
            return CustomerSupplier;
        }

        /// <summary>
        /// Removes the record with the given id; because the method returns nothing, it logs the id
        /// as its return value on success.
        /// </summary>
        public void Delete(long id)
        {
            _logger.LogDebug("enter in: void Delete(long id)");
            _logger.LogDebug("id: [{0}]", id);
            try
            {
                _customerSupplierRepository.Delete(id);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar excluir CustomerSupplier", ex);
            }
            _logger.LogDebug("exit: void Delete(long id)");
            _logger.LogDebug("return: [{0}]", id);
        }

        /// <summary>
        /// Returns whatever the repository gives for the id with no check of its own, so the result
        /// for an unknown id depends on the repository.
        /// </summary>
        public CustomerSupplier GetById(long id)
        {
            _logger.LogDebug("enter in: CustomerSupplier GetById(long id)");
            _logger.LogDebug("id: [{0}]", id);
            CustomerSupplier item;
            try
            {
                item = _customerSupplierRepository.GetById(id);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter CustomerSupplier", ex);
            }
            _logger.LogDebug("exit: CustomerSupplier GetById(long id)");
            _logger.LogDebug("return: [{0}]", item);
            return item;
        }

        public ICollection<CustomerSupplier> GetAll(long accountId)
        {
            _logger.LogDebug("enter in: ICollection<CustomerSupplier> GetAll(long accountId)");
            _logger.LogDebug("accountId: [{0}]", accountId);
            ICollection<CustomerSupplier> list;
            try
            {
                list = _customerSupplierRepository.GetAll(accountId);                
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter lista de CustomerSuppliers", ex);
            }
            _logger.LogDebug("exit: ICollection<CustomerSupplier> GetAll(long accountId)");
            return list;
        }

        /// <summary>
        /// The customerOnly flag goes straight to the repository, which decides how to filter; this
        /// service adds no filtering of its own.
        /// </summary>
        public ICollection<CustomerSupplier> GetAll(long accountId, bool customerOnly)
        {
            _logger.LogDebug("enter in: ICollection<CustomerSupplier> GetAll(long accountId, bool customerOnly, long businessTypeId)");
            _logger.LogDebug("accountId: [{0}]", accountId);
            _logger.LogDebug("customerOnly: [{0}]", customerOnly);
            ICollection<CustomerSupplier> list;
            try
            {
                list = _customerSupplierRepository.GetAll(accountId, customerOnly);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter lista de CustomerSuppliers", ex);
            }
            _logger.LogDebug("exit: ICollection<CustomerSupplier> GetAll(long accountId, bool customerOnly, string businessTypeName)");
            return list;
        }

        /// <summary>
        /// Searches and pages within one account; the search text and both paging values are
        /// forwarded unchanged to the repository.
        /// </summary>
        public ICollection<CustomerSupplier> List(string search, int lenght, long start, long accountId)
        {
            _logger.LogDebug("enter in: CustomerSupplier List(string search, int lenght, long start, long accountId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);
            _logger.LogDebug("accountId: [{0}]", accountId);
            // The empty list is overwritten by the repository result, so the method returns
            // exactly what the repository returns.
            ICollection<CustomerSupplier> List = new List<CustomerSupplier>();
            try
            {
                List = _customerSupplierRepository.List(search, lenght, start, accountId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar CustomerSupplier", ex);
            }
            _logger.LogDebug("exit: ICollection<CustomerSupplier> List(string search, int lenght, long start, long accountId)");
            _logger.LogDebug("return: [{0}]", List);
            return List;
        }

        /// <summary>
        /// Turns a table request into one page of rows plus totals for the client; Draw is copied
        /// from the request so the caller can match this response to the request that produced it.
        /// </summary>
        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long accountId)
        {
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long accountId)");
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);
            _logger.LogDebug("accountId: [{0}]", accountId);
            DataTableResponseDTO dt = new DataTableResponseDTO()
            {
                Draw = dtRequest.Draw
            };

            // A zero page size is rejected here because Length is the divisor of the page count
            // below; the message comes from the localized resources, and this ValidationException
            // is thrown outside the try block.
            if (dtRequest.Length == 0)
                throw new ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);

            try
            {
                dt.Data = List(dtRequest.Search, dtRequest.Length, dtRequest.Start, accountId);
                // The collection returned by List is cast to List<CustomerSupplier>, so any other
                // collection type makes the cast throw; a null or empty result gives zero filtered
                // records.
                if (dt.Data != null && ((List<CustomerSupplier>)dt.Data).Count > 0)
                {
                    // The filtered total is read from the Count property of the first row, so each
                    // returned row carries the total number of matching records and not only the
                    // size of this page.
                    dt.RecordsFiltered = ((List<CustomerSupplier>)dt.Data)[0].Count;
                }
                else
                {
                    dt.RecordsFiltered = 0;
                }
                // Pages are rounded up: 25 filtered records with a Length of 10 give 25 / 10 =
                // 2.5, so 3 pages, and 0 records give 0 pages.
                dt.PagesTotal = Convert.ToInt32(Math.Ceiling((double)dt.RecordsFiltered / (double)dtRequest.Length));
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar CustomerSupplier", ex);
            }
            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest, long accountId)");
            _logger.LogDebug("return: [{0}]", dt);
            return dt;
        }  

        private void ValidateSave(CustomerSupplier CustomerSupplier)
        {
            
        }                             

        /// <summary>
        /// Loads buy/sell data for the account's customers by passing CustomerSupplierEnum.Customer
        /// to the shared repository query.
        /// </summary>
        public ICollection<CustomerSupplierBuySell> GetDataForSelling(long accountId)
        {
            _logger.LogDebug("enter in: ICollection<CustomerSupplierBuySell> GetDataForSelling(long accountId)");
            _logger.LogDebug("accountId: [{0}]", accountId);
            ICollection<CustomerSupplierBuySell> list;
            try
            {
                list = _customerSupplierRepository.GetDataForBuySell(accountId, CustomerSupplierEnum.Customer);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter lista de CustomerSupplierBuySell", ex);
            }
            _logger.LogDebug("exit: ICollection<CustomerSupplierBuySell> GetDataForSelling(long accountId)");
            return list;
        }

        /// <summary>
        /// Mirrors GetDataForSelling, but passes CustomerSupplierEnum.Supplier to the same
        /// repository query.
        /// </summary>
        public ICollection<CustomerSupplierBuySell> GetDataForBuying(long accountId)
        {
            _logger.LogDebug("enter in: ICollection<CustomerSupplierBuySell> GetDataForBuying(long accountId)");
            _logger.LogDebug("accountId: [{0}]", accountId);
            ICollection<CustomerSupplierBuySell> list;
            try
            {
                list = _customerSupplierRepository.GetDataForBuySell(accountId, CustomerSupplierEnum.Supplier);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter lista de CustomerSupplierBuySell", ex);
            }
            _logger.LogDebug("exit: ICollection<CustomerSupplierBuySell> GetDataForBuying(long accountId)");
            return list;
        }

        /// <summary>
        /// Returns CustomerSupplierSlaughter rows for the account from a separate repository query
        /// that takes no customer or supplier argument.
        /// </summary>
        public ICollection<CustomerSupplierSlaughter> GetDataForSlaughter(long accountId)
        {
            _logger.LogDebug("enter in: ICollection<CustomerSupplierSlaughter> GetDataForSlaughter(long accountId)");
            _logger.LogDebug("accountId: [{0}]", accountId);
            ICollection<CustomerSupplierSlaughter> list;
            try
            {
                list = _customerSupplierRepository.GetDataForSlaughter(accountId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar obter lista de CustomerSupplierSlaughter", ex);
            }
            _logger.LogDebug("exit: ICollection<CustomerSupplierSlaughter> GetDataForSlaughter(long accountId)");
            return list;
        }
    }
}
