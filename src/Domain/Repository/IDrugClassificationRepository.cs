/*
 * Declares create, update, delete and read access to drug classifications, keyed by int ids. It
 * also offers a lookup by drug and a bool existence check.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IDrugClassificationRepository
    {
        DrugClassification Create(DrugClassification DrugClassification);
        DrugClassification Update(DrugClassification DrugClassification);
        DrugClassification GetById(int id);
        ICollection<DrugClassification> List(string search, int limit, long offset);
        void Delete(int id);
        ICollection<DrugClassification> GetAll();
        /// <summary>
        /// The drug id is a long, while the classification ids here are int.
        /// </summary>
        ICollection<DrugClassification> GetByDrug(long drugId);
        /// <summary>
        /// Takes the whole object and answers only whether a matching entry exists.
        /// </summary>
        bool VerifyExist(DrugClassification drugClassification);
    }
}
