/*
 * Declares how customer and supplier records are stored and read, scoped by account id. Besides
 * entity reads, it offers two reads that return DTO shapes prepared for buying, selling and
 * slaughter screens. It also offers a paged search.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface ICustomerSupplierRepository
    {
        CustomerSupplier Create(CustomerSupplier customerSupplier);
        CustomerSupplier Update(CustomerSupplier customerSupplier);
        void Delete(long id);
        CustomerSupplier GetById(long id);
        string GetNameById(long id);
        /// <summary>
        /// Two GetAll overloads exist: this one takes only the account, and the next adds a
        /// customerOnly flag.
        /// </summary>
        ICollection<CustomerSupplier> GetAll(long accountId);
        ICollection<CustomerSupplier> GetAll(long accountId, bool customerOnly);
        /// <summary>
        /// Returns CustomerSupplierBuySell DTOs rather than entities, filtered by the
        /// CustomerSupplierEnum passed in.
        /// </summary>
        ICollection<CustomerSupplierBuySell> GetDataForBuySell(long accountId, CustomerSupplierEnum custSuppEnum);
        ICollection<CustomerSupplierSlaughter> GetDataForSlaughter(long accountId);
        /// <summary>
        /// Paging here uses the parameters lenght and start rather than limit and offset.
        /// </summary>
        ICollection<CustomerSupplier> List(string search, int lenght, long start, long accountId);
    }
}
