/*
 * Service operations for Address records: create, update, fetch by id, list all, delete, and
 * listings by property id.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{
    public interface IAddressService
    {
        Address Create(Address address);
        Address Update(Address address);
        Address GetById(long id);
        ICollection<Address> GetAll();
        void Delete(long id);
        /// <summary>
        /// Takes an explicit active flag, whereas GetAllActiveByPropertyId has no flag.
        /// </summary>
        ICollection<Address> GetAllByPropertyId(long propertyId, bool active);
        ICollection<Address> GetAllActiveByPropertyId(long propertyId);
    }
}
