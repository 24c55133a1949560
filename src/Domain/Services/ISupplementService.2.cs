/*
 * Declares upkeep of supplements scoped by account id, a per-account listing of supplement types,
 * and a DataTables report.
 */
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{
    using System.Collections.Generic;

    using LorveNo.Domain.Models;

    public interface ISupplementService
    {
        Supplement Create(Supplement supplement);

        Supplement Update(Supplement supplement);

        Supplement GetById(long id, long accountId);

        /// <summary>
        /// The report takes a DataTables request plus the ids of one animal and its property.
        /// </summary>
        DataTableResponseDTO SupplementReport(DataTableRequestDTO dtRequest, long animalId, long propertyId);


        ICollection<Supplement> List(string search, int lenght, long start, long accountId);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long accountId);

        void Delete(int id);

        ICollection<Models.SupplementType> GetAllSupplementType(long accountId);

        ICollection<Supplement> GetAll(long accountId);
    }
}
