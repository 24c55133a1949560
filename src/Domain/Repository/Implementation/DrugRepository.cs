/*
 * PostgreSQL data access for drug records and their links to drug classifications. Each public
 * method opens its own connection from the "WorkFlow" connection string, builds parameterized SQL
 * with a StringBuilder, and maps result rows onto Drug with the same NULL-to-default conversions.
 * Create and Update run inside a transaction that covers both the Drug row and its
 * DrugClassificationDrug join rows, so a database error rolls back both. Reads and Delete run
 * without an explicit transaction. PostgresException is wrapped in RepositoryException, and every
 * method calls CloseResources in a finally block; no state is shared between calls beyond the
 * injected logger.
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
    /// Repository for Drug rows; connection lookup, CloseResources and ValidateSearch come from
    /// NpgsqlBaseRepository.
    /// </summary>
    public class DrugRepository : NpgsqlBaseRepository, IDrugRepository
    {
        private readonly ILogger _logger;

        public DrugRepository(ILogger<DrugRepository> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Inserts the Drug row, reads its new key back in the same command, writes it into
        /// Drug.Id, and then inserts one DrugClassificationDrug row per classification using that
        /// key. The same instance is returned, now carrying its Id. Drug.Account must be non-null
        /// because its Id is read directly.
        /// </summary>
        public Drug Create(Drug Drug)
        {
            _logger.LogDebug("enter in: Drug Create(Drug Drug)");
            _logger.LogDebug("Drug: [{0}]", Drug);

            using (NpgsqlConnection npgsqlConnection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                npgsqlConnection.Open();
                using NpgsqlTransaction npgsqlTransaction = npgsqlConnection.BeginTransaction();
                try
                {

                    using (NpgsqlCommand npgsqlCommand = npgsqlConnection.CreateCommand())
                    {
                        StringBuilder strSql = new StringBuilder();
                        strSql.AppendLine("INSERT INTO public.\"Drug\" ");
                        strSql.AppendLine("           (\"Active\" ");
                        strSql.AppendLine("           ,\"Shortage\" ");
                        strSql.AppendLine("           ,\"AccountId\" ");
                        strSql.AppendLine("           ,\"Name\" ");
                        strSql.AppendLine("           ,\"Dosage\" ");
                        strSql.AppendLine("           ,\"Immunization\")  ");
                        strSql.AppendLine("VALUES ");
                        strSql.AppendLine("           (@Active ");
                        strSql.AppendLine("           ,@Shortage ");
                        strSql.AppendLine("           ,@AccountId ");
                        strSql.AppendLine("           ,@Name ");
                        strSql.AppendLine("           ,@Dosage ");
                        strSql.AppendLine("           ,@Immunization);  ");
                        // lastval() returns the value most recently produced by a sequence in this
                        // session, and ExecuteScalar hands back that single value.
                        strSql.AppendLine("SELECT lastval(); ");

                        npgsqlCommand.CommandText = strSql.ToString();
                        // Active is sent as a PostgreSQL bit, which matches the 1::bit comparison
                        // in GetAll.
                        npgsqlCommand.Parameters.Add("Active", NpgsqlTypes.NpgsqlDbType.Bit).Value = Drug.Active;
                        npgsqlCommand.Parameters.AddWithValue("Shortage", Drug.Shortage);
                        npgsqlCommand.Parameters.AddWithValue("AccountId", Drug.Account.Id);
                        // Both null and empty names are stored as an empty string. Reads map an
                        // empty string back to null, so null goes to "" and back to null on a
                        // round trip.
                        npgsqlCommand.Parameters.AddWithValue("Name", string.IsNullOrEmpty(Drug.Name) ? string.Empty : Drug.Name);
                        npgsqlCommand.Parameters.AddWithValue("Dosage", string.IsNullOrEmpty(Drug.Dosage) ? string.Empty : Drug.Dosage);
                        npgsqlCommand.Parameters.AddWithValue("Immunization", Drug.Immunization);

                        // The cast needs the scalar to be a boxed long, which is what lastval()'s
                        // bigint result gives.
                        Drug.Id = (long)npgsqlCommand.ExecuteScalar();
                    }

                    // The join rows need Drug.Id from the insert above, so this loop must come
                    // after it. A null collection skips the links entirely, and an empty one
                    // writes none.
                    if (Drug.DrugClassifications != null)
                        foreach (var item in Drug.DrugClassifications)
                        {
                            using (NpgsqlCommand npgsqlCommandDrugClassificationDrug = npgsqlConnection.CreateCommand())
                            {
                                StringBuilder strSqlDrugClassificationDrug = new StringBuilder();
                                strSqlDrugClassificationDrug.AppendLine("INSERT INTO public.\"DrugClassificationDrug\" ");
                                strSqlDrugClassificationDrug.AppendLine(" (\"DrugId\" ,\"DrugClassificationId\"  )     ");
                                strSqlDrugClassificationDrug.AppendLine("VALUES                         ");
                                strSqlDrugClassificationDrug.AppendLine(" (@DrugId , @DrugClassificationId );        ");

                                npgsqlCommandDrugClassificationDrug.CommandText = strSqlDrugClassificationDrug.ToString();
                                npgsqlCommandDrugClassificationDrug.Parameters.AddWithValue("DrugId", Drug.Id);
                                npgsqlCommandDrugClassificationDrug.Parameters.AddWithValue("DrugClassificationId", item.Id);
                                npgsqlCommandDrugClassificationDrug.ExecuteScalar();
                            }
                        }
                    // The commit comes only after every join row is written, so a drug is never
                    // committed with only part of its classifications.
                    npgsqlTransaction.Commit();
                }
                catch (PostgresException ex)
                {
                    // The rollback removes the Drug row and any join rows already written. Drug.Id
                    // on the passed object keeps the value assigned above.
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
                    // This runs on success and on failure; the using block then disposes the
                    // connection.
                    this.CloseResources(npgsqlConnection);
                }
            }

            _logger.LogDebug("exit: Drug Create(Drug Drug)");
            _logger.LogDebug("return: [{0}]", Drug);
            return Drug;
        }

        /// <summary>
        /// Overwrites every column of the row whose Id equals Drug.Id, then replaces its
        /// classification links wholesale. If no row matches, the UPDATE changes nothing and raises
        /// no error. Drug.Account must be non-null. The same instance is returned unchanged.
        /// </summary>
        public Drug Update(Drug Drug)
        {
            _logger.LogDebug("enter in: Drug Update(Drug Drug)");
            _logger.LogDebug("Drug: [{0}]", Drug);

            using NpgsqlConnection npgsqlConnection = new NpgsqlConnection(GetConnectionString("WorkFlow"));
            npgsqlConnection.Open();
            using NpgsqlTransaction npgsqlTransaction = npgsqlConnection.BeginTransaction();
            try
            {

                using (NpgsqlCommand npgsqlCommand = npgsqlConnection.CreateCommand())
                {
                    StringBuilder strSql = new StringBuilder();
                    strSql.AppendLine("UPDATE public.\"Drug\" ");
                    strSql.AppendLine("		SET \"Active\" = @Active ");
                    strSql.AppendLine("		,\"Shortage\" = @Shortage ");
                    strSql.AppendLine("		,\"AccountId\" = @AccountId ");
                    strSql.AppendLine("		,\"Name\" = @Name ");
                    strSql.AppendLine("		,\"Dosage\" = @Dosage ");
                    strSql.AppendLine("		,\"Immunization\" = @Immunization ");
                    strSql.AppendLine("WHERE \"Id\" = @Id");


                    npgsqlCommand.CommandText = strSql.ToString();
                    npgsqlCommand.Parameters.AddWithValue("Id", Drug.Id);
                    npgsqlCommand.Parameters.Add("Active", NpgsqlTypes.NpgsqlDbType.Bit).Value = Drug.Active;
                    npgsqlCommand.Parameters.AddWithValue("Shortage", Drug.Shortage);
                    npgsqlCommand.Parameters.AddWithValue("AccountId", Drug.Account.Id);
                    npgsqlCommand.Parameters.AddWithValue("Name", string.IsNullOrEmpty(Drug.Name) ? string.Empty : Drug.Name);
                    npgsqlCommand.Parameters.AddWithValue("Dosage", string.IsNullOrEmpty(Drug.Dosage) ? string.Empty : Drug.Dosage);
                    npgsqlCommand.Parameters.AddWithValue("Immunization", Drug.Immunization);

                    npgsqlCommand.ExecuteScalar();
                }

                // The delete runs whether or not DrugClassifications is null. This removes links
                // that were dropped from the list and stops the inserts below from duplicating
                // existing ones. As a result, a null list clears all links here, while in Create a
                // null list only means that none are written.
                using (NpgsqlCommand npgsqlCommandDelete = npgsqlConnection.CreateCommand())
                {
                    StringBuilder strSqlDelete = new StringBuilder();
                    strSqlDelete.AppendLine("DELETE FROM  public.\"DrugClassificationDrug\" ");
                    strSqlDelete.AppendLine(" WHERE \"DrugId\" = @DrugId ");

                    npgsqlCommandDelete.CommandText = strSqlDelete.ToString();
                    npgsqlCommandDelete.Parameters.AddWithValue("DrugId", Drug.Id);
                    npgsqlCommandDelete.ExecuteScalar();
                }
                if (Drug.DrugClassifications != null)
                    foreach (var item in Drug.DrugClassifications)
                    {
                        using (NpgsqlCommand npgsqlCommandDrugClassificationDrug = npgsqlConnection.CreateCommand())
                        {
                            StringBuilder strSqlDrugClassificationDrug = new StringBuilder();
                            strSqlDrugClassificationDrug.AppendLine("INSERT INTO public.\"DrugClassificationDrug\" ");
                            strSqlDrugClassificationDrug.AppendLine(" (\"DrugId\" ,\"DrugClassificationId\"  )     ");
                            strSqlDrugClassificationDrug.AppendLine("VALUES                         ");
                            strSqlDrugClassificationDrug.AppendLine(" (@DrugId , @DrugClassificationId );        ");

                            npgsqlCommandDrugClassificationDrug.CommandText = strSqlDrugClassificationDrug.ToString();
                            npgsqlCommandDrugClassificationDrug.Parameters.AddWithValue("DrugId", Drug.Id);
                            npgsqlCommandDrugClassificationDrug.Parameters.AddWithValue("DrugClassificationId", item.Id);
                            npgsqlCommandDrugClassificationDrug.ExecuteScalar();
                        }
                    }
                // The commit covers the update, the delete and the re-inserts together.
                npgsqlTransaction.Commit();
            }
            catch (PostgresException ex)
            {
                // Only PostgresException is explicitly rolled back and wrapped; any other
                // exception propagates unwrapped as the transaction is disposed.
                npgsqlTransaction.Rollback();
                throw new RepositoryException("Erro ao tentar atualizar Drug", ex);
            }
            finally
            {
                this.CloseResources(npgsqlConnection);
            }

            _logger.LogDebug("exit: Drug Update(Drug Drug)");
            _logger.LogDebug("return: [{0}]", Drug);
            return Drug;
        }

        /// <summary>
        /// Returns null when no row has the given id. Only scalar columns are mapped: AccountId is
        /// set but Account is not, and DrugClassifications is not loaded.
        /// </summary>
        public Drug GetById(int id)
        {
            _logger.LogDebug("enter in: Drug GetById(int id)");
            _logger.LogDebug("id: [{0}]", id);

            Drug drug = null;

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder strSql = new StringBuilder();
                        strSql.AppendLine("SELECT ");
                        strSql.AppendLine("		\"Id\" ");
                        strSql.AppendLine("		,\"Active\" ");
                        strSql.AppendLine("		,\"Shortage\" ");
                        strSql.AppendLine("		,\"AccountId\" ");
                        strSql.AppendLine("		,\"Name\" ");
                        strSql.AppendLine("		,\"Dosage\" ");
                        strSql.AppendLine("		,\"Immunization\" ");

                        strSql.AppendLine("FROM public.\"Drug\" ");
                        strSql.AppendLine("WHERE \"Id\" = @Id ");


                        cmd.CommandText = strSql.ToString();

                        cmd.Parameters.AddWithValue("Id", id);

                        var sqlReader = cmd.ExecuteReader(CommandBehavior.Default);
                        // The loop keeps whatever the last row read produced; with a match on Id
                        // there is at most one row.
                        while (sqlReader.Read())
                        {
                            drug = new Drug();
                            // DBNull.ToString() is empty, so NULL numeric columns become 0 and
                            // NULL text columns become null.
                            drug.Shortage = string.IsNullOrEmpty(sqlReader["Shortage"].ToString()) ? 0 : Convert.ToInt32(sqlReader["Shortage"].ToString());
                            drug.AccountId = string.IsNullOrEmpty(sqlReader["AccountId"].ToString()) ? 0 : Convert.ToInt64(sqlReader["AccountId"].ToString());
                            drug.Id = string.IsNullOrEmpty(sqlReader["Id"].ToString()) ? 0 : Convert.ToInt64(sqlReader["Id"].ToString());
                            drug.Immunization = string.IsNullOrEmpty(sqlReader["Immunization"].ToString()) ? 0 : Convert.ToInt32(sqlReader["Immunization"].ToString());
                            drug.Name = string.IsNullOrEmpty(sqlReader["Name"].ToString()) ? null : sqlReader["Name"].ToString();
                            drug.Dosage = string.IsNullOrEmpty(sqlReader["Dosage"].ToString()) ? null : sqlReader["Dosage"].ToString();
                            // Npgsql returns a bit(1) column as bool, which prints as "True" or
                            // "False" and is parsed back here; NULL gives false.
                            drug.Active = !string.IsNullOrEmpty(sqlReader["Active"].ToString()) && Convert.ToBoolean(sqlReader["Active"].ToString());
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter Drug", ex);
                }
                finally
                {
                    this.CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Drug GetById(int id)");
            _logger.LogDebug("return: [{0}]", drug);
            return drug;
        }

        /// <summary>
        /// Returns only the active drugs of one account, sorted by name, or an empty list when none
        /// match. Classifications are not loaded.
        /// </summary>
        public ICollection<Drug> GetAll(long accountId)
        {
            _logger.LogDebug("enter in: ICollection<Drug> GetAll()");

            ICollection<Drug> lstDrug = new List<Drug>();

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {

                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder strSql = new StringBuilder();
                        strSql.AppendLine("SELECT ");
                        strSql.AppendLine("		\"Id\" ");
                        strSql.AppendLine("		,\"Active\" ");
                        strSql.AppendLine("		,\"Shortage\" ");
                        strSql.AppendLine("		,\"AccountId\" ");
                        strSql.AppendLine("		,\"Name\" ");
                        strSql.AppendLine("		,\"Dosage\" ");
                        strSql.AppendLine("		,\"Immunization\" ");

                        strSql.AppendLine("FROM public.\"Drug\" ");
                        // Comparing against 1::bit keeps the comparison within the bit type that
                        // Create and Update write.
                        strSql.AppendLine("WHERE \"Active\" = 1::bit AND \"AccountId\" = @accountId ");
                        strSql.AppendLine("ORDER BY \"Name\" ASC ");


                        cmd.CommandText = strSql.ToString();

                        cmd.Parameters.AddWithValue("accountId", accountId);

                        var sqlReader = cmd.ExecuteReader(CommandBehavior.Default);
                        while (sqlReader.Read())
                        {
                            Drug drugResult = new Drug();
                            drugResult.Shortage = string.IsNullOrEmpty(sqlReader["Shortage"].ToString()) ? 0 : Convert.ToInt32(sqlReader["Shortage"].ToString());
                            drugResult.AccountId = string.IsNullOrEmpty(sqlReader["AccountId"].ToString()) ? 0 : Convert.ToInt64(sqlReader["AccountId"].ToString());
                            drugResult.Id = string.IsNullOrEmpty(sqlReader["Id"].ToString()) ? 0 : Convert.ToInt64(sqlReader["Id"].ToString());
                            drugResult.Immunization = string.IsNullOrEmpty(sqlReader["Immunization"].ToString()) ? 0 : Convert.ToInt32(sqlReader["Immunization"].ToString());
                            drugResult.Name = string.IsNullOrEmpty(sqlReader["Name"].ToString()) ? null : sqlReader["Name"].ToString();
                            drugResult.Dosage = string.IsNullOrEmpty(sqlReader["Dosage"].ToString()) ? null : sqlReader["Dosage"].ToString();
                            drugResult.Active = !string.IsNullOrEmpty(sqlReader["Active"].ToString()) && Convert.ToBoolean(sqlReader["Active"].ToString());
                            lstDrug.Add(drugResult);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter Drug", ex);
                }
                finally
                {
                    this.CloseResources(conn);
                }
            }


            _logger.LogDebug("exit: Drug GetById(int id)");
            _logger.LogDebug("return: [{0}]", lstDrug);
            return lstDrug;
        }


        /// <summary>
        /// Returns one page of an account's drugs whose name contains search, compared
        /// case-insensitively, with active and inactive drugs both included. Each row also carries
        /// its classification names and the total match count in Count. For example, with 25
        /// matches, limit 10 and offset 20, the rows numbered 21 to 25 come back, each with Count
        /// 25. When offset is past the end, the list is empty, so no count is returned either.
        /// </summary>
        public ICollection<Drug> List(string search, int limit, long offset, long accountId)
        {
            _logger.LogDebug("enter in: ICollection<Drug> List(string search, int limit, long offset)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);

            ICollection<Drug> lstDrug = new List<Drug>();

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {

                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder strSql = new StringBuilder();
                        // The CTE filters and numbers the rows once, so both the page and the
                        // total can be read from it.
                        strSql.AppendLine("WITH CTE AS( ");
                        strSql.AppendLine("SELECT ");
                        strSql.AppendLine("		d.\"Id\" ");
                        strSql.AppendLine("		,d.\"Active\" ");
                        strSql.AppendLine("		,d.\"Shortage\" ");
                        strSql.AppendLine("		,d.\"AccountId\" ");
                        strSql.AppendLine("		,d.\"Name\" ");
                        strSql.AppendLine("		,d.\"Dosage\" ");
                        strSql.AppendLine("		,d.\"Immunization\" ");
                        // This gathers the drug's classification names in alphabetical order and
                        // joins them with ", ". A drug without classifications yields an empty
                        // string, which is later mapped to null.
                        strSql.AppendLine("	    ,array_to_string(array(select dc.\"Name\" from public.\"DrugClassificationDrug\" dcd   ");
                        strSql.AppendLine("	                 INNER JOIN public.\"DrugClassification\" dc ON dc.\"Id\" = dcd.\"DrugClassificationId\" ");
                        strSql.AppendLine("	                where d.\"Id\" = dcd.\"DrugId\" Order By dc.\"Name\" ), ', ')  as ClassificationConcat  ");

                        // Number runs 1..N over the filtered rows in name order.
                        strSql.AppendLine("		,ROW_NUMBER() OVER(ORDER BY d.\"Name\" ASC) AS Number ");
                        strSql.AppendLine("FROM public.\"Drug\" d ");
                        strSql.AppendLine("WHERE  d.\"AccountId\" = @AccountId AND LOWER(d.\"Name\") LIKE LOWER(@search)  ");
                        strSql.AppendLine(") ");

                        strSql.AppendLine("SELECT * FROM CTE, ");
                        // The highest Number equals the count of matching rows. Cross-joining this
                        // single-row subquery puts that total on every returned row.
                        strSql.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        // The outer SELECT is ordered by Number, so a page follows name order
                        // and page boundaries are stable.
                        strSql.AppendLine("ORDER BY Number ASC ");
                        // LIMIT and OFFSET apply to the ordered, numbered rows, so offset counts
                        // matches rather than table rows.
                        strSql.AppendLine("LIMIT @limit OFFSET @offset ");


                        cmd.CommandText = strSql.ToString();

                        cmd.Parameters.AddWithValue("limit", limit);
                        cmd.Parameters.AddWithValue("offset", offset);
                        // The validated term is wrapped in % on both sides, turning LIKE into a
                        // "contains" match; LOWER on both sides makes it case-insensitive.
                        cmd.Parameters.AddWithValue("search", string.Format("%{0}%", ValidateSearch(search)));
                        cmd.Parameters.AddWithValue("AccountId", accountId);


                        var sqlReader = cmd.ExecuteReader(CommandBehavior.Default);
                        while (sqlReader.Read())
                        {
                            Drug drugResult = new Drug();
                            drugResult.Shortage = string.IsNullOrEmpty(sqlReader["Shortage"].ToString()) ? 0 : Convert.ToInt32(sqlReader["Shortage"].ToString());
                            drugResult.AccountId = string.IsNullOrEmpty(sqlReader["AccountId"].ToString()) ? 0 : Convert.ToInt64(sqlReader["AccountId"].ToString());
                            drugResult.Id = string.IsNullOrEmpty(sqlReader["Id"].ToString()) ? 0 : Convert.ToInt64(sqlReader["Id"].ToString());
                            drugResult.Immunization = string.IsNullOrEmpty(sqlReader["Immunization"].ToString()) ? 0 : Convert.ToInt32(sqlReader["Immunization"].ToString());
                            drugResult.Dosage = string.IsNullOrEmpty(sqlReader["Dosage"].ToString()) ? null : sqlReader["Dosage"].ToString();
                            drugResult.Name = string.IsNullOrEmpty(sqlReader["Name"].ToString()) ? null : sqlReader["Name"].ToString();
                            drugResult.DrugClassificationsConcat = string.IsNullOrEmpty(sqlReader["ClassificationConcat"].ToString()) ? null : sqlReader["ClassificationConcat"].ToString();
                            drugResult.Active = !string.IsNullOrEmpty(sqlReader["Active"].ToString()) && Convert.ToBoolean(sqlReader["Active"].ToString());
                            // Count repeats the page-independent total on every row, so a caller
                            // can read it from any element.
                            drugResult.Count = string.IsNullOrEmpty(sqlReader["TotalRows"].ToString()) ? 0 : Convert.ToInt64(sqlReader["TotalRows"].ToString());

                            lstDrug.Add(drugResult);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Drug", ex);
                }
                finally
                {
                    this.CloseResources(conn);
                }
            }


            _logger.LogDebug("exit: ICollection<Drug> List(string search, int limit, long offset)");
            _logger.LogDebug("return: [{0}]", lstDrug);
            return lstDrug;
        }


        /// <summary>
        /// Removes a drug and its classification links. An id that does not exist deletes nothing
        /// and raises no error.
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
                        StringBuilder strSql = new StringBuilder();
                        // The join rows are deleted before the Drug row in the same command, so no
                        // link row is left pointing at a removed drug.
                        strSql.AppendLine("DELETE FROM  public.\"DrugClassificationDrug\" ");
                        strSql.AppendLine(" WHERE \"DrugId\" = @Id; ");
                        strSql.AppendLine("DELETE FROM public.\"Drug\" WHERE \"Id\" = @Id;");

                        cmd.CommandText = strSql.ToString();
                        cmd.Parameters.AddWithValue("Id", id);
                        cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar deletar Drug", ex);
                }
                finally
                {
                    this.CloseResources(conn);
                }
            }


            _logger.LogDebug("exit: void Delete(int id)");
        }

        /// <summary>
        /// Reports whether another drug in the same account already has this name, compared
        /// case-insensitively after trimming spaces from the given name only; stored names are not
        /// trimmed. When Id is positive, the drug itself is excluded, so an update that keeps its
        /// own name is not reported. For example, with an existing "Aspirin" whose Id is 7, {Id 7,
        /// Name " aspirin "} gives false and {Id 0, Name " aspirin "} gives true. drug.Name and
        /// drug.Account must be non-null.
        /// </summary>
        public bool VerifyExist(Drug drug)
        {
            _logger.LogDebug("enter in:  bool VerifyExist(Drug drug)");

            string connectionstring = GetConnectionString("WorkFlow");

            long countResult = 0;
            using (NpgsqlConnection conn = new NpgsqlConnection(connectionstring))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder strSql = new StringBuilder();
                        strSql.AppendLine("SELECT ");
                        strSql.AppendLine("		COUNT(dc.\"Id\") as count                   ");
                        strSql.AppendLine("FROM public.\"Drug\" dc                                    ");
                        strSql.AppendLine("WHERE dc.\"AccountId\" = @AccountId AND LOWER(dc.\"Name\") = LOWER(@name)  ");

                        // Ids of 0 or less are treated as a drug not yet saved, so no row is
                        // excluded.
                        if (drug.Id > 0)
                            strSql.AppendLine("AND dc.\"Id\" != @Id ");

                        cmd.CommandText = strSql.ToString();
                        // The Id parameter is always bound but is only referenced when the
                        // exclusion clause was appended.
                        cmd.Parameters.AddWithValue("Id", drug.Id);
                        cmd.Parameters.AddWithValue("AccountId", drug.Account.Id);
                        cmd.Parameters.AddWithValue("name", drug.Name.Trim());

                        var sqlReader = cmd.ExecuteReader(CommandBehavior.Default);
                        // COUNT always yields exactly one row, so this reads it once.
                        while (sqlReader.Read())
                            countResult = string.IsNullOrEmpty(sqlReader["count"].ToString()) ? 0 : Convert.ToInt64(sqlReader["count"].ToString());
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Drug", ex);
                }
                finally
                {
                    this.CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<SubSpecies>  GetAll(long AccountId)");
            // Any positive count means the name is already taken.
            if (countResult <= 0)
                return false;
            else
                return true;
        }
    }
}
