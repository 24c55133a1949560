/*
 * Produces PDF listings of tracking points for trajectories, showing each point's coordinates,
 * time, battery and accelerometer in a five-column table. CreateBackupFile walks a collection of
 * trajectories and fetches each one's points from the geolocation repository. It writes a summary
 * table and then a point table for every trajectory, all in one document. CreateReport covers a
 * single trajectory: the caller supplies the points, and only the trajectory itself is loaded by
 * id for the summary. Both methods set up the writer before Open, add the title and tables, then
 * Close, and both reuse the one ReportPdfModel made in the constructor.
 */
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using LorveNo.Infrastructure.Date;
using LorveNo.Infrastructure.Report;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.IO;

namespace LorveNo.Domain.Report.Pdf
{
    public class TrajectoryReportPdf
    {
        private readonly IStringLocalizer _localizer;
        private readonly IGeolocationRepository _geolocationRepository;
        private readonly ITrajectoryRepository _trajectoryRepository;
        private ReportPdfModel _report;

        public TrajectoryReportPdf(IStringLocalizer stringLocalizer, IGeolocationRepository geolocationRepository
            , ITrajectoryRepository trajectoryRepository)
        {
            _localizer = stringLocalizer;
            _report = new ReportPdfModel();
            _geolocationRepository = geolocationRepository;
            _trajectoryRepository = trajectoryRepository;
        }

        public MemoryStream CreateBackupFile(ICollection<Trajectory> listTrajectories)
        {
            //Configuração do report
            MemoryStream ms = new MemoryStream();
            Document document = new Document(iTextSharp.text.PageSize.A4);
            document.SetMargins(40, 40, 40, 80);
            document.AddCreationDate();

            _report.CreatePdfWriter(document, ms, _localizer);

            document.Open();

            Font headerFontBig = FontFactory.GetFont("Arial", 8, Font.BOLD);
            Font valueFontBig = FontFactory.GetFont("Arial", 8, Font.NORMAL);

            Font titleFont = FontFactory.GetFont("Arial", 16, Font.BOLD);

            //Cria o titulo do relatório
            Paragraph title = _report.ConstructParagraph(_localizer["report.rawdata.title"], titleFont, PdfPCell.ALIGN_CENTER);
            title.SpacingAfter = 10;
            document.Add(title);

            // Declared outside the loop but rebuilt for every trajectory, so each trajectory gets
            // its own header row and table.
            PdfPTable table = null;

            // An empty collection yields a document holding only the title.
            foreach (Trajectory trajectory in listTrajectories)
            {
                // Each trajectory's summary table goes in just before its point table, which keeps
                // the two together in document order.
                document.Add(TableHeaderAnimalReport(trajectory));

                table = _report.ConstructTable(5);
                table.WidthPercentage = 100;
                // Relative widths 2, 2, 1, 1, 2 give longitude, latitude and accelerometer twice
                // the space of time and battery.
                table.SetTotalWidth(new float[] { 2, 2, 1, 1, 2 });

                table.AddCell(_report.ConstructHeaderCell(_localizer["report.longitude"], headerFontBig));
                table.AddCell(_report.ConstructHeaderCell(_localizer["report.latitude"], headerFontBig));
                table.AddCell(_report.ConstructHeaderCell(_localizer["report.time"], headerFontBig));
                table.AddCell(_report.ConstructHeaderCell(_localizer["report.battery"], headerFontBig));
                table.AddCell(_report.ConstructHeaderCell(_localizer["report.accelerometer"], headerFontBig));

                // Points are fetched per trajectory, with one repository call for each trajectory
                // in the collection.
                ICollection<Geolocation> listGeolocation = _geolocationRepository.GetGeoLocations(trajectory.Id, true);
                // Reset on every row by the plain assignment for the X axis, so text from a
                // previous point never carries over.
                string acelerometro = "";

                foreach (Geolocation geolocation in listGeolocation)
                {
                    // ToString follows the current culture, so a decimal comma is swapped for a
                    // dot; for example -23,55 becomes -23.55, while text that already uses a dot
                    // is unchanged.
                    table.AddCell(_report.ConstructCell(geolocation.Coordinate.X.ToString().Replace(',', '.'), valueFontBig));
                    table.AddCell(_report.ConstructCell(geolocation.Coordinate.Y.ToString().Replace(',', '.'), valueFontBig));

                    table.AddCell(_report.ConstructCell(DateTimeUtil.FormatToString(geolocation.DateTimeEvent, _localizer["Format.Time"]), valueFontBig));
                    // The percent sign is appended directly to the number, so 87 prints as 87%.
                    table.AddCell(_report.ConstructCell(geolocation.BatteryPercentage.ToString() + "%", valueFontBig));

                    //Calcula e coloca o valor do acelerômetro no formato (x, y e z)
                    if (geolocation.Accelerometer.AxisX.HasValue)
                    {
                        // Axes are joined as x, y, z with a comma and space, and a missing axis
                        // becomes a dash; for example X 1,5, no Y and Z 9,8 give "1.5, -, 9.8".
                        acelerometro = geolocation.Accelerometer.AxisX.ToString().Replace(',', '.') + ", ";
                    }
                    else
                    {
                        acelerometro = "-, ";
                    }

                    if (geolocation.Accelerometer.AxisY.HasValue)
                    {
                        acelerometro = acelerometro + geolocation.Accelerometer.AxisY.ToString().Replace(',', '.') + ", ";
                    }
                    else
                    {
                        acelerometro += "-, ";
                    }

                    if (geolocation.Accelerometer.AxisZ.HasValue)
                    {
                        acelerometro += geolocation.Accelerometer.AxisZ.ToString().Replace(',', '.');
                    }
                    else
                    {
                        acelerometro += "-";
                    }

                    table.AddCell(_report.ConstructCell(acelerometro, valueFontBig));
                }

                // Added once all rows for this trajectory are in, so each point table enters the
                // document whole.
                document.Add(table);
            }

            document.Close();

            return ms;
        }

