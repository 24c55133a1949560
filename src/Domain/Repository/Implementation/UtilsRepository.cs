/*
 * Writes Address rows through a connection the caller provides and opens transactions for callers.
 * CreateAddress inserts an address, reads back its generated id, and then points a Property and/or
 * a CustomerSupplier at it when their ids are set. UpdateAddress rewrites an existing row by
 * AddressId. Both wrap PostgresException in RepositoryException, while other exceptions pass
 * through unchanged. Neither method opens, commits or closes anything, so the caller's connection
 * and transaction decide atomicity.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Npgsql;
using System;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    public class UtilsRepository : NpgsqlBaseRepository
    {
        /// <summary>
        /// Runs up to three commands on conn in order: insert, link the Property, link the
        /// CustomerSupplier. The address passed in is returned with AddressId filled.
        /// </summary>
        public static Address CreateAddress(Address address, NpgsqlConnection conn)
        {
            try
            {
                using (NpgsqlCommand cmd = conn.CreateCommand())
                {
                    var sql = new StringBuilder();

                    sql.AppendLine("INSERT INTO public.\"Address\" (");
                    sql.AppendLine("           \"Street\" , \"Number\" ");
                    sql.AppendLine("           ,\"CityId\" , \"Complement\" ");
                    sql.AppendLine(") VALUES (");
                    sql.AppendLine("           @Street, @Number, @CityId, @Complement ");
                    // lastval() returns the most recent sequence value in this session, so the
                    // same connection must run the insert and this select for the id to be the new
                    // row's.
                    sql.AppendLine("); SELECT lastval(); ");

                    cmd.CommandText = sql.ToString();

                    cmd.Parameters.AddWithValue("Street", address.Street);

                    // A missing Number is sent as DBNull, so the column is stored as SQL NULL.
                    if (address.Number.HasValue)
                    {
                        cmd.Parameters.AddWithValue("Number", address.Number.Value);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("Number", DBNull.Value);
                    }

                    cmd.Parameters.AddWithValue("CityId", address.CityId);

                    // Both null and "" are stored as NULL here, unlike UpdateAddress, which stores
                    // "" for either.
                    if (!string.IsNullOrEmpty(address.Complement))
                    {
                        cmd.Parameters.AddWithValue("Complement", address.Complement);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("Complement", DBNull.Value);
                    }

                    // The scalar is the lastval() result, cast directly to long.
                    address.AddressId = (long)cmd.ExecuteScalar();
                }

                // The linking updates run only after AddressId is known; both run when PropertyId
                // and CustomerSupplierId are both set.
                if (address.PropertyId != null)
                {
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();

                        sql.AppendLine("UPDATE public.\"Property\" ");
                        sql.AppendLine("SET \"AddressId\" = @AddressId ");
                        sql.AppendLine("WHERE \"Id\" = @Id");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("AddressId", address.AddressId);
                        cmd.Parameters.AddWithValue("Id", address.PropertyId.Value);

                        cmd.ExecuteScalar();
                    }
                }

                if (address.CustomerSupplierId != null)
                {
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();

                        sql.AppendLine("UPDATE public.\"CustomerSupplier\" ");
                        sql.AppendLine("SET \"AddressId\" = @AddressId ");
                        sql.AppendLine("WHERE \"Id\" = @Id");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("AddressId", address.AddressId);
                        cmd.Parameters.AddWithValue("Id", address.CustomerSupplierId.Value);

                        cmd.ExecuteScalar();
                    }
                }

            }
            catch (PostgresException exception)
            {
                throw new RepositoryException("Erro ao tentar criar Address", exception);
            }

            return address;
        }

        /// <summary>
        /// Updates every column of the row whose Id equals address.AddressId and returns the same
        /// object. If no row matches, nothing changes and no error is raised.
        /// </summary>
        public static Address UpdateAddress(Address address, NpgsqlConnection conn)
        {
            try
            {
                using (NpgsqlCommand cmd = conn.CreateCommand())
                {
                    var sql = new StringBuilder();

                    sql.AppendLine("UPDATE public.\"Address\" ");
                    sql.AppendLine("SET \"Street\" = @Street , \"Number\" = @Number, \"CityId\" = @CityId , \"Complement\" = @Complement ");
                    sql.AppendLine("WHERE \"Id\" = @Id ");

                    cmd.CommandText = sql.ToString();

                    cmd.Parameters.AddWithValue("Street", address.Street);
                    cmd.Parameters.AddWithValue("Number", address.Number.HasValue ? (object)address.Number.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("CityId", address.CityId);
                    // An empty or null Complement is written as "" here, not NULL.
                    cmd.Parameters.AddWithValue("Complement", string.IsNullOrEmpty(address.Complement) ? "" : address.Complement);

                    cmd.Parameters.AddWithValue("Id", address.AddressId);

                    cmd.ExecuteNonQuery();
                }

            }
            catch (PostgresException exception)
            {
                throw new RepositoryException("Erro ao tentar atualizar Address", exception);
            }

            return address;
        }

        /// <summary>
        /// Opens a new connection from the "WorkFlow" connection string and starts a transaction on
        /// it. The caller reaches the connection through the transaction and handles commit,
        /// rollback and disposal.
        /// </summary>
        public NpgsqlTransaction ReturnTransaction()
        {
            var conn = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            conn.Open();
            {
                return conn.BeginTransaction(); ;
            }
        }

    }
}
