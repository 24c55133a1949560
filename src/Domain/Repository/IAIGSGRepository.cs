/*
 * Creates a record from a property code, serial number, date-time and geolocation, all passed as
 * strings.
 */
using System;

namespace LorveNo.Domain.Repository
{
public interface IAIGSGRepository
    {
        void Create(String propertyCode, String serialNumber, String dateTime, String geolocation);
    }
}
