/*
 * Declares storage for Supplement records. Every read takes an account id alongside its key, while
 * Delete takes only the record id.
 */
using LorveNo.Domain.Models;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Dynamic;
using System.Threading.Tasks.Dataflow;

namespace LorveNo.Domain.Repository
{
    public interface ISupplementRepository
    {

        Supplement Create(Supplement supplement);

        Supplement Update(Supplement supplement);

        Supplement GetById(long id, long accountId);

        Supplement GetByName(string name, long accountId);

        /// <summary>
        /// limit and offset page the search results, and offset is a long.
        /// </summary>
        ICollection<Supplement> List(string search, int limit, long offset, long accountId);

        void Delete(long id);

        ICollection<Supplement> GetAll(long accountId);

    }
}
