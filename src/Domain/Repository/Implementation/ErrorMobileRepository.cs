/*
 * Records an error reported by a mobile client as one row of the "ErroMobile" table. It follows
 * the same open-connection, transaction, commit-or-rollback and CloseResources sequence as the
 * drug repository, and wraps failures in RepositoryException.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Npgsql;
using System;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// It has no constructor or fields of its own; the connection string comes from
    /// NpgsqlBaseRepository.
    /// </summary>
    public class ErrorMobileRepository : NpgsqlBaseRepository
    {
        /// <summary>
        /// Inserts one row built from the given error and returns that same instance without
        /// setting any of its fields. Message, Username, Class and Method are passed as they are.
        /// </summary>
        public ErrorMobile Create(ErrorMobile error)
        {
            using (NpgsqlConnection npgsqlConnection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                npgsqlConnection.Open();
                using NpgsqlTransaction npgsqlTransaction = npgsqlConnection.BeginTransaction();
                try
                {

                    using (NpgsqlCommand npgsqlCommand = npgsqlConnection.CreateCommand())
                    {
                        StringBuilder strSql = new StringBuilder();
                        strSql.AppendLine("INSERT INTO public.\"ErroMobile\" ");
                        strSql.AppendLine("           (\"Message\" ");
                        strSql.AppendLine("           ,\"Username\" ");
                        strSql.AppendLine("           ,\"TypeExceptionEnum\" ");
                        strSql.AppendLine("           ,\"Date\" ");
                        strSql.AppendLine("           ,\"Class\" ");
                        strSql.AppendLine("           ,\"Method\")  ");
                        strSql.AppendLine("VALUES ");
                        strSql.AppendLine("           (@Message ");
                        strSql.AppendLine("           ,@Username ");
                        strSql.AppendLine("           ,@TypeExceptionEnum ");
                        strSql.AppendLine("           ,@Date ");
                        strSql.AppendLine("           ,@Class ");
                        strSql.AppendLine("           ,@Method);  ");
                        strSql.AppendLine("SELECT lastval(); ");

                        npgsqlCommand.CommandText = strSql.ToString();
                        npgsqlCommand.Parameters.AddWithValue("Message", error.Message);
                        npgsqlCommand.Parameters.AddWithValue("Username", error.Username);
                        // The enum is stored as its underlying integer, so reordering or
                        // renumbering the enum members changes what stored rows mean.
                        npgsqlCommand.Parameters.AddWithValue("TypeExceptionEnum", (int)error.TypeExceptionEnum);
                        npgsqlCommand.Parameters.AddWithValue("Date", NpgsqlTypes.NpgsqlDbType.Date).Value = error.Date;
                        npgsqlCommand.Parameters.AddWithValue("Class", error.Class);
                        npgsqlCommand.Parameters.AddWithValue("Method", error.Method);

                        npgsqlCommand.ExecuteNonQuery();
                    }
                    // The commit follows the single insert, so a failed insert leaves no row.
                    npgsqlTransaction.Commit();
                }
                catch (PostgresException ex)
                {
                    // Both catch blocks roll back and rethrow as RepositoryException, keeping the
                    // original exception as the inner one.
                    npgsqlTransaction.Rollback();
                    throw new RepositoryException("Erro ao tentar criar Drug", ex);
                }
                catch (Exception ex)
                {
                    npgsqlTransaction.Rollback();
                    throw new RepositoryException("Erro ao tentar criar Evento", ex);
                }
                finally
                {
                    // This runs whether the insert succeeded or failed, before the using block
                    // disposes the connection.
                    this.CloseResources(npgsqlConnection);
                }
            }
            return error;
        }
    }
}
