using LorveNo.Domain.Models;
using System.Collections.Generic;

namespace LorveNo.Domain.Knowlodge
{
    /// <summary>
    /// One stop found by CB-SMoT: its cluster id and its positions in time order.
    /// </summary>
    public class ClusterPoints
    {
        public int ClusterId { get; set; }
        public List<Geolocation> Geolocations { get; set; }
    }
}
