/*
 * Service operations for CustomerSupplier records scoped by account id. An overload of GetAll adds
 * a customerOnly flag, and three reads return data for selling, buying and slaughter.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{
    public interface ICustomerSupplierService
    {

        CustomerSupplier Create(CustomerSupplier customerSupplier);

        CustomerSupplier Update(CustomerSupplier customerSupplier);

        void Delete(long id);

        CustomerSupplier GetById(long id);

        ICollection<CustomerSupplier> GetAll(long accountId);

        /// <summary>
        /// This overload of GetAll adds the bool customerOnly after the account id.
        /// </summary>
        ICollection<CustomerSupplier> GetAll(long accountId, bool customerOnly);

        ICollection<CustomerSupplier> List(string search, int lenght, long start, long accountId);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long accountId);

        /// <summary>
        /// GetDataForSelling and GetDataForBuying share the CustomerSupplierBuySell type, while
        /// GetDataForSlaughter returns CustomerSupplierSlaughter.
        /// </summary>
        ICollection<CustomerSupplierBuySell> GetDataForSelling(long accountId);

        ICollection<CustomerSupplierBuySell> GetDataForBuying(long accountId);

        ICollection<CustomerSupplierSlaughter> GetDataForSlaughter(long accountId);
    }
}
