/*
 * Stores and reads supplements and their ingredient percentages in PostgreSQL through Npgsql.
 * Every method opens its own connection from the "WorkFlow" connection string and runs
 * parameterized SQL built with StringBuilder. It passes the connection to CloseResources in a
 * finally block and wraps PostgreSQL errors in RepositoryException. Create, Update and Delete run
 * all their statements in one transaction, so the supplement row and its SupplementIngredient rows
 * change together, and they roll back on any exception. GetById and List fold one joined row per
 * ingredient into a single supplement, while GetAll and GetByName fill only a few fields. All four
 * read methods filter by account, and List also pages by row number and reports the total match
 * count on each supplement.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// Class SupplementRepository.
    /// </summary>
    /// <seealso cref="NpgsqlBaseRepository" />
    /// <seealso cref="ISupplementRepository" />
    public class SupplementRepository : NpgsqlBaseRepository, ISupplementRepository
    {
        /// <summary>
        /// The typed logger from the constructor, kept as a plain ILogger. Every method traces its
        /// entry, its arguments and its exit at Debug level.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Used only by List, to look up supplement type names read from the database.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;

        /// <summary>
        /// Initializes a new instance of the <see cref="SupplementRepository"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public SupplementRepository(ILogger<SupplementRepository> logger, IStringLocalizer<ServiceResource> localizer)
        {
            // Neither argument is checked for null here, so a null only shows up when a method
            // first logs or localizes.
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// Create new supplement
        /// </summary>
        /// <param name="supplement">The supplement.</param>
        /// <returns></returns>
        /// <exception cref="LorveNo.Domain.Exceptions.RepositoryException">Error on Insert Supplement</exception>
        public Supplement Create(Supplement supplement)
        {
            // Inserts the supplement and reads back its new Id, then writes one
            // SupplementIngredient row per item of supplement.Ingredient, all in one transaction.
            // It returns the same object with Id filled in.
            _logger.LogDebug("enter in: Supplement Create(Supplement supplement)");
            _logger.LogDebug("supplement: [{0}]", supplement);

            // The connection lives only for this call; the finally block below hands it to
            // CloseResources whether the work succeeded or failed.
            using (NpgsqlConnection cn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                // This outer try covers Open and BeginTransaction. It wraps only
                // PostgresException, so other exception types raised there pass through as they
                // are.
                try
                {
                    cn.Open();
                    // The supplement insert and every ingredient write share this transaction, so
                    // a failure on any ingredient also undoes the supplement row.
                    using (NpgsqlTransaction cmt = cn.BeginTransaction())
                    {
                        // Any exception in here is handled below: it is rolled back and rethrown
                        // as RepositoryException with the original as inner exception. This
                        // includes a NullReferenceException from a missing Account or
                        // SupplementType.
                        try
                        {
                            using (NpgsqlCommand cm = cn.CreateCommand())
                            {
                                StringBuilder ctm = new StringBuilder();
                                // Two statements run in one command: the INSERT, then SELECT
                                // lastval(), whose single value ExecuteScalar returns.
                                ctm.AppendLine("INSERT INTO public.\"Supplement\" ");
                                ctm.AppendLine("           (\"Name\" ");
                                ctm.AppendLine("           ,\"ProductBrand\" ");
                                ctm.AppendLine("           ,\"ExpectedConsumption\" ");
                                ctm.AppendLine("           ,\"ExpectedWeightGain\" ");
                                ctm.AppendLine("           ,\"Weight\" ");
                                ctm.AppendLine("           ,\"AverageCost\" ");
                                ctm.AppendLine("           ,\"AccountId\" ");
                                ctm.AppendLine("           ,\"SupplementTypeId\")  ");
                                ctm.AppendLine("VALUES ");
                                ctm.AppendLine("           (@Name ");
                                ctm.AppendLine("           ,@ProductBrand ");
                                ctm.AppendLine("           ,@ExpectedConsumption ");
                                ctm.AppendLine("           ,@ExpectedWeightGain ");
                                ctm.AppendLine("           ,@Weight ");
                                ctm.AppendLine("           ,@AverageCost ");
                                ctm.AppendLine("           ,@AccountId ");
                                ctm.AppendLine("           ,@SupplementTypeId);  ");
                                // lastval() gives the value most recently produced by a sequence
                                // in this session, which is the new Id when the Id column draws
                                // from a sequence. It is a bigint, hence the cast to long below.
                                ctm.AppendLine("SELECT lastval(); ");
                                cm.CommandText = ctm.ToString();
                                // Values are bound as parameters rather than spliced into the SQL
                                // text, so names containing quotes are stored exactly as given.
                                cm.Parameters.AddWithValue("Name", supplement.Name);
                                cm.Parameters.AddWithValue("ProductBrand", supplement.ProductBrand);
                                cm.Parameters.AddWithValue("ExpectedConsumption", supplement.ExpectedConsumption);
                                cm.Parameters.AddWithValue("ExpectedWeightGain", supplement.ExpectedWeightGain);
                                cm.Parameters.AddWithValue("Weight", supplement.Weight);
                                cm.Parameters.AddWithValue("AverageCost", supplement.AverageCost);
                                // Account and SupplementType must both be non-null at this point;
                                // only their Id values are stored.
                                cm.Parameters.AddWithValue("AccountId", supplement.Account.Id);
                                cm.Parameters.AddWithValue("SupplementTypeId", supplement.SupplementType.Id);
                                // The generated key is written back into the passed-in object, and
                                // the ingredient rows below reference it.
                                supplement.Id = (long)cm.ExecuteScalar();
                            }
                            // A null Ingredient list skips the link rows entirely. An empty list
                            // still runs the delete and then inserts nothing.
                            if (supplement.Ingredient != null)
                            {
                                using (NpgsqlCommand cm = cn.CreateCommand())
                                {
                                    StringBuilder ctm = new StringBuilder();
                                    // Clears any link rows already keyed by the new Id before the
                                    // current list is inserted.
                                    ctm.AppendLine("DELETE FROM  public.\"SupplementIngredient\" ");
                                    ctm.AppendLine("WHERE \"SupplementId\" = @SupplementId ");
                                    cm.CommandText = ctm.ToString();
                                    cm.Parameters.AddWithValue("SupplementId", supplement.Id);
                                    cm.ExecuteScalar();
                                }

                                // One INSERT per ingredient, each with a fresh command. For
                                // example, three ingredients give three round trips, all in the
                                // same transaction.
                                foreach (var item in supplement.Ingredient)
                                {
                                    using (NpgsqlCommand cm = cn.CreateCommand())
                                    {
                                        StringBuilder ctm = new StringBuilder();
                                        ctm.AppendLine("INSERT INTO public.\"SupplementIngredient\" ");
                                        ctm.AppendLine(" (\"SupplementId\" ,\"IngredientId\" ,\"Percentage\")     ");
                                        ctm.AppendLine("VALUES                         ");
                                        ctm.AppendLine(" (@SupplementId , @IngredientId, @Percentage );        ");
                                        cm.CommandText = ctm.ToString();
                                        cm.Parameters.AddWithValue("SupplementId", supplement.Id);
                                        // Only the ingredient's Id and Percentage are stored; its
                                        // Name is not written here.
                                        cm.Parameters.AddWithValue("IngredientId", item.Id);
                                        cm.Parameters.AddWithValue("Percentage", item.Percentage);
                                        cm.ExecuteScalar();
                                    }

                                }
                            }
                            // Reached only after the supplement row and every ingredient row were
                            // written without an exception.
                            cmt.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Undoes the supplement insert and any ingredient rows already
                            // written, before the exception is wrapped.
                            cmt.Rollback();
                            throw new RepositoryException("Erro ao tentar criar Supplement", ex);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    // Errors inside the transaction are already wrapped above, so this mainly
                    // catches PostgreSQL errors from opening the connection, starting the
                    // transaction or rolling back.
                    throw new RepositoryException("Erro ao tentar criar Supplement", ex);
                }
                finally
                {
                    // Runs on success and on every exception path, so the connection is always
                    // handed to CloseResources.
                    CloseResources(cn);
                }
            }

            _logger.LogDebug("exit: Supplement Create(Supplement supplement)");
            _logger.LogDebug("return: [{0}]", supplement);
            // Returns the same instance that was passed in, now carrying the generated Id.
            return supplement;
        }

        /// <summary>
        /// Update supplement
        /// </summary>
        /// <param name="supplement">The supplement.</param>
        /// <returns></returns>
        /// <exception cref="LorveNo.Domain.Exceptions.RepositoryException">Error on Update Supplement</exception>
        public Supplement Update(Supplement supplement)
        {
            // Overwrites the scalar columns of the row with supplement.Id and, when Ingredient is
            // not null, replaces the whole ingredient list, all in one transaction. Nothing is
            // re-read from the database.
            _logger.LogDebug("enter in: Supplement Update(Supplement supplement)");
            _logger.LogDebug("supplement: [{0}]", supplement);

            // Same connection lifetime as in Create: opened here and handed to CloseResources in
            // finally.
            using (NpgsqlConnection cn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    cn.Open();
                    // The scalar update, the link delete and the link inserts commit or roll back
                    // together.
                    using (NpgsqlTransaction cmt = cn.BeginTransaction())
                    {
                        try
                        {
                            using (NpgsqlCommand cm = cn.CreateCommand())
                            {
                                StringBuilder ctm = new StringBuilder();
                                // The row is matched by Id alone, and AccountId is not among the
                                // columns set, so the owning account stays as it was.
                                ctm.AppendLine("UPDATE public.\"Supplement\" ");
                                ctm.AppendLine("		SET \"Name\" = @Name ");
                                ctm.AppendLine("		,\"ProductBrand\" = @ProductBrand ");
                                ctm.AppendLine("		,\"ExpectedConsumption\" = @ExpectedConsumption ");
                                ctm.AppendLine("		,\"ExpectedWeightGain\" = @ExpectedWeightGain ");
                                ctm.AppendLine("		,\"Weight\" = @Weight ");
                                ctm.AppendLine("		,\"AverageCost\" = @AverageCost ");
                                ctm.AppendLine("		,\"SupplementTypeId\" = @SupplementTypeId ");
                                ctm.AppendLine("WHERE \"Id\" = @Id");
                                cm.CommandText = ctm.ToString();
                                cm.Parameters.AddWithValue("Id", supplement.Id);
                                cm.Parameters.AddWithValue("Name", supplement.Name);
                                cm.Parameters.AddWithValue("ProductBrand", supplement.ProductBrand);
                                cm.Parameters.AddWithValue("ExpectedConsumption", supplement.ExpectedConsumption);
                                cm.Parameters.AddWithValue("ExpectedWeightGain", supplement.ExpectedWeightGain);
                                cm.Parameters.AddWithValue("Weight", supplement.Weight);
                                cm.Parameters.AddWithValue("AverageCost", supplement.AverageCost);
                                // SupplementType must be non-null here; Account is not read by
                                // this method.
                                cm.Parameters.AddWithValue("SupplementTypeId", supplement.SupplementType.Id);
                                // If no row has this Id, the UPDATE changes nothing and raises no
                                // error.
                                cm.ExecuteScalar();
                            }
                            // A null list keeps the stored ingredient rows as they are. Any
                            // non-null list, even an empty one, replaces them.
                            if (supplement.Ingredient != null)
                            {
                                using (NpgsqlCommand cm = cn.CreateCommand())
                                {
                                    StringBuilder ctm = new StringBuilder();
                                    // Delete-then-insert makes the stored set exactly equal to
                                    // supplement.Ingredient. For example, stored {A 50, B 50} and
                                    // new {A 30, C 70} leave A 30 and C 70, with B removed.
                                    ctm.AppendLine("DELETE FROM  public.\"SupplementIngredient\" ");
                                    ctm.AppendLine("WHERE \"SupplementId\" = @SupplementId ");
                                    cm.CommandText = ctm.ToString();
                                    cm.Parameters.AddWithValue("SupplementId", supplement.Id);
                                    cm.ExecuteScalar();
                                }

                                // Items are inserted in list order, one statement each, with the
                                // Id already known from the input.
                                foreach (var item in supplement.Ingredient)
                                {
                                    using (NpgsqlCommand cm = cn.CreateCommand())
                                    {
                                        StringBuilder ctm = new StringBuilder();
                                        ctm.AppendLine("INSERT INTO public.\"SupplementIngredient\" ");
                                        ctm.AppendLine(" (\"SupplementId\" ,\"IngredientId\" ,\"Percentage\")     ");
                                        ctm.AppendLine("VALUES                         ");
                                        ctm.AppendLine(" (@SupplementId , @IngredientId, @Percentage );        ");
                                        cm.CommandText = ctm.ToString();
                                        cm.Parameters.AddWithValue("SupplementId", supplement.Id);
                                        cm.Parameters.AddWithValue("IngredientId", item.Id);
                                        cm.Parameters.AddWithValue("Percentage", item.Percentage);
                                        cm.ExecuteScalar();
                                    }

                                }
                            }

                            // Commits the scalar update together with the replaced ingredient
                            // rows.
                            cmt.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Rollback also restores the ingredient rows deleted above.
                            cmt.Rollback();
                            throw new RepositoryException("Erro ao tentar criar Supplement", ex);
                        }

                    }
                }
                catch (PostgresException ex)
                {
                    // Errors inside the transaction are wrapped above, so this mostly sees
                    // PostgreSQL errors from opening the connection or starting the transaction.
                    throw new RepositoryException("Erro ao tentar atualizar Supplement", ex);
                }
                finally
                {
                    // Called on every exit path, including after a RepositoryException.
                    CloseResources(cn);
                }
            }

            _logger.LogDebug("exit: Supplement Update(Supplement supplement)");
            _logger.LogDebug("return: [{0}]", supplement);
            // The returned object is the input itself; no values are re-read.
            return supplement;
        }

        /// <summary>
        /// Gets supplement by identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        /// <exception cref="RepositoryException">Error on list Supliment</exception>
        public Supplement GetById(long id, long accountId)
        {
            // Builds one Supplement from a join that yields one row per linked ingredient, or a
            // single row with null ingredient columns when there are none. Returns null when no
            // row matches.
            _logger.LogDebug("enter in: Supplement GetById(long id)");
            _logger.LogDebug("id: [{0}]", id);

            // Stays null unless at least one row comes back, and that null is what callers receive
            // for not found.
            Supplement supplement = null;

            using (NpgsqlConnection cn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    cn.Open();
                    // A single SELECT, so no transaction is opened.
                    using (NpgsqlCommand cm = cn.CreateCommand())
                    {
                        StringBuilder ctm = new StringBuilder();
                        ctm.AppendLine("SELECT ");
                        ctm.AppendLine("		s.\"Id\" AS SupplementId ");
                        ctm.AppendLine("		,s.\"Name\" AS SupplementName ");
                        ctm.AppendLine("		,s.\"ProductBrand\" ");
                        ctm.AppendLine("		,s.\"ExpectedConsumption\" ");
                        ctm.AppendLine("		,s.\"ExpectedWeightGain\" ");
                        ctm.AppendLine("		,s.\"Weight\" ");
                        ctm.AppendLine("		,s.\"AverageCost\" ");
                        ctm.AppendLine("		,s.\"SupplementTypeId\" ");
                        ctm.AppendLine("		,si.\"Percentage\" ");
                        ctm.AppendLine("		,i.\"Id\" AS IngredientId ");
                        ctm.AppendLine("		,i.\"Name\" AS IngredientName ");
                        ctm.AppendLine("FROM public.\"Supplement\" s ");
                        // The account filter sits in the INNER JOIN condition. A supplement of
                        // another account, or one whose SupplementTypeId has no SupplementType
                        // row, yields no rows, and the method returns null.
                        ctm.AppendLine("INNER JOIN \"SupplementType\" st ");
                        ctm.AppendLine("	ON s.\"SupplementTypeId\" = st.\"Id\" ");
                        ctm.AppendLine("	AND s.\"AccountId\" = @accountId ");
                        // The LEFT JOINs keep the supplement row even when it has no ingredients,
                        // leaving Percentage, IngredientId and IngredientName NULL.
                        ctm.AppendLine("LEFT JOIN \"SupplementIngredient\" si ");
                        ctm.AppendLine("	ON si.\"SupplementId\" = s.\"Id\" ");
                        ctm.AppendLine("LEFT JOIN \"Ingredient\" i ");
                        ctm.AppendLine("	ON si.\"IngredientId\" = i.\"Id\" ");
                        ctm.AppendLine("WHERE s.\"Id\" = @Id ");
                        cm.CommandText = ctm.ToString();
                        cm.Parameters.AddWithValue("Id", id);
                        cm.Parameters.AddWithValue("accountId", accountId);
                        NpgsqlDataReader dReader = cm.ExecuteReader();
                        // Each row repeats the supplement columns. For a supplement with three
                        // ingredients, the loop runs three times and the list ends with three
                        // entries.
                        while (dReader.Read())
                        {
                            // Supplement fields are filled only from the first row; every row
                            // that carries an ingredient, including the first, adds it.
                            if (supplement is null)
                            {
                                supplement = new Supplement();
                                // A NULL column turns into an empty string through ToString, which
                                // is what each IsNullOrEmpty check tests. Numbers then default to
                                // 0 and text to null.
                                supplement.Id = string.IsNullOrEmpty(dReader["SupplementId"].ToString()) ? 0 : Convert.ToInt32(dReader["SupplementId"].ToString());
                                supplement.Name = string.IsNullOrEmpty(dReader["SupplementName"].ToString()) ? null : dReader["SupplementName"].ToString();
                                supplement.ProductBrand = string.IsNullOrEmpty(dReader["ProductBrand"].ToString()) ? null : dReader["ProductBrand"].ToString();
                                supplement.ExpectedConsumption = string.IsNullOrEmpty(dReader["ExpectedConsumption"].ToString()) ? 0 : Convert.ToDouble(dReader["ExpectedConsumption"].ToString());
                                supplement.ExpectedWeightGain = string.IsNullOrEmpty(dReader["ExpectedWeightGain"].ToString()) ? 0 : Convert.ToDouble(dReader["ExpectedWeightGain"].ToString());
                                supplement.Weight = string.IsNullOrEmpty(dReader["Weight"].ToString()) ? 0 : Convert.ToDouble(dReader["Weight"].ToString());
                                supplement.AverageCost = string.IsNullOrEmpty(dReader["AverageCost"].ToString()) ? 0 : Convert.ToDecimal(dReader["AverageCost"].ToString());
                                // Only the type's Id is filled, since the type name is not
                                // selected; Account is left unset.
                                SupplementType supplementType = new SupplementType();
                                supplementType.Id = string.IsNullOrEmpty(dReader["SupplementTypeId"].ToString()) ? 0 : Convert.ToInt32(dReader["SupplementTypeId"].ToString());
                                supplement.SupplementType = supplementType;
                                // The list is created once, on the first row, and every later row
                                // appends to the same list.
                                supplement.Ingredient = new List<Ingredient>();
                            }
                            Ingredient ingredient = new Ingredient();
                            // A supplement without ingredients ends up with an empty ingredient
                            // list.
                            ingredient.Id = string.IsNullOrEmpty(dReader["IngredientId"].ToString()) ? 0 : Convert.ToInt64(dReader["IngredientId"].ToString());
                            // A NULL percentage on a linked ingredient becomes 0.
                            ingredient.Percentage = string.IsNullOrEmpty(dReader["Percentage"].ToString()) ? 0 : Convert.ToDouble(dReader["Percentage"].ToString());
                            ingredient.Name = string.IsNullOrEmpty(dReader["IngredientName"].ToString()) ? null : dReader["IngredientName"].ToString();
                            // IngredientId is the test because the LEFT JOIN leaves it NULL
                            // exactly when the row carries no ingredient.
                            if (!string.IsNullOrEmpty(dReader["IngredientId"].ToString()))
                                supplement.Ingredient.Add(ingredient);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    // Wraps PostgreSQL errors raised while opening, executing or reading.
                    throw new RepositoryException("Erro ao tentar obter Supplement", ex);
                }
                finally
                {
                    CloseResources(cn);
                }
            }

            _logger.LogDebug("exit: Supplement GetById(long id)");
            _logger.LogDebug("return: [{0}]", supplement);
            // Null here means no supplement with this Id for this account.
            return supplement;
        }

        /// <summary>
        /// Gets all.
        /// </summary>
        /// <param name="accountId">The account identifier.</param>
        /// <returns></returns>
        /// <exception cref="LorveNo.Domain.Exceptions.RepositoryException">Error on list Supliment</exception>
        public ICollection<Supplement> GetAll(long accountId)
        {
            // Returns a light list of the account's supplements with only Id and Name filled,
            // sorted by name. An account with no supplements gets an empty list, never null.
            _logger.LogDebug("enter in: ICollection<Supplement> GetAll(long accountId)");
            _logger.LogDebug("accountId: [{0}]", accountId);

            // Created before the query, so the empty list is what comes back when no row is read.
            ICollection<Supplement> supplements = new List<Supplement>();
            using (NpgsqlConnection cn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    cn.Open();
                    using (NpgsqlCommand cm = cn.CreateCommand())
                    {
                        StringBuilder ctm = new StringBuilder();
                        ctm.AppendLine("SELECT ");
                        ctm.AppendLine("		s.\"Id\" AS SupplementId ");
                        ctm.AppendLine("		,s.\"Name\" AS SupplementName ");
                        ctm.AppendLine("FROM public.\"Supplement\" s ");
                        // The INNER JOIN again doubles as the account filter, and it drops
                        // supplements whose type row is missing.
                        ctm.AppendLine("INNER JOIN \"SupplementType\" st ");
                        ctm.AppendLine("	ON s.\"SupplementTypeId\" = st.\"Id\" ");
                        ctm.AppendLine("	AND s.\"AccountId\" = @accountId ");
                        // Despite its indentation, this ORDER BY ends the statement and sorts the
                        // whole result by name.
                        ctm.AppendLine("	ORDER BY s.\"Name\" ");
                        cm.CommandText = ctm.ToString();
                        cm.Parameters.AddWithValue("accountId", accountId);
                        NpgsqlDataReader dReader = cm.ExecuteReader();
                        while (dReader.Read())
                        {
                            // ProductBrand, SupplementType, Ingredient and the other properties
                            // keep whatever defaults Supplement gives them.
                            Supplement supplement = new Supplement();
                            supplement.Id = string.IsNullOrEmpty(dReader["SupplementId"].ToString()) ? 0 : Convert.ToInt32(dReader["SupplementId"].ToString());
                            supplement.Name = string.IsNullOrEmpty(dReader["SupplementName"].ToString()) ? null : dReader["SupplementName"].ToString();

                            supplements.Add(supplement);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Supplement", ex);
                }
                finally
                {
                    // Called on every exit path, as in the other methods.
                    CloseResources(cn);
                }
            }

            _logger.LogDebug("exit: ICollection<Supplement> GetAll(long accountId)");
            _logger.LogDebug("return: [{0}]", supplements);
            return supplements;
        }

        /// <summary>
        /// Gets the by name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="accountId">The account identifier.</param>
        /// <returns></returns>
        /// <exception cref="RepositoryException">Error on list Supliment</exception>
        public Supplement GetByName(string name, long accountId)
        {
            // Looks up a supplement of the account whose name matches the given pattern
            // case-insensitively. It returns Id, Name and an Account carrying only its Id, or null
            // when nothing matches.
            _logger.LogDebug("enter in: Ingredient GetByName(string name, long accountId)");
            _logger.LogDebug("name: [{0}]", name);

            Supplement supplement = null;

            using (NpgsqlConnection cn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    cn.Open();
                    using (NpgsqlCommand cm = cn.CreateCommand())
                    {
                        StringBuilder ctm = new StringBuilder();
                        ctm.AppendLine("SELECT ");
                        ctm.AppendLine("		s.\"Id\" ");
                        ctm.AppendLine("		,s.\"Name\" ");
                        ctm.AppendLine("		,s.\"AccountId\" ");
                        ctm.AppendLine("FROM public.\"Supplement\" s ");
                        ctm.AppendLine("INNER JOIN \"SupplementType\" st ");
                        ctm.AppendLine("	ON s.\"SupplementTypeId\" = st.\"Id\" ");
                        ctm.AppendLine("	AND s.\"AccountId\" = @accountId ");
                        // The name is bound as given. A plain value matches only that exact name,
                        // ignoring case, while % or _ inside it act as wildcards; for example,
                        // "Whey%" matches "whey protein".
                        ctm.AppendLine("WHERE LOWER(s.\"Name\") LIKE LOWER(@name) ");
                        cm.CommandText = ctm.ToString();
                        cm.Parameters.AddWithValue("name", name);
                        cm.Parameters.AddWithValue("accountId", accountId);
                        NpgsqlDataReader dReader = cm.ExecuteReader();
                        // If several rows match, each one replaces supplement, so the row read
                        // last is returned. The query has no ORDER BY, so which row that is, is
                        // not fixed.
                        while (dReader.Read())
                        {
                            supplement = new Supplement();
                            supplement.Id = string.IsNullOrEmpty(dReader["Id"].ToString()) ? 0 : Convert.ToInt64(dReader["Id"].ToString());
                            supplement.Name = string.IsNullOrEmpty(dReader["Name"].ToString()) ? null : dReader["Name"].ToString();
                            // The account id comes from the row, and through the join condition it
                            // equals accountId.
                            Account account = new Account();
                            account.Id = string.IsNullOrEmpty(dReader["AccountId"].ToString()) ? 0 : Convert.ToInt32(dReader["AccountId"].ToString());
                            // SupplementType is an empty object whose Id is not read from the row,
                            // and Ingredient is not set.
                            supplement.SupplementType = new SupplementType();
                            supplement.Account = account;
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter Ingredient", ex);
                }
                finally
                {
                    CloseResources(cn);
                }
            }

            _logger.LogDebug("exit: Ingredient GetByName(string name, long accountId)");
            _logger.LogDebug("return: [{0}]", supplement);
            // Null means no name matched within this account.
            return supplement;
        }


        /// <summary>
        /// List Supplement.
        /// </summary>
        /// <param name="search">The search.</param>
        /// <param name="limit">The limit.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="accountId">The account identifier.</param>
        /// <returns></returns>
        /// <exception cref="RepositoryException">Error on list Supliment</exception>
        public ICollection<Supplement> List(string search, int limit, long offset, long accountId)
        {
            // Returns one page of the account's supplements whose name, brand or type name
            // contains the search text. Each comes with its ingredients and with Count set to the
            // total number of matches across all pages.
            _logger.LogDebug("enter in: ICollection<Supplement> List(string search, int limit, long offset, long accountId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);
            _logger.LogDebug("accountId: [{0}]", accountId);

            // Keyed by supplement Id, so the several rows of one supplement, one per ingredient,
            // fold into a single object.
            Dictionary<long, Supplement> dictSupplements = new Dictionary<long, Supplement>();
            using (NpgsqlConnection cn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    cn.Open();
                    using (NpgsqlCommand cm = cn.CreateCommand())
                    {
                        StringBuilder ctm = new StringBuilder();
                        // The CTE numbers the matching supplements 1, 2, 3 and so on by name
                        // before any ingredient join, so paging counts supplements, not ingredient
                        // rows.
                        ctm.AppendLine("WITH CTE AS( ");
                        ctm.AppendLine("	SELECT ");
                        ctm.AppendLine("		s.\"Id\" AS SupplementId ");
                        ctm.AppendLine("		,s.\"Name\" AS SupplementName ");
                        ctm.AppendLine("		,s.\"ProductBrand\" ");
                        ctm.AppendLine("		,s.\"ExpectedConsumption\" ");
                        ctm.AppendLine("		,s.\"ExpectedWeightGain\" ");
                        ctm.AppendLine("		,s.\"Weight\" ");
                        ctm.AppendLine("		,s.\"AverageCost\" ");
                        ctm.AppendLine("		,s.\"SupplementTypeId\" ");
                        ctm.AppendLine("		,st.\"Name\" AS SupplementTypeName ");
                        // Supplements with equal names still get distinct numbers, but their
                        // relative order is not fixed.
                        ctm.AppendLine("		,ROW_NUMBER() OVER(ORDER BY s.\"Name\" ASC) AS Number ");
                        ctm.AppendLine("	FROM public.\"Supplement\" s ");
                        ctm.AppendLine("	INNER JOIN \"SupplementType\" st ");
                        ctm.AppendLine("		ON s.\"SupplementTypeId\" = st.\"Id\" ");
                        ctm.AppendLine("		AND s.\"AccountId\" = @accountId ");
                        // The same @search pattern is tested against all three text columns,
                        // lowered on both sides, so matching ignores case.
                        ctm.AppendLine("	WHERE (lower(s.\"Name\") LIKE lower(@search) ");
                        ctm.AppendLine("	OR lower(s.\"ProductBrand\") LIKE lower(@search) ");
                        ctm.AppendLine("	OR lower(st.\"Name\") LIKE lower(@search)) ");
                        ctm.AppendLine("	) ");
                        ctm.AppendLine("	SELECT CTE.* ");
                        ctm.AppendLine("		,i.\"Id\" AS IngredientId ");
                        ctm.AppendLine("		,i.\"Name\" AS IngredientName ");
                        ctm.AppendLine("		,si.\"Percentage\" ");
                        ctm.AppendLine("		,TotalRows ");
                        ctm.AppendLine(" 	FROM CTE ");
                        ctm.AppendLine("LEFT JOIN \"SupplementIngredient\" si ");
                        // The CTE column was aliased without quotes, so PostgreSQL stored its name
                        // in lower case. The quoted "supplementid" must stay lower case to match
                        // it.
                        ctm.AppendLine("	ON si.\"SupplementId\" = CTE.\"supplementid\" ");
                        ctm.AppendLine("LEFT JOIN \"Ingredient\" i ");
                        ctm.AppendLine("	ON si.\"IngredientId\" = i.\"Id\" ");
                        // The comma cross-joins every row with the one-row subquery below, adding
                        // the same TotalRows value to each.
                        ctm.AppendLine("	, ");
                        // The highest row number equals the number of matching supplements; for
                        // example, 25 matches give TotalRows 25 on every row of every page. With
                        // no matches, this subquery is empty and so is the whole result.
                        ctm.AppendLine("	(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows  ");
                        // Filtering on the CTE row number keeps all ingredient rows of each
                        // supplement in the page together.
                        ctm.AppendLine("WHERE number >= @offset AND number < @limit ");
                        // Rows arrive ordered by supplement name, and within one supplement by
                        // ingredient name, so each list is built in ingredient-name order. The
                        // dictionary keeps two supplements with the same name apart.
                        ctm.AppendLine("ORDER BY CTE.SupplementName, i.\"Name\" ");
                        cm.CommandText = ctm.ToString();

                        // Turns the zero-based offset into the first row number and limit into one
                        // past the last. Offset 0 with limit 10 selects numbers 1 to 10; offset 10
                        // with limit 10 selects 11 to 20.
                        offset++;
                        cm.Parameters.AddWithValue("limit", offset + limit);
                        cm.Parameters.AddWithValue("offset", offset);
                        cm.Parameters.AddWithValue("accountId", accountId);
                        // The value returned by ValidateSearch is wrapped in % on both sides, so
                        // it matches anywhere within each column.
                        cm.Parameters.AddWithValue("search", $"%{ValidateSearch(search)}%");
                        NpgsqlDataReader dReader = cm.ExecuteReader();
                        while (dReader.Read())
                        {
                            long supplementId = string.IsNullOrEmpty(dReader["SupplementId"].ToString()) ? 0 : Convert.ToInt32(dReader["SupplementId"].ToString());
                            Supplement supplement = null;
                            // The first row of a supplement creates it with all scalar fields and
                            // an empty ingredient list; later rows for the same Id only reuse it.
                            if (!dictSupplements.ContainsKey(supplementId))
                            {
                                supplement = new Supplement();
                                supplement.Id = supplementId;
                                supplement.Name = string.IsNullOrEmpty(dReader["SupplementName"].ToString()) ? null : dReader["SupplementName"].ToString();
                                supplement.ProductBrand = string.IsNullOrEmpty(dReader["ProductBrand"].ToString()) ? null : dReader["ProductBrand"].ToString();
                                supplement.ExpectedConsumption = string.IsNullOrEmpty(dReader["ExpectedConsumption"].ToString()) ? 0 : Convert.ToDouble(dReader["ExpectedConsumption"].ToString());
                                supplement.ExpectedWeightGain = string.IsNullOrEmpty(dReader["ExpectedWeightGain"].ToString()) ? 0 : Convert.ToDouble(dReader["ExpectedWeightGain"].ToString());
                                supplement.Weight = string.IsNullOrEmpty(dReader["Weight"].ToString()) ? 0 : Convert.ToDouble(dReader["Weight"].ToString());
                                supplement.AverageCost = string.IsNullOrEmpty(dReader["AverageCost"].ToString()) ? 0 : Convert.ToDecimal(dReader["AverageCost"].ToString());
                                SupplementType supplementType = new SupplementType();
                                supplementType.Id = string.IsNullOrEmpty(dReader["SupplementTypeId"].ToString()) ? 0 : Convert.ToInt32(dReader["SupplementTypeId"].ToString());
                                // The type name read from the database is used as the key for the
                                // localizer, and the looked-up value becomes the type's Name.
                                supplementType.Name = _localizer[string.IsNullOrEmpty(dReader["SupplementTypeName"].ToString()) ? null : dReader["SupplementTypeName"].ToString()];
                                supplement.SupplementType = supplementType;
                                supplement.Ingredient = new List<Ingredient>();
                                dictSupplements.Add(supplement.Id, supplement);
                            }
                            // Taken from the dictionary, so first and later rows continue with the
                            // same stored object.
                            supplement = dictSupplements[supplementId];
                            Ingredient ingredient = new Ingredient();
                            // For a supplement without ingredients the null columns add no
                            // ingredient, so its list stays empty.
                            ingredient.Id = string.IsNullOrEmpty(dReader["IngredientId"].ToString()) ? 0 : Convert.ToInt64(dReader["IngredientId"].ToString());
                            ingredient.Name = string.IsNullOrEmpty(dReader["IngredientName"].ToString()) ? null : dReader["IngredientName"].ToString();
                            ingredient.Percentage = string.IsNullOrEmpty(dReader["Percentage"].ToString()) ? 0 : Convert.ToDouble(dReader["Percentage"]);
                            // As in GetById, IngredientId decides whether the row carries an
                            // ingredient.
                            if (!string.IsNullOrEmpty(dReader["IngredientId"].ToString()))
                                dictSupplements[supplement.Id].Ingredient.Add(ingredient);

                            //IngredientConcat
                            dictSupplements[supplement.Id].ConcatIngredient();
                            // Every row writes the same TotalRows into Count, so each supplement
                            // ends up with the total match count, not the page size.
                            supplement.Count = string.IsNullOrEmpty(dReader["TotalRows"].ToString()) ? 0 : Convert.ToInt64(dReader["TotalRows"].ToString());
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    // Wraps PostgreSQL errors raised while opening, executing or reading.
                    throw new RepositoryException("Erro ao tentar listar Supplement", ex);
                }
                finally
                {
                    CloseResources(cn);
                }
            }

            _logger.LogDebug("exit: ICollection<Supplement> List(string search, int limit, long offset, long accountId)");
            _logger.LogDebug("return: [{0}]", dictSupplements.Values.ToList());
            // A search with no match, or a page past the end, returns an empty list.
            return dictSupplements.Values.ToList();
        }

        /// <summary>
        /// Deletes the specified supplement.
        /// </summary>
        /// <param name="id">The session.</param>
        /// <exception cref="LorveNo.Domain.Exceptions.RepositoryException">Error on Delete Supplement</exception>
        public void Delete(long id)
        {
            // Removes the supplement with this Id and its ingredient links in one transaction.
            // There is no account check, and an unknown Id deletes nothing without raising an
            // error.
            _logger.LogDebug("enter in: void Delete(long id)");
            _logger.LogDebug("id: [{0}]", id);

            using (NpgsqlConnection cn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    cn.Open();
                    using (NpgsqlTransaction cmt = cn.BeginTransaction())
                    {
                        try
                        {
                            // Link rows go first, so no SupplementIngredient row is left pointing
                            // at the removed supplement Id.
                            using (NpgsqlCommand cm = cn.CreateCommand())
                            {
                                StringBuilder ctm = new StringBuilder();
                                ctm.AppendLine("DELETE FROM public.\"SupplementIngredient\" WHERE \"SupplementId\" = @SupplementId");
                                cm.CommandText = ctm.ToString();
                                cm.Parameters.AddWithValue("SupplementId", id);
                                cm.ExecuteScalar();
                            }

                            using (NpgsqlCommand cm = cn.CreateCommand())
                            {
                                StringBuilder ctm = new StringBuilder();
                                // Deleting a missing Id affects zero rows and is not treated as an
                                // error.
                                ctm.AppendLine("DELETE FROM public.\"Supplement\" WHERE \"Id\" = @Id");
                                cm.CommandText = ctm.ToString();
                                cm.Parameters.AddWithValue("Id", id);
                                cm.ExecuteScalar();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Rolling back restores the link rows if the second delete fails.
                            cmt.Rollback();
                            throw new RepositoryException("Erro ao tentar deletar Supplement", ex);
                        }
                        cmt.Commit();
                    }
                }
                catch (PostgresException ex)
                {
                    // Wraps PostgreSQL errors raised outside the inner block, such as while
                    // opening the connection.
                    throw new RepositoryException("Erro ao tentar deletar Supplement", ex);
                }
                finally
                {
                    // Called on every exit path, as in the other methods.
                    CloseResources(cn);
                }
            }

            _logger.LogDebug("exit: void Delete(long id)");
        }



    }
}
