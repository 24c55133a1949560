namespace LorveNo.Domain.Models
{
    /// <summary>
    /// Kind of supplement; the name is a localization key for built-in types.
    /// </summary>
    public class SupplementType
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
