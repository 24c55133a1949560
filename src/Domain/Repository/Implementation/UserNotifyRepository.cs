/*
 * Inserts a row linking a notification to a user in the UserNotify table of the WorkFlow database.
 * Create binds NotifyId, UserId and Read as parameters, runs the insert and returns the object it
 * was given without changes. PostgreSQL errors become plain Exceptions, with a separate message
 * for unique-key violations. The connection is handed to CloseResources in every case.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
	public class UserNotifyRepository : NpgsqlBaseRepository, IUserNotifyRepository
	{
		private readonly ILogger<UserNotifyRepository> _logger;

		public UserNotifyRepository(ILogger<UserNotifyRepository> logger)
		{
			_logger = logger;
		}

		public UserNotify Create(UserNotify userNotify)
		{
			_logger.LogDebug($"enter in: UserNotify Create(UserNotify userNotify)");
			_logger.LogDebug("userNotify: [{0}]", userNotify);
			using (NpgsqlConnection _connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
			{
				try
				{
					_connection.Open();

					using (NpgsqlCommand _command = _connection.CreateCommand())
					{

						// The table name is passed to the constructor, so the column list that
						// AppendLine adds starts on the same line.
						StringBuilder _query = new StringBuilder($"INSERT INTO public.\"UserNotify\" ");
						_query.AppendLine("   (\"NotifyId\" ");
						_query.AppendLine("   ,\"UserId\" ");
						_query.AppendLine("   ,\"Read\")  ");
						_query.AppendLine("VALUES ");
						_query.AppendLine("   (@notifyId ");
						_query.AppendLine("   ,@userId ");
						_query.AppendLine("   ,@read);  ");

						_command.CommandText = _query.ToString();
						_command.Parameters.AddWithValue("notifyId", userNotify.NotifyId);
						_command.Parameters.AddWithValue("userId", userNotify.UserId);
						_command.Parameters.AddWithValue("read", userNotify.Read);

						// The value ExecuteScalar returns is discarded, since the INSERT has no
						// RETURNING clause.
						_command.ExecuteScalar();
					}
				}
				catch (PostgresException ex)
				{
					// SQLSTATE 23505 is PostgreSQL's unique_violation code; this branch throws
					// without keeping the original exception as the inner one.
					if (ex.SqlState.Equals("23505"))
					{
						throw new Exception("Chave duplicada para AnimalId e DateTimeEvent");
					}
					throw new Exception("Erro ao tentar criar objeto UserNotify", ex);
				}
				finally
				{
					this.CloseResources(_connection);
				}
			}

			_logger.LogDebug($"exit: UserNotify Create(UserNotify userNotify)");
			_logger.LogDebug("return: [{0}]", userNotify);
			return userNotify;
		}
	}
}
