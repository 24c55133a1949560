/*
 * Declares the two reset-password steps: applying a reset and checking a user's ticket against a
 * token hash.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;

namespace LorveNo.Domain.Services
{
    public interface IResetPasswordService
    {
        bool Update(ResetPassword ResetPassword);
        bool IsTicketValid(long userId, string tokenHash);
    }
}
