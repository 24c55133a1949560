/*
 * Service-level Trajectory queries that match ITrajectoryRepository, except that List names its
 * paging arguments lenght and start.
 */
using LorveNo.Domain.Models;
using System.Collections.Generic;
using LorveNo.Domain.DTO;
using System;

namespace LorveNo.Domain.Services
{
    public interface ITrajectoryService
    {
        ICollection<Trajectory> List(string search, string filter, int lenght, long start, long propertyId, DateTime? dateTrajectoryLimit);

        Trajectory GetById(long Id);
        Animal GetAnimalByTrajectoryId(long id);
        ICollection<Trajectory> GetAll(long propertyId);

        ICollection<Trajectory> GetAllTrajectoryDatesFromDevice(long deviceId);

        ICollection<Trajectory> GetAllTrajectories(long propertyId);

        /// <summary>
        /// useTime is a bool passed alongside the TrajectorySearchDTO.
        /// </summary>
        ICollection<Trajectory> AdvancedSearchByTrajectories(TrajectorySearchDTO trajectorySearchDTO, bool useTime);

    }
}
