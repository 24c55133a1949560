/*
 * A postal address record whose fields are all nullable; it refers to city, state and country by
 * id and carries optional property and customer or supplier ids.
 */
namespace LorveNo.Domain.Models
{
    public class Address
    {
        public long? AddressId { get; set; }
        public string Street { get; set; }
        public int? Number { get; set; }
        public long? CityId { get; set; }
        public long? StateId { get; set; }
        public long? CountryId { get; set; }
        public string Complement { get; set; }
        public long? PropertyId { get; set; }
        public long? CustomerSupplierId { get; set; }
        public bool? Active { get; set; }
    }
}
