/*
 * Builds an A4 weighing-history PDF in a MemoryStream, for either a single animal or a lot.
 * CreateReport writes a localized title and then the summary table from TableHeaderAnimalReport.
 * That table names the property, the animal or lot chosen by filter.TypeOption, and the period.
 * CreateReport then adds one row of weight and weighing date per list item and closes the document
 * before returning the stream. Rows keep the order of the incoming list.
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
    public class HistoryWeightReportPdf
    {
        private readonly IStringLocalizer _localizer;
        private readonly IHistoryWeightRepository _historyWeightRepository;
        private readonly IPropertyRepository _propertyRepository;
        /// <summary>
        /// Shared builder for cells, tables and paragraphs, created in the constructor and used by
        /// both methods.
        /// </summary>
        private ReportPdfModel _report;

        public HistoryWeightReportPdf(IStringLocalizer localizer,
                                      IHistoryWeightRepository historyWeightRepository,
                                      IPropertyRepository propertyRepository)
        {
            _localizer = localizer;
            _report = new ReportPdfModel();
            _historyWeightRepository = historyWeightRepository;
            _propertyRepository = propertyRepository;
        }

        public MemoryStream CreateReport(ICollection<WeighingReportDTO> list,
                                        WeighingFilterReport filter,
                                        long propertyId)
        {
            MemoryStream output = new MemoryStream();
            Document document = new Document(PageSize.A4);
            // Left, right, top and bottom margins in points; the bottom gets 80 so page feet keep
            // extra space.
            document.SetMargins(40, 40, 40, 80);
            document.AddCreationDate();
            // The writer has to be bound to the document and stream before Open, or added content
            // would not reach output.
            _report.CreatePdfWriter(document, output, _localizer);
            document.Open();

            Font headerCellFont = FontFactory.GetFont("Arial", 8, Font.BOLD);
            Font fontDetail = FontFactory.GetFont("Arial", 8, Font.NORMAL);
            Font fontTitle = FontFactory.GetFont("Arial", 16, Font.BOLD);

            Paragraph title = _report.ConstructParagraph(_localizer["report.title.weighingHistory"], fontTitle,
                            Element.ALIGN_CENTER);
            title.SpacingAfter = 10f;
            document.Add(title);

            PdfPTable tableFiltrerAnimal = _report.ConstructTable(2, 2f, 2f);
            tableFiltrerAnimal.WidthPercentage = 100;
            tableFiltrerAnimal.SetTotalWidth(new float[] { 1f, 1f });

            // Added right after the title, so the filter summary appears above the weighings.
            document.Add(TableHeaderAnimalReport(filter, propertyId));

            PdfPTable tableDetails = _report.ConstructTable(2);
            tableDetails.WidthPercentage = 100;
            // Relative widths 1:1 give weight and date half of the page width each.
            tableDetails.SetTotalWidth(new float[] { 1f, 1f });
            
            tableDetails.AddCell(_report.ConstructHeaderCell(_localizer["report.weight"], headerCellFont));
            tableDetails.AddCell(_report.ConstructHeaderCell(_localizer["date.weighing"], headerCellFont));

            // With an empty list only the two header cells are written.
            foreach (var item in list)
            {
                // Weight is printed through its own ToString with no localized format key, unlike
                // the date beside it.
                tableDetails.AddCell(_report.ConstructCell(item.Weight.ToString(), fontDetail));
                // WeighingDate must be set for every item, since .Value on null throws. The
                // date-only pattern is used here, while status history prints date and time.
                tableDetails.AddCell(_report.ConstructCell(DateTimeUtil.FormatToString(item.WeighingDate.Value, _localizer["Format.Date"]), fontDetail));
            }

            document.Add(tableDetails);

            // Closing finalizes the PDF bytes in output and must come after the last Add.
            document.Close();

            return output;
        }

        private PdfPTable TableHeaderAnimalReport(WeighingFilterReport filter, long propertyId)
        {
            Font fontBold = FontFactory.GetFont("Arial", 9, Font.BOLD);
            Font fontNormal = FontFactory.GetFont("Arial", 9, Font.NORMAL);

            PdfPTable table = _report.ConstructTable(2, 2f, 2f);
            table.WidthPercentage = 100;
            table.SetTotalWidth(new float[] { 1f, 1f });

            Paragraph paragraphTable = _report.ConstructParagraph(new Phrase(), Element.ALIGN_JUSTIFIED);
            paragraphTable.Add(new Phrase(_localizer["report.property"] + ": ", fontBold));
            paragraphTable.Add(new Phrase(_propertyRepository.GetNameById(propertyId), fontNormal));
            table.AddCell(paragraphTable);
            // TypeOption 1 means a single-animal report and reads filter.Animal. Any other value
            // reads filter.Lot, which must then be non-null because its Name is dereferenced.
            if (filter.TypeOption == 1)
            {
                paragraphTable = _report.ConstructParagraph(new Phrase(), Element.ALIGN_JUSTIFIED);
                paragraphTable.Add(new Phrase("Animal: ", fontBold));
                paragraphTable.Add(new Phrase(filter.Animal.NickName, fontNormal));
                table.AddCell(paragraphTable);
            }
            else
            {
                paragraphTable = _report.ConstructParagraph(new Phrase(), Element.ALIGN_JUSTIFIED);
                paragraphTable.Add(new Phrase(_localizer["report.lot"] + ": ", fontBold));
                paragraphTable.Add(new Phrase(filter.Lot.Name, fontNormal));
                table.AddCell(paragraphTable);
            }            
            paragraphTable = _report.ConstructParagraph(new Phrase(), Element.ALIGN_JUSTIFIED);
            paragraphTable.Add(new Phrase(_localizer["period"] + ": ", fontBold));
            // Option 2 formats StartDate and EndDate into the localized "between" pattern, so both
            // must be set; otherwise the "all" text is shown.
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
            
            // The empty cell finishes the second row (property, animal or lot / period, blank),
            // since iText leaves out an incomplete final row.
            paragraphTable = _report.ConstructParagraph(new Phrase(), Element.ALIGN_JUSTIFIED);            

            table.AddCell(paragraphTable);
                        
            return table;
        }
    }
}
