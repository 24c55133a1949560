namespace LorveNo.Domain.DTO
{
    /// <summary>
    /// Request to change the user's own password.
    /// </summary>
    public class ChangePasswordDTO
    {
        public string CurrentPassword { get; set; }
        public string NewPassword { get; set; }
        public string ConfirmPassword { get; set; }
    }
}
