/*
 * Service operations for Georeferencing records. Save sits beside Create and Update with the same
 * signature.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{
    public interface IGeoreferencingService
    {
        Georeferencing Create(Georeferencing georeferencing);

        Georeferencing Update(Georeferencing georeferencing);

        Georeferencing Save(Georeferencing georeferencing);

        Georeferencing GetById(long id);

        ICollection<Georeferencing> List(string search, int lenght, long start);

        /// <summary>
        /// Takes only the DataTableRequestDTO, with no account or property scope.
        /// </summary>
        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest);

        void Delete(long id);

    }
}
