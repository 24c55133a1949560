/*
 * Declares create, update and delete for menu entries, plus a read of all entries keyed by long
 * id.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IMenuRepository
    {
        Menu Create(Menu menu);
        Menu Update(Menu menu);
        void Delete(long id);
        IDictionary<long, Menu> GetAll();
    }
}
