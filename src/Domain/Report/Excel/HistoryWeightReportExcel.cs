using LorveNo.Domain.Models;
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

namespace LorveNo.Domain.Report.Excel
{
    /// <summary>
    /// Builds a two-column sheet of an animal's weighings, weight then date.
    /// </summary>
    public class HistoryWeightReportExcel
    {
        private readonly IStringLocalizer _localizer;
        private ReportExcelModel _report;
        public HistoryWeightReportExcel(IStringLocalizer localizer)
        {
            _localizer = localizer;
            _report = new ReportExcelModel();
        }

        /// <summary>
        /// Each item's WeighingDate must have a value, because .Value throws on null. An empty list
        /// leaves only the header.
        /// </summary>
        public MemoryStream CreateExcelDoc(ICollection<LorveNo.Domain.DTO.Reports.WeighingReportDTO> listWeighing)
        {
            MemoryStream output = new MemoryStream();

            // Create a spreadsheet document in the memory stream.

            using (var document = SpreadsheetDocument.Create(output, SpreadsheetDocumentType.Workbook))
            {
                // Add a WorkbookPart to the document.
                WorkbookPart workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();

                _report.AddStyleSheet(document);

                // Add a WorksheetPart to the WorkbookPart.
                WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                worksheetPart.Worksheet = new Worksheet();

                // Append Columns
                Columns columns = worksheetPart.Worksheet.GetFirstChild<Columns>();
                bool needToInsertColumns = false;

                if (columns == null)
                {
                    columns = new Columns();
                    needToInsertColumns = true;
                }

                // Both columns are 20 wide, matching the two header cells.
                columns.Append(new Column() { Min = 1, Max = 1, Width = 20, CustomWidth = true });
                columns.Append(new Column() { Min = 2, Max = 2, Width = 20, CustomWidth = true });

                // If the worksheet had no columns element, insert it as the first child.
                if (needToInsertColumns)
                    worksheetPart.Worksheet.InsertAt(columns, 0);

                // Add Sheets to the Workbook.
                Sheets sheets = workbookPart.Workbook.AppendChild<Sheets>(new Sheets());

                // Append a new worksheet and associate it with the workbook.
                Sheet sheet = new Sheet()
                {
                    Id = workbookPart.GetIdOfPart(worksheetPart),
                    SheetId = 1,
                    Name = _localizer["report.weighingHistory"].Value
                };

                sheets.Append(sheet);
                workbookPart.Workbook.Save();

                // Get the sheetData cell table.
                SheetData sheetData = worksheetPart.Worksheet.AppendChild(new SheetData());

                // Add header rows.
                Row headerRow = new Row();

                headerRow.Append(
                    _report.ConstructCell(_localizer["report.weight"], CellValues.String,1),
                    _report.ConstructCell(_localizer["date.weighing"], CellValues.String, 1)
                );

                sheetData.AppendChild(headerRow);

                // Update cells
                foreach (var item in listWeighing)
                {
                    // constructcell({valor a ser preenchido}, {tipo de dado}, {estilo da célula}
                    Row row = new Row();
                    // The weight is stored as text, not as a number, so the spreadsheet will not
                    // sum it. ToString uses the server's current culture.
                    row.Append(
                        _report.ConstructCell(item.Weight.ToString(), CellValues.String, 0),
                        _report.ConstructCell(DateTimeUtil.FormatToString(item.WeighingDate.Value, _localizer["Format.Date"]), CellValues.String, 0)

                        );
                    sheetData.AppendChild(row);
                }
                //Has to be at the end
                worksheetPart.Worksheet.Save();
                // Closing flushes the package into the stream before it is returned.
                document.Dispose();
            }


            return output;
        }

    }
}
