/*
 * Declares creation of device notifications and lookup by the id of the notification they belong
 * to.
 */
using LorveNo.Domain.Models;

namespace LorveNo.Domain.Repository
{
    public interface INotifyDeviceRepository
    {
        NotifyDevice Create(NotifyDevice notify);
        NotifyDevice GetByNotifyId(long NotifyId);
    }
}
