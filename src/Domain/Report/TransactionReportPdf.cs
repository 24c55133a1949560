/*
 * Renders a list of buy, sale or slaughter-sale transactions as an A4 PDF in a MemoryStream,
 * followed by totals. CreateReport writes the title and the filter summary from
 * TableHeaderAnimalReport. It then writes a six-column row per transaction, counting animals and
 * summing TotalValue per Currency in the same loop. After the details it adds a one-cell totals
 * table holding the transaction count, the animal count and one value line per currency. The
 * counterparty column header and the summary both switch between supplier and customer on
 * filter.TradingType.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LorveNo.Domain.DTO.Reports;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using LorveNo.Infrastructure.Conversion;
using LorveNo.Infrastructure.Date;
using LorveNo.Infrastructure.Report;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.Extensions.Localization;
namespace LorveNo.Domain.Report
{
    public class TransactionReportPdf
    {
        private readonly IStringLocalizer _localizer;
        private readonly ITransactionRepository _transactionRepository;
        private readonly IPropertyRepository _propertyRepository;
        private readonly ICustomerSupplierRepository _customerSupplierRepository;
        /// <summary>
        /// Builder for cells, tables and paragraphs; one instance serves both methods.
        /// </summary>
        private ReportPdfModel _report;

        public TransactionReportPdf(IStringLocalizer localizer,
                                    ITransactionRepository transactionRepository,
                                    IPropertyRepository propertyRepository,
                                    ICustomerSupplierRepository customerSupplierRepository)
        {
            _localizer = localizer;
            _report = new ReportPdfModel();
            _transactionRepository = transactionRepository;
            _propertyRepository = propertyRepository;
            _customerSupplierRepository = customerSupplierRepository;
        }

        public MemoryStream CreateReport(ICollection<TransactionReportDTO> listTransactions, TransactionFilterReport filter)
        {
            MemoryStream output = new MemoryStream();
            Document document = new Document(PageSize.A4);
            document.SetMargins(40, 40, 40, 80);
            document.AddCreationDate();
            // The writer is bound to the document and output before Open, so every later Add is
            // written to the stream.
            _report.CreatePdfWriter(document, output, _localizer);
            document.Open();

            Font fontBold = FontFactory.GetFont("Arial", 9, Font.BOLD);
            Font fontNormal = FontFactory.GetFont("Arial", 9, Font.NORMAL);
            Font headerCellFont = FontFactory.GetFont("Arial", 8, Font.BOLD);
            Font fontDetail = FontFactory.GetFont("Arial", 8, Font.NORMAL);
            Font fontTitle = FontFactory.GetFont("Arial", 16, Font.BOLD);

            Paragraph title = _report.ConstructParagraph(_localizer["report.transaction.title"],
                            fontTitle, Element.ALIGN_CENTER);
            title.SpacingAfter = 10f;
            document.Add(title);

            PdfPTable tableFiltrerAnimal = _report.ConstructTable(2, 2f, 2f);
            tableFiltrerAnimal.WidthPercentage = 100;
            tableFiltrerAnimal.SetTotalWidth(new float[] { 1f, 1f });

            document.Add(TableHeaderAnimalReport(filter));

            PdfPTable tableDetails = _report.ConstructTable(6);
            tableDetails.WidthPercentage = 100;
            // Six equal relative widths give each column one sixth of the page width.
            tableDetails.SetTotalWidth(new float[] { 1f, 1f, 1f, 1f, 1f, 1f });

            tableDetails.AddCell(_report.ConstructHeaderCell(_localizer["date.transaction"], headerCellFont));
            // TradingType 0 is a purchase, so the counterparty is headed as supplier; every other
            // value is headed as customer.
            if (filter.TradingType == 0)
                tableDetails.AddCell(_report.ConstructHeaderCell(_localizer["report.supplier"], headerCellFont));
            else
                tableDetails.AddCell(_report.ConstructHeaderCell(_localizer["report.customer"], headerCellFont));
            tableDetails.AddCell(_report.ConstructHeaderCell(_localizer["report.type"], headerCellFont));
            tableDetails.AddCell(_report.ConstructHeaderCell(_localizer["report.animalsTraded"], headerCellFont));
            tableDetails.AddCell(_report.ConstructHeaderCell(_localizer["report.currency"], headerCellFont));
            tableDetails.AddCell(_report.ConstructHeaderCell(_localizer["report.value"], headerCellFont));

            // Totals are accumulated in the same pass that writes the rows, so they describe
            // exactly the transactions printed.
            int animals = 0;
            // Keyed by Currency, so grouping follows how Currency compares for equality. Amounts
            // in different currencies are kept apart and never added together.
            IDictionary<Currency, decimal> valoresA = new Dictionary<Currency, decimal>();
            foreach (var item in listTransactions)
            {
                // DateTransaction is formatted directly, with no .Value, using the date-only
                // localized pattern.
                tableDetails.AddCell(_report.ConstructCell(DateTimeUtil.FormatToString(item.DateTransaction, _localizer["Format.Date"])
                    , fontDetail));
                tableDetails.AddCell(_report.ConstructCell(item.CustomerName, fontDetail));
                // TypeCode 0, 1 and 2 map to the buy, sale and slaughter-sale labels.
                if (item.TypeCode == 0)
                    tableDetails.AddCell(_report.ConstructCell(_localizer["transaction.buy"], fontDetail));
                else if (item.TypeCode == 1)
                    tableDetails.AddCell(_report.ConstructCell(_localizer["transaction.sale"], fontDetail));
                else if(item.TypeCode == 2)
                    tableDetails.AddCell(_report.ConstructCell(_localizer["transaction.slaughterSale"], fontDetail));
                tableDetails.AddCell(_report.ConstructCell(item.CountAnimals.ToString(), fontDetail));
                tableDetails.AddCell(_report.ConstructCell(item.Currency.Name, fontDetail));
                // The row shows the preformatted FormattedTotalValue, while the totals below are
                // built from the raw TotalValue decimal.
                tableDetails.AddCell(_report.ConstructCell(item.FormattedTotalValue, fontDetail));
                // Example: rows of 100 and 50 in one currency and 30 in another leave two entries,
                // 150 and 30.
                if (valoresA.ContainsKey(item.Currency))
                    valoresA[item.Currency] = valoresA[item.Currency] + item.TotalValue;
                else
                    valoresA.Add(item.Currency, item.TotalValue);
                animals += item.CountAnimals;
            }
            document.Add(tableDetails);
            // The title variable is reused for the totals heading and then for the totals
            // paragraph; the earlier title has already been added to the document.
            title = _report.ConstructParagraph(new Phrase(_localizer["report.totals"]),
                            Element.ALIGN_JUSTIFIED);
            document.Add(title);
            PdfPTable tableTotal = _report.ConstructTable(1);
            tableTotal.WidthPercentage = 100;
            tableTotal.SetTotalWidth(new float[] { 1f });
            title = _report.ConstructParagraph(new Phrase(),
                            Element.ALIGN_JUSTIFIED);
            title.Add(new Phrase(_localizer["report.transactions"] + ": ", fontBold));
            // The transaction count is the size of the input collection, not a sum of any field.
            title.Add(new Phrase(listTransactions.Count.ToString(), fontNormal));
            // Lines inside the single totals cell are separated by newline characters in the
            // phrases rather than by separate cells.
            title.Add(new Phrase("\n" + _localizer["report.animalsTraded"] + ": ", fontBold));
            title.Add(new Phrase(animals.ToString(), fontNormal));
            // One value line per currency in the dictionary's enumeration order. An empty list
            // gives counts of 0 and no value lines.
            foreach (KeyValuePair<Currency, decimal> kvp in valoresA)
            {
                title.Add(new Phrase("\n" + _localizer["report.value"] + "(" + kvp.Key.Name + "): ", fontBold));
                // Each sum is turned into text by ValueConversion using that currency's own
                // Locale, so each line follows its own currency's conventions.
                title.Add(new Phrase(ValueConversion.ConvertToCurrency(kvp.Value, kvp.Key.Locale), fontNormal));
            }
            tableTotal.AddCell(_report.ConstructCell(title));
            document.Add(tableTotal);
            // Closing completes the PDF; the returned stream holds the finished document only
            // after this call.
            document.Close();
            return output;
        }

        private PdfPTable TableHeaderAnimalReport(TransactionFilterReport filter)
        {
            Font fontBold = FontFactory.GetFont("Arial", 9, Font.BOLD);
            Font fontNormal = FontFactory.GetFont("Arial", 9, Font.NORMAL);

            PdfPTable table = _report.ConstructTable(2, 2f, 2f);
            table.WidthPercentage = 100;
            table.SetTotalWidth(new float[] { 1f, 1f });

            Paragraph paragraphTable = _report.ConstructParagraph(new Phrase(), Element.ALIGN_JUSTIFIED);
            paragraphTable.Add(new Phrase(_localizer["report.property"] + ": ", fontBold));
            // The property name is looked up from filter.PropertyId on the filter itself, not from
            // a separate argument.
            paragraphTable.Add(new Phrase(_propertyRepository.GetNameById(filter.PropertyId), fontNormal));
            table.AddCell(paragraphTable);
            paragraphTable = _report.ConstructParagraph(new Phrase(), Element.ALIGN_JUSTIFIED);
            paragraphTable.Add(new Phrase(_localizer["report.type"] + ": ", fontBold));
            // TradingType 0, 1 and 2 select the buy, sale and slaughter-sale labels; another value
            // leaves just the bold label in this cell.
            if (filter.TradingType == 0)
                paragraphTable.Add(new Phrase(_localizer["transaction.buy"], fontNormal));
            else if(filter.TradingType == 1)
                paragraphTable.Add(new Phrase(_localizer["transaction.sale"], fontNormal));
            else if(filter.TradingType == 2)
                paragraphTable.Add(new Phrase(_localizer["transaction.slaughterSale"], fontNormal));
            table.AddCell(paragraphTable);
            paragraphTable = _report.ConstructParagraph(new Phrase(), Element.ALIGN_JUSTIFIED);
            if (filter.TradingType == 0)
                paragraphTable.Add(new Phrase(_localizer["report.supplier"] + ": ", fontBold));
            else
                paragraphTable.Add(new Phrase(_localizer["report.customer"] + ": ", fontBold));
            // A null CustomerSupplier stands for every counterparty and prints the "all" text.
            // Otherwise the name is fetched by Id through the customer/supplier repository.
            if (filter.CustomerSupplier == null)
                paragraphTable.Add(new Phrase(_localizer["report.all"], fontNormal));
            else
                paragraphTable.Add(new Phrase(_customerSupplierRepository.GetNameById(filter.CustomerSupplier.Id)
                                              , fontNormal));
            table.AddCell(paragraphTable);
            paragraphTable = _report.ConstructParagraph(new Phrase(), Element.ALIGN_JUSTIFIED);
            paragraphTable.Add(new Phrase(_localizer["period"] + ": ", fontBold));
            // Option 2 formats StartDate and EndDate into the "between" pattern, so both must be
            // set; any other option prints the "all" text.
            if (filter.PeriodOption == 2)
            {
                paragraphTable.Add(new Phrase(String.Format(_localizer["period.between"],
                                                            DateTimeUtil.FormatToString(filter.StartDate.Value, _localizer["Format.Date"]),
                                                            DateTimeUtil.FormatToString(filter.EndDate.Value, _localizer["Format.Date"]))
                                                            , fontNormal));
            }
            else
            {
                paragraphTable.Add(new Phrase(_localizer["period.all"], fontNormal));
            }
            table.AddCell(paragraphTable);

            paragraphTable = _report.ConstructParagraph(new Phrase(), Element.ALIGN_JUSTIFIED);

            table.AddCell(paragraphTable);

            return table;
        }
    }
}
