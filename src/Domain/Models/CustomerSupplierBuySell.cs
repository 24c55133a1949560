namespace LorveNo.Domain.Models
{
    /// <summary>
    /// Customer or supplier for buying and selling animals, with its currency.
    /// </summary>
    public class CustomerSupplierBuySell
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string CurrencyMask { get; set; }
        public string CurrencyCode { get; set; }
    }
}
