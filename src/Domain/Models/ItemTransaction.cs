/*
 * One animal line of a transaction, with its value, weight and description, a ForDeletion flag,
 * and Value formatted for display in the culture named by LanguageCode.
 */
using System.Globalization;
using System.Threading;

namespace LorveNo.Domain.Models
{
    public class ItemTransaction
    {
        public long Id { get; set; }
        public long TransactionId { get; set; }
        public long AnimalId { get; set; }
        public decimal Value { get; set; }
        public double Weight { get; set; }
        public string LanguageCode { get; set; }
        public string AnimalDescription { get; set; }
        public bool ForDeletion { get; set; }
        /// <summary>
        /// Formats Value as currency in the culture given by LanguageCode, without changing
        /// the calling thread's CurrentCulture.
        /// </summary>
        public string FormattedValue
        {
            get
            {
                try
                {
                    // The CultureInfo constructor may throw for a null or unknown code, and the
                    // catch turns that into an empty string; for example, "en-US" with Value 12.5
                    // gives "$12.50".
                    var provider = new CultureInfo(this.LanguageCode);
                    return Value.ToString("c", provider);
                }
                catch
                {
                    return "";
                }
            }
        }
    }
}
