/*
 * Reads and writes classification types in PostgreSQL through Npgsql. Each public method builds
 * its SQL in a StringBuilder and passes it to Execute, which opens a new connection from the
 * "WorkFlow" connection string, runs a callback on one command and wraps any PostgresException in
 * a RepositoryException carrying a fixed message. Rows are mapped by Read, so every SELECT that
 * goes through it must return Id, Name, Active, AccountId and TotalRows.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// Repository for the classification types that species belong to. "Delete" only deactivates
    /// a type.
    /// </summary>
    public class ClassificationTypeRepository : NpgsqlBaseRepository, IClassificationTypeRepository
    {
        /// <summary>
        /// Only used for debug traces on entry and exit of each public method.
        /// </summary>
        readonly ILogger _logger;

        public ClassificationTypeRepository(ILogger<ClassificationTypeRepository> logger)
        {
            _logger = logger;
        }

        public ClassificationType Create(ClassificationType classificationType)
        {
            _logger.LogDebug("enter in: ClassificationType Create(ClassificationType classificationType)");
            StringBuilder commandText = new StringBuilder();
            commandText.AppendLine("INSERT INTO public.\"ClassificationType\" (\"Name\", \"Active\", \"AccountId\") ");
            commandText.AppendLine("VALUES (@Name, @Active, @AccountId); ");
            // lastval() gives the value most recently drawn from a sequence in this session;
            // Create takes it as the new Id, unboxes it as Int64 because the function returns
            // bigint, and writes it back into the object it returns.
            commandText.AppendLine("SELECT lastval(); ");
            Execute(commandText, "Erro ao tentar criar ClassificationType", command =>
            {
                AddParameters(command, classificationType);
                classificationType.Id = (Int64)command.ExecuteScalar();
            });
            _logger.LogDebug("exit: ClassificationType Create(ClassificationType classificationType)");
            return classificationType;
        }

        public ClassificationType Update(ClassificationType classificationType)
        {
            _logger.LogDebug("enter in: ClassificationType Update(ClassificationType classificationType)");
            StringBuilder commandText = new StringBuilder();
            commandText.AppendLine("UPDATE public.\"ClassificationType\" ");
            // Only Name and Active change; the account a type belongs to is never moved here. If
            // no row has this Id, nothing changes and no error is raised.
            commandText.AppendLine("   SET \"Name\" = @Name, \"Active\" = @Active ");
            commandText.AppendLine("WHERE \"Id\" = @Id ");
            Execute(commandText, "Erro ao tentar atualizar ClassificationType", command =>
            {
                AddParameters(command, classificationType);
                command.Parameters.AddWithValue("Id", classificationType.Id);
                command.ExecuteNonQuery();
            });
            _logger.LogDebug("exit: ClassificationType Update(ClassificationType classificationType)");
            return classificationType;
        }

        public ClassificationType GetById(int id)
        {
            _logger.LogDebug("enter in: ClassificationType GetById(int id)");
            ClassificationType response = null;
            StringBuilder commandText = new StringBuilder();
            // The constant 0 fills the TotalRows column that Read needs; a single lookup has no
            // total.
            commandText.AppendLine("SELECT \"Id\", \"Name\", \"Active\", \"AccountId\", 0 AS TotalRows ");
            commandText.AppendLine("FROM public.\"ClassificationType\" ");
            commandText.AppendLine("WHERE \"Id\" = @Id ");
            Execute(commandText, "Erro ao tentar obter ClassificationType", command =>
            {
                // The int id is widened so the parameter goes out as a 64-bit integer.
                command.Parameters.AddWithValue("Id", (long)id);
                // The loop keeps the last row read, and when nothing matches, response stays null.
                foreach (var classificationType in Read(command))
                {
                    response = classificationType;
                }
            });
            _logger.LogDebug("exit: ClassificationType GetById(int id)");
            return response;
        }

        public ICollection<ClassificationType> List(string search, int limit, long offset, long accountId)
        {
            _logger.LogDebug("enter in: ICollection<ClassificationType> List(string search, int limit, long offset, long accountId)");
            ICollection<ClassificationType> response = null;
            StringBuilder commandText = new StringBuilder();
            // COUNT(*) OVER() is computed before LIMIT and OFFSET, so every row of the page
            // carries the match count of the whole search; an empty page returns no rows and
            // therefore no count.
            commandText.AppendLine("SELECT \"Id\", \"Name\", \"Active\", \"AccountId\", COUNT(*) OVER() AS TotalRows ");
            commandText.AppendLine("FROM public.\"ClassificationType\" ");
            // Both sides are lowered, so the wrapped pattern is a case-insensitive contains match:
            // "bov" becomes "%bov%" and matches "Bovine".
            commandText.AppendLine("WHERE LOWER(\"Name\") LIKE LOWER(@search) ");
            commandText.AppendLine("  AND \"AccountId\" = @AccountId ");
            commandText.AppendLine("ORDER BY \"Name\" ");
            commandText.AppendLine("LIMIT @limit OFFSET @offset ");
            Execute(commandText, "Erro ao tentar listar ClassificationType", command =>
            {
                command.Parameters.AddWithValue("search", String.Format("%{0}%", ValidateSearch(search)));
                command.Parameters.AddWithValue("AccountId", accountId);
                command.Parameters.AddWithValue("limit", limit);
                command.Parameters.AddWithValue("offset", offset);
                response = Read(command);
            });
            _logger.LogDebug("exit: ICollection<ClassificationType> List(string search, int limit, long offset, long accountId)");
            return response;
        }

        public void Delete(int id)
        {
            _logger.LogDebug("enter in: void Delete(int id)");
            StringBuilder commandText = new StringBuilder();
            // The row stays, so GetById still finds it and List still shows it, since List does
            // not filter on Active; only GetAll(true) leaves it out.
            commandText.AppendLine("UPDATE public.\"ClassificationType\" SET \"Active\" = false WHERE \"Id\" = @Id ");
            Execute(commandText, "Erro ao tentar excluir ClassificationType", command =>
            {
                command.Parameters.AddWithValue("Id", (long)id);
                command.ExecuteNonQuery();
            });
            _logger.LogDebug("exit: void Delete(int id)");
        }

        public ICollection<ClassificationType> GetAll(bool OnlyActives)
        {
            _logger.LogDebug("enter in: ICollection<ClassificationType> GetAll(bool OnlyActives)");
            ICollection<ClassificationType> response = null;
            StringBuilder commandText = new StringBuilder();
            commandText.AppendLine("SELECT \"Id\", \"Name\", \"Active\", \"AccountId\", 0 AS TotalRows ");
            commandText.AppendLine("FROM public.\"ClassificationType\" ");
            // Unlike List, this query has no account filter, so it returns types of every account;
            // with OnlyActives false, deactivated types are included too.
            if (OnlyActives)
            {
                commandText.AppendLine("WHERE \"Active\" = true ");
            }
            commandText.AppendLine("ORDER BY \"Name\" ");
            Execute(commandText, "Erro ao tentar listar ClassificationType", command => response = Read(command));
            _logger.LogDebug("exit: ICollection<ClassificationType> GetAll(bool OnlyActives)");
            return response;
        }

        /// <summary>
        /// True when another type of the same account already has this name (case ignored).
        /// </summary>
        public bool VerifyExist(ClassificationType type)
        {
            _logger.LogDebug("enter in: bool VerifyExist(ClassificationType type)");
            bool exists = false;
            StringBuilder commandText = new StringBuilder();
            commandText.AppendLine("SELECT COUNT(*) FROM public.\"ClassificationType\" ");
            // Id != @Id excludes the type itself, so saving a type under its own name is no clash;
            // an unsaved object whose Id is still 0 excludes nothing.
            commandText.AppendLine("WHERE LOWER(\"Name\") = LOWER(@Name) AND \"Id\" != @Id AND \"AccountId\" = @AccountId ");
            Execute(commandText, "Erro ao tentar verificar ClassificationType", command =>
            {
                // Only the given name is trimmed, so " Herd " matches a stored "herd" but not a
                // stored " herd".
                command.Parameters.AddWithValue("Name", type.Name.Trim());
                command.Parameters.AddWithValue("Id", type.Id);
                // A nested Account's id takes precedence; without Account, the flat AccountId is
                // used.
                command.Parameters.AddWithValue("AccountId", type.Account?.Id ?? type.AccountId);
                exists = (Int64)command.ExecuteScalar() > 0;
            });
            _logger.LogDebug("exit: bool VerifyExist(ClassificationType type)");
            return exists;
        }

        private void AddParameters(NpgsqlCommand command, ClassificationType classificationType)
        {
            command.Parameters.AddWithValue("Name", classificationType.Name);
            command.Parameters.AddWithValue("Active", classificationType.Active);
            command.Parameters.AddWithValue("AccountId", classificationType.Account?.Id ?? classificationType.AccountId);
        }

        private void Execute(StringBuilder commandText, string error, Action<NpgsqlCommand> run)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    // Each call gets its own connection and command, both released when the using
                    // blocks end.
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        command.CommandText = commandText.ToString();
                        run(command);
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException(error, e);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
        }

        private static ICollection<ClassificationType> Read(NpgsqlCommand command)
        {
            ICollection<ClassificationType> response = new List<ClassificationType>();
            // The reader is fully drained and closed before returning, so the list holds every row
            // and no open reader escapes.
            using (NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.Default))
            {
                while (reader.Read())
                {
                    // Account is a stub carrying only its Id, and Convert.ToInt64 accepts both the
                    // bigint from COUNT(*) OVER() and the integer literal 0 used as TotalRows.
                    response.Add(new ClassificationType
                    {
                        Id = Convert.ToInt64(reader["Id"]),
                        Name = reader["Name"].ToString(),
                        Active = Convert.ToBoolean(reader["Active"]),
                        AccountId = Convert.ToInt64(reader["AccountId"]),
                        Account = new Account { Id = Convert.ToInt64(reader["AccountId"]) },
                        Count = Convert.ToInt64(reader["TotalRows"])
                    });
                }
            }
            return response;
        }
    }
}
