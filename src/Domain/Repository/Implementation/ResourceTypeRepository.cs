/*
 * Reads resource types from the PostgreSQL table ResourceType through the "WorkFlow" connection
 * string and turns each row into a ResourceType whose Account carries only its Id. GetById returns
 * the one type with a given id, and GetAll returns every type of an account. Both methods open
 * their own connection, run a parameterised query, map columns the same way, replace the stored
 * name with its localized text, wrap PostgresException in RepositoryException and call
 * CloseResources in finally. The logger and localizer are the only state, set once in the
 * constructor.
 */
using LorveNo.Domain.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using Npgsql;
using System;
using System.Collections.Generic;
using LorveNo.Domain.Exceptions;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    public class ResourceTypeRepository : NpgsqlBaseRepository, IResourceTypeRepository
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Resolves stored resource type names into display text for both read methods.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public ResourceTypeRepository(ILogger<ResourceTypeRepository> logger, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// Returns null when no row matches. The loop reassigns on each row, so if several rows
        /// shared an Id the last one read would be returned.
        /// </summary>
        public ResourceType GetById(int id)
        {
            _logger.LogDebug("enter in: ResourceType GetById(int id)");
            _logger.LogDebug("id: [{0}]", id);
            ResourceType resourceType = null;
            // A new connection per call. The using block disposes it after CloseResources has
            // already run in finally.
            using (var connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		\"Id\" ");
                        sql.AppendLine("		,\"Name\" ");
                        sql.AppendLine("		,\"AccountId\" ");
						sql.AppendLine("		,\"GeometryType\" ");
						sql.AppendLine("		,\"Measurement\" ");
                        sql.AppendLine("FROM public.\"ResourceType\" ");
                        sql.AppendLine("WHERE \"Id\" = @id ");

                        command.CommandText = sql.ToString();
                        // The id is bound as a parameter rather than written into the SQL text.
                        command.Parameters.AddWithValue("id", id);
                        var reader = command.ExecuteReader();
                        while (reader.Read())
                        {
                            // A NULL column reads as DBNull, whose ToString is an empty string. So
                            // a NULL Id becomes 0 and a NULL or empty Name or Measurement becomes
                            // null.
                            resourceType = new ResourceType
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString())? 0 : Convert.ToInt32(reader["Id"]),
                                Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString(),
                                Measurement = string.IsNullOrEmpty(reader["Measurement"].ToString()) ? null : reader["Measurement"].ToString()
                            };

                            // The stored name is used as the localizer key, so the returned Name
                            // is the translated text; a key with no entry comes back unchanged. A
                            // null Name from the row is left null and not looked up.
                            if (resourceType.Name != null)
                                resourceType.Name = _localizer[resourceType.Name];

                            // Only the Id is filled. A NULL AccountId gives an Account with Id 0,
                            // not a null Account.
                            Account account = new Account()
                            {
                                Id = string.IsNullOrEmpty(reader["AccountId"].ToString()) ? 0 : Convert.ToInt32(reader["AccountId"].ToString()),
                            };

                            // A NULL GeometryType maps to 0. The enum cast does not check that the
                            // number is a defined member, so a stored 7 would yield
                            // (GeometryTypeEnum)7.
                            int type = reader["GeometryType"] == DBNull.Value ? 0 : Convert.ToInt32(reader["GeometryType"]);

                            resourceType.GeometryType = (Enums.GeometryTypeEnum)type;

                            resourceType.Account = account;
                        }
                    }
                }
                catch (PostgresException pe)
                {
                    // Only PostgresException is wrapped. Other exceptions, such as a conversion
                    // failure in the mapping, pass out unchanged.
                    throw new RepositoryException("Erro ao tentar obter Tipo de Recurso", pe);
                }
                finally
                {
                    // Runs both after a normal read and after the wrapped exception is thrown.
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: ResourceType GetById(int id)");
            _logger.LogDebug("return: [{0}]", resourceType);
            return resourceType;
        }

        /// <summary>
        /// Returns an empty list, never null, when the account has no resource types.
        /// </summary>
        public ICollection<ResourceType> GetAll(long accountId)
        {
            _logger.LogDebug("enter in: ICollection<ResourceType> GetAll()");
            ICollection<ResourceType> list = new List<ResourceType>();
            using (var connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		\"Id\" ");
                        sql.AppendLine("		,\"Name\" ");
                        sql.AppendLine("		,\"AccountId\" ");
						sql.AppendLine("		,\"GeometryType\" ");
						sql.AppendLine("		,\"Measurement\" ");
                        sql.AppendLine("FROM public.\"ResourceType\" ");
                        sql.AppendLine("WHERE \"AccountId\" = @account ");
                        // Sorting uses the stored names before localization. The returned list can
                        // therefore be out of alphabetical order by the translated Name.
                        sql.AppendLine("ORDER BY \"Name\" ASC ");

                        command.CommandText = sql.ToString();
                        command.Parameters.AddWithValue("account", accountId);
                        var reader = command.ExecuteReader();
                        while (reader.Read())
                        {
                            ResourceType resourceType = new ResourceType
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString())? 0 : Convert.ToInt32(reader["Id"]),
                                Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString(),
                                Measurement = string.IsNullOrEmpty(reader["Measurement"].ToString()) ? null : reader["Measurement"].ToString()
                            };

                            // Same lookup as in GetById, so names in the list are translated and a
                            // missing key keeps the stored name.
                            if (resourceType.Name != null)
                                resourceType.Name = _localizer[resourceType.Name];

                            Account account = new Account()
                            {
                                Id = string.IsNullOrEmpty(reader["AccountId"].ToString()) ? 0 : Convert.ToInt32(reader["AccountId"].ToString()),
                            };

                            resourceType.Account = account;

                            // As in GetById, NULL becomes 0 and any other number is cast to the
                            // enum without a range check.
                            int type = reader["GeometryType"]==DBNull.Value? 0 : Convert.ToInt32(reader["GeometryType"]);
                             
                            resourceType.GeometryType = (Enums.GeometryTypeEnum)type;

                            // Rows are added in query order, so the list keeps the ORDER BY on the
                            // stored name.
                            list.Add(resourceType);
                        }
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao tentar listar Tipos de Recurso", pe);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: ICollection<ResourceType> List(string search, int limit, long offset)");
            _logger.LogDebug("return: [{0}]", list);
            // The list is built fresh on each call, so changing it does not affect later calls.
            return list;
        }
    }
}
