/*
 * Service operations for Permission records with paged and DataTable listings.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Threading.Tasks.Dataflow;

namespace LorveNo.Domain.Services
{
    public interface IPermissionService
    {
        Permission Create(Permission Permission);

        Permission Update(Permission Permission);

        /// <summary>
        /// Delete is overloaded on long and int. A call with an int argument binds to Delete(int),
        /// and a long argument binds to Delete(long).
        /// </summary>
        void Delete(long id);

        Permission GetById(int id);

        ICollection<Permission> List(string search, int lenght, long start);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest);

        void Delete(int id);

    }
}
