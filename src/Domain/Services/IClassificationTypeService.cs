/*
 * Service operations for ClassificationType records keyed by an int id. The paged and DataTable
 * listings take an AccountId, while GetAll takes only an active flag.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{
    public interface IClassificationTypeService
    {

        ClassificationType Create(ClassificationType classificationType);

        ClassificationType Update(ClassificationType classificationType);

        ClassificationType GetById(int id);

        ICollection<ClassificationType> List(string search, int lenght, long start, long AccountId);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long AccountId);

        void Delete(int id);

        ICollection<ClassificationType> GetAll(bool OnlyActives);

    }
}