        /// <summary>
        /// The caller supplies the points; trajectoryId is used only to load the trajectory for the
        /// summary table.
        /// </summary>
        public MemoryStream CreateReport(ICollection<Geolocation> listGeolocation, long trajectoryId)
        {
            //Configuração do report
            MemoryStream ms = new MemoryStream();
            Document document = new Document(iTextSharp.text.PageSize.A4);
            document.SetMargins(40, 40, 40, 80);
            document.AddCreationDate();

            _report.CreatePdfWriter(document, ms, _localizer);
            // The summary table below dereferences this trajectory's Device, Animal and
            // DateTrajectory, so the id must resolve to a trajectory that has all three.
            Trajectory trajectory = _trajectoryRepository.GetById(trajectoryId);
            document.Open();

            Font headerFontBig = FontFactory.GetFont("Arial", 8, Font.BOLD);
            Font valueFontBig = FontFactory.GetFont("Arial", 8, Font.NORMAL);

            Font titleFont = FontFactory.GetFont("Arial", 16, Font.BOLD);

            //Cria o titulo do relatório
            Paragraph title = _report.ConstructParagraph(_localizer["report.rawdata.title"], titleFont, PdfPCell.ALIGN_CENTER);
            title.SpacingAfter = 10;
            document.Add(title);

            document.Add(TableHeaderAnimalReport(trajectory));

            PdfPTable table = _report.ConstructTable(5);
            table.WidthPercentage = 100;
            table.SetTotalWidth(new float[] { 2, 2, 1, 1, 2 });

            table.AddCell(_report.ConstructHeaderCell(_localizer["report.longitude"], headerFontBig));
            table.AddCell(_report.ConstructHeaderCell(_localizer["report.latitude"], headerFontBig));
            table.AddCell(_report.ConstructHeaderCell(_localizer["report.time"], headerFontBig));
            table.AddCell(_report.ConstructHeaderCell(_localizer["report.battery"], headerFontBig));
            table.AddCell(_report.ConstructHeaderCell(_localizer["report.accelerometer"], headerFontBig));

            string acelerometro = "";

            foreach (Geolocation geolocation in listGeolocation)
            {
                table.AddCell(_report.ConstructCell(geolocation.Coordinate.X.ToString().Replace(',', '.'), valueFontBig));
                table.AddCell(_report.ConstructCell(geolocation.Coordinate.Y.ToString().Replace(',', '.'), valueFontBig));

                table.AddCell(_report.ConstructCell(DateTimeUtil.FormatToString(geolocation.DateTimeEvent, _localizer["Format.Time"]), valueFontBig));

                //Caso a bateria não tenha sido informada, coloco o caracter "-".
                if (geolocation.BatteryPercentage.HasValue)
                {
                    table.AddCell(_report.ConstructCell(geolocation.BatteryPercentage.ToString() + "%", valueFontBig));
                }
                else
                {
                    table.AddCell(_report.ConstructCell("-", valueFontBig));
                }

                //Calcula e coloca o valor do acelerômetro no formato (x, y e z)
                if (geolocation.Accelerometer.AxisX.HasValue)
                {
                    // The plain assignment restarts the text for this point before Y and Z are
                    // appended; with Z missing the result looks like "0.2, -0.1, -".
                    acelerometro = geolocation.Accelerometer.AxisX.ToString().Replace(',', '.') + ", ";
                }
                else
                {
                    acelerometro = "-, ";
                }

                if (geolocation.Accelerometer.AxisY.HasValue)
                {
                    acelerometro = acelerometro + geolocation.Accelerometer.AxisY.ToString().Replace(',', '.') + ", ";
                }
                else
                {
                    acelerometro += "-, ";
                }

                if (geolocation.Accelerometer.AxisZ.HasValue)
                {
                    acelerometro += geolocation.Accelerometer.AxisZ.ToString().Replace(',', '.');
                }
                else
                {
                    acelerometro += "-";
                }

                table.AddCell(_report.ConstructCell(acelerometro, valueFontBig));
            }

            document.Add(table);
            document.Close();

            return ms;
        }

