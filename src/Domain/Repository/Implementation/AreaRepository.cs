/*
 * Reads and writes rows of the PostgreSQL "Area" table and maps them to Area objects, filling in
 * the father area, property, georeferenced polygon, child list and counts as each query needs.
 * Each data method opens its own connection from the "WorkFlow" connection string, builds
 * parameterised SQL with a StringBuilder, runs it and hands the connection to CloseResources in a
 * finally block, so no connection is shared between calls. Errors the server reports arrive as
 * PostgresException and are rewrapped as RepositoryException; other exception types propagate
 * unchanged. Readers convert columns through ToString, so database NULLs become 0, false or null
 * on the model. GetHierarquicalArea assembles a tree from a recursive query, then attaches
 * per-area animal counts from a second query.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// Npgsql implementation of IAreaRepository that uses GetConnectionString, CloseResources and
    /// ValidateSearch from NpgsqlBaseRepository. Besides the logger it keeps no state, so one call
    /// leaves nothing behind for the next.
    /// </summary>
    public class AreaRepository : NpgsqlBaseRepository, IAreaRepository
    {
        /// <summary>
        /// Used only for debug tracing of inputs and results.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// The generic ILogger&lt;AreaRepository&gt; gives log entries this class's category.
        /// </summary>
        public AreaRepository(ILogger<AreaRepository> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Inserts one row and writes the generated key back into area.Id, then returns the same
        /// instance it was given. Property must be non-null because its Id is read without a check.
        /// A null Property raises NullReferenceException before the query runs, and the catch below
        /// does not convert it.
        /// </summary>
        public Area Create(Area area)
        {
            _logger.LogDebug("enter in: Area Create(Area area)");
            _logger.LogDebug("area: [{0}]", area);
            using NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                conn.Open();
                using var command = conn.CreateCommand();
                StringBuilder sql = new StringBuilder();
                // The INSERT and SELECT lastval() run as one command text. lastval() returns the
                // value most recently produced by a sequence in this session, which is the key
                // just generated when the Id column draws from a sequence.
                sql.AppendLine("INSERT INTO public.\"Area\" ");
                sql.AppendLine("           (\"AreaFatherId\" ");
                sql.AppendLine("           ,\"LevelBase\" ");
                sql.AppendLine("           ,\"Name\" ");
                sql.AppendLine("           ,\"PropertyId\" ");
                sql.AppendLine("           ,\"GeoreferencingId\")  ");
                sql.AppendLine("VALUES ");
                sql.AppendLine("           (@AreaFatherId ");
                sql.AppendLine("           ,@LevelBase ");
                sql.AppendLine("           ,@Name ");
                sql.AppendLine("           ,@PropertyId ");
                sql.AppendLine("           ,@GeoreferencingId); ");
                sql.AppendLine("SELECT lastval(); ");
                command.CommandText = sql.ToString();
                // A missing father is stored as SQL NULL through DBNull.Value. A father object
                // whose Id is 0 is still sent as 0, because only null is tested here.
                if (area.AreaFather != null)
                {
                    command.Parameters.AddWithValue("AreaFatherId", area.AreaFather.Id);
                }
                else
                {
                    command.Parameters.AddWithValue("AreaFatherId", DBNull.Value);
                }
                command.Parameters.AddWithValue("LevelBase", area.LevelBase);
                command.Parameters.AddWithValue("Name", area.Name);
                command.Parameters.AddWithValue("PropertyId", area.Property.Id);
                // Unlike the father, the georeferencing link also needs a positive Id. A
                // Georeferencing with Id 0 or below is stored as NULL instead of as that number.
                if (area.Georeferencing != null && area.Georeferencing.Id > 0)
                {
                    command.Parameters.AddWithValue("GeoreferencingId", area.Georeferencing.Id);
                }
                else
                {
                    command.Parameters.AddWithValue("GeoreferencingId", DBNull.Value);
                }
                // ExecuteScalar yields the first column of the first row of the first result set.
                // The INSERT returns no rows, so the value is lastval()'s bigint, which is unboxed
                // directly to long.
                area.Id = (long)command.ExecuteScalar();
            }
            catch (PostgresException ex)
            {
                // Only PostgresException is rewrapped; the original stays available as the inner
                // exception.
                throw new RepositoryException("Erro ao tentar criar Area", ex);
            }
            finally
            {
                // Runs whether or not the command failed; the using declaration disposes the
                // connection again when the method exits.
                CloseResources(conn);
            }
            _logger.LogDebug("exit: Area Create(Area area)");
            _logger.LogDebug("return: [{0}]", area);
            return area;
        }

        /// <summary>
        /// Overwrites every data column of the row whose Id equals area.Id with the object's
        /// current values, using the same NULL rules as Create. No affected-row count is checked:
        /// if no row has that Id, nothing changes, no exception is raised and the same object comes
        /// back.
        /// </summary>
        public Area Update(Area area)
        {
            _logger.LogDebug("enter in: Area Update(Area area)");
            _logger.LogDebug("area: [{0}]", area);
            using NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                conn.Open();
                using var command = conn.CreateCommand();
                StringBuilder sql = new StringBuilder();
                sql.AppendLine("UPDATE public.\"Area\" ");
                sql.AppendLine("		SET \"AreaFatherId\" = @AreaFatherId ");
                sql.AppendLine("		,\"LevelBase\" = @LevelBase ");
                sql.AppendLine("		,\"Name\" = @Name ");
                sql.AppendLine("		,\"PropertyId\" = @PropertyId ");
                sql.AppendLine("		,\"GeoreferencingId\" = @GeoreferencingId ");
                sql.AppendLine("WHERE \"Id\" = @Id");
                command.CommandText = sql.ToString();
                command.Parameters.AddWithValue("Id", area.Id);
                if (area.AreaFather != null)
                {
                    command.Parameters.AddWithValue("AreaFatherId", area.AreaFather.Id);
                }
                else
                {
                    command.Parameters.AddWithValue("AreaFatherId", DBNull.Value);
                }
                command.Parameters.AddWithValue("LevelBase", area.LevelBase);
                command.Parameters.AddWithValue("Name", area.Name);
                // As in Create, Property must be non-null here or a NullReferenceException escapes
                // unwrapped.
                command.Parameters.AddWithValue("PropertyId", area.Property.Id);
                if (area.Georeferencing != null && area.Georeferencing.Id > 0)
                {
                    command.Parameters.AddWithValue("GeoreferencingId", area.Georeferencing.Id);
                }
                else
                {
                    command.Parameters.AddWithValue("GeoreferencingId", DBNull.Value);
                }
                // The UPDATE produces no result set, so the return of ExecuteScalar is discarded.
                command.ExecuteScalar();
            }
            catch (PostgresException ex)
            {
                throw new RepositoryException("Erro ao tentar atualizar Area", ex);
            }
            finally
            {
                CloseResources(conn);
            }
            _logger.LogDebug("exit: Area Update(Area area)");
            _logger.LogDebug("return: [{0}]", area);
            return area;
        }

        /// <summary>
        /// Removes the row with the given Id and reports nothing back, so an Id with no row passes
        /// silently. Anything the server refuses arrives as PostgresException and leaves as
        /// RepositoryException.
        /// </summary>
        public void Delete(long id)
        {
            _logger.LogDebug("enter in: void Delete(long id)");
            _logger.LogDebug("id: [{0}]", id);
            using NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                conn.Open();
                using var command = conn.CreateCommand();
                StringBuilder sql = new StringBuilder();
                sql.AppendLine("DELETE FROM public.\"Area\" WHERE \"Id\" = @Id");
                command.CommandText = sql.ToString();
                command.Parameters.AddWithValue("Id", id);
                command.ExecuteScalar();
            }
            catch (PostgresException ex)
            {
                throw new RepositoryException("Erro ao tentar deletar Area", ex);
            }
            finally
            {
                CloseResources(conn);
            }
            _logger.LogDebug("exit: void Delete(long id)");
        }

        /// <summary>
        /// Loads one area by Id, but only if it belongs to propertyId. The property condition sits
        /// in the INNER JOIN, so an area of another property yields no row and the method returns
        /// null. The father's name comes from a self-join and the polygon text from the
        /// georeferencing row. Both of those joins are LEFT, so a missing father or georeferencing
        /// still returns the area.
        /// </summary>
        public Area GetById(long id, long propertyId)
        {
            _logger.LogDebug("enter in: Area GetById(long id, long propertyId)");
            _logger.LogDebug("id: [{0}]", id);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            Area area = null;
            using NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                conn.Open();
                using var command = conn.CreateCommand();
                StringBuilder sql = new StringBuilder();
                sql.AppendLine("SELECT ");
                sql.AppendLine("		a.\"Id\" ");
                sql.AppendLine("		,a.\"AreaFatherId\" ");
                sql.AppendLine("		,a.\"LevelBase\" ");
                sql.AppendLine("		,a.\"Name\" ");
                sql.AppendLine("		,a.\"PropertyId\" ");
                sql.AppendLine("		,a.\"GeoreferencingId\" ");
                sql.AppendLine("		,g.\"Coordinates\" ");
                sql.AppendLine("		,ar.\"Name\" AS FatherName ");
                sql.AppendLine("FROM public.\"Area\" a ");
                sql.AppendLine("INNER JOIN public.\"Property\" p ");
                sql.AppendLine("   ON a.\"PropertyId\" = p.\"Id\" ");
                sql.AppendLine("   AND a.\"PropertyId\" = @propertyId ");
                sql.AppendLine("LEFT JOIN public.\"Georeferencing\" g ");
                sql.AppendLine("   ON a.\"GeoreferencingId\" = g.\"Id\" ");
                sql.AppendLine("LEFT JOIN public.\"Area\" ar ");
                sql.AppendLine("   ON a.\"AreaFatherId\" = ar.\"Id\" ");
                sql.AppendLine("WHERE a.\"Id\" = @Id ");
                command.CommandText = sql.ToString();
                command.Parameters.AddWithValue("id", id);
                command.Parameters.AddWithValue("propertyId", propertyId);
                // The reader is read to the end and each row replaces area, so if several rows
                // came back, the last one read would be returned.
                var reader = command.ExecuteReader(CommandBehavior.Default);
                while (reader.Read())
                {
                    // DBNull renders as an empty string through ToString, so a NULL Id becomes 0,
                    // a NULL Name becomes null and a NULL LevelBase becomes false. A non-null
                    // boolean renders as "True" or "False", which Convert.ToBoolean parses back.
                    area = new Area
                    {
                        Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                        LevelBase = !string.IsNullOrEmpty(reader["LevelBase"].ToString()) && Convert.ToBoolean(reader["LevelBase"].ToString()),
                        Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString()
                    };
                    var georeferencingId = string.IsNullOrEmpty(reader["GeoreferencingId"].ToString()) ? 0 : Convert.ToInt64(reader["GeoreferencingId"].ToString());
                    var propertyIdNullable = string.IsNullOrEmpty(reader["PropertyId"].ToString()) ? 0 : Convert.ToInt64(reader["PropertyId"].ToString());
                    // The query already filters on propertyId, so this is skipped only when the
                    // stored PropertyId is 0 or negative. The property receives its Id and nothing
                    // else.
                    if (propertyIdNullable > 0)
                    {
                        area.Property = new Property
                        {
                            Id = propertyIdNullable
                        };
                    }
                    // A Georeferencing object is built only for a positive key. Coordinates is not
                    // assigned when the joined row has no coordinate text, so callers must check
                    // it for null even when Georeferencing itself is present.
                    if (georeferencingId > 0)
                    {
                        area.Georeferencing = new Georeferencing
                        {
                            Id = georeferencingId,
                            CoordinatesLine = string.IsNullOrEmpty(reader["Coordinates"].ToString()) ? null : reader["Coordinates"].ToString()
                        };
                        if (area.Georeferencing.CoordinatesLine != null)
                        {
                            // The raw text stays in CoordinatesLine and is also handed to the
                            // Polygon constructor. Anything that constructor throws is not a
                            // PostgresException, so it propagates unwrapped.
                            area.Georeferencing.Coordinates = new Polygon(area.Georeferencing.CoordinatesLine);
                        }
                    }
                    // The father is a shallow object holding only its Id and the name from the
                    // FatherName column. It has no property, georeferencing or father of its own.
                    long areaFatherId = string.IsNullOrEmpty(reader["AreaFatherId"].ToString()) ? 0 : Convert.ToInt64(reader["AreaFatherId"].ToString());
                    if (areaFatherId > 0)
                    {
                        area.AreaFather = new Area()
                        {
                            Id = areaFatherId,
                            Name = string.IsNullOrEmpty(reader["FatherName"].ToString()) ? null : reader["FatherName"].ToString()
                        };
                    }
                }
            }
            catch (PostgresException ex)
            {
                throw new RepositoryException("Erro ao tentar obter Area", ex);
            }
            finally
            {
                CloseResources(conn);
            }
            _logger.LogDebug("exit: Area GetById(long id, long propertyId)");
            _logger.LogDebug("return: [{0}]", area);
            return area;
        }

        /// <summary>
        /// Finds an area by name within one property, which must also belong to accountId. Both
        /// conditions are in the INNER JOIN, so a mismatch on either returns null. Both sides are
        /// lowered before LIKE and no wildcards are added here, so a plain name matches exactly but
        /// ignoring case, while a caller-supplied % or _ acts as a pattern. Example: "Pasto"
        /// matches a stored "pasto" but not "Pasto 2", while "Pasto%" matches both.
        /// </summary>
        public Area GetByName(string name, long accountId, long propertyId)
        {
            _logger.LogDebug("enter in: Area GetByName(string name, long accountId, long propertyId)");
            _logger.LogDebug("name: [{0}]", name);
            _logger.LogDebug("accountId: [{0}]", accountId);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            Area area = null;
            using NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                conn.Open();
                using var command = conn.CreateCommand();
                StringBuilder sql = new StringBuilder();
                sql.AppendLine("SELECT ");
                sql.AppendLine("		a.\"Id\" ");
                sql.AppendLine("		,a.\"AreaFatherId\" ");
                sql.AppendLine("		,a.\"LevelBase\" ");
                sql.AppendLine("		,a.\"Name\" ");
                sql.AppendLine("		,a.\"PropertyId\" ");
                sql.AppendLine("		,a.\"GeoreferencingId\" ");
                sql.AppendLine("		,g.\"Coordinates\" ");
                sql.AppendLine("FROM public.\"Area\" a ");
                sql.AppendLine("INNER JOIN public.\"Property\" p ");
                sql.AppendLine("   ON a.\"PropertyId\" = p.\"Id\" ");
                sql.AppendLine("   AND a.\"PropertyId\" = @PropertyId ");
                sql.AppendLine("   AND p.\"AccountId\" = @accountId ");
                sql.AppendLine("LEFT JOIN public.\"Georeferencing\" g ");
                sql.AppendLine("   ON a.\"GeoreferencingId\" = g.\"Id\" ");
                sql.AppendLine("WHERE LOWER(a.\"Name\") LIKE LOWER(@name) ");
                command.CommandText = sql.ToString();
                command.Parameters.AddWithValue("name", name);
                command.Parameters.AddWithValue("accountId", accountId);
                command.Parameters.AddWithValue("PropertyId", propertyId);
                var reader = command.ExecuteReader(CommandBehavior.Default);
                // When the pattern matches several areas, each row overwrites area and the last
                // one read is returned. The query has no ORDER BY, so which row that is depends on
                // the database.
                while (reader.Read())
                {
                    area = new Area
                    {
                        Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                        LevelBase = !string.IsNullOrEmpty(reader["LevelBase"].ToString()) && Convert.ToBoolean(reader["LevelBase"].ToString()),
                        Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString()
                    };
                    long areaFatherId = string.IsNullOrEmpty(reader["AreaFatherId"].ToString()) ? 0 : Convert.ToInt64(reader["AreaFatherId"].ToString());
                    if (areaFatherId > 0)
                    {
                        // Only the father's Id is filled; this query has no self-join, so the
                        // father's name stays unset.
                        area.AreaFather = new Area()
                        {
                            Id = areaFatherId
                        };
                    }
                    // Property is always attached here, even with Id 0 when the column is NULL.
                    // GetById instead skips it for a non-positive key.
                    Property property = new Property();
                    property.Id = string.IsNullOrEmpty(reader["PropertyId"].ToString()) ? 0 : Convert.ToInt64(reader["PropertyId"].ToString());
                    area.Property = property;
                    long geoId = string.IsNullOrEmpty(reader["GeoreferencingId"].ToString()) ? 0 : Convert.ToInt64(reader["GeoreferencingId"].ToString());
                    if (geoId > 0)
                    {
                        area.Georeferencing = new Georeferencing
                        {
                            Id = geoId,
                            CoordinatesLine = string.IsNullOrEmpty(reader["Coordinates"].ToString()) ? null : reader["Coordinates"].ToString()
                        };
                        if (area.Georeferencing.CoordinatesLine != null)
                        {
                            area.Georeferencing.Coordinates = new Polygon(area.Georeferencing.CoordinatesLine);
                        }
                    }
                }
            }
            catch (PostgresException ex)
            {
                throw new RepositoryException("Erro ao tentar obter Area", ex);
            }
            finally
            {
                CloseResources(conn);
            }
            _logger.LogDebug("exit: Area GetByName(string name, long accountId, long propertyId)");
            _logger.LogDebug("return: [{0}]", area);
            return area;
        }

        /// <summary>
        /// Returns the name stored for an Id, with no property or account scoping. No row gives the
        /// initial empty string, a row with a NULL or empty name gives null, and otherwise the
        /// stored name is returned.
        /// </summary>
        public string GetNameById(long areaId)
        {
            _logger.LogDebug("enter in: string GetNameById(long areaId)");
            _logger.LogDebug("areaId: [{0}]", areaId);
            var connectionString = GetConnectionString("WorkFlow");
            string name = "";
            using NpgsqlConnection conn = new NpgsqlConnection(connectionString);
            try
            {
                conn.Open();
                using var command = conn.CreateCommand();
                StringBuilder sql = new StringBuilder();
                sql.AppendLine("SELECT ");
                sql.AppendLine("		a.\"Name\" ");
                sql.AppendLine("FROM public.\"Area\" a ");
                sql.AppendLine("WHERE a.\"Id\" = @areaId ");
                command.CommandText = sql.ToString();
                command.Parameters.AddWithValue("areaId", areaId);
                // Each row read overwrites name, so if several rows matched, the last one would
                // win.
                var reader = command.ExecuteReader(CommandBehavior.Default);
                while (reader.Read())
                {
                    name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString();
                }
            }
            catch (PostgresException ex)
            {
                throw new RepositoryException("Erro ao tentar obter o nome da área", ex);
            }
            finally
            {
                CloseResources(conn);
            }
            _logger.LogDebug("exit: string GetNameById(long areaId)");
            _logger.LogDebug("return: [{0}]", name);
            return name;
        }

        /// <summary>
        /// Lists every area of one property sorted by name, filling only Id and Name; father,
        /// property, level and georeferencing stay unset. No matching rows gives an empty list,
        /// never null.
        /// </summary>
        public ICollection<Area> GetAll(long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Area> GetAll(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<Area> areas = new List<Area>();
            using NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                conn.Open();
                using var command = conn.CreateCommand();
                StringBuilder sql = new StringBuilder();
                sql.AppendLine("SELECT ");
                sql.AppendLine("		a.\"Id\" ");
                sql.AppendLine("		,a.\"Name\" ");
                sql.AppendLine("FROM public.\"Area\" a ");
                sql.AppendLine("INNER JOIN public.\"Property\" p ");
                sql.AppendLine("   ON a.\"PropertyId\" = p.\"Id\" ");
                sql.AppendLine("   AND a.\"PropertyId\" = @propertyId ");
                sql.AppendLine("ORDER BY a.\"Name\" ASC ");
                command.CommandText = sql.ToString();
                command.Parameters.AddWithValue("propertyId", propertyId);
                var reader = command.ExecuteReader(CommandBehavior.Default);
                Area area = null;
                while (reader.Read())
                {
                    area = new Area
                    {
                        Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString(),
                        Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString())
                    };
                    areas.Add(area);
                }
            }
            catch (PostgresException ex)
            {
                throw new RepositoryException("Erro ao tentar listar Area", ex);
            }
            finally
            {
                CloseResources(conn);
            }
            _logger.LogDebug("exit: ICollection<Area> GetAll(long propertyId)");
            _logger.LogDebug("return: [{0}]", areas);
            return areas;
        }

        /// <summary>
        /// Works like GetAll but keeps only areas whose LevelBase equals the given flag, and also
        /// fills LevelBase. A NULL LevelBase is true under neither "= true" nor "= false", so such
        /// rows appear in neither list.
        /// </summary>
        public ICollection<Area> GetAllByLevel(long propertyId, bool levelBase)
        {
            _logger.LogDebug("enter in: ICollection<Area> GetAllLevelBase(long propertyId, bool levelBase)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("levelBase: [{0}]", levelBase);
            ICollection<Area> areas = new List<Area>();
            using NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                conn.Open();
                using var command = conn.CreateCommand();
                StringBuilder sql = new StringBuilder();
                sql.AppendLine("SELECT ");
                sql.AppendLine("		a.\"Id\" ");
                sql.AppendLine("		,a.\"AreaFatherId\" ");
                sql.AppendLine("		,a.\"LevelBase\" ");
                sql.AppendLine("		,a.\"Name\" ");
                sql.AppendLine("		,a.\"PropertyId\" ");
                sql.AppendLine("		,a.\"GeoreferencingId\" ");
                sql.AppendLine("FROM public.\"Area\" a ");
                sql.AppendLine("INNER JOIN public.\"Property\" p ");
                sql.AppendLine("   ON a.\"PropertyId\" = p.\"Id\" ");
                sql.AppendLine("   AND a.\"PropertyId\" = @propertyId ");
                sql.AppendLine("WHERE a.\"LevelBase\" = @levelBase ");
                sql.AppendLine("ORDER BY a.\"Name\" ASC ");
                command.CommandText = sql.ToString();
                command.Parameters.AddWithValue("propertyId", propertyId);
                command.Parameters.AddWithValue("levelBase", levelBase);
                var reader = command.ExecuteReader(CommandBehavior.Default);
                Area area = null;
                while (reader.Read())
                {
                    // A NULL LevelBase is detected here by comparing with DBNull.Value instead of
                    // an empty string, and it gives the same false as the other readers.
                    area = new Area
                    {
                        Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString(),
                        Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                        LevelBase = reader["LevelBase"] != DBNull.Value && Convert.ToBoolean(reader["LevelBase"].ToString())
                    };
                    areas.Add(area);
                }
            }
            catch (PostgresException ex)
            {
                throw new RepositoryException("Erro ao tentar listar Area", ex);
            }
            finally
            {
                CloseResources(conn);
            }
            _logger.LogDebug("exit: ICollection<Area> GetAll(long propertyId, bool levelBase)");
            _logger.LogDebug("return: [{0}]", areas);
            return areas;
        }

        /// <summary>
        /// Returns one page of a property's areas whose own name, property name or father's name
        /// contains the search text, sorted by name. Each area gets its father, property, Locked
        /// flag and the total match count. limit and offset go straight into LIMIT and OFFSET, and
        /// both sides of each LIKE are lowered, so matching ignores case.
        /// </summary>
        public ICollection<Area> List(string search, int limit, long offset, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Area> List(string search, int limit, long offset, long propertyId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<Area> areas = new List<Area>();
            using NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                conn.Open();
                using var command = conn.CreateCommand();
                StringBuilder sql = new StringBuilder();
                // The CTE numbers every matching area by name with ROW_NUMBER, so the highest
                // Number equals the number of matches before paging.
                sql.AppendLine("WITH CTE AS ( ");
                sql.AppendLine("SELECT ");
                sql.AppendLine("	a.\"Id\" ");
                sql.AppendLine("	,a.\"AreaFatherId\" ");
                sql.AppendLine("	,a.\"LevelBase\" ");
                sql.AppendLine("	,a.\"PropertyId\" ");
                sql.AppendLine("	,a.\"Name\" ");
                sql.AppendLine("	,a.\"GeoreferencingId\" ");
                sql.AppendLine("	,ar.\"Name\" AS AreaFatherName ");
                sql.AppendLine("	,p.\"Name\" AS PropertyName ");
                // Each COUNT counts non-null ids from its LEFT JOIN, so an area with no children
                // and no resource links gets 0 for both. With both joins present the rows
                // multiply: 2 children and 3 resource links give 6 for each count. Only the
                // comparison with zero is used below, so the product does not change the result.
                sql.AppendLine("	,COUNT(are.\"Id\") AS CountArea ");
                sql.AppendLine("	,COUNT(r.\"Id\") AS CountResource ");
                sql.AppendLine("	,ROW_NUMBER() OVER(ORDER BY a.\"Name\" ASC) AS Number ");
                sql.AppendLine("FROM public.\"Area\" a ");
                sql.AppendLine("INNER JOIN \"Property\" p ");
                sql.AppendLine("   ON a.\"PropertyId\" = p.\"Id\" ");
                // The property filter is in the join condition, not the WHERE, so the OR-ed name
                // conditions below can only choose among this property's areas.
                sql.AppendLine("   AND p.\"Id\" = @propertyId ");
                sql.AppendLine("LEFT JOIN \"Area\" ar ");
                sql.AppendLine("   ON a.\"AreaFatherId\" = ar.\"Id\" ");
                sql.AppendLine("LEFT JOIN \"Area\" are ");
                sql.AppendLine("   ON are.\"AreaFatherId\" = a.\"Id\" ");
                sql.AppendLine("LEFT JOIN \"ResourceArea\" r ");
                sql.AppendLine("   ON r.\"AreaId\" = a.\"Id\" ");
                // ar comes from a LEFT JOIN, so for an area without a father ar.Name is NULL and
                // that branch is never true. The area can still match through its own name or its
                // property's name.
                sql.AppendLine("WHERE " +
                    " LOWER(a.\"Name\") LIKE LOWER(@search)   ");
                sql.AppendLine("    OR LOWER(p.\"Name\") LIKE LOWER(@search)   ");
                sql.AppendLine("    OR LOWER(ar.\"Name\") LIKE LOWER(@search)  ");

                sql.AppendLine("GROUP BY ");
                sql.AppendLine("	a.\"Id\" ");
                sql.AppendLine("	,a.\"AreaFatherId\" ");
                sql.AppendLine("	,a.\"LevelBase\" ");
                sql.AppendLine("	,a.\"Name\" ");
                sql.AppendLine("	,a.\"PropertyId\" ");
                sql.AppendLine("	,a.\"GeoreferencingId\" ");
                sql.AppendLine("	,ar.\"Name\" ");
                sql.AppendLine("	,p.\"Name\" ");
                sql.AppendLine(") ");
                // The one-row subquery picks the largest Number, and the comma cross-joins it onto
                // every CTE row, so each returned row carries the total. Example: 23 matches with
                // limit 10 and offset 20 return Numbers 21 to 23, each with TotalRows 23. With no
                // matches the subquery is empty, the cross join is empty and an empty list comes
                // back.
                sql.AppendLine("SELECT * FROM CTE, ");
                sql.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                sql.AppendLine("ORDER BY Number ASC ");
                sql.AppendLine("LIMIT @limit OFFSET @offset ");
                command.CommandText = sql.ToString();
                command.Parameters.AddWithValue("limit", limit);
                command.Parameters.AddWithValue("offset", offset);
                // The text from ValidateSearch is wrapped in % on both sides so it matches
                // anywhere in a name; "pas" becomes "%pas%".
                command.Parameters.AddWithValue("search", string.Format("%{0}%", ValidateSearch(search)));
                command.Parameters.AddWithValue("propertyId", propertyId);
                var reader = command.ExecuteReader(CommandBehavior.Default);
                Area area = null;
                while (reader.Read())
                {
                    area = new Area
                    {
                        Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString(),
                        Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                        LevelBase = !string.IsNullOrEmpty(reader["LevelBase"].ToString()) && Convert.ToBoolean(reader["LevelBase"].ToString())
                    };
                    long areaFatherId = string.IsNullOrEmpty(reader["AreaFatherId"].ToString()) ? 0 : Convert.ToInt64(reader["AreaFatherId"].ToString());
                    if (areaFatherId > 0)
                    {
                        area.AreaFather = new Area()
                        {
                            Name = string.IsNullOrEmpty(reader["AreaFatherName"].ToString()) ? null : reader["AreaFatherName"].ToString(),
                            Id = areaFatherId
                        };
                    }
                    long propertyIdNullable = string.IsNullOrEmpty(reader["PropertyId"].ToString()) ? 0 : Convert.ToInt64(reader["PropertyId"].ToString());
                    if (propertyIdNullable > 0)
                    {
                        area.Property = new Property()
                        {
                            Id = propertyIdNullable,
                            Name = string.IsNullOrEmpty(reader["PropertyName"].ToString()) ? null : reader["PropertyName"].ToString()
                        };
                    }

                    // An area counts as Locked when it has at least one child area or ResourceArea
                    // link. Otherwise Locked is not assigned and keeps the Area type's initial
                    // value.
                    long areaChildren = string.IsNullOrEmpty(reader["CountArea"].ToString()) ? 0 : Convert.ToInt64(reader["CountArea"].ToString());
                    long countResources = string.IsNullOrEmpty(reader["CountResource"].ToString()) ? 0 : Convert.ToInt64(reader["CountResource"].ToString());
                    if (areaChildren > 0 || countResources > 0)
                    {
                        area.Locked = true;
                    }
                    // Count holds the number of matches across all pages. Every area of the page
                    // carries the same value, so a caller can work out page counts from any
                    // element.
                    area.Count = string.IsNullOrEmpty(reader["TotalRows"].ToString()) ? 0 : Convert.ToInt64(reader["TotalRows"].ToString());
                    areas.Add(area);
                }
            }
            catch (PostgresException ex)
            {
                throw new RepositoryException("Erro ao tentar listar Area", ex);
            }
            finally
            {
                CloseResources(conn);
            }
            _logger.LogDebug("exit: ICollection<Area> List(string search, int limit, long offset, long propertyId)");
            _logger.LogDebug("return: [{0}]", areas);
            return areas;
        }

        /// <summary>
        /// Lists a property's areas that have a georeferencing row, checking accountId through the
        /// property, sorted by name. Both joins are INNER, so areas without georeferencing, and
        /// properties of another account, give no rows. Property and father are not filled.
        /// </summary>
        public ICollection<Area> GetAllGeoreferencingByPropertyId(long propertyId, long accountId)
        {
            _logger.LogDebug("enter in: ICollection<Area> GetAllGeoreferencingByPropertyId(long propertyId, long accountId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("accountId: [{0}]", accountId);
            ICollection<Area> areas = new List<Area>();
            using NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                conn.Open();
                using var command = conn.CreateCommand();
                StringBuilder sql = new StringBuilder();
                sql.AppendLine("SELECT ");
                sql.AppendLine("		a.\"Id\" ");
                sql.AppendLine("		,a.\"AreaFatherId\" ");
                sql.AppendLine("		,a.\"LevelBase\" ");
                sql.AppendLine("		,a.\"Name\" ");
                sql.AppendLine("		,a.\"PropertyId\" ");
                sql.AppendLine("		,a.\"GeoreferencingId\" ");
                sql.AppendLine("		,g.\"Coordinates\" ");
                sql.AppendLine("FROM public.\"Area\" a ");
                sql.AppendLine("INNER JOIN public.\"Property\" p ");
                sql.AppendLine("   ON a.\"PropertyId\" = p.\"Id\" ");
                sql.AppendLine("   AND p.\"AccountId\" = @accountId ");
                sql.AppendLine("INNER JOIN public.\"Georeferencing\" g ");
                sql.AppendLine("   ON a.\"GeoreferencingId\" = g.\"Id\" ");
                sql.AppendLine("WHERE p.\"Id\" = @propertyId ");
                sql.AppendLine("ORDER BY a.\"Name\" ASC ");
                command.CommandText = sql.ToString();
                command.Parameters.AddWithValue("accountId", accountId);
                command.Parameters.AddWithValue("propertyId", propertyId);
                var reader = command.ExecuteReader(CommandBehavior.Default);
                while (reader.Read())
                {
                    Area area = new Area();
                    area.Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString();
                    area.Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString());
                    area.LevelBase = !string.IsNullOrEmpty(reader["LevelBase"].ToString()) && Convert.ToBoolean(reader["LevelBase"].ToString());
                    // Because of the INNER JOIN the key is normally positive here; the check still
                    // guards a non-positive key the same way the other readers do.
                    var georefId = string.IsNullOrEmpty(reader["GeoreferencingId"].ToString()) ? 0 : Convert.ToInt64(reader["GeoreferencingId"].ToString());
                    if (georefId > 0)
                    {
                        area.Georeferencing = new Georeferencing
                        {
                            Id = georefId,
                            CoordinatesLine = string.IsNullOrEmpty(reader["Coordinates"].ToString()) ? null : reader["Coordinates"].ToString()
                        };
                        if (area.Georeferencing.CoordinatesLine != null)
                        {
                            area.Georeferencing.Coordinates = new Polygon(area.Georeferencing.CoordinatesLine);
                        }
                    }
                    areas.Add(area);
                }
            }
            catch (PostgresException ex)
            {
                throw new RepositoryException("Erro ao tentar listar Area", ex);
            }
            finally
            {
                CloseResources(conn);
            }
            _logger.LogDebug("enter in: ICollection<Area> GetAllGeoreferencingByPropertyId(long propertyId, long accountId)");
            _logger.LogDebug("propertyId: [{0}]", areas);
            return areas;
        }

        /// <summary>
        /// Builds the area tree of one property and returns every node keyed by Id, plus a
        /// synthetic root under key 0. Top-level areas get the root as AreaFather and sit in its
        /// AreaChildren; deeper areas are linked to their father in both directions. After the tree
        /// is built, a second query sets numAnimals on areas that have animals.
        /// </summary>
        public IDictionary<long, Area> GetHierarquicalArea(long propertyId)
        {
            _logger.LogDebug("enter in: IDictionary<long, Area> GetHierarquicalArea(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            IDictionary<long, Area> areaDictionary = new Dictionary<long, Area>();
            // The root sits at level 0, below the level 1 the query assigns to top-level areas.
            // Its child list is created up front because top-level areas are added to it without a
            // null check.
            var mainArea = new Area()
            {
                Id = 0,
                LevelHierarquical = 0,
                AreaChildren = new List<Area>()
            };
            // Key 0 is taken by the root. The loop below looks up only positive father Ids and
            // attaches top-level areas to mainArea directly.
            areaDictionary.Add(0, mainArea);
            var connectionString = GetConnectionString("WorkFlow");
            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    using var command = conn.CreateCommand();
                    StringBuilder sql = new StringBuilder();
                    // The anchor takes the property's areas with no father as level 1, and each
                    // recursive step adds children of rows already found at their father's level
                    // plus 1. Example: A with no father is level 1, its child B is level 2 and B's
                    // child C is level 3. Areas whose chain of fathers never reaches a top-level
                    // area are never reached and are left out.
                    sql.AppendLine("WITH RECURSIVE AreaLevel(\"Id\", \"AreaFatherId\", \"LevelBase\", \"Name\", \"LevelHierarquical\", \"PropertyId\", \"GeoreferencingId\", \"Coordinates\") ");
                    sql.AppendLine("AS ");
                    sql.AppendLine("( ");
                    sql.AppendLine("SELECT ");
                    sql.AppendLine("   a.\"Id\" ");
                    sql.AppendLine("   ,a.\"AreaFatherId\" ");
                    sql.AppendLine("   ,a.\"LevelBase\" ");
                    sql.AppendLine("   ,a.\"Name\" ");
                    sql.AppendLine("   ,1 AS LevelHierarquical ");
                    sql.AppendLine("   ,a.\"PropertyId\" ");
                    sql.AppendLine("   ,a.\"GeoreferencingId\" ");
                    sql.AppendLine("   ,g.\"Coordinates\" ");
                    sql.AppendLine("FROM \"Area\" a ");
                    sql.AppendLine("INNER JOIN \"Property\" p ");
                    sql.AppendLine("   ON a.\"PropertyId\" = p.\"Id\" ");
                    sql.AppendLine("AND a.\"PropertyId\" = @propertyId ");
                    sql.AppendLine("LEFT JOIN \"Georeferencing\" g  ");
                    sql.AppendLine("   ON g.\"Id\" = a.\"GeoreferencingId\" ");
                    sql.AppendLine("WHERE a.\"AreaFatherId\" IS NULL ");
                    sql.AppendLine("UNION ALL ");
                    sql.AppendLine("SELECT  ");
                    sql.AppendLine("   a.\"Id\" ");
                    sql.AppendLine("   ,a.\"AreaFatherId\" ");
                    sql.AppendLine("   ,a.\"LevelBase\" ");
                    sql.AppendLine("   ,a.\"Name\" ");
                    sql.AppendLine("   ,\"LevelHierarquical\" + 1 ");
                    sql.AppendLine("   ,a.\"PropertyId\" ");
                    sql.AppendLine("   ,a.\"GeoreferencingId\" ");
                    sql.AppendLine("   ,g.\"Coordinates\" ");
                    sql.AppendLine("FROM \"Area\" a ");
                    sql.AppendLine("INNER JOIN \"Property\" p ");
                    sql.AppendLine("   ON a.\"PropertyId\" = p.\"Id\" ");
                    sql.AppendLine("AND a.\"PropertyId\" = @propertyId ");
                    sql.AppendLine("LEFT JOIN \"Georeferencing\" g ");
                    sql.AppendLine("   ON g.\"Id\" = a.\"GeoreferencingId\" ");
                    sql.AppendLine("INNER JOIN AreaLevel al ");
                    sql.AppendLine("   ON a.\"AreaFatherId\" = al.\"Id\" ");
                    sql.AppendLine(") ");
                    sql.AppendLine("SELECT  ");
                    sql.AppendLine("	\"Id\" ");
                    sql.AppendLine("	,\"AreaFatherId\" ");
                    sql.AppendLine("	,\"LevelBase\" ");
                    sql.AppendLine("	,\"Name\" ");
                    sql.AppendLine("	,\"LevelHierarquical\" ");
                    sql.AppendLine("	,\"PropertyId\" ");
                    sql.AppendLine("	,\"GeoreferencingId\" ");
                    sql.AppendLine("	,\"Coordinates\" ");
                    sql.AppendLine("FROM AreaLevel ");
                    // Ordering by level makes every father row arrive before its children, which
                    // the dictionary lookup below depends on. Within one level the order is not
                    // fixed.
                    sql.AppendLine("ORDER BY \"LevelHierarquical\" ");
                    command.CommandText = sql.ToString();
                    command.Parameters.AddWithValue("propertyId", propertyId);
                    Area area = null;
                    var reader = command.ExecuteReader(CommandBehavior.Default);
                    while (reader.Read())
                    {
                        // LevelHierarquical falls back to -1 on NULL, though the CTE always
                        // supplies a number.
                        area = new Area
                        {
                            Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                            Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString(),
                            LevelBase = !string.IsNullOrEmpty(reader["LevelBase"].ToString()) && Convert.ToBoolean(reader["LevelBase"].ToString()),
                            LevelHierarquical = string.IsNullOrEmpty(reader["LevelHierarquical"].ToString()) ? -1 : Convert.ToInt32(reader["LevelHierarquical"].ToString())
                        };
                        var georefId = string.IsNullOrEmpty(reader["GeoreferencingId"].ToString()) ? 0 : Convert.ToInt64(reader["GeoreferencingId"].ToString());
                        if (georefId > 0)
                        {
                            area.Georeferencing = new Georeferencing
                            {
                                Id = georefId,
                                CoordinatesLine = string.IsNullOrEmpty(reader["Coordinates"].ToString()) ? null : reader["Coordinates"].ToString()
                            };
                            if (area.Georeferencing.CoordinatesLine != null)
                            {
                                area.Georeferencing.Coordinates = new Polygon(area.Georeferencing.CoordinatesLine);
                            }
                        }
                        // A positive father Id links the area to the father already in the
                        // dictionary and creates that father's child list on first use. If the
                        // father were absent, the area would stay unlinked but would still be
                        // added to the dictionary.
                        var areaFatherId = string.IsNullOrEmpty(reader["AreaFatherId"].ToString()) ? 0 : Convert.ToInt64(reader["AreaFatherId"].ToString());
                        if (areaFatherId > 0)
                        {
                            if (areaDictionary.ContainsKey(areaFatherId))
                            {
                                area.AreaFather = areaDictionary[areaFatherId];
                                if (areaDictionary[areaFatherId].AreaChildren == null)
                                {
                                    areaDictionary[areaFatherId].AreaChildren = new List<Area>();
                                }
                                areaDictionary[areaFatherId].AreaChildren.Add(area);
                            }
                        }
                        else
                        {
                            // A NULL father means level 1, so the area hangs under the synthetic
                            // root.
                            area.AreaFather = mainArea;
                            mainArea.AreaChildren.Add(area);
                        }
                        // Dictionary.Add throws on a repeated key; this check keeps the first
                        // object stored for an Id.
                        if (!areaDictionary.ContainsKey(area.Id))
                        {
                            areaDictionary.Add(area.Id, area);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter Area", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            // A second connection, opened after the first is closed, counts animals per area by
            // joining Animal to Lot to Area within the property.
            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    using var command = conn.CreateCommand();
                    StringBuilder sql = new StringBuilder();
                    sql.AppendLine("select ar.\"Id\", ar.\"Name\", count(a.\"Id\") as total");
                    sql.AppendLine(" from \"Animal\" a");
                    sql.AppendLine(" join \"Lot\" l on l.\"Id\" = a.\"LotId\"");
                    sql.AppendLine(" join \"Area\" ar on ar.\"Id\" = l.\"AreaId\"");
                    // Areas without animals produce no row, so their numAnimals keeps its default.
                    // Counts are per area and are not added up into fathers or the root.
                    sql.AppendLine(" where ar.\"PropertyId\" = @propertyId");
                    sql.AppendLine(" group by ar.\"Id\", ar.\"Name\"");
                    command.CommandText = sql.ToString();
                    command.Parameters.AddWithValue("propertyId", propertyId);
                    var reader = command.ExecuteReader(CommandBehavior.Default);
                    while (reader.Read())
                    {
                        long id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString());
                        long total = string.IsNullOrEmpty(reader["total"].ToString()) ? 0 : Convert.ToInt64(reader["total"].ToString());
                        // An area counted here but missing from the tree, such as one whose chain
                        // of fathers never reaches a top-level area, is skipped.
                        if (areaDictionary.ContainsKey(id))
                        {
                            areaDictionary[id].numAnimals = total;
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter Area", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: IDictionary<long, Area> GetHierarquicalArea(long propertyId)");
            _logger.LogDebug("return: [{0}]", areaDictionary);
            return areaDictionary;
        }
    }
}
