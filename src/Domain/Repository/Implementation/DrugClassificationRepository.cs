/*
 * Stores and reads DrugClassification rows in PostgreSQL through Npgsql. Every method opens its
 * own connection from the "WorkFlow" connection string, builds parameterised SQL with a
 * StringBuilder, and runs it. It then maps the rows, wraps any PostgresException in a
 * RepositoryException, and closes the connection through CloseResources in a finally block. Names
 * read back pass through the string localizer as keys, so callers get localized text rather than
 * the stored value. List adds search, paging, a total count and a lock flag for classifications
 * linked in DrugClassificationDrug, while VerifyExist checks case-insensitively whether a name is
 * already taken. The methods share no state beyond the logger and localizer, so they need no call
 * order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository.Implementation;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// Depends on the NpgsqlBaseRepository base for GetConnectionString, CloseResources and
    /// ValidateSearch, which every query method uses.
    /// </summary>
    public class DrugClassificationRepository : NpgsqlBaseRepository, IDrugClassificationRepository
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Used on every read to turn the stored Name into its localized text, so Name values
        /// coming out of this class can differ from the ones written in.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public DrugClassificationRepository(ILogger<DrugClassificationRepository> logger, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _localizer = localizer;
        }
        /// <summary>
        /// Inserts the row and writes the generated key back into the same instance it was given,
        /// which is also the return value; any Id already set on the input is ignored by the
        /// INSERT.
        /// </summary>
        public DrugClassification Create(DrugClassification DrugClassification)
        {
            _logger.LogDebug("enter in: DrugClassification Create(DrugClassification DrugClassification)");
            _logger.LogDebug("DrugClassification: [{0}]", DrugClassification);

            using NpgsqlConnection npgsqlConnection = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                npgsqlConnection.Open();

                using var cmd = npgsqlConnection.CreateCommand();

                StringBuilder query = new StringBuilder();
                query.AppendLine("INSERT INTO public.\"DrugClassification\" ");
                query.AppendLine("           (\"Name\" ");
                query.AppendLine("           ,\"Active\") ");
                query.AppendLine("VALUES ");
                query.AppendLine("           (@Name ");
                query.AppendLine("           ,@Active); ");
                // Both statements go in one command; the INSERT yields no result set, so
                // ExecuteScalar returns the lastval() value, the last sequence value produced in
                // this session, which is the new row's key when the insert draws from a sequence.
                query.AppendLine("SELECT lastval(); ");

                cmd.CommandText = query.ToString();
                cmd.Parameters.AddWithValue("Name", DrugClassification.Name);
                // Active is bound explicitly as a PostgreSQL bit so it matches the column type
                // compared against 1::bit in the other queries.
                cmd.Parameters.Add("Active", NpgsqlTypes.NpgsqlDbType.Bit).Value = DrugClassification.Active;

                // lastval() returns bigint, which arrives as a boxed long, so the direct cast
                // holds.
                DrugClassification.Id = (long)cmd.ExecuteScalar();

            }
            catch (PostgresException e)
            {
                // Only database-side errors are wrapped; failures such as a refused connection or
                // a null Name reaching the parameter propagate with their own exception type.
                throw new RepositoryException("Erro ao tentar criar DrugClassification", e);
            }
            finally
            {
                CloseResources(npgsqlConnection);
            }

            _logger.LogDebug("exit: DrugClassification Create(DrugClassification DrugClassification)");
            _logger.LogDebug("return: [{0}]", DrugClassification);
            return DrugClassification;
        }

        /// <summary>
        /// Overwrites Name and Active for the row with the given Id and returns the input
        /// unchanged; if no row matches, nothing changes and no error is raised, because the
        /// affected row count is not checked.
        /// </summary>
        public DrugClassification Update(DrugClassification DrugClassification)
        {
            _logger.LogDebug("enter in: DrugClassification Update(DrugClassification DrugClassification)");
            _logger.LogDebug("DrugClassification: [{0}]", DrugClassification);

            using NpgsqlConnection npgsqlConnection = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                npgsqlConnection.Open();

                using var cmd = npgsqlConnection.CreateCommand();

                StringBuilder query = new StringBuilder();
                query.AppendLine("UPDATE public.\"DrugClassification\" ");
                query.AppendLine("		SET \"Name\" = @Name ");
                query.AppendLine("		,\"Active\" = @Active ");
                query.AppendLine("WHERE \"Id\" = @Id");

                cmd.CommandText = query.ToString();

                cmd.Parameters.AddWithValue("Id", DrugClassification.Id);
                cmd.Parameters.AddWithValue("Name", DrugClassification.Name);
                cmd.Parameters.Add("Active", NpgsqlTypes.NpgsqlDbType.Bit).Value = DrugClassification.Active;

                // ExecuteScalar is used only to run the statement; its result is null for an
                // UPDATE and is discarded.
                cmd.ExecuteScalar();

            }
            catch (PostgresException e)
            {
                throw new RepositoryException("Erro ao tentar atualizar DrugClassification", e);
            }
            finally
            {
                CloseResources(npgsqlConnection);
            }

            _logger.LogDebug("exit: DrugClassification Update(DrugClassification DrugClassification)");
            _logger.LogDebug("return: [{0}]", DrugClassification);
            return DrugClassification;
        }

        /// <summary>
        /// Returns null when no row has the given id; if several rows matched, the last one read
        /// would be the one returned.
        /// </summary>
        public DrugClassification GetById(int id)
        {
            _logger.LogDebug("enter in: DrugClassification GetById(int id)");
            _logger.LogDebug("id: [{0}]", id);

            DrugClassification DrugClassification = null;

            using NpgsqlConnection npgsqlConnection = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                npgsqlConnection.Open();

                using var cmd = npgsqlConnection.CreateCommand();

                StringBuilder query = new StringBuilder();


                query.AppendLine("SELECT ");
                query.AppendLine("		\"Id\" ");
                query.AppendLine("		,\"Name\" ");
                query.AppendLine("		,\"Active\" ");
                query.AppendLine("FROM public.\"DrugClassification\" ");
                query.AppendLine("WHERE \"Id\" = @Id ");
                cmd.CommandText = query.ToString();

                cmd.Parameters.AddWithValue("Id", id);

                var reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    DrugClassification = new DrugClassification();
                    // DBNull.ToString() yields an empty string, so a NULL column maps to 0 here,
                    // and the same pattern gives false or 0 for the other columns below.
                    DrugClassification.Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString());
                    // The stored name is the lookup key for the localizer, so the returned Name is
                    // the localized string for that key.
                    DrugClassification.Name = _localizer[string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString()];
                    // The value is turned into text and parsed by Convert.ToBoolean, so it must
                    // read as "True" or "False".
                    DrugClassification.Active = string.IsNullOrEmpty(reader["Active"].ToString()) ? false : Convert.ToBoolean(reader["Active"].ToString());
                }

            }
            catch (PostgresException e)
            {
                throw new RepositoryException("Erro ao tentar obter DrugClassification", e);
            }
            finally
            {
                CloseResources(npgsqlConnection);
            }

            _logger.LogDebug("exit: DrugClassification GetById(int id)");
            _logger.LogDebug("return: [{0}]", DrugClassification);
            return DrugClassification;
        }

        /// <summary>
        /// Returns one page of classifications whose name contains search, case-insensitively,
        /// ordered by name, with each entry carrying the total match count. For example, with 25
        /// matches, limit 10 and offset 20, the rows numbered 21 to 25 come back, each with Count
        /// 25.
        /// </summary>
        public ICollection<DrugClassification> List(string search, int limit, long offset)
        {
            _logger.LogDebug("enter in: ICollection<DrugClassification> List(string search, int limit, long offset)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);

            ICollection<DrugClassification> drugClassificationList = new List<DrugClassification>();

            using NpgsqlConnection npgsqlConnection = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                npgsqlConnection.Open();

                using var cmd = npgsqlConnection.CreateCommand();

                StringBuilder query = new StringBuilder();


                query.AppendLine("WITH CTE AS( ");
                query.AppendLine("SELECT ");
                query.AppendLine("		dc.\"Id\" ");
                query.AppendLine("		,dc.\"Name\" ");
                query.AppendLine("		,dc.\"Active\" ");
                // countUsed counts the DrugClassificationDrug rows that reference this
                // classification; it drives the Locked flag below.
                query.AppendLine("	,(select count(\"DrugClassificationId\") from public.\"DrugClassificationDrug\" dcd where dcd.\"DrugClassificationId\" = dc.\"Id\" ) as countUsed ");
                // Number is assigned over the whole filtered set ordered by name, so it reflects
                // the full match count regardless of LIMIT and OFFSET. The outer SELECT is
                // ordered by it, so pages follow name order.
                query.AppendLine("		,ROW_NUMBER() OVER(ORDER BY dc.\"Name\" ASC) AS Number ");
                query.AppendLine("FROM public.\"DrugClassification\"  dc ");
                query.AppendLine("WHERE LOWER(dc.\"Name\") LIKE LOWER(@search) ");
                query.AppendLine(") ");
                query.AppendLine("SELECT * FROM CTE, ");
                // The highest Number equals the number of filtered rows, and the cross join
                // repeats it on every row as TotalRows. When nothing matches, the CTE is empty and
                // the list comes back empty.
                query.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                query.AppendLine("ORDER BY Number ASC ");
                query.AppendLine("LIMIT @limit OFFSET @offset ");


                cmd.CommandText = query.ToString();

                cmd.Parameters.AddWithValue("limit", limit);
                cmd.Parameters.AddWithValue("offset", offset);
               
                // The checked search text is wrapped in % on both sides for a substring match, so
                // "anti" becomes "%anti%" and, lowered on both sides, matches "Antibiotic".
                cmd.Parameters.AddWithValue("search", string.Format("%{0}%", ValidateSearch(search)));
     
                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    DrugClassification drugClassification = new DrugClassification();
                    drugClassification.Id= string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString());
                    drugClassification.Name= _localizer[string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString()];
                    drugClassification.Active = string.IsNullOrEmpty(reader["Active"].ToString()) ? false : Convert.ToBoolean(reader["Active"].ToString());
                    // Count holds the total number of matches across all pages, not the size of
                    // this page, which lets a caller compute the page count.
                    drugClassification.Count = string.IsNullOrEmpty(reader["TotalRows"].ToString()) ? 0 : Convert.ToInt64(reader["TotalRows"].ToString());
                    // Locked is set only when at least one drug references the classification;
                    // otherwise it is left unset.
                    if((string.IsNullOrEmpty(reader["countUsed"].ToString()) ? 0 : Convert.ToInt32(reader["countUsed"].ToString())) > 0){
                        drugClassification.Locked = true;
                    }
                   drugClassificationList.Add(drugClassification);
                }

            }
            catch (PostgresException e)
            {
                throw new RepositoryException("Erro ao tentar listar DrugClassification", e);
            }
            finally
            {
                CloseResources(npgsqlConnection);
            }

            _logger.LogDebug("exit: ICollection<DrugClassification> List(string search, int limit, long offset)");
            _logger.LogDebug("return: [{0}]", drugClassificationList);
            return drugClassificationList;
        }

        /// <summary>
        /// Removes the row with the given id; a missing id deletes nothing and raises no error,
        /// while any rejection by the database comes back as a RepositoryException.
        /// </summary>
        public void Delete(int id)
        {
            _logger.LogDebug("enter in: void Delete(int id)");
            _logger.LogDebug("id: [{0}]", id);

            using NpgsqlConnection npgsqlConnection = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                npgsqlConnection.Open();

                using var cmd = npgsqlConnection.CreateCommand();

                StringBuilder query = new StringBuilder();


                query.AppendLine("DELETE FROM public.\"DrugClassification\" WHERE \"Id\" = @Id");

                cmd.CommandText = query.ToString();

                cmd.Parameters.AddWithValue("Id", id);

                cmd.ExecuteScalar();

            }
            catch (PostgresException e)
            {
                throw new RepositoryException("Erro ao tentar deletar DrugClassification", e);
            }
            finally
            {
                CloseResources(npgsqlConnection);
            }

            _logger.LogDebug("exit: void Delete(int id)");
        }
        /// <summary>
        /// Returns only active classifications. The list is ordered by the stored name, but Name is
        /// then replaced by its localized text, so the order callers see need not be alphabetical
        /// in the localized language.
        /// </summary>
        public ICollection<DrugClassification> GetAll()
        {
            _logger.LogDebug("enter in: ICollection<DrugClassification> GetAll()");

            ICollection<DrugClassification> DrugClassificationList = new List<DrugClassification>();

            using NpgsqlConnection npgsqlConnection = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                npgsqlConnection.Open();

                using var cmd = npgsqlConnection.CreateCommand();

                StringBuilder query = new StringBuilder();


                query.AppendLine("SELECT ");
                query.AppendLine("		\"Id\" ");
                query.AppendLine("		,\"Name\" ");
                query.AppendLine("		,\"Active\" ");
                query.AppendLine("FROM public.\"DrugClassification\" ");
                // The bit literal is cast so the comparison matches the bit type of the Active
                // column.
                query.AppendLine("WHERE \"Active\" = 1::bit ");
                query.AppendLine("ORDER BY \"Name\" ");
                cmd.CommandText = query.ToString();

                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    DrugClassification DrugClassification = new DrugClassification();
                    DrugClassification.Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString());
                    DrugClassification.Name = _localizer[string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString()];
                    DrugClassification.Active = string.IsNullOrEmpty(reader["Active"].ToString()) ? false : Convert.ToBoolean(reader["Active"].ToString());
                    DrugClassificationList.Add(DrugClassification);
                }

            }
            catch (PostgresException e)
            {
                throw new RepositoryException("Erro ao tentar listar todos os DrugClassification", e);
            }
            finally
            {
                CloseResources(npgsqlConnection);
            }

            _logger.LogDebug("exit: ICollection<DrugClassification> GetAll()");
            _logger.LogDebug("return: [{0}]", DrugClassificationList);
            return DrugClassificationList;
        }
        /// <summary>
        /// Lists the active classifications linked to a drug through DrugClassificationDrug, one
        /// entry per matching link row, ordered by stored name.
        /// </summary>
        public ICollection<DrugClassification> GetByDrug(long drugId)
        {
            _logger.LogDebug("enter in:ICollection<Pelage> GetByDrug(long drugId)");
            _logger.LogDebug("id: [{0}]", drugId);

           
            List<DrugClassification> mydrugClassificationlist  = new List<DrugClassification>();
            using NpgsqlConnection npgsqlConnection = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            try
            {
                npgsqlConnection.Open();

                using var cmd = npgsqlConnection.CreateCommand();

                StringBuilder query = new StringBuilder();
                query.AppendLine("SELECT ");
                query.AppendLine("		d.\"Id\" ");
                query.AppendLine("		,d.\"Name\" ");
                query.AppendLine("FROM public.\"DrugClassification\" d ");
                query.AppendLine("INNER JOIN public.\"DrugClassificationDrug\" dcd ON d.\"Id\" = dcd.\"DrugClassificationId\"     ");
                query.AppendLine("WHERE dcd.\"DrugId\" = @DrugId ");
                query.AppendLine("AND d.\"Active\" = 1::bit  ");
                query.AppendLine("ORDER BY d.\"Name\" ");

                cmd.CommandText = query.ToString();

                cmd.Parameters.AddWithValue("DrugId", drugId);

                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {

                    // Only Id and Name are selected, so Active is left unset on these objects even
                    // though the query keeps only active rows.
                    mydrugClassificationlist.Add(new DrugClassification
                    {
                        Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                        Name = _localizer[string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString()]
                    });
                }

            }
            catch (PostgresException e)
            {
                throw new RepositoryException("Erro ao tentar obter DrugClassification", e);
            }
            finally
            {
                CloseResources(npgsqlConnection);
            }
            _logger.LogDebug("exit:  ICollection<DrugClassification> GetByDrug(long drugId)");
            _logger.LogDebug("return: [{0}]", mydrugClassificationlist);
            return mydrugClassificationlist;
        }


        /// <summary>
        /// Reports whether another classification already uses the same name. The name is trimmed,
        /// and both sides are lowered before comparing. A null Name fails at Trim before the query
        /// runs.
        /// </summary>
        public bool VerifyExist(DrugClassification drugClassification)
        {
            _logger.LogDebug("enter in:  bool VerifyExist(DrugClassification drugClassification)");
            string strConn = GetConnectionString("WorkFlow");
            long count = 0;
            using NpgsqlConnection npgsqlConnection = new NpgsqlConnection(strConn);
            try
            {
                npgsqlConnection.Open();

                using var cmd = npgsqlConnection.CreateCommand();

                StringBuilder query = new StringBuilder();


                query.AppendLine("SELECT ");
                query.AppendLine("		COUNT(dc.\"Id\") as count                   ");
                query.AppendLine("FROM public.\"DrugClassification\" dc                                    ");
                query.AppendLine("WHERE LOWER(dc.\"Name\") = LOWER(@name)  ");

                // On an update (Id above 0) the row itself is excluded. For example, if
                // "Antibiotic" exists with Id 3, checking {Id 0, Name " antibiotic "} gives true,
                // while checking {Id 3, Name "Antibiotic"} gives false.
                if (drugClassification.Id > 0)
                {
                    query.AppendLine("AND dc.\"Id\" != @Id ");
                }
                cmd.CommandText = query.ToString();

                // The Id parameter is bound in both cases; when Id is 0 or less the query text
                // does not reference it.
                cmd.Parameters.AddWithValue("Id", drugClassification.Id);
                // Only the parameter is trimmed; stored names are compared as they are, so a
                // stored name with extra spaces does not match.
                cmd.Parameters.AddWithValue("name", drugClassification.Name.Trim());

                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // COUNT always returns exactly one row, so the loop runs once and count ends
                    // up 0 or more.
                    count = string.IsNullOrEmpty(reader["count"].ToString()) ? 0 : Convert.ToInt64(reader["count"].ToString());

                }

            }
            catch (PostgresException e)
            {
                throw new RepositoryException("Erro ao tentar listar ClassificationDrug", e);
            }
            finally
            {
                CloseResources(npgsqlConnection);
            }

            _logger.LogDebug("exit: ICollection<SubSpecies>  GetAll(long AccountId)");
            // Any count above zero means the name is taken, so the result is true.
            if (count <= 0)
                return false;
            return true;
        }
    }
}
