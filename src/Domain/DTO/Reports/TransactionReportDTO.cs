/*
 * Holds one transaction row of a report: date, customer name, currency, type code, animal count
 * and total value. It formats the total as money using the culture named by the currency's Locale.
 */
using System;

using System.Globalization;

using System.Threading;
using LorveNo.Domain.Models;

namespace LorveNo.Domain.DTO.Reports.Filter
{
public class TransactionReportDTO : ReportBaseModel
    {
        // Detail
        public DateTime DateTransaction { get; set; }

        public string CustomerName { get; set; }

        public Currency Currency { get; set; }

        public short TypeCode { get; set; }

        public int CountAnimals { get; set; }

        public decimal TotalValue { get; set; }

        // Util

        public String FormattedTotalValue
        {
            get
            {
                // Any failure, such as a null Currency or a Locale name that .NET does not
                // recognize, makes the property return an empty string instead of throwing.
                try
                {
                    CultureInfo ci = new System.Globalization.CultureInfo(Currency.Locale);
                    var formatedValue = TotalValue.ToString("c", ci.NumberFormat);

                    return formatedValue;
                }
                catch {
                    return "";
                }
            }
        }




    }
}
