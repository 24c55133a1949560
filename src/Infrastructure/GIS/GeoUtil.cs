using System;
using System.Collections.Generic;
using System.Linq;
using LorveNo.Domain.Models;

namespace LorveNo.Infrastructure.GIS
{
    /// <summary>
    /// Distances and orderings over positions; a Point holds X = longitude, Y = latitude in
    /// degrees.
    /// </summary>
    public static class GeoUtil
    {
        private const double EarthRadiusInMeters = 6371000;

        /// <summary>
        /// Great-circle distance by the haversine formula on a spherical Earth.
        /// </summary>
        public static double DistanceInMeters(Point p1, Point p2)
        {
            double lat1 = ToRadians(p1.Y);
            double lat2 = ToRadians(p2.Y);
            double dLat = lat2 - lat1;
            double dLon = ToRadians(p2.X - p1.X);

            double a = Math.Pow(Math.Sin(dLat / 2), 2) +
                       Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin(dLon / 2), 2);

            return 2 * EarthRadiusInMeters * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        /// <summary>
        /// A new list ordered by CBSmot.Speed, slowest first; equal speeds keep their order.
        /// </summary>
        public static List<Geolocation> SortBySpeed(List<Geolocation> geolocations)
        {
            return geolocations.OrderBy(g => g.CBSmot.Speed).ToList();
        }

        private static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180;
        }
    }
}
