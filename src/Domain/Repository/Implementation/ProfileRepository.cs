/*
 * Reads role records from the PostgreSQL "Roles" table and returns them as Profile objects, either
 * one looked up by Id or the full list. Each call opens its own connection via the base class and
 * maps columns with the same NULL-to-default conversion used by the other repositories. Name is
 * localized while Description stays as stored. Any PostgresException is wrapped in
 * RepositoryException, and the connection is closed in finally.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    public class ProfileRepository : NpgsqlBaseRepository, IProfileRepository
    {

        private readonly ILogger _logger;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        /// <summary>
        /// Stores the injected logger and localizer; no connection is opened at construction.
        /// </summary>
        public ProfileRepository(ILogger<AreaRepository> logger, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _localizer = localizer;
        }
        /// <summary>
        /// Returns the role with the given Id, or null when no row matches.
        /// </summary>
        public Profile GetById(long id)
        {

            _logger.LogDebug("enter in: Profile GetById(long id");
            _logger.LogDebug("id: [{0}]", id);

            Profile item = null;

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var sqlCmd = conn.CreateCommand())
                    {

                        StringBuilder strSqlCmd = new StringBuilder();
                        strSqlCmd.AppendLine("SELECT \"Id\", \"Description\", \"Name\"");
                        strSqlCmd.AppendLine("FROM public.\"Roles\" ");
                        strSqlCmd.AppendLine("WHERE \"Id\" = @Id ");

                        sqlCmd.CommandText = strSqlCmd.ToString();
                        sqlCmd.Parameters.AddWithValue("id", id);

                        var result = sqlCmd.ExecuteReader(CommandBehavior.Default);
                        // Only the first row is read; a missing row leaves item null, which is
                        // what the caller receives.
                        if (result.Read())
                        {
                            item = new Profile();
                            // A NULL Id or Description reads as an empty string and becomes 0 or
                            // null; the Name, when present, is used as a localizer key, so the
                            // returned name is the localizer's text for it.
                            item.Id = (string.IsNullOrEmpty(result["Id"].ToString()) ? 0 : Convert.ToInt64(result["Id"].ToString()));
                            item.Description = (string.IsNullOrEmpty(result["Description"].ToString()) ? null : result["Description"].ToString());
                            item.Name = _localizer[(string.IsNullOrEmpty(result["Name"].ToString()) ? null : result["Name"].ToString())];
                        }

                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar obter Profile", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Profile GetById(long id)");
            _logger.LogDebug("return: [{0}]", item);
            return item;
        }

        /// <summary>
        /// Returns every role as a Profile; an empty table yields an empty list, never null.
        /// </summary>
        public ICollection<Profile> GetAll()
        {
            _logger.LogDebug("enter in: ICollection<Profile> GetAll()");

            ICollection<Profile> lst = new List<Profile>();


            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {

                    conn.Open();
                    using (var sqlCmd = conn.CreateCommand())
                    {
                        StringBuilder strSqlCmd = new StringBuilder();
                        strSqlCmd.AppendLine("SELECT \"Id\", \"Description\", \"Name\"");
                        strSqlCmd.AppendLine("FROM public.\"Roles\" ");
                        // Sorting happens on the stored Name in the database, before localization,
                        // so the returned list follows the untranslated names.
                        strSqlCmd.AppendLine("ORDER BY \"Name\" ");

                        sqlCmd.CommandText = strSqlCmd.ToString();
                        var result = sqlCmd.ExecuteReader(CommandBehavior.Default);

                        while (result.Read())
                        {
                            lst.Add(new Profile()
                            {
                                Id = (string.IsNullOrEmpty(result["Id"].ToString()) ? 0 : Convert.ToInt64(result["Id"].ToString())),
                                Description = (string.IsNullOrEmpty(result["Description"].ToString()) ? null : result["Description"].ToString()),
                                Name = _localizer[(string.IsNullOrEmpty(result["Name"].ToString()) ? null : result["Name"].ToString())]
                            });

                        }
                    }
                }
                catch (PostgresException e)
                {
                    // Only PostgresException is wrapped here; other errors, such as a failed
                    // connection open, propagate as thrown, and finally still closes the
                    // connection.
                    throw new RepositoryException("Erro ao tentar listar Profile", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<Profile> GetAll(long Id)");
            _logger.LogDebug("return: [{0}]", lst);
            return lst;
        }
    }
}
