/*
 * A single operation stores a UserNotify and returns it.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;

namespace LorveNo.Domain.Repository
{
    public interface IUserNotifyRepository
    {
        UserNotify Create(UserNotify userNotify);
    }
}
