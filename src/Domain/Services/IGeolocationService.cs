/*
 * Creates Geolocation points with a property name, looks up a Property by property id, area id and
 * username, and reads points by trajectory or the latest N per property.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Services
{
    public interface IGeolocationService
    {

        Geolocation Create(Geolocation geolocation, string propertyName);

        Property GetProperty(long propertyId, long areaId, string username);

        ICollection<Geolocation> GetGeoLocations(long trajectoryId);

        ICollection<Geolocation>  GetLastGeolocations(long NumberOfGeolocations, long PropertyId);
    }
}
