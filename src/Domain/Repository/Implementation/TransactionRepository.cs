/*
 * Reads and writes livestock trade records in PostgreSQL: a transaction header, an optional
 * slaughter-sale detail, one item row per animal, and the animal status and history rows that go
 * with them. Create and Update each open their own connection and database transaction, run every
 * write on that connection, and hand the same open connection to the three history repositories.
 * Delete only clears the header's Active flag, and every read filters on Active = true. The reads
 * build SQL text, map columns through string conversions, and report type code 2 whenever a
 * SlaughterSale row joins to a transaction.
 */
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// Every public method opens a fresh NpgsqlConnection from the WorkFlow connection string and
    /// disposes it through a using block before returning. No connection, reader or transaction
    /// state lives between calls, so methods can be called in any order.
    /// </summary>
    public class TransactionRepository : NpgsqlBaseRepository, ITransactionRepository
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Creates the parent History row that groups the animal status changes written by one
        /// Create call, or by one new or deleted item in Update.
        /// </summary>
        private readonly IHistoryRepository _historyRepository;
        /// <summary>
        /// Writes one HistoryAnimal row per affected animal. The HistoryAnimalId it hands back is
        /// copied onto the parent history before the status row is written.
        /// </summary>
        private readonly IHistoryAnimalRepository _historyAnimalRepository;
        /// <summary>
        /// Writes, looks up and updates the per-animal status history rows. Update uses its two
        /// lookups to choose between starting a new history chain and calling UpdateCommand on the
        /// existing row.
        /// </summary>
        private readonly IHistoryAnimalStatusRepository _historyAnimalStatusRepository;
        /// <summary>
        /// Translates pelage names, gender labels and customer or supplier names for display. The
        /// keys are either database values or the fixed gender keys used in GetById.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public TransactionRepository(
            ILogger<TransactionRepository> logger,
            IHistoryRepository historyRepository,
            IHistoryAnimalRepository historyAnimalRepository,
            IHistoryAnimalStatusRepository historyAnimalStatusRepository,
            IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _localizer = localizer;
            _historyRepository = historyRepository;
            _historyAnimalRepository = historyAnimalRepository;
            _historyAnimalStatusRepository = historyAnimalStatusRepository;
        }

        /// <summary>
        /// Inserts the header, the optional slaughter sale and every item in one database
        /// transaction. It sets each animal's status from trans.AnimalStatus and records that
        /// change in history. It returns the same object with Id, Active and each item's Id and
        /// TransactionId filled in. trans.Itens must not be null. An empty list still writes the
        /// header and one History row with no animal rows under it.
        /// </summary>
        public Transaction Create(Transaction trans)
        {
            _logger.LogDebug("enter in: Transaction Create(Transaction trans)");
            _logger.LogDebug("trans: [{0}]", trans);

            // The connection is opened once here. Every command below, and the calls into the
            // history repositories, receive this same connection, so they all work inside the
            // transaction begun next.
            using (NpgsqlConnection connection = new NpgsqlConnection(this.GetConnectionString("WorkFlow")))
            {
                connection.Open();
                // The commands below never set their Transaction property. Npgsql runs them inside
                // the transaction active on their connection, which is how a single Commit or
                // Rollback covers the header, items, status updates and history rows.
                using (NpgsqlTransaction pgtrans = connection.BeginTransaction())
                {
                    try
                    {
                        using (var cmd = connection.CreateCommand())
                        {
                            StringBuilder sql = new StringBuilder();

                            sql.AppendLine("INSERT INTO public.\"Transactions\" ");
                            sql.AppendLine("           (\"CustomerSupplierId\" ");
                            sql.AppendLine("           ,\"DateTransaction\" ");
                            sql.AppendLine("           ,\"Type\" ");
                            sql.AppendLine("           ,\"CurrencyId\" ");
                            sql.AppendLine("           ,\"TotalValue\" ");
                            sql.AppendLine("           ,\"PropertyId\" ");
                            sql.AppendLine(") VALUES ");
                            sql.AppendLine("           (@CustomerSupplierId ");
                            sql.AppendLine("           ,@DateTransaction ");
                            sql.AppendLine("           ,@Type ");
                            sql.AppendLine("           ,@CurrencyId ");
                            sql.AppendLine("           ,@TotalValue ");
                            sql.AppendLine("           ,@PropertyId );");
                            // lastval() returns the value most recently taken from a sequence in
                            // this session. The INSERT yields no rows, so ExecuteScalar reads this
                            // SELECT's value, and the cast to long expects a bigint.
                            sql.AppendLine("SELECT lastval(); ");

                            cmd.CommandText = sql.ToString();

                            cmd.Parameters.AddWithValue("CustomerSupplierId", trans.CustomerSupplierId);
                            // Only the calendar day is kept. .Date drops the time of day, so a
                            // value taken at 14:30 is sent as midnight of that same day.
                            cmd.Parameters.AddWithValue("DateTransaction", NpgsqlDbType.Date).Value = trans.DateTransaction.Date;
                            // The enum is stored by its numeric value as a short. The report
                            // queries later compare the stored Type with 0 and 1.
                            cmd.Parameters.AddWithValue("Type", (short)trans.Type);
                            cmd.Parameters.AddWithValue("CurrencyId", trans.CurrencyId);
                            cmd.Parameters.AddWithValue("TotalValue", NpgsqlDbType.Numeric).Value = trans.TotalValue;
                            cmd.Parameters.AddWithValue("PropertyId", trans.PropertyId);

                            // Id is written onto the caller's object before the remaining steps
                            // run. If a later step throws and the transaction rolls back, trans
                            // keeps an Id whose row was never committed.
                            trans.Id = (long)cmd.ExecuteScalar();
                            trans.Active = true;
                        }

                        // The slaughter sale is optional. When present, it takes the header's new
                        // Id as its TransactionId, which is also written back to the caller's
                        // SlaughterSale object.
                        if (trans.SlaughterSale != null)
                        {
                            trans.SlaughterSale.TransactionId = trans.Id;
                            using (var cmd = connection.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("INSERT INTO public.\"SlaughterSale\" ");
                                sql.AppendLine("           (\"TransactionId\" ");
                                sql.AppendLine("           ,\"ValueByAtKg\" ");
                                sql.AppendLine("           ,\"CarcassYield\" ");
                                sql.AppendLine("           ,\"TotalWeight\" ");
                                sql.AppendLine(") VALUES ");
                                sql.AppendLine("           (@TransactionId ");
                                sql.AppendLine("           ,@ValueByAtKg ");
                                sql.AppendLine("           ,@CarcassYield ");
                                sql.AppendLine("           ,@TotalWeight );");

                                cmd.CommandText = sql.ToString();

                                cmd.Parameters.AddWithValue("TransactionId", trans.SlaughterSale.TransactionId);
                                cmd.Parameters.AddWithValue("ValueByAtKg", trans.SlaughterSale.ValueByAtKg);
                                cmd.Parameters.AddWithValue("CarcassYield", trans.SlaughterSale.CarcassYield);
                                // A TotalWeight of zero or less is stored as NULL rather than as a
                                // number. GetById later sees NULL and leaves TotalWeight unset, so
                                // a weight of 0 reads back as absent.
                                if (trans.SlaughterSale.TotalWeight > 0)
                                {
                                    cmd.Parameters.AddWithValue("TotalWeight", trans.SlaughterSale.TotalWeight);
                                }
                                else
                                {
                                    cmd.Parameters.AddWithValue("TotalWeight", DBNull.Value);
                                }
                                cmd.ExecuteNonQuery();
                            }

                        }

                        // One History row is created for the whole call, before the item loop, and
                        // every animal's history rows below point to its HistoryId. It is built as
                        // a HistoryAnimal so that it can later carry a HistoryAnimalId.
                        History history = new HistoryAnimal
                        {
                            CreatedDateTime = DateTime.Now,
                            HistoryType = HistoryTypeEnum.Status,
                            InputType = InputTypeEnum.Animal,
                            User = new User { Id = trans.UserId },
                        };

                        // The returned object replaces the local one, and its HistoryId is read
                        // inside the loop. This call must therefore come before any item is
                        // processed.
                        history = _historyRepository.CreateCommand(history, connection);

                        // Each item runs four writes in a fixed order: the item row, the animal's
                        // status update, the HistoryAnimal row, then the HistoryAnimalStatus row.
                        // The last two depend on the status id and the HistoryAnimalId produced
                        // before them.
                        foreach (var item in trans.Itens)
                        {
                            HistoryAnimal historyAnimal = new HistoryAnimal();
                            AnimalStatus animalStatus = new AnimalStatus();

                            using (var cmd = connection.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();

                                sql.AppendLine("INSERT INTO public.\"ItemTransaction\" ");
                                sql.AppendLine("           (\"TransactionsId\" ");
                                sql.AppendLine("           ,\"AnimalId\" ");
                                sql.AppendLine("           ,\"Value\" ");
                                sql.AppendLine(") VALUES ");
                                sql.AppendLine("           (@TransactionsId ");
                                sql.AppendLine("           ,@AnimalId ");
                                sql.AppendLine("           ,@Value ); ");
                                sql.AppendLine("SELECT LASTVAL(); ");

                                cmd.CommandText = sql.ToString();

                                // TransactionId is written back onto the caller's item, so the
                                // returned object carries the link without a reload.
                                item.TransactionId = trans.Id;

                                cmd.Parameters.AddWithValue("TransactionsId", trans.Id);
                                cmd.Parameters.AddWithValue("AnimalId", item.AnimalId);
                                cmd.Parameters.AddWithValue("Value", NpgsqlDbType.Numeric).Value = item.Value;

                                // This follows the same lastval pattern as the header. The new
                                // item id is read from the SELECT that follows the INSERT.
                                item.Id = (long)cmd.ExecuteScalar();
                            }

                            using (var cmd = connection.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("UPDATE public.\"Animal\" ");
                                // getanimalstatusidbyname is a database function. It is called
                                // twice with the same name: once to set the animal's status, and
                                // once to return that status id for the history rows. The name is
                                // the enum member's name lowercased, so a member named FooBar is
                                // sent as foobar.
                                sql.AppendLine("SET \"AnimalStatusId\" = (select getanimalstatusidbyname(@StatusName) ");
                                sql.AppendLine(") WHERE \"Id\" = @Id; ");
                                sql.AppendLine("SELECT getanimalstatusidbyname(@StatusName); ");

                                cmd.CommandText = sql.ToString();

                                cmd.Parameters.AddWithValue("StatusName", trans.AnimalStatus.ToString().ToLower());
                                cmd.Parameters.AddWithValue("Id", item.AnimalId);

                                animalStatus.Id = (long)cmd.ExecuteScalar();
                            }

                            // The HistoryAnimal row ties this animal, and the status id just read,
                            // to the History row shared by the whole call.
                            historyAnimal.HistoryId = history.HistoryId;
                            historyAnimal.Animal = new Animal
                            {
                                Id = item.AnimalId,
                                AnimalStatus = animalStatus
                            };
                            historyAnimal = _historyAnimalRepository.CreateCommand(historyAnimal, connection);

                            ((HistoryAnimal)history).HistoryAnimalId = historyAnimal.HistoryAnimalId;

                            // The shared history's HistoryAnimalId was just overwritten with this
                            // item's value, so the status row built here links to this item's
                            // HistoryAnimal. After the loop, the shared History object carries the
                            // last item's id.
                            var historyAnimalStatus = new HistoryAnimalStatus
                            {
                                Animal = historyAnimal.Animal,
                                History = history
                            };

                            // Its return value is not used, because nothing later in the method
                            // needs the id of the status history row.
                            _historyAnimalStatusRepository.CreateCommand(historyAnimalStatus, connection);
                        }

                        // Commit runs only after every item has succeeded. A PostgresException at
                        // any earlier step skips it and goes to the rollback below.
                        pgtrans.Commit();
                    }
                    catch (PostgresException ex)
                    {
                        // The exception is wrapped, so callers see a RepositoryException with the
                        // Postgres error as its InnerException. Exceptions of other types, such as
                        // a failed cast of an id, skip this handler and leave unwrapped. The using
                        // block still disposes the uncommitted transaction, which rolls it back.
                        pgtrans.Rollback();
                        throw new RepositoryException("Erro ao tentar criar Transaction", ex);
                    }
                    finally
                    {
                        // Runs after Commit, after Rollback, or when an exception escapes, and
                        // always before the using blocks dispose the transaction and connection.
                        CloseResources(connection);
                    }
                }
            }

            _logger.LogDebug("exit: Transaction Create(Transaction trans)");
            _logger.LogDebug("return: [{0}]", trans);
            return trans;
        }

        /// <summary>
        /// Rewrites the header and the optional slaughter sale, then walks trans.Itens and applies
        /// one of three item cases, all inside one database transaction. Type and PropertyId are
        /// not part of the UPDATE, so a transaction's kind and property stay as they were created.
        /// Returns the same object with new items' Id and TransactionId filled in.
        /// </summary>
        public Transaction Update(Transaction trans)
        {
            _logger.LogDebug("enter in: Transaction Update(Transaction trans)");
            _logger.LogDebug("trans: [{0}]", trans);

            using (NpgsqlConnection connection = new NpgsqlConnection(this.GetConnectionString("WorkFlow")))
            {
                connection.Open();

                using (NpgsqlTransaction pgtrans = connection.BeginTransaction())
                {
                    try
                    {
                        using (var cmd = connection.CreateCommand())
                        {
                            StringBuilder sql = new StringBuilder();

                            sql.AppendLine("UPDATE public.\"Transactions\" ");
                            sql.AppendLine("\t\tSET \"CustomerSupplierId\" = @CustomerSupplierId ");
                            sql.AppendLine("\t\t,\"DateTransaction\" = @DateTransaction ");
                            sql.AppendLine("\t\t,\"CurrencyId\" = @CurrencyId ");
                            sql.AppendLine("\t\t,\"TotalValue\" = @TotalValue ");
                            sql.AppendLine("\t\tWHERE \"Id\" = @Id ");

                            // Parameters are bound before CommandText is assigned. Npgsql matches
                            // them by name when the command executes, so this order has no effect.
                            cmd.Parameters.AddWithValue("CustomerSupplierId", trans.CustomerSupplierId);
                            cmd.Parameters.AddWithValue("DateTransaction", NpgsqlDbType.Date).Value = trans.DateTransaction.Date;
                            cmd.Parameters.AddWithValue("CurrencyId", trans.CurrencyId);
                            cmd.Parameters.AddWithValue("TotalValue", NpgsqlDbType.Numeric).Value = trans.TotalValue;
                            // The affected-row count from ExecuteNonQuery is discarded. An Id that
                            // matches no header is therefore not reported here, and the item
                            // writes below still run with that Id.
                            cmd.Parameters.AddWithValue("Id", trans.Id);
                            cmd.CommandText = sql.ToString();

                            cmd.ExecuteNonQuery();
                        }

                        // Only an existing SlaughterSale row is updated. If the header has none,
                        // this UPDATE matches nothing and no row is inserted. Passing
                        // SlaughterSale as null leaves any stored slaughter data unchanged.
                        if (trans.SlaughterSale != null)
                        {
                            using (var cmd = connection.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("UPDATE public.\"SlaughterSale\" ");
                                sql.AppendLine("       SET \"ValueByAtKg\" = @ValueByAtKg ");
                                sql.AppendLine("           ,\"CarcassYield\" = @CarcassYield ");
                                sql.AppendLine("           ,\"TotalWeight\" = @TotalWeight ");
                                sql.AppendLine("       WHERE \"TransactionId\" = @TransactionId ");

                                cmd.CommandText = sql.ToString();

                                cmd.Parameters.AddWithValue("TransactionId", trans.Id);
                                cmd.Parameters.AddWithValue("ValueByAtKg", trans.SlaughterSale.ValueByAtKg);
                                cmd.Parameters.AddWithValue("CarcassYield", trans.SlaughterSale.CarcassYield);
                                // Same rule as in Create: a TotalWeight of zero or less clears the
                                // stored weight to NULL.
                                if (trans.SlaughterSale.TotalWeight > 0)
                                {
                                    cmd.Parameters.AddWithValue("TotalWeight", trans.SlaughterSale.TotalWeight);
                                }
                                else
                                {
                                    cmd.Parameters.AddWithValue("TotalWeight", DBNull.Value);
                                }
                                cmd.ExecuteNonQuery();
                            }

                        }

                        // Each item falls into one case. An item with Id > 0 and ForDeletion is
                        // deactivated and sold stays true. An item with Id > 0 otherwise has its
                        // Value updated, sold becomes false, and nothing else happens. An item
                        // with Id <= 0 is inserted and sold stays true. Example: items with Ids 7
                        // (kept), 8 (ForDeletion) and 0 (new) give one value update, one
                        // deactivation plus a status reset, and one insert plus a status set from
                        // trans.AnimalStatus.
                        foreach (var item in trans.Itens)
                        {
                            AnimalStatus animalStatus = new AnimalStatus();
                            // Starts true, so deleted items and newly added items both reach the
                            // status and history block below. Only the keep-and-update branch
                            // clears it.
                            bool sold = true;

                            using (var cmd = connection.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();

                                if (item.Id > 0)
                                {
                                    if (item.ForDeletion)
                                    {
                                        // Deletion here is soft: the ItemTransaction row stays,
                                        // with Active set to false. The item query in GetById and
                                        // the animal-count subqueries all filter on Active = true,
                                        // so the row drops out of them.
                                        sql.AppendLine("UPDATE public.\"ItemTransaction\" SET \"Active\" = false ");
                                        sql.AppendLine("WHERE \"Id\" = @Id ");

                                    }
                                    else
                                    {

                                        sql.AppendLine("UPDATE public.\"ItemTransaction\" SET \"Value\" = @Value ");
                                        sql.AppendLine("WHERE \"Id\" = @Id ");

                                        cmd.Parameters.AddWithValue("Value", NpgsqlDbType.Numeric).Value = item.Value;
                                        sold = false;

                                    }

                                    // Both existing-item branches share the Id parameter. The
                                    // insert branch below binds its own three parameters instead.
                                    cmd.Parameters.AddWithValue("Id", item.Id);

                                }
                                else
                                {

                                    sql.AppendLine("INSERT INTO public.\"ItemTransaction\" ");
                                    sql.AppendLine("           (\"TransactionsId\" ");
                                    sql.AppendLine("           ,\"AnimalId\" ");
                                    sql.AppendLine("           ,\"Value\" ");
                                    sql.AppendLine(") VALUES ");
                                    sql.AppendLine("           (@TransactionsId ");
                                    sql.AppendLine("           ,@AnimalId ");
                                    sql.AppendLine("           ,@Value ); ");
                                    // The new item id comes back through LASTVAL, as in Create.
                                    sql.AppendLine("SELECT LASTVAL(); ");

                                    cmd.Parameters.AddWithValue("TransactionsId", trans.Id);
                                    cmd.Parameters.AddWithValue("AnimalId", item.AnimalId);
                                    cmd.Parameters.AddWithValue("Value", NpgsqlDbType.Numeric).Value = item.Value;

                                }

                                cmd.CommandText = sql.ToString();

                                // Set on every item, existing or new, so all returned items
                                // reference trans.Id.
                                item.TransactionId = trans.Id;

                                // The branch is chosen before item.Id changes. Existing items
                                // execute without reading a result, while inserts take their new
                                // Id from the scalar. The status steps that follow depend on
                                // ForDeletion, sold and AnimalId, not on Id.
                                if (item.Id > 0)
                                {
                                    cmd.ExecuteNonQuery();
                                }
                                else
                                {
                                    item.Id = (long)cmd.ExecuteScalar();
                                }
                            }

                            // ForDeletion is checked here regardless of Id. A new item that also
                            // has ForDeletion set is first inserted as an active row, then takes
                            // this branch rather than the status-by-name branch.
                            if (item.ForDeletion)
                            {
                                using (var cmd = connection.CreateCommand())
                                {
                                    StringBuilder sql = new StringBuilder();
                                    sql.AppendLine("UPDATE public.\"Animal\" ");
                                    // getanimalstatusbyid is a database function, and the animal
                                    // id reaches it as a numeric literal in the SQL text. The
                                    // animal's status becomes whatever the function returns, and
                                    // that id is read back for the history rows.
                                    sql.AppendLine("SET \"AnimalStatusId\" = (select getanimalstatusbyid(" + item.AnimalId.ToString() + ") ");
                                    sql.AppendLine(") WHERE \"Id\" = @Id; ");
                                    sql.AppendLine("SELECT getanimalstatusbyid(" + item.AnimalId.ToString() + "); ");

                                    cmd.CommandText = sql.ToString();

                                    cmd.Parameters.AddWithValue("Id", item.AnimalId);

                                    animalStatus.Id = (long)cmd.ExecuteScalar();
                                }
                            }
                            else if (sold)
                            {
                                // New items get the same status-by-name update as in Create, using
                                // trans.AnimalStatus lowercased.
                                using (var cmd = connection.CreateCommand())
                                {
                                    StringBuilder sql = new StringBuilder();
                                    sql.AppendLine("UPDATE public.\"Animal\" ");
                                    sql.AppendLine("SET \"AnimalStatusId\" = (select getanimalstatusidbyname(@StatusName) ");
                                    sql.AppendLine(") WHERE \"Id\" = @Id; ");
                                    sql.AppendLine("SELECT getanimalstatusidbyname(@StatusName); ");

                                    cmd.CommandText = sql.ToString();

                                    cmd.Parameters.AddWithValue("StatusName", trans.AnimalStatus.ToString().ToLower());
                                    cmd.Parameters.AddWithValue("Id", item.AnimalId);

                                    animalStatus.Id = (long)cmd.ExecuteScalar();
                                }
                            }

                            // Only deleted items and new items reach this block. A kept item's
                            // history is left alone.
                            if (sold)
                            {
                                long currentHistory = 0;

                                // One of the two status updates has already run at this point, so
                                // animalStatus.Id is 0 only when its function returned 0. In that
                                // case the current history row is looked up by the
                                // trans.AnimalStatus name instead of by id.
                                if (animalStatus.Id == 0)
                                {
                                    currentHistory = _historyAnimalStatusRepository.GetCurrentIdByName(trans.AnimalStatus, item.AnimalId, connection);
                                }
                                else
                                {
                                    currentHistory = _historyAnimalStatusRepository.GetCurrentId(animalStatus.Id, item.AnimalId, connection);
                                }

                                // A result of 0 means no current status history row was found for
                                // this animal, so a full History, HistoryAnimal and
                                // HistoryAnimalStatus chain is created, as in Create. Unlike
                                // Create, each such item gets its own History row. Any other value
                                // is the id of an existing row and is handed to UpdateCommand
                                // instead.
                                if (currentHistory == 0)
                                {
                                    History history = new HistoryAnimal
                                    {
                                        CreatedDateTime = DateTime.Now,
                                        HistoryType = HistoryTypeEnum.Status,
                                        InputType = InputTypeEnum.Animal,
                                        User = new User { Id = trans.UserId }
                                    };
                                    history = _historyRepository.CreateCommand(history, connection);

                                    HistoryAnimal historyAnimal = new HistoryAnimal()
                                    {
                                        HistoryId = history.HistoryId,
                                        Animal = new Animal
                                        {
                                            Id = item.AnimalId,
                                            AnimalStatus = animalStatus
                                        }
                                    };

                                    // The returned HistoryAnimalId is copied onto the parent
                                    // history before the status row is written. This is the same
                                    // order Create needs.
                                    historyAnimal = _historyAnimalRepository.CreateCommand(historyAnimal, connection);

                                    ((HistoryAnimal)history).HistoryAnimalId = historyAnimal.HistoryAnimalId;

                                    var historyAnimalStatus = new HistoryAnimalStatus
                                    {
                                        Animal = historyAnimal.Animal,
                                        History = history
                                    };

                                    _historyAnimalStatusRepository.CreateCommand(historyAnimalStatus, connection);
                                }
                                else
                                {
                                    _historyAnimalStatusRepository.UpdateCommand(currentHistory, connection);
                                }
                            }
                        }

                        // Commit runs only after every item's writes and history calls have
                        // succeeded on this connection.
                        pgtrans.Commit();
                    }
                    catch (PostgresException ex)
                    {
                        // Same handling as in Create: only a PostgresException is rolled back
                        // explicitly and wrapped. Other exceptions leave unwrapped, and the
                        // transaction is rolled back on dispose.
                        pgtrans.Rollback();
                        throw new RepositoryException("Erro ao tentar atualizar Transaction", ex);
                    }
                    finally
                    {
                        CloseResources(connection);
                    }
                }
            }

            _logger.LogDebug("exit: Transaction Update(Transaction trans)");
            _logger.LogDebug("return: [{0}]", trans);
            return trans;
        }

        /// <summary>
        /// Performs a soft delete: only the header's Active flag is cleared. There is no database
        /// transaction, and the items, slaughter sale and animal statuses are not changed. An id
        /// that matches no row, or one that is already inactive, completes without error. Because
        /// every read method filters on Active = true, the transaction disappears from all of them.
        /// </summary>
        public void Delete(long id)
        {
            _logger.LogDebug("enter in: void Delete(long id)");
            _logger.LogDebug("id: [{0}]", id);

            using (NpgsqlConnection connection = new NpgsqlConnection(this.GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (var cmd = connection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();

                        sql.AppendLine("UPDATE public.\"Transactions\" SET \"Active\" = false WHERE \"Id\" = @id");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("id", id);

                        // ExecuteScalar's result is ignored. An UPDATE returns no rows, so this
                        // behaves like ExecuteNonQuery without exposing the affected-row count.
                        cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar deletar Transaction", ex);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            _logger.LogDebug("exit: void Delete(long id)");
        }

        /// <summary>
        /// Loads one active transaction of the given property together with its active items, or
        /// returns null when none matches. An id that belongs to another property therefore reads
        /// as missing. userId appears in no query; it is only copied onto the result.
        /// </summary>
        public Transaction GetById(long id, long propertyId, long userId)
        {
            _logger.LogDebug("enter in: Transaction GetById(long id)");
            _logger.LogDebug("id: [{0}]", id);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("userId: [{0}]", userId);

            Transaction transaction = null;
            using (NpgsqlConnection connection = new NpgsqlConnection(this.GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (var cmd = connection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();

                        sql.AppendLine("SELECT tr.\"DateTransaction\", cs.\"Id\" as \"CustomerId\", cu.\"Code\" as \"CurrencyCode\",        tr.\"TotalValue\", cu.\"Locale\", s.\"Id\" as \"SlaughterId\", s.\"ValueByAtKg\",        s.\"CarcassYield\", s.\"TotalWeight\" ");
                        sql.AppendLine("FROM \"Transactions\" tr ");
                        sql.AppendLine("INNER JOIN \"Currency\" cu ON tr.\"CurrencyId\" = cu.\"Id\" ");
                        sql.AppendLine("INNER JOIN \"CustomerSupplier\" cs ON tr.\"CustomerSupplierId\" = cs.\"Id\" ");
                        sql.AppendLine("LEFT JOIN \"SlaughterSale\" s ON s.\"TransactionId\" = tr.\"Id\" ");
                        // The PropertyId condition scopes the lookup to one property, and Active =
                        // true hides soft-deleted headers.
                        sql.AppendLine("WHERE\ttr.\"Active\" = true AND tr.\"Id\" = @Id AND tr.\"PropertyId\" = @PropertyId");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("Id", id);
                        cmd.Parameters.AddWithValue("PropertyId", propertyId);

                        // The LEFT JOIN can return more than one row if several SlaughterSale rows
                        // share the TransactionId. Only the first row read is used in any case.
                        NpgsqlDataReader rs = cmd.ExecuteReader(System.Data.CommandBehavior.Default);

                        if (rs.Read())
                        {
                            // Values pass through ToString and then Parse. DateTransaction and
                            // TotalValue therefore rely on the current culture formatting and
                            // parsing them consistently.
                            transaction = new Transaction
                            {
                                CurrencyCode = rs["CurrencyCode"].ToString(),
                                CustomerSupplierId = Int64.Parse(rs["CustomerId"].ToString()),
                                PropertyId = propertyId,
                                LanguageCode = rs["Locale"].ToString(),
                                TotalValue = Decimal.Parse(rs["TotalValue"].ToString()),
                                UserId = userId,
                                DateTransaction = DateTime.Parse(rs["DateTransaction"].ToString())
                            };

                            // DBNull.ToString() gives an empty string. An empty SlaughterId means
                            // the LEFT JOIN found no slaughter sale, and SlaughterSale stays null.
                            if (!string.IsNullOrEmpty(rs["SlaughterId"].ToString()))
                            {
                                transaction.SlaughterSale = new SlaughterSale
                                {
                                    Id = long.Parse(rs["SlaughterId"].ToString()),
                                    CarcassYield = Convert.ToInt16(rs["CarcassYield"].ToString()),
                                    ValueByAtKg = decimal.Parse(rs["ValueByAtKg"].ToString())
                                };

                                // TotalWeight is stored as NULL when it was zero or less at write
                                // time. It is set only when a value is present; otherwise it keeps
                                // its default.
                                if (!string.IsNullOrEmpty(rs["TotalWeight"].ToString()))
                                {
                                    transaction.SlaughterSale.TotalWeight = int.Parse(rs["TotalWeight"].ToString());
                                }
                            }
                        }

                        // The reader is closed before the items query because one Npgsql
                        // connection cannot run a second command while a reader on it is still
                        // open.
                        rs.Close();
                    }

                    // Items are read only when the header was found. A missing or inactive header
                    // returns null without running the second query.
                    if (transaction != null) {
                        using (var cmd = connection.CreateCommand())
                        {
                            StringBuilder sql = new StringBuilder();
                            // Joins each active item of the requested transaction id to its
                            // animal, with optional subspecies and pelage. The filter uses the id
                            // argument, not a value read from the header row.
                            sql.AppendLine("SELECT it.\"Value\", it.\"Id\", a.\"NickName\", a.\"Gender\", a.\"Code\", s.\"Name\" AS \"Subespecie\", p.\"Name\" AS \"Pelage\", a.\"Id\" AS \"AnimalId\", a. \"Weight\" FROM \"ItemTransaction\" it, \"Animal\" a LEFT JOIN \"SubSpecies\" s ON a.\"SubSpeciesId\" = s.\"Id\" LEFT JOIN \"Pelage\" p ON a.\"PelageId\" = p.\"Id\" WHERE \"TransactionsId\" = @TransactionId AND it.\"AnimalId\" = a.\"Id\" AND it.\"Active\" = true");

                            cmd.CommandText = sql.ToString();

                            cmd.Parameters.AddWithValue("TransactionId", id);

                            NpgsqlDataReader rs = cmd.ExecuteReader(System.Data.CommandBehavior.Default);

                            List<ItemTransaction> list = new List<ItemTransaction>();
                            ItemTransaction itemTransaction = null;

                            while (rs.Read())
                            {
                                // Each item copies the header's Locale as its LanguageCode, which
                                // the header itself took from the joined currency row.
                                itemTransaction = new ItemTransaction
                                {
                                    Id = Int64.Parse(rs["Id"].ToString()),
                                    LanguageCode = transaction.LanguageCode,
                                    Value = Decimal.Parse(rs["Value"].ToString()),
                                    AnimalId = Int64.Parse(rs["AnimalId"].ToString())
                                };

                                // Enum.Parse accepts the Gender text as either a member name or
                                // its number. A NULL gender becomes an empty string and throws an
                                // ArgumentException, which the PostgresException handler does not
                                // catch.
                                GenderEnum gender = (GenderEnum)Enum.Parse(typeof(GenderEnum), rs["Gender"].ToString());

                                // AnimalDescription is assembled piece by piece. Example: Code
                                // A12, nickname Star, subspecies S, pelage P and a male animal
                                // give "A12 - Star (S - <translated P> - <translated
                                // gender.male>)".
                                itemTransaction.AnimalDescription = rs["Code"].ToString();

                                if (!string.IsNullOrEmpty(rs["NickName"].ToString()))
                                {
                                    itemTransaction.AnimalDescription += " - " + rs["NickName"].ToString();
                                }
                                if (!string.IsNullOrEmpty(rs["Subespecie"].ToString()))
                                {
                                     itemTransaction.AnimalDescription += " (" + rs["Subespecie"].ToString();
                                }
                                if (!string.IsNullOrEmpty(rs["Pelage"].ToString()))
                                {
                                     itemTransaction.AnimalDescription += " - " + _localizer[rs["Pelage"].ToString()];
                                }
                                // Weight is read here but is not part of the description. A NULL
                                // weight leaves it at its default.
                                if (!string.IsNullOrEmpty(rs["Weight"].ToString()))
                                {
                                    itemTransaction.Weight = Double.Parse(rs["Weight"].ToString());
                                }

                                itemTransaction.AnimalDescription += " - ";

                                // A Gender that is neither Male nor Female adds no label after the
                                // separator.
                                if (gender == GenderEnum.Male)
                                {
                                    itemTransaction.AnimalDescription += _localizer["gender.male"];
                                }
                                else if (gender == GenderEnum.Female)
                                {
                                    itemTransaction.AnimalDescription += _localizer["gender.female"];
                                }

                                itemTransaction.AnimalDescription += ")";

                                list.Add(itemTransaction);
                            }

                            // Set even when no active items exist, so a found transaction always
                            // has an Itens list, possibly empty.
                            transaction.Itens = list;
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    // Only Postgres errors are wrapped. Parse and enum failures from the mapping
                    // above propagate unchanged.
                    throw new RepositoryException("Erro ao tentar listar Transaction", ex);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            _logger.LogDebug("exit: Transaction GetById(long id, long propertyId, long userId)");
            _logger.LogDebug("return: [{0}]", transaction);

            return transaction;
        }

        /// <summary>
        /// Returns one page of a property's active transactions whose currency name or customer
        /// name contains search, ignoring case, numbered by ascending transaction Id. Every row
        /// also carries the total match count, so callers can page without a separate count query.
        /// </summary>
        public ICollection<Transaction> List(string search, int limit, long offset, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Transaction> List(string search, int limit, long offset, long propertyId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            var connectionString = this.GetConnectionString("WorkFlow");

            ICollection<Transaction> list = null;

            using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
            {
                try
                {
                    connection.Open();

                    using (var cmd = connection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();

                        // The CTE numbers every match by Id. The outer query cross joins a one-row
                        // subquery holding the highest Number, which equals the match count.
                        // Example: 45 matches with limit 10 and offset 20 return Numbers 21 to 30,
                        // each with TotalRows 45. When nothing matches, no rows come back, so no
                        // count is returned either.
                        sql.AppendLine("WITH CTE AS ( ");
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("    tr.\"Id\",  ");
                        sql.AppendLine("    tr.\"DateTransaction\", ");
                        sql.AppendLine("    cs.\"Name\" as \"Customer\", ");
                        sql.AppendLine("\t cur.\"Name\" as \"Currency\",  ");
                        sql.AppendLine("\t tr.\"TotalValue\", ");
                        sql.AppendLine("\t tr.\"Type\", ");
                        sql.AppendLine("\t cur.\"Locale\", ");
                        sql.AppendLine("    s.\"Id\" AS \"SlaughterSaleId\" ");
                        sql.AppendLine("\t,ROW_NUMBER() OVER(ORDER BY tr.\"Id\" ASC) AS Number ");
                        sql.AppendLine("FROM \"Transactions\" tr ");
                        sql.AppendLine("INNER JOIN \"Currency\" cur ON tr.\"CurrencyId\" = cur.\"Id\" ");
                        sql.AppendLine("INNER JOIN \"CustomerSupplier\" cs ON tr.\"CustomerSupplierId\" = cs.\"Id\" ");
                        sql.AppendLine("LEFT JOIN \"SlaughterSale\" s ON tr.\"Id\" = s.\"TransactionId\" ");
                        sql.AppendLine("WHERE (LOWER(cur.\"Name\") LIKE LOWER(@search) ");
                        sql.AppendLine("       OR LOWER(cs.\"Name\") LIKE LOWER(@search)) AND ");
                        // These two conditions repeat the JOIN conditions and do not narrow the
                        // result further.
                        sql.AppendLine("      tr.\"CurrencyId\" = cur.\"Id\" AND ");
                        sql.AppendLine("      tr.\"CustomerSupplierId\" = cs.\"Id\" AND ");
                        sql.AppendLine("      tr.\"Active\" = true AND ");
                        sql.AppendLine("      tr.\"PropertyId\" = @propertyId ");
                        // Grouping by every selected column collapses exact duplicate rows
                        // produced by the joins.
                        sql.AppendLine("GROUP BY ");
                        sql.AppendLine("\ttr.\"Id\", tr.\"DateTransaction\", cs.\"Name\", cur.\"Name\" ");
                        sql.AppendLine("\t,tr.\"TotalValue\", tr.\"Type\", cur.\"Locale\", s.\"Id\" ");
                        sql.AppendLine(") ");
                        sql.AppendLine("SELECT * FROM CTE, ");
                        sql.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        sql.AppendLine("ORDER BY Number ASC ");
                        sql.AppendLine("LIMIT @limit OFFSET @offset ");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("limit", limit);
                        cmd.Parameters.AddWithValue("offset", offset);
                        // The search text is wrapped in % on both sides for a contains match, with
                        // ValidateSearch's result placed between them.
                        cmd.Parameters.AddWithValue("search", $"%{ValidateSearch(search)}%");
                        cmd.Parameters.AddWithValue("propertyId", propertyId);

                        NpgsqlDataReader rs = cmd.ExecuteReader(System.Data.CommandBehavior.Default);

                        list = new List<Transaction>();
                        Transaction trans = null;

                        while (rs.Read())
                        {
                            trans = new Transaction
                            {
                                CurrencyName = rs["Currency"].ToString(),
                                CustomerName = rs["Customer"].ToString(),
                                DateTransaction = Convert.ToDateTime(rs["DateTransaction"]),
                                Id = Int64.Parse(rs["Id"].ToString()),
                                TotalValue = Convert.ToDecimal(rs["TotalValue"].ToString()),
                                LanguageCode = rs["Locale"].ToString(),
                                Active = true
                            };
                            // Type code 2 is derived, not stored. Any transaction with a
                            // SlaughterSale row reports 2, and all others report their stored
                            // Type.
                            if (!string.IsNullOrEmpty(rs["SlaughterSaleId"].ToString()))
                            {
                                trans.TypeCode = 2;
                            }
                            else
                            {
                                trans.TypeCode = Convert.ToInt16(rs["Type"].ToString());
                            }

                            // Count holds the same value on every row: the total match count, not
                            // the size of this page.
                            trans.Count = Convert.ToInt64(rs["TotalRows"].ToString());
                            list.Add(trans);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Transaction", ex);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            _logger.LogDebug("exit: ICollection<Transaction> List(string search, int limit, long offset, long propertyId)");
            _logger.LogDebug("return: [{0}]", list);

            return list;
        }

        /// <summary>
        /// Counts the active transactions of the given Type on a property, grouped by customer or
        /// supplier and ordered by name. COUNT(c.Id) counts joined transaction rows, so a customer
        /// with three matching transactions gets Qtd 3. Customers with none are absent. type is
        /// compared with the stored Type directly, so slaughter sales, stored with Type 1, count
        /// under 1.
        /// </summary>
        public ICollection<TransactionIndicator> GetCustomerSupplierProportion(long propertyId, int type)
        {
            ICollection<TransactionIndicator> transactionProportions = new List<TransactionIndicator>();

            _logger.LogDebug("enter in: ICollection<TransactionIndicator> GetCustomerProportion(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            using (NpgsqlConnection connection = new NpgsqlConnection(this.GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (var cmd = connection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();

                        sql.AppendLine("SELECT ");
                        sql.AppendLine("   c.\"Id\" ");
                        sql.AppendLine("\t,c.\"Name\" ");
                        sql.AppendLine("   ,COUNT(c.\"Id\") AS CountCustomers ");
                        sql.AppendLine("FROM public.\"Transactions\" t ");
                        sql.AppendLine("INNER JOIN public.\"CustomerSupplier\" c ");
                        sql.AppendLine("   ON c.\"Id\" = t.\"CustomerSupplierId\"  ");
                        sql.AppendLine("WHERE t.\"PropertyId\" = @propertyId AND t.\"Active\" = true ");
                        sql.AppendLine("AND t.\"Type\" = @type ");
                        sql.AppendLine("GROUP BY c.\"Id\"  ");
                        sql.AppendLine("        ,c.\"Name\"  ");
                        sql.AppendLine("ORDER BY c.\"Name\" ASC");

                        cmd.Parameters.AddWithValue("propertyId", propertyId);
                        cmd.Parameters.AddWithValue("type", type);
                        cmd.CommandText = sql.ToString();

                        NpgsqlDataReader rs = cmd.ExecuteReader(System.Data.CommandBehavior.Default);

                        TransactionIndicator transactionProportion = null;

                        while (rs.Read())
                        {
                            // Names pass through the localizer. By the IStringLocalizer
                            // convention, a name with no translation comes back as the key text
                            // itself.
                            transactionProportion = new TransactionIndicator
                            {
                                Qtd = Int32.Parse(rs["CountCustomers"].ToString()),
                                CustomerSupplier = new CustomerSupplier
                                {
                                    Id = String.IsNullOrEmpty(rs["Id"].ToString()) ? 0 : Convert.ToInt32(rs["Id"].ToString()),
                                    Name = _localizer[String.IsNullOrEmpty(rs["Name"].ToString()) ? null : rs["Name"].ToString()]
                                }
                            };

                            transactionProportions.Add(transactionProportion);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Unlike the create, update and list methods, this handler catches any
                    // exception, including parse failures, and wraps it in RepositoryException.
                    throw new RepositoryException("Erro pra obter a quantidade de clientes que realizaram negócios com a propriedade", ex);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            _logger.LogDebug("exit: ICollection<TransactionIndicator> GetCustomerProportion(long propertyId)");
            _logger.LogDebug("return: [{0}]", transactionProportions);

            return transactionProportions;
        }

        /// <summary>
        /// Lists each active transaction of a property dated from beginDateTime up to the current
        /// database timestamp, oldest first, with its count of active items. BETWEEN includes both
        /// ends of the range.
        /// </summary>
        public ICollection<TransactionIndicator> GetAnimalsTraded(long propertyId, DateTime beginDateTime)
        {
            ICollection<TransactionIndicator> transactionIndicators = new List<TransactionIndicator>();

            _logger.LogDebug("enter in: ICollection<TransactionIndicator> GetAnimalsTraded(long propertyId, DateTime beginDateTime)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("beginDateTime: [{0}]", beginDateTime);

            using (NpgsqlConnection connection = new NpgsqlConnection(this.GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (var cmd = connection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();

                        sql.AppendLine("SELECT ");
                        sql.AppendLine("\tt.\"DateTransaction\" ");
                        sql.AppendLine("\t,t.\"Type\" ");
                        sql.AppendLine("   ,s.\"Id\" AS \"SlaughterSaleId\" ");
                        // The correlated subquery counts only active items, so items soft-deleted
                        // by Update are excluded. A transaction with no active items gets 0.
                        sql.AppendLine("   ,(SELECT COUNT(it.\"Id\") FROM public.\"ItemTransaction\" it WHERE it.\"TransactionsId\" = t.\"Id\" AND it.\"Active\" = true ) as CountAnimals ");
                        sql.AppendLine("FROM public.\"Transactions\" t ");
                        sql.AppendLine("LEFT JOIN \"SlaughterSale\" s ");
                        sql.AppendLine("   ON t.\"Id\" = s.\"TransactionId\" ");
                        sql.AppendLine("WHERE t.\"PropertyId\" = @propertyId AND t.\"Active\" = true ");
                        sql.AppendLine("AND  t.\"DateTransaction\" BETWEEN @beginDate AND current_timestamp ");
                        sql.AppendLine("ORDER BY t.\"DateTransaction\" ASC");

                        cmd.Parameters.AddWithValue("propertyId", propertyId);
                        cmd.Parameters.AddWithValue("beginDate", beginDateTime);
                        cmd.CommandText = sql.ToString();

                        NpgsqlDataReader rs = cmd.ExecuteReader(System.Data.CommandBehavior.Default);

                        TransactionIndicator transactionIndicator = null;
                        while (rs.Read())
                        {
                            // Set to 0 when the LEFT JOIN found no slaughter sale. The Int32
                            // conversion throws for ids above Int32.MaxValue, and the catch-all
                            // handler then wraps that error.
                            long slaugthterId = String.IsNullOrEmpty(rs["SlaughterSaleId"].ToString()) ? 0 : Convert.ToInt32(rs["SlaughterSaleId"].ToString());

                            transactionIndicator = new TransactionIndicator
                            {
                                Qtd = Int32.Parse(rs["CountAnimals"].ToString()),
                                DateTime = DateTime.Parse(rs["DateTransaction"].ToString()),
                                TypeCode = Convert.ToInt32(rs["Type"].ToString())
                            };
                            // Uses the same derived type code as List: a slaughter sale reports 2
                            // whatever its stored Type.
                            if (slaugthterId > 0)
                            {
                                transactionIndicator.TypeCode = 2;
                            }
                            // Month and Year are copied out of the parsed date, so each indicator
                            // carries them as separate numbers.
                            transactionIndicator.Month = transactionIndicator.DateTime.Month;
                            transactionIndicator.Year = transactionIndicator.DateTime.Year;

                            transactionIndicators.Add(transactionIndicator);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new RepositoryException("Erro ao obter a quantidade animais de cada negociação", ex);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            _logger.LogDebug("exit: ICollection<TransactionIndicator> GetAnimalsTraded(long propertyId)");
            _logger.LogDebug("return: [{0}]", transactionIndicators);

            return transactionIndicators;
        }

        /// <summary>
        /// Selects rows and maps types the same way as GetAnimalsTraded, but only for one currency.
        /// It returns each transaction's TotalValue instead of an animal count. Filtering by
        /// currency keeps values in different currencies out of the same list.
        /// </summary>
        public ICollection<TransactionIndicator> GetTradingValues(long propertyId, long currencyId, DateTime beginDateTime)
        {
            ICollection<TransactionIndicator> transactionIndicators = new List<TransactionIndicator>();

            _logger.LogDebug("enter in: ICollection<TransactionIndicator> GetTradingValues(long propertyId, long currencyId, DateTime beginDateTime)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("currencyId: [{0}]", currencyId);
            _logger.LogDebug("beginDateTime: [{0}]", beginDateTime);

            using (NpgsqlConnection connection = new NpgsqlConnection(this.GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (var cmd = connection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();

                        sql.AppendLine("SELECT ");
                        sql.AppendLine("\tt.\"DateTransaction\" ");
                        sql.AppendLine("\t,t.\"Type\" ");
                        sql.AppendLine("   ,t.\"TotalValue\" ");
                        sql.AppendLine("   ,s.\"Id\" AS \"SlaughterSaleId\" ");
                        sql.AppendLine("FROM public.\"Transactions\" t ");
                        sql.AppendLine("LEFT JOIN \"SlaughterSale\" s ");
                        sql.AppendLine("   ON t.\"Id\" = s.\"TransactionId\" ");
                        sql.AppendLine("WHERE t.\"PropertyId\" = @propertyId AND t.\"CurrencyId\" = @currencyId AND t.\"Active\" = true ");
                        sql.AppendLine("AND  t.\"DateTransaction\" BETWEEN @beginDate AND current_timestamp ");
                        sql.AppendLine("ORDER BY t.\"DateTransaction\" ASC");

                        cmd.Parameters.AddWithValue("propertyId", propertyId);
                        cmd.Parameters.AddWithValue("currencyId", currencyId);
                        cmd.Parameters.AddWithValue("beginDate", beginDateTime);
                        cmd.CommandText = sql.ToString();

                        NpgsqlDataReader rs = cmd.ExecuteReader(System.Data.CommandBehavior.Default);

                        TransactionIndicator transactionIndicator = null;
                        while (rs.Read())
                        {
                            long slaugthterId = String.IsNullOrEmpty(rs["SlaughterSaleId"].ToString()) ? 0 : Convert.ToInt32(rs["SlaughterSaleId"].ToString());

                            // TotalValue is parsed from text with decimal.Parse, so it relies on
                            // the current culture reading the value as ToString wrote it.
                            transactionIndicator = new TransactionIndicator
                            {
                                TotalValue = decimal.Parse(rs["TotalValue"].ToString()),
                                DateTime = DateTime.Parse(rs["DateTransaction"].ToString()),
                                TypeCode = Convert.ToInt32(rs["Type"].ToString())
                            };
                            if (slaugthterId > 0)
                            {
                                transactionIndicator.TypeCode = 2;
                            }

                            transactionIndicator.Month = transactionIndicator.DateTime.Month;
                            transactionIndicator.Year = transactionIndicator.DateTime.Year;

                            transactionIndicators.Add(transactionIndicator);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new RepositoryException("Erro ao obter os valores obtidos por cada negociação", ex);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            _logger.LogDebug("exit: ICollection<TransactionIndicator> GetTradingValues(long propertyId, DateTime beginDateTime)");
            _logger.LogDebug("return: [{0}]", transactionIndicators);

            return transactionIndicators;
        }

        /// <summary>
        /// Returns one page of the active transactions of filter.PropertyId in one trading
        /// category, with optional customer and date-range filters. Each row carries its active
        /// animal count and the total match count. lenght is the page size and start is the offset.
        /// </summary>
        public ICollection<TransactionReportDTO> Report(TransactionFilterReport filter, int lenght, long start)
        {
            _logger.LogDebug("enter in: ICollection<TransactionReportDTO> Report(TransactionFilterReport filter, int lenght, long start)");
            _logger.LogDebug("filter: [{0}]", filter);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);

            ICollection<TransactionReportDTO> transactions = new List<TransactionReportDTO>();

            using (NpgsqlConnection connection = new NpgsqlConnection(this.GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (var cmd = connection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();

                        sql.AppendLine("WITH CTE AS ( ");
                        sql.AppendLine("SELECT  ");
                        sql.AppendLine("\t    c.\"Name\" ");
                        sql.AppendLine("\t   ,t.\"DateTransaction\" ");
                        sql.AppendLine("\t   ,t.\"Type\" ");
                        sql.AppendLine("\t   ,cur.\"Name\" as \"Currency\" ");
                        sql.AppendLine("\t   ,cur.\"Locale\" ");
                        sql.AppendLine("\t   ,t.\"TotalValue\"  ");
                        // The SlaughterSale column and its join are added only when TradingType >
                        // 0, because category 0 never refers to them.
                        if (filter.TradingType > 0)  {
                            sql.AppendLine("      ,s.\"Id\" AS \"SlaughterSaleId\" ");
                        }
                        sql.AppendLine("\t\t,(SELECT COUNT(it.\"Id\") FROM public.\"ItemTransaction\" it WHERE it.\"TransactionsId\" = t.\"Id\" AND it.\"Active\" = true ) as CountAnimals ");
                        sql.AppendLine("      ,ROW_NUMBER() OVER(ORDER BY t.\"Id\" ASC) AS Number ");
                        sql.AppendLine("FROM public.\"Transactions\" t ");
                        sql.AppendLine("INNER JOIN \"Currency\" cur ");
                        sql.AppendLine("   ON t.\"CurrencyId\" = cur.\"Id\" ");
                        sql.AppendLine("INNER JOIN public.\"CustomerSupplier\" c ");
                        sql.AppendLine("   ON c.\"Id\" = t.\"CustomerSupplierId\"  ");
                        if (filter.TradingType > 0)
                        {
                            sql.AppendLine("LEFT JOIN \"SlaughterSale\" s ");
                            sql.AppendLine("   ON t.\"Id\" = s.\"TransactionId\" ");
                        }
                        sql.AppendLine("WHERE t.\"PropertyId\" = @PropertyId AND t.\"Active\" = true ");
                        // TradingType picks the category. 0 keeps stored Type 0. 1 keeps Type 1
                        // without a slaughter sale. Any other value keeps Type 1 with a slaughter
                        // sale. Example: TradingType 2 lists only slaughter sales.
                        if (filter.TradingType == 0) {
                            sql.AppendLine("AND t.\"Type\" = 0 ");
                        } else if (filter.TradingType == 1) {
                            sql.AppendLine("AND t.\"Type\" = 1 AND s.\"Id\" is null ");
                        } else {
                            sql.AppendLine("AND t.\"Type\" = 1 AND s.\"Id\" is not null ");
                        }
                        // The customer filter applies only with a positive Id. A null
                        // CustomerSupplier, or an Id of 0, lists every customer.
                        if (filter.CustomerSupplier != null && filter.CustomerSupplier.Id > 0) {
                            sql.AppendLine("AND t.\"CustomerSupplierId\" = @CustomerSupplierId ");
                            cmd.Parameters.AddWithValue("CustomerSupplierId", filter.CustomerSupplier.Id);
                        }
                        // PeriodOption 2 bounds the dates; any other value applies no date filter.
                        // Adding one day to EndDate makes the end day inclusive: any time up to
                        // 23:59:59 on EndDate matches, while midnight of the following day does
                        // not.
                        if (filter.PeriodOption == 2) {
                            sql.AppendLine("AND t.\"DateTransaction\" >= @StartDate AND t.\"DateTransaction\" < @EndDate::date + 1  ");
                            cmd.Parameters.AddWithValue("StartDate", NpgsqlDbType.Date).Value = filter.StartDate;
                            cmd.Parameters.AddWithValue("EndDate", NpgsqlDbType.Date).Value = filter.EndDate;
                        }
                        // ROW_NUMBER follows t.Id, not this date order. TotalRows, the highest
                        // Number, is therefore the match count. Example: 12 matches give TotalRows
                        // 12 on every returned row.
                        sql.AppendLine("ORDER BY t.\"DateTransaction\" ASC ");
                        sql.AppendLine(") ");
                        sql.AppendLine("SELECT * FROM CTE, ");
                        sql.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        sql.AppendLine("LIMIT @limit OFFSET @offset ");

                        cmd.CommandText = sql.ToString();

                        // The parameters added conditionally above stay on the command alongside
                        // these. Each of those names appears in the SQL only when its parameter
                        // was added.
                        cmd.Parameters.AddWithValue("PropertyId", filter.PropertyId);
                        cmd.Parameters.AddWithValue("limit", lenght);
                        cmd.Parameters.AddWithValue("offset", start);

                        NpgsqlDataReader rs = cmd.ExecuteReader(System.Data.CommandBehavior.Default);

                        TransactionReportDTO transactionReportDTO = null;

                        while (rs.Read())
                        {
                            // Nullable text columns map through empty-string checks. A missing
                            // TotalRows or CountAnimals gives 0, and a missing customer name gives
                            // null.
                            transactionReportDTO = new TransactionReportDTO
                            {
                                DateTransaction = DateTime.Parse(rs["DateTransaction"].ToString()),
                                Currency = new Currency()
                                {
                                    Name = rs["Currency"].ToString(),
                                    Locale = rs["Locale"].ToString()
                                },
                                TotalValue = Convert.ToDecimal(rs["TotalValue"].ToString()),
                                Count = String.IsNullOrEmpty(rs["TotalRows"].ToString()) ? 0 : Convert.ToInt64(rs["TotalRows"].ToString()),
                                CustomerName = String.IsNullOrEmpty(rs["Name"].ToString()) ? null : rs["Name"].ToString(),
                                TypeCode = Convert.ToInt16(rs["Type"].ToString()),
                                CountAnimals = String.IsNullOrEmpty(rs["CountAnimals"].ToString()) ? 0 : Convert.ToInt32(rs["CountAnimals"].ToString())
                            };
                            // The order of the && matters. SlaughterSaleId is selected only when
                            // TradingType > 0, so reading it first for TradingType 0 would throw
                            // because the column is absent. With TradingType 2 every row has a
                            // slaughter sale, so every row becomes 2.
                            if (filter.TradingType == 2 && !string.IsNullOrEmpty(rs["SlaughterSaleId"].ToString()))
                            {
                                transactionReportDTO.TypeCode = 2;
                            }
                            transactions.Add(transactionReportDTO);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar as transactions para relatório.", ex);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: ICollection<TransactionReportDTO> Report(TransactionFilterReport filter, int lenght, long start)");
            _logger.LogDebug("return: [{0}]", transactions);
            return transactions;
        }

        /// <summary>
        /// Applies the same filters and type mapping as Report, but without paging, row numbering
        /// or a total count. Every match is returned in date order, and Count is never set.
        /// </summary>
        public ICollection<TransactionReportDTO> SimplifiedReport(TransactionFilterReport filter)
        {
            _logger.LogDebug("enter in: ICollection<TransactionReportDTO> Report(TransactionFilterReport filter)");
            _logger.LogDebug("filter: [{0}]", filter);

            ICollection<TransactionReportDTO> transactions = new List<TransactionReportDTO>();

            using (NpgsqlConnection connection = new NpgsqlConnection(this.GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (var cmd = connection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();

                        sql.AppendLine("SELECT  ");
                        sql.AppendLine("\t    c.\"Name\" ");
                        sql.AppendLine("\t   ,t.\"DateTransaction\" ");
                        sql.AppendLine("\t   ,t.\"Type\" ");
                        sql.AppendLine("\t   ,cur.\"Name\" as \"Currency\" ");
                        sql.AppendLine("\t   ,cur.\"Locale\"  ");
                        sql.AppendLine("\t   ,t.\"TotalValue\"  ");
                        if (filter.TradingType > 0) {
                            sql.AppendLine("      ,s.\"Id\" AS \"SlaughterSaleId\" ");
                        }
                        sql.AppendLine("\t,(SELECT COUNT(it.\"Id\") FROM public.\"ItemTransaction\" it WHERE it.\"TransactionsId\" = t.\"Id\" AND it.\"Active\" = true ) as CountAnimals ");
                        sql.AppendLine("FROM public.\"Transactions\" t ");
                        sql.AppendLine("INNER JOIN \"Currency\" cur ");
                        sql.AppendLine("   ON t.\"CurrencyId\" = cur.\"Id\" ");
                        sql.AppendLine("INNER JOIN public.\"CustomerSupplier\" c ");
                        sql.AppendLine("   ON c.\"Id\" = t.\"CustomerSupplierId\"  ");
                        if (filter.TradingType > 0)
                        {
                            sql.AppendLine("LEFT JOIN \"SlaughterSale\" s ");
                            sql.AppendLine("   ON t.\"Id\" = s.\"TransactionId\" ");
                        }
                        sql.AppendLine("WHERE t.\"PropertyId\" = @PropertyId AND t.\"Active\" = true ");
                        if (filter.TradingType == 0) {
                            sql.AppendLine("AND t.\"Type\" = 0 ");
                        } else if (filter.TradingType == 1) {
                            sql.AppendLine("AND t.\"Type\" = 1 AND s.\"Id\" is null ");
                        } else {
                            sql.AppendLine("AND t.\"Type\" = 1 AND s.\"Id\" is not null ");
                        }
                        if (filter.CustomerSupplier != null && filter.CustomerSupplier.Id > 0) {
                            sql.AppendLine("AND t.\"CustomerSupplierId\" = @CustomerSupplierId ");
                            cmd.Parameters.AddWithValue("CustomerSupplierId", filter.CustomerSupplier.Id);
                        }
                        if (filter.PeriodOption == 2) {
                            sql.AppendLine("AND t.\"DateTransaction\" >= @StartDate AND t.\"DateTransaction\" < @EndDate::date + 1  ");
                            cmd.Parameters.AddWithValue("StartDate", NpgsqlDbType.Date).Value = filter.StartDate;
                            cmd.Parameters.AddWithValue("EndDate", NpgsqlDbType.Date).Value = filter.EndDate;
                        }
                        // Here ORDER BY belongs to the outer statement, so rows come back oldest
                        // first.
                        sql.AppendLine("ORDER BY t.\"DateTransaction\" ASC ");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("PropertyId", filter.PropertyId);

                        NpgsqlDataReader rs = cmd.ExecuteReader(System.Data.CommandBehavior.Default);

                        TransactionReportDTO transactionReportDTO = null;

                        while (rs.Read())
                        {
                            transactionReportDTO = new TransactionReportDTO
                            {
                                DateTransaction = DateTime.Parse(rs["DateTransaction"].ToString()),
                                Currency = new Currency()
                                {
                                    Name = rs["Currency"].ToString(),
                                    Locale = rs["Locale"].ToString()
                                },
                                TotalValue = Convert.ToDecimal(rs["TotalValue"].ToString()),
                                CustomerName = String.IsNullOrEmpty(rs["Name"].ToString()) ? null : rs["Name"].ToString(),
                                TypeCode = Convert.ToInt16(rs["Type"].ToString()),
                                CountAnimals = String.IsNullOrEmpty(rs["CountAnimals"].ToString()) ? 0 : Convert.ToInt32(rs["CountAnimals"].ToString())
                            };
                            // The same short-circuit as in Report keeps the optional
                            // SlaughterSaleId column from being read when it was not selected.
                            if (filter.TradingType == 2 && !string.IsNullOrEmpty(rs["SlaughterSaleId"].ToString()))
                            {
                                transactionReportDTO.TypeCode = 2;
                            }
                            transactions.Add(transactionReportDTO);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar as transactions para relatório.", ex);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: ICollection<TransactionReportDTO> Report(TransactionFilterReport filter)");
            _logger.LogDebug("return: [{0}]", transactions);
            return transactions;
        }

    }
}
