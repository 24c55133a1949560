/*
 * Country lookup record with a name and a LanguageCode string.
 */
namespace LorveNo.Domain.Models
{
    public class Country
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string LanguageCode { get; set; }
    }
}
