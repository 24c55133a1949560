/*
 * Builds an A4 PDF that lists animals in a nine-column table. The table follows a centred title
 * and a two-column summary of the filter that produced the list. CreateReport drives the whole
 * document: it hands the document and a new MemoryStream to the shared ReportPdfModel, opens the
 * document, adds the title, the filter table from TableHeaderAnimalReport and one row per animal,
 * then closes the document and returns the stream. TableHeaderAnimalReport reads the property and
 * lot names through the repositories, so those lookups happen while the report is being built. An
 * empty device code, lot name or date is printed as a dash.
 */
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using LorveNo.Infrastructure.Date;
using LorveNo.Infrastructure.Report;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.Extensions.Localization;
using System.Collections.Generic;
using System.IO;

namespace LorveNo.Domain.Report.Pdf
{
    public class AnimalReportPdf
    {
        private readonly IStringLocalizer _localizer;
        private readonly IPropertyRepository _propertyRepository;
        private readonly ILotRepository _lotRepository;
        /// <summary>
        /// Helper that builds writers, tables, cells and paragraphs; the constructor creates it
        /// once and each report built from this object reuses it.
        /// </summary>
        private ReportPdfModel _report;

        public AnimalReportPdf(IStringLocalizer localizer,
                                IPropertyRepository propertyRepository,
                                ILotRepository lotRepository)
        {
            _localizer = localizer;
            _report = new ReportPdfModel();
            _propertyRepository = propertyRepository;
            _lotRepository = lotRepository;
        }

        public MemoryStream CreateReport(ICollection<Animal> listAnimals, AnimalFilterReport filter)
        {
            //Configuração do report
            MemoryStream ms = new MemoryStream();
            Document document = new Document(iTextSharp.text.PageSize.A4);
            // Margins in points, in the order left, right, top, bottom; the bottom margin is twice
            // the others.
            document.SetMargins(40, 40, 40, 80);
            document.AddCreationDate();

            // Called before Open, so the document is already bound to the output stream when
            // content is added.
            _report.CreatePdfWriter(document, ms, _localizer);

            document.Open();

            // cria um tipo de font com o nome Arial, tamanho 8 e negrito
            Font headerFont = FontFactory.GetFont("Arial", 8, Font.BOLD);
            Font valueFont = FontFactory.GetFont("Arial", 8, Font.NORMAL);
            Font titleFont = FontFactory.GetFont("Arial", 16, Font.BOLD);

            //Cria o titulo do relatório
            Paragraph title = _report.ConstructParagraph(_localizer["report.title.animals"], titleFont, PdfPCell.ALIGN_CENTER);
            title.SpacingAfter = 10;
            document.Add(title);

            //Informações sobre os filtros do relatorio
            document.Add(TableHeaderAnimalReport(filter));

            PdfPTable table = _report.ConstructTable(9);
            table.WidthPercentage = 100;
            // Nine relative widths, one per column in header order; the 0.7 makes the gender
            // column narrower, and the other eight share equal widths scaled to the full width set
            // above.
            table.SetTotalWidth(new float[] { 1, 1, (float)0.7, 1, 1, 1, 1, 1, 1 });
            // Header cells follow the same order in which the row loop adds value cells; each row
            // must add exactly nine cells, or later values shift into the wrong columns.
            table.AddCell(_report.ConstructHeaderCell("Animal", headerFont));
            table.AddCell(_report.ConstructHeaderCell(_localizer["report.device"], headerFont));
            table.AddCell(_report.ConstructHeaderCell(_localizer["report.gender"], headerFont));
            table.AddCell(_report.ConstructHeaderCell(_localizer["report.classification"], headerFont));
            table.AddCell(_report.ConstructHeaderCell(_localizer["report.breed"], headerFont));
            table.AddCell(_report.ConstructHeaderCell("Status", headerFont));
            table.AddCell(_report.ConstructHeaderCell(_localizer["report.lot"], headerFont));
            table.AddCell(_report.ConstructHeaderCell(_localizer["date.birth"], headerFont));
            table.AddCell(_report.ConstructHeaderCell(_localizer["date.weaning"], headerFont));

            // An empty list still produces the title, the filter table and the header row.
            foreach (Animal animal in listAnimals)
            {
                table.AddCell(_report.ConstructCell(animal.NickName, valueFont));

                //Caso o device não tenha sido informado, coloco o caracter "-".
                if (animal.Device.Code != null && animal.Device.Code.Length > 0)
                {
                    table.AddCell(_report.ConstructCell(animal.Device.Code, valueFont));
                }
                else
                {
                    table.AddCell(_report.ConstructCell("-", valueFont));
                }

                // Coloca o gender de maneira tradicional
                if (animal.Gender == Domain.Enums.GenderEnum.Male)
                {
                    table.AddCell(_report.ConstructCell(_localizer["gender.male"], valueFont));
                }
                else
                {
                    table.AddCell(_report.ConstructCell(_localizer["gender.female"], valueFont));
                }

                // Classification and status labels are used as localizer keys, so the printed text
                // is the translation of the stored label.
                table.AddCell(_report.ConstructCell(_localizer[animal.Classification.Label], valueFont));
                table.AddCell(_report.ConstructCell(animal.SubSpecies.Name, valueFont));
                table.AddCell(_report.ConstructCell(_localizer[animal.AnimalStatus.Label], valueFont));
                //Caso o lote não tenha sido informado, coloco o caracter "-".
                if (animal.Lot.Name != null && animal.Lot.Name.Length > 0)
                {
                    table.AddCell(_report.ConstructCell(animal.Lot.Name, valueFont));
                }
                else
                {
                    table.AddCell(_report.ConstructCell("-", valueFont));
                }

                // Caso a data de nascimento não tenha sido informada, coloco o caracter "-".
                if (animal.DateBirth.HasValue)
                {
                    // Format.Date is a localized pattern, so the date layout comes from the
                    // current culture's resources.
                    table.AddCell(_report.ConstructCell(DateTimeUtil.FormatToString(animal.DateBirth.Value, _localizer["Format.Date"]), valueFont));
                }
                else
                {
                    table.AddCell(_report.ConstructCell("-", valueFont));
                }

                // Caso a data de desmame não tenha sido informada, coloco o caracter "-".
                if (animal.DateWeaning.HasValue)
                {
                    table.AddCell(_report.ConstructCell(DateTimeUtil.FormatToString(animal.DateWeaning.Value, _localizer["Format.Date"]), valueFont));
                }
                else
                {
                    table.AddCell(_report.ConstructCell("-", valueFont));
                }
            }

            document.Add(table);
            document.Close();

            // Returned after Close, so the caller receives the completed document.
            return ms;
        }

