/*
 * Property record belonging to an Account, with CNPJ, RazaoSocial and InscricaoEstadual
 * identifiers, owner and contact data, an Address, a Georeferencing boundary, and its animals,
 * areas and gateways. AnimalsQtd is held as a string, and time zone data comes as a Timezone
 * string plus a nullable short OffsetUTC.
 */
using System.Collections.Generic;

namespace LorveNo.Domain.Models
{
    public class Property : EntryBaseModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public double TotalArea { get; set; }
        public string CNPJ { get; set; }
        public string RazaoSocial { get; set; }
        public string InscricaoEstadual { get; set; }
        public string OwnerName { get; set; }
        public string Email { get; set; }
        public string AnimalsQtd { get; set; }
        public Account Account { get; set; }
        public Georeferencing Georeferencing { get; set; }
        public ICollection<Animal> Animal { get; set; }
        public ICollection<Area> Area { get; set; }
        public ICollection<Gateway> Gateway { get; set; }
        public Address Address { get; set; }
        public string Timezone { get; set; }
        public short? OffsetUTC { get; set; }
    }
}
