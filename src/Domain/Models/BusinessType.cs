/*
 * Lookup record pairing a numeric Id with a business type Name.
 */
namespace LorveNo.Domain.Models
{
    public class BusinessType
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
