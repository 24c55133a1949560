/*
 * A single read returns all SupplementType records for one account id.
 */
using LorveNo.Domain.Models;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Dynamic;
using System.Threading.Tasks.Dataflow;

namespace LorveNo.Domain.Repository
{
    public interface ISupplementTypeRepository
    {
        ICollection<SupplementType> GetAll(long accountId);
    }
}
