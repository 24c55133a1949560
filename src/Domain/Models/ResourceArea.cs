/*
 * Places one Resource in one Area, with a Code and its own Georeferencing shape.
 */
namespace LorveNo.Domain.Models
{
    public class ResourceArea : EntryBaseModel
    {
        /// <summary>
        /// Creates empty Area, Resource and Georeferencing objects so none of them is null after
        /// construction; the new Georeferencing still has null Coordinates.
        /// </summary>
        public ResourceArea()
        {
            Area = new Area();
            Resource = new Resource();
            Georeferencing = new Georeferencing();
        }
        public long Id { get; set; }
        public string Code { get; set; }
        public Area Area { get; set; }
        public Resource Resource { get; set; }
        public Georeferencing Georeferencing { get; set; }
    }
}
