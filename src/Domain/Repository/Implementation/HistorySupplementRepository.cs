/*
 * Records supplement applications in the history tables and reads them back as a paged report.
 * CreateAnimal and CreateLot each open a WorkFlow connection and a single transaction. Each writes
 * the shared History row through IHistoryRepository, then the animal or lot link row, then the
 * supplement link through CreateCommand, which picks its table from the runtime type of History.
 * CreateLot also copies the application onto every animal found in the lot, so a lot entry leaves
 * one animal entry per animal as well. SupplementReport lists one animal's entries page by page,
 * with the total row count attached to each item.
 */
using System.Text;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Logging;
using NpgsqlTypes;
using Npgsql;
using LorveNo.Domain.Exceptions;
using System.Linq.Expressions;
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Extensions.Localization;

namespace LorveNo.Domain.Repository.Implementation
{
    public class HistorySupplementRepository : NpgsqlBaseRepository, IHistorySupplementRepository
    {
        private readonly ILogger _logger;
        private readonly IHistoryRepository _historyRepository;
        private readonly IHistoryAnimalRepository _historyAnimalRepository;
        /// <summary>
        /// _animalRepository is used only by CreateLot, to list the animals of a lot. Unlike the
        /// other repositories, it is not handed the open connection.
        /// </summary>
        private readonly IAnimalRepository _animalRepository;
        private readonly ILotRepository _lotRepository;
        private readonly IHistoryLotRepository _historyLotRepository;
        /// <summary>
        /// _localizer turns the stored supplement-type names into display text in SupplementReport.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public HistorySupplementRepository(ILogger<HistorySupplementRepository> logger, IHistoryRepository historyRepository, IHistoryAnimalRepository historyAnimalRepository, IAnimalRepository animalRepository, ILotRepository lotRepository, IHistoryLotRepository historyLotRepository, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _historyRepository = historyRepository;
            _historyAnimalRepository = historyAnimalRepository;
            _animalRepository = animalRepository;
            _lotRepository = lotRepository;
            _historyLotRepository = historyLotRepository;
            _localizer = localizer;
        }

        /// <summary>
        /// Inserts the link between a supplement and an animal or lot history that is already
        /// stored, and puts the generated id in the HistorySupplement's Id. The HistoryAnimal or
        /// HistoryLot row must be written first, because the link column takes HistoryAnimalId or
        /// HistoryLotId from the History object.
        /// </summary>
        public HistorySupplement CreateCommand(HistorySupplement HistorySupplement, NpgsqlConnection conn)
        {
            _logger.LogDebug($"enter in: {nameof(HistorySupplement)} {nameof(CreateCommand)}({nameof(HistorySupplement)} {nameof(HistorySupplement)}, {nameof(NpgsqlConnection)} {nameof(conn)})");
            _logger.LogDebug($"{nameof(HistorySupplement)}: [{{0}}]", HistorySupplement);

            using (var command = conn.CreateCommand())
            {
                string tableType = "";
                var historyId = 0L;
                
                // The check compares exact runtime types, so a subclass of HistoryAnimal or
                // HistoryLot does not match. When neither type matches, tableType stays empty and
                // historyId stays 0.
                if (HistorySupplement.History.GetType() == typeof(HistoryAnimal))
                {
                    tableType = "Animal";
                    historyId = ((HistoryAnimal)HistorySupplement.History).HistoryAnimalId;

                }

                if (HistorySupplement.History.GetType() == typeof(HistoryLot))
                {
                    tableType = "Lot";
                    historyId = ((HistoryLot)HistorySupplement.History).HistoryLotId;
                }

                var builder = new StringBuilder();
                // The table and column names are built from tableType; for example, "Lot" yields
                // table HistoryLotSupplement with column HistoryLotId. tableType can only be
                // empty, "Animal" or "Lot", while both ids travel as parameters.
                builder.AppendLine($"INSERT INTO public.\"History{tableType}Supplement\" ");
                builder.AppendLine($"(\"History{tableType}Id\", \"SupplementId\") ");
                builder.AppendLine("VALUES ");
                builder.AppendLine("(@historyId, @supplementId); ");
                // lastval() hands back the id the INSERT just generated in this session, and
                // ExecuteScalar returns it as the bigint the cast to long expects.
                builder.AppendLine("SELECT lastval(); ");

                command.CommandText = builder.ToString();
                command.Parameters.AddWithValue("historyId", historyId);
                command.Parameters.AddWithValue("supplementId", HistorySupplement.Supplement.Id);

                HistorySupplement.Id = (long)command.ExecuteScalar();
            }
            _logger.LogDebug($"exit: {nameof(HistorySupplement)} {nameof(CreateCommand)}({nameof(HistorySupplement)} {nameof(HistorySupplement)}, {nameof(NpgsqlConnection)} {nameof(conn)})");
            _logger.LogDebug($"return: [{{0}}]", HistorySupplement);
            return HistorySupplement;
        }

