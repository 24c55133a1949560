/*
 * Password reset request carrying the user id, a token hash and the new password.
 */
namespace LorveNo.Domain.Models
{
    public class ResetPassword
    {
        public long UserId { get; set; }
        public string TokenHash { get; set; }
        public string NewPassword { get; set; }
    }
}
