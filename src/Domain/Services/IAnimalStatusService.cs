/*
 * Service operations for AnimalStatus records take no account or property scope: CRUD, a paged
 * search, a DataTable listing and a listing limited by an active flag.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{
    public interface IAnimalStatusService
    {

        AnimalStatus Create(AnimalStatus animalStatus);

        AnimalStatus Update(AnimalStatus animalStatus);

        void Delete(long id);

        AnimalStatus GetById(long id);

        ICollection<AnimalStatus> List(string search, int lenght, long start);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest);

        ICollection<AnimalStatus> GetAll(bool OnlyActives);

    }
}
