namespace LorveNo.Domain.Models
{
    /// <summary>
    /// Time zone id and display name.
    /// </summary>
    public class Timezone
    {
        public string id { get; set; }
        public string name { get; set; }
    }
}
