/*
 * Reads and writes rows of the public Address table in PostgreSQL, opening a fresh connection from
 * the "WorkFlow" connection string in every method and closing it in a finally block through the
 * base class's CloseResources. Create and Update hand the open connection to UtilsRepository,
 * while the read methods build their own SQL and join Property to fill in PropertyId. Delete only
 * flips Active to false, so removed addresses stay visible to GetById and GetAll but drop out of
 * GetAllActiveByPropertyId. Server errors are rethrown as RepositoryException; any other exception
 * escapes unwrapped.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    public class AddressRepository : NpgsqlBaseRepository, IAddressRepository
    {
        private readonly ILogger _logger;

        public AddressRepository(ILogger<AddressRepository> logger)
        {
            this._logger = logger;
        }

        /// <summary>
        /// The result is whatever UtilsRepository.CreateAddress returns on the open connection;
        /// this method adds only the connection lifetime, logging and the wrapping of
        /// PostgresException.
        /// </summary>
        public Address Create(Address address)
        {
            this._logger.LogDebug("enter in: Address Create(Address address)");
            this._logger.LogDebug("address: [{0}]", address);
            // Stays null only if CreateAddress itself returns null, because a failure throws
            // before the return is reached.
            Address retorno = null;
            using (var conn = new NpgsqlConnection(this.GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    retorno = UtilsRepository.CreateAddress(address, conn);
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar criar Address", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            this._logger.LogDebug("exit: Address Update(Address address)");
            this._logger.LogDebug("return: [{0}]", retorno);
            return retorno;
        }

        /// <summary>
        /// Returns the same instance it was given rather than a fresh read, so any value the
        /// database sets or changes during the update is not reflected in the result.
        /// </summary>
        public Address Update(Address address)
        {
            this._logger.LogDebug("enter in: Address Update(Address address)");
            this._logger.LogDebug("address: [{0}]", address);
            using (var conn = new NpgsqlConnection(this.GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    UtilsRepository.UpdateAddress(address, conn);
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar atualizar Address", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            this._logger.LogDebug("exit: Address Update(Address address)");
            this._logger.LogDebug("return: [{0}]", address);
            return address;
        }

        /// <summary>
        /// Yields null when no Address row has this id. The LEFT JOIN produces one row per Property
        /// pointing at the address, and each pass of the loop replaces retorno, so with two linked
        /// properties the result carries whichever row PostgreSQL returns last, as there is no
        /// ORDER BY.
        /// </summary>
        public Address GetById(long id)
        {
            this._logger.LogDebug("enter in: Address GetById(long id)");
            this._logger.LogDebug("id: [{0}]", id);
            Address retorno = null;
            using (var conn = new NpgsqlConnection(this.GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        // Id is not selected because the row is looked up by it; AddressId is
                        // filled from the argument instead.
                        sql.AppendLine("SELECT a.\"Street\" ");
                        sql.AppendLine("\t\t,a.\"Number\" ");
                        sql.AppendLine("\t\t,a.\"CityId\" ");
                        sql.AppendLine("\t\t,a.\"Complement\" ");
                        sql.AppendLine("\t\t,a.\"Active\" ");
                        sql.AppendLine("\t\t,p.\"Id\" as PropertyId ");
                        sql.AppendLine("FROM public.\"Address\" a ");
                        sql.AppendLine("LEFT JOIN public.\"Property\" p ");
                        sql.AppendLine("   ON p.\"AddressId\" = a.\"Id\" ");
                        sql.AppendLine("WHERE a.\"Id\" = @Id ");
                        cmd.CommandText = sql.ToString();
                        cmd.Parameters.AddWithValue("Id", id);

                        var reader = cmd.ExecuteReader(CommandBehavior.Default);
                        while (reader.Read())
                        {
                            // Values are parsed from their string form, so a NULL in CityId or
                            // Active makes Parse throw a FormatException, which is not wrapped; a
                            // NULL Number stays null. Complement is never null here, because a
                            // database NULL comes back as DBNull rather than null.
                            retorno = new Address
                            {
                                AddressId = id,
                                Number = reader["Number"] is DBNull ? (int?)null : Int32.Parse(reader["Number"].ToString()),
                                Complement = reader["Complement"] == null ? "" : reader["Complement"].ToString(),
                                CityId = Int64.Parse(reader["CityId"].ToString()),
                                Active = bool.Parse(reader["Active"].ToString()),
                                Street = reader["Street"].ToString()
                            };
                            // For an address with no property the LEFT JOIN gives DBNull, whose
                            // ToString is the empty string, so PropertyId keeps its default; for
                            // p.Id 42 the text "42" is parsed back to 42.
                            if (reader["PropertyId"].ToString() != "")
                            {
                                retorno.PropertyId = Int64.Parse(reader["PropertyId"].ToString());
                            }
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter Address", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            this._logger.LogDebug("exit: Address GetById(long id)");
            this._logger.LogDebug("return: [{0}]", retorno);
            return retorno;
        }

        /// <summary>
        /// Lists every address, active or not, sorted by Street. Because of the LEFT JOIN, an
        /// address referenced by two properties appears twice with different PropertyId values, and
        /// one with no property appears once with PropertyId unset.
        /// </summary>
        public ICollection<Address> GetAll()
        {
            this._logger.LogDebug("enter in: ICollection<Address> GetAll()");
            // Starts as an empty list, so a table with no rows yields an empty collection rather
            // than null.
            ICollection<Address> retorno = new List<Address>();
            using (var conn = new NpgsqlConnection(this.GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT a.\"Id\", a.\"Street\" ");
                        sql.AppendLine("\t\t,a.\"Number\", a.\"CityId\", a.\"Active\" ");
                        sql.AppendLine("\t\t,a.\"Complement\", p.\"Id\" as PropertyId ");
                        sql.AppendLine("FROM public.\"Address\" a ");
                        sql.AppendLine("LEFT JOIN public.\"Property\" p ");
                        sql.AppendLine("   ON p.\"AddressId\" = a.\"Id\" ");
                        sql.AppendLine("ORDER BY \"Street\" ASC ");
                        cmd.CommandText = sql.ToString();

                        var reader = cmd.ExecuteReader(CommandBehavior.Default);
                        while (reader.Read())
                        {
                            // Parsed the same way as in GetById, so the notes there on NULL
                            // columns apply to each row here too.
                            var Address = new Address
                            {
                                AddressId = Int64.Parse(reader["Id"].ToString()),
                                Number = reader["Number"] is DBNull ? (int?)null : Int32.Parse(reader["Number"].ToString()),
                                Complement = reader["Complement"] == null ? "" : reader["Complement"].ToString(),
                                CityId = Int64.Parse(reader["CityId"].ToString()),
                                Active = bool.Parse(reader["Active"].ToString()),
                                Street = reader["Street"].ToString()
                            };
                            // Same empty-string test as in GetById: a DBNull PropertyId leaves the
                            // property unset instead of failing to parse.
                            if (reader["PropertyId"].ToString() != "")
                            {
                                Address.PropertyId = Int64.Parse(reader["PropertyId"].ToString());
                            }
                            retorno.Add(Address);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Address", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            this._logger.LogDebug("exit: ICollection<Address> GetAll()");
            this._logger.LogDebug("return: [{0}]", retorno);
            return retorno;
        }

        /// <summary>
        /// Fixes the flag to true, returning only the addresses of the property that have not been
        /// soft-deleted by Delete.
        /// </summary>
        public ICollection<Address> GetAllActiveByPropertyId(long propertyId)
        {
            return GetAllByPropertyId(propertyId, true);
        }

        /// <summary>
        /// The INNER JOIN keeps only addresses referenced by the property with this id, and the
        /// WHERE filters on Active; for propertyId 5 and active false the result is the
        /// soft-deleted addresses of property 5, or an empty list when there are none.
        /// </summary>
        public ICollection<Address> GetAllByPropertyId(long propertyId, bool active)
        {
            this._logger.LogDebug("enter in: GetAllByPropertyId(long propertyId, bool active)");
            this._logger.LogDebug("propertyId: [{0}]", propertyId);
            this._logger.LogDebug("active: [{0}]", active);
            ICollection<Address> retorno = new List<Address>();
            using (var conn = new NpgsqlConnection(this.GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        // Active is not selected: every returned row already matches the active
                        // argument, so it and propertyId are copied from the arguments into each
                        // Address.
                        sql.AppendLine("SELECT a.\"Id\", a.\"Street\" ");
                        sql.AppendLine("\t\t,a.\"Number\", a.\"CityId\" ");
                        sql.AppendLine("\t\t,a.\"Complement\", p.\"Id\" as PropertyId ");
                        sql.AppendLine("FROM public.\"Address\" a ");
                        sql.AppendLine("INNER JOIN public.\"Property\" p ");
                        sql.AppendLine("   ON p.\"AddressId\" = a.\"Id\" AND p.\"Id\" = @PropertyId ");
                        sql.AppendLine("WHERE a.\"Active\" = @Active ");
                        sql.AppendLine("ORDER BY \"Street\" ASC ");
                        cmd.CommandText = sql.ToString();
                        cmd.Parameters.AddWithValue("PropertyId", propertyId);
                        cmd.Parameters.AddWithValue("Active", active);

                        var reader = cmd.ExecuteReader(CommandBehavior.Default);
                        while (reader.Read())
                        {
                            // Complement is read with a plain ToString, which turns a database
                            // NULL (DBNull) into the empty string.
                            var address = new Address
                            {
                                AddressId = Int64.Parse(reader["Id"].ToString()),
                                Street = reader["Street"].ToString(),
                                Number = reader["Number"] is DBNull ? (int?)null : Int32.Parse(reader["Number"].ToString()),
                                Complement = reader["Complement"].ToString(),
                                CityId = Int64.Parse(reader["CityId"].ToString()),
                                Active = active,
                                PropertyId = propertyId
                            };
                            retorno.Add(address);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Address", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            this._logger.LogDebug("exit: ICollection<Address> GetAll()");
            this._logger.LogDebug("return: [{0}]", retorno);
            return retorno;
        }

        /// <summary>
        /// Soft delete: the row is kept and marked inactive, so GetById and GetAll still return it.
        /// An id that matches no row updates nothing and raises no error.
        /// </summary>
        public void Delete(long id)
        {
            this._logger.LogDebug("enter in: void Delete(long id)");
            this._logger.LogDebug("id: [{0}]", id);
            using (var conn = new NpgsqlConnection(this.GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("UPDATE public.\"Address\" SET \"Active\" = false WHERE \"Id\" = @Id");
                        cmd.CommandText = sql.ToString();
                        cmd.Parameters.AddWithValue("Id", id);

                        // The UPDATE returns no result set, so ExecuteScalar yields nothing
                        // useful; its return value is ignored and only the side effect matters.
                        cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar excluir Address", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            this._logger.LogDebug("exit: void Delete(long id)");
        }
    }
}
