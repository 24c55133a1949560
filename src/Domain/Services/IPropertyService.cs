/*
 * Create, update, lookup, listing and delete for Property records. Delete takes the whole Property
 * rather than an id.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{
    public interface IPropertyService
    {
        Property Create(Property property);

        Property Update(Property property);

        Property GetById(long propertyId);

        ICollection<Property> GetAll();

        void Delete(Property property);
    }
}
