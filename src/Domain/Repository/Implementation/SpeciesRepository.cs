/*
 * Stores and reads Species rows in PostgreSQL through Npgsql, opening a fresh connection per call
 * from the "WorkFlow" connection string and handing it to the base class's CloseResources in every
 * finally block. Each method builds its SQL text in a StringBuilder, binds values as named
 * parameters and maps reader rows onto Species and ClassificationType objects, turning SQL NULL
 * into defaults through the string form of each column. Database errors surface as
 * PostgresException and are rethrown as RepositoryException, with unique-key violations on Create
 * and Update raised as DuplicateKeyRepositoryException instead. VerifyExist gives callers a
 * case-insensitive name check to run before Create or Update.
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
    /// Each public method is self-contained and shares no state across calls apart from the
    /// injected logger and localizer, so methods can be called in any order.
    /// </summary>
    public class SpeciesRepository : NpgsqlBaseRepository, ISpeciesRepository
    {
        /// <summary>
        /// Receives only debug-level entry, argument, exit and return traces; nothing here logs
        /// errors.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Translates the stored ClassificationType name into display text in GetById and List,
        /// where the database value is used as the lookup key.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;

        /// <summary>
        /// Both dependencies come from dependency injection and are stored as given, with no null
        /// checks.
        /// </summary>
        public SpeciesRepository(ILogger<SpeciesRepository> logger, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// Inserts the species and writes the database-generated key back into the same object,
        /// which is then returned. Name and ClassificationType must be non-null, since Trim and .Id
        /// are called on them without checks.
        /// </summary>
        public Species Create(Species species)
        {
            _logger.LogDebug("enter in: Species Create(Species species)");
            _logger.LogDebug("species: [{0}]", species);
            // The using block disposes the connection even when an exception escapes the catch
            // below.
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sb = new StringBuilder();

                        sb.AppendLine("INSERT INTO public.\"Species\" ");
                        sb.AppendLine("           (\"Name\" ");
                        sb.AppendLine("           ,\"ClassificationTypeId\" ");
                        sb.AppendLine("           ,\"Active\")  ");
                        sb.AppendLine("VALUES ");
                        sb.AppendLine("           (@Name ");
                        sb.AppendLine("           ,@ClassificationTypeId ");
                        sb.AppendLine("           ,@Active);  ");
                        // lastval() returns the value most recently produced by a sequence in this
                        // session, which is read back as the new Id. It has to run on the same
                        // connection and right after the INSERT.
                        sb.AppendLine("SELECT lastval(); ");

                        cmd.CommandText = sb.ToString();
                        // The name is stored trimmed, matching the trimmed comparison in
                        // VerifyExist, so " Oak " and "Oak" are treated as the same name.
                        cmd.Parameters.AddWithValue("Name", species.Name.Trim());
                        // The parameter is typed explicitly as Bit so the .NET bool maps onto the
                        // bit column, the same representation the GetAll filters compare with
                        // 1::bit.
                        cmd.Parameters.Add("Active", NpgsqlTypes.NpgsqlDbType.Bit).Value = species.Active;
                        cmd.Parameters.AddWithValue("ClassificationTypeId", species.ClassificationType.Id);
                        // ExecuteScalar returns the first column of the first row the batch
                        // produces, which is the lastval() result, since the INSERT returns no
                        // rows. The unboxing cast requires a bigint.
                        species.Id = (long)cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    // 23505 is PostgreSQL's unique_violation SQLSTATE. It is separated out so
                    // callers can tell a duplicate name from other database failures.
                    if (ex.SqlState == "23505")
                    {
                        throw new DuplicateKeyRepositoryException("Esp&#233;cie j&#225; existente!", ex);
                    }
                    throw new RepositoryException("Erro ao tentar criar esp&#233;cie", ex);
                }
                finally
                {
                    // Runs on success and on both throw paths, so the connection is released
                    // before any exception reaches the caller.
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: Species Create(Species species)");
            _logger.LogDebug("return: [{0}]", species);
            return species;
        }


        /// <summary>
        /// Overwrites Name, Active and ClassificationTypeId of the row matching species.Id and
        /// returns the same object unchanged. An Id with no matching row updates nothing, raises no
        /// error and still returns the species as given.
        /// </summary>
        public Species Update(Species species)
        {
            _logger.LogDebug("enter in: Species Update(Species species)");
            _logger.LogDebug("species: [{0}]", species);
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sb = new StringBuilder();

                        sb.AppendLine("UPDATE public.\"Species\" ");
                        sb.AppendLine("		SET \"Name\" = @Name ");
                        sb.AppendLine("		,\"Active\" = @Active ");
                        sb.AppendLine("		,\"ClassificationTypeId\" = @ClassificationTypeId ");
                        // The key is the only filter, so every other column of that row is
                        // replaced by the incoming values.
                        sb.AppendLine("WHERE \"Id\" = @Id");

                        cmd.CommandText = sb.ToString();
                        cmd.Parameters.AddWithValue("Id", species.Id);
                        cmd.Parameters.AddWithValue("Name", species.Name.Trim());
                        cmd.Parameters.Add("Active", NpgsqlTypes.NpgsqlDbType.Bit).Value = species.Active;
                        cmd.Parameters.AddWithValue("ClassificationTypeId", species.ClassificationType.Id);
                        cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    // A rename that collides with another species' unique value gets the same
                    // duplicate exception as Create.
                    if (ex.SqlState == "23505")
                    {
                        throw new DuplicateKeyRepositoryException("Esp&#233;cie j&#225; existente!", ex);
                    }
                    throw new RepositoryException("Erro ao tentar atualizar Esp&eacute;cies", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: Species Update(Species species)");
            _logger.LogDebug("return: [{0}]", species);
            return species;
        }

        /// <summary>
        /// Returns null when no row has the given id; callers must check for that. If the query
        /// produced several rows, the last one read would win.
        /// </summary>
        public Species GetById(int id)
        {
            _logger.LogDebug("enter in: Species GetById(int id)");
            _logger.LogDebug("id: [{0}]", id);
            Species result = null;
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sb = new StringBuilder();

                        sb.AppendLine("SELECT ");
                        sb.AppendLine("		s.\"Id\" as Id ");
                        sb.AppendLine("		,s.\"Name\" as Name ");
                        sb.AppendLine("		,s.\"Active\" ");
                        sb.AppendLine("		,c.\"Id\" as ClassificationTypeId ");
                        sb.AppendLine("		,c.\"Name\" as ClassificationTypeName ");
                        sb.AppendLine("FROM public.\"Species\" as s ");
                        sb.AppendLine("INNER JOIN public.\"ClassificationType\" as c ");
                        sb.AppendLine("	ON c.\"Id\" = s.\"ClassificationTypeId\" ");
                        // The inner join means a species whose ClassificationTypeId has no
                        // matching ClassificationType row is not found at all.
                        sb.AppendLine("WHERE s.\"Id\" = @Id ");

                        cmd.CommandText = sb.ToString();
                        cmd.Parameters.AddWithValue("Id", id);

                        NpgsqlDataReader dr = cmd.ExecuteReader(CommandBehavior.Default);

                        ClassificationType classicationType = null;
                        // Each pass builds fresh objects, so only the final row's values end up in
                        // result.
                        while (dr.Read())
                        {
                            result = new Species();
                            // A SQL NULL comes back as DBNull, whose ToString is empty, so NULL
                            // maps to 0 here, to null for Name and to false for Active.
                            result.Id = string.IsNullOrEmpty(dr["Id"].ToString()) ? 0 : Convert.ToInt64(dr["Id"].ToString());
                            result.Name = string.IsNullOrEmpty(dr["Name"].ToString()) ? null : dr["Name"].ToString();
                            // The bit value is read as a bool, turned into "True" or "False" and
                            // parsed back by Convert.ToBoolean.
                            result.Active = string.IsNullOrEmpty(dr["Active"].ToString()) ? false : Convert.ToBoolean(dr["Active"].ToString());

                            classicationType = new ClassificationType();
                            classicationType.Id = string.IsNullOrEmpty(dr["ClassificationTypeId"].ToString()) ? 0 : Convert.ToInt32(dr["ClassificationTypeId"].ToString());
                            // The stored classification name is used as a localization key, so the
                            // object receives the localized text rather than the raw column value.
                            classicationType.Name = _localizer[string.IsNullOrEmpty(dr["ClassificationTypeName"].ToString()) ? null : dr["ClassificationTypeName"].ToString()];

                            result.ClassificationType = classicationType;

                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter Esp&eacute;cies", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: Species GetById(int id)");
            _logger.LogDebug("return: [{0}]", result);
            return result;
        }

        /// <summary>
        /// Returns one page of species whose name or classification name contains search, sorted by
        /// species name. Every returned item also carries the total match count and a Locked flag.
        /// </summary>
        public ICollection<Species> List(string search, int limit, long offset)
        {
            _logger.LogDebug("enter in: ICollection<Species> List(string search, int limit, long offset)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);
            ICollection<Species> result = new List<Species>();
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sb = new StringBuilder();

                        // The CTE numbers all matching rows before paging, so the total can be
                        // taken from the full match set rather than from the page.
                        sb.AppendLine("WITH CTE AS( ");
                        sb.AppendLine("SELECT ");
                        sb.AppendLine("		s.\"Id\" as Id                   ");
                        sb.AppendLine("		,s.\"Active\"                    ");
                        sb.AppendLine("		,s.\"Name\" as Name    ");
                        sb.AppendLine("		,c.\"Id\" as ClassificationTypeId              ");
                        sb.AppendLine("		,c.\"Name\" as ClassificationTypeName          ");
                        // Number runs 1..N in name order across every match. Sorting by it below
                        // keeps pages stable and alphabetical.
                        sb.AppendLine("		,ROW_NUMBER() OVER(ORDER BY s.\"Name\" ASC) AS Number         ");
                        // Counts the SubSpecies rows that point at this species; 0 means none
                        // reference it.
                        sb.AppendLine("		,(select COUNT(ss.\"Id\") from public.\"SubSpecies\" ss where ss.\"SpeciesId\" = s.\"Id\") as countSubSpecies       ");
                        sb.AppendLine("FROM public.\"Species\" as s                                    ");
                        sb.AppendLine("INNER JOIN public.\"ClassificationType\" as c ON s.\"ClassificationTypeId\" = c.\"Id\"   ");
                        // Both sides are lowercased, making the substring match case-insensitive.
                        // A species matches through its own name or its classification name.
                        sb.AppendLine("WHERE (LOWER(s.\"Name\") LIKE LOWER(@search) ");
                        sb.AppendLine("   OR LOWER(c.\"Name\") LIKE LOWER(@search)) ");
                        sb.AppendLine(")                              ");
                        sb.AppendLine("SELECT * FROM CTE,             ");
                        // The highest row number equals the number of matches. Cross-joining this
                        // one-row subquery copies that total onto every row; with no matches the
                        // subquery is empty and the result is empty too.
                        sb.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        sb.AppendLine("ORDER BY Number ASC ");
                        // Paging example: with 25 matches, limit 10 and offset 20 return Numbers
                        // 21..25, and each of those rows has TotalRows 25.
                        sb.AppendLine("LIMIT @limit OFFSET @offset    ");

                        cmd.CommandText = sb.ToString();
                        cmd.Parameters.AddWithValue("limit", limit);
                        cmd.Parameters.AddWithValue("offset", offset);
                        // The search text goes through ValidateSearch and is then wrapped in %
                        // wildcards, so "oak" becomes "%oak%" and matches anywhere in the name.
                        cmd.Parameters.AddWithValue("search", string.Format("%{0}%", ValidateSearch(search)));


                        NpgsqlDataReader dr = cmd.ExecuteReader(CommandBehavior.Default);

                        Species m_species = null;
                        ClassificationType ClassificationObj = null;

                        while (dr.Read())
                        {
                            m_species = new Species();
                            m_species.Id = string.IsNullOrEmpty(dr["Id"].ToString()) ? 0 : Convert.ToInt64(dr["Id"].ToString());
                            m_species.Name = string.IsNullOrEmpty(dr["Name"].ToString()) ? null : dr["Name"].ToString();
                            m_species.Active = string.IsNullOrEmpty(dr["Active"].ToString()) ? false : Convert.ToBoolean(dr["Active"].ToString());
                            // Count holds the total number of matches, not the page size, so a
                            // caller can work out page numbers from any single item.
                            m_species.Count = string.IsNullOrEmpty(dr["TotalRows"].ToString()) ? 0 : Convert.ToInt32(dr["TotalRows"].ToString());
                            var countSubSpecies = string.IsNullOrEmpty(dr["countSubSpecies"].ToString()) ? 0 : Convert.ToInt64(dr["countSubSpecies"].ToString());
                            // Locked becomes true as soon as at least one subspecies references
                            // this species.
                            m_species.Locked = countSubSpecies > 0;
                            
                            ClassificationObj = new ClassificationType();
                            ClassificationObj.Id = string.IsNullOrEmpty(dr["ClassificationTypeId"].ToString()) ? 0 : Convert.ToInt32(dr["ClassificationTypeId"].ToString());
                            // The same localization of the classification name as in GetById.
                            ClassificationObj.Name = _localizer[string.IsNullOrEmpty(dr["ClassificationTypeName"].ToString()) ? null : dr["ClassificationTypeName"].ToString()];
                            m_species.ClassificationType = ClassificationObj;

                            result.Add(m_species);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Esp&eacute;cies", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: ICollection<Species> List(string search, int limit, long offset)");
            _logger.LogDebug("return: [{0}]", result);
            return result;
        }



        /// <summary>
        /// Removes the row with this id. A missing id deletes nothing and raises no error.
        /// </summary>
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
                        StringBuilder sb = new StringBuilder();

                        sb.AppendLine("DELETE FROM public.\"Species\" WHERE \"Id\" = @Id");

                        cmd.CommandText = sb.ToString();
                        cmd.Parameters.AddWithValue("Id", id);
                        // ExecuteScalar runs the DELETE; its return value is not needed and is
                        // discarded.
                        cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    // Every database error is wrapped in the generic exception here, including
                    // constraint violations such as rows that still reference this species.
                    throw new RepositoryException("Erro ao tentar deletar Esp&eacute;cies", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: void Delete(int id)");
        }

        /// <summary>
        /// Returns all species, or only active ones when OnlyActives is true, with no paging and no
        /// ORDER BY, so row order is not guaranteed.
        /// </summary>
        public ICollection<Species> GetAll(bool OnlyActives)
        {
            _logger.LogDebug("enter in: ICollection<Species> GetAll(bool OnlyActives)");
            ICollection<Species> result = new List<Species>();
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sb = new StringBuilder();

                        sb.AppendLine("SELECT ");
                        sb.AppendLine("		s.\"Id\" ");
                        sb.AppendLine("		,s.\"Name\" ");
                        sb.AppendLine("		,s.\"Active\" ");
                        sb.AppendLine("		,s.\"ClassificationTypeId\" ");
                        sb.AppendLine("FROM public.\"Species\" as s                                    ");
                        // The join filters only: no classification columns are selected, and
                        // species without a matching ClassificationType row are left out.
                        sb.AppendLine("INNER JOIN public.\"ClassificationType\" as c ON s.\"ClassificationTypeId\" = c.\"Id\"   ");

                        // Without this clause the query has no WHERE at all and returns every
                        // joined row.
                        if (OnlyActives)
                        {
                            sb.AppendLine("WHERE s.\"Active\" = 1::bit  ");
                        }
                        

                        cmd.CommandText = sb.ToString();

                        NpgsqlDataReader dr = cmd.ExecuteReader(CommandBehavior.Default);

                        Species m_species = null;
                        ClassificationType ClassificationObj = null;

                        // Each row becomes a new Species, using the same DBNull-to-default mapping
                        // as GetById.
                        while (dr.Read())
                        {
                            m_species = new Species();
                            m_species.Id = string.IsNullOrEmpty(dr["Id"].ToString()) ? 0 : Convert.ToInt64(dr["Id"].ToString());
                            m_species.Name = string.IsNullOrEmpty(dr["Name"].ToString()) ? null : dr["Name"].ToString();
                            m_species.Name = string.IsNullOrEmpty(dr["Name"].ToString()) ? null : dr["Name"].ToString();
                            m_species.Active = string.IsNullOrEmpty(dr["Active"].ToString()) ? false : Convert.ToBoolean(dr["Active"].ToString());

                            // Only the classification Id is filled in. Name stays unset because
                            // that column is not selected.
                            ClassificationObj = new ClassificationType();
                            ClassificationObj.Id = string.IsNullOrEmpty(dr["ClassificationTypeId"].ToString()) ? 0 : Convert.ToInt32(dr["ClassificationTypeId"].ToString());
                            m_species.ClassificationType = ClassificationObj;

                            result.Add(m_species);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Esp&eacute;cies", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("return: [{0}]", result);
            return result;
        }


        /// <summary>
        /// Reports whether another species already has this name, ignoring case and surrounding
        /// spaces. Name must be non-null.
        /// </summary>
        public bool VerifyExist(Species species)
        {
            _logger.LogDebug("enter in: bool VerifyExist(Species subs)");
            var connectionString = GetConnectionString("WorkFlow");
            long count = 0;
            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sb = new StringBuilder();

                        sb.AppendLine("SELECT ");
                        sb.AppendLine("		COUNT(s.\"Id\") as count    ");
                        sb.AppendLine("FROM public.\"Species\" as s       ");
                        sb.AppendLine("INNER JOIN public.\"ClassificationType\" as c ON s.\"ClassificationTypeId\" = c.\"Id\"   ");
                        // Exact match after lowercasing, so "Oak" and "OAK" count as the same
                        // name; there are no wildcards here, unlike in List.
                        sb.AppendLine("WHERE LOWER(s.\"Name\") = LOWER(@name)  ");

                        // For an existing species (Id > 0), its own row is excluded. Example:
                        // renaming species 7 to "Oak" when only species 7 is called "oak" gives
                        // count 0, so false; a new species with Id 0 is checked against every row.
                        if (species.Id > 0)
                        {
                            sb.AppendLine("AND s.\"Id\" != @Id ");
                        }

                        cmd.CommandText = sb.ToString();
                        cmd.Parameters.AddWithValue("Id", species.Id);
                        // The name is trimmed exactly as Create and Update store it, so the check
                        // compares like with like.
                        cmd.Parameters.AddWithValue("name", species.Name.Trim());

                        NpgsqlDataReader dr = cmd.ExecuteReader(CommandBehavior.Default);

                        // COUNT always returns exactly one row, so this loop reads a single value.
                        while (dr.Read())
                        {
                            count = string.IsNullOrEmpty(dr["count"].ToString()) ? 0 : Convert.ToInt64(dr["count"].ToString());
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Subesp&eacute;cies", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: bool VerifyExist(Species subs)");
            // Any match, including several, gives true.
            if (count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Like the parameterless GetAll, but limited to one classification type and optionally to
        /// active rows, again with no guaranteed order.
        /// </summary>
        public ICollection<Species> GetAll(long classificationTypeId, bool onlyActives)
        {
            _logger.LogDebug("enter in: ICollection<Species> GetAll(long classificationTypeId, bool onlyActives)");
            _logger.LogDebug("classificationTypeId: [{0}]", classificationTypeId);
            _logger.LogDebug("onlyActives: [{0}]", onlyActives);
            ICollection<Species> result = new List<Species>();
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sb = new StringBuilder();

                        sb.AppendLine("SELECT ");
                        sb.AppendLine("		s.\"Id\" ");
                        sb.AppendLine("		,s.\"Name\" ");
                        sb.AppendLine("		,s.\"Active\" ");
                        sb.AppendLine("		,s.\"ClassificationTypeId\" ");
                        sb.AppendLine("FROM public.\"Species\" as s                                    ");
                        sb.AppendLine("INNER JOIN public.\"ClassificationType\" as c ON s.\"ClassificationTypeId\" = c.\"Id\"   ");
                        // This WHERE is always present, which is why the active filter below is
                        // added with "and" instead of its own WHERE.
                        sb.AppendLine("WHERE s.\"ClassificationTypeId\" = @ClassificationTypeId ");
                        // Active rows are those whose bit column equals 1, the same test as in
                        // GetAll(bool).
                        if (onlyActives)
                        {
                            sb.AppendLine(" and s.\"Active\" = 1::bit  ");
                        }

                        cmd.CommandText = sb.ToString();
                        cmd.Parameters.AddWithValue("ClassificationTypeId", classificationTypeId);

                        NpgsqlDataReader dr = cmd.ExecuteReader(CommandBehavior.Default);

                        Species m_species = null;
                        ClassificationType ClassificationObj = null;

                        while (dr.Read())
                        {
                            m_species = new Species();
                            m_species.Id = string.IsNullOrEmpty(dr["Id"].ToString()) ? 0 : Convert.ToInt64(dr["Id"].ToString());
                            m_species.Name = string.IsNullOrEmpty(dr["Name"].ToString()) ? null : dr["Name"].ToString();
                            m_species.Name = string.IsNullOrEmpty(dr["Name"].ToString()) ? null : dr["Name"].ToString();
                            m_species.Active = string.IsNullOrEmpty(dr["Active"].ToString()) ? false : Convert.ToBoolean(dr["Active"].ToString());

                            ClassificationObj = new ClassificationType();
                            // Only the Id of the classification is set; the object carries no
                            // name.
                            ClassificationObj.Id = string.IsNullOrEmpty(dr["ClassificationTypeId"].ToString()) ? 0 : Convert.ToInt32(dr["ClassificationTypeId"].ToString());
                            m_species.ClassificationType = ClassificationObj;

                            result.Add(m_species);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    // Any database failure is wrapped in RepositoryException, with the
                    // PostgresException kept as the inner exception.
                    throw new RepositoryException("Erro ao tentar listar Esp&eacute;cies", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: ICollection<Species> GetAll(long classificationTypeId, bool onlyActives)");
            _logger.LogDebug("return: [{0}]", result);
            return result;
        }
    }
}
