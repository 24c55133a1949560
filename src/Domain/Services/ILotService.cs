/*
 * Service operations for Lot records. Create and update take a username, listings are scoped by a
 * property id, animals are associated with a lot by id or code, lot area history is recorded, and
 * reports return LotReportDTO rows or a ReportFile.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.DTO.Reports;

namespace LorveNo.Domain.Services
{
    public interface ILotService
    {

        Lot Create(Lot lot, string username);

        Lot Update(Lot lot, string username);

        void Delete(long id);

        Lot GetById(long id);

        ICollection<Lot> List(string search, int lenght, long start, long propertyId);

        ICollection<Lot> GetAll(long propertyId);

        ICollection<Lot> GetAllWithWeight(long propertyId);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId);

        /// <summary>
        /// The overloads differ: this one takes an animal id and a username, and the other takes a
        /// string code and no username.
        /// </summary>
        void Association(long idAnimal, long idLot, bool isNew, string username);
        void Association(string code, long idLot, bool isNew);

        void CreateHistoryLotArea(long idLot, long idArea, string username);

        ICollection<LotReportDTO> Report(LotFilterReport filter, int lenght, long start, long propertyId);

        ReportFile DownloadReport(LotFilterReport filter, int downloadType, long propertyId);
    }

}
