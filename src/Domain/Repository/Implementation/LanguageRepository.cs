/*
 * Reads the languages stored in the Languages table in PostgreSQL, ordered by Key, and returns
 * them with display descriptions taken from localized resources. Each stored Description is used
 * as a lookup key for the ServiceResource string localizer, so the text returned follows the
 * current UI culture rather than the database value.
 */
using System.Collections.Generic;
using System.Data;
using System.Text;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace LorveNo.Domain.Repository.Implementation
{
    public class LanguageRepository : NpgsqlBaseRepository, ILanguageRepository
    {
        private readonly ILogger<LanguageRepository> _logger;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public LanguageRepository(ILogger<LanguageRepository> logger, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// Opens its own connection, reads every row, and returns a new list that is empty rather
        /// than null when the table has no rows. Only PostgresException is rewrapped as
        /// RepositoryException, and CloseResources runs in finally on every path.
        /// </summary>
        public ICollection<Language> GetAll()
        {
            _logger.LogDebug("enter in: ICollection<Language> GetAll()");

            ICollection<Language> languages = new List<Language>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("	   l.\"Key\" ");
                        sql.AppendLine("	   ,l.\"Description\" ");
                        sql.AppendLine("FROM public.\"Languages\" l  ");
                        sql.AppendLine("ORDER BY l.\"Key\" ASC  ");

                        command.CommandText = sql.ToString();

                        var reader = command.ExecuteReader(CommandBehavior.Default);

                        Language language = null;

                        while (reader.Read())
                        {
                            // An empty or null Description stays null and never reaches the
                            // localizer. Any other text is looked up as a resource key, and the
                            // LocalizedString result converts implicitly to the string that is
                            // stored. A null Key likewise maps to null.
                            language = new Language
                            {
                                Key = string.IsNullOrEmpty(reader["Key"].ToString()) ? null : reader["Key"].ToString(),
                                Description = string.IsNullOrEmpty(reader["Description"].ToString()) ? null : _localizer[reader["Description"].ToString()]
                            };

                            languages.Add(language);
                        }
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao tentar listar os idiomas", pe);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<Language> GetAll()");
            _logger.LogDebug("return: [{0}]", languages);

            return languages;
        }
    }
}
