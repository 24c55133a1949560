/*
 * Declares upkeep of Pelage records: create, update, delete by int id, full and paged listing, a
 * DataTables listing, and lookup by subspecies id.
 */
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{


    using System.Collections.Generic;

    using LorveNo.Domain.Models;

    public interface IPelageService
    {
        Pelage Create(Pelage pelage);

        Pelage Update(Pelage pelage);

        ICollection<Pelage> GetAll();

        Pelage GetById(int id);

        ICollection<Pelage> List(string search, int lenght, long start);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest);

        void Delete(int id);


        ICollection<Pelage> GetBySubspecies(int subSpecieId);

    }
}
