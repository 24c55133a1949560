/*
 * Stores and looks up HistoryAnimalLot rows in PostgreSQL, each linking a history-animal record to
 * a history-lot record with a current flag and an unlink date. Create opens its own connection and
 * transaction, writes the lot side and then the animal side through the injected repositories, and
 * finally inserts the link row through CreateCommand, so the link is committed only if every step
 * succeeds. The other public methods take a connection the caller has already opened, so they can
 * run inside the caller's own transaction. GetCurrentId and GetHistoryByAnimal find current links,
 * and UpdateHistoryAnimalLotUnlink marks a link as no longer current.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;

namespace LorveNo.Domain.Repository.Implementation
{
    public class HistoryAnimalLotRepository : NpgsqlBaseRepository, IHistoryAnimalLotRepository
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Collaborators that write the history, animal-history and lot-history rows on the same
        /// connection that Create passes them.
        /// </summary>
        private readonly IHistoryRepository _historyRepository;
        private readonly IHistoryAnimalRepository _historyAnimalRepository;
        private readonly IAnimalRepository _animalRepository;   
        private readonly ILotRepository _lotRepository;
        private readonly IHistoryLotRepository _historyLotRepository;

        public HistoryAnimalLotRepository(ILogger<HistoryAnimalLotRepository> logger, IHistoryRepository historyRepository, IHistoryAnimalRepository historyAnimalRepository, IAnimalRepository animalRepository, ILotRepository lotRepository, IHistoryLotRepository historyLotRepository)
        {
            _logger = logger;
            _historyRepository = historyRepository;
            _historyAnimalRepository = historyAnimalRepository;
            _animalRepository = animalRepository;
            _lotRepository = lotRepository;
            _historyLotRepository = historyLotRepository;
        }


        /// <summary>
        /// Inserts one link row on the caller's connection and writes the new key back into
        /// historyAnimalLot.Id. Both HistoryAnimal and HistoryLot must be those concrete types with
        /// their ids already assigned, otherwise the casts below throw.
        /// </summary>
        public HistoryAnimalLot CreateCommand(HistoryAnimalLot historyAnimalLot, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: HistoryAnimalLot CreateCommand(HistoryAnimalLot historyAnimalLot, NpgsqlConnection conn)");
            _logger.LogDebug("historyAnimalLot: [{0}]", historyAnimalLot);
            _logger.LogDebug("conn: [{0}]", conn);
            using (var command = conn.CreateCommand())
            {
                var cmdText = new StringBuilder();
                cmdText.AppendLine("INSERT INTO public.\"HistoryAnimalLot\" ");
                cmdText.AppendLine(" (\"HistoryAnimalId\", \"HistoryLotId\", \"IsCurrent\", \"DateTimeUnlink\" ) ");
                cmdText.AppendLine("VALUES ");
                cmdText.AppendLine("(@HistoryAnimalId, @HistoryLotId, @IsCurrent, @DateTimeUnlink); ");
                // lastval() returns the value most recently drawn from a sequence in this session,
                // so it must run right after the INSERT on the same connection to yield the new
                // row's Id.
                cmdText.AppendLine("SELECT lastval(); ");
                command.CommandText = cmdText.ToString();

                var historyAnimalId = ((HistoryAnimal)historyAnimalLot.HistoryAnimal).HistoryAnimalId;
                var historyLotId = ((HistoryLot)historyAnimalLot.HistoryLot).HistoryLotId;

                command.Parameters.AddWithValue("HistoryAnimalId", historyAnimalId);
                command.Parameters.AddWithValue("HistoryLotId", historyLotId);

                command.Parameters.AddWithValue("IsCurrent", historyAnimalLot.IsCurrent);

                // A current link has no unlink date (NULL), while a link created as not current is
                // stamped with the present time.
                if (historyAnimalLot.IsCurrent)
                    command.Parameters.AddWithValue("DateTimeUnlink", NpgsqlDbType.Date).Value = DBNull.Value;
                else
                    command.Parameters.AddWithValue("DateTimeUnlink", NpgsqlDbType.Date).Value = DateTime.Now;

                // The cast to long matches lastval() returning bigint.
                historyAnimalLot.Id = (long)command.ExecuteScalar();
            }
            _logger.LogDebug("exit: HistoryAnimalLot CreateCommand(HistoryAnimalLot historyAnimalLot, NpgsqlConnection conn)");
            _logger.LogDebug("return: [{0}]", historyAnimalLot);
            return historyAnimalLot;
        }

        /// <summary>
        /// Runs the whole chain in one transaction: lot history, then animal history, then the link
        /// row, which needs the ids of both. Returns the same instance with ids filled in.
        /// </summary>
        public HistoryAnimalLot Create(HistoryAnimalLot historyAnimalLot)
        {
            _logger.LogDebug("enter in: HistoryAnimalLot Create(HistoryAnimalLot historyAnimalLot)");
            _logger.LogDebug("historyAnimalLot: [{0}]", historyAnimalLot);
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var trans = conn.BeginTransaction())
                    {
                        try
                        {
                            // The base history row is written before the lot-specific row. The
                            // lot-specific insert runs only when the runtime type is exactly
                            // HistoryLot (a subclass fails the GetType check) and the input type
                            // is Lot.
                            _historyRepository.CreateCommand(historyAnimalLot.HistoryLot, conn);
                            if (historyAnimalLot.HistoryLot.GetType() == typeof(HistoryLot) && historyAnimalLot.HistoryLot.InputType == Enums.InputTypeEnum.Lot)
                            {
                                // The reference is replaced with the returned object so that
                                // CreateCommand below reads the HistoryLotId it produced.
                                historyAnimalLot.HistoryLot = _historyLotRepository.CreateCommand((HistoryLot)historyAnimalLot.HistoryLot, conn);
                            }
                            _historyRepository.CreateCommand(historyAnimalLot.HistoryAnimal, conn);
                            // Same rule as the lot side: an exact HistoryAnimal type with input
                            // type Animal.
                            if (historyAnimalLot.HistoryAnimal.GetType() == typeof(HistoryAnimal) && historyAnimalLot.HistoryAnimal.InputType == Enums.InputTypeEnum.Animal)
                            {
                                historyAnimalLot.HistoryAnimal = _historyAnimalRepository.CreateCommand((HistoryAnimal) historyAnimalLot.HistoryAnimal, conn);
                            }
                            // The return value is not needed because CreateCommand sets
                            // historyAnimalLot.Id in place.
                            CreateCommand(historyAnimalLot, conn);
                            trans.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Any failure undoes all rows written so far and is rethrown wrapped.
                            // The wrapper is not a PostgresException, so the outer catch lets it
                            // pass.
                            trans.Rollback();
                            throw new RepositoryException("Erro ao tentar criar HistoryAnimalLot", ex);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar criar HistoryAnimalLot", ex);
                }
                finally
                {
                    // Runs whether creation succeeded or failed.
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: HistoryAnimalLot Create(HistoryAnimalLot historyAnimalLot)");
            _logger.LogDebug("return: [{0}]", historyAnimalLot);
            return historyAnimalLot;
        }

        /// <summary>
        /// Returns the Id of the current link between an animal and a lot, or 0 when none exists.
        /// Runs on the caller's open connection.
        /// </summary>
        public long GetCurrentId(long idAnimal, long idLot, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: long GetCurrentId(long idAnimal, long idLot)");
            _logger.LogDebug("idAnimal: [{0}]", idAnimal);
            _logger.LogDebug("idLot: [{0}]", idLot);

            long id = 0;
            GetConnectionString("WorkFlow");
                using (var command = conn.CreateCommand())
                {
                    try
                    {
                        var cmdText = new StringBuilder();

                        cmdText.AppendLine("SELECT ");
                        cmdText.AppendLine("		h.\"Id\" ");
                        cmdText.AppendLine("FROM public.\"HistoryAnimalLot\" h ");
                        cmdText.AppendLine("JOIN public.\"HistoryAnimal\" ha ");
                        // The animal and lot filters sit in the JOIN conditions, and the WHERE
                        // clause ties the link to the joined rows.
                        cmdText.AppendLine("   ON ha.\"AnimalId\" = @idAnimal ");
                        cmdText.AppendLine("JOIN public.\"HistoryLot\" hl ");
                        cmdText.AppendLine("   ON hl.\"LotId\" = @idLot ");
                        cmdText.AppendLine("WHERE h.\"IsCurrent\" = @IsCurrent ");
                        cmdText.AppendLine("AND h.\"HistoryAnimalId\" = ha.\"Id\" ");
                        cmdText.AppendLine("AND h.\"HistoryLotId\" = hl.\"Id\" ");

                        command.CommandText = cmdText.ToString();

                        command.Parameters.AddWithValue("IsCurrent", true);
                        command.Parameters.AddWithValue("idAnimal", idAnimal);
                        command.Parameters.AddWithValue("idLot", idLot);

                        using (var reader = command.ExecuteReader(CommandBehavior.Default))
                        {
                            // Without an ORDER BY, when several current links match, which row is
                            // read first is not determined by the query.
                            if (reader.Read())
                                id = Convert.ToInt64(reader["Id"]);
                            else
                                id = 0;
                        }


                    }
                    catch (PostgresException ex)
                    {
                        throw new RepositoryException("Erro ao tentar obter HistoryAnimalLot atual", ex);
                    }
                }

            _logger.LogDebug("exit: long GetCurrentId(long idAnimal, long idLot)");
            _logger.LogDebug("return: [{0}]", id);
            return id;

        }

        /// <summary>
        /// Marks a link as no longer current and stamps the unlink time. An Id that matches no row
        /// changes nothing and raises no error.
        /// </summary>
        public void UpdateHistoryAnimalLotUnlink(long id, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in:void UpdateHistoryAnimalLotUnlink(long id)");
            _logger.LogDebug("id: [{0}]", id);
            try
            {
                    using (var command = conn.CreateCommand())
                    {
                        var cmdText = new StringBuilder();
                        cmdText.AppendLine("UPDATE public.\"HistoryAnimalLot\" ");
                        cmdText.AppendLine("		SET \"IsCurrent\" = @IsCurrent ");
                        cmdText.AppendLine("		   ,\"DateTimeUnlink\" = @DateTimeUnlink  ");
                        cmdText.AppendLine("WHERE \"Id\" = @Id");

                        command.CommandText = cmdText.ToString();

                        command.Parameters.AddWithValue("IsCurrent", false);
                        command.Parameters.AddWithValue("DateTimeUnlink", NpgsqlDbType.Date).Value = DateTime.Now;
                        command.Parameters.AddWithValue("Id", id);

                        // The UPDATE returns no rows, so the scalar result is discarded.
                        command.ExecuteScalar();
                    }
            }
            catch (PostgresException ex)
            {
                throw new RepositoryException("Erro ao atualizar o HistoryAnimalLot", ex);
            }

            _logger.LogDebug("exit: void UpdateHistoryAnimalLotUnlink(long id)");
        }

        /// <summary>
        /// Returns the newest current link for an animal (highest Id), or null when there is none.
        /// Only Id, IsCurrent and the animal side are filled in; HistoryLot stays unset.
        /// </summary>
        public HistoryAnimalLot GetHistoryByAnimal(long animalId, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: HistoryAnimalLot GetbyAnimalId(long animalId, long lotId, NpgsqlConnection conn)");
            _logger.LogDebug("animalId: [{0}]", animalId);

            HistoryAnimalLot historyAnimalLot = null;
            using (var command = conn.CreateCommand())
            {
                var cmdText = new StringBuilder();
                cmdText.AppendLine("SELECT hal.\"Id\", ha.\"HistoryId\", ha.\"Id\" AS HistoryAnimalId ");
                cmdText.AppendLine("FROM \"HistoryAnimal\" ha, \"HistoryAnimalLot\" hal ");
                // Uses an implicit join in the FROM list, restricted by the WHERE conditions.
                cmdText.AppendLine("WHERE hal.\"HistoryAnimalId\" = ha.\"Id\" AND hal.\"IsCurrent\" = @IsCurrent AND ha.\"AnimalId\" = @AnimalId ");
                cmdText.AppendLine("ORDER BY hal.\"Id\" DESC LIMIT 1");

                command.CommandText = cmdText.ToString();

                command.Parameters.AddWithValue("AnimalId", animalId);
                command.Parameters.AddWithValue("IsCurrent", true);

                using (var reader = command.ExecuteReader(CommandBehavior.Default))
                {
                    // Values are read through ToString and long.Parse, so a NULL column would
                    // throw here. Database errors in this method are not wrapped in
                    // RepositoryException.
                    if (reader.Read())
                        historyAnimalLot = new HistoryAnimalLot
                        {
                            Id = long.Parse(reader["Id"].ToString()),
                            IsCurrent = true,
                            HistoryAnimal = new HistoryAnimal
                            {
                                HistoryAnimalId = long.Parse(reader["HistoryAnimalId"].ToString()),
                                HistoryId = long.Parse(reader["HistoryId"].ToString()),
                            }
                        };
                }
            }
            _logger.LogDebug("exit: HistoryAnimalLot GetHistoryByAnimal(long animalId, NpgsqlConnection conn)");
            _logger.LogDebug("return: [{0}]", historyAnimalLot);
            return historyAnimalLot;

        }


    }
}
