/*
 * Exports a list of trade transactions as a one-sheet Excel workbook held in a memory stream,
 * followed by a totals block. CreateExcelDoc builds the OpenXML package in this order: the
 * workbook part, the stylesheet through the ReportExcelModel in _report, a worksheet with six
 * fixed column widths, the named sheet entry, and then the sheet data. While it writes one row per
 * transaction, the loop also keeps a running animal count and a per-currency sum of raw values.
 * Both of these feed the totals rows written after the loop. tradingType only changes the label of
 * the second header column.
 */
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Models;
using LorveNo.Infrastructure.Report;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using LorveNo.Infrastructure.Date;
using LorveNo.Infrastructure.Conversion;

namespace LorveNo.Domain.Report
{
    public class TransactionReportExcel
    {
        private readonly IStringLocalizer _localizer;
        private ReportExcelModel _report;

        public TransactionReportExcel(IStringLocalizer localizer)
        {
            _localizer = localizer;
            _report = new ReportExcelModel();
        }

        public MemoryStream CreateExcelDoc(ICollection<TransactionReportDTO> listTransactions, int tradingType)
        {
            MemoryStream stream = new MemoryStream();

            // The package writes into stream. Leaving the using block closes it, so every part is
            // in the stream before it is returned.
            using (SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = spreadsheetDocument.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();

                _report.AddStyleSheet(spreadsheetDocument);

                WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                worksheetPart.Worksheet = new Worksheet();

                // The fresh worksheet has no Columns element yet, so a new one is built and later
                // inserted at position 0. This keeps the column definitions ahead of the SheetData
                // appended afterwards, as the schema requires.
                Columns columns = worksheetPart.Worksheet.GetFirstChild<Columns>();

                bool needToInsertColumns = false;
                if (columns == null)
                {
                    columns = new Columns();
                    needToInsertColumns = true;
                }

                #region Column width
                // Column numbers are 1-based and widths are in character units. The widths are:
                // date 20, counterpart 25, type 10, animals 20, currency 10 and value 12.
                columns.Append(new Column()
                {
                    Min = 1,
                    Max = 1,
                    Width = 20,
                    CustomWidth = true
                });

                columns.Append(new Column()
                {
                    Min = 2,
                    Max = 2,
                    Width = 25,
                    CustomWidth = true
                });

                columns.Append(new Column()
                {
                    Min = 3,
                    Max = 3,
                    Width = 10,
                    CustomWidth = true
                });

                columns.Append(new Column()
                {
                    Min = 4,
                    Max = 4,
                    Width = 20,
                    CustomWidth = true
                });

                columns.Append(new Column()
                {
                    Min = 5,
                    Max = 5,
                    Width = 10,
                    CustomWidth = true
                });

                columns.Append(new Column()
                {
                    Min = 6,
                    Max = 6,
                    Width = 12,
                    CustomWidth = true
                });

                if (needToInsertColumns)
                {
                    worksheetPart.Worksheet.InsertAt(columns, 0);
                }
                #endregion

                Sheets sheets = workbookPart.Workbook.AppendChild<Sheets>(new Sheets());
                // The relationship Id and SheetId 1 link this single sheet entry to the worksheet
                // part. The localized title must be a valid sheet name of at most 31 characters.
                Sheet sheet = new Sheet()
                {
                    Id = workbookPart.GetIdOfPart(worksheetPart),
                    SheetId = 1,
                    Name = _localizer["report.transaction"].Value
                };
                sheets.Append(sheet);
                workbookPart.Workbook.Save();

                // SheetData is appended after the Columns element, which keeps the required
                // element order.
                SheetData sheetData = worksheetPart.Worksheet.AppendChild(new SheetData());

                Row row = new Row();
                row.Append(_report.ConstructCell(_localizer["date.transaction"], CellValues.String, 1));
                // A tradingType of 0 labels the second column as supplier, and any other value
                // labels it as customer. The data cell below holds CustomerName in both cases.
                if (tradingType == 0)
                {
                    row.Append(_report.ConstructCell(_localizer["report.supplier"], CellValues.String, 1));
                }
                else
                {
                    row.Append(_report.ConstructCell(_localizer["report.customer"], CellValues.String, 1));
                }
                row.Append(
                    _report.ConstructCell(_localizer["report.type"], CellValues.String, 1),
                    _report.ConstructCell(_localizer["report.animalsTraded"], CellValues.String, 1),
                    _report.ConstructCell(_localizer["report.currency"], CellValues.String, 1),
                    _report.ConstructCell(_localizer["report.value"], CellValues.String, 1)
                );
                sheetData.AppendChild(row);

                int totalAnimals = 0;
                // Sums are kept apart by currency. For example, transactions of 100 and 250.50 in
                // one currency and 40 in another give two totals: 350.50 and 40.
                IDictionary<Currency, decimal> DictValuesByCurrency = new Dictionary<Currency, decimal>();
                foreach (TransactionReportDTO reportDTO in listTransactions)
                {
                    row = new Row();

                    row.Append(
                         _report.ConstructCell(DateTimeUtil.FormatToString(reportDTO.DateTransaction, _localizer["Format.Date"]), CellValues.String),
                         _report.ConstructCell(reportDTO.CustomerName, CellValues.String)
                    );

                    // Type codes 0, 1 and 2 map to the localized buy, sale and slaughter-sale
                    // labels.
                    if (reportDTO.TypeCode == 0)
                    {
                        row.Append(_report.ConstructCell(_localizer["transaction.buy"], CellValues.String));
                    }
                    else if (reportDTO.TypeCode == 1)
                    {
                        row.Append(_report.ConstructCell(_localizer["transaction.sale"], CellValues.String));
                    }
                    else if (reportDTO.TypeCode == 2)
                    {
                        row.Append(_report.ConstructCell(_localizer["transaction.slaughterSale"], CellValues.String));
                    }

                    // The row shows the preformatted FormattedTotalValue, while the totals below
                    // add up the raw decimal TotalValue.
                    row.Append(
                         _report.ConstructCell(reportDTO.CountAnimals.ToString(), CellValues.String),
                         _report.ConstructCell(reportDTO.Currency.Name, CellValues.String),
                         _report.ConstructCell(reportDTO.FormattedTotalValue, CellValues.String)
                     );

                    // The first transaction in a currency creates its entry, and later ones add to
                    // that running sum.
                    if (DictValuesByCurrency.ContainsKey(reportDTO.Currency))
                        DictValuesByCurrency[reportDTO.Currency] = DictValuesByCurrency[reportDTO.Currency] + reportDTO.TotalValue;
                    else
                        DictValuesByCurrency.Add(reportDTO.Currency, reportDTO.TotalValue);

                    totalAnimals = totalAnimals + reportDTO.CountAnimals;
                    sheetData.AppendChild(row);
                }

                #region Row pie
                // Two empty rows separate the transaction list from the totals block.
                row = new Row();
                sheetData.AppendChild(row);

                row = new Row();
                sheetData.AppendChild(row);

                row = new Row();
                row.Append(
                     _report.ConstructCell(_localizer["report.totals"], CellValues.String, 1)
                 );
                sheetData.AppendChild(row);

                row = new Row();
                // This counts every transaction in the input. An empty list yields 0 here and in
                // the animal total, and produces no per-currency rows.
                row.Append(
                     _report.ConstructCell(_localizer["report.transactions"], CellValues.String, 1),
                     _report.ConstructCell(listTransactions.Count.ToString(), CellValues.String)
                 );
                sheetData.AppendChild(row);

                row = new Row();
                row.Append(
                     _report.ConstructCell(_localizer["report.animalsTraded"], CellValues.String, 1),
                     _report.ConstructCell(totalAnimals.ToString(), CellValues.String)
                 );
                sheetData.AppendChild(row);

                // Each currency seen gets one row. Its label is the localized value text followed
                // by the currency name in parentheses, so "Value" and "Dollar" give
                // "Value(Dollar)". The sum is passed with that currency's Locale to
                // ValueConversion.ConvertToCurrency for display.
                foreach (var item in DictValuesByCurrency)
                {
                    row = new Row();
                    row.Append(
                     _report.ConstructCell(_localizer["report.value"] + "(" + item.Key.Name + ")", CellValues.String, 1),
                     _report.ConstructCell(ValueConversion.ConvertToCurrency(item.Value, item.Key.Locale), CellValues.String)
                     );
                    sheetData.AppendChild(row);
                }
                #endregion

                // Saving the worksheet commits the transaction and totals rows to its part before
                // the package is closed.
                worksheetPart.Worksheet.Save();
                spreadsheetDocument.Dispose();
            }

            return stream;
        }
    }
}
