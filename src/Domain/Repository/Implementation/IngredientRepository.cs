/*
 * Stores and reads Ingredient rows in PostgreSQL, with every query scoped to an account except
 * Update and Delete, which select the row by Id alone. Every method opens its own NpgsqlConnection
 * from the "WorkFlow" connection string, builds its SQL text with a StringBuilder and binds values
 * as named parameters. It hands the connection to CloseResources in finally before the using block
 * disposes it. Read methods map columns through ToString, so database nulls become 0 or null. Only
 * PostgresException is caught; it is rethrown as RepositoryException with the server error kept as
 * the inner exception, and other failures surface unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// Relies on NpgsqlBaseRepository for GetConnectionString, CloseResources and ValidateSearch,
    /// and implements IIngredientRepository. Apart from the logger it keeps no state between calls,
    /// because each method builds and releases its own connection and command.
    /// </summary>
    public class IngredientRepository : NpgsqlBaseRepository, IIngredientRepository
    {
        #region Properties

        private readonly ILogger _logger;

        #endregion

        #region Constructor

        /// <summary>
        /// The logger arrives typed for this class, so its log category names IngredientRepository,
        /// and it is kept in the plain ILogger field.
        /// </summary>
        public IngredientRepository(ILogger<IngredientRepository> logger)
        {
            _logger = logger;
        }

        #endregion
        #region Methods
        /// <summary>
        /// Inserts the ingredient's name and owning account, writes the new key back into the same
        /// object, and returns that object rather than a copy. ingredient.Account must be set,
        /// because Account.Id is read while the parameters are bound. A null Account throws
        /// NullReferenceException, which is not wrapped as RepositoryException.
        /// </summary>
        public Ingredient Create(Ingredient ingredient)
        {
            _logger.LogDebug("enter in: Ingredient Create(Ingredient ingredient)");
            _logger.LogDebug("ingredient: [{0}]", ingredient);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("INSERT INTO public.\"Ingredient\" ");
                        sql.AppendLine("           (\"Name\" ");
                        sql.AppendLine("           ,\"AccountId\") ");
                        sql.AppendLine("VALUES ");
                        sql.AppendLine("           (@Name ");
                        sql.AppendLine("           ,@AccountId); ");
                        // lastval() returns the most recent value any sequence produced in this
                        // session. Sending it in the same command as the INSERT keeps it on the
                        // same session, so it reads the value the insert just drew.
                        sql.AppendLine("SELECT lastval(); ");

                        command.CommandText = sql.ToString();

                        command.Parameters.AddWithValue("Name", ingredient.Name);
                        command.Parameters.AddWithValue("AccountId", ingredient.Account.Id);

                        // ExecuteScalar yields the first column of the first row, which here is
                        // the lastval() result. lastval is bigint, so the boxed value unboxes
                        // directly to long. An insert rejected by the server surfaces at this call
                        // as PostgresException.
                        ingredient.Id = (long)command.ExecuteScalar();
                    }
                }
                catch (PostgresException pe)
                {
                    // Only errors reported by the server arrive as PostgresException. A failed
                    // Open or a timeout raises a different Npgsql exception and passes through
                    // without being wrapped.
                    throw new RepositoryException("Erro ao tentar criar Ingredient", pe);
                }
                finally
                {
                    // finally runs both after success and after the rethrow, so the connection
                    // reaches CloseResources on every path before using disposes it.
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Ingredient Create(Ingredient ingredient)");
            _logger.LogDebug("return: [{0}]", ingredient);

            return ingredient;
        }

        /// <summary>
        /// Overwrites Name and AccountId of the row whose Id equals ingredient.Id, and returns the
        /// same object unchanged. The WHERE clause uses only Id, so this call can move an
        /// ingredient to another account. The count of changed rows is not checked, so an Id with
        /// no row leaves the table as it was and still returns normally.
        /// </summary>
        public Ingredient Update(Ingredient ingredient)
        {
            _logger.LogDebug("enter in: Ingredient Update(Ingredient ingredient)");
            _logger.LogDebug("ingredient: [{0}]", ingredient);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("UPDATE public.\"Ingredient\" ");
                        sql.AppendLine("		SET \"Name\" = @Name ");
                        sql.AppendLine("		,\"AccountId\" = @AccountId ");
                        sql.AppendLine("WHERE \"Id\" = @Id");

                        command.CommandText = sql.ToString();

                        command.Parameters.AddWithValue("Id", ingredient.Id);
                        command.Parameters.AddWithValue("Name", ingredient.Name);
                        command.Parameters.AddWithValue("AccountId", ingredient.Account.Id);

                        command.ExecuteScalar();
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao tentar atualizar Ingredient", pe);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Ingredient Update(Ingredient ingredient)");
            _logger.LogDebug("return: [{0}]", ingredient);

            return ingredient;
        }

        /// <summary>
        /// Returns the ingredient only when both its Id and its AccountId match, so an id owned by
        /// another account yields null just as a missing one does. If several rows matched, each
        /// Read would replace the previous object and the last row read would win.
        /// </summary>
        public Ingredient GetById(long id, long accountId)
        {
            _logger.LogDebug("enter in: Ingredient GetById(long id, long accountId)");
            _logger.LogDebug("id: [{0}]", id);

            Ingredient ingredient = null;

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		\"Id\" ");
                        sql.AppendLine("		,\"Name\" ");
                        sql.AppendLine("		,\"AccountId\" ");
                        sql.AppendLine("FROM public.\"Ingredient\" ");
                        sql.AppendLine("WHERE \"Id\" = @id ");
                        sql.AppendLine("AND \"AccountId\" = @accountId ");

                        command.CommandText = sql.ToString();
                        command.Parameters.AddWithValue("id", id);
                        command.Parameters.AddWithValue("accountId", accountId);

                        var reader = command.ExecuteReader(CommandBehavior.Default);

                        while (reader.Read())
                        {
                            // A database null reads back as DBNull, whose ToString is empty, so
                            // null columns map to 0 for numbers and to null for Name. Id goes
                            // through Convert.ToInt64, while AccountId goes through
                            // Convert.ToInt32 and must fit in an int. Account gets only its Id
                            // filled.
                            ingredient = new Ingredient
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString(),
                                Account = new Account()
                                {
                                    Id = string.IsNullOrEmpty(reader["AccountId"].ToString()) ? 0 : Convert.ToInt32(reader["AccountId"].ToString()),
                                }
                            };
                        }
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao tentar obter Ingredient", pe);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Ingredient GetById(long id, long accountId)");
            _logger.LogDebug("return: [{0}]", ingredient);

            return ingredient;
        }

        /// <summary>
        /// Matches with LIKE after lowering both sides, so a name without wildcards is a
        /// case-insensitive equality: "Salt" finds "salt". The name is bound as the pattern itself,
        /// so any % or _ inside it acts as a wildcard and several rows can then match. In that case
        /// the last row read is returned, and no match yields null.
        /// </summary>
        public Ingredient GetByName(string name, long accountId)
        {
            _logger.LogDebug("enter in: Ingredient GetByName(string name, long accountId)");
            _logger.LogDebug("name: [{0}]", name);

            Ingredient ingredient = null;

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		\"Id\" ");
                        sql.AppendLine("		,\"Name\" ");
                        sql.AppendLine("		,\"AccountId\" ");
                        sql.AppendLine("FROM public.\"Ingredient\" ");
                        sql.AppendLine("WHERE LOWER(\"Name\") LIKE LOWER(@name) ");
                        sql.AppendLine("AND \"AccountId\" = @accountId ");

                        command.CommandText = sql.ToString();
                        command.Parameters.AddWithValue("name", name);
                        command.Parameters.AddWithValue("accountId", accountId);

                        var reader = command.ExecuteReader(CommandBehavior.Default);

                        while (reader.Read())
                        {
                            ingredient = new Ingredient
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString(),
                                Account = new Account()
                                {
                                    Id = string.IsNullOrEmpty(reader["AccountId"].ToString()) ? 0 : Convert.ToInt32(reader["AccountId"].ToString()),
                                }
                            };
                        }
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao tentar obter Ingredient", pe);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Ingredient GetByName(string name, long accountId)");
            _logger.LogDebug("return: [{0}]", ingredient);

            return ingredient;
        }

        /// <summary>
        /// Loads every ingredient of the account, ordered by Name, into a new list. An account with
        /// no ingredients gives an empty list rather than null.
        /// </summary>
        public ICollection<Ingredient> GetAll(long accountId)
        {
            _logger.LogDebug("enter in: ICollection<Ingredient> GetAll(long accountId)");
            _logger.LogDebug("accountId: [{0}]", accountId);

            ICollection<Ingredient> ingredients = new List<Ingredient>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		\"Id\" ");
                        sql.AppendLine("		,\"Name\" ");
                        sql.AppendLine("		,\"AccountId\" ");
                        sql.AppendLine("FROM public.\"Ingredient\" ");
                        sql.AppendLine("WHERE \"AccountId\" = @accountId ");
                        sql.AppendLine("ORDER BY  \"Name\" ");

                        command.CommandText = sql.ToString();
                        command.Parameters.AddWithValue("accountId", accountId);

                        var reader = command.ExecuteReader(CommandBehavior.Default);

                        while (reader.Read())
                        {
                            var ingredient = new Ingredient
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString(),
                                Account = new Account()
                                {
                                    Id = string.IsNullOrEmpty(reader["AccountId"].ToString()) ? 0 : Convert.ToInt32(reader["AccountId"].ToString()),
                                }
                            };

                            ingredients.Add(ingredient);
                        }
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao tentar obter Ingredient", pe);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<Ingredient> GetAll(long accountId)");
            _logger.LogDebug("return: [{0}]", ingredients);

            return ingredients;
        }

        /// <summary>
        /// Returns one page of the account's ingredients whose names contain the search text, and
        /// each item carries the total match count and a Locked flag. Rows come back in name order;
        /// limit caps the page size and offset skips that many matches. Unlike the other reads,
        /// this method does not fill Account on the returned objects.
        /// </summary>
        public ICollection<Ingredient> List(string search, int limit, long offset, long accountId)
        {
            _logger.LogDebug("enter in: ICollection<Ingredient> List(string search, int limit, long offset, long accountId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);

            ICollection<Ingredient> ingredients = new List<Ingredient>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        // The CTE keeps one row per ingredient of the account whose name matches.
                        // The LEFT JOIN keeps ingredients that have no SupplementIngredient rows,
                        // and COUNT of si."Id" counts only rows that really joined, so those
                        // ingredients get 0. ROW_NUMBER then numbers the grouped matches by name,
                        // starting at 1.
                        sql.AppendLine("WITH CTE AS( ");
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		i.\"Id\" ");
                        sql.AppendLine("		,i.\"Name\" ");
                        sql.AppendLine("		,COUNT(si.\"Id\") AS countSupplementIngredient ");
                        sql.AppendLine("		,ROW_NUMBER() OVER(ORDER BY i.\"Name\" ASC) AS Number ");
                        sql.AppendLine("FROM public.\"Ingredient\" i ");
                        sql.AppendLine("INNER JOIN \"Account\" a ");
                        sql.AppendLine("	ON a.\"Id\" = i.\"AccountId\" ");
                        sql.AppendLine("	AND a.\"Id\" = @accountId ");
                        sql.AppendLine("LEFT JOIN \"SupplementIngredient\" si ");
                        sql.AppendLine("	ON si.\"IngredientId\" = i.\"Id\" ");
                        sql.AppendLine("WHERE LOWER(i.\"Name\") LIKE LOWER(@search) ");
                        sql.AppendLine("GROUP BY ");
                        sql.AppendLine("		i.\"Id\" ");
                        sql.AppendLine("		,i.\"Name\" ");
                        sql.AppendLine(") ");
                        // The one-row subquery takes the highest Number, which equals the number
                        // of matches, and the comma join copies it onto every row as TotalRows.
                        // For example, 45 matches give TotalRows 45 on every row of every page.
                        // With no matches the CTE is empty, the join produces nothing, and the
                        // method returns an empty list.
                        sql.AppendLine("SELECT * FROM CTE, ");
                        sql.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        // The outer query orders by name, then Id, so pages follow a stable
                        // order. Example: limit 10, offset 20 asks for matches 21 to 30.
                        sql.AppendLine("ORDER BY \"Name\" ASC, \"Id\" ASC ");
                        sql.AppendLine("LIMIT @limit OFFSET @offset ");

                        command.CommandText = sql.ToString();
                        command.Parameters.AddWithValue("limit", limit);
                        command.Parameters.AddWithValue("offset", offset);
                        // The search text passes through ValidateSearch and is wrapped in %, so it
                        // matches anywhere in the name regardless of case. For example, if
                        // ValidateSearch returns "tom", the pattern is "%tom%" and it finds
                        // "Tomato".
                        command.Parameters.AddWithValue("search", $"%{ValidateSearch(search)}%");
                        command.Parameters.AddWithValue("accountId", accountId);

                        var reader = command.ExecuteReader(CommandBehavior.Default);

                        while (reader.Read())
                        {
                            // Count takes TotalRows, which is the same on every row, so a caller
                            // can read the total from any item on the page to size its paging.
                            var ingredient = new Ingredient
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString(),
                                Count = string.IsNullOrEmpty(reader["TotalRows"].ToString()) ? 0 : Convert.ToInt64(reader["TotalRows"].ToString())
                            };

                            // Locked is set only when at least one SupplementIngredient row refers
                            // to this ingredient; otherwise the flag is left as the initializer
                            // left it.
                            if ((string.IsNullOrEmpty(reader["countSupplementIngredient"].ToString()) ? 0 : Convert.ToInt64(reader["countSupplementIngredient"].ToString())) > 0)
                            {
                                ingredient.Locked = true;
                            }

                            ingredients.Add(ingredient);
                        }
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao tentar listar Ingredient", pe);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<Ingredient> List(string search, int limit, long offset, long accountId)");
            _logger.LogDebug("return: [{0}]", ingredients);

            return ingredients;
        }

        /// <summary>
        /// Removes the row with this Id whatever account owns it. An Id with no matching row
        /// deletes nothing and the method returns normally.
        /// </summary>
        public void Delete(long id)
        {
            _logger.LogDebug("enter in: void Delete(int id)");
            _logger.LogDebug("id: [{0}]", id);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("DELETE FROM public.\"Ingredient\" WHERE \"Id\" = @Id");

                        command.CommandText = sql.ToString();
                        command.Parameters.AddWithValue("Id", id);

                        command.ExecuteScalar();
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao tentar deletar Ingredient", pe);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: void Delete(int id)");
        }

        #endregion
    }
}
