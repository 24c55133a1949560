/*
 * Boundary shape stored as a Polygon and as the text CoordinatesLine, referenced by the properties
 * in Property.
 */
using System.Collections.Generic;

namespace LorveNo.Domain.Models
{
    public class Georeferencing : BaseModel
    {
        public long Id { get; set; }
        public Polygon Coordinates { get; set; }
        public string CoordinatesLine { get; set; }
        public ICollection<Property> Property { get; set; }
    }
}
