/*
 * Declares one read, which returns the PropertyForwarder for a property id.
 */
using LorveNo.Domain.Models;

namespace LorveNo.Domain.Repository
{
    public interface IPropertyForwarderRepository
    {
        PropertyForwarder GetByPropertyId(long propertyId);
    }
}
