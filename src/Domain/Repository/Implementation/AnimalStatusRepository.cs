/*
 * Stores and reads animal status records in the PostgreSQL AnimalStatus table. Each method opens
 * its own connection from the "WorkFlow" connection string, runs one parameterized statement and
 * closes the connection through CloseResources in a finally block; only PostgresException is
 * caught and rewrapped, so other exceptions reach the caller as they are. Delete never removes a
 * row: it clears Active, which GetAll(true) then filters out. VerifyExist checks whether a label
 * is already taken, ignoring case and the status's own Id, so it can be called before Create or
 * Update, which also turn a unique violation into DuplicateKeyRepositoryException.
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
    /// <summary>
    /// Each method builds and disposes its own connection and command; the only fields are the
    /// injected logger and localizer, so no query state carries over from one call to the next.
    /// </summary>
    public class AnimalStatusRepository : NpgsqlBaseRepository, IAnimalStatusRepository
    {
        readonly ILogger _logger;
        /// <summary>
        /// Translates stored label keys in GetById and GetAll; List and VerifyExist work with the
        /// raw labels instead.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;


        /// <summary>
        /// Both dependencies are stored as given; neither is checked for null.
        /// </summary>
        public AnimalStatusRepository(ILogger<AnimalStatusRepository> logger, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// Cria um Status de Animal.
        /// </summary>
        public AnimalStatus Create(AnimalStatus animalStatus)
        {
            #region Autologer
            _logger.LogDebug("enter in: AnimalStatus Create(AnimalStatus animalStatus)");

            object[] loggingParams =
           {
                    animalStatus,
            };

            _logger.LogDebug($"animalStatus: [{loggingParams[0]}]");
            #endregion
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder commandText = new StringBuilder();
                        // Only Active, Description and Label are written; Id is left for the
                        // database to fill and DefaultValue is not set by this insert.
                        commandText.AppendLine("INSERT INTO public.\"AnimalStatus\" ");
                        commandText.AppendLine("           (\"Active\" ");
                        commandText.AppendLine("           ,\"Description\" ");
                        commandText.AppendLine("           ,\"Label\")  ");
                        commandText.AppendLine("VALUES ");
                        commandText.AppendLine("           (@Active ");
                        commandText.AppendLine("           ,@Description ");
                        commandText.AppendLine("           ,@Label);  ");
                        // lastval() returns the value most recently produced by a sequence in this
                        // session, which is the new Id when Id is filled from a sequence; running
                        // it in the same command keeps it on the same connection as the insert.
                        commandText.AppendLine("SELECT lastval(); ");

                        command.CommandText = commandText.ToString();
                        // Active gets an explicit Boolean type, while Description and Label get
                        // their database type inferred from the .NET value.
                        command.Parameters.Add("Active", NpgsqlTypes.NpgsqlDbType.Boolean).Value = animalStatus.Active;
                        command.Parameters.AddWithValue("Description", animalStatus.Description);
                        command.Parameters.AddWithValue("Label", animalStatus.Label);

                        // The new id is written back into the argument, and that same instance is
                        // returned, so callers see the Id on the object they passed in.
                        animalStatus.Id = (Int64)command.ExecuteScalar();
                    }
                }
                catch (PostgresException e)
                {
                    // 23505 is the PostgreSQL unique_violation code, so a value already held under
                    // a unique constraint becomes DuplicateKeyRepositoryException; every other
                    // database error becomes RepositoryException.
                    if (e.SqlState == "23505")
                    {
                        throw new DuplicateKeyRepositoryException("Status j&#225; existente!", e);
                    }
                    throw new RepositoryException("Erro ao tentar criar AnimalStatus", e);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            #region Autologger
            _logger.LogDebug("exit: AnimalStatus Create(AnimalStatus animalStatus)");
            _logger.LogDebug($"return: [{animalStatus}]");
            #endregion

            return animalStatus;
        }

        /// <summary>
        /// Atualiza um Status de Animal.
        /// </summary>
        public AnimalStatus Update(AnimalStatus animalStatus)
        {
            #region Autologer
            _logger.LogDebug("enter in: AnimalStatus Update(AnimalStatus animalStatus)");

            object[] loggingParams =
           {
                    animalStatus,
            };

            _logger.LogDebug($"animalStatus: [{loggingParams[0]}]");
            #endregion
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder commandText = new StringBuilder();
                        // Active, Description and Label are all overwritten from the argument;
                        // DefaultValue is left as stored.
                        commandText.AppendLine("UPDATE public.\"AnimalStatus\" ");
                        commandText.AppendLine("		SET \"Active\" = @Active ");
                        commandText.AppendLine("		,\"Description\" = @Description ");
                        commandText.AppendLine("		,\"Label\" = @Label ");
                        commandText.AppendLine("WHERE \"Id\" = @Id");

                        command.CommandText = commandText.ToString();

                        command.Parameters.AddWithValue("Id", animalStatus.Id);
                        command.Parameters.Add("Active", NpgsqlTypes.NpgsqlDbType.Boolean).Value = animalStatus.Active;
                        command.Parameters.AddWithValue("Description", animalStatus.Description);
                        command.Parameters.AddWithValue("Label", animalStatus.Label);


                        // ExecuteScalar only runs the statement here; no affected-row count is
                        // checked, so an Id that matches no row changes nothing and raises no
                        // error.
                        command.ExecuteScalar();
                    }
                }
                catch (PostgresException e)
                {
                    if (e.SqlState == "23505")
                    {
                        throw new DuplicateKeyRepositoryException("Status j&#225; existente!", e);
                    }
                    throw new RepositoryException("Erro ao tentar atualizar AnimalStatus", e);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            #region Autologger
            _logger.LogDebug("exit: AnimalStatus Update(AnimalStatus animalStatus)");
            _logger.LogDebug($"return: [{animalStatus}]");
            #endregion

            // Returns the argument unchanged; nothing is read back from the table after the
            // update.
            return animalStatus;
        }

        /// <summary>
        /// Remove um Status de Animal
        /// </summary>
        /// <param name="id">Id do Status</param>
        public void Delete(long id)
        {
            #region Autologer

            _logger.LogDebug("enter in: void Delete(int id)");

            object[] loggingParams =
            {
                    id,
            };

            _logger.LogDebug($"id: [{loggingParams[0]}]");
            #endregion
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder commandText = new StringBuilder();
                        // A soft delete: the row stays and keeps its label, so GetById still finds
                        // it and VerifyExist still counts it, while GetAll(true) hides it.
                        commandText.AppendLine("UPDATE public.\"AnimalStatus\" ");
                        commandText.AppendLine("		SET \"Active\" = false ");
                        commandText.AppendLine("WHERE \"Id\" = @Id");

                        command.CommandText = commandText.ToString();

                        command.Parameters.AddWithValue("Id", id);

                        // As in Update, no row count is checked, so an unknown id passes without
                        // error.
                        command.ExecuteScalar();
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar deletar AnimalStatus", e);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            #region Autologger
            _logger.LogDebug("exit: void Delete(int id)");
            #endregion
        }

        /// <summary>
        /// Retorna um Status de animal pelo Id.
        /// </summary>
        /// <param name="id">Id do Status</param>
        public AnimalStatus GetById(long id)
        {
            #region Autologer

            _logger.LogDebug("enter in: AnimalStatus GetById(int id)");

            object[] loggingParams =
            {
                    id,
            };

            _logger.LogDebug($"id: [{loggingParams[0]}]");
            #endregion

            // Stays null when no row has the Id, and that null is what the caller gets.
            AnimalStatus response = null;
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder commandText = new StringBuilder();
                        // Only Id and Label are read, so the returned object leaves Description,
                        // Active and DefaultValue at their defaults.
                        commandText.AppendLine("SELECT ");
                        commandText.AppendLine("		\"Id\" ");
                        commandText.AppendLine("		,\"Label\" ");
                        commandText.AppendLine("FROM public.\"AnimalStatus\" ");
                        commandText.AppendLine("WHERE \"Id\" = @Id ");

                        command.CommandText = commandText.ToString();

                        command.Parameters.AddWithValue("Id", id);

                        NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.Default);
                        // The loop keeps the last row read; with one row per Id that is the only
                        // row.
                        while (reader.Read())
                        {
                            // Label passes through the localizer, so the caller gets the
                            // translated text for the stored key rather than the raw key that List
                            // returns.
                            response = new AnimalStatus()
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Label = _localizer[string.IsNullOrEmpty(reader["Label"].ToString()) ? null : reader["Label"].ToString()],
                            };
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar obter AnimalStatus", e);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            #region Autologger
            _logger.LogDebug("exit: AnimalStatus GetById(int id)");
            _logger.LogDebug($"return: [{response}]");
            #endregion

            return response;
        }

        /// <summary>
        /// Retorna a lista de Status animal.
        /// </summary>
        /// <param name="OnlyActives">Buscar apenas status ativos</param>
        public ICollection<AnimalStatus> GetAll(bool OnlyActives)
        {
            #region Autologer

            _logger.LogDebug("enter in: ICollection<AnimalStatus> GetAll(bool OnlyActives)");

            object[] loggingParams =
            {
                    OnlyActives,
            };

            _logger.LogDebug($"OnlyActives: [{loggingParams[0]}]");
            #endregion

            // Starts empty, so a table with no matching rows yields an empty collection.
            ICollection<AnimalStatus> response = new List<AnimalStatus>();
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder commandText = new StringBuilder();

                        commandText.AppendLine("SELECT ");
                        commandText.AppendLine("	ast.\"Id\" ");
                        commandText.AppendLine("	,ast.\"Label\" ");
                        commandText.AppendLine("	,ast.\"DefaultValue\" ");
                        commandText.AppendLine("FROM public.\"AnimalStatus\" as ast ");
                        // Without OnlyActives no WHERE clause is added, so soft-deleted statuses
                        // are listed as well. No ORDER BY is given, so row order is whatever the
                        // database returns.
                        if (OnlyActives)
                        {
                            commandText.AppendLine("WHERE ast.\"Active\" = true  ");
                        }

                        command.CommandText = commandText.ToString();

                        NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.Default);
                        AnimalStatus obj = null;
                        while (reader.Read())
                        {
                            // A null DefaultValue reads as empty text and maps to false; otherwise
                            // the boolean's text form, True or False, is parsed back into a bool.
                            obj = new AnimalStatus()
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Label = _localizer[string.IsNullOrEmpty(reader["Label"].ToString()) ? null : reader["Label"].ToString()],
                                DefaultValue = !String.IsNullOrEmpty(reader["DefaultValue"].ToString()) && Convert.ToBoolean(reader["DefaultValue"].ToString()),
                            };
                            response.Add(obj);

                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar listar Animal statuses", e);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            #region Autologger
            _logger.LogDebug("exit: ICollection<AnimalStatus> GetAll(bool OnlyActives)");
            _logger.LogDebug($"return: [{response}]");
            #endregion

            return response;

        }

        /// <summary>
        /// Lista Status de animais.
        /// </summary>
        /// <param name="search">Texto de busca</param>
        /// <param name="limit">Limite</param>
        /// <param name="offset">Offset</param>
        public ICollection<AnimalStatus> List(string search, int limit, long offset)
        {
            #region Autologer

            _logger.LogDebug("enter in: ICollection<AnimalStatus> List(string search, int limit)");

            object[] loggingParams =
            {
                    search,
                    limit,
                    offset
            };

            _logger.LogDebug($"search: [{loggingParams[0]}]");
            _logger.LogDebug($"limit: [{loggingParams[1]}]");
            _logger.LogDebug($"offset: [{loggingParams[2]}]");
            #endregion

            ICollection<AnimalStatus> response = new List<AnimalStatus>();
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder commandText = new StringBuilder();

                        // The CTE numbers every matching status by label, from 1 to N, before any
                        // paging is applied.
                        commandText.AppendLine("WITH CTE AS( ");
                        commandText.AppendLine("SELECT ");
                        commandText.AppendLine("		\"Id\" ");
                        commandText.AppendLine("		,\"Active\" ");
                        commandText.AppendLine("		,\"Description\" ");
                        commandText.AppendLine("		,\"Label\" ");
                        commandText.AppendLine("		,\"DefaultValue\" ");
                        commandText.AppendLine("		,ROW_NUMBER() OVER(ORDER BY \"Label\" ASC) AS Number ");
                        commandText.AppendLine("FROM public.\"AnimalStatus\" ");
                        // The search value arrives wrapped in % on both sides, so LIKE matches it
                        // anywhere in Description or Label; lowering both sides makes the match
                        // ignore case.
                        commandText.AppendLine("WHERE (LOWER(\"Description\") LIKE LOWER(@search) ");
                        commandText.AppendLine("		OR LOWER(\"Label\") LIKE LOWER(@search)  )");
                        commandText.AppendLine("ORDER BY \"Label\"  ");
                        commandText.AppendLine(") ");
                        commandText.AppendLine("SELECT * FROM CTE, ");
                        // This one-row subquery picks the highest row number, which equals the
                        // number of matches, and the comma join attaches it to every row as
                        // TotalRows. When nothing matches, the subquery is empty and the join
                        // returns no rows. Example: 25 matches with limit 10 and offset 20 return
                        // rows 21 to 25, each with TotalRows 25.
                        commandText.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        commandText.AppendLine("ORDER BY Number ASC ");
                        commandText.AppendLine("LIMIT @limit OFFSET @offset ");

                        command.CommandText = commandText.ToString();

                        // Offset counts rows, not pages, so the caller turns a page number into a
                        // row offset itself.
                        command.Parameters.AddWithValue("limit", limit);
                        command.Parameters.AddWithValue("offset", offset);
                        // ValidateSearch comes from the base class; whatever it returns is placed
                        // between two % signs for the LIKE patterns.
                        command.Parameters.AddWithValue("search", String.Format("%{0}%", ValidateSearch(search)));

                        NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.Default);
                        AnimalStatus obj = null;
                        while (reader.Read())
                        {
                            // Unlike GetById and GetAll, the label is kept raw, not localized, and
                            // Count carries the total number of matches for paging, the same on
                            // every row.
                            obj = new AnimalStatus()
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Description = string.IsNullOrEmpty(reader["Description"].ToString()) ? null : reader["Description"].ToString(),
                                Label = string.IsNullOrEmpty(reader["Label"].ToString()) ? null : reader["Label"].ToString(),
                                Active = !string.IsNullOrEmpty(reader["Active"].ToString()) && Convert.ToBoolean(reader["Active"].ToString()),
                                DefaultValue = !String.IsNullOrEmpty(reader["DefaultValue"].ToString()) && Convert.ToBoolean(reader["DefaultValue"].ToString()),
                                Count = string.IsNullOrEmpty(reader["TotalRows"].ToString()) ? 0 : Convert.ToInt64(reader["TotalRows"].ToString()),
                            };
                            response.Add(obj);

                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar listar AnimalStatus", e);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            #region Autologger
            _logger.LogDebug("exit: ICollection<AnimalStatus> List(string search, int limit, long offset)");
            _logger.LogDebug($"return: [{response}]");
            #endregion

            return response;

        }

        /// <summary>
        /// Verificar se o nome da label existe. No caso de update verifica o nome da label diferente do Id informado.
        /// (Utilizado para validar se os cadastros podem ser realizados com nomes repetidos ou n�o)
        /// </summary>
        public bool VerifyExist(AnimalStatus status)
        {
            #region Autologer

            _logger.LogDebug("enter in: bool VerifyExist(AnimalStatus status)");

            object[] loggingParams =
            {
                    status,
            };

            _logger.LogDebug($"status: [{loggingParams[0]}]");
            #endregion
            string connectionString = GetConnectionString("WorkFlow");
            // Stays 0 if no row is read, which maps to false at the end.
            long count = 0;
            using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder commandText = new StringBuilder();
                        commandText.AppendLine("SELECT ");
                        commandText.AppendLine("	COUNT(status.\"Id\") as count  ");
                        commandText.AppendLine("FROM public.\"AnimalStatus\" status   ");
                        // Both sides are lowered so case is ignored, but only the input label is
                        // trimmed; stored labels are compared as they are. Example: input " Sold "
                        // matches a stored "sold" but not a stored "sold ".
                        commandText.AppendLine("WHERE LOWER(status.\"Label\") = LOWER(@Label)  ");
                        // An Id above 0 marks an existing status being edited, so its own row is
                        // left out; for a new status with Id 0 every row is checked. Example:
                        // saving status 5 with its current label counts only other rows and gives
                        // false.
                        if (status.Id > 0)
                        {
                            commandText.AppendLine("AND status.\"Id\" != @Id ");
                        }

                        command.CommandText = commandText.ToString();

                        // Id is bound in both cases; when the Id condition is not appended, the
                        // parameter is simply not used by the query.
                        command.Parameters.AddWithValue("Id", status.Id);
                        // Label must not be null, because Trim is called on it before the query
                        // runs.
                        command.Parameters.AddWithValue("Label", status.Label.Trim());

                        NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.Default);
                        while (reader.Read())
                        {
                            // COUNT without GROUP BY always returns exactly one row, so this loop
                            // runs once and reads that bigint.
                            count = string.IsNullOrEmpty(reader["count"].ToString()) ? 0 : Convert.ToInt64(reader["count"].ToString());
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao verificar a existência do status animal", e);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            #region Autologger
            _logger.LogDebug("exit: Bool VerifyExist(AnimalStatus status)");
            #endregion

            // True when at least one other status already has the label, ignoring case.
            return (count <= 0) ? false : true;
        }
    }
}
