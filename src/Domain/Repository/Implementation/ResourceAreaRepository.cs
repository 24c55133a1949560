/*
 * Stores and reads ResourceArea records in a PostgreSQL database through Npgsql, using
 * parameterized SQL for insert, update, delete and several lookups. Every method opens its own
 * connection from the "WorkFlow" connection string and runs one command. It wraps server-side
 * PostgresException errors in RepositoryException and passes the connection to CloseResources in a
 * finally block. Writes turn the nested Georeferencing, Area and Resource objects into foreign-key
 * ids, sending NULL when an object is missing or its Id is not positive. Reads join ResourceArea
 * with Resource, ResourceType, Area and Georeferencing, map each column through ToString so
 * database NULLs become 0 or null, localize the resource type name, and build a Polygon from the
 * coordinates text when there is one.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// Repository for the ResourceArea table. GetConnectionString and CloseResources are not
    /// defined here and are called unqualified, so they come from the base class.
    /// </summary>
    public class ResourceAreaRepository : NpgsqlBaseRepository, IResourceAreaRepository
    {
        /// <summary>
        /// Used only for Debug-level traces of entry, arguments, exit and return value. The exit
        /// traces come after the finally blocks, so they are written only when a method finishes
        /// without throwing.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Applied after each full read to replace ResourceType.Name, so callers get the
        /// localizer's text for the stored name rather than the raw column value.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;

        /// <summary>
        /// Only stores the injected services; no connection is opened here, because each method
        /// creates and closes its own.
        /// </summary>
        public ResourceAreaRepository(ILogger<ResourceAreaRepository> logger
            ,IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// Inserts a row and returns the same instance with Id set to the generated key. Code is
        /// written as given, and the three nested references become nullable foreign-key ids.
        /// </summary>
        public ResourceArea Create(ResourceArea resourceArea)
        {
            _logger.LogDebug("enter in: Resource Create(Resource resource)");
            _logger.LogDebug("resource: [{0}]", resourceArea);

            // The using declaration disposes the connection when the method exits, which happens
            // after the finally block has already passed it to CloseResources.
            using var connection = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                connection.Open();
                using var cmd = connection.CreateCommand();

                var cSql = new StringBuilder();
                cSql.AppendLine("INSERT INTO public.\"ResourceArea\" ");
                cSql.AppendLine("           (\"Code\",\"GeoreferencingId\",\"ResourceId\",\"AreaId\")  ");
                cSql.AppendLine("VALUES ");
                cSql.AppendLine("           (@Code, @GeoreferencingId, @ResourceId, @AreaId);  ");
                // The batch ends with SELECT lastval(), which in PostgreSQL returns the last
                // sequence value drawn in this session. Here that is the key the insert just
                // produced, so no second round trip is needed, provided the insert is the latest
                // sequence draw on this connection.
                cSql.AppendLine("SELECT lastval(); ");

                cmd.CommandText = cSql.ToString();

                cmd.Parameters.AddWithValue("Code", resourceArea.Code);

                // A reference that is null, or whose Id is 0 or negative, is sent as DBNull so the
                // column is stored as NULL. For example, a Georeferencing object with Id 0 stores
                // NULL rather than the value 0; AreaId and ResourceId below follow the same rule.
                if(resourceArea.Georeferencing != null
                    && resourceArea.Georeferencing.Id > 0)
                {
                    cmd.Parameters.AddWithValue("GeoreferencingId", resourceArea.Georeferencing.Id);
                }else
                {
                    cmd.Parameters.AddWithValue("GeoreferencingId", DBNull.Value);
                }

                if(resourceArea.Area != null 
                    && resourceArea.Area.Id > 0)
                {
                    cmd.Parameters.AddWithValue("AreaId", resourceArea.Area.Id);
                }else
                {
                    cmd.Parameters.AddWithValue("AreaId", DBNull.Value);
                }

                if (resourceArea.Resource != null 
                    && resourceArea.Resource.Id > 0)
                {
                    cmd.Parameters.AddWithValue("ResourceId", resourceArea.Resource.Id);
                }else
                {
                    cmd.Parameters.AddWithValue("ResourceId", DBNull.Value);
                }

                // ExecuteScalar returns the first column of the first row that comes back, here
                // the bigint from lastval(), boxed as long. The direct unboxing cast needs that
                // value to be a non-null long.
                resourceArea.Id = (long)cmd.ExecuteScalar();
            }
            catch (PostgresException postgresException)
            {
                // Only PostgresException, which reports errors raised by the server, is wrapped
                // here. Other exceptions, such as connection failures or cast errors, leave the
                // method as their own types.
                throw new RepositoryException("Erro ao tentar criar ResourceArea", postgresException);
            }
            finally
            {
                // Runs on both success and failure, so the connection is handed to CloseResources
                // even while the wrapped exception is propagating.
                CloseResources(connection);
            }
            // Reached only when no exception was thrown; at this point resourceArea carries the
            // newly generated Id.
            _logger.LogDebug("exit: Resource Create(Resource resource)");
            _logger.LogDebug("return: [{0}]", resourceArea);
            return resourceArea;
        }

        /// <summary>
        /// Overwrites Code and the three foreign keys of the row whose Id equals resource.Id. It
        /// uses the same null-or-non-positive-to-NULL rule as Create, so clearing a reference on
        /// the object clears the column.
        /// </summary>
        public ResourceArea Update(ResourceArea resource)
        {
            _logger.LogDebug("enter in: Resource Update(Resource resource)");
            _logger.LogDebug("resource: [{0}]", resource);
            using var connection = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                connection.Open();
                using var cmd = connection.CreateCommand();

                var cSql = new StringBuilder();

                cSql.AppendLine("UPDATE public.\"ResourceArea\" ");
                cSql.AppendLine("		SET \"Code\" = @Code ");
                cSql.AppendLine(", \"GeoreferencingId\" = @GeoreferencingId ");
                cSql.AppendLine(", \"AreaId\" = @AreaId ");
                cSql.AppendLine(", \"ResourceId\" = @ResourceId ");
                cSql.AppendLine("WHERE \"Id\" = @Id");

                cmd.CommandText = cSql.ToString();

                // The row is located only by Id. An Id that matches no row updates nothing and
                // raises no error, and the input is still returned unchanged.
                cmd.Parameters.AddWithValue("Id", resource.Id);
                cmd.Parameters.AddWithValue("Code", resource.Code);

                if (resource.Georeferencing != null && resource.Georeferencing.Id > 0)
                {
                    cmd.Parameters.AddWithValue("GeoreferencingId", resource.Georeferencing.Id);
                }
                else
                {
                    cmd.Parameters.AddWithValue("GeoreferencingId", DBNull.Value);
                }

                if (resource.Area != null && resource.Area.Id > 0)
                {
                    cmd.Parameters.AddWithValue("AreaId", resource.Area.Id);
                }
                else
                {
                    cmd.Parameters.AddWithValue("AreaId", DBNull.Value);
                }

                if (resource.Resource != null && resource.Resource.Id > 0)
                {
                    cmd.Parameters.AddWithValue("ResourceId", resource.Resource.Id);
                }
                else
                {
                    cmd.Parameters.AddWithValue("ResourceId", DBNull.Value);
                }

                // ExecuteScalar runs a statement that yields no rows; its result is discarded and
                // the number of affected rows is not checked.
                cmd.ExecuteScalar();
            }
            catch (PostgresException postgresException)
            {
                throw new RepositoryException("Erro ao tentar atualizar RecursoArea", postgresException);
            }
            finally
            {
                CloseResources(connection);
            }
            _logger.LogDebug("exit: Resource Update(Resource resource)");
            _logger.LogDebug("return: [{0}]", resource);
            return resource;
        }

        /// <summary>
        /// Loads one ResourceArea with its Area, Resource, ResourceType and Georeferencing. Returns
        /// null when no row matches.
        /// </summary>
        public ResourceArea GetById(int id)
        {
            _logger.LogDebug("enter in: Resource GetById(int id)");
            _logger.LogDebug("id: [{0}]", id);

            // Stays null unless the reader yields a row, which is how callers detect a record that
            // is missing or was dropped by the joins.
            ResourceArea resource = null;
            using var connection = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                connection.Open();
                using var cmd = connection.CreateCommand();

                var cSql = new StringBuilder();
                cSql.AppendLine("SELECT ");
                cSql.AppendLine("		ra.\"Id\" ");
                cSql.AppendLine("		,ra.\"Code\" ");
                cSql.AppendLine("		,ra.\"GeoreferencingId\" ");
                cSql.AppendLine("		,ge.\"Coordinates\" ");
                cSql.AppendLine("		,ra.\"ResourceId\" ");
                cSql.AppendLine("		,r.\"Name\" as resourceName ");
                cSql.AppendLine("		,r.\"Width\" as Width ");
                cSql.AppendLine("		,r.\"Heigth\" as Heigth ");
                cSql.AppendLine("		,r.\"Depth\" as Depth ");
                cSql.AppendLine("		,r.\"Capacity\" as Capacity ");
                cSql.AppendLine("		,r.\"ResourceTypeId\" as ResourceTypeId ");
                cSql.AppendLine("		,rt.\"Name\" as ResourceTypeName ");
                cSql.AppendLine("		,rt.\"GeometryType\" as GeometryType ");
                cSql.AppendLine("		,rt.\"Measurement\" as Measurement ");
                cSql.AppendLine("		,ra.\"AreaId\" as AreaId ");
                cSql.AppendLine("		,a.\"Name\" as AreaName ");
                cSql.AppendLine("FROM public.\"ResourceArea\" ra ");
                cSql.AppendLine("LEFT JOIN public.\"Georeferencing\" ge ON ra.\"GeoreferencingId\" = ge.\"Id\" ");
                // The INNER JOINs to Resource and ResourceType drop any ResourceArea that has no
                // resource, or whose resource has no type, so such a record reads back as null
                // even though it exists. Georeferencing and Area are LEFT JOINs and may come back
                // empty.
                cSql.AppendLine("INNER JOIN public.\"Resource\" r ON ra.\"ResourceId\" = r.\"Id\" ");
                cSql.AppendLine("INNER JOIN public.\"ResourceType\" rt ON r.\"ResourceTypeId\" = rt.\"Id\" ");
                cSql.AppendLine("LEFT JOIN public.\"Area\" a ON ra.\"AreaId\" = a.\"Id\" ");
                cSql.AppendLine("WHERE ra.\"Id\" = @Id ");

                cmd.CommandText = cSql.ToString();

                cmd.Parameters.AddWithValue("Id", id);

                // Each iteration replaces resource, so if more than one row matched, the last row
                // read is the one returned.
                var dataReader = cmd.ExecuteReader();
                while (dataReader.Read())
                {
                    // Every column goes through ToString: a database NULL arrives as DBNull, whose
                    // ToString is empty, so it maps to 0 or null. Area is always created, with Id
                    // 0 and Name null when the LEFT JOIN found nothing. Ids are parsed with
                    // Convert.ToInt32, so a stored id above Int32.MaxValue throws
                    // OverflowException. GeometryType is cast straight from its integer, so an
                    // unlisted number gives an undefined enum value.
                    resource = new ResourceArea
                    {
                        Id = string.IsNullOrEmpty(dataReader["Id"].ToString()) ? 0 : Convert.ToInt32(dataReader["Id"].ToString()),
                        Code = string.IsNullOrEmpty(dataReader["Code"].ToString()) ? null : dataReader["Code"].ToString(),
                        Area = new Area
                        {
                            Id = string.IsNullOrEmpty(dataReader["AreaId"].ToString()) ? 0 : Convert.ToInt32(dataReader["AreaId"].ToString()),
                            Name = string.IsNullOrEmpty(dataReader["AreaName"].ToString()) ? null : dataReader["AreaName"].ToString(),
                        },
                        Resource = new Resource
                        {
                            Id = string.IsNullOrEmpty(dataReader["ResourceId"].ToString()) ? 0 : Convert.ToInt32(dataReader["ResourceId"].ToString()),
                            Name = string.IsNullOrEmpty(dataReader["resourceName"].ToString()) ? null : dataReader["resourceName"].ToString(),
                            Width = string.IsNullOrEmpty(dataReader["Width"].ToString()) ? 0 : Convert.ToDouble(dataReader["Width"].ToString()),
                            Heigth = string.IsNullOrEmpty(dataReader["Heigth"].ToString()) ? 0 : Convert.ToDouble(dataReader["Heigth"].ToString()),
                            Depth = string.IsNullOrEmpty(dataReader["Depth"].ToString()) ? 0 : Convert.ToDouble(dataReader["Depth"].ToString()),
                            Capacity = string.IsNullOrEmpty(dataReader["Capacity"].ToString()) ? 0 : Convert.ToDouble(dataReader["Capacity"].ToString()),
                            ResourceType = new ResourceType()
                            {
                                Id = string.IsNullOrEmpty(dataReader["ResourceTypeId"].ToString()) ? 0 : Convert.ToInt32(dataReader["ResourceTypeId"].ToString()),
                                Name = string.IsNullOrEmpty(dataReader["ResourceTypeName"].ToString()) ? null : dataReader["ResourceTypeName"].ToString(),
                                Measurement = string.IsNullOrEmpty(dataReader["Measurement"].ToString()) ? null : dataReader["Measurement"].ToString(),
                                GeometryType = string.IsNullOrEmpty(dataReader["GeometryType"].ToString()) ? 0 : (Domain.Enums.GeometryTypeEnum)Convert.ToInt32(dataReader["GeometryType"].ToString()),
                            }
                        }
                    };
                    // Looks up the stored type name as a key in the localizer; the LocalizedString
                    // it returns is implicitly converted back to string.
                    resource.Resource.ResourceType.Name = _localizer[resource.Resource.ResourceType.Name];

                    //Load georeferencing
                    var georeferncingId = string.IsNullOrEmpty(dataReader["GeoreferencingId"].ToString()) ? 0 : Convert.ToInt64(dataReader["GeoreferencingId"].ToString());
                    // Georeferencing is attached only when GeoreferencingId is positive; otherwise
                    // the property keeps whatever default ResourceArea gives it.
                    if(georeferncingId > 0)
                    {
                        var georeferencingModel = new Georeferencing()
                        {
                            Id = georeferncingId,
                            CoordinatesLine = string.IsNullOrEmpty(dataReader["Coordinates"].ToString()) ? null : dataReader["Coordinates"].ToString()
                        };
                        // The coordinates text is empty when the joined Georeferencing row is
                        // missing or its Coordinates column is NULL. In that case only the Id and
                        // a null CoordinatesLine are kept, and no Polygon is built.
                        if (georeferencingModel.CoordinatesLine != null)
                        {
                            georeferencingModel.Coordinates = new Polygon(georeferencingModel.CoordinatesLine);
                        }
                        resource.Georeferencing = georeferencingModel;
                    }
                }
            }
            catch (PostgresException postgresException)
            {
                throw new RepositoryException("Erro ao tentar obter ResourceArea", postgresException);
            }
            finally
            {
                CloseResources(connection);
            }
            _logger.LogDebug("exit: Resource GetById(int id)");
            _logger.LogDebug("return: [{0}]", resource);
            return resource;
        }

        /// <summary>
        /// Returns one page of ResourceAreas in areas of the given property whose Code, resource
        /// name or area name contains the search text. Results are ordered by Code, and each item
        /// carries the total number of matches in Count.
        /// </summary>
        public ICollection<ResourceArea> List(string search, int limit, long offset, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Resource> List(string search, int limit, long offset, long propertyId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<ResourceArea> resources = new List<ResourceArea>();
            using var connection = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                connection.Open();
                using var cmd = connection.CreateCommand();

                var cSql = new StringBuilder();

                // The CTE numbers every match with ROW_NUMBER, ordered by Code, so the numbering
                // covers the whole filtered set before LIMIT and OFFSET cut a page from it.
                cSql.AppendLine("WITH CTE AS ( ");
                cSql.AppendLine("SELECT ");
                cSql.AppendLine("	ra.\"Id\" ");
                cSql.AppendLine("	,ra.\"Code\" ");
                cSql.AppendLine("	,ra.\"ResourceId\" ");
                cSql.AppendLine("	,ra.\"AreaId\" ");
                cSql.AppendLine("	,r.\"Name\" as resourceName ");
                cSql.AppendLine("	,a.\"PropertyId\" ");
                cSql.AppendLine("	,a.\"Name\" as AreaName");
                cSql.AppendLine("   ,ROW_NUMBER() OVER(ORDER BY ra.\"Code\" ASC) AS Number ");
                cSql.AppendLine("FROM public.\"ResourceArea\" ra ");
                cSql.AppendLine("INNER JOIN public.\"Resource\" r  ");
                cSql.AppendLine("   ON ra.\"ResourceId\" = r.\"Id\"  ");
                cSql.AppendLine("INNER JOIN \"Area\" a ");
                cSql.AppendLine("   ON a.\"Id\" = ra.\"AreaId\"  ");
                // The property filter sits in the join condition, so it applies to every row and
                // the OR chain in the WHERE clause cannot get around it. Rows whose area is NULL
                // or belongs to another property never enter the CTE.
                cSql.AppendLine("   AND a.\"PropertyId\" = @propertyId  ");
                // Both sides are lowercased, so matching ignores case; a row is kept when any one
                // of the three names matches.
                cSql.AppendLine("WHERE LOWER(\"Code\") LIKE LOWER(@search) ");
                cSql.AppendLine(" 	OR LOWER(r.\"Name\") LIKE LOWER(@search) ");
                cSql.AppendLine(" 	OR LOWER(a.\"Name\") LIKE LOWER(@search) ");
                cSql.AppendLine(")");
                cSql.AppendLine("SELECT * FROM CTE, ");
                // The subquery takes the highest row number, which equals the number of matching
                // rows, and cross-joins it onto every row as TotalRows. For example, 23 matches
                // with limit 10 and offset 20 return the rows numbered 21 to 23, each with
                // TotalRows 23. When nothing matches, the cross join is empty, so no row carries a
                // count of 0.
                cSql.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                cSql.AppendLine("ORDER BY Number ASC ");
                // offset counts rows, not pages. With limit 10, offset 0 returns rows 1 to 10 and
                // offset 10 returns rows 11 to 20.
                cSql.AppendLine("LIMIT @limit OFFSET @offset ");
                cmd.CommandText = cSql.ToString();

                cmd.Parameters.AddWithValue("limit", limit);
                cmd.Parameters.AddWithValue("offset", offset);
                // The text returned by ValidateSearch is placed between % wildcards. For search
                // "abc" the pattern is %abc%, which matches any value that contains abc.
                cmd.Parameters.AddWithValue("search", string.Format("%{0}%", ValidateSearch(search)));
                cmd.Parameters.AddWithValue("propertyId", propertyId);

                var dataReader = cmd.ExecuteReader();
                while (dataReader.Read())
                {
                    // Only some columns are mapped here: Resource gets just Id and Name (an empty
                    // string instead of null), and Area gets a Property holding only its Id. No
                    // ResourceType or Georeferencing is loaded. Ids are parsed with
                    // Convert.ToInt64 here, unlike the Int32 parsing in the other readers.
                    var resource = new ResourceArea
                    {
                        Id = string.IsNullOrEmpty(dataReader["Id"].ToString()) ? 0 : Convert.ToInt64(dataReader["Id"].ToString()),
                        Code = string.IsNullOrEmpty(dataReader["Code"].ToString()) ? null : dataReader["Code"].ToString(),
                        Area = new Area
                        {
                            Id = string.IsNullOrEmpty(dataReader["AreaId"].ToString()) ? 0 : Convert.ToInt64(dataReader["AreaId"].ToString()),
                            Name = string.IsNullOrEmpty(dataReader["AreaName"].ToString()) ? null : dataReader["AreaName"].ToString(),
                            Property = new Property
                            {
                                Id = string.IsNullOrEmpty(dataReader["PropertyId"].ToString()) ? 0 : Convert.ToInt64(dataReader["PropertyId"].ToString()),
                            }
                        },
                        Resource = new Resource
                        {
                            Id = string.IsNullOrEmpty(dataReader["ResourceId"].ToString()) ? 0 : Convert.ToInt64(dataReader["ResourceId"].ToString()),
                            Name = string.IsNullOrEmpty(dataReader["resourceName"].ToString()) ? string.Empty : dataReader["resourceName"].ToString()
                        },
                        Count = string.IsNullOrEmpty(dataReader["TotalRows"].ToString()) ? 0 : Convert.ToInt64(dataReader["TotalRows"].ToString())
                    };
                    resources.Add(resource);
                }
            }
            catch (PostgresException postgresException)
            {
                throw new RepositoryException("Erro ao tentar listar ResourceArea", postgresException);
            }
            finally
            {
                CloseResources(connection);
            }
            _logger.LogDebug("exit: ICollection<Resource> List(string search, int limit, long offset)");
            _logger.LogDebug("return: [{0}]", resources);
            // An empty list, never null, is returned when no row matches.
            return resources;
        }

        /// <summary>
        /// Deletes the row with the given Id. Any PostgresException the server raises, for example
        /// on a constraint, is rethrown as RepositoryException.
        /// </summary>
        public void Delete(int id)
        {
            _logger.LogDebug("enter in: void Delete(int id)");
            _logger.LogDebug("id: [{0}]", id);

            using var connection = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                connection.Open();
                using var cmd = connection.CreateCommand();

                var cSql = new StringBuilder();
                cSql.AppendLine("DELETE FROM public.\"ResourceArea\" WHERE \"Id\" = @Id");

                cmd.CommandText = cSql.ToString();

                cmd.Parameters.AddWithValue("Id", id);
                // The result of ExecuteScalar is ignored and the number of deleted rows is not
                // checked, so an Id that matches nothing passes silently.
                cmd.ExecuteScalar();
            }
            catch (PostgresException postgresException)
            {
                throw new RepositoryException("Erro ao tentar deletar RecursoArea", postgresException);
            }
            finally
            {
                CloseResources(connection);
            }
            _logger.LogDebug("exit: void Delete(int id)");
        }

        /// <summary>
        /// Lists every ResourceArea assigned to the given area, with Resource, ResourceType and
        /// Georeferencing filled in. The query has no ORDER BY, so the order is whatever the
        /// database returns.
        /// </summary>
        public ICollection<ResourceArea> GetByArea(long areaId)
        {
            _logger.LogDebug("enter in: ICollection<Resource> GetByArea(long areaId)");
            _logger.LogDebug("areaId: [{0}]", areaId);

            ICollection<ResourceArea> resourcesArea = new List<ResourceArea>();
            using var connection = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                connection.Open();
                using var cmd = connection.CreateCommand();

                var cSql = new StringBuilder();
                cSql.AppendLine("SELECT ");
                    cSql.AppendLine("		ra.\"Id\" ");
                    cSql.AppendLine("		,ra.\"Code\" ");
                    cSql.AppendLine("		,ra.\"GeoreferencingId\" ");
                    cSql.AppendLine("		,ge.\"Coordinates\" ");
                    cSql.AppendLine("		,ra.\"ResourceId\" ");
                    cSql.AppendLine("		,r.\"Name\" as resourceName ");
                    cSql.AppendLine("		,r.\"Width\" as Width ");
                    cSql.AppendLine("		,r.\"Heigth\" as Heigth ");
                    cSql.AppendLine("		,r.\"Depth\" as Depth ");
                    cSql.AppendLine("		,r.\"Capacity\" as Capacity ");
                    cSql.AppendLine("		,r.\"ResourceTypeId\" as ResourceTypeId ");
                    cSql.AppendLine("		,rt.\"Name\" as ResourceTypeName ");
                    cSql.AppendLine("		,rt.\"GeometryType\" as GeometryType ");
                    cSql.AppendLine("		,rt.\"Measurement\" as Measurement ");
                    cSql.AppendLine("		,ra.\"AreaId\" as AreaId ");
                    cSql.AppendLine("		,a.\"Name\" as AreaName ");
                cSql.AppendLine("FROM public.\"ResourceArea\" ra ");
                cSql.AppendLine("LEFT JOIN public.\"Georeferencing\" ge  ");
                cSql.AppendLine("	ON ra.\"GeoreferencingId\" = ge.\"Id\" ");
                cSql.AppendLine("INNER JOIN public.\"Resource\" r  ");
                cSql.AppendLine("	ON ra.\"ResourceId\" = r.\"Id\" ");
                cSql.AppendLine("INNER JOIN public.\"ResourceType\" rt  ");
                cSql.AppendLine("	ON r.\"ResourceTypeId\" = rt.\"Id\" ");
                cSql.AppendLine("LEFT JOIN public.\"Area\" a  ");
                cSql.AppendLine("	ON ra.\"AreaId\" = a.\"Id\" ");
                // Only rows whose own AreaId equals the argument are returned. AreaName is
                // selected through the LEFT JOIN but is not mapped below.
                cSql.AppendLine("WHERE ra.\"AreaId\" = @areaId ");

                cmd.CommandText = cSql.ToString();

                cmd.Parameters.AddWithValue("areaId", areaId);

                var dataReader = cmd.ExecuteReader();
                while (dataReader.Read())
                {
                    // The mapping is the same as in GetById, including the Int32 id parsing,
                    // except that Area is never set, so each item's Area keeps the model default.
                    var resourceArea = new ResourceArea
                    {
                        Id = string.IsNullOrEmpty(dataReader["Id"].ToString()) ? 0 : Convert.ToInt32(dataReader["Id"].ToString()),
                        Code = string.IsNullOrEmpty(dataReader["Code"].ToString()) ? null : dataReader["Code"].ToString(),
                        Resource = new Resource
                        {
                            Id = string.IsNullOrEmpty(dataReader["ResourceId"].ToString()) ? 0 : Convert.ToInt32(dataReader["ResourceId"].ToString()),
                            Name = string.IsNullOrEmpty(dataReader["resourceName"].ToString()) ? null : dataReader["resourceName"].ToString(),
                            Width = string.IsNullOrEmpty(dataReader["Width"].ToString()) ? 0 : Convert.ToDouble(dataReader["Width"].ToString()),
                            Heigth = string.IsNullOrEmpty(dataReader["Heigth"].ToString()) ? 0 : Convert.ToDouble(dataReader["Heigth"].ToString()),
                            Depth = string.IsNullOrEmpty(dataReader["Depth"].ToString()) ? 0 : Convert.ToDouble(dataReader["Depth"].ToString()),
                            Capacity = string.IsNullOrEmpty(dataReader["Capacity"].ToString()) ? 0 : Convert.ToDouble(dataReader["Capacity"].ToString()),
                            ResourceType = new ResourceType()
                            {
                                Id = string.IsNullOrEmpty(dataReader["ResourceTypeId"].ToString()) ? 0 : Convert.ToInt32(dataReader["ResourceTypeId"].ToString()),
                                Name = string.IsNullOrEmpty(dataReader["ResourceTypeName"].ToString()) ? null : dataReader["ResourceTypeName"].ToString(),
                                Measurement = string.IsNullOrEmpty(dataReader["Measurement"].ToString()) ? null : dataReader["Measurement"].ToString(),
                                GeometryType = string.IsNullOrEmpty(dataReader["GeometryType"].ToString()) ? 0 : (Domain.Enums.GeometryTypeEnum)Convert.ToInt32(dataReader["GeometryType"].ToString()),
                            }
                        }
                    };
                    resourceArea.Resource.ResourceType.Name = _localizer[resourceArea.Resource.ResourceType.Name];

                    //Load georeferencing
                    var georeferncingId = string.IsNullOrEmpty(dataReader["GeoreferencingId"].ToString()) ? 0 : Convert.ToInt64(dataReader["GeoreferencingId"].ToString());
                    if (georeferncingId > 0)
                    {
                        var georeferencingModel = new Georeferencing()
                        {
                            Id = georeferncingId,
                            CoordinatesLine = string.IsNullOrEmpty(dataReader["Coordinates"].ToString()) ? null : dataReader["Coordinates"].ToString()
                        };
                        if (georeferencingModel.CoordinatesLine != null)
                        {
                            georeferencingModel.Coordinates = new Polygon(georeferencingModel.CoordinatesLine);
                        }
                        resourceArea.Georeferencing = georeferencingModel;
                    }

                    // Each row becomes a new object, so nothing is overwritten. An area with no
                    // resources yields an empty list, not null.
                    resourcesArea.Add(resourceArea);
                }
            }
            catch (PostgresException postgresException)
            {
                throw new RepositoryException("Erro ao tentar obter lista de Recursos", postgresException);
            }
            finally
            {
                CloseResources(connection);
            }
            _logger.LogDebug("exit: Resource GetById(int id)");
            _logger.LogDebug("return: [{0}]", resourcesArea);
            return resourcesArea;
        }

        /// <summary>
        /// Finds the ResourceArea within the given property whose Code matches code, ignoring case.
        /// Returns null when nothing matches.
        /// </summary>
        public ResourceArea GetByCode(string code, long propertyId)
        {
            _logger.LogDebug("enter in: Resource GetByCode(string code, long propertyId)");
            _logger.LogDebug("code: [{0}]", code);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ResourceArea resources = null;
            using var connection = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                connection.Open();
                using var cmd = connection.CreateCommand();

                var cSql = new StringBuilder();
                cSql.AppendLine("SELECT ");
                cSql.AppendLine("	ra.\"Id\" ");
                cSql.AppendLine("	,ra.\"Code\" ");
                cSql.AppendLine("	,ra.\"GeoreferencingId\" ");
                cSql.AppendLine("	,ge.\"Coordinates\" ");
                cSql.AppendLine("	,ra.\"ResourceId\" ");
                cSql.AppendLine("	,r.\"Name\" as resourceName ");
                cSql.AppendLine("	,r.\"Width\" as Width ");
                cSql.AppendLine("	,r.\"Heigth\" as Heigth ");
                cSql.AppendLine("	,r.\"Depth\" as Depth ");
                cSql.AppendLine("	,r.\"Capacity\" as Capacity ");
                cSql.AppendLine("	,r.\"ResourceTypeId\" as ResourceTypeId ");
                cSql.AppendLine("	,rt.\"Name\" as ResourceTypeName ");
                cSql.AppendLine("	,rt.\"GeometryType\" as GeometryType ");
                cSql.AppendLine("	,rt.\"Measurement\" as Measurement ");
                cSql.AppendLine("	,ra.\"AreaId\" as AreaId ");
                cSql.AppendLine("	,a.\"Name\" as AreaName ");
                cSql.AppendLine("FROM public.\"ResourceArea\" ra ");
                // The INNER JOIN to Area with the property filter restricts the lookup to that
                // property, so a ResourceArea with the same code under another property is not
                // returned.
                cSql.AppendLine("INNER JOIN \"Area\" a ");
                cSql.AppendLine("	ON a.\"Id\" = ra.\"AreaId\" ");
                cSql.AppendLine("	AND a.\"PropertyId\" = @propertyId ");
                cSql.AppendLine("INNER JOIN public.\"Resource\" r  ");
                cSql.AppendLine("	ON ra.\"ResourceId\" = r.\"Id\" ");
                cSql.AppendLine("INNER JOIN public.\"ResourceType\" rt  ");
                cSql.AppendLine("	ON r.\"ResourceTypeId\" = rt.\"Id\" ");
                cSql.AppendLine("LEFT JOIN public.\"Georeferencing\" ge ");
                cSql.AppendLine("	ON ra.\"GeoreferencingId\" = ge.\"Id\" ");
                // code is bound without added wildcards, so the match is exact apart from case.
                // Any % or _ in the caller's text is still treated as a wildcard; for example,
                // code "a_1" also matches "AB1".
                cSql.AppendLine("WHERE LOWER(ra.\"Code\") LIKE LOWER(@code) ");

                cmd.CommandText = cSql.ToString();

                cmd.Parameters.AddWithValue("code", code);
                cmd.Parameters.AddWithValue("propertyId", propertyId);

                var dataReader = cmd.ExecuteReader();
                // If the pattern matches several rows, each iteration replaces resources and the
                // last row read is returned. Without an ORDER BY, which row comes last is not
                // defined.
                while (dataReader.Read())
                {
                    resources = new ResourceArea
                    {
                        Id = string.IsNullOrEmpty(dataReader["Id"].ToString()) ? 0 : Convert.ToInt32(dataReader["Id"].ToString()),
                        Code = string.IsNullOrEmpty(dataReader["Code"].ToString()) ? null : dataReader["Code"].ToString(),
                        Area = new Area
                        {
                            Id = string.IsNullOrEmpty(dataReader["AreaId"].ToString()) ? 0 : Convert.ToInt32(dataReader["AreaId"].ToString()),
                            Name = string.IsNullOrEmpty(dataReader["AreaName"].ToString()) ? null : dataReader["AreaName"].ToString()
                        },
                        Resource = new Resource
                        {
                            Id = string.IsNullOrEmpty(dataReader["ResourceId"].ToString()) ? 0 : Convert.ToInt32(dataReader["ResourceId"].ToString()),
                            Name = string.IsNullOrEmpty(dataReader["resourceName"].ToString()) ? null : dataReader["resourceName"].ToString(),
                            Width = string.IsNullOrEmpty(dataReader["Width"].ToString()) ? 0 : Convert.ToDouble(dataReader["Width"].ToString()),
                            Heigth = string.IsNullOrEmpty(dataReader["Heigth"].ToString()) ? 0 : Convert.ToDouble(dataReader["Heigth"].ToString()),
                            Depth = string.IsNullOrEmpty(dataReader["Depth"].ToString()) ? 0 : Convert.ToDouble(dataReader["Depth"].ToString()),
                            Capacity = string.IsNullOrEmpty(dataReader["Capacity"].ToString()) ? 0 : Convert.ToDouble(dataReader["Capacity"].ToString()),
                            ResourceType = new ResourceType()
                            {
                                Id = string.IsNullOrEmpty(dataReader["ResourceTypeId"].ToString()) ? 0 : Convert.ToInt32(dataReader["ResourceTypeId"].ToString()),
                                Name = string.IsNullOrEmpty(dataReader["ResourceTypeName"].ToString()) ? null : dataReader["ResourceTypeName"].ToString(),
                                Measurement = string.IsNullOrEmpty(dataReader["Measurement"].ToString()) ? null : dataReader["Measurement"].ToString(),
                                GeometryType = string.IsNullOrEmpty(dataReader["GeometryType"].ToString()) ? 0 : (Domain.Enums.GeometryTypeEnum)Convert.ToInt32(dataReader["GeometryType"].ToString()),
                            }
                        }
                    };
                    resources.Resource.ResourceType.Name = _localizer[resources.Resource.ResourceType.Name];

                    //Load georeferencing
                    var georeferncingId = string.IsNullOrEmpty(dataReader["GeoreferencingId"].ToString()) ? 0 : Convert.ToInt64(dataReader["GeoreferencingId"].ToString());
                    if (georeferncingId > 0)
                    {
                        var georeferencingModel = new Georeferencing()
                        {
                            Id = georeferncingId,
                            CoordinatesLine = string.IsNullOrEmpty(dataReader["Coordinates"].ToString()) ? null : dataReader["Coordinates"].ToString()
                        };
                        if (georeferencingModel.CoordinatesLine != null)
                        {
                            georeferencingModel.Coordinates = new Polygon(georeferencingModel.CoordinatesLine);
                        }
                        resources.Georeferencing = georeferencingModel;
                    }
                }
            }
            catch (PostgresException postgresException)
            {
                throw new RepositoryException("Erro ao tentar obter Recurso", postgresException);
            }
            finally
            {
                CloseResources(connection);
            }
            _logger.LogDebug("exit: Resource GetByCode(string code)");
            _logger.LogDebug("return: [{0}]", resources);
            return resources;
        }
    }
}
