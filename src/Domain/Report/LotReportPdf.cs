/*
 * Produces an A4 PDF, written into a MemoryStream, of the animals that passed through one lot.
 * CreateReport adds the title and then a summary table from TableHeaderAnimalReport. That method
 * loads the lot by filter.Lot.Id through the lot repository and takes the property name from the
 * loaded lot. CreateReport then adds a four-column table of animal, entry date, departure date and
 * whether the animal is still in the lot, and closes the document before returning. Of filter.Lot,
 * only its Id is read; names come from the repository result.
 */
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
    public class LotReportPdf
    {
        private readonly IStringLocalizer _localizer;
        private readonly ILotRepository _lotRepository;
        /// <summary>
        /// Builder for tables, cells and paragraphs, created once and shared by both methods.
        /// </summary>
        private ReportPdfModel _report;

        public LotReportPdf(IStringLocalizer localizer,
                            ILotRepository lotRepository)
        {
            _localizer = localizer;
            _report = new ReportPdfModel();
            _lotRepository = lotRepository;
        }

        public MemoryStream CreateReport(ICollection<LotReportDTO> listLotReportDTO,
                                        LotFilterReport filter)
        {
            MemoryStream output = new MemoryStream();
            Document document = new Document(PageSize.A4);
            document.SetMargins(40, 40, 40, 80);
            document.AddCreationDate();
            // The PDF writer must exist before document.Open so added elements are streamed into
            // output.
            _report.CreatePdfWriter(document, output, _localizer);
            document.Open();

            Font headerCellFont = FontFactory.GetFont("Arial", 8, Font.BOLD);
            Font fontDetail = FontFactory.GetFont("Arial", 8, Font.NORMAL);
            Font fontTitle = FontFactory.GetFont("Arial", 16, Font.BOLD);

            Paragraph title = _report.ConstructParagraph(_localizer["report.title.animalsInLot"], fontTitle,
                            Element.ALIGN_CENTER);
            title.SpacingAfter = 10f;
            document.Add(title);

            PdfPTable tableFiltrerAnimal = _report.ConstructTable(2, 2f, 2f);
            tableFiltrerAnimal.WidthPercentage = 100;
            tableFiltrerAnimal.SetTotalWidth(new float[] { 1f, 1f });

            document.Add(TableHeaderAnimalReport(filter));

            PdfPTable tableDetails = _report.ConstructTable(4);
            tableDetails.WidthPercentage = 100;
            // Relative widths 2:1:1:1 sum to 5. The animal column gets 2/5, that is 40% of the
            // page width, and each of the other three gets 20%.
            tableDetails.SetTotalWidth(new float[] { 2f, 1f, 1f, 1f });

            tableDetails.AddCell(_report.ConstructHeaderCell("Animal", headerCellFont));
            tableDetails.AddCell(_report.ConstructHeaderCell(_localizer["report.entryDate"], headerCellFont));
            tableDetails.AddCell(_report.ConstructHeaderCell(_localizer["report.departureDate"], headerCellFont));
            tableDetails.AddCell(_report.ConstructHeaderCell(_localizer["report.currentlyLot"], headerCellFont));

            // An empty collection leaves the table with only its four header cells.
            foreach (var item in listLotReportDTO)
            {
                tableDetails.AddCell(_report.ConstructCell(item.AnimalName, fontDetail));
                // EntryDate is required for each row, since .Value on a null date throws; it is
                // shown with date and time.
                tableDetails.AddCell(_report.ConstructCell(DateTimeUtil.FormatToString(item.EntryDate.Value, _localizer["Format.DateTime"]), fontDetail));
                // An animal that has not left the lot has no DepartureDate, and a dash fills its
                // cell so the row keeps four cells.
                if (item.DepartureDate.HasValue)
                    tableDetails.AddCell(_report.ConstructCell(DateTimeUtil.FormatToString(item.DepartureDate.Value, _localizer["Format.DateTime"]), fontDetail));
                else
                    tableDetails.AddCell(_report.ConstructCell("-", fontDetail));
                // IsInLot is shown as localized Yes or No text.
                if (item.IsInLot)
                    tableDetails.AddCell(_report.ConstructCell(_localizer["Yes"], fontDetail));
                else
                    tableDetails.AddCell(_report.ConstructCell(_localizer["No"], fontDetail));

            }

            document.Add(tableDetails);

            // Close completes the document; the stream holds a finished PDF only after this call.
            document.Close();

            return output;
        }

        private PdfPTable TableHeaderAnimalReport(LotFilterReport filter)
        {
            Font fontBold = FontFactory.GetFont("Arial", 9, Font.BOLD);
            Font fontNormal = FontFactory.GetFont("Arial", 9, Font.NORMAL);

            PdfPTable table = _report.ConstructTable(2, 2f, 2f);
            table.WidthPercentage = 100;
            table.SetTotalWidth(new float[] { 1f, 1f });

            // The lot is loaded with its Property, whose Name is read directly below, so both must
            // be present in the result.
            Models.Lot lot = _lotRepository.GetToReportById(filter.Lot.Id);

            Paragraph paragraphTable = _report.ConstructParagraph(new Phrase(), Element.ALIGN_JUSTIFIED);
            paragraphTable.Add(new Phrase(_localizer["report.property"] + ": ", fontBold));
            paragraphTable.Add(new Phrase(lot.Property.Name, fontNormal));
            table.AddCell(paragraphTable);
            paragraphTable = _report.ConstructParagraph(new Phrase(), Element.ALIGN_JUSTIFIED);
            paragraphTable.Add(new Phrase(_localizer["report.lot"] + ": ", fontBold));
            paragraphTable.Add(new Phrase(lot.Name, fontNormal));
            table.AddCell(paragraphTable);
            paragraphTable = _report.ConstructParagraph(new Phrase(), Element.ALIGN_JUSTIFIED);
            paragraphTable.Add(new Phrase(_localizer["period"] + ": ", fontBold));
            // Option 2 prints the StartDate–EndDate range and needs both dates set; other values
            // print the localized "currently" text instead of an "all" text.
            if (filter.PeriodOption == 2)
            {
                paragraphTable.Add(new Phrase(string.Format(_localizer["period.between"],
                                                            DateTimeUtil.FormatToString(filter.StartDate.Value, _localizer["Format.Date"]),
                                                            DateTimeUtil.FormatToString(filter.EndDate.Value, _localizer["Format.Date"]))
                                                            , fontNormal));
            }
            else
            {
                paragraphTable.Add(new Phrase(_localizer["period.currently"], fontNormal));
            }
            table.AddCell(paragraphTable);
            
            // The blank cell completes the second row of this two-column table (property, lot /
            // period, blank), because iText drops an unfinished final row.
            paragraphTable = _report.ConstructParagraph(new Phrase(), Element.ALIGN_JUSTIFIED);
            table.AddCell(paragraphTable);
            
            return table;
        }
    }
}
