/*
 * Minimal pair of an id and a name, with no other fields.
 */
namespace LorveNo.Domain.Models
{
    public class IdName
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
