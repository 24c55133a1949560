/*
 * Declares create, update, delete and read access to classifications. Ids here are int rather than
 * long, so callers holding long ids must convert them.
 */
using LorveNo.Domain.Enums;
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IClassificationRepository
    {
        Classification Create(Classification classification);
        Classification Update(Classification classification);
        Classification GetById(int id);
        ICollection<Classification> GetAll();
        /// <summary>
        /// Filters classifications by a GenderEnum value instead of an id.
        /// </summary>
        ICollection<Classification> GetAllByGender(GenderEnum gender);
        /// <summary>
        /// Takes a search text with a limit and an offset for paging, and has no property or
        /// account scope.
        /// </summary>
        ICollection<Classification> List(string search, int limit, long offset);
        void Delete(int id);
       
    }
}
