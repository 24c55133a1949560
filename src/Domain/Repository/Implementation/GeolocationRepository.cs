/*
 * Stores and reads animal position records in PostgreSQL through Npgsql. It covers one insert,
 * lookups by record id, per-trajectory position lists with optional clock-time windows and
 * zero-coordinate filtering, the newest positions for a property, and a check of whether an
 * animal's latest position lies outside its property's georeferenced area. Every method opens its
 * own connection from the WorkFlow connection string, runs one command, maps rows into Geolocation
 * objects and closes the connection in a finally block. The methods therefore hold no state of
 * their own besides the logger and can be called in any order. Only PostgresException is
 * translated into repository exceptions; other failures propagate unchanged.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository.Implementation;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// The base class supplies GetConnectionString, CloseResources and ParsePoint, which the
    /// methods below call unqualified.
    /// </summary>
    public class GeolocationRepository : NpgsqlBaseRepository, IGeolocationRepository
    {
        /// <summary>
        /// Used only for debug traces of each method's arguments and result; no method reads
        /// anything back from it.
        /// </summary>
        private readonly ILogger _logger;

        public GeolocationRepository(ILogger<GeolocationRepository> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Inserts one row and writes the generated key back into the passed object, which is then
        /// returned, so the caller's instance is changed rather than copied. geolocation.Animal
        /// must be set, because Animal.Id is read without a null check and a NullReferenceException
        /// would escape the PostgresException handler.
        /// </summary>
        public Geolocation Create(Geolocation geolocation)
        {
            _logger.LogDebug("enter in: Geolocation Create(Geolocation geolocation)");
            _logger.LogDebug("geolocation: [{0}]", geolocation);

            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    // Opening inside the try lets the finally call CloseResources even when Open
                    // fails.
                    connection.Open();

                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder query = new StringBuilder();
                        query.AppendLine("INSERT INTO public.\"Geolocation\" ");
                        query.AppendLine("           (\"DateTimeEvent\" ");
                        query.AppendLine("           ,\"AnimalId\" ");
                        query.AppendLine("           ,\"Coordinate\")  ");
                        query.AppendLine("VALUES ");
                        query.AppendLine("           (@dateTimeEvent ");
                        query.AppendLine("           ,@animalId ");
                        query.AppendLine("           ,@coordinate);  ");
                        // lastval() runs in the same command and session as the INSERT, so it
                        // returns the sequence value that this insert just produced, not one from
                        // another connection.
                        query.AppendLine("SELECT lastval(); ");

                        command.CommandText = query.ToString();
                        // Parameters are bound by name, so their order here need not match the
                        // placeholder order in the SQL text.
                        command.Parameters.AddWithValue("dateTimeEvent", NpgsqlDbType.TimestampTz).Value = geolocation.DateTimeEvent;
                        command.Parameters.AddWithValue("coordinate", ParsePoint(geolocation.Coordinate));
                        command.Parameters.AddWithValue("animalId", geolocation.Animal.Id);

                        // ExecuteScalar yields the lastval() result, a bigint, hence the cast to
                        // long; this is the only place where Id is set.
                        geolocation.Id = (long)command.ExecuteScalar();
                    }
                }
                catch (PostgresException exc)
                {
                    // 23505 is PostgreSQL's unique_violation code; it gets its own exception type
                    // so callers can tell a repeated position from other database errors, while
                    // every other PostgresException is wrapped with the original as inner
                    // exception.
                    if (exc.SqlState.Equals("23505"))
                        throw new DuplicateKeyRepositoryException("Chave duplicada para AnimalId e DateTimeEvent");
                    else
                        throw new RepositoryException("Erro ao tentar criar Geolocaliza&ccedil;&aatilde;o", exc);
                }
                finally
                {
                    // Runs on success and on both rethrow paths, before the using block disposes
                    // the connection.
                    CloseResources(connection);
                }
            }

            _logger.LogDebug("exit: Geolocation Create(Geolocation geolocation)");
            _logger.LogDebug("return: [{0}]", geolocation);
            return geolocation;
        }

        /// <summary>
        /// Returns null when no row matches the id. Only Id, DateTimeEvent, Coordinate and
        /// BatteryPercentage are filled; Animal, Trajectory and accelerometer data keep their
        /// defaults.
        /// </summary>
        public Geolocation GetById(long GeolocationId)
        {
            _logger.LogDebug("enter in: Geolocation GetById(long GeolocationId)");
            _logger.LogDebug("GeolocationId: [{0}]", GeolocationId);
            Geolocation geolocation = null;
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder query = new StringBuilder("SELECT ");
                        query.AppendLine("\t   g.\"Id\" ");
                        query.AppendLine("\t  ,g.\"DateTimeEvent\" ");
                        query.AppendLine("\t  ,g.\"Coordinate\" ");
                        query.AppendLine("\t  ,g.\"BatteryPercentage\" ");

                        query.AppendLine("FROM  public.\"Geolocation\" g  ");
                        query.AppendLine("WHERE g.\"Id\" = @Id ");

                        command.CommandText = query.ToString();
                        command.Parameters.AddWithValue("Id", GeolocationId);
                        NpgsqlDataReader dr = command.ExecuteReader(CommandBehavior.Default);
                        // If several rows came back, each would overwrite the previous object, so
                        // the last row read wins.
                        while (dr.Read())
                        {
                            // DBNull.ToString() is an empty string, so a NULL BatteryPercentage
                            // becomes 0 here rather than null, and a stored 0 and a missing
                            // reading look the same to callers. Coordinate is rebuilt from the
                            // column's text form by Point's string constructor.
                            geolocation = new Geolocation
                            {
                                Id = string.IsNullOrEmpty(dr["Id"].ToString()) ? 0 : Convert.ToInt64(dr["Id"].ToString()),
                                DateTimeEvent = Convert.ToDateTime(dr["DateTimeEvent"]),
                                Coordinate = new Point(dr["Coordinate"].ToString()),
                                BatteryPercentage = string.IsNullOrEmpty(dr["BatteryPercentage"].ToString()) ? 0 : Convert.ToDouble(dr["BatteryPercentage"].ToString())
                            };
                        }
                    }
                }
                catch (PostgresException exc)
                {
                    throw new RepositoryException("Erro ao tentar obter Geolocation", exc);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: Geolocation GetById(long GeolocationId)");
            _logger.LogDebug("return: [{0}]", geolocation);

            return geolocation;
        }

        /// <summary>
        /// Returns 0 both when no Geolocation has the id and when its TrajectoryId is NULL, so
        /// callers cannot tell the two apart from the result.
        /// </summary>
        public long GetTrajectoryIdById(long GeolocationId)
        {
            _logger.LogDebug("enter in: long GetTrajectoryIdById(long GeolocationId)");
            _logger.LogDebug("GeolocationId: [{0}]", GeolocationId);
            long trajectoryId = 0;
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder query = new StringBuilder("SELECT  ");
                        query.AppendLine("\t g.\"TrajectoryId\" ");
                        query.AppendLine("FROM public.\"Geolocation\" g  ");
                        query.AppendLine("WHERE g.\"Id\" = @GeolocationId  ");

                        command.CommandText = query.ToString();
                        command.Parameters.AddWithValue("GeolocationId", GeolocationId);
                        NpgsqlDataReader dr = command.ExecuteReader(CommandBehavior.Default);
                        while (dr.Read())
                        {
                            trajectoryId = string.IsNullOrEmpty(dr["TrajectoryId"].ToString()) ? 0 : Convert.ToInt64(dr["TrajectoryId"].ToString());

                        }
                    }
                }
                catch (PostgresException exc)
                {
                    throw new RepositoryException("Erro ao tentar obter o id de uma Trajectory de uma Geolocation", exc);
                }
                finally
                {
                    CloseResources(connection);
                }

                // Logging and return sit inside the using block but after finally, so
                // CloseResources has already run when they execute.
                _logger.LogDebug("exit: long GetTrajectoryIdById(long GeolocationId)");
                _logger.LogDebug("return: [{0}]", trajectoryId);

                return trajectoryId;
            }
        }

        /// <summary>
        /// Lists a trajectory's positions oldest first, with battery and accelerometer readings.
        /// With coordinatesZeroZero true every row is kept; with false, rows whose coordinate has a
        /// zero X or a zero Y are dropped.
        /// </summary>
        public ICollection<Geolocation> GetGeoLocations(long trajectoryId, bool coordinatesZeroZero)
        {
            _logger.LogDebug("enter in: ICollection<Geolocation> GetGeoLocations(long trajectoryId, bool coordinatesZeroZero)");
            _logger.LogDebug("trajectoryId: [{0}]", trajectoryId);
            _logger.LogDebug("coordinatesZeroZero: [{0}]", coordinatesZeroZero);


            // Created before the query, so an unknown trajectory, or one whose rows are all
            // filtered out, yields an empty collection rather than null.
            ICollection<Geolocation> geolocations = new List<Geolocation>();
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder query = new StringBuilder("SELECT ");
                        query.AppendLine("    g.\"DateTimeEvent\" ");
                        query.AppendLine("\t,g.\"Coordinate\" ");
                        query.AppendLine("\t,g.\"BatteryPercentage\" ");
                        query.AppendLine("\t,g.\"AccelAxisX\" ");
                        query.AppendLine("\t,g.\"AccelAxisY\" ");
                        query.AppendLine("\t,g.\"AccelAxisZ\" ");
                        query.AppendLine("FROM  public.\"Geolocation\" g  ");
                        query.AppendLine("WHERE g.\"TrajectoryId\" = @trajectoryId  ");
                        // The ascending order carries into the result, since rows are appended to
                        // a List as they are read and filtering only skips items.
                        query.AppendLine("ORDER BY g.\"DateTimeEvent\" ASC ");

                        command.CommandText = query.ToString();
                        command.Parameters.AddWithValue("trajectoryId", trajectoryId);
                        NpgsqlDataReader dr = command.ExecuteReader(CommandBehavior.Default);
                        Geolocation geolocation = null;
                        while (dr.Read())
                        {
                            geolocation = new Geolocation();

                            // Fields are read only when the event time is present; otherwise the
                            // object keeps its defaults and no Accelerometer is created.
                            if (dr["DateTimeEvent"] != DBNull.Value)
                            {
                                geolocation.DateTimeEvent = Convert.ToDateTime(dr["DateTimeEvent"]);
                                geolocation.Coordinate = new Point(dr["Coordinate"].ToString());
                                geolocation.Accelerometer = new Accelerometer();
                                // Unlike GetById and GetGeoLocationsWithTime, a NULL battery or
                                // axis value stays null here instead of becoming 0, so callers can
                                // tell a missing reading from a real zero.
                                if (!string.IsNullOrEmpty(dr["BatteryPercentage"].ToString()))
                                {
                                    geolocation.BatteryPercentage = Convert.ToDouble(dr["BatteryPercentage"].ToString());
                                }
                                else
                                {
                                    geolocation.BatteryPercentage = null;
                                }
                                if (!string.IsNullOrEmpty(dr["AccelAxisX"].ToString()))
                                {
                                    geolocation.Accelerometer.AxisX = Convert.ToDouble(dr["AccelAxisX"].ToString());
                                }
                                else
                                {
                                    geolocation.Accelerometer.AxisX = null;

                                }
                                if (!string.IsNullOrEmpty(dr["AccelAxisY"].ToString()))
                                {
                                    geolocation.Accelerometer.AxisY = Convert.ToDouble(dr["AccelAxisY"].ToString());
                                }
                                else
                                {
                                    geolocation.Accelerometer.AxisY = null;

                                }
                                if (!string.IsNullOrEmpty(dr["AccelAxisZ"].ToString()))
                                {
                                    geolocation.Accelerometer.AxisZ = Convert.ToDouble(dr["AccelAxisZ"].ToString());
                                }
                                else
                                {
                                    geolocation.Accelerometer.AxisZ = null;

                                }
                            }
                            // The test needs both coordinates non-zero, so it removes more than
                            // the exact (0, 0) point. With coordinatesZeroZero false, (0, -15.6)
                            // and (-47.9, 0) are dropped as well, while (-47.9, -15.6) is kept.
                            if (!coordinatesZeroZero)
                            {
                                if (geolocation.Coordinate.X != 0 && geolocation.Coordinate.Y != 0)
                                {
                                    geolocations.Add(geolocation);
                                }
                            }
                            else
                            {
                                geolocations.Add(geolocation);
                            }
                        }
                    }
                }
                catch (PostgresException exc)
                {
                    throw new RepositoryException("Erro ao tentar as coordenadas da trajetoria.", exc);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            _logger.LogDebug("exit: ICollection<Geolocation> GetGeoLocations(long trajectoryId, bool coordinatesZeroZero)");
            _logger.LogDebug("return: [{0}]", geolocations);

            return geolocations;
        }

        /// <summary>
        /// Like GetGeoLocations but without accelerometer data, optionally limited to a daily
        /// clock-time window. initialTime and endTime switch the lower and upper bounds on, and
        /// timeStart and endStart supply their values.
        /// </summary>
        public ICollection<Geolocation> GetGeoLocationsWithTime(long trajectoryId, DateTime? timeStart, bool initialTime, DateTime? endStart, bool endTime, bool coordinatesZeroZero)
        {
            _logger.LogDebug("enter in: ICollection<Geolocation> GetGeoLocationsWithTime(long trajectoryId, DateTime ? timeStart, bool initialTime,DateTime ? endStart, bool endTime,bool coordinatesZeroZero)");
            _logger.LogDebug("trajectoryId: [{0}]", trajectoryId);
            _logger.LogDebug("timeStart: [{0}]", timeStart);
            _logger.LogDebug("initialTime: [{0}]", initialTime);
            _logger.LogDebug("endStart: [{0}]", endStart);
            _logger.LogDebug("endTime: [{0}]", endTime);
            _logger.LogDebug("coordinatesZeroZero: [{0}]", coordinatesZeroZero);

            // An empty trajectory or a window that matches nothing returns this empty list, not
            // null.
            ICollection<Geolocation> geolocations = new List<Geolocation>();
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder query = new StringBuilder();
                        query.AppendLine("SELECT  ");
                        query.AppendLine("    g.\"DateTimeEvent\" ");
                        query.AppendLine("\t,g.\"Coordinate\" ");
                        query.AppendLine("\t,g.\"BatteryPercentage\" ");
                        query.AppendLine("FROM  public.\"Geolocation\" g  ");
                        query.AppendLine("WHERE g.\"TrajectoryId\" = @trajectoryId  ");
                        // The SQL text and the parameters below are driven by the same flags, so
                        // each placeholder added here gets a matching parameter and no unused
                        // parameter is sent.
                        if (initialTime)
                        {
                            // Casting both sides to time compares only the time of day, so the
                            // date part of timeStart is ignored and a bound of 08:00 matches
                            // events on every day of the trajectory. The comparison is strict, so
                            // an event at exactly 08:00 is excluded.
                            query.AppendLine("AND @initialTime::time < g.\"DateTimeEvent\"::time ");
                        }
                        if (endTime)
                        {
                            // Both bounds are joined with AND: with 08:00 and 18:00, an event at
                            // 12:30 is kept. A window that crosses midnight, such as 22:00 to
                            // 06:00, matches no row at all, since no time is both after 22:00 and
                            // before 06:00.
                            query.AppendLine("AND  @endTime::time > g.\"DateTimeEvent\"::time ");
                        }
                        query.AppendLine("ORDER BY g.\"DateTimeEvent\" ASC ");

                        command.CommandText = query.ToString();
                        command.Parameters.AddWithValue("trajectoryId", trajectoryId);
                        if (initialTime)
                        {
                            command.Parameters.AddWithValue("initialTime", NpgsqlDbType.TimestampTz).Value = timeStart;
                        }
                        if (endTime)
                        {
                            command.Parameters.AddWithValue("endTime", NpgsqlDbType.TimestampTz).Value = endStart;
                        }
                        NpgsqlDataReader dr = command.ExecuteReader(CommandBehavior.Default);
                        Geolocation geolocation = null;
                        while (dr.Read())
                        {
                            geolocation = new Geolocation();

                            if (dr["DateTimeEvent"] != DBNull.Value)
                            {
                                geolocation.DateTimeEvent = Convert.ToDateTime(dr["DateTimeEvent"]);
                                geolocation.Coordinate = new Point(dr["Coordinate"].ToString());
                                // A NULL battery becomes 0 here, as in GetById, not null as in
                                // GetGeoLocations.
                                geolocation.BatteryPercentage = string.IsNullOrEmpty(dr["BatteryPercentage"].ToString()) ? 0 : Convert.ToDouble(dr["BatteryPercentage"].ToString());
                            }
                            // Same zero-coordinate rule as GetGeoLocations: with
                            // coordinatesZeroZero false, a point with either axis at 0 is left
                            // out.
                            if (!coordinatesZeroZero)
                            {
                                if (geolocation.Coordinate.X != 0 && geolocation.Coordinate.Y != 0)
                                {
                                    geolocations.Add(geolocation);
                                }
                            }
                            else
                            {
                                geolocations.Add(geolocation);
                            }
                        }
                    }
                }
                catch (PostgresException exc)
                {
                    throw new RepositoryException("Erro ao tentar as coordenadas da trajet&oacute;ria.", exc);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit in: ICollection<Geolocation> GetGeoLocationsWithTime(long trajectoryId, DateTime ? timeStart, bool initialTime,DateTime ? endStart, bool endTime,bool coordinatesZeroZero)");
            _logger.LogDebug("return: [{0}]", geolocations);

            return geolocations;
        }

        /// <summary>
        /// Returns at most NumberOfGeolocations positions from the property's devices, newest
        /// first. Each carries only the device code, attached through a Trajectory and Device built
        /// for that purpose; no zero-coordinate filter is applied here.
        /// </summary>
        public ICollection<Geolocation> GetLastGeolocations(long NumberOfGeolocations, long PropertyId)
        {
            _logger.LogDebug("enter in: ICollection<Geolocation> GetLastGeolocations(long NumberOfGeolocations, long PropertyId)");
            _logger.LogDebug("NumberOfGeolocations: [{0}]", NumberOfGeolocations);
            _logger.LogDebug("PropertyId: [{0}]", PropertyId);

            ICollection<Geolocation> geolocations = new List<Geolocation>();
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder query = new StringBuilder("SELECT ");
                        query.AppendLine("    g.\"DateTimeEvent\" ");
                        query.AppendLine("\t,g.\"Coordinate\" ");
                        query.AppendLine("\t,g.\"BatteryPercentage\" ");
                        query.AppendLine("   ,d.\"Code\" ");
                        query.AppendLine("FROM  public.\"Geolocation\" g  ");
                        // A position without a trajectory, or whose trajectory has no device, gets
                        // NULL in d.PropertyId from these LEFT JOINs, so the WHERE below removes
                        // it.
                        query.AppendLine("LEFT JOIN public.\"Trajectory\" t ");
                        query.AppendLine("   ON g.\"TrajectoryId\" = t.\"Id\" ");
                        query.AppendLine("LEFT JOIN public.\"Device\" d ");
                        query.AppendLine("   ON t.\"DeviceId\" = d.\"Id\" ");
                        // Only positions whose device belongs to the property are returned.
                        query.AppendLine("WHERE d.\"PropertyId\"= @PropertyId ");
                        // Newest first, and the LIMIT counts the property's positions.
                        query.AppendLine("ORDER BY g.\"DateTimeEvent\" DESC ");
                        query.AppendLine("LIMIT @limit ");
                        // Parameters may be added before CommandText is set, because they are
                        // bound by name only when the command executes.
                        command.Parameters.AddWithValue("limit", NumberOfGeolocations);
                        command.Parameters.AddWithValue("PropertyId", PropertyId);
                        command.CommandText = query.ToString();

                        NpgsqlDataReader dr = command.ExecuteReader(CommandBehavior.Default);
                        Geolocation geolocation = null;
                        while (dr.Read())
                        {
                            geolocation = new Geolocation();

                            if (dr["DateTimeEvent"] != DBNull.Value)
                            {
                                geolocation.DateTimeEvent = Convert.ToDateTime(dr["DateTimeEvent"]);
                                geolocation.Coordinate = new Point(dr["Coordinate"].ToString());
                                geolocation.BatteryPercentage = string.IsNullOrEmpty(dr["BatteryPercentage"].ToString()) ? 0 : Convert.ToDouble(dr["BatteryPercentage"].ToString());
                                // These objects carry only the device code; their ids and other
                                // fields stay at defaults, and an empty or NULL code becomes null.
                                geolocation.Trajectory = new Trajectory()
                                {
                                    Device = new Device()
                                    {
                                        Code = string.IsNullOrEmpty(dr["Code"].ToString()) ? null : dr["Code"].ToString()
                                    }
                                };
                            }
                            // Rows are added without filtering, including any whose event time was
                            // NULL and whose fields therefore stayed at defaults.
                            geolocations.Add(geolocation);
                        }

                    }
                }
                catch (PostgresException exc)
                {
                    throw new RepositoryException("Erro ao tentar buscar as últimas coordenadas recebidas.", exc);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: ICollection<Geolocation> GetLastGeolocations(long NumberOfGeolocations, long PropertyId)");
            _logger.LogDebug("return: [{0}]", geolocations);

            return geolocations;
        }

        /// <summary>
        /// Returns true only when the animal's most recent position lies outside its property's
        /// georeferenced area. The result is false for an inside position and whenever no row is
        /// found, such as for an animal with no positions, no property, no georeferencing or no
        /// device.
        /// </summary>
        public bool VerifyOutProperty(long AnimalId)
        {
            _logger.LogDebug("enter in: bool VerifyOutProperty(long AnimalId)");
            _logger.LogDebug("AnimalId: [{0}]", AnimalId);

            string connectionString = GetConnectionString("WorkFlow");
            long geolocationId = 0;
            using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder query = new StringBuilder("SELECT ");
                        query.AppendLine("\t\tgll.\"Id\"   Id  ");
                        query.AppendLine("FROM public.\"Animal\" a  ");
                        query.AppendLine("INNER JOIN public.\"Property\" p ");
                        query.AppendLine("   ON a.\"PropertyId\" = p.\"Id\" ");
                        query.AppendLine("INNER JOIN public.\"Georeferencing\" gr ");
                        query.AppendLine("   ON p.\"GeoreferencingId\" = gr.\"Id\" ");
                        // The subquery picks just the animal's latest position by DateTimeEvent,
                        // so an older outside reading does not count: if the last position is
                        // inside the area, the result is false even when the one before it was
                        // outside.
                        query.AppendLine("INNER JOIN (select * from public.\"Geolocation\" gllAux where gllAux.\"AnimalId\" = @AnimalId order by gllAux.\"DateTimeEvent\" desc limit 1) gll  ");
                        query.AppendLine("   ON gll.\"AnimalId\" = a.\"Id\" ");
                        // Animals without a device are never reported as outside, whatever
                        // their positions say.
                        query.AppendLine("WHERE a.\"DeviceId\" is not null   ");
                        // st_contains is false for a point lying on the polygon's boundary, so a
                        // position exactly on the border counts as outside.
                        query.AppendLine("       AND NOT public.st_contains(gr.\"Coordinates\"::geometry, gll.\"Coordinate\"::geometry)   ");
                        query.AppendLine("       AND a.\"Id\" = @AnimalId    ");
                        query.AppendLine("ORDER BY gll.\"DateTimeEvent\" DESC ");
                        query.AppendLine("LIMIT 1;");

                        command.CommandText = query.ToString();
                        command.Parameters.AddWithValue("AnimalId", AnimalId);
                        NpgsqlDataReader dr = command.ExecuteReader(CommandBehavior.Default);
                        while (dr.Read())
                        {
                            geolocationId = string.IsNullOrEmpty(dr["Id"].ToString()) ? 0 : Convert.ToInt64(dr["Id"].ToString());
                        }
                    }
                }
                catch (PostgresException exc)
                {
                    throw new RepositoryException("Erro ao tentar verificar se o animal está fora da propriedade", exc);
                }
                finally
                {
                    CloseResources(connection);
                }
                _logger.LogDebug("exit: bool VerifyOutProperty(long AnimalId)");

                // A returned row sets geolocationId to that position's Id. With no row it stays 0
                // and the result is false, and an Id of 0 or below would likewise give false.
                return geolocationId > 0 ? true : false;
            }
        }
    }
}
