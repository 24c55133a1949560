/*
 * Account-owned ingredient with a Percentage stored as a double.
 */
namespace LorveNo.Domain.Models
{
    public class Ingredient : EntryBaseModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public double Percentage { get; set; }
        public Account Account { get; set; }
    }
}
