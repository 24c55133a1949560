namespace LorveNo.Domain.Models
{
    /// <summary>
    /// Slaughterhouse customer with its currency, weight unit and country locale.
    /// </summary>
    public class CustomerSupplierSlaughter
    {
        public long Id { get; set; }
        public long CurrencyId { get; set; }
        public string Name { get; set; }
        public string CurrencyMask { get; set; }
        public string CurrencyCode { get; set; }
        public string WeightUnit { get; set; }
        public string CountryLocale { get; set; }
    }
}