        /// <summary>
        /// Stores an animal supplement entry in order: the History row, then the HistoryAnimal row,
        /// then the HistoryAnimalSupplement row, all on one connection and transaction. It returns
        /// the same object with HistoryId and Id filled in.
        /// </summary>
        public HistorySupplement CreateAnimal(HistorySupplement HistorySupplement)
        {
            _logger.LogDebug($"enter in: {nameof(HistorySupplement)} Create({nameof(HistorySupplement)} {nameof(HistorySupplement)})");
            _logger.LogDebug($"{nameof(HistorySupplement)}: [{{0}}]", HistorySupplement);
            using (var conn= new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            _historyRepository.CreateCommand(HistorySupplement.History, conn);
                            // The animal and supplement rows are written only when History is
                            // exactly a HistoryAnimal whose InputType is Animal; otherwise only
                            // the History row is committed.
                            if(HistorySupplement.History.GetType() == typeof(HistoryAnimal) && HistorySupplement.History.InputType == Domain.Enums.InputTypeEnum.Animal)
                            {
                                _historyAnimalRepository.CreateCommand((HistoryAnimal)HistorySupplement.History, conn);
                                CreateCommand(HistorySupplement, conn);
                            }

                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Any exception from the inserts rolls back the History row already
                            // written before it is wrapped in RepositoryException.
                            transaction.Rollback();
                            throw new RepositoryException($"Erro ao tentar criar HistoryAnimalSupplement", ex);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    // This handler catches PostgreSQL errors raised while opening the connection
                    // or starting the transaction.
                    throw new RepositoryException($"Erro ao tentar criar HistoryAnimalSupplement", ex);
                }
                finally { CloseResources(conn); }
            }
            _logger.LogDebug($"exit: {nameof(HistorySupplement)} Create({nameof(HistorySupplement)} {nameof(HistorySupplement)})");
            _logger.LogDebug($"return: [{{0}}]", HistorySupplement);
            return HistorySupplement;
        }

        /// <summary>
        /// Stores a lot supplement entry and copies it onto each animal of the lot. History must be
        /// a HistoryLot whose Lot carries both Id and Property. The cast sits inside the
        /// transaction's try block, so any other type ends in a rollback and a RepositoryException.
        /// </summary>
        public HistorySupplement CreateLot(HistorySupplement HistorySupplement)
        {
            _logger.LogDebug($"enter in: {nameof(HistorySupplement)} Create({nameof(HistorySupplement)} {nameof(HistorySupplement)})");
            _logger.LogDebug($"{nameof(HistorySupplement)}: [{{0}}]", HistorySupplement);
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            var lotId = ((HistoryLot)HistorySupplement.History).Lot.Id;
                            var propertyId = ((HistoryLot)HistorySupplement.History).Lot.Property.Id;

                            // The animal list is fetched before any insert, using lot and
                            // property.
                            var animals = _animalRepository.GetByLot(lotId, propertyId);

                            // This call sets HistorySupplement.History.HistoryId, which the animal
                            // template below copies, so the lot entry and every animal entry share
                            // one History row.
                            _historyRepository.CreateCommand(HistorySupplement.History, conn);

                            // One HistoryAnimal template carries the shared History fields and the
                            // same Supplement; the loop reuses it and replaces only Animal on each
                            // pass.
                            var historyAnimal = new HistorySupplement();
                            historyAnimal.History = new HistoryAnimal();
                            historyAnimal.History.HistoryId = HistorySupplement.History.HistoryId;
                            historyAnimal.History.InputType = HistorySupplement.History.InputType;
                            historyAnimal.History.HistoryType = HistorySupplement.History.HistoryType;
                            historyAnimal.History.User = HistorySupplement.History.User;
                            historyAnimal.History.CreatedDateTime = HistorySupplement.History.CreatedDateTime;
                            historyAnimal.Supplement = HistorySupplement.Supplement;

                            // Each animal gets a HistoryAnimal row and a HistoryAnimalSupplement
                            // row. CreateCommand reads HistoryAnimalId from the template, so each
                            // supplement row links to whatever id the template holds after the
                            // history-animal insert. For a lot of three animals this writes one
                            // History, three HistoryAnimal, three HistoryAnimalSupplement, one
                            // HistoryLot and one HistoryLotSupplement row; an empty lot skips the
                            // loop.
                            foreach (var animal in animals)
                            {
                                ((HistoryAnimal)historyAnimal.History).Animal = animal;
                                _historyAnimalRepository.CreateCommand((HistoryAnimal)historyAnimal.History, conn);
                                CreateCommand(historyAnimal, conn);
                            }

                            // The lot rows are written only when History is exactly a HistoryLot
                            // with InputType Lot; the History row and the animal rows above are
                            // written either way.
                            if (HistorySupplement.History.GetType() == typeof(HistoryLot) && HistorySupplement.History.InputType == Domain.Enums.InputTypeEnum.Lot)
                            {
                                _historyLotRepository.CreateCommand((HistoryLot)HistorySupplement.History, conn);
                                CreateCommand(HistorySupplement, conn);
                            }

                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Rolling back discards the History row and every per-animal row
                            // already inserted in this call.
                            transaction.Rollback();
                            throw new RepositoryException($"Erro ao tentar criar HistoryAnimalSupplement", ex);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException($"Erro ao tentar criar HistoryAnimalSupplement", ex);
                }
                finally { CloseResources(conn); }
            }
            _logger.LogDebug($"exit: {nameof(HistorySupplement)} Create({nameof(HistorySupplement)} {nameof(HistorySupplement)})");
            _logger.LogDebug($"return: [{{0}}]", HistorySupplement);
            return HistorySupplement;
        }

        /// <summary>
        /// Returns one page of the supplement entries recorded for an animal on a property, oldest
        /// first. Each entry carries the total number of matching entries in Count. limit and
        /// offset are passed directly to SQL LIMIT and OFFSET.
        /// </summary>
        public ICollection<HistorySupplement> SupplementReport(int limit, int offset, long animalId, long propertyId)
        {
            _logger.LogDebug("enter in:  ICollection<HistorySupplement> SupplementReport(int length, int start, long animalId, long propertyId)");
            _logger.LogDebug($"limit: [{{0}}]", limit);
            _logger.LogDebug($"offset: [{{0}}]", offset);
            _logger.LogDebug($"animalId: [{{0}}]", animalId);
            _logger.LogDebug($"propertyId: [{{0}}]", propertyId);
            var HistorySupplements = new List<HistorySupplement>();
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        StringBuilder builder = new StringBuilder();
                        builder.AppendLine("WITH CTE AS( ");
                        builder.AppendLine("SELECT ");
                        builder.AppendLine("	s.\"Name\" SupplementName ");
                        builder.AppendLine("	,s.\"ProductBrand\" ");
                        builder.AppendLine("	,s.\"Weight\" ");
                        builder.AppendLine("	,st.\"Name\" SupplementTypeName ");
                        builder.AppendLine("	,u.\"Name\" UserName ");
                        builder.AppendLine("	,h.\"CreatedDateTime\" ");
                        // Number orders entries by creation time and breaks ties by the
                        // HistoryAnimalSupplement id, so equal timestamps still keep a stable
                        // order across pages.
                        builder.AppendLine("	,ROW_NUMBER() OVER(ORDER BY h.\"CreatedDateTime\" ASC, has.\"Id\" ASC) AS Number ");
                        builder.AppendLine("FROM \"History\" h ");
                        builder.AppendLine("INNER JOIN \"HistoryAnimal\" ha ");
                        builder.AppendLine("	ON h.\"Id\" = ha.\"HistoryId\" ");
                        builder.AppendLine("INNER JOIN \"Animal\" a ");
                        builder.AppendLine("	ON a.\"Id\" = ha.\"AnimalId\" ");
                        builder.AppendLine("INNER JOIN \"HistoryAnimalSupplement\" has ");
                        builder.AppendLine("	ON ha.\"Id\" = has.\"HistoryAnimalId\" ");
                        builder.AppendLine("INNER JOIN \"Supplement\" s ");
                        builder.AppendLine("	ON s.\"Id\" = has.\"SupplementId\" ");
                        builder.AppendLine("INNER JOIN \"SupplementType\" st ");
                        builder.AppendLine("	ON st.\"Id\" = s.\"SupplementTypeId\" ");
                        builder.AppendLine("INNER JOIN \"User\" u ");
                        builder.AppendLine("	ON h.\"UserId\" = u.\"Id\" ");
                        // Rows are returned only when the animal also belongs to the given
                        // property.
                        builder.AppendLine("WHERE ha.\"AnimalId\" = @animalId");
                        builder.AppendLine("	AND a.\"PropertyId\" = @propertyId");
                        builder.AppendLine(") ");
                        // The TotalRows subquery takes the highest Number, which equals the count
                        // of matching rows, and the cross join attaches it to every row; with 25
                        // matches, each row carries TotalRows 25. When nothing matches, the
                        // subquery is empty, the cross join yields no rows, and the method returns
                        // an empty list.
                        builder.AppendLine("SELECT * FROM CTE, ");
                        builder.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        // The outer query orders by Number, so the page order and which rows fall
                        // on each page follow Number; e.g. limit 10 offset
                        // 20 gives rows 21 to 30.
                        builder.AppendLine("ORDER BY Number ASC ");
                        builder.AppendLine("LIMIT @limit OFFSET @offset ");

                        command.CommandText = builder.ToString();
                        command.Parameters.AddWithValue("animalId", animalId);
                        command.Parameters.AddWithValue("propertyId", propertyId);
                        command.Parameters.AddWithValue("limit", limit);
                        command.Parameters.AddWithValue("offset", offset);

                        var reader = command.ExecuteReader(CommandBehavior.Default);
                        while (reader.Read())
                        {
                            var HistorySupplement = new HistorySupplement();
                            var Supplement = new Supplement();
                            // A NULL column reads as DBNull, whose text is empty, so both NULL and
                            // empty strings map to null here.
                            Supplement.Name = string.IsNullOrEmpty(reader["SupplementName"].ToString()) ? null : reader["SupplementName"].ToString();
                            Supplement.ProductBrand = string.IsNullOrEmpty(reader["ProductBrand"].ToString()) ? null : reader["ProductBrand"].ToString();
                            Supplement.Weight = string.IsNullOrEmpty(reader["Weight"].ToString()) ? 0 : Convert.ToDouble(reader["Weight"].ToString());
                            var SupplementType = new Domain.Models.SupplementType();
                            // The stored type name is used as a key into the ServiceResource
                            // strings, so the report shows the localized label for that name.
                            SupplementType.Name = string.IsNullOrEmpty(reader["SupplementTypeName"].ToString()) ? null : _localizer[reader["SupplementTypeName"].ToString()];
                            Supplement.SupplementType = SupplementType;
                            var User = new User();
                            User.Name = string.IsNullOrEmpty(reader["UserName"].ToString()) ? null : reader["UserName"].ToString();

                            // History is built as a HistoryAnimal that carries only the creation
                            // date and a User holding just the name.
                            HistorySupplement.History = new HistoryAnimal();
                            if (reader["CreatedDateTime"] != DBNull.Value)
                            {
                                HistorySupplement.History.CreatedDateTime = Convert.ToDateTime(reader["CreatedDateTime"]);
                                // Only the date part of the creation time is kept, and the time of
                                // day is dropped.
                                HistorySupplement.History.CreatedDateTime = HistorySupplement.History.CreatedDateTime.Date;
                            }
                            // Every item receives the same TotalRows, so the caller can size its
                            // pager from any element.
                            HistorySupplement.Count = string.IsNullOrEmpty(reader["TotalRows"].ToString()) ? 0 : Convert.ToInt64(reader["TotalRows"].ToString());
                            HistorySupplement.Supplement = Supplement;
                            HistorySupplement.History.User = User;
                            HistorySupplements.Add(HistorySupplement);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    // Only PostgreSQL errors are wrapped; the finally block closes the connection
                    // in every case.
                    throw new RepositoryException($"Erro ao tentar listar HistorySupplement", ex);
                }
                finally { CloseResources(conn); }
            }
            _logger.LogDebug("exit: ICollection<HistorySupplement> SupplementReport(int length, int start, long animalId, long propertyId)");
            _logger.LogDebug($"return: [{{0}}]", HistorySupplements);
            return HistorySupplements;
        }
    }
}
