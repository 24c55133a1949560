/*
 * Reads and writes property records in PostgreSQL through Npgsql. Each public method opens its own
 * connection from the "WorkFlow" connection string, runs hand-built parameterized SQL and hands
 * the connection to CloseResources in a finally block. Create and Update run inside a transaction:
 * Create inserts the row and links it to the account's users, and Update rewrites the row and then
 * writes its address through UtilsRepository on the same connection. Reads map NULL columns to
 * defaults, and a PostgresException from any method surfaces as a RepositoryException. List and
 * Count share one search filter so page contents and totals agree.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// Repository over raw Npgsql commands. No connection, command or transaction outlives a method
    /// call, so the logger is the only state an instance carries between calls.
    /// </summary>
    public class PropertyRepository : NpgsqlBaseRepository, IPropertyRepository
    {
        /// <summary>
        /// Used only at debug level, to trace each method's arguments on entry and its result on
        /// exit.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// The logger arrives by injection. No database work happens here; every method builds and
        /// opens its own connection when called.
        /// </summary>
        public PropertyRepository(ILogger<PropertyRepository> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Inserts a new property and links it to every user of its account, both in one
        /// transaction, and returns the same instance with its generated Id filled in.
        /// property.Account must not be null, because its Id is read for both statements.
        /// </summary>
        public Models.Property Create(Models.Property property)
        {
            _logger.LogDebug("enter in: Property Create(Property property)");
            _logger.LogDebug("property: [{0}]", property);

            // The using block disposes the connection even when an exception escapes. The finally
            // block below also passes it to CloseResources, on success and on failure.
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    // Opening happens inside the outer try, so a PostgresException raised while
                    // connecting is wrapped in a RepositoryException just like errors from the
                    // statements.
                    conn.Open();
                    // Both statements below share this transaction, so a property row is never
                    // committed without its user links. If the link insert fails, the inner catch
                    // rolls back the property insert as well.
                    using (NpgsqlTransaction transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            using (NpgsqlCommand query = conn.CreateCommand())
                            {
                                // One command carries two statements: the INSERT and then SELECT
                                // lastval(). In PostgreSQL, lastval() returns the value most
                                // recently produced by a sequence in this session, and the code
                                // takes that value as the new row's Id. Because the connection is
                                // private to this call, no other caller's sequence use can come in
                                // between.
                                var sql = new System.Text.StringBuilder("INSERT INTO public.\"Property\" ");
                                sql.AppendLine("           (\"Name\" ");
                                sql.AppendLine("           ,\"TotalArea\" ");
                                sql.AppendLine("           ,\"CNPJ\" ");
                                sql.AppendLine("           ,\"RazaoSocial\" ");
                                sql.AppendLine("           ,\"InscricaoEstadual\" ");
                                sql.AppendLine("           ,\"OwnerName\" ");
                                sql.AppendLine("           ,\"AccountId\" ");
                                sql.AppendLine("           ,\"GeoreferencingId\" ");
                                sql.AppendLine("           ,\"Timezone\" ");
                                sql.AppendLine("           ,\"OffsetUTC\" ");
                                sql.AppendLine("           ,\"Email\") ");
                                sql.AppendLine("VALUES ");
                                sql.AppendLine("           (@Name ");
                                sql.AppendLine("           ,@TotalArea ");
                                sql.AppendLine("           ,@CNPJ ");
                                sql.AppendLine("           ,@RazaoSocial ");
                                sql.AppendLine("           ,@InscricaoEstadual ");
                                sql.AppendLine("           ,@OwnerName ");
                                sql.AppendLine("           ,@AccountId ");
                                sql.AppendLine("           ,@GeoreferencingId ");
                                sql.AppendLine("           ,@Timezone ");
                                sql.AppendLine("           ,@OffsetUTC ");
                                sql.AppendLine("           ,@Email); ");
                                sql.AppendLine("SELECT lastval(); ");

                                query.CommandText = sql.ToString();

                                // Each column handles null differently. CNPJ and Timezone become
                                // NULL when null or empty. Email becomes NULL only when null, so
                                // an empty string is stored as is. OffsetUTC becomes NULL when it
                                // has no value, and GeoreferencingId when Georeferencing is null.
                                // Name, TotalArea, RazaoSocial, InscricaoEstadual and OwnerName
                                // are passed unchanged.
                                query.Parameters.AddWithValue("Name", property.Name);
                                query.Parameters.AddWithValue("TotalArea", property.TotalArea);
                                // The cast to object gives both branches of the conditional a
                                // common type, since string and DBNull have no conversion between
                                // them.
                                query.Parameters.AddWithValue("CNPJ", !string.IsNullOrEmpty(property.CNPJ) ? (object)property.CNPJ : DBNull.Value);
                                query.Parameters.AddWithValue("RazaoSocial", property.RazaoSocial);
                                query.Parameters.AddWithValue("InscricaoEstadual", property.InscricaoEstadual);
                                query.Parameters.AddWithValue("OwnerName", property.OwnerName);
                                // Account.Id is read without a null check. A property with no
                                // Account fails here with a NullReferenceException, which is not a
                                // PostgresException, so after the inner rollback it reaches the
                                // caller unwrapped.
                                query.Parameters.AddWithValue("AccountId", property.Account.Id);
                                // An empty Timezone is treated like a missing one and stored as
                                // NULL rather than as an empty string.
                                if (string.IsNullOrEmpty( property.Timezone))
                                {
                                    query.Parameters.AddWithValue("Timezone", DBNull.Value);
                                } else
                                {
                                    query.Parameters.AddWithValue("Timezone", property.Timezone);
                                }

                                // OffsetUTC is nullable. Only a present value is sent; no value
                                // becomes NULL, which GetOffsetUTCById later reads back as 0.
                                if (property.OffsetUTC.HasValue)
                                {
                                    query.Parameters.AddWithValue("OffsetUTC", property.OffsetUTC);
                                } else
                                {
                                    query.Parameters.AddWithValue("OffsetUTC", DBNull.Value);
                                }

                                // Only the georeferencing's Id is stored. Its coordinates live in
                                // the Georeferencing table and are not written by this method.
                                if (property.Georeferencing == null)
                                {
                                    query.Parameters.AddWithValue("GeoreferencingId", DBNull.Value);
                                } else
                                {
                                    query.Parameters.AddWithValue("GeoreferencingId", property.Georeferencing.Id);
                                }

                                if (property.Email == null)
                                {
                                    query.Parameters.AddWithValue("Email", DBNull.Value);
                                } else
                                {
                                    query.Parameters.AddWithValue("Email", property.Email);
                                }
                                
                                // ExecuteScalar returns the single value from lastval(), and the
                                // cast to long expects a bigint. The Id is placed on the caller's
                                // object before commit. If the link insert below then fails and
                                // rolls back, the object still holds an Id whose row was never
                                // committed.
                                property.Id = (long)query.ExecuteScalar();
                            }

                            // Creates the user links with one INSERT ... SELECT. It adds one
                            // UserProperty row for each User whose AccountId matches. For example,
                            // an account with three users gets three link rows, and an account
                            // with no users gets none without any error.
                            using (NpgsqlCommand query = conn.CreateCommand())
                            {
                                var sql = new System.Text.StringBuilder("INSERT INTO public.\"UserProperty\" ");
                                sql.AppendLine("           (\"PropertyId\" ");
                                sql.AppendLine("           ,\"UserId\") ");
                                sql.AppendLine("SELECT ");
                                sql.AppendLine("           @PropertyId ");
                                sql.AppendLine("           ,\"Id\" ");
                                sql.AppendLine("FROM ");
                                sql.AppendLine("           public.\"User\" ");
                                sql.AppendLine("WHERE ");
                                sql.AppendLine("           \"AccountId\" = @AccountId ");

                                query.CommandText = sql.ToString();
                                // The account comes from the property itself, so the links follow
                                // property.Account.Id as passed in, not any user who made the
                                // call.
                                query.Parameters.AddWithValue("AccountId", property.Account.Id);
                                query.Parameters.AddWithValue("PropertyId", property.Id);

                                // ExecuteScalar is used only for its side effect. An INSERT
                                // without RETURNING yields no value, so the result is discarded.
                                query.ExecuteScalar();
                            }

                            // Commits only after both the property row and its links have been
                            // written. An exception before this point leaves the inner catch to
                            // roll back.
                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Any exception type rolls back here and is rethrown. The outer catch
                            // wraps only PostgresException, so other exception types, such as a
                            // failed cast or a null Account, reach the caller as they are.
                            transaction.Rollback();
                            throw ex;
                        }
                    }
                }
                catch (PostgresException e)
                {
                    // Database errors from opening the connection, inserting the property or
                    // linking users all arrive here wrapped, with the original exception kept as
                    // the inner exception.
                    throw new RepositoryException("Erro ao tentar criar Propriedade", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: Property Create(Property property)");
            _logger.LogDebug("return: [{0}]", property);
            // Returns the instance that was passed in, now carrying the Id from lastval(). No new
            // object is created.
            return property;
        }

        /// <summary>
        /// Overwrites every stored column of the property whose Id matches, then creates or updates
        /// its address when one is supplied, all inside one transaction. If no row has that Id,
        /// nothing changes, no error is raised and the input is returned as given. UserProperty
        /// links are not touched, so changing AccountId here does not relink users.
        /// </summary>
        public Models.Property Update(Models.Property property)
        {
            _logger.LogDebug("enter in: Property Update(Property property)");
            _logger.LogDebug("property: [{0}]", property);

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                // Declared outside the try so the catch can reach it. It stays null when Open or
                // BeginTransaction fails, which is why the catch checks it before rolling back.
                NpgsqlTransaction transaction = null;
                try
                {
                    conn.Open();
                    transaction = conn.BeginTransaction();
                    using (NpgsqlCommand query = conn.CreateCommand())
                    {
                        // Every column is rewritten on each call, so the caller must pass a fully
                        // populated object. For example, a property loaded by GetByName has no
                        // address, and sending it back with Georeferencing set to null would clear
                        // the stored GeoreferencingId.
                        var sql = new System.Text.StringBuilder("UPDATE public.\"Property\" SET ");
                        sql.AppendLine("		 \"Name\" = @Name ");
                        sql.AppendLine("		,\"TotalArea\" = @TotalArea ");
                        sql.AppendLine("		,\"CNPJ\" = @CNPJ ");
                        sql.AppendLine("		,\"RazaoSocial\" = @RazaoSocial ");
                        sql.AppendLine("		,\"InscricaoEstadual\" = @InscricaoEstadual ");
                        sql.AppendLine("		,\"OwnerName\" = @OwnerName ");
                        sql.AppendLine("		,\"AccountId\" = @AccountId ");
                        sql.AppendLine("		,\"GeoreferencingId\" = @GeoreferencingId ");
                        sql.AppendLine("		,\"Email\" = @Email ");
                        sql.AppendLine("		,\"Timezone\" = @Timezone ");
                        sql.AppendLine("		,\"OffsetUTC\" = @OffsetUTC ");
                        sql.AppendLine("WHERE \"Id\" = @Id");

                        query.CommandText = sql.ToString();
                        // Id selects the row. The parameters that follow use the same null rules
                        // as Create, so a given object produces the same stored values either way.
                        query.Parameters.AddWithValue("Id", property.Id);
                        query.Parameters.AddWithValue("Name", property.Name);
                        query.Parameters.AddWithValue("TotalArea", property.TotalArea);
                        // Same object cast as in Create: an empty or null CNPJ is written as NULL.
                        query.Parameters.AddWithValue("CNPJ", !string.IsNullOrEmpty(property.CNPJ) ? (object)property.CNPJ : DBNull.Value);
                        query.Parameters.AddWithValue("RazaoSocial", property.RazaoSocial);
                        query.Parameters.AddWithValue("InscricaoEstadual", property.InscricaoEstadual);
                        query.Parameters.AddWithValue("OwnerName", property.OwnerName);
                        // Account must not be null here either. Its Id is written into AccountId,
                        // so passing a different account moves the property to that account.
                        query.Parameters.AddWithValue("AccountId", property.Account.Id);

                        // An empty Timezone clears the stored value, just as null does.
                        if (string.IsNullOrEmpty(property.Timezone))
                        {
                            query.Parameters.AddWithValue("Timezone", DBNull.Value);
                        }
                        else
                        {
                            query.Parameters.AddWithValue("Timezone", property.Timezone);
                        }

                        // A missing OffsetUTC writes NULL and so clears any stored offset, rather
                        // than leaving it as it was.
                        if (property.OffsetUTC.HasValue)
                        {
                            query.Parameters.AddWithValue("OffsetUTC", property.OffsetUTC);
                        }
                        else
                        {
                            query.Parameters.AddWithValue("OffsetUTC", DBNull.Value);
                        }

                        // A null Georeferencing sets GeoreferencingId to NULL, which detaches the
                        // stored georeferencing from the property.
                        if (property.Georeferencing == null)
                        {
                            query.Parameters.AddWithValue("GeoreferencingId", DBNull.Value);
                        }
                        else
                        {
                            query.Parameters.AddWithValue("GeoreferencingId", property.Georeferencing.Id);
                        }

                        // Only null Email is turned into NULL; an empty string overwrites the
                        // stored email with an empty string.
                        if (property.Email == null)
                        {
                            query.Parameters.AddWithValue("Email", DBNull.Value);
                        }
                        else
                        {
                            query.Parameters.AddWithValue("Email", property.Email);
                        }

                        // The affected-row count is not read, so updating a nonexistent Id passes
                        // silently.
                        query.ExecuteScalar();
                    }

                    // The address is written only when one is supplied. A null Address leaves
                    // whatever address is stored untouched.
                    if (property.Address != null)
                    {
                        // Copies the property's Id onto the address before handing it over, so the
                        // helper receives the owning property's id.
                        property.Address.PropertyId = property.Id;
                        using (NpgsqlCommand query = conn.CreateCommand())
                        {
                            // AddressId decides the path: with a value, the existing address row
                            // is updated; without one, a new address is created. Only the open
                            // connection is passed. Because PostgreSQL transactions belong to the
                            // session, statements the helpers run on this connection fall inside
                            // the open transaction and are committed or rolled back with the
                            // UPDATE.
                            if (property.Address.AddressId.HasValue)
                            {
                                UtilsRepository.UpdateAddress(property.Address, conn);
                            }
                            else
                            {
                                UtilsRepository.CreateAddress(property.Address, conn);
                            }
                        }
                    }

                    // Commits the property row and the address write together, once both have
                    // completed without an exception.
                    transaction.Commit();
                }
                catch (PostgresException e)
                {
                    // Only a PostgresException reaches this rollback. The null check covers a
                    // failure that happened before BeginTransaction returned.
                    if (transaction != null)
                    {
                        transaction.Rollback();
                    }

                    // Wraps the database error, keeping the original as the inner exception.
                    throw new RepositoryException("Erro ao tentar atualizar Propriedade", e);
                }
                finally
                {
                    // Runs after commit or rollback alike, handing the connection to
                    // CloseResources.
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Property Update(Property property)");
            _logger.LogDebug("return: [{0}]", property);
            return property;
        }

        /// <summary>
        /// Removes the property row with a single statement and no transaction. A nonexistent id
        /// deletes nothing and raises no error. Any foreign-key violation reported by the database
        /// arrives as a PostgresException and is wrapped below.
        /// </summary>
        public void Delete(long id)
        {
            _logger.LogDebug("enter in: void Delete(long id)");
            _logger.LogDebug("id: [{0}]", id);

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand query = conn.CreateCommand())
                    {
                        var sql = new System.Text.StringBuilder();
                        sql.AppendLine("DELETE FROM public.\"Property\" WHERE \"Id\" = @Id");

                        query.CommandText = sql.ToString();
                        query.Parameters.AddWithValue("Id", id);

                        // ExecuteScalar is used for its side effect; a DELETE yields no value and
                        // the result is ignored.
                        query.ExecuteScalar();
                    }
                }
                catch (PostgresException e)
                {
                    // Database errors, including constraint violations raised by the DELETE, are
                    // wrapped with the original as the inner exception.
                    throw new RepositoryException("Erro ao tentar deletar Propriedade", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: void Delete(long id)");
        }

        /// <summary>
        /// Loads one property by Id together with its georeferencing coordinates and its active
        /// address with city, state and country ids. Returns null when no property has that Id.
        /// This is the only read here that fills both Georeferencing coordinates and Address.
        /// </summary>
        public Models.Property GetById(long id)
        {
            _logger.LogDebug("enter in: Property GetById(long id)");
            _logger.LogDebug("id: [{0}]", id);

            // Stays null when the query returns no row, which is how callers learn the id does not
            // exist.
            Models.Property property = null;

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand query = conn.CreateCommand())
                    {
                        var sql = new System.Text.StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		p.\"Id\" ");
                        sql.AppendLine("		,p.\"Name\" ");
                        sql.AppendLine("		,p.\"TotalArea\" ");
                        sql.AppendLine("		,p.\"CNPJ\" ");
                        sql.AppendLine("		,p.\"RazaoSocial\" ");
                        sql.AppendLine("		,p.\"InscricaoEstadual\" ");
                        sql.AppendLine("		,p.\"OwnerName\" ");
                        sql.AppendLine("		,p.\"AccountId\" ");
                        sql.AppendLine("		,p.\"GeoreferencingId\" ");
                        sql.AppendLine("		,p.\"Email\" ");
                        sql.AppendLine("		,g.\"Coordinates\" ");
                        // The alias keeps the address id apart from the property's own Id column,
                        // which the mapping below reads as "Id".
                        sql.AppendLine("		,a.\"Id\" AS AddressId ");
                        sql.AppendLine("		,a.\"Street\" ");
                        sql.AppendLine("		,a.\"Number\" ");
                        sql.AppendLine("		,a.\"CityId\" ");
                        sql.AppendLine("		,a.\"Complement\" ");
                        sql.AppendLine("		,c.\"StateId\" ");
                        sql.AppendLine("		,s.\"CountryId\" ");
                        sql.AppendLine("		,p.\"Timezone\" ");
                        // The LEFT JOINs keep the property row even when it has no georeferencing
                        // or address; missing parts arrive as NULL columns. The address join
                        // matches only when the referenced address has Active set to true, so an
                        // inactive address looks the same as having none.
                        sql.AppendLine("FROM public.\"Property\" p ");
                        sql.AppendLine("LEFT JOIN public.\"Georeferencing\" g ");
                        sql.AppendLine("   ON p.\"GeoreferencingId\" = g.\"Id\" ");
                        sql.AppendLine("LEFT JOIN public.\"Address\" a ");
                        sql.AppendLine("   ON p.\"AddressId\" = a.\"Id\" and a.\"Active\" = true ");
                        // City and State are joined only to reach StateId and CountryId. Since
                        // they hang off the address join, they are NULL whenever the address is.
                        sql.AppendLine("LEFT JOIN public.\"City\" c ");
                        sql.AppendLine("   ON c.\"Id\" = a.\"CityId\" ");
                        sql.AppendLine("LEFT JOIN public.\"State\" s ");
                        sql.AppendLine("   ON s.\"Id\" = c.\"StateId\" ");
                        sql.AppendLine("WHERE p.\"Id\" = @Id ");

                        query.CommandText = sql.ToString();
                        query.Parameters.AddWithValue("Id", id);

                        // ExecuteReader runs the query; rows are consumed in the loop below.
                        NpgsqlDataReader reader = query.ExecuteReader();


                        // Declared before the loop and assigned only when a positive
                        // georeferencing id is read.
                        Models.Georeferencing georeferencing = null;
                        // The WHERE clause filters on Id, so at most one row is expected. If more
                        // arrived, each would replace the previous property object and the last
                        // one would be returned.
                        while (reader.Read())
                        {
                            // Mapping pattern used throughout: reader[column].ToString() turns
                            // DBNull into an empty string, and IsNullOrEmpty then maps that to 0
                            // for numbers or null for strings. For example, a NULL TotalArea
                            // becomes 0 and a NULL Email becomes null; an empty stored string also
                            // becomes null. OffsetUTC is not selected, so this object never
                            // carries it.
                            property = new Models.Property
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString(),
                                TotalArea = string.IsNullOrEmpty(reader["TotalArea"].ToString()) ? 0 : Convert.ToDouble(reader["TotalArea"].ToString()),
                                CNPJ = string.IsNullOrEmpty(reader["CNPJ"].ToString()) ? null : reader["CNPJ"].ToString(),
                                RazaoSocial = string.IsNullOrEmpty(reader["RazaoSocial"].ToString()) ? null : reader["RazaoSocial"].ToString(),
                                InscricaoEstadual = string.IsNullOrEmpty(reader["InscricaoEstadual"].ToString()) ? null : reader["InscricaoEstadual"].ToString(),
                                OwnerName = string.IsNullOrEmpty(reader["OwnerName"].ToString()) ? null : reader["OwnerName"].ToString(),
                                Email = string.IsNullOrEmpty(reader["Email"].ToString()) ? null : reader["Email"].ToString(),
                                Account = new Models.Account
                                {
                                    Id = string.IsNullOrEmpty(reader["AccountId"].ToString()) ? 0 : Convert.ToInt64(reader["AccountId"].ToString())
                                },
                                Timezone = string.IsNullOrEmpty(reader["Timezone"].ToString()) ? null : reader["Timezone"].ToString()
                            };

                            // A NULL GeoreferencingId becomes 0 and fails the positive check, so
                            // Georeferencing is left unset. Coordinates are parsed into a Polygon
                            // only when the coordinates text is non-empty; otherwise the object
                            // carries the id alone.
                            long georeferencingId = string.IsNullOrEmpty(reader["GeoreferencingId"].ToString()) ? 0 : Convert.ToInt64(reader["GeoreferencingId"].ToString());
                            if (georeferencingId > 0)
                            {
                                georeferencing = new Models.Georeferencing();
                                georeferencing.Id = georeferencingId;
                                // CoordinatesLine keeps the raw column text alongside the parsed
                                // Polygon, so both forms are available to the caller.
                                georeferencing.CoordinatesLine = string.IsNullOrEmpty(reader["Coordinates"].ToString()) ? null : reader["Coordinates"].ToString();
                                if (georeferencing.CoordinatesLine != null)
                                {
                                    georeferencing.Coordinates = new Models.Polygon(georeferencing.CoordinatesLine);
                                }

                                property.Georeferencing = georeferencing;
                            }

                            // An empty AddressId means the join found no active address, so
                            // Address is left unset.
                            if(!string.IsNullOrEmpty(reader["AddressId"].ToString()))
                            {
                                Models.Address address = new Models.Address();
                                address.AddressId = Convert.ToInt64(reader["AddressId"].ToString());
                                // Unlike the property columns, these three ids are converted with
                                // no empty check. Convert.ToInt64 of an empty string throws, so
                                // the code expects every active address to resolve to a city, a
                                // state and a country.
                                address.CityId = Convert.ToInt64(reader["CityId"].ToString());
                                address.StateId = Convert.ToInt64(reader["StateId"].ToString());
                                address.CountryId = Convert.ToInt64(reader["CountryId"].ToString());
                                // Complement and Street are assigned without the empty check, so a
                                // NULL there becomes an empty string here rather than null.
                                address.Complement = reader["Complement"].ToString();
                                // Number is parsed only when present. A NULL number leaves the
                                // Address's default in place instead of failing int.Parse.
                                if(!string.IsNullOrEmpty(reader["Number"].ToString()))
                                {
                                    address.Number = int.Parse(reader["Number"].ToString());
                                }
                                address.Street = reader["Street"].ToString();

                                property.Address = address;
                            }
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar obter Propriedade", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Property GetById(long id)");
            _logger.LogDebug("return: [{0}]", property);
            return property;
        }

        /// <summary>
        /// Finds a property by exact name, ignoring letter case because LOWER is applied to both
        /// sides; no wildcards are added. An accountId above 0 limits the search to that account,
        /// while 0 or a negative value searches every account. Returns null when nothing matches.
        /// Only the georeferencing id is filled, with no coordinates and no address.
        /// </summary>
        public Models.Property GetByName(string name, long accountId)
        {
            _logger.LogDebug("enter in: Property GetByName(string name, int accountId)");
            _logger.LogDebug("name: [{0}]", name);
            _logger.LogDebug("accountId: [{0}]", accountId);

            Models.Property property = null;

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand query = conn.CreateCommand())
                    {
                        var sql = new System.Text.StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		\"Id\" ");
                        sql.AppendLine("		,\"Name\" ");
                        sql.AppendLine("		,\"TotalArea\" ");
                        sql.AppendLine("		,\"CNPJ\" ");
                        sql.AppendLine("		,\"RazaoSocial\" ");
                        sql.AppendLine("		,\"InscricaoEstadual\" ");
                        sql.AppendLine("		,\"OwnerName\" ");
                        sql.AppendLine("		,\"AccountId\" ");
                        sql.AppendLine("		,\"GeoreferencingId\" ");
                        sql.AppendLine("		,\"Email\" ");
                        sql.AppendLine("		,\"Timezone\" ");
                        sql.AppendLine("FROM public.\"Property\" ");
                        // Because both sides are lowered, "Farm A" and "farm a" count as the same
                        // name, so this lookup can serve as a case-insensitive duplicate check.
                        sql.AppendLine("WHERE LOWER(\"Name\") = LOWER(@Name) ");

                        // The account filter and its parameter are added together, so the SQL and
                        // the parameter list always agree.
                        if (accountId > 0)
                        {
                            sql.AppendLine("AND \"AccountId\" = @accountId ");
                            query.Parameters.AddWithValue("accountId", accountId);
                        }

                        // CommandText is set after the first parameter was added. That order is
                        // harmless, because parameters are bound only when the command executes.
                        query.CommandText = sql.ToString();
                        query.Parameters.AddWithValue("Name", name);

                        NpgsqlDataReader reader = query.ExecuteReader();

                        // No ORDER BY is used. If several properties share the name, for example
                        // across accounts when accountId is 0, each row overwrites the last, and
                        // which one is returned depends on row order.
                        while (reader.Read())
                        {
                            property = new Models.Property
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString(),
                                TotalArea = string.IsNullOrEmpty(reader["TotalArea"].ToString()) ? 0 : Convert.ToDouble(reader["TotalArea"].ToString()),
                                CNPJ = string.IsNullOrEmpty(reader["CNPJ"].ToString()) ? null : reader["CNPJ"].ToString(),
                                RazaoSocial = string.IsNullOrEmpty(reader["RazaoSocial"].ToString()) ? null : reader["RazaoSocial"].ToString(),
                                InscricaoEstadual = string.IsNullOrEmpty(reader["InscricaoEstadual"].ToString()) ? null : reader["InscricaoEstadual"].ToString(),
                                OwnerName = string.IsNullOrEmpty(reader["OwnerName"].ToString()) ? null : reader["OwnerName"].ToString(),
                                Email = string.IsNullOrEmpty(reader["Email"].ToString()) ? null : reader["Email"].ToString(),
                                Account = new Models.Account
                                {
                                    Id = string.IsNullOrEmpty(reader["AccountId"].ToString()) ? 0 : Convert.ToInt64(reader["AccountId"].ToString())
                                },
                                Timezone = string.IsNullOrEmpty(reader["Timezone"].ToString()) ? null : reader["Timezone"].ToString()
                            };

                            // Same NULL-to-zero rule as GetById, but only the id is set;
                            // coordinates are not selected by this query.
                            long georeferencingId = string.IsNullOrEmpty(reader["GeoreferencingId"].ToString()) ? 0 : Convert.ToInt64(reader["GeoreferencingId"].ToString());
                            if (georeferencingId > 0)
                            {
                                property.Georeferencing = new Models.Georeferencing();
                                property.Georeferencing.Id = georeferencingId;
                            }
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar obter Propriedade", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Property GetByName(string name, int accountId)");
            _logger.LogDebug("return: [{0}]", property);
            return property;
        }

        /// <summary>
        /// Finds a property by CNPJ within one account, ignoring letter case through LOWER. Unlike
        /// GetByName, the account filter is always applied, so accountId 0 matches only rows whose
        /// AccountId is 0. A NULL stored CNPJ never equals the parameter, so such properties are
        /// never found here. Returns null when nothing matches.
        /// </summary>
        public Models.Property GetByCNPJ(string cnpj, long accountId)
        {
            _logger.LogDebug("enter in: Property GetByCNPJ(string cnpj, int accountId)");
            _logger.LogDebug("name: [{0}]", cnpj);
            _logger.LogDebug("accountId: [{0}]", accountId);

            Models.Property property = null;

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand query = conn.CreateCommand())
                    {
                        var sql = new System.Text.StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("	\"Id\" ");
                        sql.AppendLine("	,\"Name\" ");
                        sql.AppendLine("	,\"TotalArea\" ");
                        sql.AppendLine("	,\"CNPJ\" ");
                        sql.AppendLine("	,\"RazaoSocial\" ");
                        sql.AppendLine("	,\"InscricaoEstadual\" ");
                        sql.AppendLine("	,\"OwnerName\" ");
                        sql.AppendLine("	,\"AccountId\" ");
                        sql.AppendLine("	,\"GeoreferencingId\" ");
                        sql.AppendLine("	,\"Email\" ");
                        sql.AppendLine("	,\"Timezone\" ");
                        sql.AppendLine("FROM public.\"Property\" ");
                        sql.AppendLine("WHERE LOWER(\"CNPJ\") = LOWER(@CNPJ) ");
                        sql.AppendLine("AND \"AccountId\" = @accountId ");

                        query.CommandText = sql.ToString();
                        query.Parameters.AddWithValue("CNPJ", cnpj);
                        query.Parameters.AddWithValue("accountId", accountId);

                        // If several rows share the CNPJ within the account, the last one read is
                        // returned, since the query has no ORDER BY.
                        NpgsqlDataReader reader = query.ExecuteReader();

                        while (reader.Read())
                        {
                            // Same column mapping as the other reads, written as separate
                            // assignments; empty or NULL text becomes null and missing numbers
                            // become 0.
                            property = new Models.Property();
                            property.Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString());
                            property.Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString();
                            property.TotalArea = string.IsNullOrEmpty(reader["TotalArea"].ToString()) ? 0 : Convert.ToDouble(reader["TotalArea"].ToString());
                            property.CNPJ = string.IsNullOrEmpty(reader["CNPJ"].ToString()) ? null : reader["CNPJ"].ToString();
                            property.RazaoSocial = string.IsNullOrEmpty(reader["RazaoSocial"].ToString()) ? null : reader["RazaoSocial"].ToString();
                            property.InscricaoEstadual = string.IsNullOrEmpty(reader["InscricaoEstadual"].ToString()) ? null : reader["InscricaoEstadual"].ToString();
                            property.OwnerName = string.IsNullOrEmpty(reader["OwnerName"].ToString()) ? null : reader["OwnerName"].ToString();
                            property.Email = string.IsNullOrEmpty(reader["Email"].ToString()) ? null : reader["Email"].ToString();
                            property.Timezone = string.IsNullOrEmpty(reader["Timezone"].ToString()) ? null : reader["Timezone"].ToString();

                            Models.Account account = new Models.Account();
                            account.Id = string.IsNullOrEmpty(reader["AccountId"].ToString()) ? 0 : Convert.ToInt64(reader["AccountId"].ToString());
                            property.Account = account;

                            // Only the georeferencing id is kept; no coordinates are selected.
                            long georeferencingId = string.IsNullOrEmpty(reader["GeoreferencingId"].ToString()) ? 0 : Convert.ToInt64(reader["GeoreferencingId"].ToString());
                            if (georeferencingId > 0)
                            {
                                Models.Georeferencing georeferencing = new Models.Georeferencing();
                                georeferencing.Id = georeferencingId;
                                property.Georeferencing = georeferencing;
                            }
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar obter Propriedade", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Property GetByName(string name, int accountId)");
            _logger.LogDebug("return: [{0}]", property);
            return property;
        }
        
        /// <summary>
        /// Returns the stored property type for an id. When no row matches, it returns Livestock.
        /// When the column is NULL, it returns the enum value cast from 0. The cast accepts any
        /// stored integer, even one with no named enum member.
        /// </summary>
        public PropertyTypeEnum GetPropertyTypeById(long id)
        {
            _logger.LogDebug("enter in: PropertyTypeEnum GetPropertyTypeById(long Id)");
            _logger.LogDebug("propertyId: [{0}]", id);

            // Livestock is the default, returned when the id is not found.
            PropertyTypeEnum propertyType = PropertyTypeEnum.Livestock;

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand query = conn.CreateCommand())
                    {
                        var sql = new System.Text.StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("	\"Id\" ");
                        sql.AppendLine("	,\"PropertyType\" ");
                        sql.AppendLine("FROM public.\"Property\" ");
                        sql.AppendLine("WHERE \"Id\" = @PropertyId ");

                        query.CommandText = sql.ToString();
                        query.Parameters.AddWithValue("PropertyId", id);

                        NpgsqlDataReader reader = query.ExecuteReader();

                        // Id is unique in the filter, so at most one assignment is expected;
                        // further rows would overwrite it.
                        while (reader.Read())
                        {
                            // A NULL PropertyType maps to 0 before the cast, so that value, not
                            // Livestock, is returned for an existing row with no type.
                            propertyType = (PropertyTypeEnum)(string.IsNullOrEmpty(reader["PropertyType"].ToString()) ? 0 : Convert.ToInt32(reader["PropertyType"].ToString()));
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar obter o tipo da propriedade", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: PropertyTypeEnum GetPropertyTypeById(long propertyId)");
            _logger.LogDebug("return: [{0}]", propertyType);
            return propertyType;
        }

        /// <summary>
        /// Returns one page of the account's properties whose Name, CNPJ, RazaoSocial,
        /// InscricaoEstadual or OwnerName contains the search text, ordered by name. Properties
        /// that have any animals or areas are marked Locked. Timezone and georeferencing are not
        /// read. Count uses the same filter to report the total number of matches.
        /// </summary>
        public ICollection<Models.Property> List(string search, int limit, long offset, long accountId)
        {
            _logger.LogDebug("enter in: ICollection<Property> List(string search, int limit, long offset, long accountId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);
            _logger.LogDebug("accountId: [{0}]", accountId);

            ICollection<Models.Property> properties = new List<Models.Property>();

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand query = conn.CreateCommand())
                    {
                        var sql = new System.Text.StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("	p.\"Id\" ");
                        sql.AppendLine("	,p.\"Name\" ");
                        sql.AppendLine("	,p.\"TotalArea\" ");
                        sql.AppendLine("	,p.\"CNPJ\" ");
                        sql.AppendLine("	,p.\"RazaoSocial\" ");
                        sql.AppendLine("	,p.\"InscricaoEstadual\" ");
                        sql.AppendLine("	,p.\"OwnerName\" ");
                        sql.AppendLine("	,p.\"AccountId\" ");
                        sql.AppendLine("	,p.\"GeoreferencingId\" ");
                        sql.AppendLine("	,p.\"Email\" ");
                        // Joining both Animal and Area multiplies rows, so each count is the
                        // product of both. For example, 3 animals and 2 areas give 6 joined rows,
                        // and both counts report 6. The code only tests whether a count is above
                        // 0, so the inflated values do not change the result.
                        sql.AppendLine("	,COUNT(a.\"Id\") countAnimal ");
                        sql.AppendLine("	,COUNT(ar.\"Id\") countArea ");
                        sql.AppendLine("FROM public.\"Property\" p ");
                        sql.AppendLine("LEFT JOIN public.\"Animal\" a ");
                        sql.AppendLine("   ON a.\"PropertyId\" = p.\"Id\" ");
                        sql.AppendLine("LEFT JOIN public.\"Area\" ar ");
                        sql.AppendLine("   ON ar.\"PropertyId\" = p.\"Id\" ");
                        // The parentheses group the five ORs so the account condition applies to
                        // all of them. Without them, AND would bind only to the last OR term and
                        // other accounts' rows could match. A NULL column never satisfies LIKE, so
                        // it simply does not contribute a match.
                        sql.AppendLine("WHERE (LOWER(p.\"Name\") LIKE LOWER(@search) ");
                        sql.AppendLine("	OR LOWER(p.\"CNPJ\") LIKE LOWER(@search) ");
                        sql.AppendLine("	OR LOWER(p.\"RazaoSocial\") LIKE LOWER(@search) ");
                        sql.AppendLine("	OR LOWER(p.\"InscricaoEstadual\") LIKE LOWER(@search) ");
                        sql.AppendLine("	OR LOWER(p.\"OwnerName\") LIKE LOWER(@search)) ");
                        sql.AppendLine("	AND p.\"AccountId\" = @accountId ");
                        // The GROUP BY lists every selected property column, so there is one
                        // result row per property and COUNT aggregates that property's joined
                        // animal and area rows.
                        sql.AppendLine("GROUP BY ");
                        sql.AppendLine("	p.\"Id\" ");
                        sql.AppendLine("	,p.\"Name\" ");
                        sql.AppendLine("	,p.\"TotalArea\" ");
                        sql.AppendLine("	,p.\"CNPJ\" ");
                        sql.AppendLine("	,p.\"RazaoSocial\" ");
                        sql.AppendLine("	,p.\"InscricaoEstadual\" ");
                        sql.AppendLine("	,p.\"OwnerName\" ");
                        sql.AppendLine("	,p.\"AccountId\" ");
                        sql.AppendLine("	,p.\"GeoreferencingId\" ");
                        sql.AppendLine("	,p.\"Email\" ");
                        sql.AppendLine("ORDER BY p.\"Name\" ASC ");
                        // LIMIT gives the page size and OFFSET the rows to skip. For example,
                        // limit 10 with offset 20 returns results 21 through 30 in name order.
                        sql.AppendLine("LIMIT @limit OFFSET @offset ");

                        query.CommandText = sql.ToString();
                        query.Parameters.AddWithValue("limit", limit);
                        query.Parameters.AddWithValue("offset", offset);
                        // The search text is passed through ValidateSearch and then wrapped in %
                        // on both sides, so it is matched as a substring anywhere in each column.
                        // For example, "sol" would match a name containing "Solar".
                        query.Parameters.AddWithValue("search", string.Format("%{0}%", ValidateSearch(search)));
                        query.Parameters.AddWithValue("accountId", accountId);

                        NpgsqlDataReader reader = query.ExecuteReader();

                        while (reader.Read())
                        {
                            Models.Property property = new Models.Property();
                            property.Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString());
                            property.Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString();
                            property.TotalArea = string.IsNullOrEmpty(reader["TotalArea"].ToString()) ? 0 : Convert.ToDouble(reader["TotalArea"].ToString());
                            property.CNPJ = string.IsNullOrEmpty(reader["CNPJ"].ToString()) ? null : reader["CNPJ"].ToString();
                            property.RazaoSocial = string.IsNullOrEmpty(reader["RazaoSocial"].ToString()) ? null : reader["RazaoSocial"].ToString();
                            property.InscricaoEstadual = string.IsNullOrEmpty(reader["InscricaoEstadual"].ToString()) ? null : reader["InscricaoEstadual"].ToString();
                            property.OwnerName = string.IsNullOrEmpty(reader["OwnerName"].ToString()) ? null : reader["OwnerName"].ToString();
                            property.Email = string.IsNullOrEmpty(reader["Email"].ToString()) ? null : reader["Email"].ToString();

                            Models.Account account = new Models.Account();
                            account.Id = string.IsNullOrEmpty(reader["AccountId"].ToString()) ? 0 : Convert.ToInt64(reader["AccountId"].ToString());
                            property.Account = account;

                            // A property with no animals and no areas still yields one joined row
                            // with NULL ids, and COUNT of NULLs is 0, so both counts are 0.
                            long animalCount = string.IsNullOrEmpty(reader["countAnimal"].ToString()) ? 0 : Convert.ToInt64(reader["countAnimal"].ToString());
                            long areaCount = string.IsNullOrEmpty(reader["countArea"].ToString()) ? 0 : Convert.ToInt64(reader["countArea"].ToString());

                            // Locked is only ever set to true here. A property with neither
                            // animals nor areas keeps the model's default value.
                            if(animalCount > 0 || areaCount > 0)
                            {
                                property.Locked = true;
                            }

                            properties.Add(property);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar listar Propriedade. ", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<Property> List(string search, int limit, long offset, long accountId)");
            _logger.LogDebug("return: [{0}]", properties);
            return properties;
        }

        /// <summary>
        /// Returns id, name and animal total for every row of the vw_property view that belongs to
        /// the given user, ordered by name. The result is empty when the user has none. It runs the
        /// same query as GetAllDTO but builds domain models instead of DTOs.
        /// </summary>
        public ICollection<Models.Property> GetAll(long userId)
        {
            _logger.LogDebug("enter in: ICollection<Property> GetAll(long userId)");
            _logger.LogDebug("userId: [{0}]", userId);

            ICollection<Models.Property> properties = new List<Models.Property>();

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand query = conn.CreateCommand())
                    {
                        var sql = new System.Text.StringBuilder("SELECT  ");
                        sql.AppendLine("    p.\"Id\" ");
                        sql.AppendLine("   ,p.\"Name\" ");
                        sql.AppendLine("   ,p.\"TotalAnimals\" ");
                        sql.AppendLine("FROM public.\"vw_property\" p ");
                        sql.AppendLine("WHERE p.\"UserId\" = @userId ");
                        sql.AppendLine("ORDER BY p.\"Name\" ASC");

                        // Parameters are bound at execution, so adding one before CommandText is
                        // set works the same as after.
                        query.Parameters.AddWithValue("userId", userId);
                        query.CommandText = sql.ToString();
                        NpgsqlDataReader reader = query.ExecuteReader();

                        Models.Property property = null;
                        while (reader.Read())
                        {
                            // AnimalsQtd is kept as the view's text with no conversion, so a NULL
                            // total becomes an empty string rather than 0.
                            property = new Models.Property
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString(),
                                AnimalsQtd = reader["TotalAnimals"].ToString()
                            };

                            properties.Add(property);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar listar Propriedade", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit:  ICollection<Property> GetAll(long accountId, string username)");
            _logger.LogDebug("return: [{0}]", properties);
            return properties;
        }

        /// <summary>
        /// Runs the same view query as GetAll for one user, but fills PropertyDTO objects, with the
        /// same ordering and the same text handling of TotalAnimals.
        /// </summary>
        public ICollection<PropertyDTO> GetAllDTO(long userId)
        {
            _logger.LogDebug("enter in: ICollection<PropertyDTO> GetAllDTO(long userId)");
            _logger.LogDebug("userId: [{0}]", userId);

            ICollection<PropertyDTO> properties = new List<PropertyDTO>();

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand query = conn.CreateCommand())
                    {
                        var sql = new System.Text.StringBuilder("SELECT  ");
                        sql.AppendLine("    p.\"Id\" ");
                        sql.AppendLine("   ,p.\"Name\" ");
                        sql.AppendLine("   ,p.\"TotalAnimals\" ");
                        sql.AppendLine("FROM public.\"vw_property\" p ");
                        sql.AppendLine("WHERE p.\"UserId\" = @userId ");
                        sql.AppendLine("ORDER BY p.\"Name\" ASC");

                        query.Parameters.AddWithValue("userId", userId);
                        query.CommandText = sql.ToString();
                        NpgsqlDataReader reader = query.ExecuteReader();

                        PropertyDTO property = null;
                        while (reader.Read())
                        {
                            // As in GetAll, a NULL name becomes null and a NULL TotalAnimals
                            // becomes an empty string.
                            property = new PropertyDTO
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString(),
                                AnimalsQtd = reader["TotalAnimals"].ToString()
                            };

                            properties.Add(property);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar listar Propriedade", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit:  ICollection<Property> GetAllDTO(long userId)");
            _logger.LogDebug("return: [{0}]", properties);
            return properties;
        }

        /// <summary>
        /// Returns the stored UTC offset for a property. It returns 0 when the id is missing, when
        /// the column is NULL, or when the stored offset really is 0, so callers cannot tell these
        /// cases apart.
        /// </summary>
        public short GetOffsetUTCById(long id)
        {
            _logger.LogDebug("enter in: int GetOffsetUTCById(long id)");
            _logger.LogDebug("id: [{0}]", id);

            short offsetUTC = 0;

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand query = conn.CreateCommand())
                    {
                        var sql = new System.Text.StringBuilder("SELECT ");
                        sql.AppendLine("   p.\"OffsetUTC\" ");
                        sql.AppendLine("FROM public.\"Property\" p ");
                        sql.AppendLine("WHERE p.\"Id\" = @Id ");
                        query.CommandText = sql.ToString();
                        query.Parameters.AddWithValue("Id", id);

                        NpgsqlDataReader reader = query.ExecuteReader();
                        if (reader.Read())
                        {
                            // Convert.ToInt16 throws OverflowException for stored values outside
                            // -32768 to 32767; any value inside that range is returned unchanged.
                            offsetUTC = string.IsNullOrEmpty(reader["OffsetUTC"].ToString()) ? (short)0 : Convert.ToInt16(reader["OffsetUTC"].ToString());
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar obter o offset da Propriedade", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: int GetOffsetUTCById(long id)");
            _logger.LogDebug("return: [{0}]", offsetUTC);
            return offsetUTC;
        }

        /// <summary>
        /// Returns a property's name. There are three outcomes: an empty string when no row
        /// matches, null when the row exists but its name is NULL or empty, and the name otherwise.
        /// </summary>
        public string GetNameById(long id)
        {
            _logger.LogDebug("enter in: string GetNameById(long id)");
            _logger.LogDebug("id: [{0}]", id);

            // The empty string is returned only for a missing id, because an existing row replaces
            // it either with a name or with null.
            string name = "";

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand query = conn.CreateCommand())
                    {
                        var sql = new System.Text.StringBuilder("SELECT ");
                        sql.AppendLine("   p.\"Name\" ");
                        sql.AppendLine("FROM public.\"Property\" p ");
                        sql.AppendLine("WHERE p.\"Id\" = @Id ");
                        query.CommandText = sql.ToString();
                        query.Parameters.AddWithValue("Id", id);

                        NpgsqlDataReader reader = query.ExecuteReader();
                        if (reader.Read())
                        {
                            name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString();
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar obter o nome da Propriedade", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: string GetNameById(long id)");
            _logger.LogDebug("return: [{0}]", name);
            return name;
        }

        /// <summary>
        /// Loads a property's georeferencing and parses its coordinates. It returns null when the
        /// property id is not found. For a property with no georeferencing, it returns an object
        /// with Id 0 and no coordinates, so callers must check Id rather than null alone.
        /// </summary>
        public Models.Georeferencing GetGeoreferencingById(long id)
        {
            _logger.LogDebug("enter in: Georeferencing GetGeoreferencingById(long id)");
            _logger.LogDebug("id: [{0}]", id);

            Models.Georeferencing georeferencing = null;

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand query = conn.CreateCommand())
                    {
                        var sql = new System.Text.StringBuilder("SELECT ");
                        sql.AppendLine("   p.\"GeoreferencingId\" ");
                        sql.AppendLine("	,g.\"Coordinates\" ");
                        sql.AppendLine("FROM public.\"Property\" p ");
                        // The LEFT JOIN keeps the property row when GeoreferencingId is NULL or
                        // points to nothing, which is what produces the Id 0 object described
                        // above.
                        sql.AppendLine("LEFT JOIN public.\"Georeferencing\" g ");
                        sql.AppendLine("   ON p.\"GeoreferencingId\" = g.\"Id\" ");
                        sql.AppendLine("WHERE p.\"Id\" = @Id ");
                        query.CommandText = sql.ToString();
                        query.Parameters.AddWithValue("Id", id);

                        NpgsqlDataReader reader = query.ExecuteReader();
                        while (reader.Read())
                        {
                            georeferencing = new Models.Georeferencing();
                            georeferencing.Id = string.IsNullOrEmpty(reader["GeoreferencingId"].ToString()) ? 0 : Convert.ToInt64(reader["GeoreferencingId"].ToString());

                            // Coordinates are read only for a positive id. Text is parsed into a
                            // Polygon only when it is non-empty, leaving CoordinatesLine and
                            // Coordinates unset otherwise.
                            if (georeferencing.Id > 0)
                            {
                                georeferencing.CoordinatesLine = string.IsNullOrEmpty(reader["Coordinates"].ToString()) ? null : reader["Coordinates"].ToString();
                                if (georeferencing.CoordinatesLine != null)
                                {
                                    georeferencing.Coordinates = new Models.Polygon(georeferencing.CoordinatesLine);
                                }
                            }
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar as coordenadas da Propriedade", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Georeferencing GetGeoreferencingById(long id)");
            _logger.LogDebug("return: [{0}]", georeferencing);
            return georeferencing;
        }

        /// <summary>
        /// Counts the account's properties that match the search, using the same five-column
        /// substring filter as List, so the total lines up with List's pages. If either filter is
        /// changed, the other must change with it. There are no joins, so each property is counted
        /// once.
        /// </summary>
        public int Count(string search, long accountId)
        {
            _logger.LogDebug("enter in: int Count(string search, long accountId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("accountId: [{0}]", accountId);

            int count = 0;

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand query = conn.CreateCommand())
                    {
                        var sql = new System.Text.StringBuilder();
                        sql.AppendLine("SELECT ");
                        // COUNT(*) always returns exactly one row, 0 when nothing matches, so the
                        // empty check below covers a case that does not arise from this query.
                        sql.AppendLine("	COUNT(*) countProperty ");
                        sql.AppendLine("FROM public.\"Property\" p ");
                        sql.AppendLine("WHERE (LOWER(p.\"Name\") LIKE LOWER(@search) ");
                        sql.AppendLine("	OR LOWER(p.\"CNPJ\") LIKE LOWER(@search) ");
                        sql.AppendLine("	OR LOWER(p.\"RazaoSocial\") LIKE LOWER(@search) ");
                        sql.AppendLine("	OR LOWER(p.\"InscricaoEstadual\") LIKE LOWER(@search) ");
                        sql.AppendLine("	OR LOWER(p.\"OwnerName\") LIKE LOWER(@search)) ");
                        sql.AppendLine("	AND p.\"AccountId\" = @accountId ");

                        query.CommandText = sql.ToString();
                        // The search is wrapped exactly as in List, so both methods see the same
                        // pattern for the same input.
                        query.Parameters.AddWithValue("search", string.Format("%{0}%", ValidateSearch(search)));
                        query.Parameters.AddWithValue("accountId", accountId);

                        NpgsqlDataReader reader = query.ExecuteReader();

                        if (reader.Read())
                        {
                            // COUNT returns a bigint, and Convert.ToInt32 narrows it to the int
                            // the method returns.
                            count = string.IsNullOrEmpty(reader["countProperty"].ToString()) ? 0 : Convert.ToInt32(reader["countProperty"].ToString());
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar listar Propriedade", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: int Count(string search, long accountId)");
            _logger.LogDebug("return: [{0}]", count);
            return count;
        }
    }
}
