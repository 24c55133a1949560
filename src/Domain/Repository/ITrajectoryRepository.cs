/*
 * Declares read-only queries over Trajectory records: by id, by property, by device, a
 * text-and-filter search, and an advanced search driven by a TrajectorySearchDTO. No create,
 * update or delete is declared.
 */
using LorveNo.Domain.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Dynamic;
using System.Threading.Tasks.Dataflow;
using LorveNo.Domain.DTO;

namespace LorveNo.Domain.Repository
{
    public interface ITrajectoryRepository
    {
        Trajectory GetById(long Id);

        Animal GetAnimalByTrajectoryId(long id);

        ICollection<Trajectory> GetAll(long propertyId);

        ICollection<Trajectory> GetAllTrajectoryDatesFromDevice(long deviceId);

        /// <summary>
        /// dateTrajectoryLimit is a nullable DateTime, the same type that
        /// IUserAccessControlRepository.GetDateTrajectoryAccessLimit returns.
        /// </summary>
        ICollection<Trajectory> List(string search, string filter, int limit, long offset, long propertyId, DateTime? dateTrajectoryLimit);

        ICollection<Trajectory> GetAllTrajectories(long propertyId);

        ICollection<Trajectory> AdvancedSearchByTrajectories(TrajectorySearchDTO trajectorySearchDTO, bool useTime);

    }
}
