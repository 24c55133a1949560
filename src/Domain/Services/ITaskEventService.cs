/*
 * Service-level TaskEvent operations that match ITaskEventRepository member for member, plus
 * TaskEventApi, which takes a TaskEventApiDTO and a user id.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Mobile;
using System;

namespace LorveNo.Domain.Services
{
    public interface ITaskEventService
    {
        TaskEvent Create(TaskEvent taskEvent);

        TaskEvent Update(TaskEvent task);

        void UpdateTaskDone(long id);

        void Delete(long id);
        
        TaskEvent GetById(long id, long propertyId);
        ICollection<TaskEvent> GetAll(long eventDayId, long eventId);

        EventDay GetByEventDay(long eventDayId, long propertyId);

        ICollection<EventDay> GetByEventDay( DateTime startDate, DateTime endDate, User user, long propertyId);

        ICollection<TaskEventAppDTO> GetByLastUpdate(DateTime startDate, User userData, long propertyId);
        /// <summary>
        /// Unlike GetByLastUpdate, this query takes no property id.
        /// </summary>
        ICollection<TaskEventAppDTO> GetByLastDelete(DateTime startDate, User userData);

        void TaskEventApi(TaskEventApiDTO taskEventApis, long userId);

        ICollection<TaskUserDTO> GetAllbyUserId(long userId);
    }
}
