/*
 * Declares storage access to gateways. Most reads are scoped by property, but the MAC address
 * lookup has no scope and returns a GatewayDTO rather than the Gateway entity.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IGatewayRepository
    {
        Gateway Create(Gateway gateway);
        Gateway Update(Gateway gateway);
        void Delete(long id);
        Gateway GetById(long id);
        /// <summary>
        /// Returns a DTO and takes no property id, unlike the other reads.
        /// </summary>
        GatewayDTO GetByMacAddress(string macAddress);
        /// <summary>
        /// Returns a collection rather than one gateway, so more than one match is possible.
        /// </summary>
        ICollection<Gateway> GetAllByName(string name, long propertyId);
        ICollection<Gateway> GetAll(long propertyId);
        ICollection<Gateway> List(string search, int limit, long offset, long propertyId);
    }
}
