/*
 * Reads and writes rows of the PostgreSQL "Classification" table for the Classification model,
 * opening a new connection from the "WorkFlow" connection string on every call. Each method
 * follows the same path: log the call and its arguments, build the SQL text, bind named
 * parameters, execute, map any reader rows into Classification objects, then log the result. Only
 * PostgresException is wrapped into a RepositoryException, and the base class's CloseResources
 * runs in each finally block. Delete is logical: it clears the Active flag, which GetAll and
 * GetAllByGender filter on, while GetById returns a row whatever its flag.
 */
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using Npgsql;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// Repository implementation for Classification model
    /// </summary>
    public class ClassificationRepository : NpgsqlBaseRepository, IClassificationRepository
    {
        /// <summary>
        /// Default logger
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Localizer method
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;

        #region Methods
        /// <summary>
        /// The localizer stored here is used only by GetAll and GetAllByGender, which pass each
        /// stored Label through it; the logger records entry, arguments and results at Debug level
        /// in every method.
        /// </summary>
        public ClassificationRepository(ILogger<ClassificationRepository> logger,
            IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// Create a new classification
        /// </summary>
        /// <param name="classification"></param>
        /// <returns></returns>
        public Classification Create(Classification classification)
        {
            _logger.LogDebug("enter in: Classification Create(Classification classification)");
            _logger.LogDebug("classification: [{0}]", classification);

            // The using block disposes the connection when the method leaves, also when an
            // exception escapes, so no connection outlives a call.
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {

                    // Opening inside the try means a PostgresException raised while connecting is
                    // also wrapped into a RepositoryException.
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder cmdText = new StringBuilder();

                        cmdText.AppendLine("INSERT INTO public.\"Classification\" ");
                        cmdText.AppendLine("           (\"Name\" ");
                        cmdText.AppendLine("           ,\"Label\"  ");
                        cmdText.AppendLine("           ,\"Gender\"  ");
                        cmdText.AppendLine("           ,\"ClassificationTypeId\")  ");

                        cmdText.AppendLine("VALUES ");
                        cmdText.AppendLine("           (@Name ");
                        cmdText.AppendLine("           ,@Label ");
                        cmdText.AppendLine("           ,@Gender  ");
                        cmdText.AppendLine("           ,@ClassificationTypeId);  ");
                        // lastval() returns the value most recently produced by a sequence in this
                        // session, so it must run in the same command and on the same connection
                        // directly after the INSERT to yield the new row's key.
                        cmdText.AppendLine("SELECT lastval(); ");

                        cmd.CommandText = cmdText.ToString();
                        cmd.Parameters.AddWithValue("Name", classification.Name);
                        cmd.Parameters.AddWithValue("Label", classification.Label);
                        // Gender is stored as its integer value, and the read methods cast it back
                        // the same way, so the enum's numeric values must stay stable.
                        cmd.Parameters.AddWithValue("Gender", (int)classification.Gender);
                        // ClassificationType must not be null here, otherwise reading its Id
                        // throws a NullReferenceException before the command runs.
                        cmd.Parameters.AddWithValue("ClassificationTypeId", classification.ClassificationType.Id);

                        // The scalar from lastval() is converted to long and written back onto the
                        // same object that is then returned, so callers see the new Id on the
                        // instance they passed in.
                        classification.Id = System.Convert.ToInt64(cmd.ExecuteScalar());
                    }
                }

                catch (PostgresException ex)
                {
                    // Only PostgresException is caught; other exceptions, such as a failed Convert
                    // or a NullReferenceException, propagate unwrapped to the caller.
                    throw new RepositoryException("Erro ao tentar criar Classification", ex);
                }

                finally
                {
                    // Runs on success and on failure, before the using block disposes the
                    // connection.
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Classification Create(Classification classification)");
            _logger.LogDebug("return: [{0}]", classification);
            return classification;
        }

        /// <summary>
        /// Update a classification
        /// </summary>
        /// <param name="classification"></param>
        /// <returns></returns>
        public Classification Update(Classification classification)
        {
            _logger.LogDebug("enter in: Classification Update(Classification classification)");
            _logger.LogDebug("classification: [{0}]", classification);

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    // Update needs an existing Id; the new values overwrite all four columns at
                    // once.
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder cmdText = new StringBuilder();
                        cmdText.AppendLine("UPDATE public.\"Classification\" ");
                        cmdText.AppendLine("		SET \"Name\" = @Name ");
                        cmdText.AppendLine("		,\"Label\" = @Label ");
                        cmdText.AppendLine("		,\"Gender\" = @Gender ");
                        cmdText.AppendLine("		,\"ClassificationTypeId\" = @ClassificationTypeId ");
                        // When no row has this Id the statement changes nothing and raises no
                        // error, so the caller cannot tell a missing row from a successful update.
                        cmdText.AppendLine("WHERE \"Id\" = @Id");

                        cmd.CommandText = cmdText.ToString();
                        cmd.Parameters.AddWithValue("Id", classification.Id);
                        cmd.Parameters.AddWithValue("Name", classification.Name);
                        cmd.Parameters.AddWithValue("Label", classification.Label);
                        cmd.Parameters.AddWithValue("Gender", (int)classification.Gender);
                        cmd.Parameters.AddWithValue("ClassificationTypeId", classification.ClassificationType.Id);

                        // The command returns no rows, so the scalar result is discarded; the
                        // method returns the input object as given.
                        cmd.ExecuteScalar();
                    }
                }

                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar atualizar Classification", ex);
                }

                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Classification Update(Classification classification)");
            _logger.LogDebug("return: [{0}]", classification);
            return classification;
        }

        /// <summary>
        /// Delete a classification
        /// </summary>
        /// <param name="id"></param>
        public void Delete(int id)
        {
            _logger.LogDebug("enter in: void Delete(int id)");
            _logger.LogDebug("id: [{0}]", id);

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder cmdText = new StringBuilder();
                        // Deletion is logical: the row stays in the table with Active set to
                        // false, so GetAll and GetAllByGender stop listing it while GetById can
                        // still load it.
                        cmdText.AppendLine("UPDATE public.\"Classification\" ");
                        cmdText.AppendLine("		SET \"Active\" = false ");
                        cmdText.AppendLine("WHERE \"Id\" = @Id");

                        cmd.CommandText = cmdText.ToString();
                        cmd.Parameters.AddWithValue("Id", id);

                        // As in Update, an unknown id changes no row and raises no error.
                        cmd.ExecuteScalar();
                    }
                }

                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar deletar logicamente uma Classification", ex);
                }

                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: void Delete(int id)");
        }

        /// <summary>
        /// Get a Classification by id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Classification GetById(int id)
        {
            _logger.LogDebug("enter in: Classification GetById(int id)");
            _logger.LogDebug("id: [{0}]", id);

            // Stays null when no row matches, so callers must check for null rather than expect an
            // exception.
            Classification classification = null;
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder cmdText = new StringBuilder();
                        cmdText.AppendLine("SELECT ");
                        cmdText.AppendLine("		\"Id\" ");
                        cmdText.AppendLine("		,\"Name\" ");
                        cmdText.AppendLine("		,\"Label\" ");
                        cmdText.AppendLine("		,\"Gender\" ");
                        cmdText.AppendLine("		,\"ClassificationTypeId\" ");
                        cmdText.AppendLine("FROM public.\"Classification\" ");
                        // There is no Active condition here, so a logically deleted classification
                        // is still returned.
                        cmdText.AppendLine("WHERE \"Id\" = @Id ");

                        cmd.CommandText = cmdText.ToString();
                        cmd.Parameters.AddWithValue("Id", id);

                        using (NpgsqlDataReader reader = cmd.ExecuteReader(CommandBehavior.Default))
                        {
                            // Each row overwrites the previous object, so if more than one row
                            // matched, the last one read is returned.
                            while (reader.Read())
                            {
                                // A NULL column is read as DBNull, whose ToString() is empty, so
                                // it maps to 0 or null; for example a NULL Gender becomes
                                // (GenderEnum)0 and a NULL ClassificationTypeId gives a
                                // ClassificationType with Id 0, while only the Id is set on that
                                // nested object.
                                classification = new Classification
                                {
                                    Id = (string.IsNullOrEmpty(reader["Id"].ToString())) ? 0 : System.Convert.ToInt32(reader["Id"].ToString()),
                                    Name = (string.IsNullOrEmpty(reader["Name"].ToString())) ? null : reader["Name"].ToString(),
                                    Label = (string.IsNullOrEmpty(reader["Label"].ToString())) ? null : reader["Label"].ToString(),
                                    Gender = (GenderEnum)((string.IsNullOrEmpty(reader["Gender"].ToString())) ? 0 : System.Convert.ToInt32(reader["Gender"].ToString())),
                                    ClassificationType = new ClassificationType
                                    {
                                        Id = (string.IsNullOrEmpty(reader["ClassificationTypeId"].ToString())) ? 0 : System.Convert.ToInt32(reader["ClassificationTypeId"].ToString()),
                                    },
                                };
                            }
                        }
                    }
                }

                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter Classification", ex);
                }

                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Classification GetById(int id)");
            _logger.LogDebug("return: [{0}]", classification);
            return classification;
        }

        /// <summary>
        /// List All Classification
        /// </summary>
        /// <returns></returns>
        public ICollection<Classification> GetAll()
        {
            _logger.LogDebug("enter in: ICollection<Classification> GetAll()");

            // Returned empty, never null, when no active row exists.
            ICollection<Classification> classifications = new List<Classification>();
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder cmdText = new StringBuilder();
                        cmdText.AppendLine("SELECT ");
                        cmdText.AppendLine("		c.\"Id\" ");
                        cmdText.AppendLine("		,c.\"Label\" ");
                        cmdText.AppendLine("FROM public.\"Classification\" c ");
                        cmdText.AppendLine("WHERE c.\"Active\" = true ");
                        // Sorted by the stored Name, although Name is not selected or set on the
                        // returned objects.
                        cmdText.AppendLine("ORDER BY c.\"Name\" ASC ");

                        cmd.CommandText = cmdText.ToString();

                        using (NpgsqlDataReader reader = cmd.ExecuteReader(CommandBehavior.Default))
                        {
                            Classification classification = null;
                            while (reader.Read())
                            {
                                // Only Id and Label are filled; Name, Gender and
                                // ClassificationType keep their defaults. The stored Label is used
                                // as a resource key and the localized string is assigned through
                                // LocalizedString's conversion to string.
                                classification = new Classification
                                {
                                    Id = (string.IsNullOrEmpty(reader["Id"].ToString())) ? 0 : System.Convert.ToInt64(reader["Id"].ToString()),
                                    Label = _localizer[(string.IsNullOrEmpty(reader["Label"].ToString())) ? null : reader["Label"].ToString()],
                                };
                                // Each row gets its own object before it is added, so entries in
                                // the list are distinct instances.
                                classifications.Add(classification);
                            }
                        }
                    }
                }

                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar as Classificações", ex);
                }

                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<Classification> GetAll()");
            _logger.LogDebug("return: [{0}]", classifications);
            return classifications;
        }

        /// <summary>
        /// List All Classification by Gender Filter
        /// Priority Both,  Male or Female
        /// </summary>
        /// <returns></returns>
        public ICollection<Classification> GetAllByGender(GenderEnum gender)
        {
            _logger.LogDebug("enter in: ICollection<Classification> GetAllByGender(GenderEnum gender)");
            _logger.LogDebug("gender: [{0}]", gender);

            // Returned empty, never null, when nothing matches.
            ICollection<Classification> classifications = new List<Classification>();
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder cmdText = new StringBuilder();
                        cmdText.AppendLine("SELECT ");
                        cmdText.AppendLine("		c.\"Id\" ");
                        cmdText.AppendLine("		,c.\"Label\" ");
                        cmdText.AppendLine("FROM public.\"Classification\" c ");
                        // Only active classifications are listed. The Gender condition is
                        // appended only for a specific gender.
                        cmdText.AppendLine("WHERE c.\"Active\" = true ");
                        // GenderEnum.Default means no gender filter, so every active
                        // classification is listed; any other value keeps only rows with that
                        // exact stored Gender.
                        if(gender != GenderEnum.Default)
                        {
                            cmdText.AppendLine("AND c.\"Gender\" = @gender ");
                        }
                        // Ordering uses the stored Label key, not the localized text, so the
                        // returned order may not be alphabetical in the translated language.
                        cmdText.AppendLine("ORDER BY c.\"Label\" ASC ");

                        // The parameter is added under the same condition as the SQL clause above;
                        // the two checks must stay paired so the @gender placeholder always has a
                        // value when it appears.
                        if (gender != GenderEnum.Default)
                        {
                            cmd.Parameters.AddWithValue("gender", (int)gender);
                        }

                        // Parameters were added before CommandText was set, which works because
                        // they are bound only when the command executes.
                        cmd.CommandText = cmdText.ToString();

                        using (NpgsqlDataReader reader = cmd.ExecuteReader(CommandBehavior.Default))
                        {
                            Classification classification = null;
                            while (reader.Read())
                            {
                                // As in GetAll, only Id and the localized Label are set on each
                                // returned object.
                                classification = new Classification
                                {
                                    Id = (string.IsNullOrEmpty(reader["Id"].ToString())) ? 0 : System.Convert.ToInt64(reader["Id"].ToString()),
                                    Label = _localizer[(string.IsNullOrEmpty(reader["Label"].ToString())) ? null : reader["Label"].ToString()],
                                };
                                classifications.Add(classification);
                            }
                        }
                    }
                }

                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar as Classificações", ex);
                }

                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<Classification> GetAllbyGender(GenderEnum gender)");
            _logger.LogDebug("return: [{0}]", classifications);
            return classifications;
        }

        /// <summary>
        /// List Classification with Pagination
        /// </summary>
        /// <param name="search"></param>
        /// <param name="limit"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public ICollection<Classification> List(string search, int limit, long offset)
        {
            _logger.LogDebug("enter in: ICollection<Classification> List(string search, int limit, long offset)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);

            // The collection being returned is named classification, and classifications below
            // holds each single row object.
            ICollection<Classification> classification = new List<Classification>();
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder cmdText = new StringBuilder();
                        // The CTE numbers every matching row once, so the page rows and the total
                        // count below come from the same filtered set.
                        cmdText.AppendLine("WITH CTE AS( ");
                        cmdText.AppendLine("SELECT ");
                        cmdText.AppendLine("		\"Id\" ");
                        cmdText.AppendLine("		,\"Name\" ");
                        cmdText.AppendLine("		,\"Gender\" ");
                        cmdText.AppendLine("		,\"ClassificationTypeId\" ");
                        // Rows are numbered 1, 2, 3 and so on by Name ascending; this number both
                        // orders the page and supplies the total.
                        cmdText.AppendLine("		,ROW_NUMBER() OVER(ORDER BY \"Name\" ASC) AS Number ");
                        cmdText.AppendLine("FROM public.\"Classification\" ");
                        // @search is wrapped in % signs below, so this is a substring match;
                        // PostgreSQL LIKE is case-sensitive.
                        cmdText.AppendLine("WHERE \"Name\" LIKE @search ");
                        // Gender is compared as the text of its stored integer, so a search of "1"
                        // matches rows whose Gender is 1 as well as names containing "1".
                        cmdText.AppendLine("		OR \"Gender\"::text LIKE @search  ");
                        cmdText.AppendLine("		AND \"Active\" = true  ");
                        cmdText.AppendLine(") ");
                        cmdText.AppendLine("SELECT * FROM CTE, ");
                        // The highest row number equals the number of matching rows; cross-joining
                        // this single-row subquery puts that total on every returned row.
                        cmdText.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        cmdText.AppendLine("ORDER BY Number ASC ");
                        // Paging happens after numbering: with 25 matches, limit 10 and offset 20
                        // return rows 21 to 25, each carrying TotalRows 25. When nothing matches,
                        // the subquery is empty, the cross join yields no rows and the list comes
                        // back empty.
                        cmdText.AppendLine("LIMIT @limit OFFSET @offset ");

                        cmd.CommandText = cmdText.ToString();
                        cmd.Parameters.AddWithValue("limit", limit);
                        cmd.Parameters.AddWithValue("offset", offset);
                        // ValidateSearch's result is placed between % signs, so for a search of
                        // "ab" the pattern becomes "%ab%".
                        cmd.Parameters.AddWithValue("search",
                                                    string.Format("%{0}%", ValidateSearch(search)));

                        using (NpgsqlDataReader reader = cmd.ExecuteReader(CommandBehavior.Default))
                        {
                            Classification classifications = null;
                            while (reader.Read())
                            {
                                // Count carries the total number of matching rows, not the page
                                // size, so a caller can compute the page count from any returned
                                // item; Label is not selected, so it stays unset here.
                                classifications = new Classification
                                {
                                    Id = (string.IsNullOrEmpty(reader["Id"].ToString())) ? 0 : System.Convert.ToInt32(reader["Id"].ToString()),
                                    Name = (string.IsNullOrEmpty(reader["Name"].ToString())) ? null : reader["Name"].ToString(),
                                    Gender = (GenderEnum)((string.IsNullOrEmpty(reader["Gender"].ToString())) ? 0 : System.Convert.ToInt32(reader["Gender"].ToString())),
                                    ClassificationType = new ClassificationType
                                    {
                                        Id = (string.IsNullOrEmpty(reader["ClassificationTypeId"].ToString())) ? 0 : System.Convert.ToInt32(reader["ClassificationTypeId"].ToString()),
                                    },
                                    Count = (string.IsNullOrEmpty(reader["TotalRows"].ToString())) ? 0 : System.Convert.ToInt64(reader["TotalRows"].ToString()),
                                };
                                // The page keeps the database order, which is by row number and so
                                // by Name ascending.
                                classification.Add(classifications);
                            }
                        }
                    }
                }

                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Classification", ex);
                }

                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<Classification> List(string search, int limit, long offset)");
            _logger.LogDebug("return: [{0}]", classification);
            // Returned empty, never null, when the page holds no rows or the offset runs past the
            // last match.
            return classification;
        }

        #endregion
    }
}
