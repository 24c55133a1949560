/*
 * Stores gateway records in the PostgreSQL "Gateway" table and reads them back, either as Gateway
 * models or, for lookup by MAC address, as a GatewayDTO joined with property and area names. Each
 * public method opens its own connection from the "WorkFlow" connection string, builds one
 * parameterized SQL text, runs it, maps result columns by name and closes the connection in a
 * finally block. The calls share no state except the logger, so they can be made in any order.
 * Deletion is soft: it clears the Active flag. GetById, GetAll and List skip inactive rows; the
 * other readers do not check that flag. Server-side PostgreSQL errors are rethrown as
 * RepositoryException, and other failures propagate unchanged.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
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
    /// Repository for gateways built on NpgsqlBaseRepository, which supplies GetConnectionString,
    /// ParsePoint, CloseResources and ValidateSearch. Every method builds SQL from fixed text and
    /// passes all caller values as parameters.
    /// </summary>
    public class GatewayRepository : NpgsqlBaseRepository, IGatewayRepository
    {
        /// <summary>
        /// Held as the non-generic interface, but filled from the typed
        /// ILogger&lt;GatewayRepository&gt;, so log entries keep this class as their category.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// The logger is the only dependency taken here. Connections are created per call, not
        /// injected.
        /// </summary>
        public GatewayRepository(ILogger<GatewayRepository> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Inserts a new row and writes the generated key back into the passed object, which is
        /// also the object returned, so the caller's instance gains its Id.
        /// </summary>
        public Gateway Create(Gateway gateway)
        {
            _logger.LogDebug("enter in: Gateway Create(Gateway gateway)");
            _logger.LogDebug("gateway: [{0}]", gateway);

            // The using block disposes the connection even if Open or the query throws, in
            // addition to the CloseResources call in finally.
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        // The column list and the VALUES list must stay in the same order. Active
                        // is not listed, so its value on insert comes from the table definition.
                        var builder = new StringBuilder("INSERT INTO public.\"Gateway\" ");
                        builder.AppendLine("   (\"PropertyId\" ");
                        builder.AppendLine("   ,\"Coordinate\" ");
                        builder.AppendLine("   ,\"Description\" ");
                        builder.AppendLine("   ,\"GatewayEUI\" ");
                        builder.AppendLine("   ,\"Altitude\" ");
                        builder.AppendLine("   ,\"MacAddress\" ");
                        builder.AppendLine("   ,\"StatusAlert\") ");
                        builder.AppendLine("VALUES ");
                        builder.AppendLine("   (@PropertyId ");
                        builder.AppendLine("   ,@Coordinate ");
                        builder.AppendLine("   ,@Description ");
                        builder.AppendLine("   ,@GatewayEUI ");
                        builder.AppendLine("   ,@Altitude ");
                        builder.AppendLine("   ,@MacAddress  ");
                        builder.AppendLine("   ,@StatusAlert);  ");
                        // lastval() returns the last sequence value produced in this session,
                        // which here is the key generated by the INSERT just before it in the same
                        // command text.
                        builder.AppendLine("SELECT lastval(); ");

                        command.CommandText = builder.ToString();

                        command.Parameters.AddWithValue("PropertyId", gateway.PropertyId);
                        // The coordinate goes through ParsePoint before binding, so whatever that
                        // helper returns is what gets stored in the Coordinate column.
                        command.Parameters.AddWithValue("Coordinate", ParsePoint(gateway.Coordinate));
                        command.Parameters.AddWithValue("Description", gateway.Description);

                        // An empty or null EUI is stored as SQL NULL, never as an empty string.
                        // For example, GatewayEUI "" binds DBNull.Value.
                        if (!String.IsNullOrEmpty(gateway.GatewayEUI))
                        {
                            command.Parameters.AddWithValue("GatewayEUI", gateway.GatewayEUI);
                        }
                        else 
                        {
                            command.Parameters.AddWithValue("GatewayEUI", DBNull.Value);
                        }

                        command.Parameters.AddWithValue("Altitude", gateway.Altitude);
                        command.Parameters.AddWithValue("MacAddress", gateway.MacAddress);
                        command.Parameters.AddWithValue("StatusAlert", gateway.StatusAlert);
                        // The INSERT has no RETURNING clause, so the first result set is the one
                        // from SELECT lastval(), and ExecuteScalar reads its single bigint. The
                        // cast to long relies on that type.
                        gateway.Id = (long)command.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar criar o Gateway", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: Gateway Create(Gateway gateway)");
            _logger.LogDebug("return: [{0}]", gateway);
            return gateway;
        }

        /// <summary>
        /// Overwrites every editable column of the row with the given Id and returns the same
        /// object. The affected row count is ignored, so an Id that matches nothing changes no row
        /// and raises no error.
        /// </summary>
        public Gateway Update(Gateway gateway)
        {
            _logger.LogDebug("enter in: Gateway Update(Gateway gateway)");
            _logger.LogDebug("gateway: [{0}]", gateway);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var builder = new StringBuilder("UPDATE public.\"Gateway\" SET");
                        builder.AppendLine("   \"PropertyId\" = @PropertyId ");
                        builder.AppendLine("	,\"Coordinate\" = @Coordinate ");
                        builder.AppendLine("	,\"Description\" = @Description ");
                        builder.AppendLine("	,\"GatewayEUI\" = @GatewayEUI ");
                        builder.AppendLine("   ,\"Altitude\" = @Altitude  ");
                        builder.AppendLine("   ,\"MacAddress\" = @MacAddress ");
                        builder.AppendLine("   ,\"StatusAlert\" = @StatusAlert ");
                        // The filter checks only Id, so a row already soft-deleted is updated as
                        // well and stays inactive.
                        builder.AppendLine("WHERE \"Id\" = @Id");

                        command.CommandText = builder.ToString();

                        command.Parameters.AddWithValue("Id", gateway.Id);
                        command.Parameters.AddWithValue("PropertyId", gateway.PropertyId);
                        command.Parameters.AddWithValue("Coordinate", ParsePoint(gateway.Coordinate));
                        command.Parameters.AddWithValue("Description", gateway.Description);
                        // Same rule as in Create: an empty or null GatewayEUI is written as NULL,
                        // so Update can also clear a stored EUI.
                        if (!String.IsNullOrEmpty(gateway.GatewayEUI))
                        {
                            command.Parameters.AddWithValue("GatewayEUI", gateway.GatewayEUI);
                        }
                        else
                        {
                            command.Parameters.AddWithValue("GatewayEUI", DBNull.Value);
                        }
                        command.Parameters.AddWithValue("Altitude", gateway.Altitude);
                        command.Parameters.AddWithValue("MacAddress", gateway.MacAddress);
                        command.Parameters.AddWithValue("StatusAlert", gateway.StatusAlert);
                        command.ExecuteNonQuery();
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar atualizar o Gateway", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: Gateway Update(Gateway gateway)");
            _logger.LogDebug("return: [{0}]", gateway);
            return gateway;
        }

        /// <summary>
        /// Soft delete: the row stays in the table with Active set to false, and GetById, GetAll
        /// and List then stop returning it. An unknown id affects no row and raises no error.
        /// </summary>
        public void Delete(long id)
        {
            _logger.LogDebug("enter in: void Delete(long id)");
            _logger.LogDebug("id: [{0}]", id);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var builder = new StringBuilder("UPDATE public.\"Gateway\" SET ");
                        builder.AppendLine("\"Active\" = false WHERE \"Id\" = @Id");

                        command.CommandText = builder.ToString();
                        command.Parameters.AddWithValue("Id", id);
                        command.ExecuteNonQuery();
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar deletar Device", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: void Delete(long id)");
        }

        /// <summary>
        /// Returns the active gateway with this id, or null when no row matches or the row is
        /// inactive.
        /// </summary>
        public Gateway GetById(long id)
        {
            _logger.LogDebug("enter in: Gateway GetById(long id)");
            _logger.LogDebug("id: [{0}]", id);

            Gateway gateway = null;

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        // Id is not selected because the caller already supplies it, and it is
                        // copied into the model below.
                        var builder = new StringBuilder("SELECT ");
                        builder.AppendLine("   \"PropertyId\", ");
                        builder.AppendLine("   \"Description\", ");
                        builder.AppendLine("   \"GatewayEUI\", ");
                        builder.AppendLine("   \"Altitude\", ");
                        builder.AppendLine("   \"Coordinate\", ");
                        builder.AppendLine("   \"MacAddress\", ");
                        builder.AppendLine("   \"StatusAlert\" ");
                        builder.AppendLine("FROM public.\"Gateway\" ");
                        builder.AppendLine("WHERE \"Id\" = @Id AND \"Active\" = true");

                        command.CommandText = builder.ToString();
                        command.Parameters.AddWithValue("id", id);
                        // A single Read is enough because the filter is on the key, so at most the
                        // first row is used.
                        var dataReader = command.ExecuteReader(CommandBehavior.Default);
                        if (dataReader.Read())
                        {
                            // Text columns go through ToString, and a NULL column reads as DBNull,
                            // whose text is empty, so NULL Description, GatewayEUI and MacAddress
                            // become "". Altitude, PropertyId and StatusAlert are parsed from
                            // text, so a NULL in any of them throws a FormatException, which the
                            // PostgresException handler below does not wrap.
                            gateway = new Gateway
                            {
                                Id = id,
                                PropertyId = Convert.ToInt64(dataReader["PropertyId"].ToString()),
                                Altitude = Int32.Parse(dataReader["Altitude"].ToString()),
                                Description = String.IsNullOrEmpty(dataReader["Description"].ToString()) ? "" : dataReader["Description"].ToString(),
                                GatewayEUI = String.IsNullOrEmpty(dataReader["GatewayEUI"].ToString()) ? "" : dataReader["GatewayEUI"].ToString(),
                                MacAddress = String.IsNullOrEmpty(dataReader["MacAddress"].ToString()) ? "" : dataReader["MacAddress"].ToString(),
                                StatusAlert = Convert.ToBoolean(dataReader["StatusAlert"].ToString()),
                            };

                            // Coordinate stays unset when the column is NULL. Otherwise its raw
                            // text is kept in CoordinatesLine, and that same text is also handed
                            // to the Point constructor.
                            if (!String.IsNullOrEmpty(dataReader["Coordinate"].ToString()))
                            {
                                gateway.CoordinatesLine = dataReader["Coordinate"].ToString();
                                gateway.Coordinate = new Point(dataReader["Coordinate"].ToString());
                            }
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao obter Gateway", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Gateway GetById(long Id)");
            _logger.LogDebug("return: [{0}]", gateway);
            return gateway;
        }

        /// <summary>
        /// Lists a property's gateways whose Description starts with the given text, ordered by
        /// Description. Unlike GetAll, this query does not filter on Active, so soft-deleted
        /// gateways are included.
        /// </summary>
        public ICollection<Gateway> GetAllByName(string name, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Gateway> GetAllByName(string name, long propertyId)");
            _logger.LogDebug("name: [{0}]", name);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<Gateway> gateways = new List<Gateway>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var builder = new StringBuilder("SELECT ");
                        builder.AppendLine("   \"Id\", ");
                        builder.AppendLine("   \"PropertyId\", ");
                        builder.AppendLine("   \"Description\", ");
                        builder.AppendLine("   \"GatewayEUI\", ");
                        builder.AppendLine("   \"Altitude\", ");
                        builder.AppendLine("   \"Coordinate\", ");
                        builder.AppendLine("   \"MacAddress\", ");
                        builder.AppendLine("   \"StatusAlert\" ");
                        builder.AppendLine("FROM public.\"Gateway\" ");
                        builder.AppendLine("WHERE \"PropertyId\" = @PropertyId ");
                        // LIKE is case-sensitive in PostgreSQL, so the prefix must match case
                        // exactly.
                        builder.AppendLine("AND \"Description\" LIKE @Name ");
                        builder.AppendLine("ORDER BY \"Description\" ASC ");

                        command.CommandText = builder.ToString();
                        command.Parameters.AddWithValue("propertyId", propertyId);
                        // The pattern is name followed by %, so "Gate" matches "Gateway 1" but not
                        // "My Gate". A null name becomes "%" in C# and matches every non-null
                        // Description. Any % or _ inside name also acts as a wildcard.
                        command.Parameters.AddWithValue("Name", NpgsqlDbType.Varchar, name + "%");
                        var dataReader = command.ExecuteReader(CommandBehavior.Default);
                        while (dataReader.Read())
                        {
                            // PropertyId comes from the argument rather than the row, which is
                            // equal because the query filters on it. Column mapping, NULL handling
                            // and parse failures follow the same rules as in GetById.
                            var gateway = new Gateway
                            {
                                Id = Int64.Parse(dataReader["Id"].ToString()),
                                PropertyId = propertyId,
                                Altitude = Int32.Parse(dataReader["Altitude"].ToString()),
                                Description = String.IsNullOrEmpty(dataReader["Description"].ToString()) ? "" : dataReader["Description"].ToString(),
                                GatewayEUI = String.IsNullOrEmpty(dataReader["GatewayEUI"].ToString()) ? "" : dataReader["GatewayEUI"].ToString(),
                                MacAddress = String.IsNullOrEmpty(dataReader["MacAddress"].ToString()) ? "" : dataReader["MacAddress"].ToString(),
                                StatusAlert = Convert.ToBoolean(dataReader["StatusAlert"].ToString()),
                            };

                            if (!String.IsNullOrEmpty(dataReader["Coordinate"].ToString()))
                            {
                                gateway.CoordinatesLine = dataReader["Coordinate"].ToString();
                                gateway.Coordinate = new Point(dataReader["Coordinate"].ToString());
                            }

                            gateways.Add(gateway);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Gateways", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: ICollection<Gateway> GetAllByName(string name, long propertyId)");
            _logger.LogDebug("return: [{0}]", gateways);
            return gateways;
        }

        /// <summary>
        /// Returns all active gateways of one property, sorted by Description, or an empty list
        /// when there are none.
        /// </summary>
        public ICollection<Gateway> GetAll(long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Device> GetAll(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);

                ICollection<Gateway> gateways = new List<Gateway>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var builder = new StringBuilder("SELECT ");
                        builder.AppendLine("   \"Id\", ");
                        builder.AppendLine("   \"PropertyId\", ");
                        builder.AppendLine("   \"Description\", ");
                        builder.AppendLine("   \"GatewayEUI\", ");
                        builder.AppendLine("   \"Altitude\", ");
                        builder.AppendLine("   \"Coordinate\", ");
                        builder.AppendLine("   \"MacAddress\", ");
                        builder.AppendLine("   \"StatusAlert\" ");
                        builder.AppendLine("FROM public.\"Gateway\" ");
                        builder.AppendLine("WHERE \"PropertyId\" = @PropertyId ");
                        builder.AppendLine("AND \"Active\" = TRUE ");
                        builder.AppendLine("ORDER BY \"Description\" ASC ");

                        command.CommandText = builder.ToString();
                        command.Parameters.AddWithValue("propertyId", propertyId);
                        var dataReader = command.ExecuteReader(CommandBehavior.Default);
                        while (dataReader.Read())
                        {
                            // Same mapping as GetAllByName, including taking PropertyId from the
                            // argument and throwing on a NULL Altitude or StatusAlert.
                            var gateway = new Gateway
                            {
                                Id = Int64.Parse(dataReader["Id"].ToString()),
                                PropertyId = propertyId,
                                Altitude = Int32.Parse(dataReader["Altitude"].ToString()),
                                Description = String.IsNullOrEmpty(dataReader["Description"].ToString()) ? "" : dataReader["Description"].ToString(),
                                GatewayEUI = String.IsNullOrEmpty(dataReader["GatewayEUI"].ToString()) ? "" : dataReader["GatewayEUI"].ToString(),
                                MacAddress = String.IsNullOrEmpty(dataReader["MacAddress"].ToString()) ? "" : dataReader["MacAddress"].ToString(),
                                StatusAlert = Convert.ToBoolean(dataReader["StatusAlert"].ToString()),
                            };

                            if (!String.IsNullOrEmpty(dataReader["Coordinate"].ToString()))
                            {
                                gateway.CoordinatesLine = dataReader["Coordinate"].ToString();
                                gateway.Coordinate = new Point(dataReader["Coordinate"].ToString());
                            }

                            gateways.Add(gateway);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Gateways", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: ICollection<Gateway> GetAll(long propertyId)");
            _logger.LogDebug("return: [{0}]", gateways);
            return gateways;
        }

        /// <summary>
        /// Looks up a gateway by exact MAC address and returns a GatewayDTO enriched with its
        /// property's name and UTC offset and its area's name, or null when nothing matches. Active
        /// is not checked, so a soft-deleted gateway is still found.
        /// </summary>
        public GatewayDTO GetByMacAddress(string macAddress)
        {
            _logger.LogDebug("enter in: GatewayDTO GetByMacAddress(string macAddress)");
            _logger.LogDebug("macAddress: [{0}]", macAddress);

            GatewayDTO gateway = null;

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var builder = new StringBuilder("SELECT ");
                        builder.AppendLine("   g.\"Id\", ");
                        builder.AppendLine("   g.\"PropertyId\", ");
                        builder.AppendLine("   p.\"Name\" PropertyName, ");
                        builder.AppendLine("   g.\"Description\", ");
                        builder.AppendLine("   g.\"StatusAlert\", ");
                        builder.AppendLine("   g.\"Coordinate\", ");
                        builder.AppendLine("   p.\"OffsetUTC\", ");
                        builder.AppendLine("   a.\"Name\" AreaName ");
                        builder.AppendLine("FROM public.\"Gateway\" g ");
                        // The inner join means a gateway whose PropertyId has no Property row is
                        // not found. The left join keeps gateways without an area, and they get a
                        // NULL AreaName.
                        builder.AppendLine("JOIN public.\"Property\" p ON p.\"Id\" = g.\"PropertyId\" ");
                        builder.AppendLine("LEFT JOIN public.\"Area\" a ON a.\"Id\" = g.\"AreaId\" ");
                        builder.AppendLine("WHERE g.\"MacAddress\" = @MacAddress");

                        command.CommandText = builder.ToString();
                        command.Parameters.AddWithValue("MacAddress", macAddress);
                        var dataReader = command.ExecuteReader(CommandBehavior.Default);
                        // The loop overwrites the result on each row, so if several gateways share
                        // the MAC address, the last row read wins. No ORDER BY is given, so which
                        // row that is is not fixed.
                        while (dataReader.Read())
                        {
                            // A NULL AreaName (no area) or PropertyName becomes "", and a NULL
                            // OffsetUTC becomes 0. A present offset is parsed with
                            // Convert.ToInt16, so a value outside the short range throws
                            // OverflowException.
                            gateway = new GatewayDTO
                            {
                                Id = Int64.Parse(dataReader["Id"].ToString()),
                                PropertyId = Int64.Parse(dataReader["PropertyId"].ToString()),
                                PropertyName = String.IsNullOrEmpty(dataReader["PropertyName"].ToString()) ? "" : dataReader["PropertyName"].ToString(),
                                AreaName = String.IsNullOrEmpty(dataReader["AreaName"].ToString()) ? "" : dataReader["AreaName"].ToString(),
                                Description = String.IsNullOrEmpty(dataReader["Description"].ToString()) ? "" : dataReader["Description"].ToString(),
                                StatusAlert = Convert.ToBoolean(dataReader["StatusAlert"].ToString()),
                                OffsetUTC = (String.IsNullOrEmpty(dataReader["OffsetUTC"].ToString()) ? 0 : Convert.ToInt16(dataReader["OffsetUTC"].ToString()))
                            };

                            // Unlike the other readers, only Coordinate is set here. The DTO gets
                            // no raw coordinate text.
                            if (!String.IsNullOrEmpty(dataReader["Coordinate"].ToString()))
                            {
                                gateway.Coordinate = new Point(dataReader["Coordinate"].ToString());
                            }
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao verificar MacAddress", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: GatewayDTO GetByMacAddress(string MacAddress)");
            _logger.LogDebug("return: [{0}]", gateway);
            return gateway;
        }

        /// <summary>
        /// Returns one page of a property's active gateways, sorted by Description and optionally
        /// filtered by a substring of Description. Each returned model carries the total number of
        /// matching rows in Count, so the caller can page without a separate count query.
        /// </summary>
        public ICollection<Gateway> List(String search, int limit, long offset, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Gateway> List(string search, int limit, long offset, long propertyId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<Gateway> gateways = new List<Gateway>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        // The CTE numbers every matching row by Description. The single-row
                        // subquery takes the highest row number, which equals the match count, and
                        // cross-joins it onto every CTE row as TotalRows. LIMIT and OFFSET then
                        // cut the page from that joined set. Example: 25 matches, limit 10 and
                        // offset 20 return rows 21 to 25, each with TotalRows 25.
                        var builder = new StringBuilder("WITH CTE as ( ");
                        builder.AppendLine("SELECT ");
                        builder.AppendLine("   \"Id\", ");
                        builder.AppendLine("   \"Description\", ");
                        builder.AppendLine("   \"GatewayEUI\", ");
                        builder.AppendLine("   \"Altitude\", ");
                        builder.AppendLine("   \"Coordinate\", ");
                        builder.AppendLine("   \"MacAddress\", ");
                        builder.AppendLine("ROW_NUMBER() OVER(ORDER BY \"Description\" ASC) AS rownumber ");
                        builder.AppendLine("FROM public.\"Gateway\" ");
                        builder.AppendLine("WHERE \"PropertyId\" = @PropertyId AND \"Active\" = true ");
                        // When @Search is NULL, coalesce makes Description be compared with
                        // itself, so no substring filter applies. Rows with a NULL Description
                        // still drop out, because LIKE on NULL yields NULL.
                        builder.AppendLine("AND \"Description\" like coalesce(@Search, \"Description\")");
                        builder.AppendLine("ORDER BY \"Description\" ASC)  ");
                        // If nothing matches, the CTE and the subquery are both empty, so the
                        // cross join yields no rows and an empty list is returned instead of a
                        // zero count.
                        builder.AppendLine("SELECT * from CTE, ");
                        builder.AppendLine("   (SELECT rownumber AS TotalRows FROM CTE ");
                        builder.AppendLine("   ORDER BY rownumber DESC LIMIT 1) AS TotalRows");
                        builder.AppendLine("Limit @Limit OFFSET @Offset;");

                        command.Parameters.AddWithValue("Limit", limit);
                        command.Parameters.AddWithValue("Offset", offset);
                        command.CommandText = builder.ToString();
                        // An empty or null search binds NULL and turns the substring filter off.
                        // Otherwise the text returned by ValidateSearch is wrapped as %text%,
                        // giving a case-sensitive substring match.
                        if (String.IsNullOrEmpty(search))
                        {
                            command.Parameters.AddWithValue("search", NpgsqlDbType.Varchar, DBNull.Value);
                        }
                        else
                        {
                            command.Parameters.AddWithValue("search", NpgsqlDbType.Varchar, $"%{ValidateSearch(search)}%");
                        }

                        command.Parameters.AddWithValue("Propertyid", propertyId);
                        var dataReader = command.ExecuteReader(CommandBehavior.Default);
                        while (dataReader.Read())
                        {
                            // The CTE does not select PropertyId or StatusAlert, so PropertyId
                            // comes from the argument and StatusAlert keeps its default value.
                            // Count is parsed from TotalRows, which has the same value on every
                            // row.
                            var gateway = new Gateway
                            {
                                Id = Int64.Parse(dataReader["Id"].ToString()),
                                PropertyId = propertyId,
                                Altitude = Int32.Parse(dataReader["Altitude"].ToString()),
                                Description = String.IsNullOrEmpty(dataReader["Description"].ToString()) ? "" : dataReader["Description"].ToString(),
                                GatewayEUI = String.IsNullOrEmpty(dataReader["GatewayEUI"].ToString()) ? "" : dataReader["GatewayEUI"].ToString(),
                                MacAddress = String.IsNullOrEmpty(dataReader["MacAddress"].ToString()) ? "" : dataReader["MacAddress"].ToString(),
                                Count = Convert.ToInt64(dataReader["TotalRows"].ToString())
                            };

                            if (!String.IsNullOrEmpty(dataReader["Coordinate"].ToString()))
                            {
                                // As in the other readers, raw coordinate text goes to
                                // CoordinatesLine and is also used to build the Point. Both stay
                                // unset for a NULL column.
                                gateway.CoordinatesLine = dataReader["Coordinate"].ToString();
                                gateway.Coordinate = new Point(dataReader["Coordinate"].ToString());
                            }
                            gateways.Add(gateway);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Gateway", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: ICollection<Gateway> List(string search, int limit, long offset)");
            _logger.LogDebug("return: [{0}]", gateways);
            return gateways;
        }

        /// <summary>
        /// Returns the Id of the gateway whose MacAddress column equals the given string, or 0 when
        /// no row matches. Active is not checked.
        /// </summary>
        public long GetIdByEUI(string gweui)
        {
            _logger.LogDebug("enter in: long GetIdByEUI(string gweui)");
            _logger.LogDebug("gweui: [{0}]", gweui);

            long Id = 0;

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var builder = new StringBuilder("SELECT ");
                        builder.AppendLine("   \"Id\" ");
                        builder.AppendLine("FROM public.\"Gateway\" ");
                        builder.AppendLine("WHERE \"MacAddress\" = @MacAddress");

                        command.CommandText = builder.ToString();
                        command.Parameters.AddWithValue("MacAddress", gweui);
                        // ExecuteScalar yields null when the query returns no row, which leaves Id
                        // at 0. Callers therefore see 0, never an exception, for an unknown value.
                        // When several rows match, the first one returned is used.
                        var scalar = command.ExecuteScalar();
                        if(scalar != null)
                            Id = (long)scalar;
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao verificar o Gateway EUI", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: long GetIdByEUI(string gweui)");
            _logger.LogDebug("return: [{0}]", Id);
            return Id;
        }
    }
}
