/*
 * Renders one animal's status history as an A4 PDF held in memory. CreateReport attaches an iText
 * writer to a new MemoryStream and opens the document. It then adds a localized title, a summary
 * table from TableHeaderAnimalReport (which reads the property name through the property
 * repository) and a two-column table of status and status date for each list item. It closes the
 * document before returning the stream. Rows are printed in the order the list supplies; nothing
 * here sorts or filters them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LorveNo.Domain.DTO.Reports;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Repository;
using LorveNo.Infrastructure.Date;

using LorveNo.Infrastructure.Report;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.Extensions.Localization;

namespace LorveNo.Domain.Report
{
    public class HistoryAnimalStatusReportPdf
    {
        private readonly IStringLocalizer _localizer;
        private readonly IHistoryAnimalStatusRepository _historyAnimalStatusRepository;
        private readonly IPropertyRepository _propertyRepository;
        /// <summary>
        /// Helper that builds the cells, tables and paragraphs; created once in the constructor and
        /// used by both methods.
        /// </summary>
        private ReportPdfModel _report;

        public HistoryAnimalStatusReportPdf(IStringLocalizer localizer,
                                            IHistoryAnimalStatusRepository historyAnimalStatusRepository,
                                            IPropertyRepository propertyRepository)
        {
            _localizer = localizer;
            _report = new ReportPdfModel();
            _historyAnimalStatusRepository = historyAnimalStatusRepository;
            _propertyRepository = propertyRepository;
        }

        public MemoryStream CreateReport(ICollection<AnimalStatusReportDTO> list,
                                        AnimalStatusFilterReport filter,
                                        long propertyId)
        {
            MemoryStream output = new MemoryStream();
            Document document = new Document(PageSize.A4);
            // Margins are left, right, top and bottom in points, so the foot of each page keeps
            // twice the space of the top.
            document.SetMargins(40, 40, 40, 80);
            document.AddCreationDate();
            // The writer must be attached before Open so that everything added afterwards is
            // written into output.
            _report.CreatePdfWriter(document, output, _localizer);
            document.Open();

            Font headerCellFont = FontFactory.GetFont("Arial", 8, Font.BOLD);
            Font fontDetail = FontFactory.GetFont("Arial", 8, Font.NORMAL);
            Font fontTitle = FontFactory.GetFont("Arial", 16, Font.BOLD);

            Paragraph title = _report.ConstructParagraph(_localizer["report.title.animalStatusHistory"], fontTitle,
                            Element.ALIGN_CENTER);
            title.SpacingAfter = 10f;
            document.Add(title);

            PdfPTable tableFiltrerAnimal = _report.ConstructTable(2, 2f, 2f);
            tableFiltrerAnimal.WidthPercentage = 100;
            tableFiltrerAnimal.SetTotalWidth(new float[] { 1f, 1f });

            // Elements are laid out in the order they are added, so the filter summary lands
            // between the title and the details.
            document.Add(TableHeaderAnimalReport(filter, propertyId));

            PdfPTable tableDetails = _report.ConstructTable(2);
            tableDetails.WidthPercentage = 100;
            // Relative widths 1:1 split the full page width set by WidthPercentage into two equal
            // halves.
            tableDetails.SetTotalWidth(new float[] { 1f, 1f });

            tableDetails.AddCell(_report.ConstructHeaderCell("Status", headerCellFont));
            tableDetails.AddCell(_report.ConstructHeaderCell(_localizer["date.status"], headerCellFont));

            // An empty list still produces the table with only its header row.
            foreach (var item in list)
            {
                // Status is used as a localization key, so the stored code is shown as translated
                // text.
                tableDetails.AddCell(_report.ConstructCell(_localizer[item.Status], fontDetail));
                // Each item must carry a StatusDate, because .Value on a null nullable throws
                // InvalidOperationException; the date-time pattern itself comes from the
                // localizer.
                tableDetails.AddCell(_report.ConstructCell(DateTimeUtil.FormatToString(item.StatusDate.Value, _localizer["Format.DateTime"]), fontDetail));
            }

            document.Add(tableDetails);

            // Close completes the PDF in output, so it must follow the last Add.
            document.Close();

            return output;
        }

        private PdfPTable TableHeaderAnimalReport(AnimalStatusFilterReport filter, long propertyId)
        {
            Font fontBold = FontFactory.GetFont("Arial", 9, Font.BOLD);
            Font fontNormal = FontFactory.GetFont("Arial", 9, Font.NORMAL);

            PdfPTable table = _report.ConstructTable(2, 2f, 2f);
            table.WidthPercentage = 100;
            table.SetTotalWidth(new float[] { 1f, 1f });

            // Each summary cell is one paragraph with a bold label phrase followed by a
            // normal-weight value phrase.
            Paragraph paragraphTable = _report.ConstructParagraph(new Phrase(), Element.ALIGN_JUSTIFIED);
            paragraphTable.Add(new Phrase(_localizer["report.property"] + ": ", fontBold));
            paragraphTable.Add(new Phrase(_propertyRepository.GetNameById(propertyId), fontNormal));
            table.AddCell(paragraphTable);
            paragraphTable = _report.ConstructParagraph(new Phrase(), Element.ALIGN_JUSTIFIED);
            paragraphTable.Add(new Phrase("Animal: ", fontBold));
            paragraphTable.Add(new Phrase(filter.Animal.NickName, fontNormal));
            table.AddCell(paragraphTable);
            paragraphTable = _report.ConstructParagraph(new Phrase(), Element.ALIGN_JUSTIFIED);
            paragraphTable.Add(new Phrase(_localizer["period"] + ": ", fontBold));
            // PeriodOption 2 prints a start–end range and needs both StartDate and EndDate set;
            // any other value prints the localized "all" text.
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
            
            // The blank fourth cell completes the second row (property, animal / period, blank),
            // because iText does not draw an unfinished last row of a PdfPTable.
            paragraphTable = _report.ConstructParagraph(new Phrase(), Element.ALIGN_JUSTIFIED);            

            table.AddCell(paragraphTable);
                        
            return table;
        }
    }
}
