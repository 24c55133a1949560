/*
 * Renders a list of device reports as an A4 PDF and returns it in a memory stream. CreateReport
 * builds the document in one pass: a centered title, a line naming the property, then a
 * seven-column table with one header row and one row per device. Page setup, writer creation,
 * paragraphs, the table and its cells all go through the ReportPdfModel held in _report. Every
 * label except the fixed Animal header comes from the injected localizer.
 */
using LorveNo.Domain.DTO.Reports;
using LorveNo.Domain.Models;
using LorveNo.Infrastructure.Date;
using LorveNo.Infrastructure.Report;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.IO;

namespace LorveNo.Domain.Report
{
    public class DeviceReportPdf 
    {
        private readonly IStringLocalizer _localizer;
        private ReportPdfModel _report;

        public DeviceReportPdf(IStringLocalizer stringLocalizer)
        {
            _localizer = stringLocalizer;
            _report = new ReportPdfModel();
        }

        public MemoryStream CreateReport(ICollection<DeviceReportDTO> listDeviceReportDTO, string propertyName)
        {
            MemoryStream stream = new MemoryStream();
            Document pdfDoc = new Document(PageSize.A4);
            // Margins are given as left, right, top and bottom in points, so the bottom margin is
            // twice the others.
            pdfDoc.SetMargins(40, 40, 40, 80);
            pdfDoc.AddCreationDate();

            // The writer must be attached to the document and the stream before Open is called, or
            // iTextSharp has nowhere to write the pages.
            _report.CreatePdfWriter(pdfDoc, stream, _localizer);
            pdfDoc.Open();

            Font fontTableHeader = FontFactory.GetFont("Arial", 8, Font.BOLD);
            Font font = FontFactory.GetFont("Arial", 7, Font.NORMAL);
            Font fontSubtitleBold = FontFactory.GetFont("Arial", 9, Font.BOLD);
            Font fontSubtitle = FontFactory.GetFont("Arial", 9, Font.NORMAL);
            Font fontTitle = FontFactory.GetFont("Arial", 16, Font.BOLD);

            // Title
            Paragraph pTitle = _report.ConstructParagraph(_localizer["report.title.lastDataReceived"], fontTitle, Element.ALIGN_CENTER);
            pTitle.SpacingAfter = 10;
            pdfDoc.Add(pTitle);

            // Propriedade
            pTitle = _report.ConstructParagraph(new Phrase(), Element.ALIGN_JUSTIFIED);
            pTitle.Add(new Phrase(_localizer["report.property"] + ": ", fontSubtitleBold));
            pTitle.Add(new Phrase(propertyName, fontSubtitle));
            pdfDoc.Add(pTitle);

            PdfPTable table = _report.ConstructTable(7);
            table.WidthPercentage = 100;
            // These are relative widths: the battery column gets 0.6 of the share that each of the
            // other six columns gets.
            table.SetTotalWidth(new float[] { 1f, 1f, 1f, 1f, 0.6f, 1f, 1f });

            // Headers
            table.AddCell(_report.ConstructHeaderCell(_localizer["report.device"], fontTableHeader));
            table.AddCell(_report.ConstructHeaderCell("Animal", fontTableHeader));
            table.AddCell(_report.ConstructHeaderCell(_localizer["report.longitude"], fontTableHeader));
            table.AddCell(_report.ConstructHeaderCell(_localizer["report.latitude"], fontTableHeader));
            table.AddCell(_report.ConstructHeaderCell(_localizer["report.battery"], fontTableHeader));
            table.AddCell(_report.ConstructHeaderCell(_localizer["report.lastDataReceived"], fontTableHeader));
            table.AddCell(_report.ConstructHeaderCell(_localizer["report.timeWithoutData"], fontTableHeader));

            foreach (var deviceReport in listDeviceReportDTO)
            {
                table.AddCell(_report.ConstructCell(deviceReport.Device.Code, font));
                table.AddCell(_report.ConstructCell(deviceReport.AnimalName, font));
                // ToString follows the current culture, so a decimal comma is swapped for a dot.
                // For example, -23,55 becomes -23.55.
                table.AddCell(_report.ConstructCell(deviceReport.Coordinate.X.ToString().Replace(',', '.'), font));
                table.AddCell(_report.ConstructCell(deviceReport.Coordinate.Y.ToString().Replace(',', '.'), font));
                table.AddCell(_report.ConstructCell(deviceReport.BatteryPercentage.ToString() + "%", font));
                // The cast requires LastDataReceived to hold a value. The display pattern comes
                // from the localized Format.DateTime entry.
                table.AddCell(_report.ConstructCell(DateTimeUtil.FormatToString((DateTime)deviceReport.LastDataReceived, _localizer["Format.DateTime"]), font));
                table.AddCell(_report.ConstructCell(deviceReport.TimeWithoutData, font));
            }
            pdfDoc.Add(table);

            // Close finishes the PDF and writes its remaining content to the stream before the
            // stream is returned.
            pdfDoc.Close();
       
            return stream;
        }

    }
}
