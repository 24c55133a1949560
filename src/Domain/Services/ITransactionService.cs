/*
 * Service-level Transaction operations that match ITransactionRepository, except that
 * SimplifiedReport is replaced by DownloadReport. DownloadReport returns a ReportFile for a
 * filter, an int download type and a property id.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using System;
using LorveNo.Domain.DTO.Reports.Filter;
using System.Collections.Generic;
using LorveNo.Domain.DTO.Reports;

namespace LorveNo.Domain.Services
{
    public interface ITransactionService
    {
        Transaction Create(Transaction trans);

        Transaction Update(Transaction trans);

        void Delete(long id);

        Transaction GetById(long id, long propertyId, long userId);

        ICollection<Transaction> List(string search, int lenght, long start, long propertyId);

        ICollection<TransactionIndicator> GetCustomerSupplierProportion(long propertyId, int type);

        ICollection<TransactionIndicator> GetAnimalsTraded(long propertyId, DateTime beginDateTime);

        ICollection<TransactionIndicator> GetTradingValues(long propertyId, long currencyId, DateTime beginDateTime);

        /// <summary>
        /// Takes no property id, so the filter is the only scope argument.
        /// </summary>
        ICollection<TransactionReportDTO> Report(TransactionFilterReport filter, int lenght, long start);

        ReportFile DownloadReport(TransactionFilterReport filter, int downloadType, long propertyId);
    }
}
