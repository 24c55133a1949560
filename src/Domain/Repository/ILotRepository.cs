/*
 * Declares how lots are stored and read, scoped mostly by property. Weight updates and one
 * Association overload run on a caller-supplied NpgsqlConnection. Lots can be tied to animals by
 * id or by code, and to an area. Reporting comes in a paged form and a simplified form.
 */
using System.Collections.Generic;
using LorveNo.Domain.DTO.Reports;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Models;

namespace LorveNo.Domain.Repository
{
    public interface ILotRepository
    {
        Lot Create(Lot lot);
        Lot Update(Lot lot);
        /// <summary>
        /// Unlike Update, this takes the caller's connection, so a weight change can run with other
        /// writes on that connection.
        /// </summary>
        Lot UpdateWeight(Lot lot, Npgsql.NpgsqlConnection conn);
        void Delete(long id);
        Lot GetById(long id);
        string GetNameById(long id);
        /// <summary>
        /// Returns the Area linked to the lot id.
        /// </summary>
        Area GetAreaById(long id);
        ICollection<Lot> GetAll(long propertyId);
        ICollection<Lot> GetAllWithWeight(long propertyId);
        ICollection<Lot> List(string search, int limit, long offset, long propertyId);
        Lot GetByName(string name, long propertyId);
        Lot GetToReportById(long id);
        bool VerifyExist(Lot lot);
        /// <summary>
        /// Links an animal by id on the caller's connection; isNew is passed through as a flag.
        /// </summary>
        void Association(long idAnimal, long idLot, bool isNew, Npgsql.NpgsqlConnection conn);
        /// <summary>
        /// This overload identifies the animal by a string code and takes no connection.
        /// </summary>
        void Association(string code, long idLot, bool isNew);
        void AssociateArea(long idLot, long idArea);
        /// <summary>
        /// The paged form takes lenght and start; the simplified form takes only the filter and
        /// property.
        /// </summary>
        ICollection<LotReportDTO> Report(LotFilterReport filter, int lenght, long start, long propertyId);
        ICollection<LotReportDTO> SimplifiedReport(LotFilterReport filter, long propertyId);
    }
}
