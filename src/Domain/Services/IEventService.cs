/*
 * Service operations for Event records. Creation takes the acting User, deletion and day
 * cancellation take a property id and a username, and a date-range listing is keyed by long id.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Threading.Tasks.Dataflow;
using System;
using Microsoft.AspNetCore.Localization.Routing;

namespace LorveNo.Domain.Services
{
    public interface IEventService
    {
        Event Create(Event eventt, User user);

        Event Update(Event eventt);

        void Delete(long id, long propertyId, string username);

        /// <summary>
        /// Returns a dictionary keyed by long rather than a collection.
        /// </summary>
        IDictionary<long, Event> List(DateTime startDate, DateTime endDate, long propertyId);

        Event GetById(long id, long propertyId);

        void CancelEventDay(long id, long propertyId, string username );
    }
}
