using LorveNo.Domain.Enums;
using LorveNo.Domain.Models;

namespace LorveNo.Domain.DTO
{
    /// <summary>
    /// A number of alike animals to be created at once.
    /// </summary>
    public class AnimalGroupDTO
    {
        public int Quantity { get; set; }
        public AnimalStatus AnimalStatusGroup { get; set; }
        public Pelage Pelage { get; set; }
        public SubSpecies SubSpeciesGroup { get; set; }
        public Classification Classification { get; set; }
        public GenderEnum GenderGroup { get; set; }
        public AnimalOriginEnum Origin { get; set; }
    }
}
