/*
 * Runs the CB-SMOT clustering over one stored trajectory and returns the clusters of geolocations
 * it finds. ApplyCbSmot loads the points and lets Trajectory fill in defaults and per-point
 * speeds. It then turns the two ratio arguments into absolute speed thresholds based on the
 * trajectory's mean speed and passes them to cbSmotAlgorithm. That method seeds neighborhoods from
 * speed-sorted points through CBSmotMethods, merges the clusters and builds the result. A text
 * summary of the run and of each cluster's time indexes is written to the console before the
 * result is returned.
 */
using LorveNo.Domain.Models;
using LorveNo.Domain.Services;
using LorveNo.Domain.Repository;
using System;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Text;
using LorveNo.Domain.Knowlodge;
using System.Linq;
using LorveNo.Infrastructure.GIS;
using TimeZoneNames;

namespace LorveNo.Domain.Services.Implementation
{
    public class KnowlodgeService : IKnowlodgeService
    {
        private readonly ILogger _logger;
        private readonly IGeolocationRepository _geolocationRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public KnowlodgeService(
            ILogger<KnowlodgeService> logger, 
            IGeolocationRepository geolocationRepository,
            IStringLocalizer<ServiceResource> localizer
            )
        {
            _logger = logger;
            _geolocationRepository = geolocationRepository;
            _localizer = localizer;
        }

        public List<ClusterPoints> ApplyCbSmot(int trajectoryId, int minimumTime, double maxAvgSpeed, double maxSpeed)
        {
            _logger.LogDebug("enter in: void ApplyCbSmot(int trajectoryId, int minimumTime, double maxAvgSpeed, double maxSpeed)");
            _logger.LogDebug("trajectoryId: [{0}]", trajectoryId);
            _logger.LogDebug("minimumTime: [{0}]", minimumTime);
            _logger.LogDebug("maxAvgSpeed: [{0}]", maxAvgSpeed);
            _logger.LogDebug("maxSpeed: [{0}]", maxSpeed);
            Console.Write("Iniciando execução do CB-SMOT...\n");
            ///1 - Obter os pontos da trajetória
            Trajectory trajectory = new Trajectory(_geolocationRepository.GetGeoLocations(trajectoryId, true), trajectoryId);
            // 2 - Preencher alguns valores necessários caso eles estejam com o valor padrão.
            trajectory.SetDefaultValuesToGeolocations();
            ///3 - Preencher a velocidade ao estilo CB-SMOT
            trajectory.CalculateSpeedOfPoints();
            ///4 - Calcular a média da velocidade dos pontos da trajetória e multiplicar pela relação passada por parâmetro
            double meanSpped = trajectory.MeanSpeed();
            // The ratios are multiplied by the measured mean. With a mean of 2.0, maxAvgSpeed 0.5
            // gives an inner threshold of 1.0 and maxSpeed 1.5 gives an outer limit of 3.0.
            double meanSpeedIn = meanSpped * maxAvgSpeed;
            double meanSpeedOut = meanSpped * maxSpeed;

            //5 - Aplicar o CB-SMOT
            List<ClusterPoints> cbsmotResult = cbSmotAlgorithm(trajectoryId, trajectory.Geolocations, minimumTime, meanSpeedIn, meanSpeedOut);

            // The report is only printed; the returned clusters do not depend on it.
            StringBuilder s = new StringBuilder();

            s.Append("\nNúmero de Pontos de Trajetória: " + trajectory.Geolocations.Count.ToString() + "\n\n");

            s.Append("Velocidade Média da Trajetória: " + meanSpped.ToString() + "\n");
            s.Append("Velocidade Média: " + meanSpeedIn.ToString() + "\n");
            s.Append("Limite velocidade: " + meanSpeedOut.ToString() + "\n");
            s.Append("Tempo Mínimo em Segundos: " + minimumTime.ToString() + "\n\n");

            int i, countClusters = cbsmotResult.Count;
            int j, countPoints;
            ClusterPoints cluster = null;
            s.Append("Número de Clusters: " + countClusters.ToString() + "\n");

            Geolocation geo = null;
            // Each cluster lists the CBSmot.TimeIndex of every point it holds, in the order the
            // cluster stores them.
            for (i = 0; i < countClusters; i++)
            {
                cluster = cbsmotResult[i];
                s.Append("Cluster id: " + cluster.ClusterId.ToString() + "\n");
                countPoints = cluster.Geolocations.Count;
                for (j = 0; j < countPoints; j++)
                {
                    geo = cluster.Geolocations[j];
                    s.Append("Coordinate Time Index: " + geo.CBSmot.TimeIndex.ToString() + "\n");
                }
                s.Append("\n");
            }




            Console.Write(s.ToString());

            return cbsmotResult;
        }


        /// <summary>
        /// Points are visited in the order GeoUtil.SortBySpeed returns them, but
        /// limitedNeighborhood receives the full unsorted list to search.
        /// </summary>
        private List<ClusterPoints> cbSmotAlgorithm(int idTrajectory, List<Geolocation> Geolocations, int minimumTime, double avgSpeed, double speedLimit)
        {
            List<Geolocation> sortedBySpeed = GeoUtil.SortBySpeed(Geolocations);

            Geolocation p = null;
            int numCluster = 1, i, countPointsSort = sortedBySpeed.Count;

            for (i = 0; i < countPointsSort; i++)
            {
                p = sortedBySpeed[i];
                // Only a point whose ClusterId is still -1 starts a search. numCluster starts at 1
                // and advances only when limitedNeighborhood returns true, so a failed attempt
                // leaves the same id for the next search.
                if (p.CBSmot.ClusterId == -1)
                {
                    if(CBSmotMethods.limitedNeighborhood(Geolocations, p, numCluster, avgSpeed, minimumTime, speedLimit))
                        numCluster++;
                }
            }

            // Merging runs only after every seed has been tried. createClusters then groups the
            // merged points under the trajectory id.
            Geolocations = CBSmotMethods.unifyClusters(Geolocations);
            return CBSmotMethods.createClusters(Geolocations, idTrajectory);
        }
    }
}
