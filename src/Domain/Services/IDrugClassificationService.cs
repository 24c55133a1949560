/*
 * Service operations for DrugClassification records keyed by an int id, with paged and DataTable
 * listings and a lookup by drug.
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
    public interface IDrugClassificationService
    {

        DrugClassification Create(DrugClassification DrugClassification);

        DrugClassification Update(DrugClassification DrugClassification);

        DrugClassification GetById(int id);

        ICollection<DrugClassification> List(string search, int lenght, long start);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest);

        void Delete(int id);

        /// <summary>
        /// Returns a DataTableResponseDTO without taking a DataTableRequestDTO, unlike
        /// ListDataTable.
        /// </summary>
        DataTableResponseDTO GetAllDTO();

        /// <summary>
        /// Takes a long drug id and returns a collection of DrugClassification.
        /// </summary>
        ICollection<DrugClassification> GetByDrugs(long drugsId);

    }
}
