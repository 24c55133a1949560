/*
 * A hierarchical area within a property. Each area may point to a parent area and hold child
 * areas, and the hierarchy level is stored as a number. It carries georeferencing and resource
 * links, plus an animal count in the not-mapped region.
 */
using System.Collections.Generic;

namespace LorveNo.Domain.Models
{
    public class Area : EntryBaseModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public bool LevelBase { get; set; }
        public int LevelHierarquical { get; set; }

        #region Navigation Properties
        public Area AreaFather { get; set; }
        public Property Property { get; set; }
        public Georeferencing Georeferencing { get; set; }
        public ICollection<Area> AreaChildren { get; set; }
        public ICollection <ResourceArea> Resource { get; set; }
        #endregion

        #region NotMapped Properties
        public long numAnimals { get; set; }
        #endregion

    }
}
