/*
 * Reads and writes lot rows in PostgreSQL through hand-built, parameterized SQL. It also links
 * animals and areas to lots and produces two reports of which animals passed through a lot, built
 * from the history tables. Every method except UpdateWeight and the id-based Association opens its
 * own connection from the "WorkFlow" connection string, runs one command and maps the rows by hand
 * into Lot, Area, Property or LotReportDTO objects, then hands the connection to CloseResources in
 * a finally block. UpdateWeight and the id-based Association run on an open connection supplied by
 * the caller, which lets that caller group several commands on one connection. Removal is a soft
 * delete that sets Active to false, and GetAll, GetAllWithWeight and List filter on that flag. The
 * paged queries, List and Report, number the filtered rows with ROW_NUMBER inside a CTE and attach
 * the total count to every returned row.
 */
using LorveNo.Domain.DTO.Reports;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// Lot data access built on NpgsqlBaseRepository, which supplies GetConnectionString and
    /// CloseResources. The class declares no field besides the logger, so nothing carries over from
    /// one call to the next.
    /// </summary>
    public class LotRepository : NpgsqlBaseRepository, ILotRepository
    {
        /// <summary>
        /// Used only for debug traces of entry, arguments, return values and exit in each method;
        /// logging never changes a result.
        /// </summary>
        private readonly ILogger _logger;

        public LotRepository(ILogger<LotRepository> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Metodo para criar um Lote
        /// </summary>
        /// <param name="lot">lot</param>
        /// <returns>Lot</returns>
        public Lot Create(Lot lot)
        {
            // Inserts the lot and reads back its generated key in the same round trip. The command
            // text holds two statements, and the value ExecuteScalar returns is the one produced
            // by SELECT lastval().
            _logger.LogDebug("enter in: Lot Create(Lot lot)");
            _logger.LogDebug("lot: [{0}]", lot);
            // Each call opens a fresh connection that the using block disposes at the end.
            // CloseResources in the finally block also runs, whether the statements succeeded or
            // threw.
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        var sqlScript = new StringBuilder();
                        // The column list and the VALUES list must stay in the same order. Weight
                        // and Active are not written, so they take the table's defaults. GetAll
                        // and List only show the new lot if Active ends up true.
                        sqlScript.AppendLine("INSERT INTO public.\"Lot\" ");
                        sqlScript.AppendLine("           (\"Name\" ");
                        sqlScript.AppendLine("           ,\"DateCreated\"  ");
                        sqlScript.AppendLine("           ,\"PropertyId\"  ");
                        sqlScript.AppendLine("           ,\"AreaId\"  ");
                        sqlScript.AppendLine(") ");
                        sqlScript.AppendLine("VALUES ");
                        sqlScript.AppendLine("           (@Name ");
                        sqlScript.AppendLine("           ,@DateCreated ");
                        sqlScript.AppendLine("           ,@PropertyId  ");
                        sqlScript.AppendLine("           ,@AreaId  ");
                        sqlScript.AppendLine("); ");
                        // lastval() returns the value most recently drawn from any sequence in
                        // this session. The Id read back is therefore the key the INSERT just
                        // produced, provided that key comes from a sequence and nothing else
                        // advances a sequence in between.
                        sqlScript.AppendLine("SELECT lastval(); ");

                        command.CommandText = sqlScript.ToString();
                        command.Parameters.AddWithValue("Name", lot.Name);
                        command.Parameters.AddWithValue("DateCreated", lot.DateCreated);
                        // lot.Property must be set. A null Property throws NullReferenceException
                        // here, and the catch below only takes PostgresException, so that
                        // exception reaches the caller unwrapped; the finally block still runs.
                        command.Parameters.AddWithValue("PropertyId", lot.Property.Id);
                        // A lot without a current area is stored with AreaId NULL. DBNull.Value is
                        // how an ADO.NET parameter carries a database NULL.
                        if (lot.AreaCurrent != null)
                        {
                            command.Parameters.AddWithValue("AreaId", lot.AreaCurrent.Id);
                        }
                        else
                        {
                            command.Parameters.AddWithValue("AreaId", DBNull.Value);
                        }

                        // lastval() returns a bigint, which matches the cast to long. The key is
                        // written into the same lot object that the method returns, so the
                        // caller's instance gains its Id.
                        lot.Id = (long)command.ExecuteScalar();
                    }
                }
                catch (PostgresException exc)
                {
                    // Only errors reported by the server arrive as PostgresException and are
                    // wrapped with this message. Client-side Npgsql errors, such as failing to
                    // reach the server in Open, are a different type and pass through unchanged.
                    throw new RepositoryException("Erro ao tentar criar Lote.", exc);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: Lot Create(Lot lot)");
            _logger.LogDebug("return: [{0}]", lot);
            return lot;
        }

        /// <summary>
        /// Metodo para fazer a edição de um Lote
        /// </summary>
        /// <param name="lot">lot</param>
        /// <returns>Lot</returns>
        public Lot Update(Lot lot)
        {
            // Overwrites Name and AreaId on the row whose Id equals lot.Id. DateCreated,
            // PropertyId, Weight and Active are left as they are. If no row has that Id, nothing
            // changes, no error is raised, and the lot comes back as passed in.
            _logger.LogDebug("enter in: Lot Update(Lot lot)");
            _logger.LogDebug("lot: [{0}]", lot);
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        var sqlScript = new StringBuilder();
                        sqlScript.AppendLine("UPDATE public.\"Lot\" ");
                        sqlScript.AppendLine("	    SET \"Name\" = @Name, ");
                        sqlScript.AppendLine("	    \"AreaId\" = @AreaId  ");
                        sqlScript.AppendLine("WHERE \"Id\" = @Id");

                        command.CommandText = sqlScript.ToString();
                        command.Parameters.AddWithValue("Id", lot.Id);
                        command.Parameters.AddWithValue("Name", lot.Name);
                        // A lot passed with AreaCurrent null clears the stored area. A caller that
                        // only wants to rename must carry the current area along, or the area link
                        // is removed.
                        if (lot.AreaCurrent != null)
                        {
                            command.Parameters.AddWithValue("AreaId", lot.AreaCurrent.Id);
                        }
                        else
                        {
                            command.Parameters.AddWithValue("AreaId", DBNull.Value);
                        }

                        // The value returned by ExecuteScalar is discarded, and the number of rows
                        // changed is not checked.
                        command.ExecuteScalar();
                    }
                }
                catch (PostgresException exc)
                {
                    throw new RepositoryException("Erro ao tentar atualizar Lote.", exc);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: Lot Update(Lot lot)");
            _logger.LogDebug("return: [{0}]", lot);
            return lot;
        }

        /// <summary>
        /// Metodo para atualizar o peso do lote
        /// </summary>
        /// <param name="lot">lot</param>
        /// <returns>Lot</returns>
        public Lot UpdateWeight(Lot lot, NpgsqlConnection conn)
        {
            // Runs on the caller's connection, which must already be open. This method neither
            // opens nor closes it and has no finally block, so the connection's lifetime, and any
            // grouping of this update with other commands, stays with the caller.
            _logger.LogDebug("enter in: Lot UpdateWeight(Lot lot)");
            _logger.LogDebug("lot: [{0}]", lot);

            try
            {
                using (NpgsqlCommand command = conn.CreateCommand())
                {
                    var sqlScript = new StringBuilder();
                    sqlScript.AppendLine("UPDATE public.\"Lot\" SET \"Weight\" = @Weight ");
                    sqlScript.AppendLine("WHERE \"Id\" = @Id");

                    command.CommandText = sqlScript.ToString();
                    command.Parameters.AddWithValue("Id", lot.Id);
                    // The parameter ends up holding lot.Weight. GetAllWithWeight selects lots
                    // whose Weight column is not NULL, so this update is what makes a lot appear
                    // there.
                    command.Parameters.AddWithValue("Weight", NpgsqlDbType.Double).Value = lot.Weight;

                    command.ExecuteScalar();
                }
            }
            catch (PostgresException exc)
            {
                // Server errors become a RepositoryException, but the connection is left open for
                // the caller to handle.
                throw new RepositoryException("Erro ao tentar atualizar o peso do Lote", exc);
            }

            _logger.LogDebug("exit: Lot UpdateWeight(Lot lot)");
            _logger.LogDebug("return: [{0}]", lot);

            return lot;
        }

        /// <summary>
        /// Metodo para fazer a remoção de um Lote
        /// </summary>
        /// <param name="id">id</param>
        public void Delete(long id)
        {
            // Soft delete: the row stays and only Active turns false. GetAll, GetAllWithWeight and
            // List skip such lots. GetById, GetNameById, GetAreaById, GetByName, GetToReportById
            // and VerifyExist do not filter on Active and still find them. No animal row is
            // touched, so animals keep their LotId.
            _logger.LogDebug("enter in: void Delete(int id)");
            _logger.LogDebug("id: [{0}]", id);
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        var sqlScript = new StringBuilder();
                        sqlScript.AppendLine("UPDATE public.\"Lot\" ");
                        sqlScript.AppendLine("	    SET \"Active\" = false ");
                        sqlScript.AppendLine("WHERE \"Id\" = @Id");

                        command.CommandText = sqlScript.ToString();
                        command.Parameters.AddWithValue("Id", id);
                        // An unknown id updates nothing and raises no error.
                        command.ExecuteScalar();
                    }

                }
                catch (PostgresException exc)
                {
                    throw new RepositoryException("Erro ao tentar deletar Lot", exc);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: void Delete(int id)");
        }

        /// <summary>
        /// Metodo para obter um Lote a partir do ID
        /// </summary>
        /// <param name="id">id</param>
        /// <returns>Lot</returns>
        public Lot GetById(long id)
        {
            _logger.LogDebug("enter in: Lot GetById(int id)");
            _logger.LogDebug("id: [{0}]", id);
            // Stays null when no row matches, so callers must check for null. A soft-deleted lot
            // is still returned.
            Lot lot = null;
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        var sqlScript = new StringBuilder();
                        sqlScript.AppendLine("SELECT ");
                        sqlScript.AppendLine("		l.\"Id\" ");
                        sqlScript.AppendLine("		,l.\"Name\" ");
                        sqlScript.AppendLine("		,l.\"DateCreated\" ");
                        sqlScript.AppendLine("		,l.\"PropertyId\" ");
                        sqlScript.AppendLine("		,l.\"AreaId\" ");
                        sqlScript.AppendLine("		,a.\"Name\" AS AreaName ");
                        // Quantity comes from this correlated subquery. Inside it, the alias a
                        // means Animal and hides the outer alias a for Area, so the subquery
                        // counts the animals whose LotId is this lot. COUNT never yields NULL, so
                        // a lot with no animals gives 0.
                        sqlScript.AppendLine("		,(select COUNT(a.\"Id\") from public.\"Animal\" a where a.\"LotId\" = l.\"Id\" ) as CountAnimais ");
                        sqlScript.AppendLine("FROM public.\"Lot\" l ");
                        // The LEFT JOIN keeps lots that have no area; their AreaId and AreaName
                        // come back NULL.
                        sqlScript.AppendLine("LEFT JOIN public.\"Area\" a ");
                        sqlScript.AppendLine("   ON l.\"AreaId\" = a.\"Id\" ");
                        sqlScript.AppendLine("WHERE l.\"Id\" = @Id ");

                        command.CommandText = sqlScript.ToString();
                        command.Parameters.AddWithValue("Id", id);

                        NpgsqlDataReader dataReader = command.ExecuteReader(System.Data.CommandBehavior.Default);

                        // Each row read replaces lot, so if several rows matched, the last one
                        // would be returned.
                        while (dataReader.Read())
                        {
                            // A NULL column read through the indexer is DBNull, whose ToString()
                            // is the empty string. Each string check therefore maps NULL to 0 for
                            // numbers and to null for text; for example, a NULL PropertyId gives
                            // Property.Id 0. AreaCurrent, in contrast, becomes null when AreaId is
                            // NULL, unlike List, which always creates an Area.
                            lot = new Lot
                            {
                                Id = string.IsNullOrEmpty(dataReader["Id"].ToString()) ? new long() : Convert.ToInt64(dataReader["Id"].ToString()),
                                Name = string.IsNullOrEmpty(dataReader["Name"].ToString()) ? null : dataReader["Name"].ToString(),
                                Quantity = string.IsNullOrEmpty(dataReader["CountAnimais"].ToString()) ? 0 : Convert.ToInt32(dataReader["CountAnimais"].ToString()),
                                Property = new Property()
                                {
                                    Id = string.IsNullOrEmpty(dataReader["PropertyId"].ToString()) ? new long() : Convert.ToInt64(dataReader["PropertyId"].ToString())
                                },
                                AreaCurrent = dataReader["AreaId"] == DBNull.Value ? null : new Area()
                                {
                                    Id = string.IsNullOrEmpty(dataReader["AreaId"].ToString()) ? new long() : Convert.ToInt64(dataReader["AreaId"].ToString()),
                                    Name = string.IsNullOrEmpty(dataReader["AreaName"].ToString()) ? null : dataReader["AreaName"].ToString()
                                }
                            };

                            // DateCreated is assigned only when the column is not NULL; otherwise
                            // the Lot keeps its default value for that property.
                            if (dataReader["DateCreated"] != DBNull.Value)
                            {
                                lot.DateCreated = Convert.ToDateTime(dataReader["DateCreated"]);
                            }
                        }
                    }
                }

                catch (PostgresException exc)
                {
                    throw new RepositoryException("Erro ao tentar obter Lote.", exc);
                }
                finally
                {
                    CloseResources(conn);
                }

            }
            _logger.LogDebug("exit: Lot GetById(int id)");
            _logger.LogDebug("return: [{0}]", lot);
            return lot;
        }

        /// <summary>
        /// Metodo para obter o nome de um lote a partir do ID
        /// </summary>
        /// <param name="id">id</param>
        /// <returns>string</returns>
        public string GetNameById(long id)
        {
            _logger.LogDebug("enter in: string GetNameById(long id)");
            _logger.LogDebug("id: [{0}]", id);
            // There are three outcomes. With no matching row, the empty string set here is
            // returned. A row with a NULL or empty Name returns null. Otherwise the stored name is
            // returned.
            string lot = "";
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        var sqlScript = new StringBuilder();
                        sqlScript.AppendLine("SELECT ");
                        sqlScript.AppendLine("		l.\"Name\" ");
                        sqlScript.AppendLine("FROM public.\"Lot\" l ");
                        sqlScript.AppendLine("WHERE l.\"Id\" = @Id ");

                        command.CommandText = sqlScript.ToString();
                        command.Parameters.AddWithValue("Id", id);

                        NpgsqlDataReader dataReader = command.ExecuteReader(System.Data.CommandBehavior.Default);

                        while (dataReader.Read())
                        {
                            lot = string.IsNullOrEmpty(dataReader["Name"].ToString()) ? null : dataReader["Name"].ToString();
                        }
                    }
                }

                catch (PostgresException exc)
                {
                    throw new RepositoryException("Erro ao tentar obter o nome do Lote", exc);
                }
                finally
                {
                    CloseResources(conn);
                }

            }
            _logger.LogDebug("exit: string GetNameById(long id)");
            _logger.LogDebug("return: [{0}]", lot);
            return lot;
        }

        /// <summary>
        /// Metodo para obter o id da area associada ao lote
        /// </summary>
        /// <param name="id">id</param>
        /// <returns>Area</returns>
        public Area GetAreaById(long id)
        {
            _logger.LogDebug("enter in: Area GetAreaById(long id)");
            _logger.LogDebug("id: [{0}]", id);
            // Only the area key is loaded. A nonexistent lot returns null. An existing lot without
            // an area returns an Area whose Id is 0, because NULL maps to new long(), so Id 0 here
            // means "no area".
            Area area = null;
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        var sqlScript = new StringBuilder();
                        sqlScript.AppendLine("SELECT ");
                        sqlScript.AppendLine("	l.\"AreaId\" ");
                        sqlScript.AppendLine("FROM public.\"Lot\" l ");
                        sqlScript.AppendLine("WHERE l.\"Id\" = @Id ");

                        command.CommandText = sqlScript.ToString();
                        command.Parameters.AddWithValue("Id", id);

                        NpgsqlDataReader dataReader = command.ExecuteReader(System.Data.CommandBehavior.Default);

                        while (dataReader.Read())
                        {
                            area = new Area()
                            {
                                Id = string.IsNullOrEmpty(dataReader["AreaId"].ToString()) ? new long() : Convert.ToInt64(dataReader["AreaId"].ToString())
                            };
                        }
                    }
                }

                catch (PostgresException exc)
                {
                    throw new RepositoryException("Erro ao tentar obter o area do Lote", exc);
                }
                finally
                {
                    CloseResources(conn);
                }

            }
            _logger.LogDebug("exit: Area GetAreaById(long id)");
            _logger.LogDebug("return: [{0}]", area);
            return area;
        }

        /// <summary>
        /// Metodo para obter todos os Lotes de uma propriedade
        /// </summary>
        /// <param name="propertyId">propertyId</param>
        /// <returns>ICollection<Lot></returns>
        public ICollection<Lot> GetAll(long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Lot> GetAll(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            // Starts as an empty list, so a property with no active lots yields an empty
            // collection rather than null.
            ICollection<Lot> lotCollection = new List<Lot>();
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        var sqlScript = new StringBuilder();
                        // Only Id, Name, DateCreated and PropertyId are read, so Quantity,
                        // AreaCurrent and Weight keep their defaults on the returned lots. The
                        // query has no ORDER BY, so PostgreSQL may return the rows in any order.
                        sqlScript.AppendLine("SELECT ");
                        sqlScript.AppendLine("		l.\"Id\" ");
                        sqlScript.AppendLine("	   ,l.\"Name\" ");
                        sqlScript.AppendLine("	   ,l.\"DateCreated\" ");
                        sqlScript.AppendLine("	   ,l.\"PropertyId\" ");
                        sqlScript.AppendLine("FROM public.\"Lot\" l ");
                        sqlScript.AppendLine("WHERE l.\"PropertyId\" = @PropertyId ");
                        sqlScript.AppendLine("AND l.\"Active\" = true ");

                        command.CommandText = sqlScript.ToString();
                        command.Parameters.AddWithValue("PropertyId", propertyId);

                        NpgsqlDataReader dataReader = command.ExecuteReader(System.Data.CommandBehavior.Default);

                        Lot lot = null;
                        while (dataReader.Read())
                        {
                            lot = new Lot
                            {
                                Id = string.IsNullOrEmpty(dataReader["Id"].ToString()) ? new long() : Convert.ToInt64(dataReader["Id"].ToString()),
                                Name = string.IsNullOrEmpty(dataReader["Name"].ToString()) ? null : dataReader["Name"].ToString(),
                                Property = new Property()
                                {
                                    Id = string.IsNullOrEmpty(dataReader["PropertyId"].ToString()) ? new long() : Convert.ToInt64(dataReader["PropertyId"].ToString())
                                }
                            };

                            if (dataReader["DateCreated"] != DBNull.Value)
                            {
                                lot.DateCreated = Convert.ToDateTime(dataReader["DateCreated"]);
                            }

                            lotCollection.Add(lot);
                        }
                    }
                }

                catch (PostgresException exc)
                {
                    throw new RepositoryException("Erro ao tentar listar Lot", exc);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: ICollection<Lot> GetAll(long propertyId)");
            _logger.LogDebug("return: [{0}]", lotCollection);
            return lotCollection;
        }

        /// <summary>
        /// Metodo para obter lotes pesados
        /// </summary>
        /// <param name="propertyId">propertyId</param>
        /// <returns>ICollection<Lot>/returns>
        public ICollection<Lot> GetAllWithWeight(long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Lot> GetAllWithWeight(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<Lot> lotCollection = new List<Lot>();
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        var sqlScript = new StringBuilder();
                        // A lot counts as weighed when its Weight column is not NULL, which
                        // UpdateWeight sets. Only Id and Name are filled, results are sorted by
                        // name ascending, and inactive lots are left out.
                        sqlScript.AppendLine("SELECT ");
                        sqlScript.AppendLine("		 l.\"Id\" ");
                        sqlScript.AppendLine("		,l.\"Name\" ");
                        sqlScript.AppendLine("FROM public.\"Lot\" l ");
                        sqlScript.AppendLine("WHERE l.\"Active\" = true AND l.\"PropertyId\" = @propertyId ");
                        sqlScript.AppendLine("AND l.\"Weight\" IS NOT NULL ");
                        sqlScript.AppendLine("ORDER BY l.\"Name\" ASC ");

                        // Adding the parameter before setting CommandText makes no difference,
                        // because parameters are bound only when the command executes.
                        command.Parameters.AddWithValue("propertyId", propertyId);

                        command.CommandText = sqlScript.ToString();
                        NpgsqlDataReader dataReader = command.ExecuteReader(System.Data.CommandBehavior.Default);

                        Lot lot = null;
                        while (dataReader.Read())
                        {
                            lot = new Lot
                            {
                                Id = string.IsNullOrEmpty(dataReader["Id"].ToString()) ? new long() : Convert.ToInt64(dataReader["Id"].ToString()),
                                Name = string.IsNullOrEmpty(dataReader["Name"].ToString()) ? null : dataReader["Name"].ToString()
                            };

                            lotCollection.Add(lot);
                        }
                    }
                }

                catch (PostgresException exc)
                {
                    throw new RepositoryException("Erro ao tentar listar lote com pesagem", exc);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: ICollection<Lot> GetAllWithWeight(long propertyId)");
            _logger.LogDebug("return: [{0}]", lotCollection);
            return lotCollection;
        }

        /// <summary>
        /// Metodo para obter um Lote pelo nome  
        /// </summary>
        /// <param name="name">name</param>
        /// <param name="propertyId">propertyId</param>
        /// <returns>Lot</returns>
        public Lot GetByName(string name, long propertyId)
        {
            _logger.LogDebug("enter in: Lot GetByName(string name, long propertyId)");
            _logger.LogDebug("name: [{0}]", name);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            // Null when nothing matches. If several lots match, the last row read wins, and since
            // the query has no ORDER BY, which row comes last is not fixed.
            Lot lot = null;
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        var sqlScript = new StringBuilder();
                        sqlScript.AppendLine("SELECT ");
                        sqlScript.AppendLine("	 l.\"Id\" ");
                        sqlScript.AppendLine("	,l.\"Name\" ");
                        sqlScript.AppendLine("	,l.\"DateCreated\" ");
                        sqlScript.AppendLine("	,l.\"PropertyId\" ");
                        sqlScript.AppendLine("FROM public.\"Lot\" l ");
                        sqlScript.AppendLine("WHERE \"PropertyId\" = @propertyId ");
                        // LIKE is used with no wildcards added and without LOWER, so the match is
                        // case-sensitive. It behaves as an exact comparison unless name contains %
                        // or _, which then act as patterns; for example, "Lot_1" also matches
                        // "LotA1". Inactive lots are included. VerifyExist, in contrast, compares
                        // names case-insensitively.
                        sqlScript.AppendLine("AND \"Name\" LIKE @name ");

                        command.CommandText = sqlScript.ToString();
                        command.Parameters.AddWithValue("name", name);
                        command.Parameters.AddWithValue("propertyId", propertyId);

                        NpgsqlDataReader dataReader = command.ExecuteReader(System.Data.CommandBehavior.Default);

                        while (dataReader.Read())
                        {
                            lot = new Lot
                            {
                                Id = string.IsNullOrEmpty(dataReader["Id"].ToString()) ? new long() : Convert.ToInt64(dataReader["Id"].ToString()),
                                Name = string.IsNullOrEmpty(dataReader["Name"].ToString()) ? null : dataReader["Name"].ToString(),
                                Property = new Property()
                                {
                                    Id = string.IsNullOrEmpty(dataReader["PropertyId"].ToString()) ? new long() : Convert.ToInt64(dataReader["PropertyId"].ToString())
                                }
                            };
                        }
                    }
                }

                catch (PostgresException exc)
                {
                    throw new RepositoryException("Erro ao tentar obter Lote", exc);
                }
                finally
                {
                    CloseResources(conn);
                }

            }
            _logger.LogDebug("exit: Lot GetByName(string name, long propertyId)");
            _logger.LogDebug("return: [{0}]", lot);
            return lot;
        }

        /// <summary>
        /// Metodo para lista todos os Lotes
        /// </summary>
        /// <param name="search">search</param>
        /// <param name="limit">limit</param>
        /// <param name="offset">offset</param>
        /// <param name="propertyId">propertyId</param>
        /// <returns>ICollection<Lot></returns>
        public ICollection<Lot> List(string search, int limit, long offset, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Lot> List(string search, int limit, long offset, long propertyId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            // Returns one page of the property's active lots whose names contain the search text.
            // limit is the page size and offset is the number of rows skipped, counted in name
            // order. Every lot returned also carries Count, the number of matches across all
            // pages.
            ICollection<Lot> lotCollection = new List<Lot>();
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        var sqlScript = new StringBuilder();
                        sqlScript.AppendLine("WITH CTE AS( ");
                        sqlScript.AppendLine("SELECT ");
                        sqlScript.AppendLine("		 l.\"Id\" ");
                        sqlScript.AppendLine("		,l.\"Name\" ");
                        sqlScript.AppendLine("		,l.\"DateCreated\" ");
                        sqlScript.AppendLine("		,l.\"PropertyId\" ");
                        sqlScript.AppendLine("		,l.\"AreaId\" ");
                        sqlScript.AppendLine("		,a.\"Name\" AS AreaName ");
                        // Same animal count as in GetById: inside the subquery, the alias a refers
                        // to Animal, not to the joined Area.
                        sqlScript.AppendLine("		,(select COUNT(a.\"Id\") from public.\"Animal\" a where a.\"LotId\" = l.\"Id\" ) as CountAnimais ");
                        // Number ranks the filtered lots by name from 1 upward. It sets the page
                        // order and also yields the total count below.
                        sqlScript.AppendLine("		,ROW_NUMBER() OVER(ORDER BY l.\"Name\" ASC) AS Number ");
                        sqlScript.AppendLine("FROM public.\"Lot\" l ");
                        sqlScript.AppendLine("LEFT JOIN public.\"Area\" a ");
                        sqlScript.AppendLine("   ON l.\"AreaId\" = a.\"Id\" ");
                        // Both sides are lowered and the parameter is wrapped as %search%, so the
                        // match is case-insensitive and can fall anywhere in the name; for
                        // example, "ab" matches a lot named "Cabo".
                        sqlScript.AppendLine("WHERE LOWER(l.\"Name\") LIKE LOWER(@search) ");
                        sqlScript.AppendLine("AND l.\"PropertyId\" = @propertyId ");
                        sqlScript.AppendLine("AND l.\"Active\" = true ");
                        sqlScript.AppendLine(") ");
                        sqlScript.AppendLine("SELECT * FROM CTE, ");
                        // The highest Number equals the number of filtered rows, and cross joining
                        // this one-row subquery adds it to every row as TotalRows. With 23
                        // matches, limit 10 and offset 20, the query returns rows 21 to 23, each
                        // with TotalRows 23. When nothing matches, the subquery is empty, the
                        // cross join yields no rows, and the list stays empty.
                        sqlScript.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        // LIMIT and OFFSET apply after the cross join; the outer query orders by
                        // the window numbering inside the CTE, so the page order is fixed.
                        sqlScript.AppendLine("ORDER BY Number ASC ");
                        // A limit of 0 returns no rows. An offset at or past the last Number
                        // returns an empty page even though matches exist, so Count cannot be read
                        // from an empty page.
                        sqlScript.AppendLine("LIMIT @limit OFFSET @offset ");

                        command.CommandText = sqlScript.ToString();
                        command.Parameters.AddWithValue("limit", limit);
                        command.Parameters.AddWithValue("offset", offset);
                        command.Parameters.AddWithValue("propertyId", propertyId);
                        // Whatever ValidateSearch returns is placed between the % signs as a
                        // single parameter value, not spliced into the SQL text.
                        command.Parameters.AddWithValue("search", string.Format("%{0}%", ValidateSearch(search)));

                        NpgsqlDataReader dataReader = command.ExecuteReader(System.Data.CommandBehavior.Default);

                        Lot lot = null;
                        while (dataReader.Read())
                        {
                            // Unlike GetById, AreaCurrent is always a new Area here. A lot without
                            // an area gets an Area with Id 0 and Name null instead of a null
                            // AreaCurrent.
                            lot = new Lot
                            {
                                Id = string.IsNullOrEmpty(dataReader["Id"].ToString()) ? new long() : Convert.ToInt64(dataReader["Id"].ToString()),
                                Name = string.IsNullOrEmpty(dataReader["Name"].ToString()) ? null : dataReader["Name"].ToString(),
                                Quantity = string.IsNullOrEmpty(dataReader["CountAnimais"].ToString()) ? 0 : Convert.ToInt32(dataReader["CountAnimais"].ToString()),
                                Count = string.IsNullOrEmpty(dataReader["TotalRows"].ToString()) ? new long() : Convert.ToInt64(dataReader["TotalRows"].ToString()),
                                Property = new Property()
                                {
                                    Id = string.IsNullOrEmpty(dataReader["PropertyId"].ToString()) ? new long() : Convert.ToInt64(dataReader["PropertyId"].ToString())
                                },
                                AreaCurrent = new Area()
                                {
                                    Id = string.IsNullOrEmpty(dataReader["AreaId"].ToString()) ? new long() : Convert.ToInt64(dataReader["AreaId"].ToString()),
                                    Name = string.IsNullOrEmpty(dataReader["AreaName"].ToString()) ? null : dataReader["AreaName"].ToString()
                                }
                            };

                            if (dataReader["DateCreated"] != DBNull.Value)
                            {
                                lot.DateCreated = Convert.ToDateTime(dataReader["DateCreated"]);
                            }

                            // A lot that holds at least one animal is marked Locked. For example,
                            // Quantity 3 sets it to true, while Quantity 0 leaves the Lot's
                            // default.
                            if (lot.Quantity > 0)
                            {
                                lot.Locked = true;
                            }

                            lotCollection.Add(lot);
                        }
                    }
                }

                catch (PostgresException exc)
                {
                    throw new RepositoryException("Erro ao tentar listar Lot", exc);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: ICollection<Lot> List(string search, int limit, long offset, long propertyId)");
            _logger.LogDebug("return: [{0}]", lotCollection);
            return lotCollection;
        }

        /// <summary>
        /// Metodo para obter um Lote a partir do ID para relatorio
        /// </summary>
        /// <param name="id">id</param>
        /// <returns>Lot</returns>
        public Lot GetToReportById(long id)
        {
            _logger.LogDebug("enter in: Lot GetToReportById(long id)");
            _logger.LogDebug("id: [{0}]", id);
            // Reads the lot's Id and Name plus its property's Id and Name. Returns null when no
            // lot has that id; inactive lots are still found.
            Lot lot = null;
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        var sqlScript = new StringBuilder();
                        sqlScript.AppendLine("SELECT ");
                        sqlScript.AppendLine("		l.\"Id\" ");
                        sqlScript.AppendLine("		,l.\"Name\" ");
                        sqlScript.AppendLine("		,l.\"PropertyId\" ");
                        sqlScript.AppendLine("		,p.\"Name\" AS PropertyName ");
                        sqlScript.AppendLine("FROM public.\"Lot\" l ");
                        // The LEFT JOIN keeps the lot even when no Property row matches;
                        // PropertyName then arrives as NULL, and Property.Name becomes null.
                        sqlScript.AppendLine("LEFT JOIN public.\"Property\" p ");
                        sqlScript.AppendLine("   ON p.\"Id\" = l.\"PropertyId\" ");
                        sqlScript.AppendLine("WHERE l.\"Id\" = @Id ");

                        command.CommandText = sqlScript.ToString();
                        command.Parameters.AddWithValue("Id", id);

                        NpgsqlDataReader dataReader = command.ExecuteReader(System.Data.CommandBehavior.Default);

                        while (dataReader.Read())
                        {
                            lot = new Lot
                            {
                                Id = string.IsNullOrEmpty(dataReader["Id"].ToString()) ? new long() : Convert.ToInt64(dataReader["Id"].ToString()),
                                Name = string.IsNullOrEmpty(dataReader["Name"].ToString()) ? null : dataReader["Name"].ToString(),
                                Property = new Property()
                                {
                                    Id = string.IsNullOrEmpty(dataReader["PropertyId"].ToString()) ? new long() : Convert.ToInt64(dataReader["PropertyId"].ToString()),
                                    Name = string.IsNullOrEmpty(dataReader["PropertyName"].ToString()) ? null : dataReader["PropertyName"].ToString()
                                }
                            };
                        }
                    }
                }

                catch (PostgresException exc)
                {
                    throw new RepositoryException("Erro ao tentar obter Lote.", exc);
                }
                finally
                {
                    CloseResources(conn);
                }

            }
            _logger.LogDebug("exit: Lot GetToReportById(int id)");
            _logger.LogDebug("return: [{0}]", lot);
            return lot;
        }

        /// <summary>
        /// Metodo para verificar se já existe um Lote na base
        /// </summary>
        public bool VerifyExist(Lot lot)
        {
            _logger.LogDebug("enter in:  bool VerifyExist(Lot lot)");
            _logger.LogDebug("lot: [{0}]", lot);

            // Reports whether a lot of the same property already uses this name. The comparison is
            // case-insensitive, and only the given name is trimmed.
            var connStr = GetConnectionString("WorkFlow");
            long count = 0;

            using (var conn = new NpgsqlConnection(connStr))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        var sqlScript = new StringBuilder();
                        sqlScript.AppendLine("SELECT ");
                        sqlScript.AppendLine("		COUNT(lot.\"Id\") as count                   ");
                        sqlScript.AppendLine("FROM public.\"Lot\" lot                                    ");
                        sqlScript.AppendLine("WHERE lot.\"PropertyId\" = @PropertyId AND LOWER(lot.\"Name\") = LOWER(@Name)  ");

                        // For a lot that already has an Id above 0, its own row is excluded, so
                        // saving a lot under its unchanged name does not count as a clash. For a
                        // new lot with Id 0, every lot of the property is compared. For example, a
                        // new lot named "Pasto " against a stored "pasto" gives count 1 and
                        // returns true.
                        if (lot.Id > 0)
                        {
                            sqlScript.AppendLine("AND lot.\"Id\" != @Id ");
                        }

                        command.CommandText = sqlScript.ToString();
                        command.Parameters.AddWithValue("Id", lot.Id);
                        command.Parameters.AddWithValue("PropertyId", lot.Property.Id);
                        // lot.Name and lot.Property must not be null, or NullReferenceException
                        // escapes the PostgresException catch. A stored name with trailing spaces
                        // does not match its trimmed form. Soft-deleted lots are counted too,
                        // because the query has no Active filter.
                        command.Parameters.AddWithValue("Name", lot.Name.Trim());

                        NpgsqlDataReader dataReader = command.ExecuteReader(System.Data.CommandBehavior.Default);

                        while (dataReader.Read())
                        {
                            // COUNT without GROUP BY always yields exactly one row, so the loop
                            // body runs once.
                            count = string.IsNullOrEmpty(dataReader["count"].ToString()) ? 0 : Convert.ToInt64(dataReader["count"].ToString());
                        }
                    }
                }
                catch (PostgresException exc)
                {
                    throw new RepositoryException("Erro ao tentar verificar Lote", exc);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit:  bool VerifyExist(Lot lot)");

            // COUNT is never negative, so the method returns true exactly when at least one other
            // lot matched.
            if (count <= 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metodo para associar ou dessacoiar um animal e um lote a partir do ID
        /// </summary>
        /// <param name="idAnimal">idAnimal</param>
        /// <param name="idLot">idLot</param>
        /// <param name="isNew">isNew</param>
        public void Association(long idAnimal, long idLot, bool isNew, NpgsqlConnection conn)
        {
            // Links or unlinks one animal by its id on the caller's open connection, which is
            // neither opened nor closed here. There is no try/catch, so a PostgresException
            // reaches the caller as it is, not as a RepositoryException.
            _logger.LogDebug("enter in: void Association(long idAnimal, long idLot, bool isNew)");
            _logger.LogDebug("idAnimal: [{0}]", idAnimal);
            _logger.LogDebug("idLot: [{0}]", idLot);
            _logger.LogDebug("isNew: [{0}]", isNew);

            using (NpgsqlCommand command = conn.CreateCommand())
            {
                var sqlScript = new StringBuilder();
                sqlScript.AppendLine("UPDATE public.\"Animal\" ");
                // With isNew true, the animal is pointed at idLot. With isNew false, its LotId is
                // cleared whatever lot it was in, so idLot does not restrict the unlink. The LotId
                // parameter is added in both cases but referenced only in the first.
                if (isNew)
                {
                    sqlScript.AppendLine("		SET \"LotId\" = @LotId ");
                }
                else
                {
                    sqlScript.AppendLine("		SET \"LotId\" = null ");
                }
                sqlScript.AppendLine("WHERE \"Id\" = @AnimalId");

                command.CommandText = sqlScript.ToString();
                command.Parameters.AddWithValue("AnimalId", idAnimal);
                command.Parameters.AddWithValue("LotId", idLot);
                // An unknown animal id updates nothing and raises no error.
                command.ExecuteScalar();
            }

            _logger.LogDebug("exit: void Association(long idAnimal, long idLot, bool isNew)");
        }

        /// <summary>
        /// Metodo para associar ou dessacoiar um animal e um lote a partir do código e id do lote
        /// </summary>
        /// <param name="code">code</param>
        /// <param name="idLot">idLot</param>
        /// <param name="isNew">isNew</param>
        public void Association(string code, long idLot, bool isNew)
        {
            _logger.LogDebug("enter in: void Association(string code, long idLot, bool isNew)");
            _logger.LogDebug("code: [{0}]", code);
            _logger.LogDebug("idLot: [{0}]", idLot);
            _logger.LogDebug("isNew: [{0}]", isNew);
            // Variant that finds animals by code and opens its own connection. The lot id serves
            // twice: it supplies the new LotId, and through the subquery it limits the update to
            // animals of the lot's own property, so a code used in another property is not
            // touched.
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        var sqlScript = new StringBuilder();
                        sqlScript.AppendLine("UPDATE public.\"Animal\" ");
                        if (isNew)
                        {
                            sqlScript.AppendLine("		SET \"LotId\" = @LotId ");
                        }
                        else
                        {
                            sqlScript.AppendLine("		SET \"LotId\" = null ");
                        }
                        sqlScript.AppendLine("WHERE \"Code\" = @Code");
                        // Because the property check relies on @LotId, that parameter is needed
                        // even when isNew is false. If no lot has idLot, the subquery yields NULL,
                        // the comparison is never true, and no animal changes. Every animal with
                        // that code in the property is updated.
                        sqlScript.AppendLine("AND \"PropertyId\" = (SELECT l.\"PropertyId\" FROM public.\"Lot\" l WHERE l.\"Id\" = @LotId)");

                        command.CommandText = sqlScript.ToString();
                        command.Parameters.AddWithValue("Code", code);
                        command.Parameters.AddWithValue("LotId", idLot);
                        command.ExecuteScalar();
                    }

                }
                catch (PostgresException exc)
                {
                    throw new RepositoryException("Erro ao tentar atualizar Lot", exc);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: void Association(string code, long idLot, bool isNew)");
        }

        /// <summary>
        /// Metodo para associa uma area a um lote
        /// </summary>
        /// <param name="idLot">idLot</param>
        /// <param name="idArea">idArea</param>
        public void AssociateArea(long idLot, long idArea)
        {
            _logger.LogDebug("enter in: void AssociateArea(long idLot, long idArea)");
            _logger.LogDebug("idLot: [{0}]", idLot);
            _logger.LogDebug("idArea: [{0}]", idArea);
            // Sets the lot's area straight from idArea. Unlike Update with a null AreaCurrent,
            // this method cannot clear the area. An unknown idLot changes nothing and raises no
            // error.
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        var sqlScript = new StringBuilder();
                        sqlScript.AppendLine("UPDATE public.\"Lot\" ");
                        sqlScript.AppendLine("		SET \"AreaId\" = @AreaId ");
                        sqlScript.AppendLine("WHERE \"Id\" = @Id");

                        command.CommandText = sqlScript.ToString();
                        command.Parameters.AddWithValue("Id", idLot);
                        command.Parameters.AddWithValue("AreaId", idArea);
                        command.ExecuteScalar();
                    }

                }
                catch (PostgresException exc)
                {
                    throw new RepositoryException("Erro ao tentar associar um Lote a uma área", exc);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: void AssociateArea(long idLot, long idArea))");
        }

        /// <summary>
        /// Metodo para obter os animais em um Lote
        /// </summary>
        /// <param name="filter">filter</param>
        /// <param name="lenght">lenght</param>
        /// <param name="start">start</param>
        /// <param name="propertyId">propertyId</param>
        /// <returns>LotReportDTO</returns>
        public ICollection<LotReportDTO> Report(LotFilterReport filter, int lenght, long start, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<LotReportDTO> Report(LotFilterReport filter, int lenght, long start, long propertyId)");
            _logger.LogDebug("filter: [{0}]", filter);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            // Returns one page of the lot's animal history, built from HistoryAnimalLot joined to
            // the animal, to the History row whose CreatedDateTime becomes the entry date, and to
            // the HistoryLot that names the lot. lenght is the page size and start is the number
            // of rows skipped; each DTO also carries Count, the total across pages.
            ICollection<LotReportDTO> lotReportCollection = new List<LotReportDTO>();
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        var sqlScript = new StringBuilder();
                        sqlScript.AppendLine("WITH CTE AS ( ");
                        sqlScript.AppendLine("SELECT  ");
                        sqlScript.AppendLine("		a.\"Code\" ");
                        sqlScript.AppendLine("	   ,a.\"NickName\" ");
                        sqlScript.AppendLine("	   ,h.\"CreatedDateTime\" ");
                        sqlScript.AppendLine("	   ,hal.\"IsCurrent\"  ");
                        sqlScript.AppendLine("	   ,hal.\"DateTimeUnlink\"  ");
                        sqlScript.AppendLine("      ,ROW_NUMBER() OVER(ORDER BY hal.\"Id\" ASC) AS Number ");
                        sqlScript.AppendLine("FROM public.\"HistoryAnimalLot\" hal ");
                        // Inner joins drop any link whose HistoryAnimal, Animal, History or
                        // HistoryLot row has no match.
                        sqlScript.AppendLine("JOIN public.\"HistoryAnimal\" ha ");
                        sqlScript.AppendLine("   ON ha.\"Id\" = hal.\"HistoryAnimalId\"  ");
                        sqlScript.AppendLine("JOIN public.\"Animal\" a ");
                        sqlScript.AppendLine("   ON a.\"Id\" = ha.\"AnimalId\" ");
                        sqlScript.AppendLine("JOIN public.\"History\" h ");
                        sqlScript.AppendLine("   ON h.\"Id\" = ha.\"HistoryId\" ");
                        sqlScript.AppendLine("JOIN public.\"HistoryLot\" hl ");
                        sqlScript.AppendLine("   ON hl.\"Id\" = hal.\"HistoryLotId\" ");
                        // Both the animal's property and the lot must match. filter.Lot must be
                        // non-null, because its Id is read when the parameters are added.
                        sqlScript.AppendLine("WHERE a.\"PropertyId\" = @PropertyId ");
                        sqlScript.AppendLine("AND hl.\"LotId\" = @LotId ");

                        // PeriodOption selects the time filter. Option 1 keeps only links that are
                        // still current and ignores the dates. Option 2 keeps links that touch the
                        // window from StartDate to EndDate. Any other value adds no period clause
                        // and returns the lot's whole history.
                        if (filter.PeriodOption == 1)
                        {
                            sqlScript.AppendLine("AND hal.\"IsCurrent\" = true ");
                        }
                        else if (filter.PeriodOption == 2)
                        {
                            sqlScript.AppendLine("AND ");
                            // Five alternatives, any one of which admits a row: the whole window
                            // lies inside the stay; the stay starts and ends inside the window;
                            // the entry falls inside the window; the exit falls inside the window;
                            // or the animal is still linked and entered on or before StartDate.
                            // With a NULL DateTimeUnlink, the clauses that compare against it
                            // never evaluate to true, so only the entry clause and the last clause
                            // can admit such a row.
                            sqlScript.AppendLine("((@StartDate BETWEEN h.\"CreatedDateTime\" AND hal.\"DateTimeUnlink\"  ");
                            sqlScript.AppendLine("AND @EndDate BETWEEN h.\"CreatedDateTime\" AND hal.\"DateTimeUnlink\")  ");
                            sqlScript.AppendLine("OR ");
                            // Adding 1 to a date gives the next day, and the upper bound is
                            // exclusive, which makes EndDate inclusive for timestamps. With
                            // EndDate on day D, an entry at 18:00 on D matches, while one at
                            // midnight of D + 1 does not.
                            sqlScript.AppendLine("(h.\"CreatedDateTime\" >= @StartDate AND h.\"CreatedDateTime\" < @EndDate::date + 1  ");
                            sqlScript.AppendLine("AND hal.\"DateTimeUnlink\" >= @StartDate AND hal.\"DateTimeUnlink\" < @EndDate::date + 1)  ");
                            sqlScript.AppendLine("OR ");
                            sqlScript.AppendLine("(h.\"CreatedDateTime\" >= @StartDate AND h.\"CreatedDateTime\" < @EndDate::date + 1)  ");
                            sqlScript.AppendLine("OR ");
                            sqlScript.AppendLine("(hal.\"DateTimeUnlink\" >= @StartDate AND hal.\"DateTimeUnlink\" < @EndDate::date + 1)  ");
                            sqlScript.AppendLine("OR ");
                            sqlScript.AppendLine("(hal.\"DateTimeUnlink\" IS NULL  AND  h.\"CreatedDateTime\" <= @StartDate))  ");
                        }

                        // The final row order comes from the outer ORDER BY Number, and Number
                        // already follows hal.Id, so both orderings agree.
                        sqlScript.AppendLine("ORDER BY hal.\"Id\" ASC ");
                        sqlScript.AppendLine(") ");
                        sqlScript.AppendLine("SELECT * FROM CTE, ");
                        // Same total-count approach as in List: the largest Number is the count of
                        // filtered rows and is attached to every row. A filter that matches
                        // nothing returns an empty list.
                        sqlScript.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        sqlScript.AppendLine("ORDER BY Number ASC ");
                        // lenght feeds LIMIT and start feeds OFFSET; a start past the last row
                        // gives an empty page.
                        sqlScript.AppendLine("LIMIT @limit OFFSET @offset ");

                        command.CommandText = sqlScript.ToString();

                        // The date parameters are added only for option 2, because only that SQL
                        // refers to them.
                        if (filter.PeriodOption == 2)
                        {
                            command.Parameters.AddWithValue("StartDate", NpgsqlDbType.Date).Value = filter.StartDate;
                            command.Parameters.AddWithValue("EndDate", NpgsqlDbType.Date).Value = filter.EndDate;
                        }

                        command.Parameters.AddWithValue("LotId", filter.Lot.Id);
                        command.Parameters.AddWithValue("PropertyId", propertyId);
                        command.Parameters.AddWithValue("limit", lenght);
                        command.Parameters.AddWithValue("offset", start);

                        NpgsqlDataReader dataReader = command.ExecuteReader(System.Data.CommandBehavior.Default);

                        LotReportDTO lotReport = null;
                        while (dataReader.Read())
                        {
                            // A NULL entry or exit time becomes a null DateTime. IsCurrent is read
                            // through ToString(), which gives "True" or "False" for a boolean, and
                            // Convert.ToBoolean parses it back; NULL becomes false.
                            lotReport = new LotReportDTO
                            {
                                EntryDate = dataReader["CreatedDateTime"] != DBNull.Value ? Convert.ToDateTime(dataReader["CreatedDateTime"]) : (DateTime?)null,
                                DepartureDate = dataReader["DateTimeUnlink"] != DBNull.Value ? Convert.ToDateTime(dataReader["DateTimeUnlink"]) : (DateTime?)null,
                                AnimalName = string.IsNullOrEmpty(dataReader["NickName"].ToString()) ? null : dataReader["NickName"].ToString(),
                                IsInLot = !string.IsNullOrEmpty(dataReader["IsCurrent"].ToString()) ? Convert.ToBoolean(dataReader["IsCurrent"].ToString()) : false,
                                Count = string.IsNullOrEmpty(dataReader["TotalRows"].ToString()) ? new long() : Convert.ToInt64(dataReader["TotalRows"].ToString())
                            };

                            // The name is built as NickName, then " - ", then Code. Nickname
                            // "Star" with code "A17" gives "Star - A17"; no nickname gives "A17";
                            // a nickname with no code leaves "Star - ". When both are empty, += on
                            // a null string with null yields the empty string.
                            if (!string.IsNullOrEmpty(lotReport.AnimalName))
                            {
                                lotReport.AnimalName = lotReport.AnimalName + " - ";
                            }

                            lotReport.AnimalName += string.IsNullOrEmpty(dataReader["Code"].ToString()) ? null : dataReader["Code"].ToString();
                            lotReportCollection.Add(lotReport);
                        }
                    }
                }

                catch (PostgresException exc)
                {
                    throw new RepositoryException("Erro ao tentar listar os animais em lote para relatório.", exc);
                }
                finally
                {
                    CloseResources(conn);
                }

            }
            _logger.LogDebug("exit: ICollection<LotReportDTO> Report(LotFilterReport filter, int lenght, long start, long propertyId)");
            _logger.LogDebug("return: [{0}]", lotReportCollection);
            return lotReportCollection;
        }

        public ICollection<LotReportDTO> SimplifiedReport(LotFilterReport filter, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<LotReportDTO> Report(LotFilterReport filter, long propertyId)");
            _logger.LogDebug("filter: [{0}]", filter);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            // Unpaged form of Report: it uses the same joins and period filter but has no
            // ROW_NUMBER, LIMIT or OFFSET. Every matching row comes back in hal.Id order, and
            // Count on the DTOs keeps its default.
            ICollection<LotReportDTO> lotReportCollection = new List<LotReportDTO>();
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand command = conn.CreateCommand())
                    {
                        var sqlScript = new StringBuilder();
                        sqlScript.AppendLine("SELECT  ");
                        sqlScript.AppendLine("		a.\"Code\" ");
                        sqlScript.AppendLine("	   ,a.\"NickName\" ");
                        sqlScript.AppendLine("	   ,h.\"CreatedDateTime\" ");
                        sqlScript.AppendLine("	   ,hal.\"IsCurrent\"  ");
                        sqlScript.AppendLine("	   ,hal.\"DateTimeUnlink\"  ");
                        sqlScript.AppendLine("FROM public.\"HistoryAnimalLot\" hal ");
                        sqlScript.AppendLine("JOIN public.\"HistoryAnimal\" ha ");
                        sqlScript.AppendLine("   ON ha.\"Id\" = hal.\"HistoryAnimalId\"  ");
                        sqlScript.AppendLine("JOIN public.\"Animal\" a ");
                        sqlScript.AppendLine("   ON a.\"Id\" = ha.\"AnimalId\" ");
                        sqlScript.AppendLine("JOIN public.\"History\" h ");
                        sqlScript.AppendLine("   ON h.\"Id\" = ha.\"HistoryId\" ");
                        sqlScript.AppendLine("JOIN public.\"HistoryLot\" hl ");
                        sqlScript.AppendLine("   ON hl.\"Id\" = hal.\"HistoryLotId\" ");
                        sqlScript.AppendLine("WHERE a.\"PropertyId\" = @PropertyId ");
                        sqlScript.AppendLine("AND hl.\"LotId\" = @LotId ");

                        // The period clauses repeat Report's word for word, so a change to one
                        // must be copied to the other for both reports to select the same rows.
                        if (filter.PeriodOption == 1)
                        {
                            sqlScript.AppendLine("AND hal.\"IsCurrent\" = true ");
                        }
                        else if (filter.PeriodOption == 2)
                        {
                            sqlScript.AppendLine("AND ");
                            sqlScript.AppendLine("((@StartDate BETWEEN h.\"CreatedDateTime\" AND hal.\"DateTimeUnlink\"  ");
                            sqlScript.AppendLine("AND @EndDate BETWEEN h.\"CreatedDateTime\" AND hal.\"DateTimeUnlink\")  ");
                            sqlScript.AppendLine("OR ");
                            sqlScript.AppendLine("(h.\"CreatedDateTime\" >= @StartDate AND h.\"CreatedDateTime\" < @EndDate::date + 1  ");
                            sqlScript.AppendLine("AND hal.\"DateTimeUnlink\" >= @StartDate AND hal.\"DateTimeUnlink\" < @EndDate::date + 1)  ");
                            sqlScript.AppendLine("OR ");
                            sqlScript.AppendLine("(h.\"CreatedDateTime\" >= @StartDate AND h.\"CreatedDateTime\" < @EndDate::date + 1)  ");
                            sqlScript.AppendLine("OR ");
                            sqlScript.AppendLine("(hal.\"DateTimeUnlink\" >= @StartDate AND hal.\"DateTimeUnlink\" < @EndDate::date + 1)  ");
                            sqlScript.AppendLine("OR ");
                            sqlScript.AppendLine("(hal.\"DateTimeUnlink\" IS NULL  AND  h.\"CreatedDateTime\" <= @StartDate))  ");
                        }

                        sqlScript.AppendLine("ORDER BY hal.\"Id\" ASC ");

                        command.CommandText = sqlScript.ToString();

                        // As in Report, the dates are bound only when option 2 put them into the
                        // SQL.
                        if (filter.PeriodOption == 2)
                        {
                            command.Parameters.AddWithValue("StartDate", NpgsqlDbType.Date).Value = filter.StartDate;
                            command.Parameters.AddWithValue("EndDate", NpgsqlDbType.Date).Value = filter.EndDate;
                        }

                        command.Parameters.AddWithValue("LotId", filter.Lot.Id);
                        command.Parameters.AddWithValue("PropertyId", propertyId);

                        // Every matching row is read into memory, since this query has no page
                        // limit.
                        NpgsqlDataReader dataReader = command.ExecuteReader(System.Data.CommandBehavior.Default);

                        LotReportDTO lotReport = null;
                        while (dataReader.Read())
                        {
                            lotReport = new LotReportDTO
                            {
                                EntryDate = dataReader["CreatedDateTime"] != DBNull.Value ? Convert.ToDateTime(dataReader["CreatedDateTime"]) : (DateTime?)null,
                                DepartureDate = dataReader["DateTimeUnlink"] != DBNull.Value ? Convert.ToDateTime(dataReader["DateTimeUnlink"]) : (DateTime?)null,
                                AnimalName = string.IsNullOrEmpty(dataReader["NickName"].ToString()) ? null : dataReader["NickName"].ToString(),
                                IsInLot = !string.IsNullOrEmpty(dataReader["IsCurrent"].ToString()) ? Convert.ToBoolean(dataReader["IsCurrent"].ToString()) : false
                            };

                            // Same name composition as in Report, joining nickname and code with "
                            // - ".
                            if (!string.IsNullOrEmpty(lotReport.AnimalName))
                            {
                                lotReport.AnimalName = lotReport.AnimalName + " - ";
                            }

                            lotReport.AnimalName += string.IsNullOrEmpty(dataReader["Code"].ToString()) ? null : dataReader["Code"].ToString();
                            lotReportCollection.Add(lotReport);
                        }
                    }
                }

                catch (PostgresException exc)
                {
                    throw new RepositoryException("Erro ao tentar listar os animais em lote para relatório.", exc);
                }
                finally
                {
                    CloseResources(conn);
                }

            }
            _logger.LogDebug("exit: ICollection<LotReportDTO> Report(LotFilterReport filter, long propertyId)");
            _logger.LogDebug("return: [{0}]", lotReportCollection);
            return lotReportCollection;
        }
    }
}
