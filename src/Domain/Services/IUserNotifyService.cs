/*
 * One asynchronous call takes a Notifies value and returns a Task.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using System.Threading.Tasks;

namespace LorveNo.Domain.Services
{
    public interface IUserNotifyService
    {
        Task Add(Notifies notifies);
    }
}
