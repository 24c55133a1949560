/*
 * User profile record with a name and a description.
 */
namespace LorveNo.Domain.Models
{
    public class Profile
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
