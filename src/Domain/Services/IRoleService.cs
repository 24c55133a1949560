/*
 * Role management. Create and update take a role name, a masterAccount flag and the acting
 * username, and each role's permissions and data fields are read and set by role id.
 */
using LorveNo.Domain.Models;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Threading.Tasks.Dataflow;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{
    public interface IRoleService
    {
        void Create(string roleName, bool masterAccount, string username);

        void Update(string roleName, long roleId, bool masterAccount, string username);

        void Delete(long id);

        ICollection<Role> GetAll();

        ICollection<RolePermission> GetPermissions(long id);

        void SetPermissions(long idRole, List<RolePermission> rolePermissions, string username);

        ICollection<DataField> GetFields(long id);

        void SetFields(long idRole, List<DataField> dataFields, string username);

        /// <summary>
        /// The DataTable listing is scoped by an owner account id.
        /// </summary>
        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long ownerAccountId);
    }
}
