/*
 * Builds an .xlsx workbook in memory that lists animals and their lot stay, with one row per
 * LotReportDTO. It uses the same steps as the device report: attach the stylesheet, set four
 * column widths, register one sheet under a localized name, then write a bold header row followed
 * by bordered data rows. Every data row always gets exactly four cells, filling empty values with
 * a blank cell.
 */
using LorveNo.Domain.DTO.Reports;
using LorveNo.Infrastructure.Date;
using LorveNo.Infrastructure.Report;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Extensions.Localization;
using System.Collections.Generic;
using System.IO;

namespace LorveNo.Domain.Report
{
    public class LotReportExcel
    {
        private readonly IStringLocalizer _localizer;
        private ReportExcelModel _report;
        public LotReportExcel(IStringLocalizer localizer)
        {
            _localizer = localizer;
            _report = new ReportExcelModel();
        }


        /// <summary>
        /// Returns the stream the package was written into; an empty collection gives a sheet with
        /// only the header row.
        /// </summary>
        public MemoryStream CreateExcelDoc(ICollection<LotReportDTO> listLotReportDTO)
        {
            var stream = new MemoryStream();

            using (SpreadsheetDocument document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = document.AddWorkbookPart();

                workbookPart.Workbook = new Workbook();

                _report.AddStyleSheet(document);

                WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();

                worksheetPart.Worksheet = new Worksheet();

                // A new Worksheet has no Columns child, so this is null and a fresh element is
                // created and inserted below.
                Columns columns = worksheetPart.Worksheet.GetFirstChild<Columns>();

                bool needToInsertColumns = false;

                if (columns == null)
                {
                    columns = new Columns();
                    needToInsertColumns = true;
                }

                // Four widths, one per header cell: Animal 25, entry date 18, departure date 18
                // and current lot 20.
                columns.Append(new Column() { Min = 1, Max = 1, Width = 25, CustomWidth = true });
                columns.Append(new Column() { Min = 2, Max = 2, Width = 18, CustomWidth = true });
                columns.Append(new Column() { Min = 3, Max = 3, Width = 18, CustomWidth = true });
                columns.Append(new Column() { Min = 4, Max = 4, Width = 20, CustomWidth = true });

                // Placed first because the schema requires column definitions to come before
                // sheetData.
                if (needToInsertColumns)
                    worksheetPart.Worksheet.InsertAt(columns, 0);


                Sheets sheets = workbookPart.Workbook.AppendChild(new Sheets());

                Sheet sheet = new Sheet()
                {
                    Id = workbookPart.GetIdOfPart(worksheetPart),
                    SheetId = 1,
                    Name = _localizer["report.animals"].Value
                };

                sheets.Append(sheet);

                workbookPart.Workbook.Save();

                // Rows are appended in order, so the header row is row 1 and the data starts at
                // row 2.
                SheetData sheetData = worksheetPart.Worksheet.AppendChild(new SheetData());

                Row row = new Row();

                 row.Append(
                    _report.ConstructCell("Animal", CellValues.String, ReportExcelModel.Style.BoldTextWithBorder),
                    _report.ConstructCell(_localizer["report.entryDate"], CellValues.String, ReportExcelModel.Style.BoldTextWithBorder),
                    _report.ConstructCell(_localizer["report.departureDate"], CellValues.String, ReportExcelModel.Style.BoldTextWithBorder),
                    _report.ConstructCell(_localizer["report.currentlyLot"], CellValues.String, ReportExcelModel.Style.BoldTextWithBorder));

                sheetData.AppendChild(row);

                foreach (var repor in listLotReportDTO)
                {
                    row = new Row();

                    // EntryDate must have a value, since .Value throws otherwise; it is formatted
                    // with the localized "Format.DateTime" pattern.
                    row.Append(
                        _report.ConstructCell(repor.AnimalName, CellValues.String, ReportExcelModel.Style.TextWithBorder),
                        _report.ConstructCell(DateTimeUtil.FormatToString(repor.EntryDate.Value, _localizer["Format.DateTime"]), CellValues.String, ReportExcelModel.Style.TextWithBorder));

                    // A missing departure date still gets an empty bordered cell, so the yes/no
                    // cell stays in column 4 under its header.
                    if (repor.DepartureDate.HasValue)
                    {
                        row.Append(_report.ConstructCell(DateTimeUtil.FormatToString(repor.DepartureDate.Value, _localizer["Format.DateTime"]), CellValues.String, ReportExcelModel.Style.TextWithBorder));
                    }
                    else
                    {
                        row.Append(_report.ConstructCell("", CellValues.String, ReportExcelModel.Style.TextWithBorder));
                    }

                    // IsInLot is shown as the localized "Yes" or "No" text rather than a boolean
                    // cell.
                    if (repor.IsInLot)
                    {
                        row.Append(_report.ConstructCell(_localizer["Yes"], CellValues.String, ReportExcelModel.Style.TextWithBorder));
                    }
                    else
                    {
                        row.Append(_report.ConstructCell(_localizer["No"], CellValues.String, ReportExcelModel.Style.TextWithBorder));
                    }

                    sheetData.AppendChild(row);
                }

                // Serializes the filled worksheet into its part before the using block closes the
                // package.
                worksheetPart.Worksheet.Save();

                document.Dispose();
            }

            return stream;
        }
    }
}
