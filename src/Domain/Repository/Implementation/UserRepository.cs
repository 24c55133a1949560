/*
 * Stores and reads user records in PostgreSQL through Npgsql. Every method opens its own
 * connection from the base class's WorkFlow connection string and hands it to CloseResources in a
 * finally block. Every password write stores only the ComputeSHA1 value, and AuthenticatedUser
 * matches logins against that same value, so all of them must keep using one function. Create and
 * CreateNewUser run their multi-table inserts in one transaction, passing ids read with lastval()
 * from one insert into the next; the other methods send a single statement. Server errors arrive
 * as PostgresException and are wrapped in RepositoryException, while other exceptions pass through
 * as they are.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Infrastructure.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using static LorveNo.Infrastructure.Security.HashUtil;
using static LorveNo.Infrastructure.Security.PasswordGenerator;

namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// Implements IUserRepository on NpgsqlBaseRepository and takes GetConnectionString,
    /// CloseResources and ValidateSearch from it. Apart from the logger it keeps no state between
    /// calls, so its methods need no particular calling order.
    /// </summary>
    public class UserRepository : NpgsqlBaseRepository, IUserRepository
    {
        /// <summary>
        /// Every method writes entry, argument and return traces to it at Debug level. Logged User
        /// objects are formatted by their own ToString.
        /// </summary>
        private readonly ILogger<UserRepository> _logger;

        /// <summary>
        /// Only stores the injected logger; connection details come from the base class each time a
        /// method runs.
        /// </summary>
        public UserRepository(ILogger<UserRepository> logger) : base()
        {
            _logger = logger;
        }

        /// <summary>
        /// Inserts a user tied to an existing account and role, then links it to propertyId. Both
        /// inserts run in one transaction, so a failure in the second leaves no user row behind.
        /// Any password the caller set is replaced by a generated one. The plaintext stays in the
        /// returned object and the database gets only its ComputeSHA1 value. On success user.Id
        /// holds the new key.
        /// </summary>
        public User Create(User user, long propertyId)
        {
            // Serves only as the label in the Debug traces below.
            const string currentMethod = "User Create(User user, long propertyId)";

            _logger.LogDebug("enter in: {0}", currentMethod);
            _logger.LogDebug("user: [{0}]", user);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            var connectionString = GetConnectionString("WorkFlow");
            // The password is generated before the connection opens. If any later step fails, the
            // caller's object already holds a new password that was never stored. On success the
            // caller must read the plaintext back from user.Password, because it is kept nowhere
            // else.
            user.Password = GenerateRandomPassword();

            using (var conn = new NpgsqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    // Both inserts share this transaction. Commit is reached only after the
                    // UserProperty insert succeeds; any earlier failure goes to the Rollback
                    // below.
                    using (var dbTran = conn.BeginTransaction())
                    {
                        try
                        {
                            #region TABLE USER
                            using (NpgsqlCommand cmd = conn.CreateCommand())
                            {
                                // The INSERT and SELECT lastval() are sent as one command.
                                // ExecuteScalar returns the first value of the first result set,
                                // and since the INSERT yields none, that value is lastval(), the
                                // last sequence value handed out in this session.
                                StringBuilder sql = new StringBuilder("INSERT INTO public.\"User\" ");
                                sql.AppendLine("           (\"Name\" ");
                                sql.AppendLine("           ,\"Email\" ");
                                sql.AppendLine("           ,\"Username\" ");
                                sql.AppendLine("           ,\"Password\" ");
                                sql.AppendLine("           ,\"AccountId\" ");
                                sql.AppendLine("           ,\"RoleId\" ");
                                sql.AppendLine("           ,\"ViewNotifies\" ");
                                sql.AppendLine("           ,\"ReceiveEmailNotifies\" ");
                                sql.AppendLine("           ,\"DefaultLanguage\") ");
                                sql.AppendLine("VALUES ");
                                sql.AppendLine("           (@Name ");
                                sql.AppendLine("           ,@Email ");
                                sql.AppendLine("           ,@Username ");
                                sql.AppendLine("           ,@Password ");
                                sql.AppendLine("           ,@AccountId ");
                                sql.AppendLine("           ,@RoleId  ");
                                sql.AppendLine("           ,@ViewNotifies  ");
                                sql.AppendLine("           ,@ReceiveEmailNotifies  ");
                                sql.AppendLine("           ,@DefaultLanguage);  ");
                                sql.AppendLine("SELECT lastval(); ");

                                cmd.CommandText = sql.ToString();

                                cmd.Parameters.AddWithValue("Name", user.Name);
                                cmd.Parameters.AddWithValue("Email", user.Email);
                                cmd.Parameters.AddWithValue("Username", user.Username);
                                // Only the ComputeSHA1 value is written. AuthenticatedUser later
                                // compares against the same function's output.
                                cmd.Parameters.AddWithValue("Password", ComputeSHA1(user.Password));
                                // user.Account must not be null here. If it is, the
                                // NullReferenceException is caught by the inner handler, the
                                // transaction is rolled back, and the exception leaves the method
                                // unwrapped because the outer handler only catches
                                // PostgresException.
                                cmd.Parameters.AddWithValue("AccountId", user.Account.Id);
                                // The model's ProfileId feeds the RoleId column. The read methods
                                // map RoleId back into ProfileId.
                                cmd.Parameters.AddWithValue("RoleId", user.ProfileId);
                                cmd.Parameters.AddWithValue("ViewNotifies", user.ViewNotifies);
                                cmd.Parameters.AddWithValue("ReceiveEmailNotifies", user.ReceiveEmailNotifies);
                                cmd.Parameters.AddWithValue("DefaultLanguage", user.DefaultLanguage);

                                // lastval() returns bigint, which Npgsql gives back as a long, so
                                // the cast holds. The id must be set before the UserProperty
                                // insert below uses it as UserId.
                                user.Id = (long)cmd.ExecuteScalar();
                            }
                            #endregion TABLE USER

                            #region TABLE USER PROPERTY
                            // Links the new user to the property passed in. List, Count,
                            // GetAllActive(propertyId, accountId) and GetUsersIdWhoCanViewNotifies
                            // all reach users through this UserProperty row.
                            using (NpgsqlCommand cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder("INSERT INTO public.\"UserProperty\" ");
                                sql.AppendLine("   (\"PropertyId\" ");
                                sql.AppendLine("   ,\"UserId\") ");
                                sql.AppendLine("VALUES ");
                                sql.AppendLine("   (@PropertyId  ");
                                sql.AppendLine("   ,@UserId);  ");

                                cmd.CommandText = sql.ToString();
                                cmd.Parameters.AddWithValue("PropertyId", propertyId);
                                cmd.Parameters.AddWithValue("UserId", user.Id);

                                // ExecuteScalar is used only to run the statement; the null it
                                // returns for an INSERT is discarded.
                                cmd.ExecuteScalar();
                            }
                            #endregion TABLE USER PROPERTY

                            // Commits both rows together; until this line neither is visible to
                            // other connections.
                            dbTran.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Runs for any exception, not only database errors, so a failed cast
                            // or a missing Account also undoes the User insert. The exception is
                            // then thrown again to the outer handler.
                            dbTran.Rollback();
                            throw ex;
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    // Only server-reported PostgresException is wrapped, with the original as
                    // inner exception. Anything else thrown again above leaves the method as it
                    // is.
                    throw new RepositoryException("Erro ao tentar criar Usuario", ex);
                }
                finally
                {
                    // Runs on success and on failure, before the using block disposes the
                    // connection.
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: User Create(User user)");
            _logger.LogDebug("return: [{0}]", user);

            return user;
        }

        /// <summary>
        /// Overwrites the editable profile columns of the row whose Id is user.Id, in one statement
        /// with no transaction. Password and AccountId are not touched. Active is written from
        /// user.Active as well, so this call can deactivate a user or reactivate one that Delete
        /// switched off. If no row has that Id, nothing changes, no error is raised, and the object
        /// comes back as it was passed.
        /// </summary>
        public User Update(User user)
        {
            const string currentMethod = "User Update(User user)";

            _logger.LogDebug("enter in: {0}", currentMethod);
            _logger.LogDebug("user: [{0}]", user);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        // The ReceiveEmailNotifies column is bound to a parameter named
                        // ReceiveEmail. The name given to AddWithValue below must stay identical,
                        // or the command fails for a missing parameter.
                        StringBuilder sql = new StringBuilder("UPDATE public.\"User\" SET ");
                        sql.AppendLine("   \"Name\" = @Name ");
                        sql.AppendLine("	,\"Email\" = @Email ");
                        sql.AppendLine("	,\"Username\" = @Username ");
                        sql.AppendLine("	,\"RoleId\" = @RoleId ");
                        sql.AppendLine("   ,\"ViewNotifies\" = @ViewNotifies  ");
                        sql.AppendLine("   ,\"ReceiveEmailNotifies\" = @ReceiveEmail ");
                        sql.AppendLine("   ,\"DefaultLanguage\" = @DefaultLanguage ");
                        sql.AppendLine("	,\"Active\" = @Active ");
                        sql.AppendLine("WHERE \"Id\" = @Id");

                        cmd.CommandText = sql.ToString();

                        // Parameters are bound by name, so the order in which they are added does
                        // not matter.
                        cmd.Parameters.AddWithValue("Id", user.Id);
                        cmd.Parameters.AddWithValue("Name", user.Name);
                        cmd.Parameters.AddWithValue("Email", user.Email);
                        cmd.Parameters.AddWithValue("Username", user.Username);
                        cmd.Parameters.AddWithValue("RoleId", user.ProfileId);
                        cmd.Parameters.AddWithValue("ViewNotifies", user.ViewNotifies);
                        cmd.Parameters.AddWithValue("ReceiveEmail", user.ReceiveEmailNotifies);
                        cmd.Parameters.AddWithValue("DefaultLanguage", user.DefaultLanguage);
                        cmd.Parameters.AddWithValue("Active", user.Active);

                        // The UPDATE returns no row, so ExecuteScalar's result is ignored. The
                        // affected row count is not checked either.
                        cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar atualizar Usuario", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: {0}", currentMethod);
            _logger.LogDebug("return: [{0}]", user);

            return user;
        }

        /// <summary>
        /// Deletes logically: the row stays and only Active becomes false. GetById and
        /// GetByUsername still return the user, but AuthenticatedUser, both GetAllActive overloads,
        /// GetAllByTaskId and GetUsersIdWhoCanViewNotifies no longer see it. Repeating the call or
        /// passing an unknown id changes nothing and raises no error.
        /// </summary>
        public void Delete(long id)
        {
            const string currentMethod = "void Delete(long id)";

            _logger.LogDebug("enter in: {0}", currentMethod);
            _logger.LogDebug("id: [{0}]", id);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder("UPDATE ");
                        // Only the Active flag changes, so everything else on the row, including
                        // the password and property links, stays in place for a later Update that
                        // sets Active back to true.
                        sql.AppendLine("   public.\"User\" SET \"Active\" = false ");
                        sql.AppendLine("WHERE \"Id\" = @Id");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("Id", id);

                        cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar excluir logicamente o Usuario", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: {0}", currentMethod);
        }

        /// <summary>
        /// Stores the ComputeSHA1 value of the password the caller chose, for user.Id. The
        /// plaintext remains in the returned object. GeneratePassword is the variant that invents
        /// the password itself. An unknown Id updates nothing and still returns normally.
        /// </summary>
        public User ChangePassword(User user)
        {
            const string currentMethod = "User ChangePassword(User user)";

            _logger.LogDebug("enter in: {0}", currentMethod);
            _logger.LogDebug("user: [{0}]", user);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.AppendLine("UPDATE public.\"User\" ");
                        sql.AppendLine("		SET \"Password\" = @Password ");
                        sql.AppendLine("WHERE \"Id\" = @Id");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("Id", user.Id);
                        // This must use the same function as AuthenticatedUser; otherwise the new
                        // password could never be matched at login.
                        cmd.Parameters.AddWithValue("Password", ComputeSHA1(user.Password));

                        cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar atualizar Password", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: {0}", currentMethod);
            _logger.LogDebug("return: [{0}]", user);

            return user;
        }

        /// <summary>
        /// Creates a random password, stores its ComputeSHA1 value for userId, and returns the
        /// plaintext. Afterwards the plaintext is available only through this return value. It is
        /// returned even when no row has userId, because the update's row count is not checked.
        /// </summary>
        public string GeneratePassword(long userId)
        {
            const string currentMethod = "string GeneratePassword(int userId)";

            _logger.LogDebug("enter in: {0}", currentMethod);
            _logger.LogDebug("userId: [{0}]", userId);

            var connectionString = GetConnectionString("WorkFlow");
            // The password is generated before the connection opens. If the update throws, the
            // value is simply dropped and the stored password stays as it was.
            var password = GenerateRandomPassword();
            using (var conn = new NpgsqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.AppendLine("UPDATE public.\"User\" ");
                        sql.AppendLine("		SET \"Password\" = @Password ");
                        sql.AppendLine("WHERE \"Id\" = @Id");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("Id", userId);
                        // Only the derived value goes to the database. The plaintext in password
                        // is what the caller receives.
                        cmd.Parameters.AddWithValue("Password", ComputeSHA1(password));

                        cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar atualizar Password", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: {0}", currentMethod);

            return password;
        }

        /// <summary>
        /// Sets up a new user together with an account the user owns, a first property under that
        /// account, the user–property link, and copies of the ResourceType, SupplementType and root
        /// EventType rows that belong to account 1, followed by two child event types. All of it
        /// runs in one transaction and any failure rolls back the whole sequence. Unlike Create,
        /// the caller's password is kept. On return only user.Id is filled in; the new account and
        /// property ids stay local.
        /// </summary>
        public User CreateNewUser(User user, string propertyName)
        {
            const string currentMethod = " User CreateNewUser(User user, string propertyName)";

            _logger.LogDebug("enter in: {0}", currentMethod);
            _logger.LogDebug("user: [{0}]", user);
            _logger.LogDebug("propertyName: [{0}]", propertyName);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var dbTran = conn.BeginTransaction())
                    {
                        // Both start at 0 and are overwritten by lastval() results before any
                        // later statement binds them.
                        long accountId = 0;
                        long propertyId = 0;
                        try
                        {
                            #region TABLE USER
                            // Only the four login columns are inserted; the rest take database
                            // defaults. AccountId is filled in by the UPDATE further down, because
                            // the Account row needs this user's id first.
                            using (NpgsqlCommand cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("INSERT INTO public.\"User\" ");
                                sql.AppendLine("           (\"Name\" ");
                                sql.AppendLine("           ,\"Email\" ");
                                sql.AppendLine("           ,\"Username\" ");
                                sql.AppendLine("           ,\"Password\") ");
                                sql.AppendLine("VALUES ");
                                sql.AppendLine("           (@Name ");
                                sql.AppendLine("           ,@Email ");
                                sql.AppendLine("           ,@Username ");
                                sql.AppendLine("           ,@Password); SELECT lastval(); ");

                                cmd.CommandText = sql.ToString();

                                cmd.Parameters.AddWithValue("Name", user.Name);
                                cmd.Parameters.AddWithValue("Email", user.Email);
                                cmd.Parameters.AddWithValue("Username", user.Username);
                                // The caller's own password is hashed here; no random password is
                                // generated in this method.
                                cmd.Parameters.AddWithValue("Password", ComputeSHA1(user.Password));

                                user.Id = (long)cmd.ExecuteScalar();
                            }
                            #endregion TABLE USER

                            #region TABLE ACCOUNT
                            // The Account row points back to the user through OwnerId, which is
                            // why the user is inserted first. IsOwner and List's CountAccount
                            // later rely on this OwnerId link.
                            using (NpgsqlCommand cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("INSERT INTO public.\"Account\" ");
                                sql.AppendLine("           ( \"OwnerId\" )  VALUES (@userId);");
                                sql.AppendLine("SELECT lastval(); ");

                                cmd.CommandText = sql.ToString();
                                cmd.Parameters.AddWithValue("userId", user.Id);

                                accountId = (long)cmd.ExecuteScalar();
                            }
                            #endregion TABLE ACCOUNT

                            #region UPDATE USER
                            // Completes the two-way link User.AccountId → Account.Id. List, Count
                            // and GetAllActive(propertyId, accountId) filter on u.AccountId, so a
                            // user left without it would not appear in them.
                            using (NpgsqlCommand cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("UPDATE public.\"User\" set \"AccountId\" = @accountId where \"Id\" = @userId ;");

                                cmd.CommandText = sql.ToString();
                                cmd.Parameters.AddWithValue("accountId", accountId);
                                cmd.Parameters.AddWithValue("userId", user.Id);

                                cmd.ExecuteScalar();
                            }
                            #endregion UPDATE USER

                            #region TABLE PROPERTY
                            // The property is created under the new account, and its id feeds the
                            // UserProperty link below.
                            using (NpgsqlCommand cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("INSERT INTO public.\"Property\" ");
                                sql.AppendLine("           ( \"Name\",  \"AccountId\" )  VALUES (@propertyName,@accountId);");
                                sql.AppendLine("SELECT lastval(); ");

                                cmd.CommandText = sql.ToString();
                                cmd.Parameters.AddWithValue("propertyName", propertyName);
                                cmd.Parameters.AddWithValue("accountId", accountId);

                                propertyId = (long)cmd.ExecuteScalar();
                            }
                            #endregion TABLE PROPERTY

                            #region TABLE USER PROPERTY
                            // Without this link the user would not be found by the property-scoped
                            // queries, even though the user owns the account.
                            using (NpgsqlCommand cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("INSERT INTO public.\"UserProperty\" ");
                                sql.AppendLine("           ( \"PropertyId\",  \"UserId\" )  VALUES (@propertyId, @userId);");

                                cmd.CommandText = sql.ToString();
                                cmd.Parameters.AddWithValue("propertyId", propertyId);
                                cmd.Parameters.AddWithValue("userId", user.Id);

                                cmd.ExecuteScalar();
                            }
                            #endregion TABLE USER PROPERTY

                            #region TABLE RESOURCETYPE
                            // INSERT … SELECT copies every ResourceType row whose AccountId is 1
                            // and changes only AccountId to the new account. For example, three
                            // such rows produce three new rows with the same Name, GeometryType
                            // and Measurement. With no source rows, nothing is inserted and no
                            // error is raised.
                            using (NpgsqlCommand cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("INSERT INTO public.\"ResourceType\" ");
                                sql.AppendLine("           (\"Name\" ");
                                sql.AppendLine("           ,\"AccountId\" ");
                                sql.AppendLine("           ,\"GeometryType\" ");
                                sql.AppendLine("           ,\"Measurement\") ");
                                sql.AppendLine("SELECT ");
                                sql.AppendLine("           \"Name\" ");
                                sql.AppendLine("           ,@accountId ");
                                sql.AppendLine("           ,\"GeometryType\" ");
                                sql.AppendLine("           ,\"Measurement\" ");
                                sql.AppendLine("FROM ");
                                sql.AppendLine("           public.\"ResourceType\" ");
                                sql.AppendLine("WHERE ");
                                sql.AppendLine("           \"AccountId\" = 1 ");

                                cmd.CommandText = sql.ToString();
                                cmd.Parameters.AddWithValue("accountId", accountId);

                                cmd.ExecuteScalar();
                            }
                            #endregion TABLE RESOURCETYPE

                            #region TABLE SUPPLEMENTTYPE
                            // Same copy pattern as ResourceType: each SupplementType name of
                            // account 1 is duplicated under the new account.
                            using (NpgsqlCommand cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("INSERT INTO public.\"SupplementType\" ");
                                sql.AppendLine("           (\"Name\" ");
                                sql.AppendLine("           ,\"AccountId\") ");
                                sql.AppendLine("SELECT ");
                                sql.AppendLine("           \"Name\" ");
                                sql.AppendLine("           ,@accountId ");
                                sql.AppendLine("FROM ");
                                sql.AppendLine("           public.\"SupplementType\" ");
                                sql.AppendLine("WHERE ");
                                sql.AppendLine("           \"AccountId\" = 1 ");

                                cmd.CommandText = sql.ToString();
                                cmd.Parameters.AddWithValue("accountId", accountId);

                                cmd.ExecuteScalar();
                            }
                            #endregion TABLE SUPPLEMENTTYPE

                            #region TABLE EVENTTYPE
                            // Copies only the root event types of account 1, those with
                            // EventTypeFatherId null, so the copied value stays null. Children are
                            // left out; a copied child would keep a father id that points at
                            // account 1's rows. FatherTypeId is copied unchanged.
                            using (NpgsqlCommand cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("INSERT INTO public.\"EventType\" ");
                                sql.AppendLine("           (\"Name\" ");
                                sql.AppendLine("           ,\"AccountId\" ");
                                sql.AppendLine("           ,\"Default\" ");
                                sql.AppendLine("           ,\"Label\" ");
                                sql.AppendLine("           ,\"HistoryTypeId\" ");
                                sql.AppendLine("           ,\"EventTypeFatherId\" ");
                                sql.AppendLine("           ,\"FatherTypeId\") ");
                                sql.AppendLine("SELECT ");
                                sql.AppendLine("           \"Name\" ");
                                sql.AppendLine("           ,@accountId ");
                                sql.AppendLine("           ,\"Default\" ");
                                sql.AppendLine("           ,\"Label\" ");
                                sql.AppendLine("           ,\"HistoryTypeId\" ");
                                sql.AppendLine("           ,\"EventTypeFatherId\" ");
                                sql.AppendLine("           ,\"FatherTypeId\" ");
                                sql.AppendLine("FROM ");
                                sql.AppendLine("           public.\"EventType\" ");
                                sql.AppendLine("WHERE ");
                                sql.AppendLine("         \"EventTypeFatherId\" is null AND  \"AccountId\" = 1 ");

                                cmd.CommandText = sql.ToString();
                                cmd.Parameters.AddWithValue("accountId", accountId);

                                cmd.ExecuteScalar();
                            }

                            // Must run after the root copy. The subquery looks for the parent by
                            // Label 'eventType.handle' among the new account's rows, so it only
                            // sees what the previous statement inserted. If no such label was
                            // copied, the subquery yields NULL and the row is inserted without a
                            // parent instead of failing. LIMIT 1 picks a single row if the label
                            // occurs more than once, and the Label comparison is case-sensitive.
                            using (NpgsqlCommand cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("INSERT INTO public.\"EventType\" ");
                                sql.AppendLine("   (\"Name\",\"AccountId\",\"EventTypeFatherId\",\"Default\",\"Label\",\"HistoryTypeId\", \"FatherTypeId\") ");
                                sql.AppendLine(" VALUES('Pesagem', @accountId,(SELECT \"Id\" from public.\"EventType\" where \"Label\" = 'eventType.handle' AND \"AccountId\" = @accountId LIMIT 1), true,'eventtype.weighing',1 ,0) ");

                                cmd.CommandText = sql.ToString();
                                cmd.Parameters.AddWithValue("accountId", accountId);

                                cmd.ExecuteScalar();
                            }

                            // Same pattern, with the parent found by Label 'eventType.feed' in the
                            // new account. It too depends on the root copy having run first in
                            // this transaction.
                            using (NpgsqlCommand cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("INSERT INTO public.\"EventType\" ");
                                sql.AppendLine("   (\"Name\",\"AccountId\",\"EventTypeFatherId\",\"Default\",\"Label\",\"HistoryTypeId\", \"FatherTypeId\") ");
                                sql.AppendLine(" VALUES('Suplementação', @accountId,(SELECT \"Id\" from public.\"EventType\" where \"Label\" = 'eventType.feed' AND \"AccountId\" = @accountId LIMIT 1), true,'eventType.supplement',2 ,0) ");

                                cmd.CommandText = sql.ToString();
                                cmd.Parameters.AddWithValue("accountId", accountId);

                                cmd.ExecuteScalar();
                            }
                            #endregion TABLE EVENTTYPE

                            // Commits all the inserts and the update at once, so other connections
                            // never see a user without its account, property or copied types.
                            dbTran.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Any exception, from the database or from a cast of a lastval()
                            // result, undoes every step above before it is thrown again.
                            dbTran.Rollback();
                            throw ex;
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    // As in Create, only PostgresException is wrapped here; other exceptions keep
                    // their own type.
                    throw new RepositoryException("Erro ao tentar criar Usuario", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: User Create(User user)");
            _logger.LogDebug("return: [{0}]", user);

            return user;
        }

        /// <summary>
        /// Sets AcceptanceTerms to true for the username given. GetUsersIdWhoCanViewNotifies
        /// requires this flag, and AuthenticatedUser returns it. The match uses LIKE, which
        /// compares case-sensitively, unlike the LOWER comparisons in GetByUsername and
        /// AuthenticatedUser. LIKE also treats % and _ in the value as wildcards, so a value
        /// containing them can match several rows. Nothing in this class sets the flag back to
        /// false.
        /// </summary>
        public void AcceptanceTerms(string Username)
        {
            const string currentMethod = "void AcceptanceTerms(string Username)";

            _logger.LogDebug("enter in: {0}", currentMethod);
            _logger.LogDebug("Username: [{0}]", Username);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder("UPDATE public.\"User\" SET ");
                        sql.AppendLine("\"AcceptanceTerms\" = true WHERE \"Username\" Like @Username");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("@Username", Username);

                        // The affected row count is not read, so an unknown username completes
                        // without an error.
                        cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao atualizar o atributo termos de uso", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: {0}", currentMethod);
        }

        /// <summary>
        /// Loads one user's full profile whether or not the user is active, so deactivated users
        /// are returned too. Returns null when no row has that id. Password and AcceptanceTerms are
        /// not selected and stay unset on the object.
        /// </summary>
        public User GetById(long id)
        {
            const string currentMethod = "User GetById(long id)";

            _logger.LogDebug("enter in: {0}", currentMethod);
            _logger.LogDebug("id: [{0}]", id);

            // Stays null unless a row is read; that null is the caller's only sign that the id was
            // not found.
            User user = null;
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder("SELECT ");
                        sql.AppendLine("   \"Id\" ");
                        sql.AppendLine("	,\"Name\" ");
                        sql.AppendLine("	,\"Email\" ");
                        sql.AppendLine("	,\"Username\" ");
                        sql.AppendLine("	,\"Active\" ");
                        sql.AppendLine("	,\"AccountId\" ");
                        sql.AppendLine("	,\"RoleId\" ");
                        sql.AppendLine("	,\"ViewNotifies\" ");
                        sql.AppendLine("	,\"ReceiveEmailNotifies\" ");
                        sql.AppendLine("	,\"DefaultLanguage\" ");
                        sql.AppendLine("FROM public.\"User\" ");
                        sql.AppendLine("WHERE \"Id\" = @Id ");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("Id", id);

                        NpgsqlDataReader rows = cmd.ExecuteReader(CommandBehavior.Default);

                        // If more than one row matched, each would replace the previous one and
                        // the last would be returned.
                        while (rows.Read())
                        {
                            // Every column goes through ToString first. A NULL column arrives as
                            // DBNull, whose ToString is the empty string, and that picks the
                            // fallback. For example, a NULL RoleId gives ProfileId 0, a NULL Name
                            // gives null and a NULL DefaultLanguage gives an empty string. An
                            // Active value of true becomes "True", which Convert.ToBoolean turns
                            // back into true.
                            user = new User
                            {
                                Id = string.IsNullOrEmpty(rows["Id"].ToString()) ? 0 : Convert.ToInt64(rows["Id"].ToString()),
                                ProfileId = string.IsNullOrEmpty(rows["RoleId"].ToString()) ? 0 : Convert.ToInt64(rows["RoleId"].ToString()),
                                Name = string.IsNullOrEmpty(rows["Name"].ToString()) ? null : rows["Name"].ToString(),
                                Email = string.IsNullOrEmpty(rows["Email"].ToString()) ? null : rows["Email"].ToString(),
                                Username = string.IsNullOrEmpty(rows["Username"].ToString()) ? null : rows["Username"].ToString(),
                                Active = (!string.IsNullOrEmpty(rows["Active"].ToString()) && Convert.ToBoolean(rows["Active"].ToString())),
                                AccountId = string.IsNullOrEmpty(rows["AccountId"].ToString()) ? 0 : Convert.ToInt64(rows["AccountId"].ToString()),
                                ViewNotifies = (!string.IsNullOrEmpty(rows["ViewNotifies"].ToString()) && Convert.ToBoolean(rows["ViewNotifies"].ToString())),
                                ReceiveEmailNotifies = (!string.IsNullOrEmpty(rows["ReceiveEmailNotifies"].ToString()) && Convert.ToBoolean(rows["ReceiveEmailNotifies"].ToString())),
                                DefaultLanguage = string.IsNullOrEmpty(rows["DefaultLanguage"].ToString()) ? "" : rows["DefaultLanguage"].ToString(),
                            };
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter Usuario", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: {0}", currentMethod);
            _logger.LogDebug("return: [{0}]", user);

            return user;
        }
        /// <summary>
        /// Reads only the contact fields of one user. Id is copied from the argument, not from the
        /// row. Unlike GetById, NULL text columns become empty strings rather than null. Returns
        /// null when no row matches, and inactive users are included.
        /// </summary>
        public User GetEmailById(long id)
        {
            const string currentMethod = "User GetEmailById(long id)";

            _logger.LogDebug("enter in: {0}", currentMethod);
            _logger.LogDebug("id: [{0}]", id);

            User user = null;
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder("SELECT ");
                        sql.AppendLine("   \"Name\", ");
                        sql.AppendLine("   \"Email\", ");
                        sql.AppendLine("   \"DefaultLanguage\", ");
                        sql.AppendLine("   \"Username\" ");
                        sql.AppendLine("FROM public.\"User\" ");
                        sql.AppendLine("WHERE \"Id\" = @Id ");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("Id", id);

                        NpgsqlDataReader rows = cmd.ExecuteReader(CommandBehavior.Default);

                        while (rows.Read())
                        {
                            // All other User members, including Active and ProfileId, stay unset
                            // because they are not selected.
                            user = new User
                            {
                                Id = id,
                                Username = string.IsNullOrEmpty(rows["Username"].ToString()) ? "" : rows["Username"].ToString(),
                                Name = string.IsNullOrEmpty(rows["Name"].ToString()) ? "" : rows["Name"].ToString(),
                                Email = string.IsNullOrEmpty(rows["Email"].ToString()) ? "" : rows["Email"].ToString(),
                                DefaultLanguage = string.IsNullOrEmpty(rows["DefaultLanguage"].ToString()) ? "" : rows["DefaultLanguage"].ToString(),

                            };
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter Usuario", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: User GetById(long id)");
            _logger.LogDebug("return: [{0}]", user);

            return user;
        }
        /// <summary>
        /// Looks up a username case-insensitively: both sides pass through LOWER, so "Alice" and
        /// "alice" find the same row. Only the first row read is used. With no ORDER BY, which row
        /// that is when several usernames differ only in case is not defined. Inactive users are
        /// returned. AccountId, DefaultLanguage and ReceiveEmailNotifies are not loaded.
        /// </summary>
        public User GetByUsername(string username)
        {
            const string currentMethod = "User GetByUsername(int username)";

            _logger.LogDebug("enter in: {0}", currentMethod);
            _logger.LogDebug("username: [{0}]", username);

            User user = null;
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder("SELECT ");
                        sql.AppendLine("   \"Id\" ");
                        sql.AppendLine("	,\"Name\" ");
                        sql.AppendLine("	,\"Email\" ");
                        sql.AppendLine("	,\"Username\" ");
                        sql.AppendLine("	,\"Active\" ");
                        sql.AppendLine("	,\"RoleId\" ");
                        sql.AppendLine("	,\"ViewNotifies\" ");
                        sql.AppendLine("FROM public.\"User\" ");
                        sql.AppendLine("WHERE LOWER(\"Username\") = LOWER(@Username) ");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("Username", username);

                        NpgsqlDataReader rows = cmd.ExecuteReader(CommandBehavior.Default);

                        // A single Read keeps the first match, while GetById and GetByEmail loop
                        // and keep the last.
                        if (rows.Read())
                        {
                            user = new User
                            {
                                Id = string.IsNullOrEmpty(rows["Id"].ToString()) ? 0 : Convert.ToInt64(rows["Id"].ToString()),
                                ProfileId = string.IsNullOrEmpty(rows["RoleId"].ToString()) ? 0 : Convert.ToInt64(rows["RoleId"].ToString()),
                                Name = string.IsNullOrEmpty(rows["Name"].ToString()) ? null : rows["Name"].ToString(),
                                Email = string.IsNullOrEmpty(rows["Email"].ToString()) ? null : rows["Email"].ToString(),
                                Username = string.IsNullOrEmpty(rows["Username"].ToString()) ? null : rows["Username"].ToString(),
                                Active = (!string.IsNullOrEmpty(rows["Active"].ToString()) && Convert.ToBoolean(rows["Active"].ToString())),
                                ViewNotifies = (!string.IsNullOrEmpty(rows["ViewNotifies"].ToString()) && Convert.ToBoolean(rows["ViewNotifies"].ToString()))
                            };
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter Usuario", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: User GetByUsername(string username)");
            _logger.LogDebug("return: [{0}]", user);

            return user;
        }

        /// <summary>
        /// Returns the user only when the username matches case-insensitively, the stored Password
        /// equals ComputeSHA1 of the supplied password, and Active is true; otherwise it returns
        /// null. A wrong password, an unknown username and an inactive user all give the same null,
        /// so callers cannot tell them apart. Only the username is written to the log.
        /// </summary>
        public User AuthenticatedUser(String username, String password)
        {
            const string currentMethod = "User AuthenticatedUser(string username, string password)";

            _logger.LogDebug("enter in: {0}", currentMethod);
            _logger.LogDebug("username: [{0}]", username);

            User user = null;
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder("SELECT ");
                        sql.AppendLine("   \"Id\" ");
                        sql.AppendLine("	,\"Name\" ");
                        sql.AppendLine("	,\"Email\" ");
                        sql.AppendLine("	,\"Username\" ");
                        sql.AppendLine("   ,\"DefaultLanguage\"  ");
                        sql.AppendLine("	,\"Active\" ");
                        // AcceptanceTerms is read so the caller can see right after login whether
                        // the AcceptanceTerms method still has to be called.
                        sql.AppendLine("	,\"AcceptanceTerms\" ");
                        sql.AppendLine("	,\"RoleId\" ");
                        sql.AppendLine("FROM public.\"User\" ");
                        sql.AppendLine("WHERE LOWER(\"Username\") = LOWER(@username) ");
                        sql.AppendLine("AND \"Password\" = @password ");
                        sql.AppendLine("AND \"Active\" = true ");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("username", username);
                        // This must be the same function every password write uses. If it
                        // differed, no stored password would ever match.
                        cmd.Parameters.AddWithValue("password", ComputeSHA1(password));

                        NpgsqlDataReader rows = cmd.ExecuteReader(CommandBehavior.Default);

                        // Active and the password hash are already enforced in SQL, so any row
                        // read here is a valid login. If several rows matched, the last one read
                        // is returned.
                        while (rows.Read())
                        {
                            user = new User
                            {
                                Id = string.IsNullOrEmpty(rows["Id"].ToString()) ? 0 : Convert.ToInt64(rows["Id"].ToString()),
                                ProfileId = string.IsNullOrEmpty(rows["RoleId"].ToString()) ? 0 : Convert.ToInt64(rows["RoleId"].ToString()),
                                Name = string.IsNullOrEmpty(rows["Name"].ToString()) ? null : rows["Name"].ToString(),
                                Email = string.IsNullOrEmpty(rows["Email"].ToString()) ? null : rows["Email"].ToString(),
                                Username = string.IsNullOrEmpty(rows["Username"].ToString()) ? null : rows["Username"].ToString(),
                                Active = (!string.IsNullOrEmpty(rows["Active"].ToString()) && Convert.ToBoolean(rows["Active"].ToString())),
                                AcceptanceTerms = (!string.IsNullOrEmpty(rows["AcceptanceTerms"].ToString()) && Convert.ToBoolean(rows["AcceptanceTerms"].ToString())),
                                DefaultLanguage = string.IsNullOrEmpty(rows["DefaultLanguage"].ToString()) ? "" : rows["DefaultLanguage"].ToString(),
                            };
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar autenticar usuario", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: {0}", currentMethod);
            _logger.LogDebug("return: [{0}]", user);

            return user;
        }

        /// <summary>
        /// Finds a user by email case-insensitively through LOWER on both sides, including inactive
        /// users. Returns null when nothing matches and the last row read when several do.
        /// AccountId, DefaultLanguage and the notification settings are not loaded.
        /// </summary>
        public User GetByEmail(String email)
        {
            const string currentMethod = "User GetByEmail(string email)";

            _logger.LogDebug("enter in: {0}", currentMethod);
            _logger.LogDebug("email: [{0}]", email);

            User user = null;
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder("SELECT ");
                        sql.AppendLine(@"		""Id"" ");
                        sql.AppendLine(@"		,""Name"" ");
                        sql.AppendLine(@"		,""Email"" ");
                        sql.AppendLine(@"		,""Username"" ");
                        sql.AppendLine(@"		,""Active"" ");
                        sql.AppendLine(@"		,""RoleId"" ");
                        sql.AppendLine("FROM public.\"User\" ");
                        sql.AppendLine("WHERE LOWER(\"Email\") = LOWER(@Email)");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("Email", email);

                        NpgsqlDataReader rows = cmd.ExecuteReader(CommandBehavior.Default);

                        while (rows.Read())
                        {
                            user = new User
                            {
                                Id = string.IsNullOrEmpty(rows["Id"].ToString()) ? 0 : Convert.ToInt64(rows["Id"].ToString()),
                                ProfileId = string.IsNullOrEmpty(rows["RoleId"].ToString()) ? 0 : Convert.ToInt64(rows["RoleId"].ToString()),
                                Name = string.IsNullOrEmpty(rows["Name"].ToString()) ? null : rows["Name"].ToString(),
                                Email = string.IsNullOrEmpty(rows["Email"].ToString()) ? null : rows["Email"].ToString(),
                                Username = string.IsNullOrEmpty(rows["Username"].ToString()) ? null : rows["Username"].ToString(),
                                Active = (!string.IsNullOrEmpty(rows["Active"].ToString()) && Convert.ToBoolean(rows["Active"].ToString())),
                            };
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter usuario", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: {0}", currentMethod);
            _logger.LogDebug("return: [{0}]", user);

            return user;
        }

        /// <summary>
        /// Returns one page of the users linked to propertyId whose name, email or username
        /// contains the search text, ordered by Name. A user's Locked flag is set when the user
        /// owns the account behind the property or has any TaskEventUser row. Count applies the
        /// same filter, and the two must be kept in step so page totals agree.
        /// </summary>
        public ICollection<User> List(string search, int limit, long offset, long propertyId)
        {
            const string currentMethod = "ICollection<User> List(string search, int limit, long offset, long propertyId)";

            _logger.LogDebug("enter in: {0}", currentMethod);
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            // Starts empty, so an empty list, never null, is returned when no row matches.
            ICollection<User> users = new List<User>();
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder("SELECT ");
                        sql.AppendLine("   u.\"Id\" ");
                        sql.AppendLine("  ,u.\"Name\" ");
                        sql.AppendLine("  ,u.\"Email\" ");
                        sql.AppendLine("  ,u.\"Username\" ");
                        sql.AppendLine("  ,u.\"Active\" ");
                        sql.AppendLine("  ,u.\"RoleId\" ");
                        // Counts the joined rows in which the property's account is owned by this
                        // user. After grouping by user, it is above 0 exactly when the user owns
                        // that account.
                        sql.AppendLine("  ,COUNT(CASE WHEN a.\"OwnerId\" = u.\"Id\" THEN 1 END) AS CountAccount ");
                        // The correlated subquery counts every task assignment of the user, not
                        // only those under this property.
                        sql.AppendLine("  ,(SELECT COUNT(*) FROM public.\"TaskEventUser\" t WHERE t.\"UserId\" = u.\"Id\") AS CountTask ");
                        sql.AppendLine("FROM public.\"UserProperty\" up ");
                        // These are LEFT JOINs, but the WHERE tests on u and a reject rows where
                        // either side is missing, because comparisons with NULL are never true.
                        // They therefore behave as inner joins.
                        sql.AppendLine("LEFT JOIN public.\"User\" u ON up.\"UserId\" = u.\"Id\" ");
                        sql.AppendLine("LEFT JOIN public.\"Property\" p ON up.\"PropertyId\" = p.\"Id\" ");
                        sql.AppendLine("LEFT JOIN public.\"Account\" a ON p.\"AccountId\" = a.\"Id\" ");
                        sql.AppendLine("WHERE (LOWER(u.\"Name\") LIKE LOWER(@search) ");
                        sql.AppendLine("	OR LOWER(u.\"Email\") LIKE LOWER(@search) ");
                        sql.AppendLine("	OR LOWER(u.\"Username\") LIKE LOWER(@search)) ");
                        sql.AppendLine("	AND up.\"PropertyId\" = @PropertyId ");
                        // Keeps only users whose own AccountId is the account that owns the
                        // property, so users linked to the property but belonging to another
                        // account are left out.
                        sql.AppendLine("	AND u.\"AccountId\" = a.\"Id\" ");
                        // Grouping by the user's columns merges several UserProperty rows for the
                        // same user and property into one entry and makes the COUNT above per
                        // user.
                        sql.AppendLine("GROUP BY ");
                        sql.AppendLine("   u.\"Id\" ");
                        sql.AppendLine("  ,u.\"Name\" ");
                        sql.AppendLine("  ,u.\"Email\" ");
                        sql.AppendLine("  ,u.\"Username\" ");
                        sql.AppendLine("  ,u.\"Active\" ");
                        sql.AppendLine("  ,u.\"RoleId\" ");
                        sql.AppendLine("ORDER BY u.\"Name\" ASC  ");
                        // limit is the page size and offset the number of rows skipped. For
                        // example, limit 10 and offset 20 return the third page of ten.
                        sql.AppendLine("LIMIT @limit OFFSET @offset ");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("limit", limit);
                        cmd.Parameters.AddWithValue("offset", offset);
                        cmd.Parameters.AddWithValue("PropertyId", propertyId);
                        // The text ValidateSearch returns is wrapped in % on both sides for a
                        // substring match. For example, "ana" becomes "%ana%" and, after LOWER,
                        // matches a username such as "Banana01".
                        cmd.Parameters.AddWithValue("search", string.Format("%{0}%", ValidateSearch(search)));

                        NpgsqlDataReader rows = cmd.ExecuteReader(CommandBehavior.Default);

                        User user = null;
                        while (rows.Read())
                        {
                            user = new User
                            {
                                Id = string.IsNullOrEmpty(rows["Id"].ToString()) ? 0 : Convert.ToInt64(rows["Id"].ToString()),
                                ProfileId = string.IsNullOrEmpty(rows["RoleId"].ToString()) ? 0 : Convert.ToInt64(rows["RoleId"].ToString()),
                                Name = string.IsNullOrEmpty(rows["Name"].ToString()) ? null : rows["Name"].ToString(),
                                Username = string.IsNullOrEmpty(rows["Username"].ToString()) ? null : rows["Username"].ToString(),
                                Email = string.IsNullOrEmpty(rows["Email"].ToString()) ? null : rows["Email"].ToString(),
                                Active = (!string.IsNullOrEmpty(rows["Active"].ToString()) && Convert.ToBoolean(rows["Active"].ToString()))
                            };

                            // Either count being positive marks the user Locked. For example,
                            // CountAccount 0 with CountTask 3 still sets it. When both are 0,
                            // Locked is left unset.
                            if ((string.IsNullOrEmpty(rows["CountAccount"].ToString()) ? 0 : Convert.ToInt32(rows["CountAccount"].ToString())) > 0 ){
                                user.Locked = true;
                            }
                            if ((string.IsNullOrEmpty(rows["CountTask"].ToString()) ? 0 : Convert.ToInt32(rows["CountTask"].ToString())) > 0)
                            {
                                user.Locked = true;
                            }

                            users.Add(user);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Usuarios", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: {0}", currentMethod);
            _logger.LogDebug("return: [{0}]", users);

            return users;
        }

        /// <summary>
        /// Lists the active users linked to propertyId whose own AccountId equals accountId, with
        /// only Id and Name filled, ordered by Name. A user linked to the property by more than one
        /// UserProperty row would appear once per link, since there is no grouping.
        /// </summary>
        public ICollection<User> GetAllActive(long propertyId, long accountId)
        {
            const string currentMethod = "ICollection<User> GetAllActive(long propertyId, long accountId)";

            _logger.LogDebug("enter in: {0}", currentMethod);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("accountId: [{0}]", accountId);

            // Starts empty and is returned empty, not null, when nothing matches.
            ICollection<User> users = new List<User>();
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder("SELECT ");
                        sql.AppendLine("   u.\"Id\" ");
                        sql.AppendLine("	,u.\"Name\" ");
                        sql.AppendLine("FROM public.\"User\" AS u ");
                        // The INNER JOIN drops users with no UserProperty row, and the PropertyId
                        // test narrows the links to this one property.
                        sql.AppendLine(@"INNER JOIN ""UserProperty"" up ON up.""UserId"" = u.""Id"" ");
                        sql.AppendLine(@"WHERE u.""Active"" = true ");
                        sql.AppendLine(@"   AND u.""AccountId"" = @AccountId  ");
                        sql.AppendLine(@"   AND up.""PropertyId"" = @PropertyId ");
                        sql.AppendLine(@"ORDER BY u.""Name"" ASC  ");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("AccountId", accountId);
                        cmd.Parameters.AddWithValue("PropertyId", propertyId);

                        NpgsqlDataReader rows = cmd.ExecuteReader(CommandBehavior.Default);

                        User user = null;
                        while (rows.Read())
                        {
                            user = new User
                            {
                                Id = string.IsNullOrEmpty(rows["Id"].ToString()) ? 0 : Convert.ToInt64(rows["Id"].ToString()),
                                Name = string.IsNullOrEmpty(rows["Name"].ToString()) ? null : rows["Name"].ToString()
                            };

                            users.Add(user);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Usuarios", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: {0}", currentMethod);
            _logger.LogDebug("return: [{0}]", users);

            return users;
        }
        /// <summary>
        /// Same Id and Name projection, but across all accounts and properties: every active user,
        /// ordered by Name.
        /// </summary>
        public ICollection<User> GetAllActive()
        {
            const string currentMethod = "ICollection<User> GetAllActive()";

            _logger.LogDebug("enter in: {0}", currentMethod);

            // Starts empty, so a database with no active users yields an empty list.
            ICollection<User> users = new List<User>();
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder("SELECT ");
                        sql.AppendLine("   u.\"Id\" ");
                        sql.AppendLine("	,u.\"Name\" ");
                        sql.AppendLine("FROM public.\"User\" AS u ");
                        sql.AppendLine(@"WHERE u.""Active"" = true ");
                        sql.AppendLine(@"ORDER BY u.""Name"" ASC  ");

                        cmd.CommandText = sql.ToString();

                        NpgsqlDataReader rows = cmd.ExecuteReader(CommandBehavior.Default);

                        User user = null;
                        while (rows.Read())
                        {
                            user = new User
                            {
                                Id = string.IsNullOrEmpty(rows["Id"].ToString()) ? 0 : Convert.ToInt64(rows["Id"].ToString()),
                                Name = string.IsNullOrEmpty(rows["Name"].ToString()) ? null : rows["Name"].ToString()
                            };

                            users.Add(user);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Usuarios", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: {0}", currentMethod);
            _logger.LogDebug("return: [{0}]", users);

            return users;
        }       
        /// <summary>
        /// Returns the active users assigned to taskEventId through TaskEventUser, ordered by Name.
        /// Assigned users who were deactivated are left out of the result.
        /// </summary>
        public ICollection<User> GetAllByTaskId(long taskEventId)
        {
            const string currentMethod = "ICollection<User> GetAllByTaskId(long taskEventId)";

            _logger.LogDebug("enter in: {0}", currentMethod);
            _logger.LogDebug("taskEventId: [{0}]", taskEventId);

            ICollection<User> users = new List<User>();
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder("SELECT ");
                        sql.AppendLine("   u.\"Id\" ");
                        sql.AppendLine("	,u.\"Name\" ");
                        sql.AppendLine("FROM public.\"TaskEventUser\" teu ");
                        sql.AppendLine(@"INNER JOIN ""User"" u ON teu.""UserId"" = u.""Id"" ");
                        sql.AppendLine(@"WHERE teu.""TaskEventId"" = @TaskEventId  ");
                        sql.AppendLine(@"AND u.""Active"" = true ");
                        sql.AppendLine(@"ORDER BY u.""Name"" ASC  ");

                        // Adding the parameter before setting CommandText works, because Npgsql
                        // binds parameters by name only when the command runs.
                        cmd.Parameters.AddWithValue("TaskEventId", taskEventId);
                        cmd.CommandText = sql.ToString();

                        NpgsqlDataReader rows = cmd.ExecuteReader(CommandBehavior.Default);

                        User user = null;
                        while (rows.Read())
                        {
                            user = new User
                            {
                                Id = string.IsNullOrEmpty(rows["Id"].ToString()) ? 0 : Convert.ToInt64(rows["Id"].ToString()),
                                Name = string.IsNullOrEmpty(rows["Name"].ToString()) ? null : rows["Name"].ToString()
                            };

                            users.Add(user);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Usuarios", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: {0}", currentMethod);
            _logger.LogDebug("return: [{0}]", users);

            return users;
        }

        /// <summary>
        /// Returns the ids of users linked to propertyId who are active, have ViewNotifies set and
        /// have accepted the terms. A user needs ViewNotifies through Create or Update and
        /// AcceptanceTerms through the AcceptanceTerms method to appear.
        /// </summary>
        public ICollection<Int64> GetUsersIdWhoCanViewNotifies(long propertyId)
        {
            const string currentMethod = "ICollection<long> GetUsersIdWhoCanViewNotifies(long propertyId)";

            _logger.LogDebug("enter in: {0}", currentMethod);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            // Starts empty; a property with no qualifying users yields an empty list.
            ICollection<long> usersId = new List<long>();
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder("SELECT   ");
                        sql.AppendLine("    up.\"UserId\"  ");
                        sql.AppendLine("FROM public.\"UserProperty\" up ");
                        sql.AppendLine("LEFT JOIN public.\"User\" u");
                        // Active sits in the ON clause, so an inactive user joins as all NULLs.
                        // The WHERE test on ViewNotifies then fails for that row and removes it,
                        // giving the same result as an inner join with Active in the WHERE.
                        sql.AppendLine("   ON up.\"UserId\" = u.\"Id\" AND u.\"Active\" = true ");
                        sql.AppendLine("WHERE up.\"PropertyId\" = @PropertyId  AND u.\"ViewNotifies\" = true  ");
                        sql.AppendLine("AND u.\"AcceptanceTerms\" = true  ");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("PropertyId", propertyId);
                        NpgsqlDataReader rows = cmd.ExecuteReader(CommandBehavior.Default);

                        long userId = 0;
                        while (rows.Read())
                        {
                            // The id comes from the UserProperty side, which is never null for
                            // rows that pass the WHERE. The 0 fallback is only the shared NULL
                            // pattern.
                            userId = string.IsNullOrEmpty(rows["UserId"].ToString()) ? 0 : Convert.ToInt64(rows["UserId"].ToString());

                            usersId.Add(userId);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar os ids dos usuarios que podem visualizar notificações.", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: {0}", currentMethod);
            _logger.LogDebug("return: [{0}]", usersId);

            return usersId;
        }

        /// <summary>
        /// Counts the rows List pages through for the same search and propertyId, with the same
        /// joins and filters but no GROUP BY. It therefore counts UserProperty rows, and matches
        /// List's total number of users only while each user has one link to the property. Both
        /// WHERE clauses must change together.
        /// </summary>
        public int Count(string search, long propertyId)
        {
            const string currentMethod = "int Count(string search, long propertyId)";

            _logger.LogDebug("enter in: {0}", currentMethod);
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            // Stays 0 if the query were to return no row.
            int contador = 0;
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder("SELECT ");
                        sql.AppendLine("   COUNT(*) AS countUser ");
                        sql.AppendLine("FROM public.\"UserProperty\" up ");
                        sql.AppendLine("LEFT JOIN public.\"User\" u ON up.\"UserId\" = u.\"Id\" ");
                        sql.AppendLine("LEFT JOIN public.\"Property\" p ON up.\"PropertyId\" = p.\"Id\" ");
                        sql.AppendLine("LEFT JOIN public.\"Account\" a ON p.\"AccountId\" = a.\"Id\" ");
                        sql.AppendLine("WHERE (LOWER(u.\"Name\") LIKE LOWER(@search) ");
                        sql.AppendLine("   OR LOWER(u.\"Email\") LIKE LOWER(@search) ");
                        sql.AppendLine("	OR LOWER(u.\"Username\") LIKE LOWER(@search)) ");
                        sql.AppendLine("	AND up.\"PropertyId\" = @PropertyId ");
                        sql.AppendLine("	AND u.\"AccountId\" = a.\"Id\" ");

                        cmd.CommandText = sql.ToString();

                        // Built exactly as in List, so the same text selects the same users in
                        // both.
                        cmd.Parameters.AddWithValue("search", string.Format("%{0}%", ValidateSearch(search)));
                        cmd.Parameters.AddWithValue("PropertyId", propertyId);
                        NpgsqlDataReader rows = cmd.ExecuteReader(CommandBehavior.Default);

                        if (rows.Read())
                        {
                            // COUNT(*) always yields one row, even with no matches, so the result
                            // is 0 rather than a missing row.
                            contador = string.IsNullOrEmpty(rows["countUser"].ToString()) ? 0 : Convert.ToInt32(rows["countUser"].ToString());
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Usuario", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: int Count(string search)");
            _logger.LogDebug("return: [{0}]", contador);

            return contador;
        }

        /// <summary>
        /// Reports whether username belongs to the OwnerId user of account accountId, the link
        /// CreateNewUser sets up. The username comparison uses LIKE, so it is case-sensitive and
        /// treats % and _ as wildcards. Active is not checked, so a deactivated owner still counts.
        /// </summary>
        public bool IsOwner(string username, long accountId)
        {
            const string currentMethod = "bool IsOwner(string username, long accountId)";

            _logger.LogDebug("enter in: {0}", currentMethod);
            _logger.LogDebug("username: [{0}]", username);
            _logger.LogDebug("accountId: [{0}]", accountId);

            // Holds the number of matching user–account pairs; only whether it exceeds 0 matters.
            int contador = 0;
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder("SELECT ");
                        sql.AppendLine("	COUNT(*) AS countUser ");
                        sql.AppendLine("FROM public.\"User\" u ");
                        sql.AppendLine("INNER JOIN public.\"Account\" a ON u.\"Id\" = a.\"OwnerId\" ");
                        sql.AppendLine("WHERE u.\"Username\" like @Username ");
                        sql.AppendLine("AND a.\"Id\" = @AccountId ");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("Username", username);
                        cmd.Parameters.AddWithValue("AccountId", accountId);

                        NpgsqlDataReader rows = cmd.ExecuteReader(CommandBehavior.Default);

                        if (rows.Read())
                        {
                            contador = string.IsNullOrEmpty(rows["countUser"].ToString()) ? 0 : Convert.ToInt32(rows["countUser"].ToString());
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Usuario", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: int IsOwner(string username, long accountId)");
            _logger.LogDebug("return: [{0}]", contador);

            // Any positive count means owner. A username pattern matching several users could push
            // the count above 1 and the result is still true.
            if (contador > 0) return true;

            return false;
        }
    }
}
