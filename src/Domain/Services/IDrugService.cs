/*
 * Service operations for Drug records keyed by an int id, with listings scoped by account id and a
 * DataTable report for one animal.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using System.Diagnostics.Tracing;
using System.Threading.Tasks.Dataflow;
using System.Collections.Generic;
using Microsoft.AspNetCore.Localization.Routing;
using System.Collections;

namespace LorveNo.Domain.Services
{
    public interface IDrugService
    {

        Drug Create(Drug Drug);

        Drug Update(Drug Drug);

        Drug GetById(int id);

        ICollection<Drug> GetAll(long accountId);

        ICollection<Drug> List(string search, int lenght, long start, long accountId);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long accountId);

        void Delete(int id);

        /// <summary>
        /// Pairs a DataTableRequestDTO with an animal id and a property id, unlike ListDataTable,
        /// which takes an account id.
        /// </summary>
        DataTableResponseDTO DrugReport(DataTableRequestDTO dtRequest, long animalId, long propertyId);

    }
}
