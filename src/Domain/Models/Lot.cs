/*
 * Group of animals on a property with a name, creation date, current area, total weight and
 * quantity.
 */
using System;
using System.Collections.Generic;

namespace LorveNo.Domain.Models
{
    public class Lot : EntryBaseModel
    {
        /// <summary>
        /// Starts with a new Property so Property is non-null after construction; Animal and
        /// AreaCurrent stay null.
        /// </summary>
        public Lot()
        {
            Property = new Property();
        }

        public long Id { get; set; }
        public string Name { get; set; }
        public DateTime DateCreated { get; set; }
        public Property Property { get; set; }
        public Area AreaCurrent { get; set; }
        public double Weight { get; set; }
        public int Quantity { get; set; }
        public ICollection<Animal> Animal { get; set; }
    }
}
