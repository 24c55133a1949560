/*
 * Declares storage for Transaction records together with indicator queries and reports. Lookups
 * and listings take a property id, the indicator methods return TransactionIndicator collections,
 * and both report methods build TransactionReportDTO rows from a TransactionFilterReport.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Dynamic;
using System.Threading.Tasks.Dataflow;
using LorveNo.Domain.DTO.Reports.Filter;

namespace LorveNo.Domain.Repository
{
    public interface ITransactionRepository
    {
        Transaction Create(Transaction trans);

        Transaction Update(Transaction trans);

        void Delete(long id);

        /// <summary>
        /// Lookup keeps to the given property.
        /// </summary>
        Transaction GetById(long id, long propertyId, long userId);

        ICollection<Transaction> List(string search, int limit, long offset, long propertyId);

        /// <summary>
        /// type is a plain int, and its values are defined outside this interface.
        /// </summary>
        ICollection<TransactionIndicator> GetCustomerSupplierProportion(long propertyId, int type);

        ICollection<TransactionIndicator> GetAnimalsTraded(long propertyId, DateTime beginDateTime);

        /// <summary>
        /// Unlike the other indicator queries, this one also takes a currency id.
        /// </summary>
        ICollection<TransactionIndicator> GetTradingValues(long propertyId, long currencyId, DateTime beginDateTime);

        /// <summary>
        /// Report pages with lenght and start, while SimplifiedReport takes only the filter and no
        /// paging arguments.
        /// </summary>
        ICollection<TransactionReportDTO> Report(TransactionFilterReport filter, int lenght, long start);

        ICollection<TransactionReportDTO> SimplifiedReport(TransactionFilterReport filter);
    }
}
