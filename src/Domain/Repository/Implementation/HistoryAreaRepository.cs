/*
 * Records links between history entries and areas in PostgreSQL, and reads back lot links.
 * CreateLot opens its own connection and transaction and writes the base History row through the
 * history repository. For a lot entry whose input type is Lot, it then writes the HistoryLot row
 * and calls CreateCommand to insert the area link on that same connection. CreateCommand can also
 * run alone for a caller that already holds an open connection. The two read methods each open a
 * fresh connection and look only at lot links in HistoryLotArea: one returns the area of the
 * newest link, the other whether any link exists.
 */
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Data;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    public class HistoryAreaRepository : NpgsqlBaseRepository, IHistoryAreaRepository
    {
        private readonly ILogger _logger;
        private readonly IHistoryRepository _historyRepository;
        private readonly IHistoryAnimalRepository _historyAnimalRepository;
        private readonly IAnimalRepository _animalRepository;
        private readonly ILotRepository _lotRepository;
        private readonly IHistoryLotRepository _historyLotRepository;
        public HistoryAreaRepository(ILogger<HistoryAreaRepository> logger, IHistoryRepository historyRepository, IHistoryAnimalRepository historyAnimalRepository,
            IAnimalRepository animalRepository, ILotRepository lotRepository, IHistoryLotRepository historyLotRepository)
        {
            _logger = logger;
            _historyRepository = historyRepository;
            _historyAnimalRepository = historyAnimalRepository;
            _animalRepository = animalRepository;
            _lotRepository = lotRepository;
            _historyLotRepository = historyLotRepository;
        }

        /// <summary>
        /// Inserts one link row and stores its generated id in historyArea.Id, then returns the
        /// same object. The exact runtime type of History picks the table and its key column: a
        /// HistoryAnimal gives HistoryAnimalArea with HistoryAnimalId, and a HistoryLot gives
        /// HistoryLotArea with HistoryLotId. The caller owns conn, which must already be open, and
        /// also decides any transaction around it.
        /// </summary>
        public HistoryArea CreateCommand(HistoryArea historyArea, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: HistoryArea CreateCommand(HistoryArea historyArea, NpgsqlConnection conn)");
            _logger.LogDebug("historyArea: [{0}]", historyArea);

            using (NpgsqlCommand command = conn.CreateCommand())
            {
                string historyTypeTable = "";
                long idLot = 0;

                // GetType() == typeof(...) matches the exact type only, so a subclass of
                // HistoryAnimal or HistoryLot selects neither table.
                if (historyArea.History.GetType() == typeof(HistoryAnimal))
                {
                    historyTypeTable = "Animal";
                    idLot = ((HistoryAnimal)historyArea.History).HistoryAnimalId;
                }

                if (historyArea.History.GetType() == typeof(HistoryLot))
                {
                    historyTypeTable = "Lot";
                    idLot = ((HistoryLot)historyArea.History).HistoryLotId;
                }

                StringBuilder query = new StringBuilder();

                // Only the table and column names are spliced into the text, and they come from
                // the two fixed choices above; the ids travel as parameters.
                query.AppendLine($"INSERT INTO public.\"History{historyTypeTable}Area\" ");
                query.AppendLine($"(\"History{historyTypeTable}Id\", \"AreaId\") ");
                query.AppendLine("VALUES ");
                query.AppendLine("(@HistoryId, @AreaId); ");
                // lastval() returns the value most recently taken from a sequence in this session,
                // which is the id the insert just generated; it is a bigint, so the cast to long
                // below matches.
                query.AppendLine("SELECT lastval(); ");

                command.CommandText = query.ToString();

                command.Parameters.AddWithValue("HistoryId", idLot);
                command.Parameters.AddWithValue("AreaId", historyArea.Area.Id);                

                historyArea.Id = (long)command.ExecuteScalar();
            }

            _logger.LogDebug("exit: HistoryArea CreateCommand(HistoryArea historyArea, NpgsqlConnection conn)");
            _logger.LogDebug("return: [{0}]", historyArea);
            return historyArea;
        }

        /// <summary>
        /// Writes a lot history entry and its area link in one transaction. On one connection, the
        /// base History row goes first. Then, only when History is exactly a HistoryLot and its
        /// InputType is Lot, the HistoryLot row and the area link follow. For any other combination
        /// only the History row is committed and no link is written.
        /// </summary>
        public HistoryArea CreateLot(HistoryArea historyArea)
        {
            _logger.LogDebug("enter in: HistoryArea Create(HistoryArea historyArea)");
            _logger.LogDebug("historyArea: [{0}]", historyArea);

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlTransaction transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            _historyRepository.CreateCommand(historyArea.History, conn);

                            if (historyArea.History.GetType() == typeof(HistoryLot)
                                && historyArea.History.InputType == InputTypeEnum.Lot)
                            {
                                _historyLotRepository.CreateCommand((HistoryLot)historyArea.History, conn);
                                // The link insert reads HistoryLotId from the history object, so
                                // it has to follow the HistoryLot insert on the line above.
                                CreateCommand(historyArea, conn);
                            }

                            transaction.Commit();
                        }
                        catch (Exception exception)
                        {
                            // Any failure inside the transaction rolls back every row written so
                            // far and is rethrown wrapped in RepositoryException; that type is not
                            // a PostgresException, so the outer handler lets it pass unchanged.
                            transaction.Rollback();
                            throw new RepositoryException("Erro ao tentar criar HistoryArea", exception);
                        }
                    }
                }
                catch (PostgresException postgresException)
                {
                    // Reached for a PostgresException raised outside the transaction block, such
                    // as by Open or BeginTransaction.
                    throw new RepositoryException("Erro ao tentar criar HistoryArea", postgresException);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: HistoryArea Create(HistoryArea historyArea)");
            _logger.LogDebug("return: [{0}]", historyArea);
            return historyArea;
        }

        /// <summary>
        /// Returns the area of the newest link for the lot, or null when no HistoryLot row of the
        /// lot has an area link. Newest means the highest HistoryLotArea Id, not a timestamp.
        /// Example: links with Id 4 (area 7) and Id 9 (area 2) give an Area with Id 2.
        /// </summary>
        public Area GetLastAreaInHistoryByLotId(long idLot)
        {
            _logger.LogDebug("enter in: Area GetLastAreaInHistoryByLotId(int idLot)");
            _logger.LogDebug("idLot: [{0}]", idLot);

            Area area = null;

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var query = new StringBuilder();             

                        query.AppendLine("SELECT ");
                        query.AppendLine("\t\th.\"AreaId\" ");
                        query.AppendLine("FROM public.\"HistoryLotArea\" h ");
                        query.AppendLine("LEFT JOIN public.\"HistoryLot\" hl ");
                        query.AppendLine("   ON hl.\"Id\" = h.\"HistoryLotId\" ");
                        // Filtering on hl.LotId drops link rows that have no matching HistoryLot,
                        // so the LEFT JOIN returns the same rows an inner join would.
                        query.AppendLine("WHERE hl.\"LotId\" = @Id ");
                        query.AppendLine("ORDER BY h.\"Id\" DESC LIMIT 1");

                        command.CommandText = query.ToString();

                        command.Parameters.AddWithValue("Id", idLot);

                        var dr = command.ExecuteReader(CommandBehavior.Default);
                        // LIMIT 1 means the loop body runs at most once; with no rows, area stays
                        // null.
                        while (dr.Read())
                        {
                            area = new Area();

                            // A null AreaId yields an Area with Id 0 rather than a null result.
                            area.Id = string.IsNullOrEmpty(dr["AreaId"].ToString()) ? 0 : Convert.ToInt64(dr["AreaId"].ToString());
                        }
                    }
                }
                catch (PostgresException postgresException)
                {
                    throw new RepositoryException("Erro ao tentar obter a última área associada ao lote", postgresException);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Area GetLastAreaInHistoryByLotId(int idLot)");
            _logger.LogDebug("return: [{0}]", area);
            return area;
        }

        /// <summary>
        /// Reports whether the lot has at least one area link by counting joined HistoryLotArea
        /// rows. COUNT always returns exactly one row, so the loop runs once: a lot with no links
        /// yields 0 and false, and 3 links yield 3 and true.
        /// </summary>
        public bool VerifyIfLotHasHistoryArea(long idLot)
        {
            _logger.LogDebug("enter in: bool verifyIfLotHasHistoryArea(long idLot)");
            _logger.LogDebug("idLot: [{0}]", idLot);

            long countResultLot = 0;

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var query = new StringBuilder();                        
                        query.AppendLine("SELECT ");
                        query.AppendLine("   COUNT(hl.\"LotId\") AS countLot    ");
                        query.AppendLine("FROM public.\"HistoryLotArea\" h ");
                        query.AppendLine("LEFT JOIN public.\"HistoryLot\" hl ");
                        query.AppendLine("   ON hl.\"Id\" = h.\"HistoryLotId\" ");
                        query.AppendLine("WHERE hl.\"LotId\" = @Id ");


                        command.CommandText = query.ToString();

                        command.Parameters.AddWithValue("Id", idLot);

                        var dr = command.ExecuteReader(CommandBehavior.Default);
                        while (dr.Read())
                        {
                            countResultLot = string.IsNullOrEmpty(dr["countLot"].ToString()) ? 0 : Convert.ToInt64(dr["countLot"].ToString());
                        }
                    }
                }
                catch (PostgresException postgresException)
                {
                    throw new RepositoryException("Erro ao tentar obter os registros de lote no HistoryArea.", postgresException);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: bool verifyIfLotHasHistoryArea(long idLot)");
            if (countResultLot <= 0)
               return false;
            else
                return true;
        }
    }
}
