/*
 * Reads the supplement types that belong to one account from the PostgreSQL "WorkFlow" database,
 * sorted by name. Each row becomes a SupplementType whose name is looked up through the string
 * localizer. Each call opens its own connection and passes it to CloseResources in a finally
 * block. PostgreSQL errors are rethrown as RepositoryException.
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
    public class SupplementTypeRepository : NpgsqlBaseRepository, ISupplementTypeRepository
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Stored names are used as keys into this localizer, so the returned Name is the localized
        /// text, not the raw column value.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public SupplementTypeRepository(ILogger<SupplementTypeRepository> logger, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// The result is a new list on each call; an account with no rows yields an empty list.
        /// </summary>
        public ICollection<SupplementType> GetAll(long accountId)
        {
            _logger.LogDebug("enter in: ICollection<SupplementType> GetAll()");
            var ret = new List<SupplementType>();

            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (var cmd = connection.CreateCommand())
                    {
                        var sbQuery = new StringBuilder();
                        sbQuery.AppendLine("SELECT ");
                        sbQuery.AppendLine("\t\t\"Id\" ");
                        sbQuery.AppendLine("\t\t,\"Name\" ");
                        sbQuery.AppendLine("FROM public.\"SupplementType\" ");
                        sbQuery.AppendLine("WHERE \"AccountId\" = @accountId ");
                        sbQuery.AppendLine("ORDER BY \"Name\" ASC");

                        cmd.CommandText = sbQuery.ToString();
                        // The account id is sent as a bound parameter matching @accountId in the
                        // query text.
                        cmd.Parameters.AddWithValue("accountId", accountId);

                        var reader = cmd.ExecuteReader();

                        while (reader.Read())
                        {
                            var supplementType = new SupplementType()
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Name = _localizer[string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString()]
                            };

                            ret.Add(supplementType);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    // Only PostgresException is wrapped here; other exceptions propagate
                    // unchanged.
                    throw new RepositoryException("Erro ao tentar obter SupplementType", e);
                }
                finally
                {
                    // This runs whether the query completed or threw.
                    CloseResources(connection);
                }
            }

            _logger.LogDebug("exit: ICollection<SupplementType> GetAll()");
            _logger.LogDebug("return: [{0}]", ret);

            return ret;
        }
    }
}
