/*
 * Declares create, update, delete and read access to classification types, keyed by int ids. It
 * also offers a bool existence check that callers can run before writing.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IClassificationTypeRepository
    {
        ClassificationType Create(ClassificationType classificationType);
        ClassificationType Update(ClassificationType classificationType);
        ClassificationType GetById(int id);
        /// <summary>
        /// Unlike GetAll, this paged search is scoped by an account id.
        /// </summary>
        ICollection<ClassificationType> List(string search, int limit, long offset, long accountId);
        void Delete(int id);
        /// <summary>
        /// OnlyActives is a flag that narrows the result to active entries.
        /// </summary>
        ICollection<ClassificationType> GetAll(bool OnlyActives);
        /// <summary>
        /// Takes a whole ClassificationType rather than an id and answers only yes or no.
        /// </summary>
        bool VerifyExist(ClassificationType type);
    }
}
