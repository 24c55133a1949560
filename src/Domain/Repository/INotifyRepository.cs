/*
 * Declares access to user notifications. It covers create and update, marking a notification read
 * for a user, the users who receive a property's alerts, two filtered reads of up to fifty geo
 * notifications, and a paged list. Reads are scoped by user and property.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Models;
using System;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface INotifyRepository
    {
        Notify Create(Notify notify);
        Notify Update(Notify notify);
        /// <summary>
        /// Takes both the notification id and the user id.
        /// </summary>
        void UpdateRead(long id, long userId);
        NotifyDTO GetByUser(long UserId);
        /// <summary>
        /// Returns a concrete List of UserEmail rather than an ICollection.
        /// </summary>
        List<UserEmail> GetUsersReceiveAlerts(long propertyId);
        /// <summary>
        /// Both overloads share a name: this one filters by a nullable read flag and a nullable int
        /// id.
        /// </summary>
        ICollection<NotifyDTO> GetTop50GeoByUser(long UserId, bool? Readed, int? id, long propertyId);
        /// <summary>
        /// This overload filters by account, an optional date window and an AlertDeviceEnum type.
        /// </summary>
        ICollection<NotifyDTO> GetTop50GeoByUser(long userId, long accountId, long propertyId, DateTime? initialDate, DateTime? finalDate, AlertDeviceEnum alertType);
        ICollection<NotifyListDTO> List(string search, int limit, long offset, long propertyId, long userId);
    }
}
