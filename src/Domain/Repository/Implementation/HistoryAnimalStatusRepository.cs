/*
 * Records and reads an animal's status history in PostgreSQL through Npgsql. CreateAnimal opens
 * one connection and transaction and writes three rows in order: the base History row through the
 * history repository, the HistoryAnimal row, and then the status row through CreateCommand. Any
 * exception rolls all three back. CreateCommand, UpdateCommand, GetCurrentId and
 * GetCurrentIdByName run on a connection the caller supplies, along with any transaction open on
 * it. UpdateCommand soft-deletes a status row, and the two lookups return the active row's id or
 * 0. Report and SimplifiedReport each open their own connection and list an animal's active status
 * rows: the first is paged with a total count and localized labels, the second returns every row
 * with raw labels.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using LorveNo.Domain.DTO.Reports;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;


namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// Repository for the HistoryAnimalStatus table, which links a HistoryAnimal entry to an
    /// AnimalStatus id and carries an IsActive flag and DeletionDate for soft deletion.
    /// </summary>
    public class HistoryAnimalStatusRepository : NpgsqlBaseRepository, IHistoryAnimalStatusRepository
    {
        private readonly ILogger _logger;
        /// <summary>
        /// CreateAnimal uses these two repositories to insert the parent History and HistoryAnimal
        /// rows before the status row, all on the same connection.
        /// </summary>
        private readonly IHistoryRepository _historyRepository;
        private readonly IHistoryAnimalRepository _historyAnimalRepository;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public HistoryAnimalStatusRepository(ILogger<HistoryAnimalStatusRepository> logger, IHistoryRepository historyRepository, IHistoryAnimalRepository historyAnimalRepository, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _historyRepository = historyRepository;
            _historyAnimalRepository = historyAnimalRepository;
            _localizer = localizer;
        }

        /// <summary>
        /// Inserts one status row on the given connection, sets historyAnimalStatus.Id to the new
        /// id and returns the same instance. History, Animal and Animal.AnimalStatus are
        /// dereferenced, so none of them may be null.
        /// </summary>
        public HistoryAnimalStatus CreateCommand(HistoryAnimalStatus historyAnimalStatus, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: HistoryAnimalStatus CreateCommand(HistoryAnimalStatus historyAnimalStatus, NpgsqlConnection conn)");
            _logger.LogDebug("historyAnimalStatus: [{0}]", historyAnimalStatus);
            using (var cmd = conn.CreateCommand())
            {
                // historyAnimalId stays 0 unless History is exactly a HistoryAnimal (GetType
                // equality, so a subclass does not match) with InputType Animal. In that case the
                // HistoryAnimalId already stored on that object is used, so the HistoryAnimal row
                // must have been written and its id set before this call.
                long historyAnimalId = 0;
                if (historyAnimalStatus.History.GetType() == typeof(HistoryAnimal) && historyAnimalStatus.History.InputType == InputTypeEnum.Animal)
                {
                    historyAnimalId = ((HistoryAnimal)historyAnimalStatus.History).HistoryAnimalId;
                }

                var sqlInsert = new StringBuilder();
                sqlInsert.AppendLine("INSERT INTO public.\"HistoryAnimalStatus\" ");
                sqlInsert.AppendLine("(\"HistoryAnimalId\", \"AnimalStatusId\") ");
                sqlInsert.AppendLine("VALUES ");
                sqlInsert.AppendLine("(@historyAnimalId, @animalStatusId); ");
                // lastval() returns the value most recently produced by any sequence in this
                // session. It is the new row's id only when the insert's own sequence was the last
                // one advanced on this connection. ExecuteScalar returns that bigint, which is
                // cast to long.
                sqlInsert.AppendLine("SELECT lastval(); ");
                cmd.CommandText = sqlInsert.ToString();
                cmd.Parameters.AddWithValue("historyAnimalId", historyAnimalId);
                cmd.Parameters.AddWithValue("animalStatusId", historyAnimalStatus.Animal.AnimalStatus.Id);
                historyAnimalStatus.Id = (long)cmd.ExecuteScalar();
            }
            _logger.LogDebug("exit: HistoryAnimalStatus CreateCommand(HistoryAnimalStatus historyAnimalStatus, NpgsqlConnection conn)");
            _logger.LogDebug("return: [{0}]", historyAnimalStatus);
            return historyAnimalStatus;
        }

        /// <summary>
        /// Writes History, then HistoryAnimal, then HistoryAnimalStatus inside one transaction and
        /// returns the input object with its ids filled in by those steps. If History is not a
        /// HistoryAnimal with InputType Animal, only the History row is written and committed.
        /// </summary>
        public HistoryAnimalStatus CreateAnimal(HistoryAnimalStatus historyAnimalStatus)
        {
            _logger.LogDebug("enter in: HistoryAnimalStatus CreateAnimal(HistoryAnimalStatus historyAnimalStatus)");
            _logger.LogDebug("historyAnimalStatus: [{0}]", historyAnimalStatus);
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var trans = conn.BeginTransaction())
                    {
                        try
                        {
                            // This must come first: the HistoryAnimal and status inserts that
                            // follow depend on the History row existing on this connection.
                            _historyRepository.CreateCommand(historyAnimalStatus.History, conn);
                            if (historyAnimalStatus.History.GetType() == typeof(HistoryAnimal) && historyAnimalStatus.History.InputType == InputTypeEnum.Animal)
                            {
                                _historyAnimalRepository.CreateCommand((HistoryAnimal)historyAnimalStatus.History, conn);
                                CreateCommand(historyAnimalStatus, conn);
                            }

                            trans.Commit();
                        }
                        catch (Exception e)
                        {
                            // Any exception from the three inserts or from Commit rolls everything
                            // back and is rethrown wrapped in a RepositoryException. Because that
                            // wrapper is not a PostgresException, the outer catch does not wrap it
                            // a second time.
                            trans.Rollback();
                            throw new RepositoryException("Erro ao tentar criar HistoryAnimalWeight", e);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    // Covers PostgresException raised outside the inner block, such as from
                    // conn.Open or BeginTransaction.
                    throw new RepositoryException("Erro ao tentar criar HistoryAnimalWeight", e);
                }
                finally
                {
                    // CloseResources runs on every exit path, including after a rethrow, before
                    // the using block disposes the connection.
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: HistoryAnimalStatus CreateAnimal(HistoryAnimalStatus historyAnimalStatus)");
            _logger.LogDebug("return: [{0}]", historyAnimalStatus);
            return historyAnimalStatus;
        }

        /// <summary>
        /// Soft-deletes one status row by setting IsActive to false and DeletionDate to the local
        /// DateTime.Now. The row stays in the table. An id that matches no row changes nothing and
        /// raises no error.
        /// </summary>
        public void UpdateCommand(long id, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: void UpdateCommand(long id, NpgsqlConnection conn) ");
            _logger.LogDebug("id: [{0}]", id);
            try
            {
                using (var cmd = conn.CreateCommand())
                {
                    var sql = new StringBuilder();
                    sql.AppendLine("UPDATE public.\"HistoryAnimalStatus\" ");
                    sql.AppendLine("		SET \"IsActive\" = @IsActive ");
                    sql.AppendLine("		   ,\"DeletionDate\" = @DeletionDate  ");
                    sql.AppendLine("WHERE \"Id\" = @Id");
                    cmd.CommandText = sql.ToString();
                    cmd.Parameters.AddWithValue("IsActive", false);
                    // The two-argument AddWithValue call adds the parameter, and the Value
                    // assignment then replaces its value with the current time.
                    cmd.Parameters.AddWithValue("DeletionDate", NpgsqlDbType.Date).Value = DateTime.Now;
                    cmd.Parameters.AddWithValue("Id", id);
                    // ExecuteScalar is used only to run the UPDATE; its result is ignored.
                    cmd.ExecuteScalar();
                }
            }
            catch (PostgresException e)
            {
                throw new RepositoryException("Erro ao atualizar o HistoryAnimalStatus", e);
            }
            _logger.LogDebug("exit: void UpdateCommand(long id, NpgsqlConnection conn)");
        }

        /// <summary>
        /// Returns the id of an active status row that belongs to one of the animal's HistoryAnimal
        /// entries and has the given status id, or 0 when there is none. The query has no ORDER BY,
        /// so when several rows match, which one is read first is not fixed. Only PostgresException
        /// is wrapped; other errors pass through unchanged.
        /// </summary>
        public long GetCurrentId(long animalStatusId, long animalId, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: long GetCurrentId(long animalStatusId, long animalId, NpgsqlConnection conn)");
            _logger.LogDebug("animalStatusId: [{0}]", animalStatusId);
            _logger.LogDebug("animalId: [{0}]", animalId);
            var id = 0L;
            using (var cmd = conn.CreateCommand())
            {
                try
                {
                    var sql = new StringBuilder();
                    sql.AppendLine("SELECT h.\"Id\" ");
                    sql.AppendLine("FROM public.\"HistoryAnimalStatus\" h ");
                    sql.AppendLine("JOIN public.\"HistoryAnimal\" ha ");
                    // The join is restricted by AnimalId, and the link h.HistoryAnimalId = ha.Id
                    // is applied in the WHERE clause, which gives the same rows as putting both
                    // conditions in the ON clause.
                    sql.AppendLine("   ON ha.\"AnimalId\" = @AnimalId ");
                    sql.AppendLine("WHERE h.\"IsActive\" = @IsActive ");
                    sql.AppendLine("AND h.\"HistoryAnimalId\" = ha.\"Id\" ");
                    sql.AppendLine("AND h.\"AnimalStatusId\" = @AnimalStatusId ");
                    cmd.CommandText = sql.ToString();
                    cmd.Parameters.AddWithValue("IsActive", true);
                    cmd.Parameters.AddWithValue("AnimalId", animalId);
                    cmd.Parameters.AddWithValue("AnimalStatusId", animalStatusId);
                    using (var dr = cmd.ExecuteReader(CommandBehavior.Default))
                    {
                        if (dr.Read())
                        {
                            id = Convert.ToInt64(dr["Id"]);
                        }
                        else
                        {
                            id = 0;
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar obter HistoryAnimalStatus atual", e);
                }
            }
            _logger.LogDebug("exit: long GetCurrentId(long animalStatusId, long animalId, NpgsqlConnection conn) ");
            _logger.LogDebug("return: [{0}]", id);
            return id;
        }

        /// <summary>
        /// Same lookup as GetCurrentId, but the status id is resolved inside the database by
        /// getanimalstatusidbyname from the enum member's name. Like GetCurrentId, it returns 0
        /// when no active row matches.
        /// </summary>
        public long GetCurrentIdByName(AnimalStatusEnum animalStatus, long animalId, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: long GetCurrentIdByName(AnimalStatusEnum animalStatus, long animalId, NpgsqlConnection conn)");
            _logger.LogDebug("animalStatus: [{0}]", animalStatus);
            _logger.LogDebug("animalId: [{0}]", animalId);
            var id = 0L;
            using (var cmd = conn.CreateCommand())
            {
                try
                {
                    var sql = new StringBuilder();
                    sql.AppendLine("SELECT h.\"Id\" ");
                    sql.AppendLine("FROM public.\"HistoryAnimalStatus\" h ");
                    sql.AppendLine("JOIN public.\"HistoryAnimal\" ha ");
                    sql.AppendLine("   ON ha.\"AnimalId\" = @AnimalId ");
                    sql.AppendLine("WHERE h.\"IsActive\" = @IsActive ");
                    sql.AppendLine("AND h.\"HistoryAnimalId\" = ha.\"Id\" ");
                    sql.AppendLine("AND h.\"AnimalStatusId\" = ( ");
                    sql.AppendLine("  SELECT getanimalstatusidbyname(@AnimalStatusName)) ");
                    cmd.CommandText = sql.ToString();
                    cmd.Parameters.AddWithValue("IsActive", true);
                    cmd.Parameters.AddWithValue("AnimalId", animalId);
                    // The function receives the member name lowercased with the current culture's
                    // ToLower, so the name stored for the status must match that lowercase form.
                    cmd.Parameters.AddWithValue("AnimalStatusName", animalStatus.ToString().ToLower());
                    using (var dr = cmd.ExecuteReader(CommandBehavior.Default))
                    {
                        if (dr.Read())
                        {
                            id = Convert.ToInt64(dr["Id"]);
                        }
                        else
                        {
                            id = 0;
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar obter HistoryAnimalStatus atual", e);
                }
            }
            _logger.LogDebug("exit: long GetCurrentIdByName(AnimalStatusEnum animalStatus, long animalId, NpgsqlConnection conn) ");
            _logger.LogDebug("return: [{0}]", id);
            return id;
        }

        /// <summary>
        /// Returns one page of an animal's active status rows, ordered by row id, for an animal
        /// that belongs to propertyId. lenght is the page size and start is the number of rows
        /// skipped. Each item's Count holds the total number of matching rows, not the page size.
        /// </summary>
        public ICollection<AnimalStatusReportDTO> Report(AnimalStatusFilterReport filter, int lenght, long start, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<AnimalStatusReportDTO> Report(AnimalStatusFilterReport filter, int lenght, long start)");
            _logger.LogDebug("filter: [{0}]", filter);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);
            ICollection<AnimalStatusReportDTO> animalStatusList = new List<AnimalStatusReportDTO>();
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("WITH CTE AS ( ");
                        sql.AppendLine("SELECT  ");
                        sql.AppendLine("		a.\"Label\" ");
                        sql.AppendLine("	   ,h.\"CreatedDateTime\" ");
                        // Number is the row's position in the whole filtered set. Paging is
                        // applied later, so the numbers stay global: page two of size 10 starts at
                        // Number 11.
                        sql.AppendLine("      ,ROW_NUMBER() OVER(ORDER BY has.\"Id\" ASC) AS Number ");
                        sql.AppendLine("FROM public.\"HistoryAnimalStatus\" has ");
                        sql.AppendLine("JOIN public.\"AnimalStatus\" a ");
                        sql.AppendLine("   ON a.\"Id\" = has.\"AnimalStatusId\"  ");
                        sql.AppendLine("JOIN public.\"HistoryAnimal\" ha ");
                        sql.AppendLine("   ON ha.\"Id\" = has.\"HistoryAnimalId\"  ");
                        sql.AppendLine("JOIN public.\"History\" h ");
                        sql.AppendLine("   ON h.\"Id\" = ha.\"HistoryId\" ");
                        sql.AppendLine("WHERE ha.\"AnimalId\" = @AnimalId ");
                        // With this condition, an animal that does not belong to propertyId yields
                        // no rows, even when its id is correct.
                        sql.AppendLine("AND ha.\"AnimalId\" IN (SELECT \"Id\" FROM public.\"Animal\" WHERE \"PropertyId\" = @PropertyId) ");
                        sql.AppendLine("AND has.\"IsActive\" = true ");
                        // The date window is applied only when PeriodOption is 2; any other value
                        // lists the whole history.
                        if (filter.PeriodOption == 2)
                        {
                            // The parameters are typed as Date. The range runs from StartDate's
                            // midnight up to, but not including, the midnight after EndDate, so
                            // the whole end day is included.
                            sql.AppendLine("AND h.\"CreatedDateTime\" >= @StartDate AND h.\"CreatedDateTime\" < @EndDate::date + 1  ");
                            cmd.Parameters.AddWithValue("StartDate", NpgsqlDbType.Date).Value = filter.StartDate;
                            cmd.Parameters.AddWithValue("EndDate", NpgsqlDbType.Date).Value = filter.EndDate;
                        }
                        sql.AppendLine("ORDER BY has.\"Id\" ASC ");
                        sql.AppendLine(") ");
                        sql.AppendLine("SELECT * FROM CTE, ");
                        // The one-row subquery takes the largest Number, which is the count of
                        // matching rows, and the cross join attaches it to every CTE row. Example:
                        // 25 matching rows give TotalRows 25 on each row. If nothing matches, the
                        // subquery is empty, so the join returns no rows and the method returns an
                        // empty list rather than a zero count.
                        sql.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        sql.AppendLine("ORDER BY Number ASC ");
                        // Worked example: 25 matching rows with lenght 10 and start 20 return
                        // Numbers 21 to 25, each carrying TotalRows 25.
                        sql.AppendLine("LIMIT @limit OFFSET @offset ");
                        cmd.CommandText = sql.ToString();
                        // These parameters are added after CommandText is set and the date
                        // parameters before it. The order does not matter, because Npgsql binds
                        // parameters by name.
                        cmd.Parameters.AddWithValue("AnimalId", filter.Animal.Id);
                        cmd.Parameters.AddWithValue("PropertyId", propertyId);
                        cmd.Parameters.AddWithValue("limit", lenght);
                        cmd.Parameters.AddWithValue("offset", start);

                        // Rows are read one by one into DTOs. An empty or null label, or a null
                        // date, becomes null in the DTO rather than throwing.
                        var dr = cmd.ExecuteReader(CommandBehavior.Default);
                        AnimalStatusReportDTO animalStatusResult = null;
                        while (dr.Read())
                        {
                            animalStatusResult = new AnimalStatusReportDTO
                            {
                                StatusDate = dr["CreatedDateTime"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(dr["CreatedDateTime"]) : null,
                                Status = _localizer[string.IsNullOrEmpty(dr["Label"].ToString()) ? null : dr["Label"].ToString()],
                                Count = string.IsNullOrEmpty(dr["TotalRows"].ToString()) ? 0 : Convert.ToInt64(dr["TotalRows"].ToString())
                            };
                            animalStatusList.Add(animalStatusResult);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar listar os animais em lote para relatório.", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: ICollection<AnimalStatusReportDTO> Report(AnimalStatusFilterReport filter, int lenght, long start)");
            _logger.LogDebug("return: [{0}]", animalStatusList);
            return animalStatusList;
        }

        /// <summary>
        /// Lists all of an animal's active status rows, ordered by row id, with no paging, no
        /// property check and no total count. Count keeps its default value, and Status holds the
        /// raw AnimalStatus label without going through the localizer.
        /// </summary>
        public ICollection<AnimalStatusReportDTO> SimplifiedReport(AnimalStatusFilterReport filter)
        {
            _logger.LogDebug("enter in: ICollection<AnimalStatusReportDTO> SimplifiedReport(AnimalStatusFilterReport filter)");
            _logger.LogDebug("filter: [{0}]", filter);
            ICollection<AnimalStatusReportDTO> animalStatusList = new List<AnimalStatusReportDTO>();
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT  ");
                        sql.AppendLine("	 a.\"Label\" ");
                        sql.AppendLine("	,h.\"CreatedDateTime\" ");
                        sql.AppendLine("FROM public.\"HistoryAnimalStatus\" has ");
                        sql.AppendLine("JOIN public.\"AnimalStatus\" a ");
                        sql.AppendLine("   ON a.\"Id\" = has.\"AnimalStatusId\"  ");
                        sql.AppendLine("JOIN public.\"HistoryAnimal\" ha ");
                        sql.AppendLine("   ON ha.\"Id\" = has.\"HistoryAnimalId\"  ");
                        sql.AppendLine("JOIN public.\"History\" h ");
                        sql.AppendLine("   ON h.\"Id\" = ha.\"HistoryId\" ");
                        sql.AppendLine("WHERE ha.\"AnimalId\" = @AnimalId ");
                        sql.AppendLine("AND has.\"IsActive\" = true ");
                        if (filter.PeriodOption == 2)
                        {
                            // Same window as in Report. The ::date cast drops any time of day from
                            // EndDate before one day is added, so an EndDate of the 10th at 15:00
                            // still includes every row created before midnight that starts the
                            // 11th.
                            sql.AppendLine("AND h.\"CreatedDateTime\" >= @StartDate AND h.\"CreatedDateTime\" < @EndDate::date + 1  ");
                            cmd.Parameters.AddWithValue("StartDate", NpgsqlDbType.Date).Value = filter.StartDate;
                            cmd.Parameters.AddWithValue("EndDate", NpgsqlDbType.Date).Value = filter.EndDate;
                        }
                        sql.AppendLine("ORDER BY has.\"Id\" ASC ");
                        cmd.CommandText = sql.ToString();
                        cmd.Parameters.AddWithValue("AnimalId", filter.Animal.Id);

                        // One DTO is added per row, in ascending row-id order. With no matching
                        // rows the method returns an empty list.
                        var dr = cmd.ExecuteReader(CommandBehavior.Default);
                        AnimalStatusReportDTO animalStatusResult = null;
                        while (dr.Read())
                        {
                            animalStatusResult = new AnimalStatusReportDTO
                            {
                                StatusDate = dr["CreatedDateTime"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(dr["CreatedDateTime"]) : null,
                                Status = string.IsNullOrEmpty(dr["Label"].ToString()) ? null : dr["Label"].ToString()
                            };
                            animalStatusList.Add(animalStatusResult);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    // Only PostgresException is wrapped here; other exceptions pass through, and
                    // CloseResources still runs in the finally block.
                    throw new RepositoryException("Erro ao tentar listar os animais em lote para relatório.", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: ICollection<AnimalStatusReportDTO> SimplifiedReport(AnimalStatusFilterReport filter)");
            _logger.LogDebug("return: [{0}]", animalStatusList);
            return animalStatusList;
        }
    }
}
