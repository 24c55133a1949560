/*
 * Declares creation, lookup by id and per-property listing of NotifyGateway records.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Services
{
    public interface INotifyGatewayService
    {
        NotifyGateway Create(NotifyGateway notify);
        NotifyGateway GetById(long id);
        ICollection<NotifyGateway> GetAll(long propertyId);
    }
}
