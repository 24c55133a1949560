/*
 * Contract for storing and querying addresses: create, update, fetch by id or all, delete by id,
 * and list a property's addresses by active flag.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
public interface IAddressRepository
    {
        Address Create(Address address);
        Address Update(Address address);
        Address GetById(long id);
        ICollection<Address> GetAll();
        void Delete(long id);
        ICollection<Address> GetAllByPropertyId(long propertyId, bool active);
        ICollection<Address> GetAllActiveByPropertyId(long propertyId);
    }
}
