/*
 * Exports a list of geolocation readings as a one-sheet Excel workbook held in a memory stream.
 * CreateExcelDoc builds the OpenXML package in this order: the workbook part, the stylesheet
 * through the ReportExcelModel in _report, a worksheet with fixed column widths, the sheet entry
 * that names it, and then the sheet data. The sheet data has a header row and one row per reading.
 * Each row holds longitude, latitude, event time, battery and a combined accelerometer text, with
 * a dash for any missing reading.
 */
using LorveNo.Domain.Models;
using LorveNo.Infrastructure.Report;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using LorveNo.Infrastructure.Date;

namespace LorveNo.Domain.Report
{
    public class TrajectoryReportExcel
    {
        private readonly IStringLocalizer _localizer;
        private ReportExcelModel _report;

        public TrajectoryReportExcel(IStringLocalizer stringLocalizer)
        {
            _localizer = stringLocalizer;
            _report= new ReportExcelModel();
        }

        public MemoryStream CreateExcelDoc(ICollection<Geolocation> listGeolocation)
        {
            MemoryStream stream = new MemoryStream();

            // The package writes into stream. Leaving the using block closes the document, so its
            // parts are saved to the stream before it is returned.
            using (SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
            {
               WorkbookPart workbookPart = spreadsheetDocument.AddWorkbookPart();
               workbookPart.Workbook = new Workbook();

               // The stylesheet is attached to the package once, before any worksheet or row is
               // created.
               _report.AddStyleSheet(spreadsheetDocument);

               WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
               worksheetPart.Worksheet = new Worksheet();

               // A newly created worksheet has no Columns element, so one is built here and
               // inserted at position 0. The schema requires column definitions to come before the
               // sheet data that is appended later.
               Columns columns = worksheetPart.Worksheet.GetFirstChild<Columns>();

               bool needToInsertColumns = false;
               if (columns == null)
               {
                   columns = new Columns();
                   needToInsertColumns = true;
               }
           
               #region Column width
               // Min and Max are 1-based column numbers, so each entry sizes exactly one column.
               // Width is in character units, and CustomWidth makes Excel keep it. Columns 1 to 3
               // get 20, battery gets 12 and accelerometer gets 17.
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
                   Width = 20,
                   CustomWidth = true
               });

               columns.Append(new Column()
               {
                   Min = 3,
                   Max = 3,
                   Width = 20,
                   CustomWidth = true
               });

               columns.Append(new Column()
               {
                   Min = 4,
                   Max = 4,
                   Width = 12,
                   CustomWidth = true
               });

               columns.Append(new Column()
               {
                   Min = 5,
                   Max = 5,
                   Width = 17,
                   CustomWidth = true
               });

               if (needToInsertColumns)
               {
                   worksheetPart.Worksheet.InsertAt(columns, 0);
               }
               #endregion

               Sheets sheets = workbookPart.Workbook.AppendChild<Sheets>(new Sheets());
               // Id ties the sheet entry to the worksheet part through its relationship. The
               // localized title must be a valid sheet name, which Excel limits to 31 characters.
               Sheet sheet = new Sheet()
               {
                   Id = workbookPart.GetIdOfPart(worksheetPart),
                   SheetId = 1,
                   Name = _localizer["report.rawdata.title"].Value
               };
               sheets.Append(sheet);
               workbookPart.Workbook.Save();

               // SheetData is appended after the Columns element, which keeps the element order
               // the schema requires.
               SheetData sheetData = worksheetPart.Worksheet.AppendChild(new SheetData());

               Row row = new Row();
               row.Append(
                    _report.ConstructCell(_localizer["report.longitude"], CellValues.String, 1),
                    _report.ConstructCell(_localizer["report.latitude"], CellValues.String, 1),
                    _report.ConstructCell(_localizer["report.time"], CellValues.String, 1),
                    _report.ConstructCell(_localizer["report.batteryPercentage"], CellValues.String, 1),
                    _report.ConstructCell(_localizer["report.accelerometer"], CellValues.String, 1)
               );
               sheetData.AppendChild(row);

               StringBuilder sbAcelerometer;
               string batteryValue;
               foreach (Geolocation reportDTO in listGeolocation)
               {
                    row = new Row();

                    // This builds "x, y, z" with a dash for each missing axis. For example, in a
                    // culture that uses a decimal comma, AxisX 0,5, no AxisY and AxisZ 9,8 give
                    // "0.5, -, 9.8".
                    if (reportDTO.Accelerometer.AxisX != null)
                        sbAcelerometer = new StringBuilder(reportDTO.Accelerometer.AxisX.ToString().Replace(',', '.') + ", ");
                    else
                        sbAcelerometer = new StringBuilder("-, ");

                    if (reportDTO.Accelerometer.AxisY != null)
                        sbAcelerometer = sbAcelerometer.Append(reportDTO.Accelerometer.AxisY.ToString().Replace(',', '.') + ", ");
                    else
                        sbAcelerometer = sbAcelerometer.Append("-, ");

                    if (reportDTO.Accelerometer.AxisZ != null)
                        sbAcelerometer = sbAcelerometer.Append(reportDTO.Accelerometer.AxisZ.ToString().Replace(',', '.'));
                    else
                        sbAcelerometer = sbAcelerometer.Append("-");

                    // Battery falls back to a dash when it is missing. It is stored as a string
                    // cell, not as a number.
                    if (reportDTO.BatteryPercentage != null)
                        batteryValue = reportDTO.BatteryPercentage.ToString().Replace(',', '.');
                    else
                        batteryValue = "-";

                    // Coordinates are written as Number cells, whose stored text must use a dot as
                    // the decimal separator, hence the comma replacement. Time, battery and
                    // accelerometer are written as text.
                    row.Append(
                          _report.ConstructCell(reportDTO.Coordinate.X.ToString().Replace(',', '.'), CellValues.Number),
                          _report.ConstructCell(reportDTO.Coordinate.Y.ToString().Replace(',', '.'), CellValues.Number),
                          _report.ConstructCell(DateTimeUtil.FormatToString(reportDTO.DateTimeEvent, _localizer["Format.DateTime"]), CellValues.String),
                          _report.ConstructCell(batteryValue, CellValues.String),
                          _report.ConstructCell(sbAcelerometer.ToString(), CellValues.String)
                     );

                    sheetData.AppendChild(row);
               }

               // Saving the worksheet commits the appended rows to its part before the package is
               // closed.
               worksheetPart.Worksheet.Save();
               spreadsheetDocument.Dispose();
            }

            return stream;
        }
    }
}
