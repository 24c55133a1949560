/*
 * Sale details for a transaction: ValueByAtKg as a decimal, CarcassYield as a short, and
 * TotalWeight as an int.
 */
namespace LorveNo.Domain.Models
{
    public class SlaughterSale
    {
        public long Id { get; set; }
        public long TransactionId { get; set; }
        public decimal ValueByAtKg { get; set; }
        public short CarcassYield { get; set; }
        public int TotalWeight { get; set; }
    }
}
