using System.Security.Cryptography;

namespace LorveNo.Infrastructure.Security
{
    /// <summary>
    /// Random passwords for new users and password resets.
    /// </summary>
    public static class PasswordGenerator
    {
        private const string Characters = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";

        /// <summary>
        /// Ten characters drawn from letters and digits, leaving out look-alikes (I, l, O, 0, 1).
        /// </summary>
        public static string GenerateRandomPassword()
        {
            return RandomNumberGenerator.GetString(Characters, 10);
        }
    }
}
