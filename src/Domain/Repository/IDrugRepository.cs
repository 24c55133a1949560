/*
 * Declares storage access to drugs, with int ids and account-scoped listing. It also offers a bool
 * existence check on a whole Drug.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IDrugRepository
    {
        Drug Create(Drug Drug);
        Drug Update(Drug Drug);
        Drug GetById(int id);
        /// <summary>
        /// GetAll and List are scoped by account id, while GetById and Delete take only the int id.
        /// </summary>
        ICollection<Drug> GetAll(long accountId);
        ICollection<Drug> List(string search, int limit, long offset, long accountId);
        void Delete(int id);
        bool VerifyExist(Drug drug);
    }
}
