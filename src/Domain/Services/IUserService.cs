/*
 * Declares user-account operations: create and update that also receive the calling user, listings
 * by property, password change and recovery, and credential authentication. It also covers
 * checking ownership against an account, recording acceptance of terms, and lookup by email.
 */
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;

namespace LorveNo.Domain.Services
{
    public interface IUserService
    {

        User Create(User user, long propertyId, User callingUser);

        User Update(User user, User callingUser);

        void Delete(long id, User user);

        User GetById(long id);
        User GetEmailById(long id);

        ICollection<User> List(string search, int lenght, long start, long propertyId);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId);

        ICollection<User> GetAllActive(long propertyId, long accountId);

        /// <summary>
        /// Takes the current password together with the new one and its confirmation.
        /// </summary>
        User ChangePassword(User user, string currentPassword, string newPassword, string confirmPassword);

        void RecoveryPassword(long userId);

        User AuthenticatedUser(string username, string password);

        bool IsOwner(string username, long accountId);

        void AcceptanceTerms(string Username);

        User GetByEmail(string email);
    }
}
