/*
 * Declares upkeep and reporting of transactions: create, update, delete, listings scoped to a
 * property, and indicators for customer-supplier proportion, animals traded and trading values
 * from a start date.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Reports.Filter;

namespace LorveNo.Domain.Services
{
    using System.Collections.Generic;

    using LorveNo.Domain.Models;

    public interface ITransactionService
    {
        Transaction Create(Transaction trans);

        Transaction Update(Transaction trans);

        void Delete(long id);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId);

        ICollection<Transaction> List(string search, int limit, long offset, long propertyId);
        /// <summary>
        /// GetById needs the property id and the user id as well as the transaction id.
        /// </summary>
        Transaction GetById(long id, long propertyId, long userId);

        ICollection<TransactionIndicator> GetCustomerSupplierProportion(long propertyId, int type);

        /// <summary>
        /// The traded-animal and trading-value indicators come grouped in dictionaries keyed by
        /// int.
        /// </summary>
        IDictionary<int,List<TransactionIndicator>> GetAnimalsTraded(long propertyId, System.DateTime beginDateTime);

        IDictionary<int, List<TransactionIndicator>> GetTradingValues(long propertyId, long currencyId, System.DateTime BeginDateTime);

        /// <summary>
        /// Report and DownloadReport both take a TransactionFilterReport; the download also takes
        /// an int downloadType.
        /// </summary>
        ICollection<TransactionReportDTO> Report(TransactionFilterReport filter, int lenght, long start);

        ReportFile DownloadReport(TransactionFilterReport filter, int downloadType);
    }
}
