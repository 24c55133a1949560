/*
 * Handles trajectory queries, report and backup downloads, and per-trajectory movement indicators
 * for the animals being tracked. Every public method logs its inputs and result at debug level and
 * passes data access to the trajectory, geolocation or access-control repositories. Each one turns
 * a RepositoryException into a ServiceException with a Portuguese message; any other exception
 * goes through unchanged. The report methods build a localized Excel or PDF stream and copy it
 * into a ReportFile. The indicator and advanced-search methods walk each trajectory's geolocations
 * in the order the repository returns them, then measure distances with GeoUtil or choose which
 * geolocation query fills each trajectory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LorveNo.Domain.DTO;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using LorveNo.Domain.Report;
using LorveNo.Domain.Report.Pdf;
using LorveNo.Domain.Services;
using LorveNo.Domain.DTO.Indicator;
using LorveNo.Infrastructure.GIS;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace LorveNo.Domain.Services.Implementation
{
    /// <summary>
    /// Keeps no mutable state of its own beyond the injected dependencies, so each call depends
    /// only on its arguments and what the repositories return.
    /// </summary>
    public class TrajectoryService : BaseService, ITrajectoryService
    {
        /// <summary>
        /// The constructor receives an ILogger&lt;AreaService&gt;, so entries written through this
        /// field show up under the AreaService logging category, not under TrajectoryService.
        /// </summary>
        private readonly ILogger _logger;
        private readonly ITrajectoryRepository _trajectoryRepository;
        private readonly IGeolocationRepository _geolocationRepository;
        private readonly IUserAccessControlRepository _userAccessControlRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public TrajectoryService(ILogger<AreaService> logger,
            ITrajectoryRepository trajectoryRepository,
            IGeolocationRepository geolocationRepository,
            IUserAccessControlRepository userAccessControlRepository,
            IStringLocalizer<ServiceResource> localizer)
        {
            // Dependencies are stored as given, with no null checks, so a missing registration
            // only shows up when a method first uses that field.
            _logger = logger;
            _trajectoryRepository = trajectoryRepository;
            _geolocationRepository = geolocationRepository;
            _userAccessControlRepository = userAccessControlRepository;
            _localizer = localizer;
        }

        /// <summary>
        /// The username only matters for the access check: it is turned into a date limit, and that
        /// limit, not the user, goes to the repository query along with the paging and search
        /// arguments.
        /// </summary>
        public ICollection<Trajectory> List(string search, string filter, int lenght, long start, long propertyId, string username)
        {
            _logger.LogDebug("enter in: Area List(string search, string filter, int lenght, long start, long propertyId, string username)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("filter: [{0}]", filter);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("username: [{0}]", username);

            ICollection<Trajectory> result;
            try
            {
                // The limit is looked up again on every call, so changes to a user's access apply
                // to the next listing. The nullable value is passed on unchanged, which leaves the
                // meaning of null to the repository.
                DateTime? trajectoryDatetimeLimit = _userAccessControlRepository.GetDateTrajectoryAccessLimit(username);
                result = _trajectoryRepository.List(search, filter, lenght, start, propertyId, trajectoryDatetimeLimit);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar trajet&oacute;rias", ex);
            }

            _logger.LogDebug("exit: ICollection<Trajectory> List(string search, int lenght, long start, long propertyId, long userId)");
            _logger.LogDebug("return: [{0}]", result);
            return result;
        }

        /// <summary>
        /// Builds a paged table response on top of List. The request's Search, Filter, Length and
        /// Start become that method's arguments, and Draw is echoed back unchanged so the caller
        /// can match the response to its request.
        /// </summary>
        public DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId, string username)
        {
            _logger.LogDebug("enter in: DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId, string username)");
            _logger.LogDebug("dtRequest: [{0}]", dtRequest);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("username: [{0}]", username);

            var dataTableResponseDTO = new DataTableResponseDTO
            {
                Draw = dtRequest.Draw
            };

            try
            {

                // Any ServiceException raised inside List is not a RepositoryException, so it goes
                // past the catch below unchanged rather than being wrapped a second time.
                dataTableResponseDTO.Data = List(dtRequest.Search, dtRequest.Filter, dtRequest.Length, dtRequest.Start, propertyId, username);

                // The casts require the repository to return a List<Trajectory>; any other
                // ICollection would throw InvalidCastException, which this catch does not handle.
                if (dataTableResponseDTO.Data != null && ((List<Trajectory>)dataTableResponseDTO.Data).Count > 0)
                {
                    // The total filtered count comes from the Count property of the first returned
                    // trajectory, not from the number of rows on this page, so every row is
                    // expected to carry the same overall total.
                    dataTableResponseDTO.RecordsFiltered = ((List<Trajectory>)dataTableResponseDTO.Data)[0].Count;
                }
                else
                {
                    // An empty or null page gives zero records, and with a positive Length that
                    // gives zero pages.
                    dataTableResponseDTO.RecordsFiltered = 0;
                }
                // Example: 45 filtered records with Length 10 gives 4.5, rounded up to 5 pages.
                // Length must be positive; 0 gives Infinity or NaN, and Convert.ToInt32 throws
                // OverflowException on either.
                dataTableResponseDTO.PagesTotal = Convert.ToInt32(
                    Math.Ceiling((double)dataTableResponseDTO.RecordsFiltered / (double)dtRequest.Length));
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar as trajet&oacute;rias", ex);
            }

            _logger.LogDebug("exit: DataTableResponse ListDataTable(DataTableRequest dtRequest, long propertyId, string username)");
            _logger.LogDebug("return: [{0}]", dataTableResponseDTO);
            return dataTableResponseDTO;
        }

        /// <summary>
        /// Returns the repository's trajectories for the property as they are, with no user access
        /// limit applied, unlike List.
        /// </summary>
        public ICollection<Trajectory> GetAll(long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Trajectory> GetAll(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<Trajectory> result;
            try
            {
                result = _trajectoryRepository.GetAll(propertyId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro recuperar os dados das trajetória", ex);
            }

            _logger.LogDebug("exit: ICollection<Trajectory> GetAll(long propertyId)");
            _logger.LogDebug("return: [{0}]", result);
            return result;
        }

        /// <summary>
        /// Pass-through to the repository for a device; whatever the returned trajectories hold
        /// comes entirely from that query.
        /// </summary>
        public ICollection<Trajectory> GetAllTrajectoryDatesFromDevice(long deviceId)
        {
            _logger.LogDebug("enter in: ICollection<Trajectory> GetAllTrajectoryDatesFromDevice(long deviceId)");
            _logger.LogDebug("deviceId: [{0}]", deviceId);

            ICollection<Trajectory> result;
            try
            {
                result = _trajectoryRepository.GetAllTrajectoryDatesFromDevice(deviceId);
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro recuperar os dados das trajetória", ex);
            }

            _logger.LogDebug("exit: ICollection<Trajectory> GetAllTrajectoryDatesFromDevice(long deviceId)");
            _logger.LogDebug("return: [{0}]", result);
            return result;
        }

        /// <summary>
        /// Any downloadType other than the Excel enum value, including unknown numbers, produces
        /// the PDF report. The language must be a culture name that CultureInfo accepts; otherwise
        /// the CultureNotFoundException it throws is not caught here.
        /// </summary>
        public ReportFile DownloadReport(long trajectoryId, int downloadType, string language)
        {
            _logger.LogDebug("enter in:  ReportFile DownloadReport(long trajectoryId, int downloadType, string language)");
            _logger.LogDebug("trajectoryId: [{0}]", trajectoryId);
            _logger.LogDebug("downloadType: [{0}]", downloadType);
            _logger.LogDebug("language: [{0}]", language);

            byte[] reportBytes = null;
            MemoryStream reportBytesOfAnimal = null;
            ReportFile reportFile = null;

            try
            {
                if (downloadType == (int)DownloadTypeEnum.Excel)
                {
                    // The Excel report gets only the localizer, so all of its data comes from the
                    // geolocation list passed to CreateExcelDoc.
                    var trajectoryXlsReport = new TrajectoryReportExcel(_localizer.WithCulture(new CultureInfo(language)));
                    reportBytesOfAnimal = trajectoryXlsReport.CreateExcelDoc(_geolocationRepository.GetGeoLocations(trajectoryId, true));
                }
                else
                {
                    // The PDF report also receives both repositories, along with the trajectory
                    // id, so it can look up more data itself while it renders.
                    var trajectoryPdfReport = new TrajectoryReportPdf(_localizer.WithCulture(new CultureInfo(language)), 
                        _geolocationRepository, 
                        _trajectoryRepository);
                    reportBytesOfAnimal = trajectoryPdfReport.CreateReport(_geolocationRepository.GetGeoLocations(trajectoryId, true), trajectoryId);
                }

                // The stream is rewound and then copied whole into the byte array that becomes the
                // file content.
                reportBytesOfAnimal.Seek(0, SeekOrigin.Begin);
                reportBytes = reportBytesOfAnimal.ToArray();
                // The file name comes from the injected localizer, not the culture built from the
                // language parameter, so it follows the current UI culture while the report body
                // follows the requested language.
                reportFile = new ReportFile { Data = reportBytes, Name = _localizer["report.rawdata.title"] };

            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar as coordenadas de uma trajetoria.", ex);
            }

            _logger.LogDebug("exit: ReportFile DownloadReport(long trajectoryId, int downloadType, string language) ");
            _logger.LogDebug("return: [{0}]", reportFile);
            return reportFile;
        }

        /// <summary>
        /// Always builds a PDF backup covering every trajectory of the property. Unlike
        /// DownloadReport, it has no format choice and uses a fixed file name that is not
        /// localized.
        /// </summary>
        public ReportFile BackupAllTrajectories(long propertyId, string language)
        {
            _logger.LogDebug("enter in: ReportFile BackupAllTrajectories(long propertyId, string language)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("language: [{0}]", language);

            byte[] reportBytes = null;
            ReportFile reportFile = null;
            ICollection<Trajectory> trajectories;

            try
            {
                // The culture-specific localizer is created before the repository call, so an
                // unknown language name fails with CultureNotFoundException before any data is
                // read.
                var stringLocalizer = _localizer.WithCulture(new CultureInfo(language));
                trajectories = _trajectoryRepository.GetAllTrajectories(propertyId);
                    
                var trajectoryPdfReport = new TrajectoryReportPdf(stringLocalizer, _geolocationRepository, _trajectoryRepository);
                // The report object gets the repositories as well as the trajectory list, so
                // CreateBackupFile can fetch each trajectory's details on its own.
                MemoryStream reportBytesOfAnimal = trajectoryPdfReport.CreateBackupFile(trajectories);


                reportBytesOfAnimal.Seek(0, SeekOrigin.Begin);
                reportBytes = reportBytesOfAnimal.ToArray();
                reportFile = new ReportFile { Data = reportBytes, Name = "backup_data" };
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro recuperar os dados das trajetória para formar o arquivo de backup", ex);
            }

            _logger.LogDebug("exit: ReportFile BackupAllTrajectories(long propertyId)");
            _logger.LogDebug("return: [{0}]", reportBytes);
            return reportFile;
        }

        /// <summary>
        /// The result is keyed by the hour of the day, 0 to 23, so it never has more than 24
        /// entries. Points from different days that share an hour are added into the same entry.
        /// </summary>
        public MonitoringIndicatorDTO ApproximateDistanceByTimeOfDay(long trajectoryId)
        {
            _logger.LogDebug("enter in: MonitoringIndicatorDTO ApproximateDistanceByTimeOfDay(long trajectoryId)");
            _logger.LogDebug("trajectoryId: [{0}]", trajectoryId);
            MonitoringIndicatorDTO monitoringIndicatorDTO;

            IDictionary<int, AnimalActivityIndicator> dicAnimalActivities = new Dictionary<int, AnimalActivityIndicator>();
            try
            {
                // The geolocations are used in the order the repository returns them, and the
                // first point seen for each hour becomes that hour's fixed reference point.
                ICollection<Geolocation> geoLocations = _geolocationRepository.GetGeoLocations(trajectoryId, false);
                Animal animal = _trajectoryRepository.GetAnimalByTrajectoryId(trajectoryId);

                int i;
                foreach (var geoLocation in geoLocations)
                {
                    /* A cada hora do dia somamos as distâncias em relação ao ponto armazenado para aquela hora,
                     * num total de até 24 mensurações
                     */
                    if (dicAnimalActivities.ContainsKey(geoLocation.DateTimeEvent.Hour))
                    {
                        // Each later point in the hour adds its distance from the hour's reference
                        // point, not from the point before it. Example: points A, B and C at 08:xx
                        // give d(A,B) + d(A,C) under key 8, and the stored Point stays A.
                        i = geoLocation.DateTimeEvent.Hour;
                        dicAnimalActivities[i].DistanceInMeters =
                            dicAnimalActivities[i].DistanceInMeters +
                            GeoUtil.DistanceInMeters(dicAnimalActivities[i].Point, geoLocation.Coordinate);
                    }
                    else
                    {
                        /* Caso a chave (hora do dia) ainda não exista, então apenas armazenamos o novo ponto
                         */
                        var activity = new AnimalActivityIndicator
                        {
                            Point = geoLocation.Coordinate,
                            DistanceInMeters = 0,
                        };

                        // A new hour starts at zero meters, so an hour with a single reading
                        // reports no movement.
                        dicAnimalActivities.Add(geoLocation.DateTimeEvent.Hour, activity);
                    }
                }

                monitoringIndicatorDTO = new MonitoringIndicatorDTO
                {
                    Animal = animal.AnimalName(),
                    DicAnimalActivy = dicAnimalActivities
                };
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar as atividades do animal a cada hora do dia", ex);
            }

            _logger.LogDebug("exit: MonitoringIndicatorDTO ApproximateDistanceByTimeOfDay(long trajectoryId)");
            _logger.LogDebug("return: [{0}]", monitoringIndicatorDTO);
            return monitoringIndicatorDTO;
        }

        /// <summary>
        /// Produces one entry per geolocation, in repository order, each holding the distance from
        /// the previous point. This gives a step-by-step track instead of per-hour totals.
        /// </summary>
        public MonitoringIndicatorDTO ApproximateDistanceDuringDay(long trajectoryId)
        {
            _logger.LogDebug("enter in: MonitoringIndicatorDTO ApproximateDistanceDuringDay(long trajectoryId)");
            _logger.LogDebug("trajectoryId: [{0}]", trajectoryId);
            MonitoringIndicatorDTO monitoringIndicatorDTO;

            ICollection<AnimalActivityIndicator> listAnimalActivities = new List<AnimalActivityIndicator>();
            try
            {
                ICollection<Geolocation> geoLocations = _geolocationRepository.GetGeoLocations(trajectoryId, false);
                Animal animal = _trajectoryRepository.GetAnimalByTrajectoryId(trajectoryId);
                

                Point prevPoint;
                foreach (var geoLocation in geoLocations)
                {
                    // The first point has no predecessor, so its distance is 0. Points A, B and C
                    // therefore give 0, d(A,B) and d(B,C).
                    if (listAnimalActivities.Count == 0)
                    {
                        listAnimalActivities.Add(new AnimalActivityIndicator
                        {
                            DistanceInMeters = 0,
                            Point = geoLocation.Coordinate,
                            DateTime = geoLocation.DateTimeEvent
                        });
                    }
                    else
                    {
                        // The previous point is read from the last entry added, which is the
                        // geolocation just before this one in the loop.
                        prevPoint = listAnimalActivities.ElementAt(listAnimalActivities.Count - 1).Point;
                        listAnimalActivities.Add(new AnimalActivityIndicator
                        {
                            DistanceInMeters = GeoUtil.DistanceInMeters(prevPoint, geoLocation.Coordinate),
                            Point = geoLocation.Coordinate,
                            DateTime = geoLocation.DateTimeEvent
                        });
                    }
                    
                }

                monitoringIndicatorDTO = new MonitoringIndicatorDTO
                {
                    Animal = animal.AnimalName(),
                    ListAnimalActivityIndicator = listAnimalActivities
                };
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar as atividades do animal a cada hora do dia", ex);
            }

            _logger.LogDebug("exit: MonitoringIndicatorDTO ApproximateDistanceDuringDay(long trajectoryId)");
            _logger.LogDebug("return: [{0}]", monitoringIndicatorDTO);
            return monitoringIndicatorDTO;
        }

        /// <summary>
        /// The numeric period selects both the repository filter and the way each trajectory's
        /// geolocations are loaded. Periods 1 and 4 load all points, 2 trims the outer ends by
        /// date, 3 applies the time bounds to every trajectory, and any other value leaves
        /// Geolocations as the repository returned them.
        /// </summary>
        public ICollection<Trajectory> AdvancedSearchByTrajectories(TrajectorySearchDTO trajectorySearchDTO)
        {
            _logger.LogDebug("enter in: ICollection<Trajectory> AdvancedSearchByTrajectories(TrajectorySearchDTO trajectorySearchDTO)");
            _logger.LogDebug("trajectorySearchDTO: [{0}]", trajectorySearchDTO);

            ICollection<Trajectory> result = new List<Trajectory>();
            bool dateFilter = true;
            // Only period 4 turns off the date filter, so the repository search returns
            // trajectories without date restriction while still loading every point of each.
            if (trajectorySearchDTO.period == 4)
            {
                dateFilter = false;
            }
            try
            {
                // The empty list created above is always replaced by the repository result. The
                // loop then changes the returned trajectories in place through ElementAt.
                result = _trajectoryRepository.AdvancedSearchByTrajectories(trajectorySearchDTO, dateFilter);
                // Which trajectory counts as first or last depends on the repository's order, and
                // the size is read once before the loop.
                int size = result.Count;
                for (int i = 0; i < size; i++)
                {
                    if (trajectorySearchDTO.period == 1 || trajectorySearchDTO.period == 4)
                    {
                        result.ElementAt(i).Geolocations = new List<Geolocation>
                            (_geolocationRepository.GetGeoLocations(result.ElementAt(i).Id, false));
                    }
                    else if (trajectorySearchDTO.period == 2)
                    {
                        // With one trajectory, both the start and end bounds are applied to it,
                        // with both paired flags set to true.
                        if (size == 1)
                        {
                            result.ElementAt(i).Geolocations = new List<Geolocation>
                                (_geolocationRepository.GetGeoLocationsWithTime(result.ElementAt(i).Id,
                                    trajectorySearchDTO.dateStart, true, trajectorySearchDTO.dateEnd, true, false));
                        }
                        else if (i == 0)
                        {
                            // With several trajectories, the first keeps only the flag beside
                            // dateStart set, so only the beginning of the whole range is trimmed
                            // there.
                            result.ElementAt(i).Geolocations = new List<Geolocation>
                                (_geolocationRepository.GetGeoLocationsWithTime(result.ElementAt(i).Id,
                                    trajectorySearchDTO.dateStart, true, trajectorySearchDTO.dateEnd, false, false));
                        }
                        else if (i == size - 1)
                        {
                            // The last trajectory keeps only the flag beside dateEnd set, so the
                            // range is cut at its end. Example: three trajectories give
                            // start-only, full, end-only.
                            result.ElementAt(i).Geolocations = new List<Geolocation>
                                (_geolocationRepository.GetGeoLocationsWithTime(result.ElementAt(i).Id,
                                    trajectorySearchDTO.dateStart, false, trajectorySearchDTO.dateEnd, true, false));
                        }
                        else
                        {
                            // Trajectories between the first and last lie inside the range and
                            // load all their points, as in period 1.
                            result.ElementAt(i).Geolocations = new List<Geolocation>
                                (_geolocationRepository.GetGeoLocations(result.ElementAt(i).Id, false));
                        }
                    }
                    else if (trajectorySearchDTO.period == 3)
                    {
                        // Period 3 passes timeStart and timeEnd with both flags set for every
                        // trajectory, so each one is filtered by the same bounds whatever its
                        // position.
                        result.ElementAt(i).Geolocations = new List<Geolocation>
                            (_geolocationRepository.GetGeoLocationsWithTime(result.ElementAt(i).Id,
                                trajectorySearchDTO.timeStart, true, trajectorySearchDTO.timeEnd, true, false));
                    }
                }
            }
            catch (RepositoryException ex)
            {
                throw new ServiceException("Erro ao tentar listar as coordenadas de uma trajet&oacute;ria", ex);
            }

            _logger.LogDebug("exit: ICollection<Trajectory> AdvancedSearchByTrajectories(TrajectorySearchDTO trajectorySearchDTO)");
            _logger.LogDebug("return: [{0}]", result);
            return result;
        }

    }
}
