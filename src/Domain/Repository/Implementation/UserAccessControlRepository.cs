/*
 * Reads the trajectory access limit date stored for a user, looked up by username, from the
 * WorkFlow database. The single method opens a connection and runs a parameterized query that
 * joins access-control rows to users. It maps the date column to a nullable DateTime. PostgreSQL
 * errors are rethrown as RepositoryException, and the connection goes to CloseResources whether or
 * not the query succeeds.
 */
using LorveNo.Domain.Exceptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using Npgsql;
using System;
using System.Data;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
	public class UserAccessControlRepository : NpgsqlBaseRepository, IUserAccessControlRepository
	{
		private readonly ILogger _logger;
		private readonly IStringLocalizer<ServiceResource> _localizer;

		public UserAccessControlRepository(ILogger<UserAccessControlRepository> logger, IStringLocalizer<ServiceResource> localizer)
		{
			_logger = logger;
			_localizer = localizer;
		}

		public DateTime? GetDateTrajectoryAccessLimit(string username)
		{
			_logger.LogDebug($"enter in: DateTime GetDateTrajectoryAccessLimit(string username)");
			_logger.LogDebug("username: [{0}]", username);
			DateTime? dtLimit = null;

			using (NpgsqlConnection _connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
			{
				try
				{
					_connection.Open();

					using (NpgsqlCommand _command = _connection.CreateCommand())
					{
						StringBuilder _query = new StringBuilder();
						_query.AppendLine("SELECT ");
						_query.AppendLine("\tuac.\"DateTrajectoryLimit\" ");
						_query.AppendLine("FROM public.\"UserAccessControl\" uac ");
						_query.AppendLine("LEFT JOIN public.\"User\" u ");
						_query.AppendLine("   ON uac.\"UserId\" = u.\"Id\" ");
						// Filtering on u.Username drops rows that have no matching user, because
						// NULL never equals @Username, so the LEFT JOIN acts like an inner join
						// here.
						_query.AppendLine("WHERE u.\"Username\" = @Username ");

						_command.Parameters.AddWithValue("Username", username);

						_command.CommandText = _query.ToString();
						NpgsqlDataReader _reader = _command.ExecuteReader(CommandBehavior.Default);

						// When several rows match, each one overwrites dtLimit and the last row
						// read wins; when no row matches, the result stays null.
						while (_reader.Read())
						{
							// A NULL in the column also yields null, so callers cannot tell an
							// unset limit from an unknown user.
							dtLimit = _reader["DateTrajectoryLimit"] != DBNull.Value ? Convert.ToDateTime(_reader["DateTrajectoryLimit"]) : (DateTime?)null;
						}
					}
				}
				catch (PostgresException ex)
				{
					throw new RepositoryException($"Erro a data limite para as trajetorias. ", ex);
				}
				finally
				{
					this.CloseResources(_connection);
				}
			}

			_logger.LogDebug($"exit: DateTime GetDateTrajectoryAccessLimit(string username)");
			_logger.LogDebug("return: [{0}]", dtLimit);
			return dtLimit;
		}
	}
}
