/*
 * Declares access to geolocation points. Points are created one at a time and read per trajectory,
 * with optional time bounds and control over zero-zero coordinates. The interface also offers the
 * latest points for a property and a bool check per animal.
 */
using LorveNo.Domain.Models;
using System;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository
{
    public interface IGeolocationRepository
    {
        Geolocation Create(Geolocation geolocation);
        /// <summary>
        /// coordinatesZeroZero is a flag that controls points whose coordinates are zero and zero.
        /// </summary>
        ICollection<Geolocation> GetGeoLocations(long trajectoryId, bool coordinatesZeroZero);
        /// <summary>
        /// Both DateTime bounds are nullable; each is paired with its own bool flag, initialTime
        /// and endTime.
        /// </summary>
        ICollection<Geolocation> GetGeoLocationsWithTime(long trajectoryId, DateTime? timeStart, bool initialTime, DateTime? endStart, bool endTime, bool coordinatesZeroZero);
        Geolocation GetById(long GeolocationId);
        /// <summary>
        /// Maps a point id to the id of its trajectory.
        /// </summary>
        long GetTrajectoryIdById(long GeolocationId);
        /// <summary>
        /// The count of points wanted is passed as a long.
        /// </summary>
        ICollection<Geolocation> GetLastGeolocations(long NumberOfGeolocations, long PropertyId);
        bool VerifyOutProperty(long AnimalId);
    }
}
