using LorveNo.Domain.Models;
using System.Collections.Generic;
using System.Linq;

namespace LorveNo.Domain.Knowlodge
{
    /// <summary>
    /// Steps of CB-SMoT stop detection. Positions carry their state in Geolocation.CBSmot:
    /// ClusterId -1 means no cluster, TimeIndex gives the time order, Speed is in metres per
    /// second.
    /// </summary>
    public static class CBSmotMethods
    {
        /// <summary>
        /// Grows a neighbourhood around p, backwards and forwards in time, over neighbours whose
        /// speed is at most speedLimit and that are in no cluster yet. It becomes cluster
        /// numCluster (ClusterId set, Visited true) when its mean speed is at most avgSpeed and it
        /// lasts at least minimumTime seconds; otherwise nothing changes. Returns whether it was
        /// accepted.
        /// </summary>
        public static bool limitedNeighborhood(List<Geolocation> geolocations, Geolocation p, int numCluster, double avgSpeed, int minimumTime, double speedLimit)
        {
            List<Geolocation> ordered = geolocations.OrderBy(g => g.CBSmot.TimeIndex).ToList();
            int position = ordered.IndexOf(p);
            int first = position, last = position;

            while (first > 0 && IsFree(ordered[first - 1], speedLimit))
            {
                first--;
            }
            while (last < ordered.Count - 1 && IsFree(ordered[last + 1], speedLimit))
            {
                last++;
            }

            List<Geolocation> neighborhood = ordered.GetRange(first, last - first + 1);
            double meanSpeed = neighborhood.Average(g => g.CBSmot.Speed);
            double duration = (neighborhood[neighborhood.Count - 1].DateTimeEvent - neighborhood[0].DateTimeEvent).TotalSeconds;
            if (meanSpeed > avgSpeed || duration < minimumTime)
            {
                return false;
            }

            foreach (Geolocation g in neighborhood)
            {
                g.CBSmot.ClusterId = numCluster;
                g.CBSmot.Visited = true;
            }
            return true;
        }

        /// <summary>
        /// Merges clusters that touch: when two positions next to each other in time belong to
        /// different clusters, the larger cluster id is replaced by the smaller one everywhere.
        /// Returns the same list.
        /// </summary>
        public static List<Geolocation> unifyClusters(List<Geolocation> geolocations)
        {
            List<Geolocation> ordered = geolocations.OrderBy(g => g.CBSmot.TimeIndex).ToList();
            for (int i = 1; i < ordered.Count; i++)
            {
                int previous = ordered[i - 1].CBSmot.ClusterId;
                int current = ordered[i].CBSmot.ClusterId;
                if (previous > -1 && current > -1 && previous != current)
                {
                    int keep = System.Math.Min(previous, current);
                    int drop = System.Math.Max(previous, current);
                    foreach (Geolocation g in ordered.Where(g => g.CBSmot.ClusterId == drop))
                    {
                        g.CBSmot.ClusterId = keep;
                    }
                }
            }
            return geolocations;
        }

        /// <summary>
        /// One ClusterPoints per cluster id, by ascending id, each with its positions in time
        /// order. Positions in no cluster are left out. idTrajectory is not used.
        /// </summary>
        public static List<ClusterPoints> createClusters(List<Geolocation> geolocations, int idTrajectory)
        {
            return geolocations
                .Where(g => g.CBSmot.ClusterId > -1)
                .GroupBy(g => g.CBSmot.ClusterId)
                .OrderBy(group => group.Key)
                .Select(group => new ClusterPoints
                {
                    ClusterId = group.Key,
                    Geolocations = group.OrderBy(g => g.CBSmot.TimeIndex).ToList()
                })
                .ToList();
        }

        /// <summary>
        /// A neighbour can join when it is slow enough and in no cluster yet.
        /// </summary>
        private static bool IsFree(Geolocation g, double speedLimit)
        {
            return g.CBSmot.Speed <= speedLimit && g.CBSmot.ClusterId == -1;
        }
    }
}
