using System.Globalization;
using System.Threading;

namespace LorveNo.Domain.Models
{
    /// <summary>
    /// Line of a sale transaction for one animal.
    /// </summary>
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
        /// Sets the calling thread's CurrentCulture as a side effect, which later formatting on
        /// that thread inherits.
        /// </summary>
        public string FormattedValue
        {
            get
            {
                // A null or unknown LanguageCode throws inside, so the result is an empty string.
                try
                {
                    var provider = new CultureInfo(this.LanguageCode);
                    Thread.CurrentThread.CurrentCulture = provider;
                    return Value.ToString("c");
                }
                catch
                {
                    return "";
                }
            }
        }
    }
}
