/*
 * Service operations for EventType records, with listings scoped by account id.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Threading.Tasks.Dataflow;
using Microsoft.AspNetCore.Localization.Routing;

namespace LorveNo.Domain.Services
{
    public interface IEventTypeService
    {
        EventType Create(EventType eventType);

        EventType Update(EventType eventType);

        void Delete(long id);

        /// <summary>
        /// The lookup takes an int id, while Delete takes a long.
        /// </summary>
        EventType GetById(int id);

        ICollection<EventType> List(string search, int lenght, long start, long accountId);

        /// <summary>
        /// Returns a collection, while GetAll returns a dictionary keyed by long for the same
        /// account.
        /// </summary>
        ICollection<EventType> GetAllFather(long accountId);

        IDictionary<long, EventType> GetAll(long accountId);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long accountId);

    }

}
