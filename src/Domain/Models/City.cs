/*
 * City lookup record; StateId refers to a State by its Id, not by an object reference.
 */
namespace LorveNo.Domain.Models
{
    public class City
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long StateId { get; set; }
    }
}
