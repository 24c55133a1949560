/*
 * Declares notification operations: create and update, marking notifications read by one id or by
 * a list of string ids, and fetching them per user.
 */
using System;
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Models;

namespace LorveNo.Domain.Services
{
    public interface INotifyService
    {
        LorveNo.Domain.Models.Notify Create(LorveNo.Domain.Models.Notify not);
        LorveNo.Domain.Models.Notify Update(LorveNo.Domain.Models.Notify not);
        NotifyDTO GetByUser(long userId);
        void UpdateRead(long notifyId, string username);
        void UpdateRead(List<string> notifyIds, string username);
        string Verify(string username, long accountId, long propertyId);
        /// <summary>
        /// This overload filters optionally by a date range and an alert type, with
        /// AlertDeviceEnum.All as the default; the other overload filters by a read flag and an id.
        /// </summary>
        ICollection<NotifyDTO> GetTop50GeoByUser(string username, long accountId, long propertyId, DateTime? initialDate = null, DateTime? finalDate = null, AlertDeviceEnum alertType = AlertDeviceEnum.All);
        ICollection<NotifyDTO> GetTop50GeoByUser(string username, bool? readed, int? id, long propertyId);
    }
}
