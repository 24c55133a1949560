/*
 * Declares property upkeep, with delete and listings scoped by account id, and listings by
 * username as models or as PropertyDTO. It also covers lookups of georeferencing, timezones by
 * language code, and a property's UTC offset.
 */
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;

namespace LorveNo.Domain.Services
{
    public interface IPropertyService
    {
        Property Create(Property property);
        Property Update(Property property);
        void Delete(long id, long accountId);
        Property GetById(long id);
        ICollection<Property> List(string search, int lenght, long start, long accountId);
        ICollection<Property> GetAll(string username);
        ICollection<PropertyDTO> GetAllDTO(string username);
        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long accountId);
        Georeferencing GetGeoreferencingById(long id);
        ICollection<Timezone> GetTimezones(string languageCode);
        int GetOffsetUTCById(long propertyId);
    }
}
