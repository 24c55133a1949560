/*
 * Reads and updates rows of the PostgreSQL "State" table through Npgsql. Each public method opens
 * its own connection from the "WorkFlow" connection string supplied by the base repository, runs
 * one parameterized SQL statement, and maps result columns onto State objects. The connection is
 * closed through the base class in a finally block. PostgresException is rewrapped as
 * RepositoryException, and other exceptions propagate unchanged. The only fields are the injected
 * logger and localizer, so the methods do not depend on each other or on call order.
 */
using LorveNo.Domain.Models;
using LorveNo.Domain.Exceptions;

using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

using Npgsql;

using System;
using System.Data;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;
using Microsoft.Extensions.Localization;


namespace LorveNo.Domain.Repository.Implementation
{
    public class StateRepository : NpgsqlBaseRepository, IStateRepository
    {
        private readonly ILogger _logger;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public StateRepository(ILogger<StateRepository> logger,
                               IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// Writes Name and CountryId to the row whose Id equals state.Id, then returns the same
        /// instance it received. If no row has that Id, nothing changes and no error is raised.
        /// </summary>
        public State Update(State state)
        {

            _logger.LogDebug("enter in: State Update(State state)");
            _logger.LogDebug("state: [{0}]", state);

            using (var conn = new NpgsqlConnection(base.GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        StringBuilder sqlData = new StringBuilder();

                        sqlData.AppendLine("UPDATE public.\"State\" ");
                        sqlData.AppendLine("\t\tSET \"Name\" = @Name, \"CountryId\" = @CountryId ");
                        sqlData.AppendLine("WHERE \"Id\" = @Id");


                        cmd.CommandText = sqlData.ToString();


                        // Parameter names omit the @ prefix. Npgsql binds them to the @Id, @Name
                        // and @CountryId placeholders by name, so renaming one side alone breaks
                        // the statement.
                        cmd.Parameters.AddWithValue("Id", state.Id);
                        cmd.Parameters.AddWithValue("Name", state.Name);
                        cmd.Parameters.AddWithValue("CountryId", state.CountryId);

                        // The UPDATE produces no result set, so the value ExecuteScalar returns is
                        // not used.
                        cmd.ExecuteScalar();
                    }

                }
                catch (PostgresException pex)
                {
                    // PostgresException covers errors reported by the server, such as constraint
                    // violations. Other failures, including ones raised while opening the
                    // connection, are not caught here.
                    throw new RepositoryException("Erro ao tentar atualizar State", pex);
                }
                finally
                {
                    // Runs on both the success and the failure path, before the using block
                    // disposes the connection.
                    base.CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: State Update(State state)");
            _logger.LogDebug("return: [{0}]", state);

            return state;
        }
        /// <summary>
        /// Returns null when no row matches. The returned Id is taken from the argument rather than
        /// read back from the row.
        /// </summary>
        public State GetById(long Id)
        {
            _logger.LogDebug("enter in: State GetById(long Id)");
            _logger.LogDebug("propertyId: [{0}]", Id);

            State state = null;

            using (var conn = new NpgsqlConnection(base.GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        StringBuilder sqlData = new StringBuilder();

                        sqlData.AppendLine("SELECT ");
                        sqlData.AppendLine("\t\t\"Id\", \"Name\", \"CountryId\" ");
                        sqlData.AppendLine("FROM public.\"State\" ");
                        sqlData.AppendLine("WHERE \"Id\" = @Id ");

                        cmd.CommandText = sqlData.ToString();
                        cmd.Parameters.AddWithValue("Id", Id);

                        var result = cmd.ExecuteReader(CommandBehavior.Default);
                        // Only the first returned row is mapped, and any further rows are ignored.
                        if (result.Read())
                        {
                            // CountryId is parsed from its string form. A database NULL becomes an
                            // empty string, which makes long.Parse throw FormatException, and that
                            // exception is not wrapped in RepositoryException.
                            state = new State()
                            {
                                Name = result["Name"].ToString(),
                                CountryId = long.Parse(result["CountryId"].ToString()),
                                Id = Id
                            };
                        }
                    }
                }
                catch (PostgresException pex)
                {
                    throw new RepositoryException("Erro ao obter State", pex);
                }
                finally
                {
                    base.CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: State GetById(long Id)");
            _logger.LogDebug("return: [{0}]", state);
            return state;
        }


        /// <summary>
        /// Returns every row sorted by Name, or an empty list, never null, when the table has no
        /// rows.
        /// </summary>
        public ICollection<State> GetAll()
        {
            _logger.LogDebug("enter in:  ICollection<State> GetAll()");

            ICollection<State> statesCol = new List<State>();

            using (var conn = new NpgsqlConnection(base.GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        StringBuilder sqlData = new StringBuilder();

                        sqlData.AppendLine("SELECT \"Id\", \"Name\", \"CountryId\" ");
                        sqlData.AppendLine("FROM public.\"State\" ");
                        sqlData.AppendLine("ORDER BY \"Name\" ASC ");

                        cmd.CommandText = sqlData.ToString();

                        var result = cmd.ExecuteReader(CommandBehavior.Default);

                        // A new State is allocated on each iteration, so every list entry is a
                        // distinct object even though this variable is reused.
                        State state = null;

                        while (result.Read())
                        {
                            // Convert.ToInt64 on an empty string throws FormatException, so a NULL
                            // Id or CountryId aborts the whole listing.
                            state = new State()
                            {
                                Name = result["Name"].ToString(),
                                CountryId = Convert.ToInt64(result["CountryId"].ToString()),
                                Id = Convert.ToInt64(result["Id"].ToString())
                            };
                            statesCol.Add(state);
                        }
                    }

                }
                catch (PostgresException pex)
                {
                    throw new RepositoryException("Erro ao tentar listar State", pex);
                }
                finally
                {
                    base.CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<State> GetAll()");
            _logger.LogDebug("return: [{0}]", statesCol);
            return statesCol;
        }

        /// <summary>
        /// Returns the states of one country sorted by Name, or an empty list if none match.
        /// </summary>
        public ICollection<State> GetAllByCountry(long countryId)
        {
            _logger.LogDebug("enter in: ICollection<State> GetAllByCountry(long countryId)");

            ICollection<State> statesCol = new List<State>();

            using (var conn = new NpgsqlConnection(base.GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        StringBuilder sqlData = new StringBuilder();

                        // CountryId is not selected because every row already matches the
                        // argument, which is copied into each State instead.
                        sqlData.AppendLine("SELECT \"Id\", \"Name\" ");
                        sqlData.AppendLine("FROM public.\"State\" ");
                        sqlData.AppendLine("WHERE \"CountryId\" = @CountryId ");
                        sqlData.AppendLine("ORDER BY \"Name\" ASC ");

                        cmd.CommandText = sqlData.ToString();

                        cmd.Parameters.AddWithValue("CountryId", countryId);

                        var result = cmd.ExecuteReader(CommandBehavior.Default);

                        State state = null;

                        while (result.Read())
                        {
                            state = new State()
                            {
                                Name = result["Name"].ToString(),
                                CountryId = countryId,
                                Id = long.Parse(result["Id"].ToString())
                            };
                            statesCol.Add(state);
                        }
                    }

                }
                catch (PostgresException pex)
                {
                    // Uses the same message as GetAll, so the inner PostgresException is what
                    // tells the two failures apart.
                    throw new RepositoryException("Erro ao tentar listar State", pex);
                }
                finally
                {
                    base.CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<State> GetAllByCountry(long countryId)");
            _logger.LogDebug("return: [{0}]", statesCol);
            return statesCol;
        }
    }
}
