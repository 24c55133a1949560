/*
 * Stores and reads subspecies records in PostgreSQL through Npgsql. Each public method opens its
 * own connection from the "WorkFlow" connection string and hands it to the base class's
 * CloseResources in a finally block. Create and Update write the subspecies row and its pelage
 * link rows inside one transaction and roll back on any error, while Delete removes the links and
 * then the row in a single command. The read methods join each subspecies to its species, turn
 * NULL columns into 0, false or null, and build new model objects for every call.
 * PostgresException failures are rethrown as RepositoryException, and unique-key violations during
 * writes become DuplicateKeyRepositoryException.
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
    /// Implements ISubSpeciesRepository on top of NpgsqlBaseRepository, which supplies
    /// GetConnectionString, ValidateSearch and CloseResources. Apart from the logger it keeps no
    /// state between calls, so no call depends on an earlier one.
    /// </summary>
    public class SubSpeciesRepository : NpgsqlBaseRepository, ISubSpeciesRepository
    {
        private readonly ILogger _logger;
        /// <summary>
        /// The injected typed logger is kept under its non-generic interface. Nothing else is set
        /// up here, and the base constructor takes no arguments.
        /// </summary>
        public SubSpeciesRepository(ILogger<SubSpeciesRepository> logger) : base()
        {
            _logger = logger;
        }

        /// <summary>
        /// Inserts the subspecies, writes the generated Id back into the given object, inserts one
        /// SubSpeciesPelage row per pelage, and returns that same instance. For example, a
        /// subspecies with two pelages produces one SubSpecies insert and two link inserts, and all
        /// three are committed together or not at all.
        /// </summary>
        public SubSpecies Create(SubSpecies subSpecies)
        {
            _logger.LogDebug($"enter in: {nameof(SubSpecies)} {nameof(Create)}({nameof(SubSpecies)} {nameof(subSpecies)})");
            // The doubled braces survive string interpolation as the literal "{0}", so the logger
            // receives a message template whose placeholder is filled from subSpecies.
            _logger.LogDebug($"{nameof(subSpecies)}: [{{0}}]", subSpecies);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    // Npgsql runs every command created on this connection inside the open
                    // transaction. That lets the link inserts see the new row, and a rollback
                    // undoes the row and the links together.
                    using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            using (var command = conn.CreateCommand())
                            {
                                // Two statements go in one command. The INSERT comes first, then
                                // SELECT lastval(), which returns the value most recently handed
                                // out by a sequence in this session. That value is read below as
                                // the new row's Id.
                                var StrSQL = new StringBuilder();
                                StrSQL.AppendLine("INSERT INTO public.\"SubSpecies\" ");
                                StrSQL.AppendLine("           (\"OnlyMocho\"      ");
                                StrSQL.AppendLine("           ,\"Name\"           ");
                                StrSQL.AppendLine("           ,\"Active\"         ");
                                StrSQL.AppendLine("           ,\"Favorite\"         ");
                                StrSQL.AppendLine("           ,\"SpeciesId\")    ");
                                StrSQL.AppendLine("VALUES                         ");
                                StrSQL.AppendLine("           (@OnlyMocho       ");
                                StrSQL.AppendLine("           ,@Name              ");
                                StrSQL.AppendLine("           ,@Active            ");
                                StrSQL.AppendLine("           ,@Favorite            ");
                                StrSQL.AppendLine("           ,@SpeciesId);       ");
                                StrSQL.AppendLine("SELECT lastval(); ");

                                command.CommandText = StrSQL.ToString();
                                // The name is stored trimmed. A null Name throws here, inside the
                                // inner try, so the transaction is rolled back and the caller gets
                                // a RepositoryException.
                                command.Parameters.AddWithValue("Name", subSpecies.Name.Trim());

                                // A missing Species sends SQL NULL for SpeciesId instead of
                                // failing in C#. Whether the row is accepted then depends on the
                                // table's constraints.
                                if (subSpecies.Species != null)
                                {
                                    command.Parameters.AddWithValue("SpeciesId", subSpecies.Species.Id);
                                }
                                else
                                {
                                    command.Parameters.AddWithValue("SpeciesId", DBNull.Value);
                                }

                                // The flags are bound with explicit database types, and Favorite
                                // is bound as Bit rather than Boolean. The order of parameter
                                // additions does not matter, because Npgsql matches @-named
                                // parameters by name.
                                command.Parameters.Add("OnlyMocho", NpgsqlTypes.NpgsqlDbType.Boolean).Value = subSpecies.OnlyMocho;
                                command.Parameters.Add("Active", NpgsqlTypes.NpgsqlDbType.Boolean).Value = subSpecies.Active;
                                command.Parameters.Add("Favorite", NpgsqlTypes.NpgsqlDbType.Bit).Value = subSpecies.Favorite;
                                // ExecuteScalar returns the first column of the first result set.
                                // The INSERT produces no result set, so that value is lastval's
                                // bigint. Because it arrives boxed as a long, the unboxing cast to
                                // Int64 succeeds.
                                subSpecies.Id = (Int64)(command.ExecuteScalar());
                            }


                            // A null or empty Pelages collection leaves the new subspecies with no
                            // link rows. Only each pelage's Id is used.
                            if (subSpecies.Pelages != null)
                            {
                                foreach (var pelage in subSpecies.Pelages)
                                {
                                    // Each link row gets its own command, so the same parameter
                                    // names can be added again for every pelage without clashing.
                                    using (var command = conn.CreateCommand())
                                    {
                                        var StrSQL = new StringBuilder();
                                        StrSQL.AppendLine("INSERT INTO public.\"SubSpeciesPelage\" ");
                                        StrSQL.AppendLine(" (\"PelageId\" ,\"SubSpeciesId\"  )     ");
                                        StrSQL.AppendLine("VALUES                         ");
                                        StrSQL.AppendLine(" (@PelageId , @SubSpeciesId );        ");
                                        command.CommandText = StrSQL.ToString();
                                        command.Parameters.AddWithValue("SubSpeciesId", subSpecies.Id);
                                        command.Parameters.AddWithValue("PelageId", pelage.Id);
                                        command.ExecuteScalar();
                                    }
                                }
                            }

                            // The commit is reached only after the subspecies insert and every
                            // link insert have succeeded.
                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            // The transaction is rolled back before anything is rethrown. A
                            // PostgresException is rethrown unchanged with "throw;" so the outer
                            // handler can inspect its SqlState. Any other exception is wrapped
                            // here and leaves the method directly, because the outer handler
                            // catches only PostgresException.
                            transaction.Rollback();
                            if (ex is PostgresException) throw;
                            throw new RepositoryException("Erro ao tentar criar Evento", ex);
                        }
                    }

                }
                catch (PostgresException ex)
                {
                    // 23505 is PostgreSQL's unique_violation SQLSTATE. A violation raised by
                    // either the subspecies insert or any link insert is reported with the same
                    // duplicate exception. Every other SQL state becomes a plain
                    // RepositoryException.
                    if (ex.SqlState == "23505")
                    {
                        throw new DuplicateKeyRepositoryException("Subespécie já existente!", ex);
                    }
                    else
                    {
                        throw new RepositoryException("Erro ao tentar criar Subespécie", ex);
                    }

                }
                finally
                {
                    // Runs on success and on every failure path, before the using block disposes
                    // the connection.
                    CloseResources(conn);
                }
            }

            _logger.LogDebug($"exit: {nameof(SubSpecies)} {nameof(Create)}({nameof(SubSpecies)} {nameof(subSpecies)})");
            _logger.LogDebug("return: [{0}]", subSpecies);
            // Returns the caller's own object, now carrying the database-generated Id.
            return subSpecies;
        }

        /// <summary>
        /// Overwrites all five columns of the row with the given Id, then replaces its pelage links
        /// as a whole set. For example, stored links {1,2} and Pelages {2,3} lead to deleting 1 and
        /// 2 and inserting 2 and 3, which leaves {2,3}. Everything runs in one transaction.
        /// </summary>
        public SubSpecies Update(SubSpecies subSpecies)
        {
            _logger.LogDebug($"enter in: {nameof(SubSpecies)} {nameof(Update)}({nameof(SubSpecies)} {nameof(subSpecies)})");
            _logger.LogDebug($"{nameof(subSpecies)}: [{{0}}]", subSpecies);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            using (var command = conn.CreateCommand())
                            {
                                var StrSQL = new StringBuilder();
                                StrSQL.AppendLine("UPDATE public.\"SubSpecies\"       ");
                                StrSQL.AppendLine("\t\tSET \"OnlyMocho\" = @OnlyMocho      ");
                                StrSQL.AppendLine("\t\t,\"Name\" = @Name           ");
                                StrSQL.AppendLine("\t\t,\"Active\" = @Active ");
                                StrSQL.AppendLine("\t\t,\"Favorite\" = @Favorite ");
                                StrSQL.AppendLine("\t\t,\"SpeciesId\" = @SpeciesId ");
                                StrSQL.AppendLine("WHERE \"Id\" = @Id                 ");

                                command.CommandText = StrSQL.ToString();
                                // An Id that matches no row updates nothing and raises no error at
                                // this step.
                                command.Parameters.AddWithValue("Id", subSpecies.Id);
                                command.Parameters.Add("OnlyMocho", NpgsqlTypes.NpgsqlDbType.Boolean).Value = subSpecies.OnlyMocho;
                                command.Parameters.Add("Active", NpgsqlTypes.NpgsqlDbType.Boolean).Value = subSpecies.Active;
                                command.Parameters.Add("Favorite", NpgsqlTypes.NpgsqlDbType.Bit).Value = subSpecies.Favorite;
                                command.Parameters.AddWithValue("Name", subSpecies.Name.Trim());
                                // Unlike Create, there is no NULL branch here. A null Species
                                // throws inside the inner try, which rolls back the transaction
                                // and surfaces as a RepositoryException.
                                command.Parameters.AddWithValue("SpeciesId", subSpecies.Species.Id);
                                command.ExecuteScalar();
                            }

                            // Clearing every existing link first is what turns the inserts below
                            // into a replacement. Without this step, pelages that are still
                            // present would be inserted a second time.
                            using (var command = conn.CreateCommand())
                            {
                                var StrSQL = new StringBuilder();
                                StrSQL.AppendLine("DELETE FROM  public.\"SubSpeciesPelage\" ");
                                StrSQL.AppendLine(" WHERE \"SubSpeciesId\" = @SubSpeciesId ");
                                command.CommandText = StrSQL.ToString();
                                command.Parameters.AddWithValue("SubSpeciesId", subSpecies.Id);
                                command.ExecuteScalar();
                            }

                            // A null or empty Pelages collection leaves the subspecies with no
                            // links at all once the delete above has run.
                            if (subSpecies.Pelages != null)
                            {
                                foreach (var pelage in subSpecies.Pelages)
                                {
                                    using (var command = conn.CreateCommand())
                                    {
                                        var StrSQL = new StringBuilder();
                                        StrSQL.AppendLine("INSERT INTO public.\"SubSpeciesPelage\" ");
                                        StrSQL.AppendLine(" (\"PelageId\" ,\"SubSpeciesId\"  )     ");
                                        StrSQL.AppendLine("VALUES                         ");
                                        StrSQL.AppendLine(" (@PelageId , @SubSpeciesId );        ");
                                        command.CommandText = StrSQL.ToString();
                                        command.Parameters.AddWithValue("SubSpeciesId", subSpecies.Id);
                                        command.Parameters.AddWithValue("PelageId", pelage.Id);
                                        command.ExecuteScalar();
                                    }
                                }
                            }


                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            transaction.Rollback();
                            // Same pattern as in Create: a PostgresException passes through
                            // unchanged for SqlState mapping, and any other exception is wrapped
                            // after the rollback.
                            if (ex is PostgresException) throw;
                            throw new RepositoryException("Erro ao tentar criar Evento", ex);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    if (ex.SqlState == "23505") //Unique key
                    {
                        throw new DuplicateKeyRepositoryException(" Subespécie já existente!", ex);
                    }
                    else
                    {
                        throw new RepositoryException("Erro ao tentar atualizar Subespécie", ex);
                    }
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug($"exit: {nameof(SubSpecies)} {nameof(Update)}({nameof(SubSpecies)} {nameof(subSpecies)})");
            _logger.LogDebug("return: [{0}]", subSpecies);
            return subSpecies;
        }

        public void Delete(int id)
        {
            _logger.LogDebug($"enter in: void {nameof(Delete)}(int {nameof(id)})");
            _logger.LogDebug($"{nameof(id)}: [{{0}}]", id);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var StrSQL = new StringBuilder();
                        StrSQL.AppendLine("DELETE FROM  public.\"SubSpeciesPelage\" ");
                        StrSQL.AppendLine(" WHERE \"SubSpeciesId\" = @Id; ");
                        StrSQL.AppendLine("DELETE FROM public.\"SubSpecies\" WHERE \"Id\" = @Id ;");
                        command.CommandText = StrSQL.ToString();
                        command.Parameters.AddWithValue("Id", id);
                        command.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    // Any database error here is wrapped as a RepositoryException. Delete has no
                    // separate duplicate-key case.
                    throw new RepositoryException("Erro ao tentar deletar Subespécies", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug($"exit: void {nameof(Delete)}(int {nameof(id)})");
        }

        /// <summary>
        /// Returns the subspecies with the given Id, or null when no row comes back. Because of the
        /// inner join, a subspecies whose SpeciesId has no Species row also yields null. Only the
        /// Id of the attached Species is filled, and pelage and lock data are not loaded.
        /// </summary>
        public SubSpecies GetById(int id)
        {
            _logger.LogDebug($"enter in: {nameof(SubSpecies)} {nameof(GetById)}(int {nameof(id)})");
            _logger.LogDebug($"{nameof(id)}: [{{0}}]", id);

            SubSpecies subSpecies = null;

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var StrSQL = new StringBuilder();
                        StrSQL.AppendLine("SELECT                             ");
                        StrSQL.AppendLine("\t\tsubs.\"Id\" as Id           ");
                        StrSQL.AppendLine("\t\t,subs.\"OnlyMocho\"             ");
                        StrSQL.AppendLine("\t\t,subs.\"Name\"              ");
                        StrSQL.AppendLine("\t\t,subs.\"Active\"            ");
                        StrSQL.AppendLine("\t\t,subs.\"Favorite\"            ");
                        StrSQL.AppendLine("\t\t,s.\"Id\" as SpeciesId      ");
                        StrSQL.AppendLine("FROM public.\"SubSpecies\" subs    ");
                        StrSQL.AppendLine("INNER JOIN public.\"Species\" s ON subs.\"SpeciesId\" = s.\"Id\" ");
                        StrSQL.AppendLine("WHERE subs.\"Id\" = @Id            ");

                        command.CommandText = StrSQL.ToString();
                        command.Parameters.AddWithValue("Id", id);

                        var reader = command.ExecuteReader(System.Data.CommandBehavior.Default);
                        // Each row read replaces subSpecies, so the result is the last row matched
                        // by the Id filter, or null when there is none.
                        while (reader.Read())
                        {
                            subSpecies = new SubSpecies();
                            // DBNull.ToString() returns an empty string, so a NULL column becomes
                            // 0, false or null. A non-null value is parsed back from its text; for
                            // example, a true Active column gives "True", which Convert.ToBoolean
                            // turns back into true. Ids are parsed with Convert.ToInt32 here, so a
                            // value above 2,147,483,647 throws OverflowException, which the
                            // PostgresException handler below does not catch.
                            subSpecies.Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt32(reader["Id"].ToString());
                            subSpecies.OnlyMocho = string.IsNullOrEmpty(reader["OnlyMocho"].ToString()) ? false : Convert.ToBoolean(reader["OnlyMocho"].ToString());
                            subSpecies.Active = string.IsNullOrEmpty(reader["Active"].ToString()) ? false : Convert.ToBoolean(reader["Active"].ToString());
                            subSpecies.Favorite = string.IsNullOrEmpty(reader["Favorite"].ToString()) ? false : Convert.ToBoolean(reader["Favorite"].ToString());
                            subSpecies.Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString();
                            subSpecies.Species = new Species();
                            subSpecies.Species.Id = string.IsNullOrEmpty(reader["SpeciesId"].ToString()) ? 0 : Convert.ToInt32(reader["SpeciesId"].ToString());
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter Subespécies", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug($"exit: {nameof(SubSpecies)} {nameof(GetById)}(int {nameof(id)})");
            _logger.LogDebug("return: [{0}]", subSpecies);
            return subSpecies;
        }

        /// <summary>
        /// Returns one page of subspecies whose own name or species name contains search, ignoring
        /// case, ordered by subspecies name. Every returned item carries the total number of
        /// matches in Count, so the page and the total arrive in one query.
        /// </summary>
        public ICollection<SubSpecies> List(string search, int limit, long offset)
        {
            _logger.LogDebug($"enter in: ICollection<{nameof(SubSpecies)}> List(string {nameof(search)}, int {nameof(limit)}, long {nameof(offset)})");
            _logger.LogDebug($"{nameof(search)}: [{{0}}]", search);
            _logger.LogDebug($"{nameof(limit)}: [{{0}}]", limit);
            _logger.LogDebug($"{nameof(offset)}: [{{0}}]", offset);

            ICollection<SubSpecies> subSpecies = new List<SubSpecies>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var StrSQL = new StringBuilder();
                        // The CTE builds the whole filtered set with its numbering, pelage names
                        // and animal count. The outer query then attaches the total and cuts out
                        // the requested page.
                        StrSQL.AppendLine("WITH CTE AS( ");
                        StrSQL.AppendLine("SELECT ");
                        StrSQL.AppendLine("\t\tsubs.\"Id\" as Id                   ");
                        StrSQL.AppendLine("\t\t,subs.\"OnlyMocho\"                     ");
                        StrSQL.AppendLine("\t\t,subs.\"Active\"                    ");
                        StrSQL.AppendLine("\t\t,subs.\"Favorite\"                  ");
                        StrSQL.AppendLine("\t\t,subs.\"Name\" as SubspeciesName    ");
                        StrSQL.AppendLine("\t\t,s.\"Id\" as SpeciesId              ");
                        StrSQL.AppendLine("\t\t,s.\"Name\" as SpeciesName          ");
                        // Collects the names of all linked pelages, sorted and joined with ", ".
                        // For example, links to pelages named "B" and "A" give "A, B", and a
                        // subspecies with no links gives an empty string.
                        StrSQL.AppendLine("\t    ,array_to_string(array(select p.\"Name\" from public.\"SubSpeciesPelage\" sp   ");
                        StrSQL.AppendLine("\t                 INNER JOIN public.\"Pelage\" p ON p.\"Id\" = sp.\"PelageId\" ");
                        StrSQL.AppendLine("\t                where subs.\"Id\" = sp.\"SubSpeciesId\" Order By p.\"Name\" ), ', ')  as PelagesConcat  ");
                        // Rows are numbered in ascending subspecies name order. This numbering is
                        // used to order the page and to compute TotalRows below.
                        StrSQL.AppendLine("\t\t,ROW_NUMBER() OVER(ORDER BY subs.\"Name\" ASC) AS Number         ");
                        // Counts the Animal rows per subspecies with a correlated subquery. The
                        // count is read only to set Locked below.
                        StrSQL.AppendLine("\t\t,(select COUNT(a.\"Id\") from public.\"Animal\" a where a.\"SubSpeciesId\" = subs.\"Id\" )  as countAnimal      ");

                        StrSQL.AppendLine("FROM public.\"SubSpecies\" subs      ");
                        StrSQL.AppendLine("INNER JOIN public.\"Species\" s ON subs.\"SpeciesId\" = s.\"Id\"   ");
                        // This join adds no columns. It only drops subspecies whose species has no
                        // matching ClassificationType row.
                        StrSQL.AppendLine("INNER JOIN public.\"ClassificationType\" c ON c.\"Id\" = s.\"ClassificationTypeId\" ");
                        // Lowering both sides makes the LIKE match case-insensitive, using the
                        // pattern built from search below.
                        StrSQL.AppendLine("WHERE (LOWER(subs.\"Name\") LIKE LOWER(@search)  ");
                        StrSQL.AppendLine("   OR  LOWER(s.\"Name\") LIKE LOWER(@search)) ");

                        StrSQL.AppendLine(")                              ");
                        StrSQL.AppendLine("SELECT * FROM CTE,             ");
                        // The highest Number equals the number of rows in the CTE, and the comma
                        // cross-joins that single value onto every row. For example, with 23
                        // matches, limit 10 and offset 20, rows 21 to 23 are returned, each with
                        // TotalRows 23. With no matches the cross join is empty and the list stays
                        // empty.
                        StrSQL.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        StrSQL.AppendLine("ORDER BY Number                ");
                        StrSQL.AppendLine("LIMIT @limit OFFSET @offset    ");

                        command.CommandText = StrSQL.ToString();
                        command.Parameters.AddWithValue("limit", limit);
                        command.Parameters.AddWithValue("offset", offset);
                        // The validated search text is wrapped in % on both sides. For example,
                        // "ab" becomes "%ab%", which matches any name containing "ab" in any
                        // letter case.
                        command.Parameters.AddWithValue("search", string.Format("%{0}%", ValidateSearch(search)));

                        var reader = command.ExecuteReader(System.Data.CommandBehavior.Default);
                        while (reader.Read())
                        {
                            var subSpecie = new SubSpecies();
                            subSpecie.Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt32(reader["Id"].ToString());
                            subSpecie.Name = string.IsNullOrEmpty(reader["SubspeciesName"].ToString()) ? null : reader["SubspeciesName"].ToString();
                            subSpecie.OnlyMocho = string.IsNullOrEmpty(reader["OnlyMocho"].ToString()) ? false : Convert.ToBoolean(reader["OnlyMocho"].ToString());
                            subSpecie.Active = string.IsNullOrEmpty(reader["Active"].ToString()) ? false : Convert.ToBoolean(reader["Active"].ToString());
                            subSpecie.Favorite = string.IsNullOrEmpty(reader["Favorite"].ToString()) ? false : Convert.ToBoolean(reader["Favorite"].ToString());
                            // The empty string produced for a subspecies without pelages is stored
                            // as null.
                            subSpecie.PelagesConcat = string.IsNullOrEmpty(reader["PelagesConcat"].ToString()) ? null : reader["PelagesConcat"].ToString();
                            // Count holds the total number of matching rows across all pages, not
                            // the size of this page.
                            subSpecie.Count = string.IsNullOrEmpty(reader["TotalRows"].ToString()) ? 0 : Convert.ToInt32(reader["TotalRows"].ToString());

                            var countAnimal = string.IsNullOrEmpty(reader["countAnimal"].ToString()) ? 0 : Convert.ToInt64(reader["countAnimal"].ToString());
                            // Locked is true as soon as at least one Animal row references this
                            // subspecies.
                            subSpecie.Locked = countAnimal > 0 ? true : false;

                            var species = new Species();
                            species.Id = string.IsNullOrEmpty(reader["SpeciesId"].ToString()) ? 0 : Convert.ToInt32(reader["SpeciesId"].ToString());
                            species.Name = string.IsNullOrEmpty(reader["SpeciesName"].ToString()) ? null : reader["SpeciesName"].ToString();
                            subSpecie.Species = species;

                            subSpecies.Add(subSpecie);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Subespécies", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug($"exit: ICollection<{nameof(SubSpecies)}> List(string {nameof(search)}, int {nameof(limit)}, long {nameof(offset)})");
            _logger.LogDebug("return: [{0}]", subSpecies);
            return subSpecies;
        }

        /// <summary>
        /// Returns every subspecies, or only the active ones, with the species Id and Name filled
        /// in. Pelages, Count and Locked are left at their defaults. Ids are parsed as Int64 here.
        /// </summary>
        public ICollection<SubSpecies> GetAll(bool OnlyActives)
        {
            _logger.LogDebug($"enter in: ICollection<{nameof(SubSpecies)}> GetAll(bool {nameof(OnlyActives)})");
            _logger.LogDebug($"{nameof(OnlyActives)}: [{{0}}]", OnlyActives);

            ICollection<SubSpecies> subSpecies = new List<SubSpecies>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var StrSQL = new StringBuilder();
                        StrSQL.AppendLine("SELECT ");
                        StrSQL.AppendLine("\t\tsubs.\"Id\" as Id                   ");
                        StrSQL.AppendLine("\t\t,subs.\"OnlyMocho\"                     ");
                        StrSQL.AppendLine("\t\t,subs.\"Active\"                    ");
                        StrSQL.AppendLine("\t\t,subs.\"Favorite\"                    ");
                        StrSQL.AppendLine("\t\t,subs.\"Name\" as SubspeciesName    ");
                        StrSQL.AppendLine("\t\t,s.\"Id\" as SpeciesId              ");
                        StrSQL.AppendLine("\t\t,s.\"Name\" as SpeciesName          ");
                        StrSQL.AppendLine("FROM public.\"SubSpecies\" subs                                    ");
                        StrSQL.AppendLine("INNER JOIN public.\"Species\" s ON subs.\"SpeciesId\" = s.\"Id\"   ");
                        StrSQL.AppendLine("INNER JOIN public.\"ClassificationType\" c ON c.\"Id\" = s.\"ClassificationTypeId\" ");
                        if (OnlyActives)
                        {
                            StrSQL.AppendLine("WHERE subs.\"Active\" = true  ");
                        }
                        // The ascending Favorite sort puts rows with Favorite false or 0 before
                        // favorites, and each group is then ordered by name.
                        StrSQL.AppendLine("ORDER BY subs.\"Favorite\",  subs.\"Name\" ");
                        command.CommandText = StrSQL.ToString();

                        var reader = command.ExecuteReader(System.Data.CommandBehavior.Default);
                        // The variable lives outside the loop, but each row gets a new instance,
                        // so no two list entries share an object.
                        SubSpecies subSpecie = null;
                        while (reader.Read())
                        {
                            subSpecie = new SubSpecies();
                            subSpecie.Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString());
                            subSpecie.Name = string.IsNullOrEmpty(reader["SubspeciesName"].ToString()) ? null : reader["SubspeciesName"].ToString();
                            subSpecie.OnlyMocho = string.IsNullOrEmpty(reader["OnlyMocho"].ToString()) ? false : Convert.ToBoolean(reader["OnlyMocho"].ToString());
                            subSpecie.Active = string.IsNullOrEmpty(reader["Active"].ToString()) ? false : Convert.ToBoolean(reader["Active"].ToString());
                            subSpecie.Favorite = string.IsNullOrEmpty(reader["Favorite"].ToString()) ? false : Convert.ToBoolean(reader["Favorite"].ToString());


                            subSpecie.Species = new Species();
                            subSpecie.Species.Id = string.IsNullOrEmpty(reader["SpeciesId"].ToString()) ? 0 : Convert.ToInt64(reader["SpeciesId"].ToString());
                            subSpecie.Species.Name = string.IsNullOrEmpty(reader["SpeciesName"].ToString()) ? null : reader["SpeciesName"].ToString();

                            subSpecies.Add(subSpecie);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Subespécies", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug($"exit: ICollection<{nameof(SubSpecies)}>  GetAll(bool {nameof(OnlyActives)})");
            _logger.LogDebug("return: [{0}]", subSpecies);

            return subSpecies;
        }

        /// <summary>
        /// Maps the Id of each active subspecies to its name. Dictionary.Add throws
        /// ArgumentException if an Id appears twice in the result. There is no NULL handling here,
        /// so a NULL name is stored as an empty string.
        /// </summary>
        public Dictionary<long, string> GetAllIdName()
        {
            _logger.LogDebug($"enter in: Dictionary<int,string> GetAllIdName()");
            Dictionary<long, string> animals = new Dictionary<long, string>();
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var StrSQL = new StringBuilder();
                        StrSQL.AppendLine("SELECT subs.\"Id\", subs.\"Name\" ");
                        StrSQL.AppendLine("FROM public.\"SubSpecies\" subs ");
                        StrSQL.AppendLine("INNER JOIN public.\"Species\" s ON subs.\"SpeciesId\" = s.\"Id\" ");
                        StrSQL.AppendLine("INNER JOIN public.\"ClassificationType\" c ON c.\"Id\" = s.\"ClassificationTypeId\" ");
                        StrSQL.AppendLine("WHERE subs.\"Active\" = true ");
                        StrSQL.AppendLine("ORDER BY subs.\"Favorite\",  subs.\"Name\" ");
                        command.CommandText = StrSQL.ToString();

                        var reader = command.ExecuteReader(System.Data.CommandBehavior.Default);
                        while (reader.Read())
                        {
                            var id = Convert.ToInt64(reader["Id"].ToString());
                            var name = reader["Name"].ToString();
                            animals.Add(id, name);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Subespécies", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug($"exit: Dictionary<long,string> GetAllIdName()");
            _logger.LogDebug("return: [{0}]", animals);

            return animals;
        }

        /// <summary>
        /// Returns the subspecies of one species, optionally only the active ones, sorted with
        /// non-favorites first and then by name. Fields are filled the same way as in the other
        /// GetAll overload.
        /// </summary>
        public ICollection<SubSpecies> GetAll(long speciesId, bool onlyActives)
        {
            _logger.LogDebug($"enter in: ICollection<{nameof(SubSpecies)}> GetAll(long {nameof(speciesId)}, bool {nameof(onlyActives)})");
            _logger.LogDebug($"{nameof(speciesId)}: [{{0}}]", speciesId);
            _logger.LogDebug($"{nameof(onlyActives)}: [{{0}}]", onlyActives);
            ICollection<SubSpecies> subSpecies = new List<SubSpecies>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var StrSQL = new StringBuilder();
                        StrSQL.AppendLine("SELECT ");
                        StrSQL.AppendLine("\t\tsubs.\"Id\" as Id                   ");
                        StrSQL.AppendLine("\t\t,subs.\"OnlyMocho\"                     ");
                        StrSQL.AppendLine("\t\t,subs.\"Active\"                    ");
                        StrSQL.AppendLine("\t\t,subs.\"Favorite\"                    ");
                        StrSQL.AppendLine("\t\t,subs.\"Name\" as SubspeciesName    ");
                        StrSQL.AppendLine("\t\t,s.\"Id\" as SpeciesId              ");
                        StrSQL.AppendLine("\t\t,s.\"Name\" as SpeciesName          ");
                        StrSQL.AppendLine("FROM public.\"SubSpecies\" subs                                    ");
                        StrSQL.AppendLine("INNER JOIN public.\"Species\" s ON subs.\"SpeciesId\" = s.\"Id\"   ");
                        StrSQL.AppendLine("INNER JOIN public.\"ClassificationType\" c ON c.\"Id\" = s.\"ClassificationTypeId\" ");
                        StrSQL.AppendLine("WHERE s.\"Id\" = @SpeciesId   ");
                        if (onlyActives)
                        {
                            // This condition is appended after the species filter, so both
                            // conditions must hold.
                            StrSQL.AppendLine(" AND subs.\"Active\" = true  ");
                        }
                        StrSQL.AppendLine("ORDER BY subs.\"Favorite\",  subs.\"Name\" ");

                        command.CommandText = StrSQL.ToString();
                        // speciesId is bound as a long to match the @SpeciesId placeholder in the
                        // WHERE clause.
                        command.Parameters.AddWithValue("SpeciesId", speciesId);

                        var reader = command.ExecuteReader(System.Data.CommandBehavior.Default);
                        SubSpecies subSpecie = null;
                        while (reader.Read())
                        {
                            subSpecie = new SubSpecies();
                            subSpecie.Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString());
                            subSpecie.Name = string.IsNullOrEmpty(reader["SubspeciesName"].ToString()) ? null : reader["SubspeciesName"].ToString();
                            subSpecie.OnlyMocho = string.IsNullOrEmpty(reader["OnlyMocho"].ToString()) ? false : Convert.ToBoolean(reader["OnlyMocho"].ToString());
                            subSpecie.Active = string.IsNullOrEmpty(reader["Active"].ToString()) ? false : Convert.ToBoolean(reader["Active"].ToString());
                            subSpecie.Favorite = string.IsNullOrEmpty(reader["Favorite"].ToString()) ? false : Convert.ToBoolean(reader["Favorite"].ToString());

                            subSpecie.Species = new Species();
                            subSpecie.Species.Id = string.IsNullOrEmpty(reader["SpeciesId"].ToString()) ? 0 : Convert.ToInt64(reader["SpeciesId"].ToString());
                            subSpecie.Species.Name = string.IsNullOrEmpty(reader["SpeciesName"].ToString()) ? null : reader["SpeciesName"].ToString();

                            subSpecies.Add(subSpecie);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Subespécies", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug($"exit: ICollection<{nameof(SubSpecies)}> GetAll(long {nameof(speciesId)}, bool {nameof(onlyActives)})");
            _logger.LogDebug("return: [{0}]", subSpecies);

            return subSpecies;
        }

        /// <summary>
        /// Reports whether another subspecies already uses this name, compared after trimming and
        /// ignoring case, across all species. An Id above 0 excludes the record itself. For
        /// example, if row 5 is named "Abc", then {Id 5, Name " abc "} gives false, while {Id 0,
        /// Name "ABC"} gives true.
        /// </summary>
        public bool VerifyExist(SubSpecies subs)
        {
            _logger.LogDebug($"enter in: bool VerifyExist({nameof(SubSpecies)} {nameof(subs)})");
            _logger.LogDebug($"{nameof(subs)}: [{{0}}]", subs);

            var strConnection = GetConnectionString("WorkFlow");
            long retValue = 0;

            using (var conn = new NpgsqlConnection(strConnection))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var StrSQL = new StringBuilder();
                        StrSQL.AppendLine("SELECT ");
                        StrSQL.AppendLine("\t\tCOUNT(subs.\"Id\") as count   ");
                        StrSQL.AppendLine("FROM public.\"SubSpecies\" subs    ");
                        StrSQL.AppendLine("INNER JOIN public.\"Species\" s ON subs.\"SpeciesId\" = s.\"Id\"   ");
                        StrSQL.AppendLine("INNER JOIN public.\"ClassificationType\" c ON c.\"Id\" = s.\"ClassificationTypeId\" ");
                        StrSQL.AppendLine("WHERE LOWER(subs.\"Name\") = LOWER(@name)  ");

                        // A positive Id marks a stored record, so its own row must not count as a
                        // clash. With Id 0 or below, every row with that name counts.
                        if (subs.Id > 0)
                        {
                            StrSQL.AppendLine("AND subs.\"Id\" != @Id ");
                        }

                        command.CommandText = StrSQL.ToString();
                        command.Parameters.AddWithValue("Id", subs.Id);
                        // A null Name throws NullReferenceException here. It is not a
                        // PostgresException, so it reaches the caller unwrapped.
                        command.Parameters.AddWithValue("name", subs.Name.Trim());

                        var reader = command.ExecuteReader(System.Data.CommandBehavior.Default);
                        while (reader.Read())
                        {
                            // COUNT always returns exactly one non-null row, so retValue ends up
                            // holding the number of clashing rows.
                            retValue = string.IsNullOrEmpty(reader["count"].ToString()) ? 0 : Convert.ToInt64(reader["count"].ToString());
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Subespécies", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug($"exit: bool VerifyExist({nameof(SubSpecies)} {nameof(subs)})");

            // Any count of at least one means the name is already taken.
            if (retValue <= 0)
            {
                return false;
            }

            return true;
        }
    }
}
