/*
 * Event subtype for giving a drug, adding the Drug and an ApplicationDose, plus a localized
 * description built from the drug's data.
 */
using Microsoft.Extensions.Localization;
using System;
using System.Text;

namespace LorveNo.Domain.Models
{
    public class EventDrug : Event
    {
        public long EventDrugId { get; set; }
        public Drug Drug { get; set; }
        public double ApplicationDose{ get; set;}
        public EventDrug() { }
        /// <summary>
        /// The source must be an EventDrug at runtime or the cast throws InvalidCastException; only
        /// Drug is copied, so EventDrugId and ApplicationDose keep their defaults.
        /// </summary>
        public EventDrug(Event eventt) : base(eventt)
        {
            Drug = ((EventDrug)eventt).Drug;
        }
        /// <summary>
        /// The localizer must be non-null whenever Drug is set, because each detail line indexes
        /// it.
        /// </summary>
        public override string DescriptionString(IStringLocalizer<ServiceResource> localizer)
        {
            var strMSG = new StringBuilder();

            if (!string.IsNullOrEmpty(Description))
            {
                strMSG.Append(Description);
                // Passing a newline to AppendLine leaves a blank line between the description and
                // the drug lines; the System prefix is needed because Environment alone resolves
                // to the model class in this namespace.
                strMSG.AppendLine(System.Environment.NewLine);
            }
            if (Drug != null)
            {
                strMSG.AppendLine($"{localizer["drug.name"]}: {Drug.Name}");
                strMSG.AppendLine($"{localizer["drug.dosage"]}: {Drug.Dosage}");
                strMSG.AppendLine($"{localizer["drug.immunization"]}: {Drug.Immunization.ToString()} {localizer["Months"]}");
                // Append, not AppendLine, so there is no trailing newline; with Immunization 6 and
                // Shortage 30 the text shows 6 followed by the Months text and 30 followed by the
                // Days text.
                strMSG.Append($"{localizer["drug.shortage"]}: {Drug.Shortage.ToString()} {localizer["Days"]}");
            }

            return strMSG.ToString();
        }
    }
}
