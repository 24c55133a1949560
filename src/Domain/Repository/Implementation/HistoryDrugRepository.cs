/*
 * Records drug applications in history and reports them per animal. CreateAnimal and CreateLot
 * each open one connection and transaction and write the base History row through the history
 * repository. They then write the animal or lot history rows through those repositories and call
 * CreateCommand on the same connection to insert each drug link. CreateLot also copies a lot entry
 * to every animal the animal repository returns for the lot, so one call writes a drug link per
 * animal plus one for the lot. DrugReport reads one page of an animal's drug links on its own
 * connection and puts the total match count on every item.
 */
using LorveNo.Domain.Enums;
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
    public class HistoryDrugRepository : NpgsqlBaseRepository, IHistoryDrugRepository
    {
        private readonly ILogger _logger;
        private readonly IHistoryRepository _historyRepository;
        private readonly IHistoryAnimalRepository _historyAnimalRepository;
        private readonly IAnimalRepository _animalRepository;
        private readonly ILotRepository _lotRepository;
        private readonly IHistoryLotRepository _historyLotRepository;
        public HistoryDrugRepository(ILogger<HistoryDrugRepository> logger, IHistoryRepository historyRepository, IHistoryAnimalRepository historyAnimalRepository,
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
        /// Inserts one drug link and stores the generated id in historyDrug.Id. The exact runtime
        /// type of History picks the table: HistoryAnimal gives HistoryAnimalDrug keyed by
        /// HistoryAnimalId, and HistoryLot gives HistoryLotDrug keyed by HistoryLotId. conn must be
        /// open; the caller owns it and decides the transaction.
        /// </summary>
        public HistoryDrug CreateCommand(HistoryDrug historyDrug, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: HistoryDrug CreateCommand(HistoryDrug historyDrug, NpgsqlConnection conn)");
            _logger.LogDebug("historyDrug: [{0}]", historyDrug);

            using (NpgsqlCommand command = conn.CreateCommand())
            {
                string historyTypeTable = "";
                long idHistoryCustom = 0;

                if (historyDrug.History.GetType() == typeof(HistoryAnimal))
                {
                    historyTypeTable = "Animal";
                    idHistoryCustom = ((HistoryAnimal)historyDrug.History).HistoryAnimalId;
                }

                if (historyDrug.History.GetType() == typeof(HistoryLot))
                {
                    historyTypeTable = "Lot";
                    idHistoryCustom = ((HistoryLot)historyDrug.History).HistoryLotId;
                }

                StringBuilder query = new StringBuilder();

                query.AppendLine($"INSERT INTO public.\"History{historyTypeTable}Drug\" ");
                query.AppendLine($"(\"History{historyTypeTable}Id\", \"DrugId\") ");
                query.AppendLine("VALUES ");
                query.AppendLine("(@historyId, @drugId); ");
                // lastval() returns the id the insert just took from its sequence; as a bigint it
                // fits the long cast below.
                query.AppendLine("SELECT lastval(); ");

                command.CommandText = query.ToString();

                command.Parameters.AddWithValue("historyId", idHistoryCustom);
                command.Parameters.AddWithValue("drugId", historyDrug.Drug.Id);

                historyDrug.Id = (long)command.ExecuteScalar();
            }

            _logger.LogDebug("exit: HistoryDrug CreateCommand(HistoryDrug historyDrug, NpgsqlConnection conn)");
            _logger.LogDebug("return: [{0}]", historyDrug);
            return historyDrug;
        }

        /// <summary>
        /// Writes an animal drug entry in one transaction. The History row goes first, then, only
        /// when History is exactly a HistoryAnimal with InputType Animal, the HistoryAnimal row and
        /// the drug link. Otherwise only the History row is committed. Any failure rolls back
        /// everything written and is rethrown wrapped in RepositoryException.
        /// </summary>
        public HistoryDrug CreateAnimal(HistoryDrug historyDrug)
        {
            _logger.LogDebug("enter in: HistoryDrug Create(HistoryDrug historyDrug)");
            _logger.LogDebug("historyDrug: [{0}]", historyDrug);

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlTransaction transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            _historyRepository.CreateCommand(historyDrug.History, conn);
                            #region Validando registros por animais

                            if (historyDrug.History.GetType() == typeof(HistoryAnimal)
                                && historyDrug.History.InputType == InputTypeEnum.Animal)
                            {
                                _historyAnimalRepository.CreateCommand((HistoryAnimal)historyDrug.History, conn);
                                // The link reads HistoryAnimalId from the history object, so it
                                // must come after the HistoryAnimal insert.
                                CreateCommand(historyDrug, conn);
                            }
                            #endregion

                            transaction.Commit();
                        }
                        catch (Exception exception)
                        {
                            transaction.Rollback();
                            throw new RepositoryException("Erro ao tentar criar HistoryAnimalDrug", exception);
                        }
                    }
                }
                catch (PostgresException postgresException)
                {
                    // Only a PostgresException thrown outside the transaction block, such as by
                    // Open, is wrapped here; the RepositoryException from the inner handler passes
                    // through unchanged.
                    throw new RepositoryException("Erro ao tentar criar HistoryAnimalDrug", postgresException);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: HistoryDrug Create(HistoryDrug historyDrug)");
            _logger.LogDebug("return: [{0}]", historyDrug);
            return historyDrug;
        }

        /// <summary>
        /// Writes a lot drug entry and copies it to each animal in the lot, all in one transaction.
        /// Example: a lot of 3 animals with InputType Lot gives one History row, three
        /// HistoryAnimal calls each followed by a HistoryAnimalDrug link, then one HistoryLot row
        /// with one HistoryLotDrug link. If any step fails, none of them stay.
        /// </summary>
        public HistoryDrug CreateLot(HistoryDrug historyDrug)
        {
            _logger.LogDebug("enter in: HistoryDrug Create(HistoryDrug historyDrug)");
            _logger.LogDebug("historyDrug: [{0}]", historyDrug);

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlTransaction transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            // The cast throws if History is not a HistoryLot; because it sits
                            // inside the try, that failure rolls back and surfaces as
                            // RepositoryException. Lot and Lot.Property must both be set.
                            long idLot = ((HistoryLot)historyDrug.History).Lot.Id;
                            long propertyId = ((HistoryLot)historyDrug.History).Lot.Property.Id;

                            // The animals are read through the animal repository, which is not
                            // given conn, before any row is written. An empty lot skips the
                            // per-animal rows entirely.
                            ICollection<Animal> animalsInLot = _animalRepository.GetByLot(idLot, propertyId);
                            _historyRepository.CreateCommand(historyDrug.History, conn);
                            #region Validando registros por lote e animais

                            // One HistoryAnimal is built and reused for every animal, carrying the
                            // parent's History fields, so every animal entry shares the same
                            // HistoryId, user, type and timestamp. HistoryId is copied only after
                            // the History insert above has run.
                            HistoryDrug historyDrugAnimal = new HistoryDrug();

                            historyDrugAnimal.History = new HistoryAnimal();
                            historyDrugAnimal.History.HistoryId = historyDrug.History.HistoryId;
                            historyDrugAnimal.History.InputType = historyDrug.History.InputType;
                            historyDrugAnimal.History.HistoryType = historyDrug.History.HistoryType;
                            historyDrugAnimal.History.User = historyDrug.History.User;
                            historyDrugAnimal.History.CreatedDateTime = historyDrug.History.CreatedDateTime;
                            historyDrugAnimal.Drug = historyDrug.Drug;

                            foreach (var animal in animalsInLot)
                            {
                                ((HistoryAnimal)historyDrugAnimal.History).Animal = animal;
                                _historyAnimalRepository.CreateCommand((HistoryAnimal)historyDrugAnimal.History, conn);

                                CreateCommand(historyDrugAnimal, conn);
                            }

                            // The per-animal rows above are written for any InputType, but the
                            // lot's own row and link are written only when History is exactly a
                            // HistoryLot and InputType is Lot.
                            if (historyDrug.History.GetType() == typeof(HistoryLot)
                                && historyDrug.History.InputType == InputTypeEnum.Lot)
                            {
                                _historyLotRepository.CreateCommand((HistoryLot)historyDrug.History, conn);
                                CreateCommand(historyDrug, conn);
                            }

                            #endregion

                            transaction.Commit();
                        }
                        catch (Exception exception)
                        {
                            transaction.Rollback();
                            throw new RepositoryException("Erro ao tentar criar HistoryAnimalDrug", exception);
                        }
                    }
                }
                catch (PostgresException postgresException)
                {
                    throw new RepositoryException("Erro ao tentar criar HistoryAnimalDrug", postgresException);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: HistoryDrug Create(HistoryDrug historyDrug)");
            _logger.LogDebug("return: [{0}]", historyDrug);
            return historyDrug;
        }

        /// <summary>
        /// Returns one page of the drug links recorded for an animal on a property, oldest first,
        /// with limit and offset applied after numbering. Each item carries the drug's name,
        /// dosage, immunization and shortage, the user's name and the entry's date. Its Count holds
        /// the total number of matches, not the page size.
        /// </summary>
        public ICollection<HistoryDrug> DrugReport(int limit, long offset, long animalId, long propertyId)
        {
            _logger.LogDebug("enter in:  ICollection<Animal> DrugReport(long animalId, long propertyId)");
            _logger.LogDebug("animalId: [{0}]", animalId);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);

            ICollection<HistoryDrug> drugs = new List<HistoryDrug>();

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var query = new StringBuilder();
                        query.AppendLine("WITH CTE AS( ");
                        query.AppendLine("SELECT ");
                        query.AppendLine("\td.\"Name\" DrugName ");
                        query.AppendLine("\t,d.\"Dosage\" ");
                        query.AppendLine("\t,d.\"Immunization\" ");
                        query.AppendLine("\t,d.\"Shortage\" ");
                        query.AppendLine("\t,u.\"Name\" UserName ");
                        query.AppendLine("\t,h.\"CreatedDateTime\" ");
                        // ROW_NUMBER numbers all matches by time, with the link Id breaking ties,
                        // so rows with equal CreatedDateTime keep a fixed order across pages.
                        query.AppendLine("\t,ROW_NUMBER() OVER(ORDER BY h.\"CreatedDateTime\" ASC, had.\"Id\" ASC) AS Number ");
                        query.AppendLine("FROM \"History\" h ");
                        query.AppendLine("INNER JOIN \"HistoryAnimal\" ha ");
                        query.AppendLine("\tON h.\"Id\" = ha.\"HistoryId\" ");
                        query.AppendLine("INNER JOIN \"Animal\" a ");
                        query.AppendLine("\tON a.\"Id\" = ha.\"AnimalId\" ");
                        query.AppendLine("INNER JOIN \"HistoryAnimalDrug\" had ");
                        query.AppendLine("\tON ha.\"Id\" = had.\"HistoryAnimalId\" ");
                        query.AppendLine("INNER JOIN \"Drug\" d ");
                        query.AppendLine("\tON d.\"Id\" = had.\"DrugId\" ");
                        query.AppendLine("INNER JOIN \"User\" u ");
                        query.AppendLine("\tON h.\"UserId\" = u.\"Id\" ");
                        query.AppendLine("WHERE ha.\"AnimalId\" = @animalId");
                        query.AppendLine("\tAND a.\"PropertyId\" = @propertyId");
                        query.AppendLine(") ");
                        // The single-row subquery picks the highest row number, which equals the
                        // total match count, and the cross join attaches it to every row. Example:
                        // 25 matches with limit 10 and offset 20 return rows 21 to 25, each with
                        // TotalRows 25. With no matches the subquery is empty, so the join yields
                        // no rows and the list is empty.
                        query.AppendLine("SELECT * FROM CTE, ");
                        query.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        // The outer select is ordered by the row number, so pages are stable and
                        // oldest first.
                        query.AppendLine("ORDER BY Number ASC ");
                        query.AppendLine("LIMIT @limit OFFSET @offset ");

                        command.CommandText = query.ToString();

                        command.Parameters.AddWithValue("animalId", animalId);
                        command.Parameters.AddWithValue("propertyId", propertyId);
                        command.Parameters.AddWithValue("limit", limit);
                        command.Parameters.AddWithValue("offset", offset);

                        var dr = command.ExecuteReader(CommandBehavior.Default);
                        while (dr.Read())
                        {
                            HistoryDrug historyDrug = new HistoryDrug();
                            Drug drug = new Drug();
                            // Null numeric columns become 0 and null text columns become null,
                            // because ToString() of DBNull gives an empty string.
                            drug.Shortage = string.IsNullOrEmpty(dr["Shortage"].ToString()) ? 0 : Convert.ToInt32(dr["Shortage"].ToString());
                            drug.Immunization = string.IsNullOrEmpty(dr["Immunization"].ToString()) ? 0 : Convert.ToInt32(dr["Immunization"].ToString());
                            drug.Dosage = string.IsNullOrEmpty(dr["Dosage"].ToString()) ? null : dr["Dosage"].ToString();
                            drug.Name = string.IsNullOrEmpty(dr["DrugName"].ToString()) ? null : dr["DrugName"].ToString();
                            historyDrug.Count = string.IsNullOrEmpty(dr["TotalRows"].ToString()) ? 0 : Convert.ToInt64(dr["TotalRows"].ToString());

                            LorveNo.Domain.Models.User user = new LorveNo.Domain.Models.User();
                            user.Name = string.IsNullOrEmpty(dr["UserName"].ToString()) ? null : dr["UserName"].ToString();

                            // Items always get a HistoryAnimal that holds only the date and the
                            // user; its animal and ids are left unset.
                            historyDrug.History = new HistoryAnimal();

                            if (dr["CreatedDateTime"] != DBNull.Value)
                            {
                                historyDrug.History.CreatedDateTime = Convert.ToDateTime(dr["CreatedDateTime"]);
                                // The time of day is dropped, so only the calendar date reaches
                                // the caller; a null CreatedDateTime leaves the property at its
                                // default.
                                historyDrug.History.CreatedDateTime = historyDrug.History.CreatedDateTime.Date;
                            }

                            historyDrug.Drug = drug;
                            historyDrug.History.User = user;

                            drugs.Add(historyDrug);
                        }
                    }
                }
                catch (PostgresException postgresException)
                {
                    throw new RepositoryException("Erro ao tentar listar Medicamentos", postgresException);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<Animal> DrugReport(long animalId, long propertyId)");
            _logger.LogDebug("return: [{0}]", drugs);
            return drugs;
        }
    }
}
