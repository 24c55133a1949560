using LorveNo.Domain.Models;

namespace LorveNo.Domain.Repository
{
    /// <summary>
    /// Device side of a notification.
    /// </summary>
    public interface INotifyDeviceRepository
    {
        NotifyDevice GetByNotifyId(long NotifyId);
    }
}
