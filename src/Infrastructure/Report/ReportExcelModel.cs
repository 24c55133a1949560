using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace LorveNo.Infrastructure.Report
{
    /// <summary>
    /// Shared building blocks of the Excel reports: the stylesheet and cells.
    /// </summary>
    public class ReportExcelModel
    {
        /// <summary>
        /// Style indexes of the stylesheet AddStyleSheet writes: 0 plain, 1 bold, then the two
        /// bordered ones below.
        /// </summary>
        public static class Style
        {
            public const uint TextWithBorder = 2;
            public const uint BoldTextWithBorder = 3;
        }

        /// <summary>
        /// Adds a styles part to the workbook, which must already have its WorkbookPart. Its cell
        /// formats are, by index: 0 plain, 1 bold, 2 thin border, 3 bold with thin border.
        /// </summary>
        public void AddStyleSheet(SpreadsheetDocument document)
        {
            WorkbookStylesPart stylesPart = document.WorkbookPart.AddNewPart<WorkbookStylesPart>();

            stylesPart.Stylesheet = new Stylesheet(
                new Fonts(
                    new Font(new FontSize() { Val = 11 }, new FontName() { Val = "Calibri" }),
                    new Font(new Bold(), new FontSize() { Val = 11 }, new FontName() { Val = "Calibri" })),
                new Fills(
                    new Fill(new PatternFill() { PatternType = PatternValues.None }),
                    new Fill(new PatternFill() { PatternType = PatternValues.Gray125 })),
                new Borders(
                    new Border(new LeftBorder(), new RightBorder(), new TopBorder(), new BottomBorder(), new DiagonalBorder()),
                    new Border(
                        new LeftBorder(new Color() { Auto = true }) { Style = BorderStyleValues.Thin },
                        new RightBorder(new Color() { Auto = true }) { Style = BorderStyleValues.Thin },
                        new TopBorder(new Color() { Auto = true }) { Style = BorderStyleValues.Thin },
                        new BottomBorder(new Color() { Auto = true }) { Style = BorderStyleValues.Thin },
                        new DiagonalBorder())),
                new CellFormats(
                    new CellFormat() { FontId = 0, FillId = 0, BorderId = 0 },
                    new CellFormat() { FontId = 1, FillId = 0, BorderId = 0, ApplyFont = true },
                    new CellFormat() { FontId = 0, FillId = 0, BorderId = 1, ApplyBorder = true },
                    new CellFormat() { FontId = 1, FillId = 0, BorderId = 1, ApplyFont = true, ApplyBorder = true }));

            stylesPart.Stylesheet.Save();
        }

        public Cell ConstructCell(string value, CellValues dataType, uint styleIndex = 0)
        {
            return new Cell()
            {
                CellValue = new CellValue(value),
                DataType = new EnumValue<CellValues>(dataType),
                StyleIndex = styleIndex
            };
        }
    }
}