        /// <summary>
        /// Two-column summary of a trajectory: device code and animal name on the first row, the
        /// trajectory date and an empty cell on the second.
        /// </summary>
        private PdfPTable TableHeaderAnimalReport(Trajectory trajectory)
        {
            Font headerFont = FontFactory.GetFont("Arial", 9, Font.BOLD);
            Font valueFont = FontFactory.GetFont("Arial", 9, Font.NORMAL);

            PdfPTable table = _report.ConstructTable(2, 2, 2);
            table.WidthPercentage = 100;
            table.SetTotalWidth(new float[] { 1, 1 });
            Paragraph pgParagraph;

            pgParagraph = _report.ConstructParagraph(new Phrase(), PdfPCell.ALIGN_JUSTIFIED);
            pgParagraph.Add(new Phrase(_localizer["report.deviceCode"] + ": ", headerFont));
            pgParagraph.Add(new Phrase(trajectory.Device.Code, valueFont));
            table.AddCell(pgParagraph);

            pgParagraph = _report.ConstructParagraph(new Phrase(), PdfPCell.ALIGN_JUSTIFIED);
            pgParagraph.Add(new Phrase("Animal: ", headerFont));
            pgParagraph.Add(new Phrase(trajectory.Animal.NickName, valueFont));
            table.AddCell(pgParagraph);

            pgParagraph = _report.ConstructParagraph(new Phrase(), PdfPCell.ALIGN_JUSTIFIED);
            pgParagraph.Add(new Phrase(_localizer["Date"] + ": ", headerFont));
            // DateTrajectory must have a value here, because reading Value on an empty nullable
            // throws InvalidOperationException.
            pgParagraph.Add(new Phrase(DateTimeUtil.FormatToString(trajectory.DateTrajectory.Value, _localizer["Format.Date"]), valueFont));
            table.AddCell(pgParagraph);

            // The empty paragraph fills the fourth cell, so the second row of the two-column table
            // is complete.
            pgParagraph = _report.ConstructParagraph(new Phrase(), PdfPCell.ALIGN_JUSTIFIED);
            table.AddCell(pgParagraph);

            return table;
        }
    }
}
