/*
 * Builds an .xlsx workbook in memory that lists devices, with one row per DeviceReportDTO.
 * ReportExcelModel supplies the shared stylesheet and builds each cell. CreateExcelDoc creates the
 * workbook and its single worksheet, sets seven column widths and registers the sheet under a
 * localized name. It then writes a bold, bordered header row and one bordered data row per item,
 * in the collection's enumeration order.
 */
using LorveNo.Domain.DTO.Reports;
using LorveNo.Infrastructure.Date;
using LorveNo.Infrastructure.Report;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LorveNo.Domain.Report
{
    public class DeviceReportExcel
    {
        private readonly IStringLocalizer _localizer;
        /// <summary>
        /// Helper created once per instance and reused on every call; it both attaches the
        /// stylesheet and builds each cell with one of its Style values.
        /// </summary>
        private ReportExcelModel _report;
        public DeviceReportExcel(IStringLocalizer stringLocalizer)
        {
            _localizer = stringLocalizer;
            _report = new ReportExcelModel();
        }


        /// <summary>
        /// An empty collection still yields a valid workbook whose sheet holds only the header row.
        /// </summary>
        public MemoryStream CreateExcelDoc(ICollection<DeviceReportDTO> listDeviceReportDTO)
        {
            MemoryStream stream = new MemoryStream();

            // The package writes into the stream and is finalized when the document is disposed,
            // so the stream is only complete after this block ends.
            using (SpreadsheetDocument document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();

                // Attached before any cells are built, so the Style values passed to ConstructCell
                // below have a stylesheet in the workbook to resolve against.
                _report.AddStyleSheet(document);

                WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                worksheetPart.Worksheet = new Worksheet();

                // A freshly created Worksheet has no children, so this lookup returns null here
                // and the branch below creates the Columns element.
                Columns columns = worksheetPart.Worksheet.GetFirstChild<Columns>();
                bool needToInsertColumns = false;
                if (columns == null)
                {
                    columns = new Columns();
                    needToInsertColumns = true;
                }

                // Widths are in character units, one entry per header cell; for example, column 2
                // (Animal) is 25 wide and column 6 (last data received) is 26 wide.
                columns.Append(new Column() { Min = 1, Max = 1, Width = 15, CustomWidth = true });
                columns.Append(new Column() { Min = 2, Max = 2, Width = 25, CustomWidth = true });
                columns.Append(new Column() { Min = 3, Max = 3, Width = 12, CustomWidth = true });
                columns.Append(new Column() { Min = 4, Max = 4, Width = 12, CustomWidth = true });
                columns.Append(new Column() { Min = 5, Max = 5, Width = 11, CustomWidth = true });
                columns.Append(new Column() { Min = 6, Max = 6, Width = 26, CustomWidth = true });
                columns.Append(new Column() { Min = 7, Max = 7, Width = 18, CustomWidth = true });


                // Inserted at index 0 because the spreadsheet schema requires the column
                // definitions to come before sheetData, which is appended later.
                if (needToInsertColumns)
                    worksheetPart.Worksheet.InsertAt(columns, 0);


                // The sheet entry points to the worksheet part through its relationship id, and
                // SheetId 1 is the only sheet in the workbook.
                Sheets sheets = workbookPart.Workbook.AppendChild(new Sheets());

                Sheet sheet = new Sheet()
                {
                    Id = workbookPart.GetIdOfPart(worksheetPart),
                    SheetId = 1,
                    Name = _localizer["report.devices"].Value
                };

                sheets.Append(sheet);

                workbookPart.Workbook.Save();

                SheetData sheetData = worksheetPart.Worksheet.AppendChild(new SheetData());
                Row row = new Row();

                //TÍTULO COLUNAS

                row.Append(
                    _report.ConstructCell(_localizer["report.device"], CellValues.String, ReportExcelModel.Style.BoldTextWithBorder),
                    _report.ConstructCell("Animal", CellValues.String, ReportExcelModel.Style.BoldTextWithBorder),
                    _report.ConstructCell(_localizer["report.longitude"], CellValues.String, ReportExcelModel.Style.BoldTextWithBorder),
                    _report.ConstructCell(_localizer["report.latitude"], CellValues.String, ReportExcelModel.Style.BoldTextWithBorder),
                    _report.ConstructCell(_localizer["report.batteryPercentage"], CellValues.String, ReportExcelModel.Style.BoldTextWithBorder),
                    _report.ConstructCell(_localizer["report.lastDataReceived"], CellValues.String, ReportExcelModel.Style.BoldTextWithBorder),
                    _report.ConstructCell(_localizer["report.timeWithoutData"], CellValues.String, ReportExcelModel.Style.BoldTextWithBorder));

                sheetData.AppendChild(row);

                // Each item must have a non-null Device and Coordinate and a LastDataReceived
                // value, or building its row throws.
                foreach (var repor in listDeviceReportDTO)
                {
                    row = new Row();

                    // Longitude and latitude are printed in the current culture and any comma is
                    // swapped for a dot, so "-22,5" becomes "-22.5", which a Number cell can read.
                    // The date uses the localized "Format.DateTime" pattern.
                    row.Append(
                        _report.ConstructCell(repor.Device.Code, CellValues.String, ReportExcelModel.Style.TextWithBorder),
                        _report.ConstructCell(repor.AnimalName, CellValues.String, ReportExcelModel.Style.TextWithBorder),
                        _report.ConstructCell(repor.Coordinate.X.ToString().Replace(',','.'), CellValues.Number, ReportExcelModel.Style.TextWithBorder),
                        _report.ConstructCell(repor.Coordinate.Y.ToString().Replace(',', '.'), CellValues.Number, ReportExcelModel.Style.TextWithBorder),
                        _report.ConstructCell(repor.BatteryPercentage.ToString(), CellValues.Number, ReportExcelModel.Style.TextWithBorder),
                        _report.ConstructCell(DateTimeUtil.FormatToString(repor.LastDataReceived.Value, _localizer["Format.DateTime"]), CellValues.String, ReportExcelModel.Style.TextWithBorder),
                        _report.ConstructCell(repor.TimeWithoutData, CellValues.String, ReportExcelModel.Style.TextWithBorder));

                    sheetData.AppendChild(row);
                }

                // Serializes the worksheet, with its rows, into its part before the package is
                // closed.
                worksheetPart.Worksheet.Save();
                document.Dispose();
            }

            return stream;
        }
    }
}
