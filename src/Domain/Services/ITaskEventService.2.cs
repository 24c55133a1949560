/*
 * Declares task-event operations: create, update and delete, marking one task done, reading by id
 * or by event day, and listings since a start date, over an event-day range, and per user.
 */
using System;
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Mobile;
using LorveNo.Domain.Models;

namespace LorveNo.Domain.Services
{
    public interface ITaskEventService
    {
        TaskEvent Create(TaskEvent taskEvent, long propertyId, string username);
        TaskEvent Update(TaskEvent taskEvent, long propertyId, long accountId, string username);
        void UpdateTaskDone(long id, long propertyId, long accountId, string username);
        void Delete(long id, string username);

        TaskEvent GetById(long id, long propertyId);

        EventDay GetByEventDay(long eventDayId, long propertyId);

        /// <summary>
        /// Returns mobile TaskEventAppDTO items for a user, property and account, starting at
        /// startDate.
        /// </summary>
        ICollection<TaskEventAppDTO> GetByLastUpdate(DateTime startDate, User user,long propertyId, long accountId);

        ICollection<EventDay> GetByEventDay(DateTime startDate, DateTime endDate, User user, long propertyId);

        ICollection<TaskUserDTO> GetAllbyUser(string username);
    }
}
