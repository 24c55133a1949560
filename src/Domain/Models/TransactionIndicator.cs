namespace LorveNo.Domain.Models
{
    /// <summary>
    /// Indicator of trading per month: customer count or total value by transaction type.
    /// </summary>
    public class TransactionIndicator : BaseIndicator
    {
        public CustomerSupplier CustomerSupplier { get; set; }
        public decimal TotalValue { get; set; }
        public int TypeCode { get; set; }
    }
}
