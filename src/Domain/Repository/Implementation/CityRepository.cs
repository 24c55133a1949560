/*
 * Reads and updates rows of the City table in the "WorkFlow" PostgreSQL database. Each method
 * opens its own connection, runs one parameterised statement and maps the result rows to City
 * objects. Update writes a name and state onto an existing row by key. GetById fetches a single
 * city or null. GetAll and GetAllByState return lists sorted by name. Server errors are wrapped in
 * RepositoryException, and CloseResources runs in every finally block before the connection's
 * using block ends.
 */
using System;
using System.Collections.Generic;

using LorveNo.Domain.Models;

using Npgsql;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using LorveNo.Domain.Exceptions;

using System.Text;
using System.Data;

namespace LorveNo.Domain.Repository.Implementation
{
    public class CityRepository : NpgsqlBaseRepository, ICityRepository
    {
        private readonly ILogger _logger;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public CityRepository(ILogger<CityRepository> logger, IStringLocalizer<ServiceResource> localizer) {
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// Sets Name and StateId on the row whose Id matches city.Id and returns the same instance
        /// unchanged. If no row matches, nothing is written and no error is raised.
        /// </summary>
        public City Update(City city) {
            _logger.LogDebug("enter in: City Update(City city)");
            _logger.LogDebug("city: [{0}]", city);

            using (var conn = new NpgsqlConnection(this.GetConnectionString("WorkFlow"))) {
                try {
                    conn.Open();
                    using(var command = conn.CreateCommand()) {
                        var sql = new StringBuilder();
                        sql.AppendLine("UPDATE public.\"City\" ");
                        sql.AppendLine("		SET \"Name\" = @Name, \"StateId\" = @StateId ");
                        sql.AppendLine("WHERE \"Id\" = @Id");

                        command.CommandText = sql.ToString();
                        command.Parameters.AddWithValue("Id", city.Id);
                        command.Parameters.AddWithValue("Name", city.Name);
                        command.Parameters.AddWithValue("StateId", city.StateId);

                        // The UPDATE returns no rows, so the value ExecuteScalar gives back is not
                        // used.
                        command.ExecuteScalar();
                    }
                } catch(PostgresException e) {
                    // Only PostgresException is turned into a RepositoryException; other failures,
                    // such as a failed Open, reach the caller as they are.
                    throw new RepositoryException("Erro ao tentar atualizar City", e);
                } finally {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: City Update(City city)");
            _logger.LogDebug("return: [{0}]", city);

            return city;
        }

        /// <summary>
        /// Returns null when no row has the given Id. Otherwise the city's Id is taken from the
        /// argument, not read from the row.
        /// </summary>
        public City GetById(long Id) {
            _logger.LogDebug("enter in: City GetById(long Id)");
            _logger.LogDebug("Id: [{0}]", Id);

            City city = null;

            using (var conn = new NpgsqlConnection(this.GetConnectionString("WorkFlow"))) {
                try {
                    conn.Open();
                    using (var command = conn.CreateCommand()) {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		\"Id\", \"Name\", \"StateId\" ");
                        sql.AppendLine("FROM public.\"City\" ");
                        sql.AppendLine("WHERE \"Id\" = @Id ");

                        command.CommandText = sql.ToString();
                        command.Parameters.AddWithValue("Id", Id);

                        var dr = command.ExecuteReader(System.Data.CommandBehavior.Default);
                        // Only the first row is read. Because Id is the filter, at most one match
                        // is expected.
                        if (dr.Read()) {
                            // StateId is read as text and parsed, so the column must hold a value
                            // that long.Parse accepts. For example, "27" becomes 27L.
                            city = new City {
                                Name = dr["Name"].ToString(),
                                StateId = long.Parse(dr["StateId"].ToString()),
                                Id = Id
                            };
                        }
                    }
                }
                catch (PostgresException e) {
                    throw new RepositoryException("Erro ao obter State", e);
                }
                finally {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: City GetById(long Id)");
            _logger.LogDebug("return: [{0}]", city);

            return city;
        }

        /// <summary>
        /// Returns every city sorted by Name. With no rows it returns an empty list, never null.
        /// </summary>
        public ICollection<City> GetAll() {
            _logger.LogDebug("enter in: ICollection<City> GetAll()");

            ICollection<City> lstCity = new List<City>();

            using (var conn = new NpgsqlConnection(this.GetConnectionString("WorkFlow"))) {
                try {
                    conn.Open();
                    using (var command = conn.CreateCommand()) {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT \"Id\", \"Name\", \"StateId\" ");
                        sql.AppendLine("FROM public.\"City\" ");
                        sql.AppendLine("ORDER BY \"Name\" ASC ");

                        command.CommandText = sql.ToString();

                        var dr = command.ExecuteReader(System.Data.CommandBehavior.Default);
                        City city = null;
                        // A new City is built for each row and appended, so the list keeps the
                        // ORDER BY sequence.
                        while (dr.Read()) {
                            city = new City {
                                Name = dr["Name"].ToString(),
                                Id = Convert.ToInt64(dr["Id"].ToString()),
                                StateId = Convert.ToInt64(dr["StateId"].ToString())
                            };

                            lstCity.Add(city);
                        }
                    }
                }
                catch (PostgresException e) {
                    throw new RepositoryException("Erro ao tentar listar City", e);
                }
                finally {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<City> GetAll()");
            _logger.LogDebug("return: [{0}]", lstCity);

            return lstCity;
        }
        
        /// <summary>
        /// Returns the cities of one state sorted by Name, or an empty list when the state has
        /// none.
        /// </summary>
        public ICollection<City> GetAllByState(long stateId) {
             _logger.LogDebug("enter in: ICollection<City> GetAllByState(long)");
             _logger.LogDebug("stateId: [{0}]", stateId);

            ICollection<City> lstCity = new List<City>();

            using (var conn = new NpgsqlConnection(this.GetConnectionString("WorkFlow"))) {
                try {
                    conn.Open();
                    using (var command = conn.CreateCommand()) {
                        var sql = new StringBuilder();
                        // StateId is not selected because every row already matches the filter. It
                        // is filled from the argument below.
                        sql.AppendLine("SELECT \"Id\", \"Name\" ");
                        sql.AppendLine("FROM public.\"City\" ");
                        sql.AppendLine("WHERE \"StateId\" = @StateId ");
                        sql.AppendLine("ORDER BY \"Name\" ASC ");

                        command.CommandText = sql.ToString();
                        command.Parameters.AddWithValue("StateId", stateId); 

                        var dr = command.ExecuteReader(System.Data.CommandBehavior.Default);
                        City city = null;
                        while (dr.Read()) {
                            // For example, with stateId 5 and rows (3, "Alpha") and (8, "Beta"),
                            // the result is [{Id 3, Name Alpha, StateId 5}, {Id 8, Name Beta,
                            // StateId 5}].
                            city = new City {
                                Name = dr["name"].ToString(),
                                Id = long.Parse(dr["Id"].ToString()),
                                StateId = stateId
                            };

                            lstCity.Add(city);
                        }
                    }
                }
                catch (PostgresException e) {
                    throw new RepositoryException("Erro ao tentar listar City", e);
                }
                finally {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<City> GetAll()");
            _logger.LogDebug("return: [{0}]", lstCity);

            return lstCity;
        }
    }
}