        /// <summary>
        /// Builds a two-column table of four cells, filled left to right, that shows the property,
        /// gender, device option and lot of the filter.
        /// </summary>
        private PdfPTable TableHeaderAnimalReport(AnimalFilterReport filter)
        {
            Font headerFont = FontFactory.GetFont("Arial", 9, Font.BOLD);
            Font valueFont = FontFactory.GetFont("Arial", 9, Font.NORMAL);

            PdfPTable table = _report.ConstructTable(2, 2, 2);
            table.WidthPercentage = 100;
            table.SetTotalWidth(new float[] { 1, 1 });
            Paragraph pgParagraph;

            pgParagraph = _report.ConstructParagraph(new Phrase(), PdfPCell.ALIGN_JUSTIFIED);
            pgParagraph.Add(new Phrase(_localizer["report.property"] + ": ", headerFont));
            // The property name is looked up by id, so filter.Property must be set even when only
            // its Id is filled.
            pgParagraph.Add(new Phrase(_propertyRepository.GetNameById(filter.Property.Id), valueFont));
            table.AddCell(pgParagraph);

            pgParagraph = _report.ConstructParagraph(new Phrase(), PdfPCell.ALIGN_JUSTIFIED);
            pgParagraph.Add(new Phrase(_localizer["report.gender"] + ": ", headerFont));

            // Male or Female prints that gender; any other value prints the localized word for
            // both.
            if (filter.Gender == Domain.Enums.GenderEnum.Male)
            {
                pgParagraph.Add(new Phrase(_localizer["gender.male"], valueFont));
            }
            else if (filter.Gender == Domain.Enums.GenderEnum.Female)
            {
                pgParagraph.Add(new Phrase(_localizer["gender.female"], valueFont));
            }
            else
            {
                pgParagraph.Add(new Phrase(_localizer["report.both"], valueFont));
            }
            table.AddCell(pgParagraph);

            pgParagraph = _report.ConstructParagraph(new Phrase(), PdfPCell.ALIGN_JUSTIFIED);
            pgParagraph.Add(new Phrase(_localizer["report.device"] + ": ", headerFont));

            // DeviceOption 0 prints both, 1 prints animals with device, and any other value prints
            // animals without device.
            if (filter.DeviceOption == 0)
            {
                pgParagraph.Add(new Phrase(_localizer["report.both"], valueFont));
            }
            else if (filter.DeviceOption == 1)
            {
                pgParagraph.Add(new Phrase(_localizer["device.animalWithDevice"], valueFont));
            }
            else
            {
                pgParagraph.Add(new Phrase(_localizer["device.animalWithoutDevice"], valueFont));
            }
            table.AddCell(pgParagraph);

            pgParagraph = _report.ConstructParagraph(new Phrase(), PdfPCell.ALIGN_JUSTIFIED);
            pgParagraph.Add(new Phrase(_localizer["report.lot"] + ": ", headerFont));
            // A lot id of 0 or below prints all; a positive id has its name read from the lot
            // repository.
            if (filter.Lot.Id > 0)
            {
                pgParagraph.Add(new Phrase(_lotRepository.GetNameById(filter.Lot.Id), valueFont));
            }
            else
            {
                pgParagraph.Add(new Phrase(_localizer["report.all"], valueFont));
            }
            table.AddCell(pgParagraph);

            return table;
        }
    }
}
