/*
 * Exposes transaction operations above the repository layer. Every public method logs its entry
 * and arguments at debug level, delegates to the transaction repository, turns a
 * RepositoryException into a ServiceException with a message, and logs its exit and result.
 * ListDataTable builds a paged grid response on top of List, taking the filtered total from the
 * first returned row. The two indicator methods regroup repository rows into one list per type
 * code, merging rows of the same month and year. DownloadReport picks an Excel or PDF builder
 * localized to the filter's language and returns the rendered bytes with a localized name.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using LorveNo.Domain.Report;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LorveNo.Domain.Services.Implementation
{
    /// <summary>
    /// Holds no state beyond the readonly dependencies set in the constructor, so each call is
    /// independent of earlier ones.
    /// </summary>
    public class TransactionService : BaseService, ITransactionService
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Used only when building the PDF in DownloadReport; no other method reads it.
        /// </summary>
        private readonly IPropertyRepository _propertyRepository;
        private readonly ITransactionRepository _transRepository;
        /// <summary>
        /// Like the property repository, only handed to the PDF report builder.
        /// </summary>
        private readonly ICustomerSupplierRepository _customerSupplierRepository;
        /// <summary>
        /// Supplies the validation message in ListDataTable and, re-cultured per request, the texts
        /// and file name of downloadable reports.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public TransactionService(ILogger<CityService> logger, ITransactionRepository transRepository, IPropertyRepository propertyRepository,
           ICustomerSupplierRepository customerSupplierRepository, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _transRepository = transRepository;
            this._propertyRepository = propertyRepository;
            this._customerSupplierRepository = customerSupplierRepository;
            this._localizer = localizer;
        }

        /// <summary>
        /// Returns the same instance it received, so whatever the repository writes back onto it
        /// reaches the caller; only RepositoryException is translated, and any other exception
        /// passes through unchanged.
        /// </summary>
        public Transaction Create(Transaction trans)
        {
            _logger.LogDebug("enter in: Transaction Create(Transaction trans)");
            _logger.LogDebug("trans: [{0}]", trans);
            try
            {
                _transRepository.Create(trans);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar atualizar Transaction", ex);
            }
            _logger.LogDebug("exit: Transaction Create(Transaction trans)");
            _logger.LogDebug("return: [{0}]", trans);
            return trans;
        }

        /// <summary>
        /// Works like Create: the given instance is passed to the repository and returned, with
        /// repository failures rethrown as ServiceException.
        /// </summary>
        public Transaction Update(Transaction trans)
        {
            _logger.LogDebug("enter in: Transaction Update(Transaction trans)");
            _logger.LogDebug("trans: [{0}]", trans);
            try
            {
                _transRepository.Update(trans);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar atualizar Transaction", ex);
            }
            _logger.LogDebug("exit: Transaction Update(Transaction trans)");
            _logger.LogDebug("return: [{0}]", trans);
            return trans;
        }

        /// <summary>
        /// Has no result, so the exit log records the id again.
        /// </summary>
        public void Delete(long id)
        {
            _logger.LogDebug("enter in: void Delete(long id)");
            _logger.LogDebug("id: [{0}]", id);
            try
            {
                _transRepository.Delete(id);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar excluir Transaction", ex);
            }
            _logger.LogDebug("exit: void Delete(long id)");
            _logger.LogDebug("return: [{0}]", id);
        }

        /// <summary>
        /// The lookup is scoped by property and user as well as id; the repository result is
        /// returned with no null check here, so callers must handle a missing record themselves.
        /// </summary>
        public Transaction GetById(long id, long propertyId, long userId)
        {
            _logger.LogDebug("enter in: Transaction GetById(long id, long propertyId, long userId)");
            _logger.LogDebug("id: [{0}]", id);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("userId: [{0}]", userId);

            Transaction trans = null;
            try
            {
                trans = _transRepository.GetById(id, propertyId, userId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar atualizar Transaction", ex);
            }
            _logger.LogDebug("exit: Transaction Create(Transaction trans)");
            _logger.LogDebug("return: [{0}]", trans);
            return trans;

        }

        /// <summary>
        /// Search and paging values go to the repository unvalidated; ListDataTable rejects a zero
        /// length before calling this.
        /// </summary>
        public ICollection<Transaction> List(string search, int limit, long offset, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Transaction> List(string search, int limit, long offset, long propertyId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<Transaction> trans = null;
            try
            {
                trans = _transRepository.List(search, limit, offset, propertyId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao listar Transactions", ex);
            }
            _logger.LogDebug("exit: ICollection<Transaction> List(string search, int limit, long offset, long propertyId)");
            _logger.LogDebug("return: [{0}]", trans);
            return trans;
        }

        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId)
        {
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId))");
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            DataTableResponseDTO dtResponse = new DataTableResponseDTO
            {
                Draw = dtRequest.Draw
            };

            // A zero length would make the page count below divide by zero: the double division
            // gives infinity, and Convert.ToInt32 throws on it, so the request is refused first
            // with a localized message.
            if (dtRequest.Length == 0)
            {
                throw new ValidationException(_localizer["DataTable.LengthShouldBeGreaterThanZero"]);
            }

            try
            {
                dtResponse.Data = List(dtRequest.Search, dtRequest.Length, dtRequest.Start, propertyId);

                // The casts assume the repository hands back a List<Transaction>; a null or empty
                // result gives zero filtered records.
                if (dtResponse.Data != null && ((List<Transaction>)dtResponse.Data).Count > 0)
                {
                    // The total comes from the Count of the first row, not from how many rows came
                    // back, so a page of 10 rows can report 45 filtered records.
                    dtResponse.RecordsFiltered = ((List<Transaction>)dtResponse.Data)[0].Count;
                }
                else
                {
                    dtResponse.RecordsFiltered = 0;
                }

                // Rounds up so a partial last page still counts: 45 records with length 10 gives
                // 4.5, then 5 pages; 0 records gives 0 pages.
                dtResponse.PagesTotal = Convert.ToInt32(Math.Ceiling((double)dtResponse.RecordsFiltered / dtRequest.Length));
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar Area", ex);
            }
            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest, long propertyId))");
            _logger.LogDebug("return: [{0}]", dtResponse);
            return dtResponse;
        }

        /// <summary>
        /// type goes to the repository unchanged and is not logged; the result is returned as is,
        /// without the regrouping done by the two methods below.
        /// </summary>
        public ICollection<TransactionIndicator> GetCustomerSupplierProportion(long propertyId, int type)
        {
            _logger.LogDebug("enter in: ICollection<TransactionIndicator> GetCustomerSupplierProportion(long propertyId, int type)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<TransactionIndicator> ret;
            try
            {
                ret = _transRepository.GetCustomerSupplierProportion(propertyId, type);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro pra obter a quantidade clientes que realizaram negócios", ex);
            }
            _logger.LogDebug("exit: ICollection<TransactionIndicator> GetCustomerSupplierProportion(long propertyId, int type)");
            _logger.LogDebug("return: [{0}]", ret);
            return ret;
        }
        /// <summary>
        /// Regroups the repository rows into one list per type code, with one entry per month and
        /// year holding the summed Qtd. For example, rows (type 1, Jan 2020, 3), (type 1, Jan 2020,
        /// 2) and (type 2, Jan 2020, 4) become {1: [Jan 2020, 5], 2: [Jan 2020, 4]}.
        /// </summary>
        public IDictionary<int, List<TransactionIndicator>> GetAnimalsTraded(long propertyId, DateTime beginDateTime)
        {
            _logger.LogDebug("enter in: IDictionary<int, List<TransactionIndicator>> GetAnimalsTraded(long propertyId, DateTime beginDateTime)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("beginDateTime: [{0}]", beginDateTime);

            bool alreadyExists = false;
            TransactionIndicator transIndicator = null;
            IDictionary<int, List<TransactionIndicator>> ret = new Dictionary<int, List<TransactionIndicator>>();
            try
            {
                var list = _transRepository.GetAnimalsTraded(propertyId, beginDateTime);
                foreach (var item in list)
                {
                    // alreadyExists is reset for each row so a match from an earlier row does not
                    // suppress a new month entry.
                    if (ret.ContainsKey(item.TypeCode))
                    {
                        alreadyExists = false;
                        // Each list holds a single type code, so month and year decide a match;
                        // the loop does not stop at a hit, but at most one entry per month and
                        // year is ever added.
                        foreach (var item2 in ret[item.TypeCode])
                        {
                            if (item2.TypeCode == item.TypeCode && item2.Month == item.Month && item2.Year == item.Year)
                            {
                                // Adds into the copy stored in the dictionary, not into a
                                // repository row, so the repository's objects stay unchanged.
                                item2.Qtd += item.Qtd;
                                alreadyExists = true;
                            }
                        }

                        if (!alreadyExists)
                        {
                            // Only Qtd, Month, Year and TypeCode are copied; other indicator
                            // fields keep their defaults.
                            transIndicator = new TransactionIndicator { Qtd = item.Qtd, Month = item.Month, Year = item.Year, TypeCode = item.TypeCode };
                            ret[item.TypeCode].Add(transIndicator);
                        }
                    }
                    else
                    {
                        // The first row of a type code creates its list and its first month entry.
                        ret.Add(item.TypeCode, new List<TransactionIndicator>());
                        transIndicator = new TransactionIndicator { Qtd = item.Qtd, Month = item.Month, Year = item.Year, TypeCode = item.TypeCode };
                        ret[item.TypeCode].Add(transIndicator);
                    }
                }
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro pra obter a quantidade clientes que realizaram negócios", ex);
            }
            _logger.LogDebug("exit: IDictionary<int, List<TransactionIndicator>> GetAnimalsTraded(long propertyId)");
            _logger.LogDebug("return: [{0}]", ret);
            return ret;
        }
        /// <summary>
        /// Same grouping as GetAnimalsTraded but sums TotalValue instead of Qtd; currencyId goes to
        /// the repository query and is not logged. For example, two type 2 rows for Mar 2021 with
        /// values 100.5 and 49.5 become one entry of 150.
        /// </summary>
        public IDictionary<int, List<TransactionIndicator>> GetTradingValues(long propertyId, long currencyId, DateTime beginDateTime)
        {
            _logger.LogDebug("enter in: IDictionary<int, List<TransactionIndicator>> GetTradingValues(long propertyId, long currencyId, DateTime beginDateTime)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("beginDateTime: [{0}]", beginDateTime);

            bool alreadyExists = false;
            TransactionIndicator transIndicator = null;
            IDictionary<int, List<TransactionIndicator>> ret = new Dictionary<int, List<TransactionIndicator>>();
            try
            {
                var list = _transRepository.GetTradingValues(propertyId, currencyId, beginDateTime);
                foreach (var item in list)
                {
                    if (ret.ContainsKey(item.TypeCode))
                    {
                        alreadyExists = false;
                        foreach (var item2 in ret[item.TypeCode])
                        {
                            if (item2.TypeCode == item.TypeCode && item2.Month == item.Month && item2.Year == item.Year)
                            {
                                // Adds into the stored copy, as in GetAnimalsTraded, so repository
                                // rows are never changed.
                                item2.TotalValue += item.TotalValue;
                                alreadyExists = true;
                            }
                        }

                        if (!alreadyExists)
                        {
                            // Only TotalValue, Month, Year and TypeCode are copied; Qtd and other
                            // fields keep their defaults.
                            transIndicator = new TransactionIndicator { TotalValue = item.TotalValue, Month = item.Month, Year = item.Year, TypeCode = item.TypeCode };
                            ret[item.TypeCode].Add(transIndicator);
                        }
                    }
                    else
                    {
                        ret.Add(item.TypeCode, new List<TransactionIndicator>());
                        transIndicator = new TransactionIndicator { TotalValue = item.TotalValue, Month = item.Month, Year = item.Year, TypeCode = item.TypeCode };
                        ret[item.TypeCode].Add(transIndicator);
                    }
                }
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao obter os valores obtidos por cada negociação", ex);
            }
            _logger.LogDebug("exit: IDictionary<int, List<TransactionIndicator>> GetTradingValues(long propertyId, DateTime beginDateTime)");
            _logger.LogDebug("return: [{0}]", ret);
            return ret;
        }

        /// <summary>
        /// The empty list assigned first is replaced by the repository result on success; lenght
        /// and start are paging values passed through unchanged.
        /// </summary>
        public ICollection<TransactionReportDTO> Report(TransactionFilterReport filter, int lenght, long start)
        {
            _logger.LogDebug("enter in:  ICollection<TransactionReportDTO> Report(TransactionFilterReport filter, int lenght, long start)");
            _logger.LogDebug("filter: [{0}]", filter);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);

            ICollection<TransactionReportDTO> ret = new List<TransactionReportDTO>();
            try
            {
                ret = _transRepository.Report(filter, lenght, start);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar as transactions", ex);
            }
            _logger.LogDebug("exit: ICollection<TransactionReportDTO> Report(TransactionFilterReport filter, int lenght, long start)");
            _logger.LogDebug("return: [{0}]", ret);
            return ret;
        }

        /// <summary>
        /// Renders the filtered transactions as Excel or PDF in the filter's language and wraps the
        /// bytes with a localized name; only repository failures become a ServiceException here.
        /// </summary>
        public ReportFile DownloadReport(TransactionFilterReport filter, int downloadType)
        {
            _logger.LogDebug("enter in:  byte[] ReportInXls(TransactionFilterReport filter, int downloadType)");
            _logger.LogDebug("filter: [{0}]", filter);
            _logger.LogDebug("downloadType: [{0}]", downloadType);

            byte[] ret = null;
            MemoryStream stream = null;

            ReportFile reportFile = null;
            try
            {
                // Report texts follow the requested language, not the server culture; an unknown
                // or null Language makes CultureInfo throw, and that exception escapes because the
                // catch below only handles RepositoryException.
                var localizer = _localizer.WithCulture(new CultureInfo(filter.Language));

                // Only the Excel value selects the spreadsheet; every other downloadType, unknown
                // numbers included, produces the PDF.
                if (downloadType == (int)DownloadTypeEnum.Excel)
                {
                    TransactionReportExcel reportExcel = new TransactionReportExcel(localizer);
                    // Besides the simplified rows, the Excel builder needs only the trading type
                    // from the filter.
                    stream = reportExcel.CreateExcelDoc(_transRepository.SimplifiedReport(filter), filter.TradingType);
                }
                else
                {
                    // The PDF builder gets the whole filter and the three repositories, in
                    // addition to the same simplified rows.
                    TransactionReportPdf reportPdf = new TransactionReportPdf(localizer, _transRepository, _propertyRepository, _customerSupplierRepository);
                    stream = reportPdf.CreateReport(_transRepository.SimplifiedReport(filter), filter);
                }

                // Rewinds the stream before copying its content into the byte array that becomes
                // the file data.
                stream.Seek(0, SeekOrigin.Begin);
                ret = stream.ToArray();

                reportFile = new ReportFile();
                reportFile.Data = ret;
                // The name is the localized report title in the requested language; no file
                // extension is added here.
                reportFile.Name = localizer["report.transaction.title"];
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao gerar um report para as transactions.", ex);
            }
            _logger.LogDebug("exit: byte[] DownloadReport(TransactionFilterReport filter, int downloadType)");
            _logger.LogDebug("return: [{0}]", ret);
            return reportFile;
        }
    }
}
