/*
 * Reads and writes rows of the PostgreSQL "Resource" table and joins them to "ResourceType" so
 * that reads only return resources whose type belongs to the given account. Each method opens its
 * own connection, builds parameterized SQL in a StringBuilder, and maps reader rows into Resource
 * objects by column name. Database errors of type PostgresException are wrapped in
 * RepositoryException, and the connection is always handed to CloseResources in a finally block.
 * No state is shared between calls apart from the injected logger and localizer, so the methods
 * can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// Every method here depends on two base-class members: GetConnectionString("WorkFlow") to
    /// build the connection and CloseResources to release it.
    /// </summary>
    public class ResourceRepository : NpgsqlBaseRepository, IResourceRepository
    {
        /// <summary>
        /// Used only for debug tracing of method entry, arguments and return values.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Translates ResourceType names in GetAll and List; the other reads never fill a type
        /// name, so they never touch it.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;

        /// <summary>
        /// Stores the injected dependencies as given; there is no null check, so a null logger
        /// fails only on first use.
        /// </summary>
        public ResourceRepository(ILogger<ResourceRepository> logger
            , IStringLocalizer<ServiceResource> localizer
            )
        {
            this._logger = logger;
            this._localizer = localizer;
        }

        /// <summary>
        /// Inserts the resource and writes the id generated by the database back into the same
        /// object. The caller's instance is mutated and returned, not copied.
        /// </summary>
        public Resource Create(Resource resource)
        {
            _logger.LogDebug("enter in: resource Create(resource resource)");
            _logger.LogDebug("resource: [{0}]", resource);

            // A fresh connection is opened per call, so this insert is not part of any wider
            // transaction unless one is handled elsewhere.
            using (var connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (var cmd = connection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();
                        // Column names are quoted, so they must match the table's mixed-case names
                        // exactly, including the "Heigth" spelling used throughout this class.
                        sql.AppendLine("INSERT INTO public.\"Resource\" ");
                        sql.AppendLine("           (\"Name\" ");
                        sql.AppendLine("           ,\"Width\" ");
                        sql.AppendLine("           ,\"Heigth\" ");
                        sql.AppendLine("           ,\"Depth\" ");
                        sql.AppendLine("           ,\"Capacity\" ");
                        sql.AppendLine("           ,\"ResourceTypeId\") ");
                        sql.AppendLine("VALUES ");
                        sql.AppendLine("           (@name ");
                        sql.AppendLine("           ,@width ");
                        sql.AppendLine("           ,@heigth ");
                        sql.AppendLine("           ,@depth ");
                        sql.AppendLine("           ,@capacity ");
                        sql.AppendLine("           ,@resourceTypeId); ");
                        // lastval() returns the last sequence value produced in this session,
                        // which is the id just generated by the INSERT in the same command.
                        sql.AppendLine("SELECT lastval(); ");
                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("name", resource.Name);
                        cmd.Parameters.AddWithValue("width", resource.Width);
                        cmd.Parameters.AddWithValue("heigth", resource.Heigth);
                        cmd.Parameters.AddWithValue("depth", resource.Depth);
                        cmd.Parameters.AddWithValue("capacity", resource.Capacity);
                        // ResourceType must be set before calling; a null one throws
                        // NullReferenceException here, which is not a PostgresException and so
                        // propagates unwrapped.
                        cmd.Parameters.AddWithValue("resourceTypeId", resource.ResourceType.Id);

                        // The cast assumes lastval() comes back as a bigint boxed as Int64; a
                        // value of another type would make this cast throw.
                        resource.Id = (long)cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    // Only PostgresException is wrapped; connection or network errors from Npgsql
                    // of other types escape unchanged.
                    throw new RepositoryException("Erro ao tentar criar Modelo de Recurso", ex);
                }
                finally
                {
                    // Runs on success and on failure, after the using block has already created
                    // the connection, so cleanup happens even when Open or the query throws.
                    this.CloseResources(connection);
                }

            }

            _logger.LogDebug("exit: resource Create(resource resource)");
            _logger.LogDebug("return: [{0}]", resource);

            return resource;
        }

        /// <summary>
        /// Overwrites every editable column of the row with the given Id and returns the same
        /// instance it received.
        /// </summary>
        public Resource Update(Resource resource)
        {
            _logger.LogDebug("enter in: resource Update(resource resource)");
            _logger.LogDebug("resource: [{0}]", resource);

            using (var connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (var cmd = connection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.AppendLine("UPDATE public.\"Resource\" ");
                        sql.AppendLine("		SET \"Name\" = @name ");
                        sql.AppendLine("		,\"Width\" = @width ");
                        sql.AppendLine("		,\"Heigth\" = @heigth ");
                        sql.AppendLine("		,\"Depth\" = @depth ");
                        sql.AppendLine("		,\"Capacity\" = @capacity ");
                        sql.AppendLine("		,\"ResourceTypeId\" = @resourceTypeId ");
                        // The row is chosen by Id alone; no account filter is applied in this
                        // statement.
                        sql.AppendLine("WHERE \"Id\" = @id");
                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("id", resource.Id);
                        cmd.Parameters.AddWithValue("name", resource.Name);
                        cmd.Parameters.AddWithValue("width", resource.Width);
                        cmd.Parameters.AddWithValue("heigth", resource.Heigth);
                        cmd.Parameters.AddWithValue("depth", resource.Depth);
                        cmd.Parameters.AddWithValue("capacity", resource.Capacity);
                        cmd.Parameters.AddWithValue("resourceTypeId", resource.ResourceType.Id);

                        // The result is discarded and the affected-row count is not checked, so an
                        // Id that matches no row completes silently and still returns the input.
                        cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar atualizar Modelo de Recurso", ex);
                }
                finally
                {
                    this.CloseResources(connection);
                }

            }

            _logger.LogDebug("exit: resource Update(resource resource)");
            _logger.LogDebug("return: [{0}]", resource);

            return resource;
        }

        /// <summary>
        /// Returns the resource with this id, or null when no row exists or when its type belongs
        /// to another account. Only ResourceType.Id is filled on the returned type.
        /// </summary>
        public Resource GetById(long id, long accountId)
        {
            _logger.LogDebug("enter in: resource GetById(long id, long accountId)");
            _logger.LogDebug("id: [{0}]", id);

            Resource resource = null;
            using (var connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (var cmd = connection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		r.\"Id\" ");
                        sql.AppendLine("		,r.\"Name\" ");
                        sql.AppendLine("		,r.\"Width\" ");
                        sql.AppendLine("		,r.\"Heigth\" ");
                        sql.AppendLine("		,r.\"Depth\" ");
                        sql.AppendLine("		,r.\"Capacity\" ");
                        sql.AppendLine("		,r.\"ResourceTypeId\" ");
                        sql.AppendLine("FROM public.\"Resource\" r ");
                        sql.AppendLine("INNER JOIN public.\"ResourceType\" rt ");
                        sql.AppendLine("   ON rt.\"Id\" = r.\"ResourceTypeId\" ");
                        // Putting the account filter in the join condition means a resource whose
                        // type belongs to another account produces no row, and the method returns
                        // null.
                        sql.AppendLine("   AND rt.\"AccountId\" = @accountId ");
                        sql.AppendLine("WHERE r.\"Id\" = @id ");
                        cmd.CommandText = sql.ToString();
                        cmd.Parameters.AddWithValue("id", id);
                        cmd.Parameters.AddWithValue("accountId", accountId);

                        var dr = cmd.ExecuteReader(CommandBehavior.Default);
                        // With no row the result stays null; if several rows came back, the last
                        // one read would win.
                        while (dr.Read())
                        {
                            resource = new Resource();
                            // A NULL column reads as DBNull, whose ToString() is an empty string,
                            // so NULL numbers become 0 and a NULL name becomes null rather than
                            // throwing.
                            resource.Id = string.IsNullOrEmpty(dr["Id"].ToString()) ? 0 : Convert.ToInt64(dr["Id"].ToString());
                            resource.Name = string.IsNullOrEmpty(dr["Name"].ToString()) ? null : dr["Name"].ToString();
                            resource.Width = string.IsNullOrEmpty(dr["Width"].ToString()) ? 0 : Convert.ToDouble(dr["Width"].ToString());
                            resource.Heigth = string.IsNullOrEmpty(dr["Heigth"].ToString()) ? 0 : Convert.ToDouble(dr["Heigth"].ToString());
                            resource.Depth = string.IsNullOrEmpty(dr["Depth"].ToString()) ? 0 : Convert.ToDouble(dr["Depth"].ToString());
                            resource.Capacity = string.IsNullOrEmpty(dr["Capacity"].ToString()) ? 0 : Convert.ToDouble(dr["Capacity"].ToString());

                            var resourceType = new ResourceType();
                            // Only the type's id is set; its name, measurement and geometry type
                            // keep their default values in this method.
                            resourceType.Id = string.IsNullOrEmpty(dr["ResourceTypeId"].ToString()) ? 0 : Convert.ToInt32(dr["ResourceTypeId"].ToString());
                            resource.ResourceType = resourceType;
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter resource", ex);
                }
                finally
                {
                    this.CloseResources(connection);
                }

            }

            _logger.LogDebug("exit: resource GetById(long id, long accountId)");
            _logger.LogDebug("return: [{0}]", resource);

            return resource;
        }

        /// <summary>
        /// Looks up one resource by name within an account, case-insensitively, and returns null
        /// when nothing matches.
        /// </summary>
        public Resource GetByName(string name, long accountId)
        {
            _logger.LogDebug("enter in: resource GetByName(string name, long accountId)");
            _logger.LogDebug("name: [{0}]", name);
            _logger.LogDebug("accountId: [{0}]", accountId);

            Resource resource = null;
            using (var connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (var cmd = connection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		r.\"Id\" ");
                        sql.AppendLine("		,r.\"Name\" ");
                        sql.AppendLine("		,r.\"Width\" ");
                        sql.AppendLine("		,r.\"Heigth\" ");
                        sql.AppendLine("		,r.\"Depth\" ");
                        sql.AppendLine("		,r.\"Capacity\" ");
                        sql.AppendLine("		,r.\"ResourceTypeId\" ");
                        sql.AppendLine("FROM public.\"Resource\" r ");
                        sql.AppendLine("INNER JOIN public.\"ResourceType\" rt ");
                        sql.AppendLine("   ON rt.\"Id\" = r.\"ResourceTypeId\" ");
                        sql.AppendLine("   AND rt.\"AccountId\" = @accountId ");
                        // No wildcards are added around the name, so this behaves as a
                        // case-insensitive equality test unless the caller's value itself contains
                        // % or _; for example "BOX" matches a stored "box" but not "boxes".
                        sql.AppendLine("WHERE LOWER(r.\"Name\") LIKE LOWER(@name) ");
                        cmd.CommandText = sql.ToString();
                        // string.Format turns a null name into an empty string, which matches only
                        // resources with an empty name.
                        cmd.Parameters.AddWithValue("name", string.Format("{0}", name));
                        cmd.Parameters.AddWithValue("accountId", accountId);

                        var dr = cmd.ExecuteReader(CommandBehavior.Default);
                        // The query has no ORDER BY, so if several names match, which one is read
                        // last and returned is not fixed.
                        while (dr.Read())
                        {
                            resource = new Resource();
                            resource.Id = string.IsNullOrEmpty(dr["Id"].ToString()) ? 0 : Convert.ToInt64(dr["Id"].ToString());
                            resource.Name = string.IsNullOrEmpty(dr["Name"].ToString()) ? null : dr["Name"].ToString();
                            resource.Width = string.IsNullOrEmpty(dr["Width"].ToString()) ? 0 : Convert.ToDouble(dr["Width"].ToString());
                            resource.Heigth = string.IsNullOrEmpty(dr["Heigth"].ToString()) ? 0 : Convert.ToDouble(dr["Heigth"].ToString());
                            resource.Depth = string.IsNullOrEmpty(dr["Depth"].ToString()) ? 0 : Convert.ToDouble(dr["Depth"].ToString());
                            resource.Capacity = string.IsNullOrEmpty(dr["Capacity"].ToString()) ? 0 : Convert.ToDouble(dr["Capacity"].ToString());

                            var resourceType = new ResourceType();
                            resourceType.Id = string.IsNullOrEmpty(dr["ResourceTypeId"].ToString()) ? 0 : Convert.ToInt32(dr["ResourceTypeId"].ToString());
                            resource.ResourceType = resourceType;
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter Modelo de Recurso", ex);
                }
                finally
                {
                    this.CloseResources(connection);
                }

            }

            _logger.LogDebug("exit: resource GetByName(string name, long accountId)");
            _logger.LogDebug("return: [{0}]", resource);

            return resource;
        }

        /// <summary>
        /// Returns every resource of the account sorted by name, with its type's id, localized
        /// name, measurement and geometry type; an account with none yields an empty list, not
        /// null.
        /// </summary>
        public ICollection<Resource> GetAll(long accountId)
        {
            _logger.LogDebug("enter in: ICollection<resource> GetAll(long accountId)");
            _logger.LogDebug("accountId: [{0}]", accountId);

            ICollection<Resource> forms = new List<Resource>();
            using (var connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (var cmd = connection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("	r.\"Id\" ");
                        sql.AppendLine("   ,r.\"Name\" ");
                        // Unquoted aliases are folded to lower case by PostgreSQL; the reader's
                        // lookup by "ResourceTypeName" still finds them because Npgsql falls back
                        // to a case-insensitive name match.
                        sql.AppendLine("	,rt.\"Name\" AS ResourceTypeName ");
                        sql.AppendLine("	,rt.\"Id\" AS ResourceTypeId ");
                        sql.AppendLine("	,rt.\"Measurement\" ");
                        sql.AppendLine("	,rt.\"GeometryType\" ");
                        sql.AppendLine("FROM public.\"Resource\" r ");
                        sql.AppendLine("INNER JOIN public.\"ResourceType\" rt ");
                        sql.AppendLine("   ON rt.\"Id\" = r.\"ResourceTypeId\" ");
                        sql.AppendLine("   AND rt.\"AccountId\" = @accountId ");
                        // Sorting happens in the database, so the list order is the order rows are
                        // added below.
                        sql.AppendLine("ORDER BY r.\"Name\" ASC");
                        cmd.CommandText = sql.ToString();
                        cmd.Parameters.AddWithValue("accountId", accountId);

                        var dr = cmd.ExecuteReader(CommandBehavior.Default);
                        while (dr.Read())
                        {
                            Resource resource = new Resource();
                            resource.Id = string.IsNullOrEmpty(dr["Id"].ToString()) ? 0 : Convert.ToInt64(dr["Id"].ToString());
                            // Width, Heigth, Depth and Capacity are not selected here, so they
                            // keep their default values on each returned resource.
                            resource.Name = string.IsNullOrEmpty(dr["Name"].ToString()) ? null : dr["Name"].ToString(); ;

                            var resourceType = new ResourceType();
                            resourceType.Name = string.IsNullOrEmpty(dr["ResourceTypeName"].ToString()) ? null : dr["ResourceTypeName"].ToString();
                            // The stored name is used as the lookup key; with the standard
                            // localizer, a key that has no translation comes back unchanged.
                            resourceType.Name = _localizer[resourceType.Name];
                            resourceType.Id = string.IsNullOrEmpty(dr["ResourceTypeId"].ToString()) ? 0 : Convert.ToInt32(dr["ResourceTypeId"].ToString());
                            // Unlike the string fields above, this checks DBNull directly, so an
                            // empty stored value stays an empty string instead of becoming null.
                            resourceType.Measurement = dr["Measurement"] == DBNull.Value ? null : dr["Measurement"].ToString();
                            // A NULL GeometryType becomes an empty string here and Convert.ToInt32
                            // throws FormatException, which is not caught; an integer with no
                            // matching enum member is cast through without an error.
                            resourceType.GeometryType = (GeometryTypeEnum)Convert.ToInt32(dr["GeometryType"].ToString());

                            resource.ResourceType = resourceType;

                            forms.Add(resource);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter Modelo de Recurso", ex);
                }
                finally
                {
                    this.CloseResources(connection);
                }

            }

            _logger.LogDebug("exit: ICollection<resource> GetById(long accountId)");
            _logger.LogDebug("return: [{0}]", forms);

            return forms;
        }

        /// <summary>
        /// Returns one page of the account's resources whose name or type name contains the search
        /// text, ordered by resource name, with the total match count stored on every returned
        /// item.
        /// </summary>
        public ICollection<Resource> List(string search, int limit, long offset, long accountId)
        {
            _logger.LogDebug("enter in: ICollection<resource> List(string search, int limit, long offset, long accountId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);
            _logger.LogDebug("accountId: [{0}]", accountId);

            ICollection<Resource> forms = new List<Resource>();
            using (var connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (var cmd = connection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.AppendLine("WITH CTE AS ( ");
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("	r.\"Id\" ");
                        sql.AppendLine("	,r.\"Name\" ");
                        sql.AppendLine("	,r.\"Width\" ");
                        sql.AppendLine("	,r.\"Heigth\" ");
                        sql.AppendLine("	,r.\"Depth\" ");
                        sql.AppendLine("	,r.\"Capacity\" ");
                        sql.AppendLine("	,r.\"ResourceTypeId\" ");
                        sql.AppendLine("	,rt.\"Name\" AS ResourceTypeName ");
                        sql.AppendLine("	,rt.\"Measurement\" ");
                        sql.AppendLine("	,rt.\"GeometryType\" ");
                        // Numbers the filtered rows 1..n by name so the page can be cut by
                        // position and the total read from the highest number; rows with equal
                        // names have no fixed relative order.
                        sql.AppendLine("   ,ROW_NUMBER() OVER(ORDER BY r.\"Name\" ASC) AS Number ");
                        sql.AppendLine("FROM public.\"Resource\" r ");
                        sql.AppendLine("INNER JOIN public.\"ResourceType\" rt ");
                        sql.AppendLine("   ON rt.\"Id\" = r.\"ResourceTypeId\" ");
                        // The account condition sits in the join, so the OR in the WHERE clause
                        // below can only widen matches within the account, never across accounts.
                        sql.AppendLine("   AND rt.\"AccountId\" = @accountId ");
                        sql.AppendLine("WHERE LOWER(r.\"Name\") LIKE LOWER(@search) ");
                        sql.AppendLine("   OR LOWER(rt.\"Name\") LIKE LOWER(@search) ");
                        sql.AppendLine(")");
                        sql.AppendLine("SELECT * FROM CTE, ");
                        // This one-row subquery holds the highest row number, which equals the
                        // number of matching rows, and the cross join copies it onto every row;
                        // when nothing matches it is empty and the whole result is empty too.
                        sql.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        sql.AppendLine("ORDER BY Number ASC ");
                        // For example, with 23 matches, limit 10 and offset 20, rows numbered 21
                        // to 23 are returned, each carrying TotalRows 23.
                        sql.AppendLine("LIMIT @limit OFFSET @offset ");
                        cmd.CommandText = sql.ToString();
                        cmd.Parameters.AddWithValue("limit", limit);
                        cmd.Parameters.AddWithValue("offset", offset);
                        // The result of ValidateSearch is wrapped in % on both sides, so the text
                        // can match anywhere in either name.
                        cmd.Parameters.AddWithValue("search", string.Format("%{0}%", ValidateSearch(search)));
                        cmd.Parameters.AddWithValue("accountId", accountId);

                        var dr = cmd.ExecuteReader(CommandBehavior.Default);
                        while (dr.Read())
                        {
                            Resource resource = new Resource();
                            resource.Id = string.IsNullOrEmpty(dr["Id"].ToString()) ? 0 : Convert.ToInt64(dr["Id"].ToString());
                            resource.Name = string.IsNullOrEmpty(dr["Name"].ToString()) ? null : dr["Name"].ToString();
                            resource.Width = string.IsNullOrEmpty(dr["Width"].ToString()) ? 0 : Convert.ToDouble(dr["Width"].ToString());
                            resource.Heigth = string.IsNullOrEmpty(dr["Heigth"].ToString()) ? 0 : Convert.ToDouble(dr["Heigth"].ToString());
                            resource.Depth = string.IsNullOrEmpty(dr["Depth"].ToString()) ? 0 : Convert.ToDouble(dr["Depth"].ToString());
                            resource.Capacity = string.IsNullOrEmpty(dr["Capacity"].ToString()) ? 0 : Convert.ToDouble(dr["Capacity"].ToString());

                            var resourceType = new ResourceType();
                            resourceType.Name = string.IsNullOrEmpty(dr["ResourceTypeName"].ToString()) ? null : dr["ResourceTypeName"].ToString();
                            resourceType.Name = _localizer[resourceType.Name];
                            resourceType.Id = string.IsNullOrEmpty(dr["ResourceTypeId"].ToString()) ? 0 : Convert.ToInt32(dr["ResourceTypeId"].ToString());
                            resourceType.Measurement = dr["Measurement"] == DBNull.Value ? null : dr["Measurement"].ToString();
                            resourceType.GeometryType = (GeometryTypeEnum)Convert.ToInt32(dr["GeometryType"].ToString());

                            resource.ResourceType = resourceType;
                            // Every resource in the page carries the same total, so callers can
                            // read it from any item; an empty page gives them no total at all.
                            resource.Count = string.IsNullOrEmpty(dr["TotalRows"].ToString()) ? 0 : Convert.ToInt32(dr["TotalRows"].ToString());

                            forms.Add(resource);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Modelo de Recurso", ex);
                }
                finally
                {
                    this.CloseResources(connection);
                }

            }

            _logger.LogDebug("exit: ICollection<resource> List(string search, int limit, long offset)");
            _logger.LogDebug("return: [{0}]", forms);

            return forms;
        }

        /// <summary>
        /// Deletes the row with the given id; an id that matches nothing completes without error.
        /// </summary>
        public void Delete(long id)
        {
            _logger.LogDebug("enter in: void Delete(long id)");
            _logger.LogDebug("id: [{0}]", id);

            using (var connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (var cmd = connection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();
                        // As in Update, the row is chosen by Id alone with no account filter.
                        sql.AppendLine("DELETE FROM public.\"Resource\" WHERE \"Id\" = @id");
                        cmd.CommandText = sql.ToString();
                        cmd.Parameters.AddWithValue("id", id);

                        cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    // A PostgresException raised by the database during the delete, such as a
                    // constraint violation, surfaces as RepositoryException with the original kept
                    // as the inner exception.
                    throw new RepositoryException("Erro ao tentar deletar Modelo de Recurso", ex);
                }
                finally
                {
                    this.CloseResources(connection);
                }

            }

            _logger.LogDebug("exit: void Delete(int id)");
        }
    }
}
