using LorveNo.Infrastructure.GIS;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorveNo.Domain.Models
{
    /// <summary>
    /// Track of one device on an animal: its date and positions in time order.
    /// </summary>
    public class Trajectory : EntryBaseModel
    {
        public Trajectory() { }

        /// <summary>
        /// Copies the positions into a new list; they are expected in time order.
        /// </summary>
        public Trajectory(ICollection<Geolocation> geolocations, long id)
        {
            Id = id;
            Geolocations = new List<Geolocation>(geolocations);
        }

        public long Id { get; set; }
        public string Description { get; set; }
        public DateTime? DateTrajectory { get; set; }
        public Animal Animal { get; set; }
        public Device Device { get; set; }
        public List<Geolocation> Geolocations { get; set; }

        /// <summary>
        /// Gives each position fresh clustering state: no cluster (-1), not visited, its index in
        /// the list as time index, speed 0.
        /// </summary>
        public void SetDefaultValuesToGeolocations()
        {
            for (int i = 0; i < Geolocations.Count; i++)
            {
                Geolocations[i].CBSmot = new CBSmot
                {
                    ClusterId = -1,
                    Visited = false,
                    TimeIndex = i,
                    Speed = 0
                };
            }
        }

        /// <summary>
        /// Speed of each position in metres per second: distance over time to the next position
        /// (the last one uses the previous). Two positions at the same time give speed 0; a single
        /// position keeps speed 0. Needs SetDefaultValuesToGeolocations first.
        /// </summary>
        public void CalculateSpeedOfPoints()
        {
            int count = Geolocations.Count;
            for (int i = 0; i < count && count > 1; i++)
            {
                Geolocation point = Geolocations[i];
                Geolocation neighbour = i < count - 1 ? Geolocations[i + 1] : Geolocations[i - 1];
                double seconds = Math.Abs((neighbour.DateTimeEvent - point.DateTimeEvent).TotalSeconds);
                point.CBSmot.Speed = seconds > 0
                    ? GeoUtil.DistanceInMeters(point.Coordinate, neighbour.Coordinate) / seconds
                    : 0;
            }
        }

        /// <summary>
        /// Mean of the positions' speeds; 0 without positions.
        /// </summary>
        public double MeanSpeed()
        {
            return Geolocations.Count == 0 ? 0 : Geolocations.Average(g => g.CBSmot.Speed);
        }
    }
}
