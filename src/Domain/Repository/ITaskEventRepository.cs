/*
 * Declares storage for TaskEvent records, lookups by EventDay, and queries keyed by a start date
 * that return TaskEventAppDTO lists for updated and deleted records.
 */
using LorveNo.Domain.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Dynamic;
using System.Threading.Tasks.Dataflow;
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Mobile;

namespace LorveNo.Domain.Repository
{
    public interface ITaskEventRepository
    {
        TaskEvent Create(TaskEvent taskEvent);

        TaskEvent Update(TaskEvent task);

        /// <summary>
        /// Takes only the id, so marking a task done needs no loaded TaskEvent.
        /// </summary>
        void UpdateTaskDone(long id);

        void Delete(long id);

        TaskEvent GetById(long id, long propertyId);
        ICollection<TaskEvent> GetAll(long eventDayId, long eventId);

        EventDay GetByEventDay(long eventDayId, long propertyId);

        /// <summary>
        /// This overload takes a date range, the User and a property id, and returns many EventDay
        /// values instead of one.
        /// </summary>
        ICollection<EventDay> GetByEventDay( DateTime startDate, DateTime endDate, User user, long propertyId);

        ICollection<TaskEventAppDTO> GetByLastUpdate(DateTime startDate, User userData, long propertyId);
        ICollection<TaskEventAppDTO> GetByLastDelete(DateTime startDate, User userData);

        ICollection<TaskUserDTO> GetAllbyUserId(long userId);

    }
}
