/*
 * Declares storage for password reset tickets. It covers create, a validity check by user and
 * token hash, marking a given ticket used with a bool result, and marking the user's last ticket
 * used.
 */
using LorveNo.Domain.Models;

namespace LorveNo.Domain.Repository
{
    public interface IResetPasswordRepository
    {
        ResetPassword Create(ResetPassword ResetPassword);
        /// <summary>
        /// Returns a bool, so callers can tell whether the ticket was marked.
        /// </summary>
        bool UpdateTicketUsed(long userId, string tokenHash);
        /// <summary>
        /// Needs only the user id and returns nothing.
        /// </summary>
        void UpdateLastTicketAsUsed(long userId);
        bool IsTicketValid(long userId, string tokenHash);
    }
}
