/*
 * Reads trajectory records from the PostgreSQL database behind the "WorkFlow" connection string
 * and maps each row into Trajectory objects with their Device and Animal parts. Every public
 * method follows one pattern: open a fresh NpgsqlConnection, build the SQL text line by line in a
 * StringBuilder, bind caller values as named parameters rather than splicing them into the text,
 * read the rows with a data reader, then call the base class CloseResources in a finally block. A
 * PostgresException raised while querying is rethrown as a RepositoryException with the original
 * as inner exception. Any other exception passes through unchanged. The methods share no state
 * beyond the injected logger and localizer, so each call stands alone and they can be called in
 * any order.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// Implements ITrajectoryRepository on top of NpgsqlBaseRepository, whose GetConnectionString
    /// and CloseResources every method here relies on. All methods are read-only SELECT queries
    /// centred on the Trajectory table.
    /// </summary>
    public class TrajectoryRepository : NpgsqlBaseRepository, ITrajectoryRepository
    {
        private readonly ILogger _logger;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        /// <summary>
        /// Both dependencies are supplied by the caller. The logger receives the enter, exit and
        /// return Debug traces that each method writes.
        /// </summary>
        public TrajectoryRepository(
            ILogger<TrajectoryRepository> logger,
            IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// Loads one trajectory with its date, its device code and a combined animal label. Both
        /// joins are inner joins, so a trajectory without a matching Device or Animal row yields no
        /// row. In that case the method returns null, just as it does for an unknown Id. Only the
        /// first row is read.
        /// </summary>
        public Trajectory GetById(long Id)
        {
            _logger.LogDebug("enter in: Trajectory GetById(long Id)");
            _logger.LogDebug("propertyId: [{0}]", Id);
            Trajectory trajectory = null;
            // Each call opens its own connection, and the using block disposes it even when the
            // query or CloseResources throws.
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        var query = new StringBuilder();

                        query.AppendLine("SELECT ");
                        // The unaliased a."Code" is the animal code. The device code is aliased
                        // DeviceCode so the reader can tell the two Code columns apart by name.
                        query.AppendLine("	a.\"Code\" ");
                        query.AppendLine("	,a.\"NickName\" ");
                        query.AppendLine("	,t.\"DateTrajectory\" ");
                        query.AppendLine("	,d.\"Code\" AS DeviceCode ");
                        query.AppendLine("FROM public.\"Trajectory\" t ");
                        query.AppendLine("INNER JOIN \"Device\" d ");
                        query.AppendLine("   ON d.\"Id\" = t.\"DeviceId\" ");
                        query.AppendLine("JOIN public.\"Animal\" a ");
                        query.AppendLine("   ON a.\"Id\" = t.\"AnimalId\" ");
                        query.AppendLine("WHERE t.\"Id\" = @Id ");

                        cmd.CommandText = query.ToString();
                        cmd.Parameters.AddWithValue("Id", Id);

                        var dr = cmd.ExecuteReader(CommandBehavior.Default);
                        if (dr.Read())
                        {
                            // Id is copied from the argument rather than read from the row. Only
                            // NickName is set on Animal here, and the animal code is folded into
                            // it below. A DBNull date becomes a null DateTrajectory, and a null or
                            // empty device code becomes null.
                            trajectory = new Trajectory
                            {
                                Id = Id,
                                DateTrajectory = (dr["DateTrajectory"] != DBNull.Value ? Convert.ToDateTime(dr["DateTrajectory"]) : (DateTime?)null),
                                Device = new Device
                                {
                                    Code = string.IsNullOrEmpty(dr["DeviceCode"].ToString()) ? null : dr["DeviceCode"].ToString()
                                },
                                Animal = new Animal
                                {
                                    NickName = string.IsNullOrEmpty(dr["NickName"].ToString()) ? null : dr["NickName"].ToString()
                                }
                            };

                            // Builds the label "nickname - code". Traced: NickName "Rex" with Code
                            // "A12" gives "Rex - A12". NickName null with Code "A12" gives "A12",
                            // because += on a null string takes just the right side. NickName
                            // "Rex" with an empty Code gives "Rex - ". When both are empty the
                            // result is an empty string, not null.
                            if (!string.IsNullOrEmpty(trajectory.Animal.NickName))
                            {
                                trajectory.Animal.NickName = trajectory.Animal.NickName + " - ";
                            }

                            trajectory.Animal.NickName += string.IsNullOrEmpty(dr["Code"].ToString()) ? null : dr["Code"].ToString();
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    // Only PostgresException, an error reported by the server, is wrapped here.
                    // Other failures, such as a FormatException from Convert, propagate as they
                    // are.
                    throw new RepositoryException("Erro ao obter a trajetória", ex);
                }
                finally
                {
                    // Runs on success and on failure alike, before the using block disposes the
                    // connection.
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Trajectory GetById(long Id)");
            _logger.LogDebug("return: [{0}]", trajectory);
            return trajectory;
        }

        // Buscar animal
        public Animal GetAnimalByTrajectoryId(long id)
        {
            // Finds the animal attached to one trajectory.
            _logger.LogDebug("enter in: Animal GetAnimalByTrajectoryId(long id)");
            _logger.LogDebug("id: [{0}]", id);
            // Stays null only when no trajectory row has the given Id.
            Animal animal = null;
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        var query = new StringBuilder();

                        query.AppendLine("SELECT ");
                        query.AppendLine("	a.\"Id\" ");
                        query.AppendLine("	,a.\"NickName\" ");
                        query.AppendLine("	,a.\"Code\" ");
                        query.AppendLine("FROM public.\"Trajectory\" t ");
                        // The LEFT JOIN keeps the trajectory row even when it has no animal. All
                        // three columns then come back null, and the method returns an Animal with
                        // Id 0 and null NickName and Code instead of null.
                        query.AppendLine("LEFT JOIN public.\"Animal\" a ");
                        query.AppendLine("   ON t.\"AnimalId\" = a.\"Id\" ");
                        query.AppendLine("WHERE t.\"Id\" = @TrajectoryId ");

                        cmd.Parameters.AddWithValue("TrajectoryId", id);

                        cmd.CommandText = query.ToString();


                        var dr = cmd.ExecuteReader(CommandBehavior.Default);
                        // This is a while loop rather than an if. If the query returned several
                        // rows, each would overwrite animal and the last one would be returned.
                        while (dr.Read())
                        {
                            animal = new Animal
                            {
                                Id = string.IsNullOrEmpty(dr["Id"].ToString()) ? 0 : Convert.ToInt64(dr["Id"].ToString()),
                                NickName = string.IsNullOrEmpty(dr["NickName"].ToString()) ? null : dr["NickName"].ToString(),
                                Code = string.IsNullOrEmpty(dr["Code"].ToString()) ? null : dr["Code"].ToString()
                            };
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao buscar animal associado ao Geolocation Id. ", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Animal GetAnimalByTrajectoryId(long id)");
            _logger.LogDebug("return: [{0}]", animal);
            return animal;
        }
        
        // Buscar todas por filtro
        public ICollection<Trajectory> GetAll(long propertyId)
        {
            // Lists the active trajectories of one property, newest first, each with a display
            // Description. The inner join on Device drops trajectories that have no matching
            // device.
            _logger.LogDebug("enter in: ICollection<Trajectory> GetAll(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            // Starts empty and is returned as is when no row matches, so the result is never null.
            ICollection<Trajectory> trajectories = new List<Trajectory>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        var query = new StringBuilder();

                        query.AppendLine("SELECT  ");
                        query.AppendLine("	 t.\"Id\" ");
                        query.AppendLine("	,t.\"DateTrajectory\" ");
                        query.AppendLine("	,d.\"Code\" AS DeviceCode ");
                        query.AppendLine("FROM  public.\"Trajectory\" t  ");
                        query.AppendLine("INNER JOIN \"Device\" d ");
                        query.AppendLine("   ON d.\"Id\" = t.\"DeviceId\" ");
                        query.AppendLine("WHERE  t.\"PropertyId\" = @PropertyId ");
                        query.AppendLine("AND t.\"Active\" = true ");
                        query.AppendLine("ORDER BY t.\"DateTrajectory\" DESC ");

                        cmd.Parameters.AddWithValue("PropertyId", propertyId);

                        cmd.CommandText = query.ToString();

                        var dr = cmd.ExecuteReader(CommandBehavior.Default);
                        // Declared outside the loop but reassigned on every row, so each item
                        // added to the list is a separate object.
                        Trajectory trajectory = null;
                        while (dr.Read())
                        {
                            trajectory = new Trajectory
                            {
                                Id = string.IsNullOrEmpty(dr["Id"].ToString()) ? 0 : Convert.ToInt64(dr["Id"].ToString()),
                                DateTrajectory = (dr["DateTrajectory"] != DBNull.Value ? Convert.ToDateTime(dr["DateTrajectory"]) : (DateTime?)null),
                                Device = new Device
                                {
                                    Code = string.IsNullOrEmpty(dr["DeviceCode"].ToString()) ? null : dr["DeviceCode"].ToString()
                                }
                            };

                            // Description is the device code, a space, then the date in the
                            // current culture's default DateTime format. A null date's ToString
                            // gives an empty string, so the result is, for example, "D01 ". A null
                            // device code gives a leading space before the date.
                            trajectory.Description = trajectory.Device.Code + " " + trajectory.DateTrajectory.ToString();
                            trajectories.Add(trajectory);
  
                        }

                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar buscar as trajetórias.", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<Trajectory> GetAll(long propertyId)");
            _logger.LogDebug("return: [{0}]", trajectories);
            return trajectories;
        }

        // Buscar todas por filtro
        public ICollection<Trajectory> GetAllTrajectoryDatesFromDevice(long deviceId)
        {
            // Lists only the Id and date of the active trajectories recorded by one device, newest
            // first. No join is made, so Device and Animal are not set by this method, and an
            // unknown device yields an empty list.
            _logger.LogDebug("enter in: ICollection<Trajectory> GetAllTrajectoryDatesFromDevice(long deviceId)");
            _logger.LogDebug("deviceId: [{0}]", deviceId);
            ICollection<Trajectory> trajectories = new List<Trajectory>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        var query = new StringBuilder();

                        query.AppendLine("SELECT  ");
                        query.AppendLine("	t.\"Id\" ");
                        query.AppendLine("	,t.\"DateTrajectory\" ");
                        query.AppendLine("FROM  public.\"Trajectory\" t  ");
                        query.AppendLine("WHERE  t.\"DeviceId\" = @DeviceId ");
                        query.AppendLine("AND t.\"Active\" = true ");
                        query.AppendLine("ORDER BY t.\"DateTrajectory\" DESC ");

                        cmd.Parameters.AddWithValue("DeviceId", deviceId);

                        cmd.CommandText = query.ToString();

                        var dr = cmd.ExecuteReader(CommandBehavior.Default);
                        while (dr.Read())
                        {
                            // Id falls back to 0 on an empty value. A non-numeric value would make
                            // Convert.ToInt64 throw FormatException, which the catch below does
                            // not wrap.
                            var trajectory = new Trajectory
                            {
                                Id = string.IsNullOrEmpty(dr["Id"].ToString()) ? 0 : Convert.ToInt64(dr["Id"].ToString()),
                                DateTrajectory = (dr["DateTrajectory"] != DBNull.Value ? Convert.ToDateTime(dr["DateTrajectory"]) : (DateTime?)null),
                            };

                            trajectories.Add(trajectory);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao listar as datas associadas ao dispositivo.", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<Trajectory> GetAllTrajectoryDatesFromDevice(long deviceId)");
            _logger.LogDebug("return: [{0}]", trajectories);
            return trajectories;
        }

        // Lista de trajetorias na tela de gestão
        public ICollection<Trajectory> List(string search, string filter, int limit, long offset, long propertyId, DateTime? dateLimit)
        {
            // Returns one page of the management-screen list for a property. Rows are filtered by
            // a text search on animal nickname or device code, and optionally by a date range
            // passed as JSON. Each returned item carries the total number of matching rows in
            // Count, so a caller can page without a second query.
            _logger.LogDebug("enter in: ICollection<Trajectory> List(string search, string filter, int limit, long offset, long propertyId, DateTime? dateLimit)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("filter: [{0}]", filter);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("dateLimit: [{0}]", dateLimit);
            ICollection<Trajectory> trajectories = new List<Trajectory>();

            // The filter JSON is deserialized before the try block. Malformed JSON therefore
            // throws a Json.NET exception directly rather than a RepositoryException. A null
            // filter skips date filtering altogether.
            var objFilter = filter == null ? null : JsonConvert.DeserializeObject<TrajectoryFilterDTO>(filter);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // The whole listing is wrapped in a common table expression named CTE so
                        // the final SELECT can read it twice: once for the page rows and once for
                        // the total.
                        var query = new StringBuilder("WITH CTE AS ( ");

                        query.AppendLine("SELECT ");
                        query.AppendLine("	 t.\"Id\" ");
                        query.AppendLine("	,d.\"Code\" AS DeviceCode ");
                        query.AppendLine("	,t.\"DateTrajectory\" ");
                        query.AppendLine("	,t.\"AnimalId\" ");
                        query.AppendLine("	,a.\"NickName\" AS AnimalNickName ");
                        query.AppendLine("	,a.\"Code\" AS AnimalCode ");
                        // ROW_NUMBER numbers the matching rows 1 to n by trajectory Id,
                        // independent of the date ordering. Its largest value is therefore n, the
                        // row count that the final SELECT exposes as TotalRows.
                        query.AppendLine("	,ROW_NUMBER() OVER(ORDER BY t.\"Id\" ASC) AS Number ");
                        query.AppendLine("FROM public.\"Trajectory\" t ");
                        query.AppendLine("LEFT JOIN \"Animal\" a ");
                        query.AppendLine("   ON a.\"Id\" = t.\"AnimalId\" ");
                        query.AppendLine("LEFT JOIN \"Device\" d ");
                        query.AppendLine("   ON d.\"Id\" = t.\"DeviceId\" ");
                        // a and d come from LEFT JOINs, so a missing animal or device gives NULL,
                        // and NULL LIKE anything is not true. A row survives only if at least one
                        // of the two values matches. The parentheses keep the OR from escaping the
                        // property and Active conditions.
                        query.AppendLine("WHERE (LOWER(a.\"NickName\") LIKE LOWER(@search)   ");
                        query.AppendLine("   OR LOWER(d.\"Code\") LIKE LOWER(@search))   ");
                        query.AppendLine("   AND t.\"PropertyId\" = @propertyId ");
                        query.AppendLine("   AND t.\"Active\" = true ");

                        if (objFilter != null)
                        {
                            // The range is applied only when both ends are present; with only one
                            // end set, no date condition is added. BETWEEN includes both bounds.
                            if (objFilter.StartDate != null && objFilter.EndDate != null)
                            {
                                query.AppendLine("   AND t.\"DateTrajectory\" BETWEEN @DateStart AND @DateEnd ");
                                cmd.Parameters.AddWithValue("DateStart", objFilter.StartDate);
                                cmd.Parameters.AddWithValue("DateEnd", objFilter.EndDate);
                            }
                        }

                        query.AppendLine("GROUP BY ");
                        query.AppendLine("	 t.\"Id\" ");
                        query.AppendLine("	,t.\"AnimalId\" ");
                        query.AppendLine("	,a.\"NickName\" ");
                        query.AppendLine("	,d.\"Code\" ");
                        query.AppendLine("	,a.\"Code\" ");
                        query.AppendLine("	,t.\"DateTrajectory\" ");
                        query.AppendLine("ORDER BY t.\"DateTrajectory\" DESC ");
                        query.AppendLine(") ");

                        // Cross-joining with the one-row subquery attaches TotalRows to every row
                        // of CTE before LIMIT and OFFSET cut the page. Traced: with 37 matches,
                        // limit 10 and offset 30, the query returns 7 rows, each with TotalRows
                        // 37. With no matches the subquery is empty, so the cross join is empty
                        // too and the method returns an empty list.
                        query.AppendLine("SELECT * FROM CTE, ");
                        query.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        query.AppendLine("LIMIT @limit OFFSET @offset ");

                        cmd.CommandText = query.ToString();
                        // Parameters can be added after CommandText is set, because they are bound
                        // by name when the command executes.
                        cmd.Parameters.AddWithValue("propertyId", propertyId);
                        cmd.Parameters.AddWithValue("limit", limit);
                        cmd.Parameters.AddWithValue("offset", offset);
                        // The value returned by ValidateSearch is wrapped in % on both sides, so
                        // it matches anywhere inside the nickname or code. LOWER on both sides of
                        // LIKE makes the match case-insensitive.
                        cmd.Parameters.AddWithValue("search", string.Format("%{0}%", ValidateSearch(search)));

                        var dr = cmd.ExecuteReader(CommandBehavior.Default);

                        Trajectory trajectory = null;
                        while (dr.Read())
                        {
                            // Count repeats the same TotalRows on every item. When the LEFT JOIN
                            // found no animal, Animal Id falls back to 0 and its text fields to
                            // null.
                            trajectory = new Trajectory
                            {
                                Id = string.IsNullOrEmpty(dr["Id"].ToString()) ? 0 : Convert.ToInt64(dr["Id"].ToString()),
                                DateTrajectory = (dr["DateTrajectory"] != DBNull.Value ? Convert.ToDateTime(dr["DateTrajectory"]) : (DateTime?)null),
                                Count = string.IsNullOrEmpty(dr["TotalRows"].ToString()) ? 0 : Convert.ToInt64(dr["TotalRows"].ToString()),
                                Device = new Device
                                {
                                    Code = string.IsNullOrEmpty(dr["DeviceCode"].ToString()) ? null : dr["DeviceCode"].ToString()
                                },
                                Animal = new Animal
                                {
                                    Id = string.IsNullOrEmpty(dr["AnimalId"].ToString()) ? 0 : Convert.ToInt64(dr["AnimalId"].ToString()),
                                    NickName = string.IsNullOrEmpty(dr["AnimalNickName"].ToString()) ? null : dr["AnimalNickName"].ToString(),
                                    Code = string.IsNullOrEmpty(dr["AnimalCode"].ToString()) ? null : dr["AnimalCode"].ToString()
                                }
                            };
                            trajectories.Add(trajectory);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar as trajetorias", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<Trajectory> List(string search, string filter,  int limit, long offset, long propertyId, DateTime? dateLimit)");
            _logger.LogDebug("return: [{0}]", trajectories);
            return trajectories;
        }




        // Buscar trajetorias para plotar no mapa
        public ICollection<Trajectory> GetAllTrajectories(long propertyId)
        {
            // Loads every active trajectory of a property in ascending date order, for plotting on
            // the map. Device is a LEFT JOIN, so a trajectory without a device is kept with a null
            // device code. The plain JOIN on Animal drops trajectories that have no animal.
            _logger.LogDebug("enter in: ICollection<Trajectory> GetAllTrajectories(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<Trajectory> trajectories = new List<Trajectory>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        var query = new StringBuilder();

                        query.AppendLine("SELECT ");
                        query.AppendLine("   t.\"Id\" ");
                        query.AppendLine("	,a.\"Code\" ");
                        query.AppendLine("	,a.\"NickName\" ");
                        query.AppendLine("	,d.\"Code\" AS DeviceCode ");
                        query.AppendLine("	,t.\"DateTrajectory\" ");
                        query.AppendLine("FROM  public.\"Trajectory\" t  ");
                        query.AppendLine("LEFT JOIN \"Device\" d ");
                        query.AppendLine("   ON d.\"Id\" = t.\"DeviceId\" ");
                        query.AppendLine("JOIN public.\"Animal\" a ");
                        query.AppendLine("   ON a.\"Id\" = t.\"AnimalId\" ");
                        query.AppendLine("WHERE  t.\"PropertyId\" = @propertyId ");
                        query.AppendLine("    AND t.\"Active\" = true ");
                        query.AppendLine("ORDER BY t.\"DateTrajectory\" ASC ");

                        cmd.CommandText = query.ToString();
                        cmd.Parameters.AddWithValue("propertyId", propertyId);

                        var dr = cmd.ExecuteReader(CommandBehavior.Default);
                        Trajectory trajectory = null;
                        while (dr.Read())
                        {
                            trajectory = new Trajectory
                            {
                                Id = string.IsNullOrEmpty(dr["Id"].ToString()) ? 0 : Convert.ToInt64(dr["Id"].ToString()),
                                DateTrajectory = (dr["DateTrajectory"] != DBNull.Value ? Convert.ToDateTime(dr["DateTrajectory"]) : (DateTime?)null),
                                Device = new Device
                                {
                                    Code = string.IsNullOrEmpty(dr["DeviceCode"].ToString()) ? null : dr["DeviceCode"].ToString()
                                },
                                Animal = new Animal
                                {
                                    NickName = string.IsNullOrEmpty(dr["NickName"].ToString()) ? null : dr["NickName"].ToString()
                                }
                            };

                            // Builds the same "nickname - code" label as GetById, row by row.
                            // a."Code" is the animal code, since the device code is aliased
                            // DeviceCode.
                            if (!string.IsNullOrEmpty(trajectory.Animal.NickName))
                            {
                                trajectory.Animal.NickName = trajectory.Animal.NickName + " - ";
                            }

                            trajectory.Animal.NickName += string.IsNullOrEmpty(dr["Code"].ToString()) ? null : dr["Code"].ToString();
                            trajectories.Add(trajectory);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar recuperar os dados referentes as trajet&oacute;ria.", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<Trajectory> GetAllTrajectories(long propertyId");
            _logger.LogDebug("return: [{0}]", trajectories);
            return trajectories;
        }

        // Busca avancada
        public ICollection<Trajectory> AdvancedSearchByTrajectories( TrajectorySearchDTO trajectorySearchDTO, Boolean useTime )
        {
            // Finds the trajectories recorded by the device with the given code, oldest first,
            // filling only Id and the animal's nickname and code. The Active flag is not checked,
            // so inactive trajectories are returned as well. An unknown device code yields an
            // empty list.
            _logger.LogDebug("enter in: ICollection<Trajectory> AdvancedSearchByTrajectories(TrajectorySearchDTO trajectorySearchDTO, Boolean useTime)");
            _logger.LogDebug("trajectorySearchDTO: [{0}]", trajectorySearchDTO);
            _logger.LogDebug("useTime: [{0}]", useTime);
            ICollection<Trajectory> trajectories = new List<Trajectory>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        var query = new StringBuilder();

                        query.AppendLine("SELECT ");
                        query.AppendLine("   t.\"Id\" ");
                        query.AppendLine("	,a.\"NickName\" AS AnimalNickName ");
                        query.AppendLine("	,a.\"Code\" AS AnimalCode ");
                        query.AppendLine("FROM  public.\"Trajectory\" t  ");
                        query.AppendLine("INNER JOIN \"Device\" d ");
                        query.AppendLine("   ON d.\"Id\" = t.\"DeviceId\" ");
                        // The LEFT JOIN on Animal keeps trajectories without an animal; their
                        // nickname and code become null.
                        query.AppendLine("LEFT JOIN \"Animal\" a ");
                        query.AppendLine("   ON a.\"Id\" = t.\"AnimalId\" ");
                        query.AppendLine("WHERE d.\"Code\" = @deviceCode  ");
                        // When useTime is false, no date condition is added and every trajectory
                        // of the device is returned.
                        if (useTime)
                        {
                            // Both sides are cast to date, so the time of day is ignored and both
                            // end days are included. A trajectory late on the end day still
                            // matches, even if dateEnd carries an earlier time.
                            query.AppendLine("AND t.\"DateTrajectory\"::date BETWEEN @startDate::date AND @endDate::date ");
                        }
                        query.AppendLine("ORDER BY t.\"DateTrajectory\" ASC ");

                        cmd.CommandText = query.ToString();
                        // The device code is compared with =, so only an exact match of the whole
                        // code selects rows.
                        cmd.Parameters.AddWithValue("deviceCode", trajectorySearchDTO.deviceCode);
                        // The date parameters are added under the same useTime condition as the
                        // SQL clause. Adding the clause without them would leave @startDate and
                        // @endDate unbound, and the query would fail.
                        if (useTime)
                        {
                            cmd.Parameters.AddWithValue("startDate",NpgsqlTypes.NpgsqlDbType.Date).Value = trajectorySearchDTO.dateStart;
                            cmd.Parameters.AddWithValue("endDate", NpgsqlTypes.NpgsqlDbType.Date).Value = trajectorySearchDTO.dateEnd;
                        }

                        var dr = cmd.ExecuteReader(CommandBehavior.Default);
                        Trajectory trajectory = null;
                        while (dr.Read())
                        {
                            trajectory = new Trajectory
                            {
                                Id = string.IsNullOrEmpty(dr["Id"].ToString()) ? 0 : Convert.ToInt64(dr["Id"].ToString()),
                                Animal = new Animal
                                {
                                    NickName = string.IsNullOrEmpty(dr["AnimalNickName"].ToString()) ? null : dr["AnimalNickName"].ToString(),
                                    Code = string.IsNullOrEmpty(dr["AnimalCode"].ToString()) ? null : dr["AnimalCode"].ToString()
                                }
                            };

                            trajectories.Add(trajectory);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao buscar os dados das trajet&oacute;ria.", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<Trajectory> AdvancedSearchByTrajectories(TrajectorySearchDTO trajectorySearchDTO, Boolean useTime)");
            _logger.LogDebug("return: [{0}]", trajectories);
            return trajectories;
        }
    };
}
