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
    /// Builds a two-column sheet of an animal's status changes, status then date.
    /// </summary>
    public class HistoryAnimalStatusReportExcel
    {
        private readonly IStringLocalizer _localizer;
        private ReportExcelModel _report;
        public HistoryAnimalStatusReportExcel(IStringLocalizer localizer)
        {
            _localizer = localizer;
            _report = new ReportExcelModel();
        }

        /// <summary>
        /// Each item's StatusDate must have a value, because .Value throws on null.
        /// </summary>
        public MemoryStream CreateExcelDoc(ICollection<LorveNo.Domain.DTO.Reports.AnimalStatusReportDTO> listAnimalStatus)
        {
            MemoryStream output = new MemoryStream();

            // Create a spreadsheet document in the memory stream.

            using (var document = SpreadsheetDocument.Create(output, SpreadsheetDocumentType.Workbook))
            {
                // Add a WorkbookPart to the document.
                WorkbookPart workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();

                // Header cells use style 1 and data cells use style 0 from this stylesheet.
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

                // The widths line up with the two header cells: status 12, date 18.
                columns.Append(new Column() { Min = 1, Max = 1, Width = 12, CustomWidth = true });
                columns.Append(new Column() { Min = 2, Max = 2, Width = 18, CustomWidth = true });
                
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
                    Name = _localizer["report.animalStatusHistory"].Value
                };

                sheets.Append(sheet);
                workbookPart.Workbook.Save();

                // Get the sheetData cell table.
                SheetData sheetData = worksheetPart.Worksheet.AppendChild(new SheetData());

                // Add header rows.
                Row headerRow = new Row();

                // "Status" is literal text, while the date header is translated.
                headerRow.Append(
                    _report.ConstructCell("Status", CellValues.String,1),
                    _report.ConstructCell(_localizer["date.status"], CellValues.String, 1)
                );

                sheetData.AppendChild(headerRow);

                // Update cells
                foreach (var item in listAnimalStatus)
                {
                    // constructcell({valor a ser preenchido}, {tipo de dado}, {estilo da célula}
                    Row row = new Row();
                    // Status is looked up as a localizer key, so an unknown key shows the raw
                    // text. Dates use the localized "Format.Date" pattern.
                    row.Append(
                        _report.ConstructCell(_localizer[item.Status], CellValues.String, 0),
                        _report.ConstructCell(DateTimeUtil.FormatToString(item.StatusDate.Value, _localizer["Format.Date"]), CellValues.String, 0)
                        
                        );
                    sheetData.AppendChild(row);
                }
                //Has to be at the end
                worksheetPart.Worksheet.Save();
                // Closing writes the package into the stream, and the stream is returned still
                // open for the caller.
                document.Dispose();
            }


            return output;
        }

    }
}
