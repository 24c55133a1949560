/*
 * Create, update and delete for Menu records, plus a full listing returned as a dictionary keyed
 * by long.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Common.ListObjects;
using LorveNo.Domain.DTO.Parameters;
using LorveNo.Domain.Models;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Threading.Tasks.Dataflow;

namespace LorveNo.Domain.Services
{
    public interface IMenuService
    {
        Menu Create(Menu Menu);

        Menu Update(Menu Menu);

        void Delete(long id);

        IDictionary<long, Menu> GetAll();

    }



}
