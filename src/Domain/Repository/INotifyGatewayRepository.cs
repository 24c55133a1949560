/*
 * Declares creation of gateway notifications, plus lookup by id and a list per property.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface INotifyGatewayRepository
    {
        NotifyGateway Create(NotifyGateway notify);
        NotifyGateway GetById(long Id);
        ICollection<NotifyGateway> GetAll(long propertyId);
    }
}
