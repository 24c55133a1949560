/*
 * Service operations for Gateway records. Listings are scoped by property id, and one lookup works
 * by MAC address.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.DTO.Reports;

namespace LorveNo.Domain.Services
{
    public interface IGatewayService
    {

        Gateway Create(Gateway gateway);

        Gateway Update(Gateway gateway);

        void Delete(long id);

        Gateway GetById(long id);

        /// <summary>
        /// Returns a GatewayDTO instead of the Gateway model that the other lookups return.
        /// </summary>
        GatewayDTO GetByMacAddress(string macAddress);

        ICollection<Gateway> List(string search, int lenght, long start, long propertyId);

        ICollection<Gateway> GetAll(long propertyId);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId);
    }
}
