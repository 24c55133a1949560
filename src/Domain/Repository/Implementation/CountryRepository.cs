/*
 * Reads and writes rows of the public."Country" PostgreSQL table through Npgsql and maps them to
 * Country models. Every method follows the same steps: log on entry, open a new connection from
 * the base class's "WorkFlow" connection string, build parameterised SQL in a StringBuilder, run
 * it, pass the connection to CloseResources in a finally block, then log and return. No connection
 * or command is kept between calls, so the only state the methods share is the injected logger and
 * localizer. Only PostgresException is turned into RepositoryException; any other exception leaves
 * the method as thrown.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// Gets GetConnectionString and CloseResources from NpgsqlBaseRepository and provides the
    /// ICountryRepository operations.
    /// </summary>
    public class CountryRepository : NpgsqlBaseRepository, ICountryRepository
    {
        private readonly ILogger _logger;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        /// <summary>
        /// Both dependencies are stored as given; neither is checked for null here.
        /// </summary>
        public CountryRepository(ILogger<CountryRepository> logger, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// Criar um registro de Country
        /// </summary>
        /// <param name="country">Country</param>
        /// <returns>Country</returns>
        /// <exception cref="RepositoryException"></exception>
        public Country Create(Country country)
        {
            _logger.LogDebug("enter in: Country Create(Country country)");
            _logger.LogDebug("country: [{0}]", country);
            // The using block disposes the connection after the finally block has already passed
            // it to CloseResources, so disposal runs on success and on failure.
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder sqlCommand = new StringBuilder();
                        // The INSERT and the SELECT lastval() are sent together as one command on
                        // one connection. lastval() returns the sequence value most recently drawn
                        // in this session, which is the one the INSERT has just drawn. If no
                        // sequence value was drawn, PostgreSQL raises an error, and that error
                        // surfaces as a RepositoryException.
                        sqlCommand.AppendLine("INSERT INTO public.\"Country\" (");
                        sqlCommand.AppendLine("      \"Name\")  VALUES (@Name); ");
                        sqlCommand.AppendLine("SELECT lastval(); ");
                        command.CommandText = sqlCommand.ToString();
                        // Name is bound as a parameter rather than concatenated into the SQL text,
                        // so its content cannot change the statement.
                        command.Parameters.AddWithValue("Name", country.Name);
                        // The INSERT returns no rows, so ExecuteScalar yields the bigint from
                        // SELECT lastval(), which unboxes directly into long. For example, a new
                        // row drawn as 7 sets country.Id to 7 on the same instance the caller
                        // passed in.
                        country.Id = (long)command.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    // Only errors reported by the PostgreSQL server, such as a constraint
                    // violation, are wrapped here; the original exception is kept as the inner
                    // exception.
                    throw new RepositoryException("Erro ao tentar criar Country", ex);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: Country Create(Country country)");
            _logger.LogDebug("return: [{0}]", country);
            // Returns the caller's own object, now carrying its database Id.
            return country;
        }

        /// <summary>
        /// Atualizar um registro de Country
        /// </summary>
        /// <param name="country">Country</param>
        /// <returns>Country</returns>
        /// <exception cref="RepositoryException"></exception>
        public Country Update(Country country)
        {
            _logger.LogDebug("enter in: Country Update(Country country)");
            _logger.LogDebug("country: [{0}]", country);
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder sqlCommand = new StringBuilder();
                        sqlCommand.AppendLine("UPDATE public.\"Country\" ");
                        sqlCommand.AppendLine("		SET \"Name\" = @Name ");
                        // Rows are matched by Id. When no row matches, nothing changes and no
                        // error is raised, so this method reports a missing record and a
                        // successful update the same way.
                        sqlCommand.AppendLine("WHERE \"Id\" = @Id");
                        command.CommandText = sqlCommand.ToString();
                        command.Parameters.AddWithValue("Id", country.Id);
                        command.Parameters.AddWithValue("Name", country.Name);
                        // On an UPDATE, ExecuteScalar returns no value, and its result is
                        // discarded; the call is used only to run the statement.
                        command.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar atualizar Country", ex);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: Country Update(Country country)");
            _logger.LogDebug("return: [{0}]", country);
            // The input object is returned as it was passed in; nothing is re-read from the
            // database.
            return country;
        }

        /// <summary>
        /// Retorna um Country específico para o Id passado por parâmetro
        /// </summary>
        /// <param name="Id">Country Id</param>
        /// <returns>Country</returns>
        /// <exception cref="RepositoryException"></exception>
        public Country GetById(long Id)
        {
            _logger.LogDebug("enter in: Country GetById(long Id)");
            _logger.LogDebug("propertyId: [{0}]", Id);
            // Stays null when no row matches, and that null is how callers learn the Id does not
            // exist.
            Country country = null;
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder sqlCommand = new StringBuilder();
                        sqlCommand.AppendLine("SELECT ");
                        sqlCommand.AppendLine("		\"Id\", \"Name\" ");
                        sqlCommand.AppendLine("FROM public.\"Country\" ");
                        sqlCommand.AppendLine("WHERE \"Id\" = @Id ");
                        command.CommandText = sqlCommand.ToString();
                        command.Parameters.AddWithValue("Id", Id);
                        NpgsqlDataReader reader = command.ExecuteReader();
                        // Only the first row is read; any further matching rows are ignored.
                        if (reader.Read())
                        {
                            // Id is copied from the argument rather than from the row.
                            // LanguageCode is not selected, so it keeps its default value here,
                            // unlike in GetAll.
                            country = new Country
                            {
                                Name = reader["Name"].ToString(),
                                Id = Id
                            };
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao obter Country", ex);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: Country GetById(long Id)");
            _logger.LogDebug("return: [{0}]", country);
            return country;
        }

        /// <summary>
        /// Retorna todos os countries
        /// </summary>
        /// <returns>ICollection(Country)</returns>
        /// <exception cref="RepositoryException"></exception>
        public ICollection<Country> GetAll()
        {
            _logger.LogDebug("enter in: ICollection<Country> GetAll()");
            // Starts as an empty list, so an empty table yields an empty collection, never null.
            ICollection<Country> countries = new List<Country>();
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder sqlCommand = new StringBuilder();
                        sqlCommand.AppendLine("SELECT \"Id\", \"Name\", \"LanguageCode\" ");
                        sqlCommand.AppendLine("FROM public.\"Country\" ");
                        // Rows come back sorted by Name in the database's collation, and the list
                        // keeps that order.
                        sqlCommand.AppendLine("ORDER BY \"Name\" ASC ");
                        command.CommandText = sqlCommand.ToString();
                        NpgsqlDataReader reader = command.ExecuteReader();
                        Country country = null;
                        while (reader.Read())
                        {
                            // ToString turns a NULL Name or LanguageCode into an empty string. Id
                            // is converted through its text form; for example, 42 becomes "42" and
                            // then 42L.
                            country = new Country
                            {
                                Name = reader["Name"].ToString(),
                                LanguageCode = reader["LanguageCode"].ToString(),
                                Id = Convert.ToInt64(reader["Id"].ToString())
                            };
                            countries.Add(country);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Country", ex);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: ICollection<Country> GetAll(long propertyId)");
            _logger.LogDebug("return: [{0}]", countries);
            // Returns a List<Country> typed as ICollection, so callers can add or remove items
            // without affecting the database.
            return countries;
        }
    }
}
