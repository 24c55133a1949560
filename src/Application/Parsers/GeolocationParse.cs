/*
 * Converts a device geolocation DTO into a Geolocation model. Longitude goes into the point's X
 * and latitude into its Y, and the result is linked to a new Animal whose Device carries only the
 * DTO's Id.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Models;
using System;
using System.Globalization;

namespace LorveNo.Application.Parsers
{
public static class GeolocationParse
    {
        public static Geolocation ParseDTO(GeolocationDeviceDTO geolocationDevice)
        {

            return new Geolocation()
            {
                Coordinate = new Point
                {
                    X = geolocationDevice.Longitude,
                    Y = geolocationDevice.Latitude
                },
                DateTimeEvent = DateTime.ParseExact(geolocationDevice.Timestamp, "ddMMyyyyHHmmssff", CultureInfo.InvariantCulture),
                BatteryPercentage = Convert.ToInt32(geolocationDevice.Battery),
                Animal = new Animal()
                {
                    Device = new Device()
                    {
                        Code = geolocationDevice.Id
                    }
                }
            };
        }
    }
}
