/*
 * Event subtype for a feed supplement, with a localized multi-line description listing the
 * supplement's name, type, brand, expected consumption, expected weight gain, weight and
 * ingredients.
 */
using Microsoft.Extensions.Localization;
using System;
using System.Text;

namespace LorveNo.Domain.Models
{
    public class EventSupplement : Event
    {
        public long EventSupplementId { get; set; }
        public Supplement Supplement { get; set; }
        public EventSupplement() { }
        /// <summary>
        /// The source must be an EventSupplement at runtime or the cast throws; only Supplement is
        /// copied beyond the base fields, so EventSupplementId stays 0.
        /// </summary>
        public EventSupplement(Event eventt) : base(eventt)
        {
            Supplement = ((EventSupplement)eventt).Supplement;
        }
        /// <summary>
        /// The localizer must be non-null whenever Supplement is set.
        /// </summary>
        public override string DescriptionString(IStringLocalizer<ServiceResource> localizer)
        {
            var strMSG = new StringBuilder();
            if (!string.IsNullOrEmpty(Description))
            {
                strMSG.Append(Description);
                // Same layout as EventDrug: the description, a blank line, then one line per
                // field.
                strMSG.AppendLine(System.Environment.NewLine);
            }
            if (Supplement != null)
            {
                strMSG.AppendLine($"{localizer["supplement.name"]}: {Supplement.Name}");
                // Needs Supplement.SupplementType to be non-null whenever Supplement is set, since
                // its Name is read here.
                strMSG.AppendLine($"{localizer["supplement.type"]}: {Supplement.SupplementType.Name}");
                strMSG.AppendLine($"{localizer["supplement.brand"]}: {Supplement.ProductBrand}");
                strMSG.AppendLine($"{localizer["supplement.expectedConsumption"]}: {Supplement.ExpectedConsumption} {localizer["supplement.expectedConsumption.unit"]}");
                strMSG.AppendLine($"{localizer["supplement.expectedWeightGain"]}: {Supplement.ExpectedWeightGain} {localizer["supplement.expectedWeightGain.unit"]}");
                strMSG.AppendLine($"{localizer["supplement.weight"]}: {Supplement.Weight} {localizer["supplement.weight.unit"]}");
                // Every line, this last one included, ends with a newline, unlike EventDrug, whose
                // last detail line does not; each unit label comes from its own localizer key.
                strMSG.AppendLine($"{localizer["supplement.ingredient"]}: {Supplement.IngredientConcat}");
            }
            return strMSG.ToString();
        }
    }
}
