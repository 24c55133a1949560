/*
 * Service operations for Supplement records with account-scoped reads, as in
 * ISupplementRepository, plus a DataTable listing. There is no lookup by name.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{
    public interface ISupplementService
    {

        Supplement Create(Supplement supplement);

        Supplement Update(Supplement supplement);

        Supplement GetById(long id , long accountId);

        ICollection<Supplement> List(string search, int lenght, long start, long accountId);

        ICollection<Supplement> GetAll(long accountId);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long accountId);

        void Delete(long id);
    }
}
