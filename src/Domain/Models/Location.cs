/*
 * Plain address value with the street address, city, zip and country all held as strings.
 */
namespace LorveNo.Domain.Models
{
    public class Location
    {
        public string Address { get; set; }
        public string City { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
    }
}
