/*
 * Declares trajectory queries for a property or a device, distance indicators for one trajectory,
 * and listings filtered by search, filter and username. It also covers report downloads, a backup
 * of every trajectory of a property in a given language, and an advanced search driven by
 * TrajectorySearchDTO.
 */
using LorveNo.Domain.DTO;

using LorveNo.Domain.DTO.Indicator;

namespace LorveNo.Domain.Services
{
    using System.Collections.Generic;

    using LorveNo.Domain.Models;

    public interface ITrajectoryService
    {
        ICollection<Trajectory> List(string search, string filter, int lenght, long start, long propertyId, string username);

        ICollection<Trajectory> GetAll(long propertyId);

        ICollection<Trajectory> GetAllTrajectoryDatesFromDevice(long deviceId);

        MonitoringIndicatorDTO ApproximateDistanceByTimeOfDay(long trajectoryId);

        MonitoringIndicatorDTO ApproximateDistanceDuringDay(long trajectoryId);

        DataTableResponseDTO ListDataTable(DataTableRequestDTO dtRequest, long propertyId, string username);

        /// <summary>
        /// The report format comes from an int downloadType, and its text follows the language
        /// string.
        /// </summary>
        ReportFile DownloadReport(long trajectoryId, int downloadType, string language);

        ReportFile BackupAllTrajectories(long propertyId, string language);

        ICollection<Trajectory> AdvancedSearchByTrajectories(TrajectorySearchDTO trajectorySearchDTO);
    }
}
