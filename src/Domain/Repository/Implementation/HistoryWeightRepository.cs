/*
 * Stores and queries weighings of single animals and of lots in PostgreSQL through Npgsql, in the
 * HistoryAnimalWeight and HistoryLotWeight tables. CreateAnimal and CreateLot run on a connection
 * the caller supplies. Each inserts the shared History row, then the animal or lot history row,
 * then the weight row through CreateCommand. The two delete methods only flag a row as no longer
 * valid, and the paged lists, the indicator queries and both weighing reports keep only rows whose
 * IsValid is true. Every read opens its own connection from the WorkFlow connection string and
 * hands it to CloseResources in a finally block.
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
    /// Repositorio de pesagem/HistoryWeight
    /// </summary>
    public class HistoryWeightRepository : NpgsqlBaseRepository, IHistoryWeightRepository
    {
        /// <summary>
        /// Receives the typed logger from the constructor and keeps it as the plain interface;
        /// every use in this class is a debug trace on entry and exit.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Writes the common History record; CreateAnimal and CreateLot call it before any animal
        /// or lot specific insert.
        /// </summary>
        private readonly IHistoryRepository _historyRepository;
        /// <summary>
        /// Writes the HistoryAnimal record in CreateAnimal, on the same object whose
        /// HistoryAnimalId CreateCommand then reads for the weight insert.
        /// </summary>
        private readonly IHistoryAnimalRepository _historyAnimalRepository;
        /// <summary>
        /// Writes the HistoryLot record in CreateLot, on the same object whose HistoryLotId
        /// CreateCommand then reads for the weight insert.
        /// </summary>
        private readonly IHistoryLotRepository _historyLotRepository;
        /// <summary>
        /// Turns the Classification Label stored in the database into display text, using the
        /// stored value as the resource key.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;

        /// <summary>
        /// All collaborators arrive through the constructor; no connection is opened until a method
        /// runs.
        /// </summary>
        public HistoryWeightRepository(ILogger<HistoryWeightRepository> logger,
            IHistoryRepository historyRepository, IHistoryAnimalRepository historyAnimalRepository,
            IHistoryLotRepository historyLotRepository, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _historyRepository = historyRepository;
            _historyAnimalRepository = historyAnimalRepository;
            _historyLotRepository = historyLotRepository;
            _localizer = localizer;
        }

        /// <summary>
        /// Inserts one weight row on the given, already open connection and writes the generated
        /// key back into historyWeight.Id, returning that same instance. The table is picked from
        /// the runtime type and InputType of historyWeight.History. A HistoryAnimal with InputType
        /// Animal goes to HistoryAnimalWeight keyed by its HistoryAnimalId. A HistoryLot with
        /// InputType Lot goes to HistoryLotWeight keyed by its HistoryLotId. The connection is
        /// neither opened nor closed here.
        /// </summary>
        public HistoryWeight CreateCommand(HistoryWeight historyWeight, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: HistoryWeight CreateCommand(HistoryWeight historyWeight, NpgsqlConnection conn)");
            _logger.LogDebug("historyWeight: [{0}]", historyWeight);
            using (var command = conn.CreateCommand())
            {
                var tableInsert = "";
                long idHistoryvalue = 0;

                // GetType is compared for equality, so only an exact HistoryAnimal passes, not a
                // subclass; the InputType must also say Animal for the branch to run.
                if (historyWeight.History.GetType() == typeof(HistoryAnimal)
                && historyWeight.History.InputType == InputTypeEnum.Animal)
                {
                    tableInsert = "Animal";
                    idHistoryvalue = ((HistoryAnimal)historyWeight.History).HistoryAnimalId;
                }

                // The exact type tests make this branch and the one above mutually exclusive, so
                // at most one of them sets the table infix and id.
                if (historyWeight.History.GetType() == typeof(HistoryLot)
                && historyWeight.History.InputType == InputTypeEnum.Lot)
                {
                    tableInsert = "Lot";
                    idHistoryvalue = ((HistoryLot)historyWeight.History).HistoryLotId;
                }

                var sql = new StringBuilder();
                // Only the fixed infix set above is formatted into the identifiers, while all data
                // goes in as parameters; with Animal the statement targets
                // public."HistoryAnimalWeight" and its "HistoryAnimalId" column.
                sql.AppendLine(string.Format("INSERT INTO public.\"History{0}Weight\" ",tableInsert));
                sql.AppendLine(string.Format("(\"History{0}Id\", \"Weight\", \"DateWeighing\") ", tableInsert));
                sql.AppendLine("VALUES ");
                sql.AppendLine("(@historyId, @weight, @dateWeighing); ");
                // lastval() returns the sequence value most recently obtained in this database
                // session; it comes back as bigint, the single scalar read below.
                sql.AppendLine("SELECT lastval(); ");
                command.CommandText = sql.ToString();

                command.Parameters.AddWithValue("historyId", idHistoryvalue);
                command.Parameters.AddWithValue("weight", historyWeight.Weight);
                command.Parameters.AddWithValue("dateWeighing", NpgsqlDbType.Date).Value = historyWeight.DateWeighing;

                // Npgsql returns bigint as Int64, so the unboxing cast to long succeeds; the key
                // is stored on the object passed in, which is also the return value.
                historyWeight.Id = (long)command.ExecuteScalar();
            };

            _logger.LogDebug("exit: HistoryWeight CreateCommand(HistoryWeight historyWeight, NpgsqlConnection conn)");
            _logger.LogDebug("return: [{0}]", historyWeight);
            return historyWeight;
        }

        /// <summary>
        /// Saves an animal weighing in three steps on one connection supplied by the caller. The
        /// generic History row is written first, then the HistoryAnimal row, then the weight row
        /// through CreateCommand. Any exception from these steps is rethrown as a
        /// RepositoryException with the original as inner exception. Returns the same instance,
        /// with Id set when the weight insert ran.
        /// </summary>
        public HistoryWeight CreateAnimal(HistoryWeight historyWeight, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: HistoryWeight CreateAnimal(HistoryWeight historyWeight, NpgsqlConnection conn)");
            _logger.LogDebug("historyWeight: [{0}]", historyWeight);
            {
                try
                {
                    // Runs for every input before the type check; when History is not an exact
                    // HistoryAnimal with InputType Animal, this is the only insert and the weight
                    // Id stays as it was.
                    _historyRepository.CreateCommand(historyWeight.History, conn);

                    if (historyWeight.History.GetType() == typeof(HistoryAnimal)
                    && historyWeight.History.InputType == InputTypeEnum.Animal)
                    {
                        // Reached only for an exact HistoryAnimal with InputType Animal, the same
                        // test CreateCommand applies, so the weight row lands in
                        // HistoryAnimalWeight.
                        _historyAnimalRepository.CreateCommand((HistoryAnimal)historyWeight.History, conn);
                        CreateCommand(historyWeight, conn);
                    }
                }
                catch (Exception e)
                {                    
                    // Nothing is undone here; whether inserts made before the failure persist
                    // depends on how the caller manages the connection it passed in.
                    throw new RepositoryException("Erro ao tentar criar HistoryAnimalWeight", e);
                }
            }

            _logger.LogDebug("exit: HistoryWeight Create(HistoryWeight historyWeight)");
            _logger.LogDebug("return: [{0}]", historyWeight);
            return historyWeight;
        }

        /// <summary>
        /// Lot counterpart of CreateAnimal: History row, then HistoryLot row, then the weight row
        /// in HistoryLotWeight, all on the caller's connection, with any failure rethrown as
        /// RepositoryException.
        /// </summary>
        public HistoryWeight CreateLot(HistoryWeight historyWeight, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: HistoryWeight CreateLot(HistoryWeight historyWeight, NpgsqlConnection conn)");
            _logger.LogDebug("historyWeight: [{0}]", historyWeight);
            {
                try
                {
                    // Runs unconditionally; if History is not an exact HistoryLot with InputType
                    // Lot, nothing else is inserted and the weight Id is unchanged.
                    _historyRepository.CreateCommand(historyWeight.History, conn);

                    if (historyWeight.History.GetType() == typeof(HistoryLot)
                    && historyWeight.History.InputType == InputTypeEnum.Lot)
                    {
                        // Same condition CreateCommand uses to choose HistoryLotWeight, so the
                        // weight insert targets the lot table.
                        _historyLotRepository.CreateCommand((HistoryLot)historyWeight.History, conn);
                        CreateCommand(historyWeight, conn);
                    }
                }
                catch (Exception e)
                {                   
                    // Wraps every exception type, including ones not raised by the database,
                    // keeping the original as inner exception.
                    throw new RepositoryException("Erro ao tentar criar HistoryLotWeight", e);
                }
            }

            _logger.LogDebug("exit: HistoryWeight CreateLot(HistoryWeight historyWeight, NpgsqlConnection conn)");
            _logger.LogDebug("return: [{0}]", historyWeight);
            return historyWeight;
        }

        /// <summary>
        /// Soft delete: marks the HistoryAnimalWeight row with the given Id as not valid and
        /// records DeletionDate, leaving the row in the table. An Id that matches nothing updates
        /// zero rows and raises no error. Works on the caller's open connection.
        /// </summary>
        public void DeleteAnimalWeight(long id, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: void DeleteAnimalWeight(long id, NpgsqlConnection conn)");
            _logger.LogDebug("id: [{0}]", id);

            using (var command = conn.CreateCommand())
            {
                var sql = new StringBuilder();
                sql.AppendLine("UPDATE public.\"HistoryAnimalWeight\" ");
                sql.AppendLine("    SET \"IsValid\" = @IsValid, \"DeletionDate\" = @DeletionDate ");
                sql.AppendLine("WHERE \"Id\" = @Id ");

                command.CommandText = sql.ToString();

                command.Parameters.AddWithValue("IsValid", false);
                // DateTime.Now is the local clock of the machine running this code, not UTC.
                command.Parameters.AddWithValue("DeletionDate", NpgsqlDbType.Date).Value = DateTime.Now;
                command.Parameters.AddWithValue("Id", id);

                // The affected row count is discarded, so a missing Id is indistinguishable from a
                // successful update.
                command.ExecuteNonQuery();
            };

            _logger.LogDebug("exit: void DeleteAnimalWeight(long id, NpgsqlConnection conn)");
        }

        /// <summary>
        /// Same soft delete as DeleteAnimalWeight, applied to HistoryLotWeight on the caller's
        /// connection.
        /// </summary>
        public void DeleteLotWeight(long id, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: void DeleteLotWeight(long id, NpgsqlConnection conn)");
            _logger.LogDebug("id: [{0}]", id);

            using (var command = conn.CreateCommand())
            {
                var sql = new StringBuilder();
                sql.AppendLine("UPDATE public.\"HistoryLotWeight\" ");
                sql.AppendLine("    SET \"IsValid\" = @IsValid, \"DeletionDate\" = @DeletionDate ");
                sql.AppendLine("WHERE \"Id\" = @Id ");

                command.CommandText = sql.ToString();

                command.Parameters.AddWithValue("IsValid", false);
                command.Parameters.AddWithValue("DeletionDate", NpgsqlDbType.Date).Value = DateTime.Now;
                command.Parameters.AddWithValue("Id", id);

                command.ExecuteNonQuery();
            };

            _logger.LogDebug("exit: void DeleteWeight(long id, NpgsqlConnection conn)");
        }

        /// <summary>
        /// Loads one lot weighing together with its HistoryLot id and lot id, or returns null when
        /// the Id matches no row. Opens its own connection and releases it in finally.
        /// </summary>
        public HistoryLotWeight GetLotWeightById(long Id)
        {
            _logger.LogDebug("enter in: HistoryLotWeight GetLotWeightById(long Id)");
            _logger.LogDebug("propertyId: [{0}]", Id);

            HistoryLotWeight historyLotWeight = null;
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        // Unquoted aliases are folded to lower case by PostgreSQL, so the mixed
                        // case lookups below such as reader["LotId"] rely on Npgsql's
                        // case-insensitive fallback when resolving column names.
                        sql.AppendLine("SELECT hlw.\"Id\", hlw.\"Weight\", hl.\"Id\" AS HistoryLotId, hl.\"LotId\" AS LotId , hlw.\"DateWeighing\" ");
                        sql.AppendLine("FROM public.\"HistoryLotWeight\" hlw, public.\"HistoryLot\" hl ");
                        sql.AppendLine("WHERE hlw.\"HistoryLotId\" = hl.\"Id\" AND hlw.\"Id\" = @Id ");

                        command.CommandText = sql.ToString();
                        command.Parameters.AddWithValue("Id", Id);

                        // At most one row is consumed; the join on hlw.HistoryLotId drops a weight
                        // whose HistoryLot row is missing, which then yields null.
                        var reader = command.ExecuteReader(CommandBehavior.Default);
                        if (reader.Read())
                        {
                            // Id is copied from the argument, not the result set. Every other
                            // value passes through ToString before parsing, so a NULL column
                            // becomes an empty string and the parse throws FormatException.
                            historyLotWeight = new HistoryLotWeight
                            {
                                Id = Id,
                                LotId = long.Parse(reader["LotId"].ToString()),
                                HistoryLotId = long.Parse(reader["HistoryLotId"].ToString()),
                                DateWeighing = Convert.ToDateTime(reader["DateWeighing"].ToString()),
                                Weight = Convert.ToDouble(reader["Weight"].ToString())
                            };
                        }
                    }
                }
                catch (PostgresException e)
                {                    
                    // Only database errors are wrapped; a FormatException from the mapping above
                    // propagates as is.
                    throw new RepositoryException("Erro ao obter HistoryLotWeight", e);
                }
                finally
                {
                    // Runs whether the query succeeded or threw; the enclosing using then disposes
                    // the connection as well.
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: HistoryLotWeight GetLotWeightById(long Id)");
            _logger.LogDebug("return: [{0}]", historyLotWeight);
            return historyLotWeight;
        }

        /// <summary>
        /// Animal counterpart of GetLotWeightById: one weighing with its HistoryAnimal id and
        /// animal id, or null when the Id is absent.
        /// </summary>
        public HistoryAnimalWeight GetAnimalWeightById(long Id)
        {
            _logger.LogDebug("enter in: HistoryAnimalWeight GetAnimalWeightById(long Id)");
            _logger.LogDebug("propertyId: [{0}]", Id);

            HistoryAnimalWeight historyAnimalWeight = null;
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        // As with the lot query, the unquoted aliases come back in lower case and
                        // are found by the mixed case reader lookups through Npgsql's
                        // case-insensitive matching.
                        sql.AppendLine("SELECT haw.\"Id\", haw.\"Weight\", ha.\"Id\" AS HistoryAnimalId, ha.\"AnimalId\" AS AnimalId , haw.\"DateWeighing\" ");
                        sql.AppendLine("FROM public.\"HistoryAnimalWeight\" haw, public.\"HistoryAnimal\" ha ");
                        sql.AppendLine("WHERE haw.\"HistoryAnimalId\" = ha.\"Id\" AND haw.\"Id\" = @Id ");

                        command.CommandText = sql.ToString();
                        command.Parameters.AddWithValue("Id", Id);

                        var reader = command.ExecuteReader(CommandBehavior.Default);
                        if (reader.Read())
                        {
                            // Id comes from the argument; a NULL in any other column makes its
                            // parse throw, and that error is not wrapped by the handler below.
                            historyAnimalWeight = new HistoryAnimalWeight
                            {
                                Id = Id,
                                AnimalId = long.Parse(reader["AnimalId"].ToString()),
                                HistoryAnimalId = long.Parse(reader["HistoryAnimalId"].ToString()),
                                DateWeighing = Convert.ToDateTime(reader["DateWeighing"].ToString()),
                                Weight = Convert.ToDouble(reader["Weight"].ToString())
                            };
                        }
                    }
                }
                catch (PostgresException e)
                {                   
                    // Only PostgresException is converted; other exceptions pass through with
                    // their own type.
                    throw new RepositoryException("Erro ao obter HistoryAnimalWeight", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: HistoryAnimalWeight GetAnimalWeightById(long Id)");
            _logger.LogDebug("return: [{0}]", historyAnimalWeight);
            return historyAnimalWeight;
        }

        /// <summary>
        /// Returns one page of valid animal weighings for a property whose animal NickName or Code
        /// contains search, ignoring case. Each item carries Weight, DateWeighing and Arroba, plus
        /// a HistoryAnimal holding an Animal with a display name of the form Label (NickName -
        /// Code).
        /// </summary>
        public ICollection<HistoryWeight> ListAnimal(string search, int limit, long offset, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<HistoryWeight> List(string search, int limit, long offset, long propertyId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<HistoryWeight> historyWeights = new List<HistoryWeight>();
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("WITH CTE AS( ");
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		haw.\"Id\" ");
                        sql.AppendLine("		,haw.\"Weight\" ");
                        sql.AppendLine("       ,haw.\"DateWeighing\" ");
                        sql.AppendLine("		,a.\"Code\" ");
                        sql.AppendLine("		,a.\"NickName\"  ");
                        sql.AppendLine("		,c.\"Label\"  ");
                        // Numbers the matched rows 1..N ordered by animal Code; the highest Number
                        // therefore equals N, the total match count that the TotalRows subquery
                        // picks out.
                        sql.AppendLine("		,ROW_NUMBER() OVER(ORDER BY a.\"Code\" ASC) AS Number ");
                        sql.AppendLine("FROM public.\"HistoryAnimalWeight\" haw ");
                        // Although these are LEFT JOINs, the WHERE tests on a.PropertyId and
                        // haw.IsValid reject rows without a matching animal, since a NULL never
                        // equals the parameter.
                        sql.AppendLine("LEFT JOIN public.\"HistoryAnimal\" ha ");
                        sql.AppendLine("   ON haw.\"HistoryAnimalId\" = ha.\"Id\" ");
                        sql.AppendLine("LEFT JOIN public.\"History\" h ");
                        sql.AppendLine("   ON ha.\"HistoryId\" = h.\"Id\" ");
                        sql.AppendLine("LEFT JOIN public.\"Animal\" a ");
                        sql.AppendLine("   ON ha.\"AnimalId\" = a.\"Id\" ");
                        sql.AppendLine("LEFT JOIN public.\"Classification\" c ");
                        sql.AppendLine("   ON a.\"ClassificationId\" = c.\"Id\" ");
                        // Both the column and the pattern are lowered, so the match ignores case;
                        // the pattern already carries % on both ends.
                        sql.AppendLine("WHERE (LOWER(a.\"NickName\") LIKE LOWER(@search) ");
                        sql.AppendLine("    OR LOWER(a.\"Code\") LIKE LOWER(@search)) ");
                        sql.AppendLine("AND a.\"PropertyId\" = @propertyId AND haw.\"IsValid\" = true ");
                        sql.AppendLine("ORDER BY haw.\"Id\" DESC ");
                        sql.AppendLine(") ");
                        // The cross join with a one-row subquery appends TotalRows to every row;
                        // with no matches that subquery is empty and so is the result. Example: 45
                        // matches with limit 10 and offset 20 return 10 rows, each showing
                        // TotalRows 45.
                        sql.AppendLine("SELECT * FROM CTE, ");
                        sql.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        sql.AppendLine("LIMIT @limit OFFSET @offset ");

                        command.CommandText = sql.ToString();

                        command.Parameters.AddWithValue("limit", limit);
                        command.Parameters.AddWithValue("offset", offset);
                        command.Parameters.AddWithValue("propertyId", propertyId);
                        // The value returned by ValidateSearch is wrapped in % on both sides; if
                        // it is 12, the pattern %12% matches codes such as 120 and A12.
                        command.Parameters.AddWithValue("search", string.Format("%{0}%", ValidateSearch(search)));

                        var reader = command.ExecuteReader(CommandBehavior.Default);
                        HistoryWeight historyWeight = null;
                        Animal animal = null;
                        while (reader.Read())
                        {
                            // Empty or NULL Id and Weight fall back to 0, but DateWeighing has no
                            // fallback: a NULL there becomes an empty string and
                            // Convert.ToDateTime throws.
                            historyWeight = new HistoryWeight
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Weight = string.IsNullOrEmpty(reader["Weight"].ToString()) ? 0 : Convert.ToDouble(reader["Weight"].ToString()),
                                DateWeighing = Convert.ToDateTime(reader["DateWeighing"].ToString())
                            };
                            // Arroba is Weight divided by 15, rounded to two decimals with
                            // Math.Round's default half-to-even rule: 487 gives 32.4666… stored as
                            // 32.47, and 451.875 gives 30.125 stored as 30.12.
                            historyWeight.Arroba =  historyWeight.Weight / 15;
                            historyWeight.Arroba = Math.Round(historyWeight.Arroba,2);
                            // The classification label is translated through the localizer; an
                            // empty or NULL label leaves Label null.
                            animal = new Animal
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                NickName = string.IsNullOrEmpty(reader["NickName"].ToString()) ? null : reader["NickName"].ToString(),
                                Classification = new Classification
                                {
                                    Label = string.IsNullOrEmpty(reader["Label"].ToString()) ? null : _localizer[reader["Label"].ToString()]
                                }

                            };

                            // Builds the display name: Label Heifer, NickName Star and Code 42
                            // give Heifer (Star - 42); without a NickName the result is Heifer
                            // (42).
                            if (!string.IsNullOrEmpty(animal.NickName))
                            {
                                animal.NickName += " - ";
                            }
                            // Appending a null string adds nothing, so a missing Code leaves just
                            // the NickName and separator.
                            animal.NickName += string.IsNullOrEmpty(reader["Code"].ToString()) ? null : reader["Code"].ToString();

                            // A null Label concatenates as empty text, producing a name that
                            // starts with a space and parenthesis.
                            animal.NickName = animal.Classification.Label + " (" + animal.NickName + ")";

                            // A fresh HistoryAnimal is created only to carry the Animal; its own
                            // ids and History fields stay at their defaults.
                            historyWeight.History = new HistoryAnimal();
                            ((HistoryAnimal)historyWeight.History).Animal = animal;
                            historyWeights.Add(historyWeight);
                        }
                    }
                }
                catch (PostgresException e)
                {                   
                    throw new RepositoryException("Erro ao tentar listar os HistoryWeight", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<HistoryWeight> List(string search, int limit, long offset, long propertyId)");
            _logger.LogDebug("return: [{0}]", historyWeights);
            return historyWeights;
        }

        /// <summary>
        /// Lot counterpart of ListAnimal: one page of valid lot weighings for a property whose lot
        /// Name contains search, ignoring case. Each result has Arroba and a HistoryLot holding a
        /// Lot with Id and Name.
        /// </summary>
        public ICollection<HistoryWeight> ListLot(string search, int limit, long offset, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<HistoryWeight> ListLot(string search, int limit, long offset, long propertyId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<HistoryWeight> historyWeights = new List<HistoryWeight>();
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("WITH CTE AS( ");
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		hlw.\"Id\" ");
                        sql.AppendLine("		,hlw.\"Weight\" ");
                        sql.AppendLine("       ,hlw.\"DateWeighing\" ");
                        sql.AppendLine("		,l.\"Name\" ");
                        // Row numbers follow lot Name, and their maximum becomes TotalRows on
                        // every returned row, exactly as in ListAnimal.
                        sql.AppendLine("		,ROW_NUMBER() OVER(ORDER BY l.\"Name\" ASC) AS Number ");
                        sql.AppendLine("FROM public.\"HistoryLotWeight\" hlw ");
                        sql.AppendLine("LEFT JOIN public.\"HistoryLot\" hl ");
                        sql.AppendLine("   ON hlw.\"HistoryLotId\" = hl.\"Id\" ");
                        sql.AppendLine("LEFT JOIN public.\"History\" h ");
                        sql.AppendLine("   ON hl.\"HistoryId\" = h.\"Id\" ");
                        sql.AppendLine("LEFT JOIN public.\"Lot\" l ");
                        sql.AppendLine("   ON hl.\"LotId\" = l.\"Id\" ");
                        // Only the lot Name is searched; the condition on l.PropertyId discards
                        // weighings with no matching lot despite the LEFT JOIN.
                        sql.AppendLine("WHERE LOWER(l.\"Name\") LIKE LOWER(@search) ");
                        sql.AppendLine("   AND l.\"PropertyId\" = @propertyId AND hlw.\"IsValid\" = true ");
                        sql.AppendLine("ORDER BY hlw.\"Id\" DESC ");
                        sql.AppendLine(") ");
                        sql.AppendLine("SELECT * FROM CTE, ");
                        sql.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        sql.AppendLine("LIMIT @limit OFFSET @offset ");

                        command.CommandText = sql.ToString();

                        command.Parameters.AddWithValue("limit", limit);
                        command.Parameters.AddWithValue("offset", offset);
                        command.Parameters.AddWithValue("propertyId", propertyId);
                        command.Parameters.AddWithValue("search", string.Format("%{0}%", ValidateSearch(search)));

                        var reader = command.ExecuteReader(CommandBehavior.Default);
                        HistoryWeight historyWeight = null;
                        Lot lot = null;
                        while (reader.Read())
                        {
                            historyWeight = new HistoryWeight
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Weight = string.IsNullOrEmpty(reader["Weight"].ToString()) ? 0 : Convert.ToDouble(reader["Weight"].ToString()),
                                DateWeighing = Convert.ToDateTime(reader["DateWeighing"].ToString())
                            };
                            // Same conversion as ListAnimal: Weight over 15, rounded to two
                            // decimals half to even.
                            historyWeight.Arroba =  historyWeight.Weight / 15;
                            historyWeight.Arroba = Math.Round(historyWeight.Arroba,2);
                            lot = new Lot
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString()
                            };

                            // The HistoryLot exists only to carry the Lot; its other fields are
                            // left unset.
                            historyWeight.History = new HistoryLot();
                            ((HistoryLot)historyWeight.History).Lot = lot;
                            historyWeights.Add(historyWeight);
                        }
                    }
                }
                catch (PostgresException e)
                {                    
                    throw new RepositoryException("Erro ao tentar listar os HistoryWeight", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<HistoryWeight> ListLot(string search, int limit, long offset, long propertyId)");
            _logger.LogDebug("return: [{0}]", historyWeights);
            return historyWeights;
        }

        /// <summary>
        /// Finds animals of a property with at least two valid weighings dated from beginDateTime
        /// up to now. Each is returned with Code, Classification Label and a display NickName built
        /// as in ListAnimal. The weighings are counted per animal in SQL, and the test for more
        /// than one is applied while reading.
        /// </summary>
        public ICollection<Animal> GetAnimalWithTwoOrMoreWeights(long propertyId, DateTime beginDateTime)
        {
            _logger.LogDebug("enter in: ICollection<Animal> GetAnimalWithTwoOrMoreWeights(long propertyId, DateTime beginDateTime)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("beginDateTime: [{0}]", beginDateTime);
            ICollection<Animal> animals = new List<Animal>();
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT  ");
                        // COUNT(a.Id) counts the joined weighing rows per group, i.e. how many
                        // valid weighings the animal has in the window.
                        sql.AppendLine("	 COUNT(a.\"Id\") AS CountAnimal ");
                        sql.AppendLine("	,a.\"Id\" ");
                        sql.AppendLine("	,a.\"NickName\" ");
                        sql.AppendLine("	,a.\"Code\" ");
                        sql.AppendLine("	,c.\"Label\" ");
                        sql.AppendLine("FROM public.\"HistoryAnimalWeight\" haw ");
                        sql.AppendLine("JOIN public.\"HistoryAnimal\" ha ");
                        sql.AppendLine("   ON ha.\"Id\" = haw.\"HistoryAnimalId\"  ");
                        sql.AppendLine("JOIN public.\"Animal\" a ");
                        sql.AppendLine("   ON a.\"Id\" = ha.\"AnimalId\"  ");
                        sql.AppendLine("LEFT JOIN public.\"Classification\" c ");
                        sql.AppendLine("   ON a.\"ClassificationId\" = c.\"Id\" ");
                        sql.AppendLine("WHERE haw.\"IsValid\" = true AND @propertyId = a.\"PropertyId\" ");
                        // BETWEEN includes both ends; current_timestamp is the database time at
                        // the start of the transaction, so weighings dated later than that are
                        // left out.
                        sql.AppendLine("AND  haw.\"DateWeighing\" BETWEEN @beginDate AND current_timestamp ");
                        // Groups by animal id and label, so one row comes back per animal with its
                        // weighing count.
                        sql.AppendLine("GROUP BY a.\"Id\" ");
                        sql.AppendLine("	     ,c.\"Label\" ");

                        command.Parameters.AddWithValue("propertyId", propertyId);
                        command.Parameters.AddWithValue("beginDate", beginDateTime);
                        command.CommandText = sql.ToString();
                        var reader = command.ExecuteReader(CommandBehavior.Default);
                        Animal animal = null;
                        while (reader.Read())
                        {
                            var countAnimal = string.IsNullOrEmpty(reader["CountAnimal"].ToString()) ? 0 : Convert.ToInt32(reader["CountAnimal"].ToString());
                            // Animals with exactly one weighing in the window are skipped here;
                            // two or more keep the animal in the list.
                            if (countAnimal > 1)
                            {
                                animal = new Animal
                                {
                                    Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                    NickName = string.IsNullOrEmpty(reader["NickName"].ToString()) ? null : reader["NickName"].ToString(),
                                    Code = string.IsNullOrEmpty(reader["Code"].ToString()) ? null : reader["Code"].ToString(),
                                    Classification = new Classification
                                    {
                                        Label = string.IsNullOrEmpty(reader["Label"].ToString()) ? null : _localizer[reader["Label"].ToString()]
                                    }
                                };
                                // Same display format as ListAnimal: Label (NickName - Code), or
                                // Label (Code) when NickName is empty; a null Code adds nothing.
                                if (!string.IsNullOrEmpty(animal.NickName))
                                {
                                    animal.NickName += " - ";
                                }

                                animal.NickName += animal.Code;

                                animal.NickName = animal.Classification.Label + " (" + animal.NickName + ")";

                                animals.Add(animal);
                            }
                        }
                    }
                }
                catch (PostgresException e)
                {                    
                    throw new RepositoryException("Erro ao tentar listar as pesagens de um animal dentro de um período.", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<Animal> GetAnimalWithTwoOrMoreWeights(long propertyId, DateTime beginDateTime)");
            _logger.LogDebug("return: [{0}]", animals);
            return animals;
        }

        /// <summary>
        /// Returns one WeighingIndicator per valid animal weighing of the property dated from
        /// beginDateTime up to now, oldest first. Each entry has Qtd 1 plus the month, year and the
        /// animal's Gender. No grouping happens here, so a monthly total is the sum of Qtd over
        /// entries with the same Month and Year.
        /// </summary>
        public ICollection<WeighingIndicator> NumberOfWeightsByTime(long propertyId, DateTime beginDateTime)
        {
            var weighingIndicators = new List<WeighingIndicator>();
            _logger.LogDebug("enter in: ICollection<WeighingIndicator> NumberOfWeightsByTime(long propertyId, DateTime beginDateTime)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("beginDateTime: [{0}]", beginDateTime);
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("   haw.\"DateWeighing\",  ");
                        sql.AppendLine("   a.\"Gender\"  ");
                        sql.AppendLine("FROM public.\"HistoryAnimalWeight\" haw ");
                        sql.AppendLine("LEFT JOIN \"HistoryAnimal\" ha ");
                        sql.AppendLine("   ON ha.\"Id\" = haw.\"HistoryAnimalId\" ");
                        sql.AppendLine("LEFT JOIN \"Animal\" a ");
                        sql.AppendLine("   ON a.\"Id\" = ha.\"AnimalId\" ");
                        // The WHERE on a.PropertyId removes weighings whose animal is missing,
                        // even though the joins are LEFT JOINs.
                        sql.AppendLine("WHERE a.\"PropertyId\" = @propertyId AND haw.\"IsValid\" = true ");
                        sql.AppendLine("AND  haw.\"DateWeighing\" BETWEEN @beginDate AND current_timestamp ");
                        sql.AppendLine("ORDER BY haw.\"DateWeighing\" ASC");

                        command.Parameters.AddWithValue("propertyId", propertyId);
                        command.Parameters.AddWithValue("beginDate", beginDateTime);
                        command.CommandText = sql.ToString();
                        var reader = command.ExecuteReader(CommandBehavior.Default);
                        WeighingIndicator weighingIndicator = null;
                        while (reader.Read())
                        {
                            // Both ToString and DateTime.Parse use the current culture, so the
                            // text round-trips; a NULL date would make the parse fail.
                            DateTime dateTime = DateTime.Parse(reader["DateWeighing"].ToString());

                            // A NULL or empty Gender becomes 0 before the cast to GenderEnum.
                            weighingIndicator = new WeighingIndicator
                            {
                                Qtd=1,
                                Month = dateTime.Month,
                                Year = dateTime.Year,
                                Gender = (GenderEnum)(string.IsNullOrEmpty(reader["Gender"].ToString()) ? 0 : Convert.ToInt32(reader["Gender"].ToString())),
                            };
                            weighingIndicators.Add(weighingIndicator);
                        }
                    }
                }
                catch (Exception e)
                {                    
                    // This handler catches every exception type, so parse and conversion failures
                    // are wrapped as RepositoryException too, unlike the other reads.
                    throw new RepositoryException("Erro ao obter a quantidade de pesagens realizadas em um periodo", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<WeighingIndicator> NumberOfWeightsByTime(long propertyId, DateTime beginDateTime)");
            _logger.LogDebug("return: [{0}]", weighingIndicators);
            return weighingIndicators;
        }

        /// <summary>
        /// Returns every valid weighing of one animal dated from beginDateTime up to now, oldest
        /// first, as WeighingIndicator entries with only DateTime and Weight set. Opens and
        /// releases its own connection.
        /// </summary>
        public ICollection<WeighingIndicator> GetAnimalWeightsByTime(long animalId, DateTime beginDateTime)
        {
            _logger.LogDebug("enter in:  ICollection<WeighingIndicator> GetAnimalWeightsByTime(long animalId, DateTime beginDateTime)");
            _logger.LogDebug("animalId: [{0}]", animalId);
            _logger.LogDebug("beginDateTime: [{0}]", beginDateTime);
            ICollection<WeighingIndicator> weighingIndicators = new List<WeighingIndicator>();
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT  ");
                        sql.AppendLine("    haw.\"Weight\" ");
                        sql.AppendLine("   ,haw.\"DateWeighing\" ");
                        sql.AppendLine("FROM public.\"HistoryAnimalWeight\" haw ");
                        sql.AppendLine("JOIN public.\"HistoryAnimal\" ha ");
                        sql.AppendLine("   ON ha.\"Id\" = haw.\"HistoryAnimalId\"  ");
                        // The inner join to HistoryAnimal is what links the weight rows to the
                        // animal id passed in.
                        sql.AppendLine("WHERE ha.\"AnimalId\" = @AnimalId AND haw.\"IsValid\" = true ");
                        sql.AppendLine("AND  haw.\"DateWeighing\" BETWEEN @beginDate AND current_timestamp ");
                        sql.AppendLine("ORDER BY haw.\"DateWeighing\" ASC");

                        command.Parameters.AddWithValue("AnimalId", animalId);
                        command.Parameters.AddWithValue("beginDate", beginDateTime);
                        command.CommandText = sql.ToString();
                        var reader = command.ExecuteReader(CommandBehavior.Default);
                        WeighingIndicator weighingIndicator = null;
                        while (reader.Read())
                        {
                            // A NULL Weight or DateWeighing turns into empty text and the parse
                            // throws; that exception is not a PostgresException and escapes
                            // unwrapped.
                            weighingIndicator = new WeighingIndicator
                            {
                                DateTime = DateTime.Parse(reader["DateWeighing"].ToString()),
                                Weight = Convert.ToDouble(reader["Weight"].ToString()),
                            };
                            weighingIndicators.Add(weighingIndicator);
                        }
                    }
                }
                catch (PostgresException e)
                {                   
                    throw new RepositoryException("Erro ao tentar listar as pesagens de um animal dentro de um período.", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<WeighingIndicator> GetAnimalWeightsByTime(long animalId, DateTime beginDateTime)");
            _logger.LogDebug("return: [{0}]", weighingIndicators);
            return weighingIndicators;
        }

        /// <summary>
        /// Builds one page of weighings, oldest first, for either one animal (TypeOption 1) or one
        /// lot (TypeOption 2) of propertyId. PeriodOption 2 optionally narrows it to a date range.
        /// lenght is the page size, start is the row offset, and each DTO's Count holds the total
        /// number of matching rows.
        /// </summary>
        public ICollection<WeighingReportDTO> Report(WeighingFilterReport filter, int lenght, long start, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<WeighingReportDTO> Report(WeighingFilterReport filter, int lenght, long start)");
            _logger.LogDebug("filter: [{0}]", filter);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);
            ICollection<WeighingReportDTO> weighingReportDTOs = new List<WeighingReportDTO>();
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("WITH CTE AS ( ");
                        sql.AppendLine("SELECT  ");
                        sql.AppendLine("    h.\"Weight\" ");
                        sql.AppendLine("   ,h.\"DateWeighing\" ");
                        // ROW_NUMBER by weight Id numbers the matches 1..N; its maximum becomes
                        // TotalRows further down.
                        sql.AppendLine("   ,ROW_NUMBER() OVER(ORDER BY h.\"Id\" ASC) AS Number ");

                        // FROM and WHERE are written only inside these branches; for any other
                        // TypeOption the text has no FROM clause, PostgreSQL rejects it, and the
                        // error surfaces as RepositoryException.
                        if (filter.TypeOption == 1)
                        {
                            sql.AppendLine("FROM public.\"HistoryAnimalWeight\" h ");
                            sql.AppendLine("JOIN public.\"HistoryAnimal\" ha ");
                            sql.AppendLine("   ON ha.\"Id\" = h.\"HistoryAnimalId\"  ");
                            sql.AppendLine("WHERE ha.\"AnimalId\" = @AnimalId ");
                            // The IN subquery ties the animal to propertyId, so an animal id from
                            // another property yields no rows.
                            sql.AppendLine("AND ha.\"AnimalId\" IN (SELECT \"Id\" FROM public.\"Animal\" WHERE \"PropertyId\" = @propertyId) ");

                            // filter.Animal has to be non-null on this path; a null raises
                            // NullReferenceException, which the PostgresException handler does not
                            // wrap.
                            command.Parameters.AddWithValue("AnimalId", filter.Animal.Id);
                        }
                        else if (filter.TypeOption == 2)
                        {
                            sql.AppendLine("FROM public.\"HistoryLotWeight\" h ");
                            sql.AppendLine("JOIN public.\"HistoryLot\" hl ");
                            sql.AppendLine("   ON hl.\"Id\" = h.\"HistoryLotId\"  ");
                            sql.AppendLine("WHERE hl.\"LotId\" = @LotId ");
                            sql.AppendLine("AND hl.\"LotId\" IN (SELECT \"Id\" FROM public.\"Lot\" WHERE \"PropertyId\" = @propertyId) ");

                            command.Parameters.AddWithValue("LotId", filter.Lot.Id);
                        }

                        // The date conditions begin with AND and depend on the WHERE written by
                        // the chosen type branch.
                        if (filter.PeriodOption == 2 /*Periodo*/)
                        {
                            // Adding one day to EndDate with a strict less-than keeps the whole
                            // end day even if DateWeighing carries a time: StartDate D1 and
                            // EndDate D2 keep rows from D1 up to but not including D2 plus one
                            // day.
                            sql.AppendLine("AND h.\"DateWeighing\" >= @StartDate AND h.\"DateWeighing\" < @EndDate::date + 1  ");

                            command.Parameters.AddWithValue("StartDate", NpgsqlDbType.Date).Value = filter.StartDate;
                            command.Parameters.AddWithValue("EndDate", NpgsqlDbType.Date).Value = filter.EndDate;
                        }

                        // Appended for both type branches, so rows flagged by the delete methods
                        // never appear in the report.
                        sql.AppendLine("AND h.\"IsValid\" = true ");
                        sql.AppendLine("ORDER BY h.\"DateWeighing\" ASC ");
                        sql.AppendLine(") ");
                        // Each page row gets TotalRows from the one-row subquery; when nothing
                        // matches, the subquery is empty and the report returns an empty list.
                        sql.AppendLine("SELECT * FROM CTE, ");
                        sql.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        sql.AppendLine("LIMIT @limit OFFSET @offset ");
                        
                        command.CommandText = sql.ToString();

                        command.Parameters.AddWithValue("propertyId", propertyId);
                        // lenght and start feed LIMIT and OFFSET: lenght 10 with start 20 returns
                        // rows 21 to 30 of the CTE result.
                        command.Parameters.AddWithValue("limit", lenght);
                        command.Parameters.AddWithValue("offset", start);

                        var reader = command.ExecuteReader(CommandBehavior.Default);
                        WeighingReportDTO weighingReportDTO = null;
                        while (reader.Read())
                        {
                            // A NULL DateWeighing gives a null WeighingDate; Count is the same
                            // TotalRows on every row of a page, e.g. 37 when 37 weighings match.
                            weighingReportDTO = new WeighingReportDTO
                            {
                                WeighingDate = (reader["DateWeighing"] == DBNull.Value)? new Nullable<DateTime>() : Convert.ToDateTime(reader["DateWeighing"]),
                                Weight = Convert.ToDouble(reader["Weight"].ToString()),
                                Count = string.IsNullOrEmpty(reader["TotalRows"].ToString()) ? 0 : Convert.ToInt64(reader["TotalRows"].ToString()),

                            };
                            weighingReportDTOs.Add(weighingReportDTO);
                        }
                    }
                }
                catch (PostgresException e)
                {                    
                    throw new RepositoryException("Erro ao tentar listar as pesagens para relatório.", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            };

            _logger.LogDebug("exit: ICollection<WeighingReportDTO> Report(WeighingFilterReport filter, int lenght, long start)");
            _logger.LogDebug("return: [{0}]", weighingReportDTOs);
            return weighingReportDTOs;
        }

        /// <summary>
        /// Same selection as Report without paging and without the property check: all valid
        /// weighings of the chosen animal or lot, optionally within the period, oldest first. Count
        /// is never set on these DTOs.
        /// </summary>
        public ICollection<WeighingReportDTO> SimplifiedReport(WeighingFilterReport filter)
        {
            _logger.LogDebug("enter in: ICollection<WeighingReportDTO> SimplifiedReport(WeighingFilterReport filter)");
            _logger.LogDebug("filter: [{0}]", filter);
            ICollection<WeighingReportDTO> weighingReportDTOs = new List<WeighingReportDTO>();
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT  ");
                        sql.AppendLine("    h.\"Weight\" ");
                        sql.AppendLine("   ,h.\"DateWeighing\" ");
                        // Number is computed by the query but not mapped into the DTOs below.
                        sql.AppendLine("   ,ROW_NUMBER() OVER(ORDER BY h.\"Id\" ASC) AS Number ");

                        // As in Report, a TypeOption other than 1 or 2 leaves the statement
                        // without a FROM clause and the server rejects it.
                        if (filter.TypeOption == 1)
                        {
                            sql.AppendLine("FROM public.\"HistoryAnimalWeight\" h ");
                            sql.AppendLine("JOIN public.\"HistoryAnimal\" ha ");
                            sql.AppendLine("   ON ha.\"Id\" = h.\"HistoryAnimalId\"  ");
                            sql.AppendLine("WHERE ha.\"AnimalId\" = @AnimalId ");

                            command.Parameters.AddWithValue("AnimalId", filter.Animal.Id);
                        }
                        else if (filter.TypeOption == 2)
                        {
                            sql.AppendLine("FROM public.\"HistoryLotWeight\" h ");
                            sql.AppendLine("JOIN public.\"HistoryLot\" hl ");
                            sql.AppendLine("   ON hl.\"Id\" = h.\"HistoryLotId\"  ");
                            sql.AppendLine("WHERE hl.\"LotId\" = @LotId ");

                            command.Parameters.AddWithValue("LotId", filter.Lot.Id);
                        }

                        if (filter.PeriodOption == 2 /*Periodo*/)
                        {
                            // Same inclusive end day as Report: the bound is the day after
                            // EndDate, compared with less-than.
                            sql.AppendLine("AND h.\"DateWeighing\" >= @StartDate AND h.\"DateWeighing\" < @EndDate::date + 1  ");

                            command.Parameters.AddWithValue("StartDate", NpgsqlDbType.Date).Value = filter.StartDate;
                            command.Parameters.AddWithValue("EndDate", NpgsqlDbType.Date).Value = filter.EndDate;
                        }

                        // Excludes weighings flagged by DeleteAnimalWeight or DeleteLotWeight.
                        sql.AppendLine("AND h.\"IsValid\" = true ");
                        sql.AppendLine("ORDER BY h.\"DateWeighing\" ASC ");

                        command.CommandText = sql.ToString();

                        var reader = command.ExecuteReader(CommandBehavior.Default);
                        WeighingReportDTO weighingReportDTO = null;
                        while (reader.Read())
                        {
                            weighingReportDTO = new WeighingReportDTO
                            {
                                WeighingDate = (reader["DateWeighing"] == DBNull.Value) ? new Nullable<DateTime>() : Convert.ToDateTime(reader["DateWeighing"]),
                                Weight = Convert.ToDouble(reader["Weight"].ToString())                                

                            };
                            weighingReportDTOs.Add(weighingReportDTO);
                        }
                    }
                }
                catch (PostgresException e)
                {                 
                    throw new RepositoryException("Erro ao tentar listar as pesagens para relatório.", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            };

            _logger.LogDebug("exit: ICollection<WeighingReportDTO> SimplifiedReport(WeighingFilterReport filter)");
            _logger.LogDebug("return: [{0}]", weighingReportDTOs);
            return weighingReportDTOs;
        }

        /// <summary>
        /// Lists the weighings of one animal of the property with weight, the animal's Code,
        /// NickName and Id, and the Username and Name of the user on the History record. Rows are
        /// ordered by History.CreatedDateTime. The animal and property conditions sit in the first
        /// join's ON clause, which with an inner join filters like a WHERE.
        /// </summary>
        public ICollection<HistoryWeight> ReportByAnimal(long animalId, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<HistoryWeight> ReportByAnimal(long animalId, long propertyId)");
            _logger.LogDebug("animalId: [{0}]", animalId);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<HistoryWeight> historyWeights = new List<HistoryWeight>();
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var command = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("	a.\"Id\" ");
                        sql.AppendLine("	,a.\"Code\" ");
                        sql.AppendLine("	,a.\"NickName\" ");
                        // The alias is needed because a.Id and u.Id both arrive as Id; the mapping
                        // reads AnimalId to get the animal's id unambiguously.
                        sql.AppendLine("	,a.\"Id\" AS AnimalId ");
                        sql.AppendLine("	,haw.\"Weight\" ");
                        sql.AppendLine("	,u.\"Name\" ");
                        sql.AppendLine("	,u.\"Username\" ");
                        sql.AppendLine("	,u.\"Id\" ");
                        sql.AppendLine("	,h.\"CreatedDateTime\" ");
                        // Inner joins throughout: a weighing appears only when its HistoryAnimal,
                        // History and User rows all exist.
                        sql.AppendLine("FROM \"Animal\" a ");
                        sql.AppendLine("INNER JOIN \"HistoryAnimal\" ha ");
                        sql.AppendLine("	ON a.\"Id\" = ha.\"AnimalId\" ");
                        // An animal not in propertyId fails this join condition, so the list comes
                        // back empty rather than raising an error.
                        sql.AppendLine("	AND a.\"Id\" = @animalId ");
                        sql.AppendLine("	AND a.\"PropertyId\" = @propertyId ");
                        sql.AppendLine("INNER JOIN \"HistoryAnimalWeight\" haw ");
                        sql.AppendLine("	ON haw.\"HistoryAnimalId\" = ha.\"Id\" ");
                        sql.AppendLine("INNER JOIN \"History\" h ");
                        sql.AppendLine("	ON h.\"Id\" = ha.\"HistoryId\" ");
                        sql.AppendLine("INNER JOIN \"User\" u ");
                        sql.AppendLine("	ON u.\"Id\" = h.\"UserId\" ");
                        sql.AppendLine("ORDER BY ");
                        sql.AppendLine("	h.\"CreatedDateTime\" ");

                        command.CommandText = sql.ToString();

                        command.Parameters.AddWithValue("animalId", animalId);
                        command.Parameters.AddWithValue("propertyId", propertyId);

                        var reader = command.ExecuteReader(CommandBehavior.Default);
                        HistoryWeight historyWeight = null;
                        Animal animal = null;
                        while (reader.Read())
                        {
                            historyWeight = new HistoryWeight
                            {
                                History = new HistoryAnimal(),
                                Weight = string.IsNullOrEmpty(reader["Weight"].ToString()) ? 0 : Convert.ToDouble(reader["Weight"].ToString()),
                            };

                            animal = new Animal { 
                                Code = string.IsNullOrEmpty(reader["Code"].ToString()) ? null : reader["Code"].ToString(),
                                NickName = string.IsNullOrEmpty(reader["NickName"].ToString()) ? null : reader["NickName"].ToString(),
                                Id = string.IsNullOrEmpty(reader["AnimalId"].ToString()) ? 0 : Convert.ToInt64(reader["AnimalId"].ToString())
                            };

                            ((HistoryAnimal)historyWeight.History).Animal = animal;

                            // CreatedDateTime is left at its default when the column is NULL,
                            // avoiding a parse of empty text.
                            if (reader["CreatedDateTime"] != System.DBNull.Value)
                            {
                                historyWeight.History.CreatedDateTime = Convert.ToDateTime(reader["CreatedDateTime"].ToString());
                            }

                            // Only Username and Name are copied onto a new User; an empty value
                            // becomes null.
                            historyWeight.History.User = new User
                            {
                                Username = string.IsNullOrEmpty(reader["Username"].ToString()) ? null : reader["Username"].ToString(),
                                Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString()
                            };

                            historyWeights.Add(historyWeight);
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
            _logger.LogDebug("return: [{0}]", historyWeights);
            return historyWeights;

        }
    }
}
