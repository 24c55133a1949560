/*
 * Service operations for PermissionType records keyed by an int id, with a paged search and a
 * DataTable listing but no account or property scope.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Threading.Tasks.Dataflow;

namespace LorveNo.Domain.Services
{
    public interface IPermissionTypeService
    {

        PermissionType Create(PermissionType PermissionType);

        PermissionType Update(PermissionType PermissionType);

        PermissionType GetById(int id);

        ICollection<PermissionType> List(string search, int lenght, long start);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest);

        void Delete(int id);

    }
}
