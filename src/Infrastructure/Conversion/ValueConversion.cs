using System.Globalization;

namespace LorveNo.Infrastructure.Conversion
{
    /// <summary>
    /// Money formatting for the reports.
    /// </summary>
    public static class ValueConversion
    {
        /// <summary>
        /// Formats value as currency in the given culture, e.g. 1234.5 with "pt-BR" gives
        /// "R$ 1.234,50".
        /// </summary>
        public static string ConvertToCurrency(decimal value, string locale)
        {
            return value.ToString("C", new CultureInfo(locale));
        }
    }
}
