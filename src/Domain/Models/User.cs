namespace LorveNo.Domain.Models
{
    /// <summary>
    /// Login user of an account with its profile, language and notice settings.
    /// </summary>
    public class User : EntryBaseModel
    {
        public long Id { get; set; }
        public string Username { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string DefaultLanguage { get; set; }
        public bool Active { get; set; }
        public bool ReceiveEmailNotifies { get; set; }
        public bool ViewNotifies { get; set; }
        public bool AcceptanceTerms { get; set; }
        public long ProfileId { get; set; }
        public Account Account { get; set; }
    }
}
