using System;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.Extensions.Localization;

namespace LorveNo.Infrastructure.Report
{
    /// <summary>
    /// Shared building blocks of the PDF reports: the writer with its page footer, tables, cells
    /// and paragraphs.
    /// </summary>
    public class ReportPdfModel
    {
        /// <summary>
        /// Attaches a writer to document, which must not be open yet. The stream is left open
        /// when the document closes, so callers can rewind and read it. Each page gets a footer
        /// with the creation time (in the localizer's Format.DateTime) and the page number.
        /// </summary>
        public PdfWriter CreatePdfWriter(Document document, Stream stream, IStringLocalizer localizer)
        {
            PdfWriter writer = PdfWriter.GetInstance(document, stream);
            writer.CloseStream = false;
            writer.PageEvent = new PageFooter(DateTime.Now.ToString(localizer["Format.DateTime"]));
            return writer;
        }

        /// <summary>
        /// Relative column widths are optional; when given there must be one per column.
        /// </summary>
        public PdfPTable ConstructTable(int columns, params float[] widths)
        {
            PdfPTable table = new PdfPTable(columns);
            if (widths.Length > 0)
            {
                table.SetWidths(widths);
            }
            return table;
        }

        public PdfPCell ConstructHeaderCell(string text, Font font)
        {
            PdfPCell cell = new PdfPCell(new Phrase(text, font));
            cell.BackgroundColor = new BaseColor(220, 220, 220);
            cell.HorizontalAlignment = Element.ALIGN_CENTER;
            return cell;
        }

        public PdfPCell ConstructCell(string text, Font font)
        {
            return new PdfPCell(new Phrase(text, font));
        }

        public PdfPCell ConstructCell(Phrase phrase)
        {
            return new PdfPCell(phrase);
        }

        public Paragraph ConstructParagraph(string text, Font font, int align)
        {
            Paragraph paragraph = new Paragraph(text, font);
            paragraph.Alignment = align;
            return paragraph;
        }

        public Paragraph ConstructParagraph(Phrase phrase, int align)
        {
            Paragraph paragraph = new Paragraph(phrase);
            paragraph.Alignment = align;
            return paragraph;
        }

        /// <summary>
        /// Writes the creation time on the left and the page number on the right, in the bottom
        /// margin of each page.
        /// </summary>
        private class PageFooter : PdfPageEventHelper
        {
            private readonly string _createdAt;
            private readonly Font _font = FontFactory.GetFont("Arial", 8, Font.NORMAL);

            public PageFooter(string createdAt)
            {
                _createdAt = createdAt;
            }

            public override void OnEndPage(PdfWriter writer, Document document)
            {
                float y = document.BottomMargin / 2;
                ColumnText.ShowTextAligned(writer.DirectContent, Element.ALIGN_LEFT,
                    new Phrase(_createdAt, _font), document.LeftMargin, y, 0);
                ColumnText.ShowTextAligned(writer.DirectContent, Element.ALIGN_RIGHT,
                    new Phrase(writer.PageNumber.ToString(), _font), document.PageSize.Width - document.RightMargin, y, 0);
            }
        }
    }
}
