namespace LorveNo.Domain.Models
{
    /// <summary>
    /// Link between a notice and a user, with its read flag.
    /// </summary>
    public class UserNotify
    {
        public long NotifyId { get; set; }
        public long UserId { get; set; }
        public bool Read { get; set; }
    }
}
