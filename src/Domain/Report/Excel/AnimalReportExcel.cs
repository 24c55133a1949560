/*
 * Builds an in-memory Excel workbook that lists animals, one row per animal beneath a styled
 * header row. The constructor pairs a string localizer with a ReportExcelModel helper, which
 * supplies the stylesheet and builds cells. CreateExcelDoc uses the Open XML SDK to create the
 * workbook, the worksheet, the column widths and the sheet entry, then fills SheetData and returns
 * the stream. The localizer supplies the sheet name, most headers, the gender, classification and
 * status text, and the date format.
 */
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
    public class AnimalReportExcel
    {
        private readonly IStringLocalizer _localizer;
        /// <summary>
        /// A helper created once in the constructor and used for the stylesheet and for every cell.
        /// </summary>
        private ReportExcelModel _report;

        public AnimalReportExcel(IStringLocalizer localizer)
        {
            _localizer = localizer;
            _report = new ReportExcelModel();
        }

        /// <summary>
        /// Writes the workbook into a new MemoryStream that the caller receives. Each data row must
        /// produce nine cells in header order: animal, device, gender, classification, breed,
        /// status, lot, birth date and weaning date.
        /// </summary>
        public MemoryStream CreateExcelDoc(ICollection<Animal> listAnimals)
        {
            MemoryStream output = new MemoryStream();

            // Create a spreadsheet document in the memory stream.

            using (var document = SpreadsheetDocument.Create(output, SpreadsheetDocumentType.Workbook))
            {
                // Add a WorkbookPart to the document.
                WorkbookPart workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();

                // The third ConstructCell argument below is a style index into this stylesheet:
                // header cells pass 1 and data cells pass 0.
                _report.AddStyleSheet(document);

                // Add a WorksheetPart to the WorkbookPart.
                WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                worksheetPart.Worksheet = new Worksheet();

                // Append Columns
                Columns columns = worksheetPart.Worksheet.GetFirstChild<Columns>();
                bool needToInsertColumns = false;

                // The worksheet was just created, so it has no Columns element yet; this branch
                // builds one and flags it for insertion.
                if (columns == null)
                {
                    columns = new Columns();
                    needToInsertColumns = true;
                }

                // Sets fixed widths, in characters, for columns 1 to 9 in header order;
                // CustomWidth makes the width value apply.
                columns.Append(new Column() { Min = 1, Max = 1, Width = 25, CustomWidth = true });
                columns.Append(new Column() { Min = 2, Max = 2, Width = 15, CustomWidth = true });
                columns.Append(new Column() { Min = 3, Max = 3, Width = 7, CustomWidth = true });
                columns.Append(new Column() { Min = 4, Max = 4, Width = 12, CustomWidth = true });
                columns.Append(new Column() { Min = 5, Max = 5, Width = 17, CustomWidth = true });
                columns.Append(new Column() { Min = 6, Max = 6, Width = 12, CustomWidth = true });
                columns.Append(new Column() { Min = 7, Max = 7, Width = 17, CustomWidth = true });
                columns.Append(new Column() { Min = 8, Max = 8, Width = 18, CustomWidth = true });
                columns.Append(new Column() { Min = 9, Max = 9, Width = 17, CustomWidth = true });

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
                    Name = _localizer["report.animals"].Value
                };

                sheets.Append(sheet);
                // Saves the workbook once the sheet entry is linked; the worksheet is saved
                // separately at the end, after all rows are added.
                workbookPart.Workbook.Save();

                // Get the sheetData cell table.
                SheetData sheetData = worksheetPart.Worksheet.AppendChild(new SheetData());

                // Add header rows.
                Row headerRow = new Row();

                // Header row: "Animal" and "Status" are fixed text, and the other seven labels are
                // localized.
                headerRow.Append(
                    _report.ConstructCell("Animal", CellValues.String,1),
                    _report.ConstructCell(_localizer["report.device"], CellValues.String, 1),
                    _report.ConstructCell(_localizer["report.gender"], CellValues.String, 1),
                    _report.ConstructCell(_localizer["report.classification"], CellValues.String, 1),
                    _report.ConstructCell(_localizer["report.breed"], CellValues.String, 1),
                    _report.ConstructCell("Status", CellValues.String, 1),
                    _report.ConstructCell(_localizer["report.lot"], CellValues.String, 1),
                    _report.ConstructCell(_localizer["date.birth"], CellValues.String, 1),
                    _report.ConstructCell(_localizer["date.weaning"], CellValues.String, 1)

                );

                sheetData.AppendChild(headerRow);

                // Update cells
                foreach (Animal item in listAnimals)
                {
                    // constructcell({valor a ser preenchido}, {tipo de dado}, {estilo da célula}
                    Row row = new Row();
                    // The first two cells hold the raw NickName, not AnimalName(), and the device
                    // code. Device must be loaded because its Code is read directly.
                    row.Append(
                        _report.ConstructCell(item.NickName, CellValues.String, 0),
                        _report.ConstructCell(item.Device.Code, CellValues.String, 0)
                        );
                    // Any gender other than Male is written with the localized female label.
                    if (item.Gender == Domain.Enums.GenderEnum.Male)
                        row.Append(
                        _report.ConstructCell(_localizer["gender.male"], CellValues.String, 0));
                    else
                        row.Append(
                        _report.ConstructCell(_localizer["gender.female"], CellValues.String, 0));

                    // Classification and status labels serve as localizer keys. Breed is the
                    // SubSpecies name and the lot cell is the Lot name, so these references must
                    // be loaded as well.
                    row.Append(
                        _report.ConstructCell(_localizer[item.Classification.Label], CellValues.String, 0),
                        _report.ConstructCell(item.SubSpecies.Name, CellValues.String, 0),
                        _report.ConstructCell(_localizer[item.AnimalStatus.Label], CellValues.String, 0),
                        _report.ConstructCell(item.Lot.Name, CellValues.String, 0)
                        );

                    // A null date still gets an empty cell, so later cells stay under their own
                    // headers.
                    if (item.DateBirth != null)
                        row.Append(
                        _report.ConstructCell(DateTimeUtil.FormatToString(item.DateBirth.Value, _localizer["Format.Date"]), CellValues.String, 0));
                    else
                        row.Append(
                        _report.ConstructCell("", CellValues.String, 0));

                    // Weaning date follows the same rule, formatted with the localized
                    // "Format.Date" pattern.
                    if (item.DateWeaning != null)
                        row.Append(
                        _report.ConstructCell(DateTimeUtil.FormatToString(item.DateWeaning.Value, _localizer["Format.Date"]), CellValues.String, 0));
                    else
                        row.Append(
                        _report.ConstructCell("", CellValues.String, 0));

                    sheetData.AppendChild(row);
                }

                //Has to be at the end
                worksheetPart.Worksheet.Save();
                document.Dispose();
            }




            // The stream now holds the complete package written by the document above.
            return output;
        }



    }
}
