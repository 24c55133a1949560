/*
 * Persists and reads Pelage records in the PostgreSQL "Pelage" table with hand-written SQL over
 * Npgsql. Each method opens its own connection from the base class's connection string, runs one
 * command with named parameters, maps each row into a Pelage, and closes the connection in a
 * finally block. PostgresException is caught and rethrown as RepositoryException, except that
 * unique violations on create and update are raised as DuplicateKeyRepositoryException. List pages
 * the rows and marks those referenced by "SubSpeciesPelage" as Locked. GetAll and GetBySubSpecie
 * pass names through the localizer, and VerifyExist answers the duplicate-name check ahead of a
 * write.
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
    public class PelageRepository : NpgsqlBaseRepository, IPelageRepository
    {
        private readonly ILogger _logger;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public PelageRepository(ILogger<PelageRepository> logger, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// Inserts the name and writes the generated key back onto the same Pelage instance, which
        /// is then returned, so the caller's object is changed.
        /// </summary>
        public Pelage Create(Pelage pelage)
        {
            _logger.LogDebug("enter in: Pelage Create(Pelage pelage)");
            _logger.LogDebug("pelage: [{0}]", pelage);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var sqlCmd = conn.CreateCommand())
                    {
                        StringBuilder strSqlCmd = new StringBuilder();
                        strSqlCmd.AppendLine("INSERT INTO public.\"Pelage\" ");
                        strSqlCmd.AppendLine("           (\"Name\")  ");
                        strSqlCmd.AppendLine("VALUES ");
                        strSqlCmd.AppendLine("           (@Name);  ");
                        // lastval() runs in the same session right after the INSERT, so it returns
                        // the sequence value just drawn for the new row; the INSERT produces no
                        // result set, so ExecuteScalar reads this SELECT.
                        strSqlCmd.AppendLine("SELECT lastval(); ");

                        sqlCmd.CommandText = strSqlCmd.ToString();
                        sqlCmd.Parameters.AddWithValue("Name", pelage.Name);
                        // lastval() returns bigint, which arrives boxed as long, so the direct
                        // unboxing cast matches.
                        pelage.Id = (long)sqlCmd.ExecuteScalar();
                    }
                }
                catch (PostgresException e)
                {
                    // 23505 is PostgreSQL's unique_violation code, so a name a unique constraint
                    // already holds is reported as a duplicate, and any other PostgresException
                    // becomes a generic RepositoryException. Exceptions that are not
                    // PostgresException, such as failures opening the connection, pass through
                    // unwrapped.
                    if (e.SqlState == "23505")
                    {
                        throw new DuplicateKeyRepositoryException("Pelagem j&#225; existente!", e);
                    }
                    else
                    {
                        throw new RepositoryException("Erro ao tentar criar pelagem", e);
                    }
                }
                finally
                {
                    // Closes the connection before the using block disposes it; CloseResources
                    // skips a connection that is already closed, so the two steps do not clash.
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Pelage Create(Pelage pelage)");
            _logger.LogDebug("return: [{0}]", pelage);
            return pelage;
        }

        /// <summary>
        /// Overwrites the name of the row matching pelage.Id and returns the same object unchanged.
        /// An Id that matches no row updates nothing and raises no error.
        /// </summary>
        public Pelage Update(Pelage pelage)
        {

            _logger.LogDebug("enter in: Pelage Update(Pelage pelage)");
            _logger.LogDebug("pelage: [{0}]", pelage);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var sqlCmd = conn.CreateCommand())
                    {
                        StringBuilder strSqlCmd = new StringBuilder();
                        strSqlCmd.AppendLine("UPDATE public.\"Pelage\" ");
                        strSqlCmd.AppendLine("		SET \"Name\" = @Name ");
                        strSqlCmd.AppendLine("WHERE \"Id\" = @Id");

                        sqlCmd.CommandText = strSqlCmd.ToString();
                        sqlCmd.Parameters.AddWithValue("Id", pelage.Id);
                        sqlCmd.Parameters.AddWithValue("Name", pelage.Name);

                        // An UPDATE yields no result set, so the scalar returned here is
                        // discarded; only the side effect and any error matter.
                        sqlCmd.ExecuteScalar();
                    }
                }
                catch (PostgresException e)
                {
                    if (e.SqlState == "23505")
                    {
                        throw new DuplicateKeyRepositoryException("Pelagem j&#225; existente!", e);
                    }else{
                        throw new RepositoryException("Erro ao tentar atualizar pelagem", e);
                    }
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Pelage Update(Pelage pelage)");
            _logger.LogDebug("return: [{0}]", pelage);
            return pelage;
        }

        /// <summary>
        /// Removes the row with the given Id; a missing Id deletes nothing and is not reported. Any
        /// PostgresException, including a delete the database refuses, surfaces as
        /// RepositoryException with no duplicate-key case.
        /// </summary>
        public void Delete(int id)
        {

            _logger.LogDebug("enter in: void Delete(int id)");
            _logger.LogDebug("id: [{0}]", id);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var sqlCmd = conn.CreateCommand())
                    {
                        StringBuilder strSqlCmd = new StringBuilder();
                        strSqlCmd.AppendLine("DELETE FROM public.\"Pelage\" WHERE \"Id\" = @Id");

                        sqlCmd.CommandText = strSqlCmd.ToString();
                        sqlCmd.Parameters.AddWithValue("Id", id);

                        sqlCmd.ExecuteScalar();
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar deletar Pelage",e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: void Delete(int id)");
        }

        /// <summary>
        /// Returns every pelage ordered by the stored Name, with each name passed through the
        /// localizer, so the sort order follows the database values rather than the translated
        /// text. An empty table yields an empty list, never null.
        /// </summary>
        public ICollection<Pelage> GetAll()
        {
            _logger.LogDebug("enter in: ICollection<Pelage> GetAll()");

            ICollection<Pelage> lst = new List<Pelage>();


            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var sqlCmd = conn.CreateCommand())
                    {
                        StringBuilder strSqlCmd = new StringBuilder();
                        strSqlCmd.AppendLine("SELECT ");
                        strSqlCmd.AppendLine("		\"Id\" ");
                        strSqlCmd.AppendLine("		,\"Name\" ");
                        strSqlCmd.AppendLine("FROM public.\"Pelage\" ");
                        strSqlCmd.AppendLine("ORDER BY \"Name\"  ");

                        sqlCmd.CommandText = strSqlCmd.ToString();
                        var result = sqlCmd.ExecuteReader(CommandBehavior.Default);

                        Pelage item = null;

                        while (result.Read())
                        {
                            // DBNull.ToString() returns an empty string, so a NULL Id becomes 0
                            // and a NULL Name becomes null before it is used as a localizer key;
                            // otherwise the text is parsed back with Convert.ToInt64, so "7"
                            // becomes 7.
                            item = new Pelage()
                            {
                                Id = (String.IsNullOrEmpty(result["Id"].ToString()) ? 0 : Convert.ToInt64(result["Id"].ToString())),
                                Name = _localizer[(String.IsNullOrEmpty(result["Name"].ToString()) ? null : result["Name"].ToString())]
                            };

                            lst.Add(item);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar listar Pelagem", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<Pelage> GetAll(int accountId)");
            _logger.LogDebug("return: [{0}]", lst);
            return lst;
        }

        /// <summary>
        /// Returns the pelage with the given Id, or null when no row matches. Unlike GetAll, the
        /// Name here is the stored value and is not localized.
        /// </summary>
        public Pelage GetById(int id)
        {
            _logger.LogDebug("enter in: Pelage GetById(int id)");
            _logger.LogDebug("id: [{0}]", id);

            Pelage item = null;

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var sqlCmd = conn.CreateCommand())
                    {
                        StringBuilder strSqlCmd = new StringBuilder();
                        strSqlCmd.AppendLine("SELECT ");
                        strSqlCmd.AppendLine("		\"Id\" ");
                        strSqlCmd.AppendLine("		,\"Name\" ");
                        strSqlCmd.AppendLine("FROM public.\"Pelage\" ");
                        strSqlCmd.AppendLine("WHERE \"Id\" = @Id ");

                        sqlCmd.CommandText = strSqlCmd.ToString();
                        sqlCmd.Parameters.AddWithValue("Id", id);
                        var result = sqlCmd.ExecuteReader(CommandBehavior.Default);

                        // If the filter ever matched several rows, the last one read would win.
                        while (result.Read())
                        {
                            item = new Pelage()
                            {
                                Id = (String.IsNullOrEmpty(result["Id"].ToString()) ? 0 : Convert.ToInt64(result["Id"].ToString())),
                                Name = (String.IsNullOrEmpty(result["Name"].ToString()) ? null : result["Name"].ToString())
                            };
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar obter Pelage", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Pelage GetById(int id)");
            _logger.LogDebug("return: [{0}]", item);
            return item;
        }

        /// <summary>
        /// Returns one page of pelages whose names contain the search text, ordered by Name, with
        /// each item carrying the total match count and a Locked flag.
        /// </summary>
        public ICollection<Pelage> List(string search, int limit, long offset)
        {
            _logger.LogDebug("enter in: ICollection<Pelage> List(string search, int limit, long offset)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);

            ICollection<Pelage> lst = new List<Pelage>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var sqlCmd = conn.CreateCommand())
                    {
                        StringBuilder strSqlCmd = new StringBuilder();
                        // The CTE numbers every matching row once, so paging and the total count
                        // are computed over the same filtered, name-ordered set.
                        strSqlCmd.AppendLine("WITH CTE AS( ");
                        strSqlCmd.AppendLine("SELECT ");
                        strSqlCmd.AppendLine("		p.\"Id\" ");
                        strSqlCmd.AppendLine("		,p.\"Name\" ");
                        // countUsed counts the "SubSpeciesPelage" rows that reference this pelage;
                        // it drives the Locked flag below.
                        strSqlCmd.AppendLine("	,(select count(\"PelageId\") from public.\"SubSpeciesPelage\" sp where sp.\"PelageId\" = p.\"Id\" ) as countUsed ");
                        strSqlCmd.AppendLine("		,ROW_NUMBER() OVER(ORDER BY \"Name\" ASC) AS Number ");
                        strSqlCmd.AppendLine("FROM public.\"Pelage\" p ");
                        strSqlCmd.AppendLine("WHERE LOWER(p.\"Name\") LIKE LOWER(@search) ");
                        strSqlCmd.AppendLine("ORDER BY p.\"Name\"  ");
                        strSqlCmd.AppendLine(") ");
                        strSqlCmd.AppendLine("SELECT * FROM CTE, ");
                        // The subquery takes the highest row number, which equals the number of
                        // matching rows, and the comma cross-joins that single value onto every
                        // row as TotalRows. When nothing matches, the subquery is empty, so the
                        // whole result is empty rather than a row with zero.
                        strSqlCmd.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        strSqlCmd.AppendLine("ORDER BY Number ASC ");
                        // Paging applies after numbering: with 25 matches, limit 10 and offset 20
                        // return rows numbered 21 to 25, each still reporting TotalRows 25.
                        strSqlCmd.AppendLine("LIMIT @limit OFFSET @offset ");

                        sqlCmd.CommandText = strSqlCmd.ToString();
                        sqlCmd.Parameters.AddWithValue("limit", limit);
                        sqlCmd.Parameters.AddWithValue("offset", offset);
                        // The search is trimmed and backslash-escaped, then wrapped in % for a
                        // contains match, and LOWER on both sides makes it case-insensitive; for
                        // example " Ba " becomes %Ba% and matches "Baio". A null search formats as
                        // %%, which matches every non-null name.
                        sqlCmd.Parameters.AddWithValue("search",  String.Format("%{0}%", ValidateSearch(search)));
                        var result = sqlCmd.ExecuteReader(CommandBehavior.Default);

                        Pelage item = null;

                        while (result.Read())
                        {
                            item = new Pelage()
                            {
                                Id = (String.IsNullOrEmpty(result["Id"].ToString()) ? 0 : Convert.ToInt64(result["Id"].ToString())),
                                Name = (String.IsNullOrEmpty(result["Name"].ToString()) ? null : result["Name"].ToString()),
                                Count = (String.IsNullOrEmpty(result["TotalRows"].ToString()) ? 0 : Convert.ToInt64(result["TotalRows"].ToString()))
                            };

                            // A pelage referenced by at least one subspecies link is flagged
                            // Locked; with no references the flag keeps its default.
                            if((String.IsNullOrEmpty(result["countUsed"].ToString()) ? 0 : Convert.ToInt64(result["countUsed"].ToString())) > 0)
                            {
                                item.Locked = true;
                            }

                            lst.Add(item);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar listar Pelage", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<Pelage> List(string search, int limit, long offset)");
            _logger.LogDebug("return: [{0}]", lst);
            return lst;
        }

        /// <summary>
        /// Returns the pelages linked to a subspecies through the "SubSpeciesPelage" join table,
        /// ordered by stored Name and with localized names; a subspecies with no links yields an
        /// empty list.
        /// </summary>
        public ICollection<Pelage> GetBySubSpecie(long subSpecieId)
        {
            _logger.LogDebug("enter in:ICollection<Pelage> GetBySubSpecie(int subSpecieId)");
            _logger.LogDebug("id: [{0}]", subSpecieId);

            List<Pelage> lst = new List<Pelage>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {

                    conn.Open();
                    using (var sqlCmd = conn.CreateCommand())
                    {
                        StringBuilder strSqlCmd = new StringBuilder();
                        strSqlCmd.AppendLine("SELECT ");
                        strSqlCmd.AppendLine("		p.\"Id\" ");
                        strSqlCmd.AppendLine("		,p.\"Name\" ");
                        strSqlCmd.AppendLine("FROM public.\"Pelage\" p ");
                        strSqlCmd.AppendLine("INNER JOIN public.\"SubSpeciesPelage\" sp ON p.\"Id\" = sp.\"PelageId\"     ");
                        strSqlCmd.AppendLine("WHERE sp.\"SubSpeciesId\" = @subSpecieId ");
                        strSqlCmd.AppendLine("ORDER BY p.\"Name\" ");

                        sqlCmd.CommandText = strSqlCmd.ToString();
                        sqlCmd.Parameters.AddWithValue("subSpecieId", subSpecieId);
                        var result = sqlCmd.ExecuteReader(CommandBehavior.Default);

                        while (result.Read())
                        {
                            lst.Add(new Pelage()
                            {
                                Id = (String.IsNullOrEmpty(result["Id"].ToString()) ? 0 : Convert.ToInt64(result["Id"].ToString())),
                                Name = _localizer[(String.IsNullOrEmpty(result["Name"].ToString()) ? null : result["Name"].ToString())]
                            });
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar obter Pelage", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: ICollection<Pelage> GetBySubSpecie(int subSpecieId)");
            _logger.LogDebug("return: [{0}]", lst);
            return lst;
        }
        /// <summary>
        /// Reports whether another pelage already uses the same name, ignoring case and the input's
        /// surrounding spaces. For a new pelage (Id 0 or less) every row is compared; for an
        /// existing one its own row is excluded, so keeping a record's current name is not flagged.
        /// </summary>
        public bool VerifyExist(Pelage pelage)
        {

            _logger.LogDebug("enter in: bool VerifyExist(Pelage pelage)");

            String strConn = GetConnectionString("WorkFlow");
            long result = 0;

            using (var conn = new NpgsqlConnection(strConn))
            {
                try
                {
                    conn.Open();
                    using (var sqlCmd = conn.CreateCommand())
                    {

                        StringBuilder strSqlCmd = new StringBuilder();

                        strSqlCmd.AppendLine("SELECT ");
                        strSqlCmd.AppendLine("		COUNT(pelo.\"Id\") as count                   ");
                        strSqlCmd.AppendLine("FROM public.\"Pelage\" pelo                                    ");
                        strSqlCmd.AppendLine("WHERE LOWER(pelo.\"Name\") = LOWER(@name)  ");

                        if (pelage.Id > 0)
                        {
                            strSqlCmd.AppendLine("AND pelo.\"Id\" != @Id ");
                        }

                        sqlCmd.CommandText = strSqlCmd.ToString();
                        // Id is bound even when the exclusion clause is absent; the query only
                        // reads it when Id > 0.
                        sqlCmd.Parameters.AddWithValue("Id", pelage.Id);
                        // Only the input is trimmed; stored names are compared as they are,
                        // lowercased. A null Name throws NullReferenceException here, which is not
                        // caught and so is not wrapped as RepositoryException.
                        sqlCmd.Parameters.AddWithValue("name", pelage.Name.Trim());
                        var rd = sqlCmd.ExecuteReader(CommandBehavior.Default);

                        while (rd.Read())
                        {
                            // COUNT returns exactly one row, so this loop assigns once; for
                            // example, stored "Baio" against input " baio " gives 1.
                            result = (String.IsNullOrEmpty(rd["count"].ToString()) ? 0 : Convert.ToInt64(rd["count"].ToString()));
                        }

                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar listar Subesp&eacute;cies", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: ICollection<SubSpecies>  GetAll(long AccountId)");

            // Any positive count means the name is already taken.
            if (result <= 0)
            {
                return false;
            }

            return true;
        }
    }
}
