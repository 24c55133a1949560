/*
 * State lookup; unlike Id, Name and CountryId are public fields rather than properties.
 */
namespace LorveNo.Domain.Models
{
    public class State
    {
        public long Id { get; set; }
        public string Name;
        public long CountryId;
    }
}
