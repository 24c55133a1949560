/*
 * Create, update, reads and delete for People. Delete takes the whole entity rather than an id.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{
    public interface IPeopleService
    {
        People Create(People people);

        People Update(People people);

        People GetById(long id);

        ICollection<People> GetAll();

        void Delete(People property);
    }
}
