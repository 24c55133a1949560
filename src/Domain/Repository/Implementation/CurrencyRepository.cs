/*
 * Reads the public."Currency" table through Npgsql and maps its rows to Currency models: by code,
 * by the country of a property, or all at once. Each method opens its own connection from the base
 * class's "WorkFlow" connection string, runs a single SELECT, and passes the connection to
 * CloseResources in a finally block before logging and returning. Single lookups that find no row
 * return null, while the full listing returns an empty collection. PostgresException is rethrown
 * as RepositoryException with a method-specific message; other exceptions propagate as thrown.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using Npgsql;
using System.Collections.Generic;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// Uses the same base-class connection handling as CountryRepository. None of its methods
    /// writes to the database.
    /// </summary>
    public class CurrencyRepository : NpgsqlBaseRepository, ICurrencyRepository
    {
        private readonly ILogger _logger;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        /// <summary>
        /// The logger parameter is typed for CountryRepository, so entries logged by this class
        /// carry that category name.
        /// </summary>
        public CurrencyRepository(ILogger<CountryRepository> logger, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// Retorna uma Currency específica para código passado por parâmetro
        /// </summary>
        /// <param name="code">Currency code</param>
        /// <returns>Currency</returns>
        /// <exception cref="RepositoryException"></exception>
        public Currency GetByCode(string code)
        {
            _logger.LogDebug("enter in: Currency GetByCode(string code)");
            _logger.LogDebug("code: [{0}]", code);
            // Stays null when no currency has the given code.
            Currency currency = null;
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder sqlCommand = new StringBuilder();
                        sqlCommand.AppendLine("SELECT \"Name\", \"Symbol\", \"Locale\" ");
                        sqlCommand.AppendLine("FROM public.\"Currency\" ");
                        // Code is compared by equality against the bound parameter. If several
                        // rows match, only the first one read is used.
                        sqlCommand.AppendLine("WHERE \"Code\" = @Code ");
                        command.CommandText = sqlCommand.ToString();
                        command.Parameters.AddWithValue("Code", code);
                        NpgsqlDataReader reader = command.ExecuteReader();
                        if (reader.Read())
                        {
                            // Symbol is selected but not mapped. Code is taken from the argument,
                            // and Id and Mask keep their defaults.
                            currency = new Currency
                            {
                                Name = reader["Name"].ToString(),
                                Code = code,
                                Locale = reader["Locale"].ToString(),
                            };
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    // Wraps server-side PostgreSQL errors and keeps the original exception as the
                    // inner exception.
                    throw new RepositoryException("Erro ao obter Currency", ex);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: Currency GetByCode(string code)");
            _logger.LogDebug("return: [{0}]", currency);
            return currency;
        }

        /// <summary>
        /// Retorna uma Currency específica correspondente ao país (Country) da propriedade 
        /// </summary>
        /// <param name="propertyId">property Id</param>
        /// <returns>Currency</returns>
        /// <exception cref="RepositoryException"></exception>
        public Currency GetByPropertyId(long propertyId)
        {
            _logger.LogDebug("enter in:  Currency GetByPropertyId(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            Currency currency = null;
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder sqlCommand = new StringBuilder();
                        sqlCommand.AppendLine("SELECT ");
                        sqlCommand.AppendLine("   cu.\"Name\"  ");
                        sqlCommand.AppendLine("   ,cu.\"Locale\" ");
                        // Walks from the property through its address, city, state and country to
                        // the currency, using inner joins. If any link is missing or its foreign
                        // key is NULL, no row comes back and the method returns null instead of
                        // failing.
                        sqlCommand.AppendLine("FROM public.\"Property\" p ");
                        sqlCommand.AppendLine("INNER JOIN public.\"Address\" a ");
                        sqlCommand.AppendLine("   ON a.\"Id\" = p.\"AddressId\"  ");
                        sqlCommand.AppendLine("INNER JOIN public.\"City\" ci ");
                        sqlCommand.AppendLine("   ON ci.\"Id\" = a.\"CityId\"  ");
                        sqlCommand.AppendLine("INNER JOIN public.\"State\" s ");
                        sqlCommand.AppendLine("   ON s.\"Id\" = ci.\"StateId\"  ");
                        sqlCommand.AppendLine("INNER JOIN public.\"Country\" co ");
                        sqlCommand.AppendLine("   ON co.\"Id\" = s.\"CountryId\"  ");
                        sqlCommand.AppendLine("INNER JOIN public.\"Currency\" cu ");
                        sqlCommand.AppendLine("   ON cu.\"Id\" = co.\"CurrencyId\"  ");
                        sqlCommand.AppendLine("WHERE p.\"Id\" = @propertyId ");
                        command.CommandText = sqlCommand.ToString();
                        command.Parameters.AddWithValue("propertyId", propertyId);
                        NpgsqlDataReader reader = command.ExecuteReader();
                        if (reader.Read())
                        {
                            // Only Name and Locale are filled in; Code, Mask and Id stay at their
                            // defaults, so a caller that needs the code has to look it up another
                            // way.
                            currency = new Currency
                            {
                                Name = reader["Name"].ToString(),
                                Locale = reader["Locale"].ToString()
                            };
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    // The message names the property-country lookup, which distinguishes this
                    // failure from the one raised by GetByCode.
                    throw new RepositoryException("Erro ao obter Currency associado ao país da propriedade.", ex);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: Currency GetByCode(string code)");
            _logger.LogDebug("return: [{0}]", currency);
            // Returns null both for an unknown property and for a property whose chain to a
            // currency is incomplete.
            return currency;
        }

        /// <summary>
        /// Retorna todas as currencies
        /// </summary>
        /// <returns>ICollection(Currency)</returns>
        /// <exception cref="RepositoryException"></exception>
        public ICollection<Currency> GetAll()
        {
            _logger.LogDebug("enter in: ICollection<Currency> GetAll()");
            // Starts empty, so a table with no rows gives an empty collection rather than null.
            ICollection<Currency> list = new List<Currency>();
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder sqlCommand = new StringBuilder();
                        sqlCommand.AppendLine("SELECT \"Name\", \"Code\", \"Mask\", \"Id\", \"Locale\" ");
                        sqlCommand.AppendLine("FROM public.\"Currency\" ");
                        // Sorted by Name in the database collation, and the list keeps this order.
                        sqlCommand.AppendLine("ORDER BY \"Name\" ASC ");
                        command.CommandText = sqlCommand.ToString();
                        NpgsqlDataReader reader = command.ExecuteReader();
                        Currency currency = null;
                        while (reader.Read())
                        {
                            // Text columns go through ToString, so NULL values become empty
                            // strings. Id is parsed from its text; for example, 3 becomes "3" and
                            // then 3L.
                            currency = new Currency
                            {
                                Name = reader["Name"].ToString(),
                                Code = reader["Code"].ToString(),
                                Mask = reader["Mask"].ToString(),
                                Locale = reader["Locale"].ToString(),
                                Id = long.Parse(reader["Id"].ToString())
                            };
                            list.Add(currency);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    // Only PostgresException is translated; a parse failure on Id would surface as
                    // its own exception type.
                    throw new RepositoryException("Erro ao tentar listar Currency", ex);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: ICollection<Currency> GetAll(long propertyId)");
            _logger.LogDebug("return: [{0}]", list);
            // Returns a List<Currency> typed as ICollection; changes the caller makes to it do not
            // reach the database.
            return list;
        }
    }
}
