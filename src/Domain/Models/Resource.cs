using System.Collections.Generic;

namespace LorveNo.Domain.Models
{
    /// <summary>
    /// Physical resource with Width, Heigth, Depth and Capacity, typed by a ResourceType and placed
    /// in areas through ResourceArea entries.
    /// </summary>
    public class Resource : EntryBaseModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public double Width { get; set; }
        public double Heigth { get; set; }
        public double Depth { get; set; }
        public double Capacity { get; set; }
        public ResourceType ResourceType { get; set; }
        public ICollection<ResourceArea> ResourceArea { get; set; }
    }
}
