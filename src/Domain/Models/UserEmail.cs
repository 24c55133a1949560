namespace LorveNo.Domain.Models
{
    /// <summary>
    /// User to be mailed a notice, in the user's own language.
    /// </summary>
    public class UserEmail
    {
        public long Id { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public string DefaultLanguage { get; set; }
    }
}
