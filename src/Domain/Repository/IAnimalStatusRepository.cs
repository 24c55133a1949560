/*
 * Contract for managing animal statuses: create, update, get by id, page with a search, list all
 * or only active ones, delete, and check whether a status already exists.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
public interface IAnimalStatusRepository
    {
        AnimalStatus Create(AnimalStatus animalStatus);
        AnimalStatus Update(AnimalStatus animalStatus);
        AnimalStatus GetById(long id);
        ICollection<AnimalStatus> List(string search, int limit, long offset);
        ICollection<AnimalStatus> GetAll(bool OnlyActives);
        void Delete(long id);
        bool VerifyExist(AnimalStatus status);
    }
}
