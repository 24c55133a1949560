/*
 * An animal entity holding identity, birth, weaning and castration dates, gender, origin, category
 * references, weight, and links to its property, parents, location and lot. It also builds a
 * display name. The two constructors fill the object differently. The parameterless one gives
 * every category reference and Property a fresh empty object. The DTO one sets only id-bearing
 * stubs copied from a group DTO, so later code sees just those Ids filled.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Enums;
using System;

namespace LorveNo.Domain.Models
{
    public class Animal : EntryBaseModel
    {
        public Animal()
        {
            Classification = new Classification();
            SubSpecies = new SubSpecies();
            Pelage = new Pelage();
            Property = new Property();
            AnimalStatus = new AnimalStatus();
        }

        /// <summary>
        /// Takes its settings from a group DTO. AnimalStatusGroup, SubSpeciesGroup and
        /// Classification must be non-null because their Id is read directly. Pelage stays null
        /// when the DTO has none, and Property stays null here, unlike in the parameterless
        /// constructor.
        /// </summary>
        public Animal(AnimalGroupDTO animals)
        {
            AnimalStatus = new AnimalStatus() { Id = animals.AnimalStatusGroup.Id};
            if(animals.Pelage != null)
                Pelage = new Pelage() { Id = animals.Pelage.Id };
            SubSpecies = new SubSpecies() { Id = animals.SubSpeciesGroup.Id };
            Classification = new Classification() { Id = animals.Classification.Id };

            Gender = animals.GenderGroup;
            Origin = animals.Origin;
        }

        public long Id { get; set; }
        public string NickName { get; set; }
        public string Code { get; set; }
        public DateTime? DateBirth { get; set; }
        public DateTime? DateWeaning { get; set; }
        public DateTime? DateCastrate { get; set; }
        public GenderEnum Gender { get; set; }
        public AnimalOriginEnum Origin { get; set; }
        public Classification Classification { get; set; }
        public SubSpecies SubSpecies { get; set; }
        public Pelage Pelage { get; set; }
        public AnimalStatus AnimalStatus { get; set; }
        public Device Device { get; set; }
        public double Weight { get; set; }

        #region Navigation Properties
        public Property Property { get; set; }
        public Animal Mother { get; set; }
        public Animal Father { get; set; }
        public Geolocation Geolocation { get; set; }
        public Lot Lot { get; set; }
        #endregion

        /// <summary>
        /// Returns NickName with Code appended after " - " when both are set; otherwise it returns
        /// Code alone, which may be null. For example, NickName "Rex" with Code "12" gives "Rex -
        /// 12", and an empty NickName with Code "12" gives "12".
        /// </summary>
        public string AnimalName()
        {
            if (!string.IsNullOrEmpty(NickName))
            {
                var valor = NickName;

                if (!string.IsNullOrEmpty(Code))
                    valor += $" - {Code}";

                return valor;
            }
            return Code;
        }
    }
}
