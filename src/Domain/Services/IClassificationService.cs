/*
 * Service operations for Classification records keyed by an int id, with plain, gender-filtered,
 * paged and DataTable listings.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Enums;

namespace LorveNo.Domain.Services
{
    public interface IClassificationService
    {

        Classification Create(Classification classification);

        Classification Update(Classification classification);

        Classification GetById(int id);

        ICollection<Classification> GetAll();

        /// <summary>
        /// Filters by GenderEnum, unlike IAnimalService.GetClassificationWeightAverage, which takes
        /// gender as an int.
        /// </summary>
        ICollection<Classification> GetAllByGender(GenderEnum gender);

        ICollection<Classification> List(string search, int lenght, long start);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest);

        void Delete(int id);

    }
}
