/*
 * Declares storage and account operations for User records: creation tied to a property, password
 * change and generation, lookups by id, username and email, active-user listings, counting, an
 * ownership check and terms acceptance.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Repository
{
    public interface IUserRepository
    {
        User Create(User user, long propertyId);

        User Update(User user);

        void Delete(long id);

        User ChangePassword(User user);

        /// <summary>
        /// Returns a string for the given user id rather than a User.
        /// </summary>
        string GeneratePassword(long userId);

        User GetById(long id);

        User GetEmailById(long id);

        User GetByUsername(string username);

        User AuthenticatedUser(string username, string password);

        User GetByEmail(string email);

        ICollection<User> GetAllActive(long propertyId, long accountId);

        ICollection<User> GetAllActive();

        ICollection<User> GetAllByTaskId(long taskEventId);

        ICollection<User> List(string search, int limit, long offset, long propertyId);

        /// <summary>
        /// Takes the same search and property id as List but no paging arguments.
        /// </summary>
        int Count(string search, long propertyId);

        bool IsOwner(string username, long accountId);

        void AcceptanceTerms(string Username);

        ICollection<long> GetUsersIdWhoCanViewNotifies(long propertyId);
    }
}
