/*
 * Stores and reads task records tied to event days in PostgreSQL through Npgsql. Each public
 * method opens its own connection from the "WorkFlow" connection string and hands it to the
 * base-class CloseResources in a finally block. Create, Update and Delete run their statements in
 * a transaction; Create and Update also rewrite the TaskEventUser link rows from the task's Users
 * list. Most reads join tasks to users, event days, events and event types. They then fold the
 * flat rows back into object graphs, using null checks, dictionaries or Id lookups to skip
 * duplicates. Errors become RepositoryException wrapping the original. Event type names flagged
 * Default are replaced by the localized text of their Label.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Mobile;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// Repository for TaskEvent rows and their TaskEventUser links. It holds no connection or cache
    /// between calls, so the only state shared across calls is the injected logger and localizer.
    /// </summary>
    public class TaskEventRepository : NpgsqlBaseRepository, ITaskEventRepository
    {
        /// <summary>
        /// Receives debug traces of each method's entry arguments and return value. GetByLastUpdate
        /// and GetByLastDelete write no traces.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Turns event type labels, supplement type names and task labels into display text. The
        /// raw database value is used as the resource key.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;
        public TaskEventRepository(ILogger<TaskEventRepository> logger, IStringLocalizer<ServiceResource> localizer)
        {
            _localizer = localizer;
            _logger = logger;
        }

        /// <summary>
        /// Inserts the task row, then one TaskEventUser row per entry in taskEvent.Users, on a
        /// single connection and transaction. It writes the generated key into taskEvent.Id and
        /// returns the same instance. Users must not be null: a null list makes the foreach throw
        /// inside the transaction, which is then rolled back and wrapped in a RepositoryException.
        /// </summary>
        public TaskEvent Create(TaskEvent taskEvent)
        {
            _logger.LogDebug("enter in: TaskEvent Create(TaskEvent taskEvent)");
            _logger.LogDebug("taskEvent: [{0}]", taskEvent);

            // A new connection per call; nothing is shared with other methods, so each call
            // commits or fails on its own.
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    // The transaction makes the task row and its user links appear together or not
                    // at all. A failure on the third link, for example, also removes the task row
                    // and the first two links.
                    using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                var sql = new StringBuilder();
                                sql.AppendLine("INSERT INTO public.\"TaskEvent\"( ");
                                sql.AppendLine("           \"Description\"  ");
                                sql.AppendLine("           ,\"StartTime\"   ");
                                sql.AppendLine("           ,\"EndTime\"    ");
                                sql.AppendLine("           ,\"EventDayId\")     ");
                                sql.AppendLine("VALUES ");
                                sql.AppendLine("           (@Description,  ");
                                sql.AppendLine("            @StartTime,    ");
                                sql.AppendLine("            @EndTime,     ");
                                sql.AppendLine("            @EventDayId);    ");
                                // The new task Id is taken from this SELECT lastval(), which
                                // returns the last sequence value obtained in this session, that
                                // is, the key the INSERT just generated. It must run on the same
                                // connection as the INSERT for that to hold.
                                sql.AppendLine("SELECT lastval(); ");

                                cmd.CommandText = sql.ToString();

                                cmd.Parameters.AddWithValue("Description", taskEvent.Description);
                                cmd.Parameters.AddWithValue("StartTime", taskEvent.StartTime);
                                cmd.Parameters.AddWithValue("EndTime", taskEvent.EndTime);
                                // EventDayId is optional on insert: a null EventDay or an Id of 0
                                // or below stores NULL. For example, EventDay { Id = 0 } is
                                // written as DBNull rather than 0.
                                if (taskEvent.EventDay != null && taskEvent.EventDay.Id > 0)
                                {
                                    cmd.Parameters.AddWithValue("EventDayId", taskEvent.EventDay.Id);
                                }
                                else
                                {
                                    cmd.Parameters.AddWithValue("EventDayId", DBNull.Value);
                                }
                                // The scalar is converted to long and written back onto the
                                // caller's object, so the link inserts below and the caller both
                                // see the new key.
                                taskEvent.Id = Convert.ToInt64(cmd.ExecuteScalar());
                            }

                            // Each user gets its own link row keyed by the Id just assigned. An
                            // empty Users list inserts the task with no assignees, and the readers
                            // that inner-join TaskEventUser will then not return it.
                            foreach (User user in taskEvent.Users)
                            {
                                using (var cmd = conn.CreateCommand())
                                {
                                    var sql = new StringBuilder();
                                    sql.AppendLine("INSERT INTO public.\"TaskEventUser\" ");
                                    sql.AppendLine("           (\"UserId\" ");
                                    sql.AppendLine("           ,\"TaskEventId\")  ");
                                    sql.AppendLine("VALUES ");
                                    sql.AppendLine("           (@userId");
                                    sql.AppendLine("           ,@taskEventId);  ");
                                    // ExecuteNonQuery runs this batch but discards the value of
                                    // the trailing SELECT.
                                    sql.AppendLine("SELECT lastval(); ");

                                    cmd.CommandText = sql.ToString();

                                    cmd.Parameters.AddWithValue("userId", user.Id);
                                    cmd.Parameters.AddWithValue("taskEventId", taskEvent.Id);

                                    cmd.ExecuteNonQuery();
                                }
                            }

                            // Commit runs only after the task row and every link row have
                            // succeeded.
                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Any failure inside the transaction, including a PostgresException,
                            // is rolled back and re-thrown here as RepositoryException. The outer
                            // catch below therefore only sees PostgresException raised by Open or
                            // BeginTransaction.
                            transaction.Rollback();
                            throw new RepositoryException("Erro ao tentar criar Evento", ex);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    // Wraps database errors raised while opening the connection or starting the
                    // transaction. Other exception types from those calls pass through unwrapped.
                    throw new RepositoryException("Erro ao tentar criar Evento", ex);
                }
                finally
                {
                    // Runs on success and on failure, before the using block disposes the
                    // connection.
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: TaskEvent Create(TaskEvent taskEvent)");
            _logger.LogDebug("return: [{0}]", taskEvent);

            // The caller's object is returned, now carrying the generated Id.
            return taskEvent;
        }

        /// <summary>
        /// Overwrites Description, StartTime, EndTime and Done of the row with taskEvent.Id. It
        /// then replaces that task's full set of user links with taskEvent.Users, all in one
        /// transaction. EventDayId is not part of the UPDATE, so a task cannot be moved to another
        /// day here.
        /// </summary>
        public TaskEvent Update(TaskEvent taskEvent)
        {
            _logger.LogDebug("enter in: TaskEvent Update(TaskEvent taskEvent)");
            _logger.LogDebug("taskEvent: [{0}]", taskEvent);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    // On failure the catch below wraps the exception without calling Commit.
                    // Leaving the using block then disposes the uncommitted transaction, so
                    // neither the field update nor the link changes persist.
                    using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                var sql = new StringBuilder();
                                sql.AppendLine("UPDATE public.\"TaskEvent\" SET ");
                                sql.AppendLine("	    \"Description\" = @description ");
                                sql.AppendLine(",      \"StartTime\" = @startTime ");
                                sql.AppendLine(",      \"EndTime\" = @endTime ");
                                sql.AppendLine(",      \"Done\" = @done ");
                                sql.AppendLine("WHERE \"Id\" = @id");

                                cmd.CommandText = sql.ToString();

                                // Parameters are bound by name, so adding them in a different
                                // order from the SQL text makes no difference.
                                cmd.Parameters.AddWithValue("id", taskEvent.Id);
                                cmd.Parameters.AddWithValue("description", taskEvent.Description);
                                cmd.Parameters.AddWithValue("startTime", taskEvent.StartTime);
                                cmd.Parameters.AddWithValue("done", taskEvent.Done);
                                cmd.Parameters.AddWithValue("endTime", taskEvent.EndTime);
                                cmd.ExecuteScalar();
                            }

                            // Delete-then-insert treats Users as the complete new assignee set.
                            // Changing users {1, 2} to {2, 3} deletes both old links and inserts 2
                            // and 3; an empty list leaves the task with no assignees.
                            using (var cmd = conn.CreateCommand())
                            {
                                var sql = new StringBuilder();
                                sql.AppendLine("DELETE FROM public.\"TaskEventUser\" WHERE \"TaskEventId\" = @id ");

                                cmd.CommandText = sql.ToString();

                                cmd.Parameters.AddWithValue("id", taskEvent.Id);

                                cmd.ExecuteScalar();
                            }

                            // Same link insert as in Create, but without the trailing lastval(),
                            // since no key is needed.
                            foreach (User user in taskEvent.Users)
                            {
                                using (var cmd = conn.CreateCommand())
                                {
                                    var sql = new StringBuilder();
                                    sql.AppendLine("INSERT INTO public.\"TaskEventUser\" ");
                                    sql.AppendLine("           (\"UserId\" ");
                                    sql.AppendLine("           ,\"TaskEventId\")  ");
                                    sql.AppendLine("VALUES ");
                                    sql.AppendLine("           (@userId");
                                    sql.AppendLine("           ,@taskEventId);  ");

                                    cmd.CommandText = sql.ToString();

                                    cmd.Parameters.AddWithValue("userId", user.Id);
                                    cmd.Parameters.AddWithValue("taskEventId", taskEvent.Id);

                                    cmd.ExecuteNonQuery();
                                }
                            }

                            // Commit covers the field update, the link delete and every link
                            // insert as one unit.
                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Wraps any failure inside the transaction, including
                            // PostgresException, so the outer handler only sees errors from Open
                            // or BeginTransaction.
                            throw new RepositoryException("Erro ao tentar atualizar TaskEvent", ex);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar atualiza TaskEvent", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: TaskEvent Update(TaskEvent taskEvent)");
            _logger.LogDebug("return: [{0}]", taskEvent);

            return taskEvent;
        }

        /// <summary>
        /// Marks one task as done with a single UPDATE and no transaction. An id that matches no
        /// row updates nothing and raises no error, so callers cannot tell a missing task from a
        /// successful one.
        /// </summary>
        public void UpdateTaskDone(long id)
        {
            _logger.LogDebug("enter in: UpdateTaskDone(long id)");
            _logger.LogDebug("id: [{0}]", id);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("UPDATE public.\"TaskEvent\" ");
                        sql.AppendLine("		SET \"Done\" = true ");
                        sql.AppendLine("WHERE \"Id\" = @id");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("id", id);

                        // ExecuteScalar on an UPDATE has no result row; the return value is
                        // ignored, and only exceptions signal failure.
                        cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    // Only PostgresException is wrapped; other exception types from Open or the
                    // command propagate as they are.
                    throw new RepositoryException("Erro ao tentar atualizar a tarefa.", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit in: UpdateTaskDone(long id)");
        }

        /// <summary>
        /// Soft delete: sets Active to false and leaves the row and its TaskEventUser links in
        /// place. The day-based readers and GetAllbyUserId filter on t.Active = true and skip it.
        /// GetById and GetAll have no such condition and still return it.
        /// </summary>
        public void Delete(long id)
        {
            _logger.LogDebug("enter in: void Delete(long id)");
            _logger.LogDebug("id: [{0}]", id);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    // A transaction around one statement; it follows the same pattern as the other
                    // writers.
                    using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                var sql = new StringBuilder();
                                sql.AppendLine("UPDATE public.\"TaskEvent\" ");
                                sql.AppendLine("		SET \"Active\" = false ");
                                sql.AppendLine("WHERE \"Id\" = @id");

                                cmd.CommandText = sql.ToString();

                                cmd.Parameters.AddWithValue("id", id);

                                // As in UpdateTaskDone, an unknown id changes zero rows without
                                // error.
                                cmd.ExecuteScalar();
                            }

                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            throw new RepositoryException("Erro ao tentar remover TaskEvent", ex);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar remover TaskEvent", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: void Delete(long id)");
        }

        /// <summary>
        /// Loads one task with its event day, event (plain Event, EventDrug or EventSupplement,
        /// chosen by the event type's history type), event type, animal or lot, and assigned users.
        /// Because every join multiplies rows, the loop builds each part once and skips duplicates.
        /// It returns null when no row matches: an unknown id, a task with no user links, no event
        /// day, an event in another property, or an event type with no father row all drop out of
        /// the inner joins.
        /// </summary>
        public TaskEvent GetById(long id, long propertyId)
        {
            _logger.LogDebug("enter in: TaskEvent GetById(long id, long propertyId)");
            _logger.LogDebug("id: [{0}]", id);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            // These locals carry state across rows of the reader. Each part is created on the row
            // where it is first seen and later rows only add users or ingredients.
            TaskEvent taskEvent = null;
            Supplement supplement = null;
            EventDay eventDay = null;
            Event anEvent = null;
            Drug drug = null;
            Ingredient ingredient = null;
            User user = null;

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		t.\"Id\" ");
                        sql.AppendLine("		,t.\"Description\" ");
                        sql.AppendLine("		,t.\"StartTime\" ");
                        sql.AppendLine("		,t.\"EndTime\" ");
                        sql.AppendLine("		,t.\"Done\" ");
                        // Columns whose names clash across tables get aliases, because the reader
                        // looks values up by name. Unaliased duplicates such as "Active" or
                        // "Description" would otherwise be ambiguous.
                        sql.AppendLine("		,u.\"Id\" UserId ");
                        sql.AppendLine("		,u.\"Name\" UserName ");
                        sql.AppendLine("		,u.\"Email\" ");
                        sql.AppendLine("		,u.\"Username\" UserUsername ");
                        sql.AppendLine("		,u.\"Active\" ");
                        sql.AppendLine("		,e.\"Id\" EventId ");
                        sql.AppendLine("		,e.\"InputTypeId\" ");
                        sql.AppendLine("		,e.\"LotId\" ");
                        sql.AppendLine("		,e.\"Description\" EventDescription ");
                        sql.AppendLine("		,e.\"AnimalId\" ");
                        sql.AppendLine("		,a.\"Code\" ");
                        sql.AppendLine("		,a.\"NickName\" ");
                        sql.AppendLine("		,l.\"Name\" LotName ");
                        sql.AppendLine("		,et.\"Name\" EventTypeName ");
                        sql.AppendLine("		,et.\"HistoryTypeId\" ");
                        sql.AppendLine("		,et.\"Default\" ");
                        sql.AppendLine("		,et.\"Label\" ");
                        sql.AppendLine("		,et.\"Id\" EventTypeId ");
                        // EventTypeFatherId is taken from the joined father row's own FatherTypeId
                        // column, not from et."EventTypeFatherId".
                        sql.AppendLine("		,etf.\"FatherTypeId\" EventTypeFatherId ");
                        sql.AppendLine("		,et.\"HistoryTypeId\" ");
                        sql.AppendLine("		,d.\"Shortage\" ");
                        sql.AppendLine("		,d.\"Immunization\" ");
                        sql.AppendLine("		,d.\"Dosage\" ");
                        sql.AppendLine("		,d.\"Name\" DrugName ");
                        sql.AppendLine("		,d.\"Id\" DrugId ");
                        sql.AppendLine("		,ed.\"Id\" EventDayId ");
                        sql.AppendLine("		,ed.\"Date\" EventDayDate ");
                        sql.AppendLine("		,s.\"Id\" AS SupplementId ");
                        sql.AppendLine("		,s.\"Name\" AS SupplementName ");
                        sql.AppendLine("		,s.\"ProductBrand\" ");
                        sql.AppendLine("		,s.\"ExpectedConsumption\" ");
                        sql.AppendLine("		,s.\"ExpectedWeightGain\" ");
                        sql.AppendLine("		,s.\"Weight\" ");
                        sql.AppendLine("		,s.\"SupplementTypeId\" ");
                        sql.AppendLine("		,st.\"Name\" AS SupplementTypeName ");
                        sql.AppendLine("		,i.\"Id\" AS IngredientId ");
                        sql.AppendLine("		,i.\"Name\" AS IngredientName ");
                        sql.AppendLine("		,si.\"Percentage\" ");
                        sql.AppendLine("FROM \"TaskEvent\" t ");
                        sql.AppendLine("INNER JOIN \"TaskEventUser\" teu ");
                        sql.AppendLine("   ON teu.\"TaskEventId\" = t.\"Id\" ");
                        sql.AppendLine("INNER JOIN \"User\" u ");
                        sql.AppendLine("   ON teu.\"UserId\" = u.\"Id\" ");
                        sql.AppendLine("INNER JOIN \"EventDay\" ed ");
                        sql.AppendLine("   ON ed.\"Id\" = t.\"EventDayId\" ");
                        sql.AppendLine("INNER JOIN \"Event\" e ");
                        sql.AppendLine("   ON e.\"Id\" = ed.\"EventId\" ");
                        // The property condition sits on the Event join, so a task whose event
                        // belongs to another property produces no rows and the method returns
                        // null.
                        sql.AppendLine("   AND e.\"PropertyId\" = @propertyId ");
                        sql.AppendLine("INNER JOIN \"EventType\" et ");
                        sql.AppendLine("   ON e.\"EventTypeId\" = et.\"Id\" ");
                        // Both drug joins carry the history type test in their ON clause, so for
                        // non-drug event types the drug columns come back NULL without removing
                        // the row.
                        sql.AppendLine("LEFT JOIN public.\"EventDrug\" er ");
                        sql.AppendLine("   ON et.\"HistoryTypeId\" = @specificEventDrug ");
                        sql.AppendLine("   AND er.\"EventId\" = e.\"Id\" ");
                        sql.AppendLine("LEFT JOIN public.\"Drug\" d ");
                        sql.AppendLine("   ON et.\"HistoryTypeId\" = @specificEventDrug ");
                        sql.AppendLine("   AND er.\"DrugId\" = d.\"Id\" ");
                        // Animal and Lot columns are filled only when the event's input type
                        // matches. For example, a lot event yields NULL Code and NickName even if
                        // AnimalId were set.
                        sql.AppendLine("LEFT JOIN \"Animal\" a ");
                        sql.AppendLine("   ON e.\"AnimalId\" = a.\"Id\" ");
                        sql.AppendLine("   AND e.\"InputTypeId\" = @inputTypeAnimal ");
                        sql.AppendLine("LEFT JOIN \"Lot\" l ");
                        sql.AppendLine("   ON e.\"LotId\" = l.\"Id\" ");
                        sql.AppendLine("   AND e.\"InputTypeId\" = @inputTypeLot ");
                        // An inner join: an event type with no father row removes all rows, and
                        // the method then returns null.
                        sql.AppendLine("INNER JOIN \"EventType\" etf ");
                        sql.AppendLine("   ON et.\"EventTypeFatherId\" = etf.\"Id\"    ");
                        // Supplement and ingredient joins are left joins, so each task row repeats
                        // once per ingredient. Together with the user join, the result has one row
                        // per user for each ingredient (and each linked drug).
                        sql.AppendLine("LEFT JOIN public.\"EventSupplement\" es ");
                        sql.AppendLine("   ON es.\"EventId\" = e.\"Id\" ");
                        sql.AppendLine("LEFT JOIN public.\"Supplement\" s ");
                        sql.AppendLine("   ON s.\"Id\" = es.\"SupplementId\" ");
                        sql.AppendLine("LEFT JOIN public.\"SupplementType\" st ");
                        sql.AppendLine("   ON st.\"Id\" = s.\"SupplementTypeId\" ");
                        sql.AppendLine("LEFT JOIN \"SupplementIngredient\" si ");
                        sql.AppendLine("	ON si.\"SupplementId\" = s.\"Id\" ");
                        sql.AppendLine("LEFT JOIN \"Ingredient\" i ");
                        sql.AppendLine("	ON si.\"IngredientId\" = i.\"Id\" ");
                        sql.AppendLine("WHERE t.\"Id\" = @id ");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("id", id);
                        cmd.Parameters.AddWithValue("propertyId", propertyId);
                        // Enum members are cast to int so they compare with the integer type
                        // columns in the SQL.
                        cmd.Parameters.AddWithValue("inputTypeAnimal", (int)InputTypeEnum.Animal);
                        cmd.Parameters.AddWithValue("inputTypeLot", (int)InputTypeEnum.Lot);
                        cmd.Parameters.AddWithValue("specificEventDrug", (int)SpecificEventEnum.Drug);

                        var reader = cmd.ExecuteReader();

                        while (reader.Read())
                        {
                            // Task scalars and the event day are read only from the first row;
                            // later rows repeat the same values.
                            if (taskEvent == null)
                            {
                                taskEvent = new TaskEvent
                                {
                                    Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                    Description = string.IsNullOrEmpty(reader["Description"].ToString()) ? null : reader["Description"].ToString(),
                                    Done = !string.IsNullOrEmpty(reader["Done"].ToString()) && Convert.ToBoolean(reader["Done"].ToString())
                                };

                                eventDay = new EventDay();
                                // An empty EventDayId becomes 0; with the inner join it is
                                // normally present.
                                eventDay.Id = string.IsNullOrEmpty(reader["EventDayId"].ToString()) ? 0 : Convert.ToInt32(reader["EventDayId"].ToString());
                                if (reader["EventDayDate"] != DBNull.Value)
                                {
                                    eventDay.Date = Convert.ToDateTime(reader["EventDayDate"]);
                                }
                                taskEvent.EventDay = eventDay;
                            }

                            // Read on every row, since it decides which event subtype to build and
                            // whether the supplement branch runs. An empty value casts to enum
                            // value 0.
                            var historyTypeId = (SpecificEventEnum)(string.IsNullOrEmpty(reader["HistoryTypeId"].ToString()) ? 0 : Convert.ToInt32(reader["HistoryTypeId"].ToString()));
                            // A drug event is created once from the first row. If the event links
                            // several drugs, only the drug on that first row is kept; later rows
                            // skip this block because anEvent is no longer null.
                            if (historyTypeId == SpecificEventEnum.Drug && anEvent == null)
                            {
                                anEvent = new EventDrug();

                                // NULL drug columns map to 0 or null rather than throwing, so a
                                // drug event whose drug join found nothing still yields an empty
                                // Drug.
                                drug = new Drug
                                {
                                    Immunization = reader["Immunization"] == DBNull.Value ? 0 : Convert.ToInt32(reader["Immunization"].ToString()),
                                    Dosage = reader["Dosage"] == DBNull.Value ? null : reader["Dosage"].ToString(),
                                    Shortage = reader["Shortage"] == DBNull.Value ? 0 : Convert.ToInt32(reader["Shortage"].ToString()),
                                    Name = reader["DrugName"] == DBNull.Value ? null : reader["DrugName"].ToString(),
                                    Id = reader["DrugId"] == DBNull.Value ? 0 : Convert.ToInt64(reader["DrugId"].ToString())
                                };

                                ((EventDrug)anEvent).Drug = drug;
                            }

                            // Supplement events rebuild nothing after the first row. Each row only
                            // adds its ingredient when not already present. Example: 2 users × 3
                            // ingredients gives 6 rows, but only 3 ingredients and 2 users are
                            // kept, because both lists skip Ids that were already added.
                            if (historyTypeId == SpecificEventEnum.Supplement)
                            {
                                // The supplement and its EventSupplement are created on the first
                                // supplement row only. Later rows reuse the same object and its
                                // ingredient list.
                                if (supplement == null)
                                {
                                    anEvent = new EventSupplement();

                                    // The supplement type name is passed through the localizer, so
                                    // the stored name acts as a resource key.
                                    supplement = new Supplement
                                    {
                                        Id = string.IsNullOrEmpty(reader["SupplementId"].ToString()) ? 0 : Convert.ToInt32(reader["SupplementId"].ToString()),
                                        Name = string.IsNullOrEmpty(reader["SupplementName"].ToString()) ? null : reader["SupplementName"].ToString(),
                                        ProductBrand = string.IsNullOrEmpty(reader["ProductBrand"].ToString()) ? null : reader["ProductBrand"].ToString(),
                                        ExpectedConsumption = string.IsNullOrEmpty(reader["ExpectedConsumption"].ToString()) ? 0 : Convert.ToDouble(reader["ExpectedConsumption"].ToString()),
                                        ExpectedWeightGain = string.IsNullOrEmpty(reader["ExpectedWeightGain"].ToString()) ? 0 : Convert.ToDouble(reader["ExpectedWeightGain"].ToString()),
                                        Weight = string.IsNullOrEmpty(reader["Weight"].ToString()) ? 0 : Convert.ToDouble(reader["Weight"].ToString()),
                                        SupplementType = new SupplementType
                                        {
                                            Id = string.IsNullOrEmpty(reader["SupplementTypeId"].ToString()) ? 0 : Convert.ToInt32(reader["SupplementTypeId"].ToString()),
                                            Name = _localizer[string.IsNullOrEmpty(reader["SupplementTypeName"].ToString()) ? null : reader["SupplementTypeName"].ToString()]
                                        },
                                        Ingredient = new List<Ingredient>()
                                    };
                                }

                                // A candidate ingredient is built on every row and kept or dropped
                                // by the check below.
                                ingredient = new Ingredient
                                {
                                    Id = string.IsNullOrEmpty(reader["IngredientId"].ToString()) ? 0 : Convert.ToInt64(reader["IngredientId"].ToString()),
                                    Name = string.IsNullOrEmpty(reader["IngredientName"].ToString()) ? null : reader["IngredientName"].ToString(),
                                    Percentage = string.IsNullOrEmpty(reader["Percentage"].ToString()) ? 0 : Convert.ToDouble(reader["Percentage"])
                                };
                                // Rows where the ingredient join found nothing have an empty
                                // IngredientId and add nothing. For example, a supplement with no
                                // ingredients ends with an empty list, not a list holding an Id-0
                                // entry.
                                if (!string.IsNullOrEmpty(reader["IngredientId"].ToString()) && !supplement.Ingredient.Any(x => x.Id == ingredient.Id))
                                {
                                    supplement.Ingredient.Add(ingredient);
                                }
                                // Called after every supplement row, so it runs against the list
                                // as it grows, and last against the complete list.
                                supplement.ConcatIngredient();
                            }
                            else if (anEvent == null)
                            {
                                anEvent = new Event();
                            }

                            // A freshly created event has Id 0, so this block fills the event,
                            // type, times and the user list on the first row. Once EventId is set,
                            // it does not run again.
                            if (anEvent.Id == 0)
                            {
                                anEvent.Id = reader["EventId"] == DBNull.Value ? 0 : Convert.ToInt64(reader["EventId"]);
                                anEvent.InputType = (InputTypeEnum)(reader["InputTypeId"] == DBNull.Value ? 0 : Convert.ToInt32(reader["InputTypeId"]));
                                anEvent.Description = string.IsNullOrEmpty(reader["EventDescription"].ToString()) ? null : reader["EventDescription"].ToString();
                                // Any input type other than Lot gets an Animal object, filled with
                                // 0 or null values when the event is not about an animal.
                                if (anEvent.InputType == InputTypeEnum.Lot)
                                {
                                    anEvent.Lot = new Lot();
                                    anEvent.Lot.Id = reader["LotId"] == DBNull.Value ? 0 : Convert.ToInt64(reader["LotId"]);
                                    anEvent.Lot.Name = string.IsNullOrEmpty(reader["LotName"].ToString()) ? null : reader["LotName"].ToString();
                                }
                                else
                                {
                                    anEvent.Animal = new Animal();
                                    anEvent.Animal.Id = reader["AnimalId"] == DBNull.Value ? 0 : Convert.ToInt64(reader["AnimalId"]);
                                    anEvent.Animal.Code = string.IsNullOrEmpty(reader["Code"].ToString()) ? null : reader["Code"].ToString();
                                    anEvent.Animal.NickName = string.IsNullOrEmpty(reader["NickName"].ToString()) ? null : reader["NickName"].ToString();
                                }

                                EventType eventType = new EventType();
                                eventType.Id = string.IsNullOrEmpty(reader["EventTypeId"].ToString()) ? 0 : Convert.ToInt32(reader["EventTypeId"].ToString());
                                eventType.Name = string.IsNullOrEmpty(reader["EventTypeName"].ToString()) ? null : reader["EventTypeName"].ToString();
                                // SpecificEvent is set from the same history type that chose the
                                // Event subtype, so the two always agree.
                                eventType.SpecificEvent = historyTypeId;
                                eventType.Default = !string.IsNullOrEmpty(reader["Default"].ToString()) && Convert.ToBoolean(reader["Default"]);
                                eventType.Label = string.IsNullOrEmpty(reader["Label"].ToString()) ? null : reader["Label"].ToString();
                                // Default event types show the localized Label instead of the
                                // stored Name.
                                if (eventType.Default)
                                {
                                    eventType.Name = _localizer[eventType.Label];
                                }
                                // Only the father type's Id is filled; the rest of the father
                                // EventType keeps default values.
                                eventType.EventTypeFather = new EventType();
                                eventType.EventTypeFather.Id = string.IsNullOrEmpty(reader["EventTypeFatherId"].ToString()) ? 0 : Convert.ToInt32(reader["EventTypeFatherId"].ToString());
                                anEvent.EventType = eventType;

                                // Links the event to the day created on the first row, completing
                                // the chain taskEvent → EventDay → Event.
                                eventDay.Event = anEvent;

                                // The time column is read as text and parsed back into a TimeSpan.
                                // For example, a value whose text is "08:30:00" becomes 8 h 30
                                // min.
                                if (reader["StartTime"] != DBNull.Value)
                                {
                                    taskEvent.StartTime = TimeSpan.Parse(reader["StartTime"].ToString());
                                }

                                if (reader["EndTime"] != DBNull.Value)
                                {
                                    taskEvent.EndTime = TimeSpan.Parse(reader["EndTime"].ToString());
                                }

                                // The user list is created here, on the first row, before the user
                                // block below runs; the duplicate check there depends on it
                                // existing.
                                taskEvent.Users = new List<User>();
                                taskEvent.EventDay = eventDay;
                            }

                            user = new User
                            {
                                Id = string.IsNullOrEmpty(reader["UserId"].ToString()) ? 0 : Convert.ToInt64(reader["UserId"].ToString()),
                                Name = string.IsNullOrEmpty(reader["UserName"].ToString()) ? null : reader["UserName"].ToString(),
                                Email = string.IsNullOrEmpty(reader["Email"].ToString()) ? null : reader["Email"].ToString(),
                                Username = string.IsNullOrEmpty(reader["UserUsername"].ToString()) ? null : reader["UserUsername"].ToString(),
                                Active = !string.IsNullOrEmpty(reader["Active"].ToString()) && Convert.ToBoolean(reader["Active"].ToString())
                            };

                            // Users repeat once per drug or ingredient row, so only the first
                            // occurrence of each Id is kept. For example, 3 ingredient rows for
                            // user 5 add user 5 once.
                            if (!taskEvent.Users.Any(x => x.Id == user.Id))
                            {
                                taskEvent.Users.Add(user);
                            }
                        }

                        // supplement is only set on rows whose history type is Supplement, and
                        // those rows also made the day's event an EventSupplement, so this cast
                        // matches.
                        if (supplement != null)
                        {
                            ((EventSupplement)taskEvent.EventDay.Event).Supplement = supplement;
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter TaskEvent", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: TaskEvent GetById(int id)");
            _logger.LogDebug("return: [{0}]", taskEvent);

            // Null when the query produced no rows.
            return taskEvent;
        }

        /// <summary>
        /// Returns only the Ids of tasks, ordered ascending, with no other field filled. A positive
        /// eventDayId selects that single day; otherwise it takes every active day of eventId.
        /// Neither branch tests the task's own Active flag.
        /// </summary>
        public ICollection<TaskEvent> GetAll(long eventDayId, long eventId)
        {
            _logger.LogDebug("enter in: ICollection<Area> GetAll(long eventDayId, long eventId)");
            _logger.LogDebug("eventDayId: [{0}]", eventDayId);
            _logger.LogDebug("eventId: [{0}]", eventId);

            ICollection<TaskEvent> taskEvents = new List<TaskEvent>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("   t.\"Id\" ");
                        sql.AppendLine("FROM public.\"TaskEvent\" t ");

                        // The choice depends only on eventDayId. Passing eventDayId 12 ignores
                        // eventId entirely, while eventDayId 0 with eventId 7 returns tasks from
                        // all active days of event 7.
                        if (eventDayId > 0)
                        {
                            sql.AppendLine("WHERE t.\"EventDayId\" = @eventDayId ");
                            cmd.Parameters.AddWithValue("eventDayId", eventDayId);
                        }
                        else
                        {
                            sql.AppendLine("WHERE \"EventDayId\" IN");
                            sql.AppendLine(" (SELECT EV.\"Id\" ");
                            sql.AppendLine("  FROM public.\"EventDay\" EV ");
                            sql.AppendLine("       INNER JOIN public.\"Event\" E   ");
                            sql.AppendLine("           ON E.\"Id\" = EV.\"EventId\" ");
                            // Days with Active false are excluded only in this branch; the
                            // single-day branch does not check the day's Active flag.
                            sql.AppendLine("  WHERE E.\"Id\" = @eventId AND EV.\"Active\" = true)");
                            cmd.Parameters.AddWithValue("eventId", eventId);
                        }

                        sql.AppendLine("ORDER BY t.\"Id\" ASC ");

                        cmd.CommandText = sql.ToString();

                        var reader = cmd.ExecuteReader();

                        TaskEvent taskEvent = null;
                        while (reader.Read())
                        {
                            // A new TaskEvent per row with just Id set; callers that need details
                            // must load each one, for example through GetById.
                            taskEvent = new TaskEvent
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString())
                            };
                            taskEvents.Add(taskEvent);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar TaskEvent", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit:ICollection<Area> GetAll(long eventDayId, long eventId)");
            _logger.LogDebug("return: [{0}]", taskEvents);

            return taskEvents;
        }

        /// <summary>
        /// Loads one event day of a property with its event, event type and active tasks, without
        /// users. Returns null when the day has no active task, when the day's event belongs to
        /// another property, or when the day does not exist, since the day itself is built from
        /// task rows.
        /// </summary>
        public EventDay GetByEventDay(long eventDayId, long propertyId)
        {
            _logger.LogDebug("enter in: EventDay GetByEventDay(long eventDayId, long propertyId)");
            _logger.LogDebug("eventDayId: [{0}]", eventDayId);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            EventDay eventDay = null;

            // A lookup of already built tasks by Id; it is released in the finally block.
            IDictionary<long, TaskEvent> taskEventAux = new Dictionary<long, TaskEvent>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		t.\"Id\" ");
                        sql.AppendLine("		,t.\"Description\" ");
                        sql.AppendLine("		,t.\"StartTime\" ");
                        sql.AppendLine("		,t.\"EndTime\" ");
                        sql.AppendLine("		,t.\"Done\" ");
                        sql.AppendLine("		,e.\"Id\" EventId ");
                        sql.AppendLine("		,et.\"Name\" EventTypeName ");
                        sql.AppendLine("		,et.\"Id\" EventTypeId ");
                        // Unlike the other readers, the father type Id here is read from the event
                        // type row itself, and there is no join to a father EventType row.
                        sql.AppendLine("		,et.\"FatherTypeId\" EventTypeFatherId ");
                        sql.AppendLine("		,ed.\"Id\" EventDayId ");
                        sql.AppendLine("		,ed.\"Date\" EventDayDate ");
                        sql.AppendLine("FROM \"TaskEvent\" t ");
                        sql.AppendLine("INNER JOIN \"EventDay\" ed ");
                        sql.AppendLine("   ON ed.\"Id\" = t.\"EventDayId\" ");
                        sql.AppendLine("INNER JOIN \"Event\" e ");
                        sql.AppendLine("   ON e.\"Id\" = ed.\"EventId\" ");
                        sql.AppendLine("   AND e.\"PropertyId\" = @propertyId ");
                        sql.AppendLine("INNER JOIN \"EventType\" et ");
                        sql.AppendLine("   ON e.\"EventTypeId\" = et.\"Id\" ");
                        sql.AppendLine("WHERE ed.\"Id\" = @eventDayId ");
                        sql.AppendLine("AND t.\"Active\" = true ");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("eventDayId", eventDayId);
                        cmd.Parameters.AddWithValue("propertyId", propertyId);

                        var reader = cmd.ExecuteReader();

                        TaskEvent taskEvent = null;
                        long taskEventId = 0;
                        while (reader.Read())
                        {
                            // All rows share one day and one event, so these are built from the
                            // first row only.
                            if (eventDay == null)
                            {
                                eventDay = new EventDay
                                {
                                    Id = string.IsNullOrEmpty(reader["EventDayId"].ToString()) ? 0 : Convert.ToInt32(reader["EventDayId"].ToString()),
                                    TaskEvent = new List<TaskEvent>()
                                };
                                if (reader["EventDayDate"] != DBNull.Value)
                                {
                                    eventDay.Date = Convert.ToDateTime(reader["EventDayDate"]);
                                }

                                Event anEvent = new Event
                                {
                                    Id = string.IsNullOrEmpty(reader["EventId"].ToString()) ? 0 : Convert.ToInt32(reader["EventId"].ToString())
                                };

                                anEvent.EventType = new EventType
                                {
                                    Id = string.IsNullOrEmpty(reader["EventTypeId"].ToString()) ? 0 : Convert.ToInt32(reader["EventTypeId"].ToString()),
                                    Name = string.IsNullOrEmpty(reader["EventTypeName"].ToString()) ? null : reader["EventTypeName"].ToString(),
                                    EventTypeFather = new EventType
                                    {
                                        Id = string.IsNullOrEmpty(reader["EventTypeFatherId"].ToString()) ? 0 : Convert.ToInt32(reader["EventTypeFatherId"].ToString())
                                    }
                                };

                                eventDay.Event = anEvent;
                            }

                            // No user or supplement join is present, and each task row joins to a
                            // single day, event and event type, so each task should appear in one
                            // row.
                            taskEventId = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString());

                            if (taskEventAux.ContainsKey(taskEventId))
                            {
                                taskEvent = taskEventAux[taskEventId];
                            }
                            else
                            {
                                // Users is set to an empty list, not left null. This query reads
                                // no user columns, so the list stays empty.
                                taskEvent = new TaskEvent
                                {
                                    Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                    Description = string.IsNullOrEmpty(reader["Description"].ToString()) ? null : reader["Description"].ToString(),
                                    Done = !string.IsNullOrEmpty(reader["Done"].ToString()) && Convert.ToBoolean(reader["Done"].ToString()),
                                    Users = new List<User>()
                                };

                                if (reader["StartTime"] != DBNull.Value)
                                {
                                    taskEvent.StartTime = TimeSpan.Parse(reader["StartTime"].ToString());
                                }

                                if (reader["EndTime"] != DBNull.Value)
                                {
                                    taskEvent.EndTime = TimeSpan.Parse(reader["EndTime"].ToString());
                                }

                                // Tasks are appended in reader order; the query has no ORDER BY,
                                // so that order is whatever the database returns.
                                eventDay.TaskEvent.Add(taskEvent);
                            }
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter Tarefas", ex);
                }
                finally
                {
                    CloseResources(conn);
                    taskEventAux = null;
                }
            }

            _logger.LogDebug("exit: EventDay GetByEventDay(long eventDayId, long propertyId)");
            _logger.LogDebug("return: [{0}]", eventDay);

            return eventDay;
        }

        /// <summary>
        /// Collects, for one user and property, the active tasks on days in the half-open range
        /// [startDate, endDate), grouped by event day. Each day carries its event and type, and
        /// each task carries its day and users. Because the WHERE restricts the link rows to
        /// user.Id, each task's Users list holds only that user, not every assignee.
        /// </summary>
        public ICollection<EventDay> GetByEventDay(DateTime startDate, DateTime endDate, User user, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<EventDay> GetByEventDay(DateTime startDate, DateTime endDate, User user, long propertyId)");
            _logger.LogDebug("eventDayId: [{0}]", startDate);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            // Groups rows into days by day Id; its Values are the method's result.
            IDictionary<long, EventDay> eventDayAux = new Dictionary<long, EventDay>();

            // A lookup of built tasks by Id; it is released in the finally block.
            IDictionary<long, TaskEvent> taskEventAux = new Dictionary<long, TaskEvent>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		t.\"Id\" ");
                        sql.AppendLine("		,t.\"Description\" ");
                        sql.AppendLine("		,t.\"StartTime\" ");
                        sql.AppendLine("		,t.\"EndTime\" ");
                        sql.AppendLine("		,t.\"Done\" ");
                        sql.AppendLine("		,u.\"Id\" UserId ");
                        sql.AppendLine("		,u.\"Name\" UserName ");
                        sql.AppendLine("		,u.\"Email\" ");
                        sql.AppendLine("		,u.\"Username\" UserUsername ");
                        sql.AppendLine("		,u.\"Active\" ");
                        sql.AppendLine("		,e.\"Id\" EventId ");
                        sql.AppendLine("		,et.\"Name\" EventTypeName ");
                        sql.AppendLine("		,et.\"Id\" EventTypeId ");
                        sql.AppendLine("		,et.\"Default\" EventTypeDefault ");
                        sql.AppendLine("		,et.\"Label\" EventTypeLabel ");
                        sql.AppendLine("		,etf.\"FatherTypeId\" EventTypeFatherId ");
                        sql.AppendLine("		,ed.\"Id\" EventDayId ");
                        sql.AppendLine("		,ed.\"Date\" EventDayDate ");
                        sql.AppendLine("FROM \"TaskEvent\" t ");
                        sql.AppendLine("INNER JOIN \"TaskEventUser\" teu ");
                        sql.AppendLine("   ON teu.\"TaskEventId\" = t.\"Id\"  ");
                        sql.AppendLine("INNER JOIN \"User\" u ");
                        sql.AppendLine("   ON teu.\"UserId\" = u.\"Id\"  ");
                        sql.AppendLine("INNER JOIN \"EventDay\" ed ");
                        sql.AppendLine("   ON ed.\"Id\" = t.\"EventDayId\"  ");
                        sql.AppendLine("INNER JOIN \"Event\" e ");
                        sql.AppendLine("   ON e.\"Id\" = ed.\"EventId\"  ");
                        sql.AppendLine("   AND e.\"PropertyId\" = @propertyId  ");
                        sql.AppendLine("INNER JOIN \"EventType\" et ");
                        sql.AppendLine("   ON e.\"EventTypeId\" = et.\"Id\"  ");
                        sql.AppendLine("INNER JOIN \"EventType\" etf ");
                        sql.AppendLine("   ON et.\"EventTypeFatherId\" = etf.\"Id\"    ");
                        // The start date is inclusive and the end date exclusive. A start at the
                        // beginning of day D and an end at the beginning of day D+1 therefore
                        // cover exactly day D.
                        sql.AppendLine("WHERE ed.\"Date\" >= @startDate ");
                        sql.AppendLine("      AND ed.\"Date\" < @endDate ");
                        sql.AppendLine("      AND teu.\"UserId\" = @userId ");
                        sql.AppendLine("      AND t.\"Active\" = true ");
                        // Ordering by StartTime means tasks are appended to each day's list in
                        // start-time order.
                        sql.AppendLine("ORDER BY t.\"StartTime\" ");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("startDate", startDate);
                        cmd.Parameters.AddWithValue("endDate", endDate);
                        cmd.Parameters.AddWithValue("userId", user.Id);
                        cmd.Parameters.AddWithValue("propertyId", propertyId);

                        var reader = cmd.ExecuteReader();

                        while (reader.Read())
                        {
                            // The day Id is read as int and used as a long key.
                            var eventDayId = string.IsNullOrEmpty(reader["EventDayId"].ToString()) ? 0 : Convert.ToInt32(reader["EventDayId"].ToString());
                            EventDay eventDay = null;
                            // Days already seen are reused, so several tasks of one day end in one
                            // EventDay.TaskEvent list.
                            if (eventDayAux.ContainsKey(eventDayId))
                            {
                                eventDay = eventDayAux[eventDayId];
                            }
                            else
                            {
                                eventDay = new EventDay();
                                eventDay.Id = eventDayId;
                                if (reader["EventDayDate"] != DBNull.Value)
                                {
                                    eventDay.Date = Convert.ToDateTime(reader["EventDayDate"]);
                                }

                                Event anEvent = new Event();
                                anEvent.Id = string.IsNullOrEmpty(reader["EventId"].ToString()) ? 0 : Convert.ToInt32(reader["EventId"].ToString());

                                EventType eventType = new EventType();
                                eventType.Id = string.IsNullOrEmpty(reader["EventTypeId"].ToString()) ? 0 : Convert.ToInt32(reader["EventTypeId"].ToString());
                                eventType.Name = string.IsNullOrEmpty(reader["EventTypeName"].ToString()) ? null : reader["EventTypeName"].ToString();
                                eventType.EventTypeFather = new EventType();
                                eventType.EventTypeFather.Id = string.IsNullOrEmpty(reader["EventTypeFatherId"].ToString()) ? 0 : Convert.ToInt32(reader["EventTypeFatherId"].ToString());

                                eventType.Default = !string.IsNullOrEmpty(reader["EventTypeDefault"].ToString()) && Convert.ToBoolean(reader["EventTypeDefault"]);
                                // The Label is read only for default types, where it also replaces
                                // the Name with its localized text; other types keep Label unset.
                                if (eventType.Default)
                                {
                                    eventType.Label = string.IsNullOrEmpty(reader["EventTypeLabel"].ToString()) ? null : reader["EventTypeLabel"].ToString();
                                    eventType.Name = _localizer[eventType.Label];
                                }

                                anEvent.EventType = eventType;

                                eventDay.Event = anEvent;
                                eventDay.TaskEvent = new List<TaskEvent>();
                                // The day is registered only after its event and empty task list
                                // are set, so later rows find it complete.
                                eventDayAux.Add(eventDay.Id, eventDay);
                            }

                            TaskEvent taskEvent = null;
                            long taskEventId = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString());
                            if (taskEventAux.ContainsKey(taskEventId))
                            {
                                taskEvent = taskEventAux[taskEventId];
                            }
                            else
                            {
                                taskEvent = new TaskEvent
                                {
                                    Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                    Description = string.IsNullOrEmpty(reader["Description"].ToString()) ? null : reader["Description"].ToString(),
                                    Done = !string.IsNullOrEmpty(reader["Done"].ToString()) && Convert.ToBoolean(reader["Done"].ToString()),
                                    Users = new List<User>()
                                };

                                if (reader["StartTime"] != DBNull.Value)
                                {
                                    taskEvent.StartTime = TimeSpan.Parse(reader["StartTime"].ToString());
                                }

                                if (reader["EndTime"] != DBNull.Value)
                                {
                                    taskEvent.EndTime = TimeSpan.Parse(reader["EndTime"].ToString());
                                }
                                // The task points back to its day, and the day lists the task, so
                                // the graph holds a cycle.
                                taskEvent.EventDay = eventDay;

                                eventDay.TaskEvent.Add(taskEvent);
                            }

                            // A user is built from every row.
                            User taskUser = new User
                            {
                                Id = string.IsNullOrEmpty(reader["UserId"].ToString()) ? 0 : Convert.ToInt64(reader["UserId"].ToString()),
                                Name = string.IsNullOrEmpty(reader["UserName"].ToString()) ? null : reader["UserName"].ToString(),
                                Email = string.IsNullOrEmpty(reader["Email"].ToString()) ? null : reader["Email"].ToString(),
                                Username = string.IsNullOrEmpty(reader["UserUsername"].ToString()) ? null : reader["UserUsername"].ToString(),
                                Active = !string.IsNullOrEmpty(reader["Active"].ToString()) && Convert.ToBoolean(reader["Active"].ToString())
                            };

                            // Users are appended without a duplicate check. With the user filter
                            // above, each task's link rows all belong to user.Id.
                            taskEvent.Users.Add(taskUser);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter Tarefas", ex);
                }
                finally
                {
                    CloseResources(conn);
                    taskEventAux = null;
                }
            }

            _logger.LogDebug("exit: ICollection<EventDay> GetByEventDay(DateTime startDate, DateTime endDate, User user, long propertyId)");
            _logger.LogDebug("return: [{0}]", eventDayAux.Values);

            // Returns the dictionary's value collection, which is empty rather than null when no
            // row matched.
            return eventDayAux.Values;
        }

        /// <summary>
        /// Returns one flat DTO per matching row for tasks of a user in a property that have at
        /// least one TaskEventHistoric entry on or after startDate. Each DTO carries the type and
        /// date of the task's newest historic entry. The query has no Active or Done filter, so
        /// tasks in any state that changed since startDate are included.
        /// </summary>
        public ICollection<TaskEventAppDTO> GetByLastUpdate(DateTime startDate, User userData, long propertyId)
        {
            List<TaskEventAppDTO> numbers = new List<TaskEventAppDTO>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		t.\"Id\" ");
                        sql.AppendLine("		,t.\"Description\" ");
                        sql.AppendLine("		,t.\"StartTime\" ");
                        sql.AppendLine("		,t.\"EndTime\" ");
                        sql.AppendLine("		,t.\"Status\" ");
                        sql.AppendLine("		,u.\"Id\" UserId ");
                        sql.AppendLine("		,u.\"Name\" UserName ");
                        sql.AppendLine("		,u.\"Email\" ");
                        sql.AppendLine("		,u.\"Username\" UserUsername ");
                        sql.AppendLine("		,u.\"Active\" ");
                        sql.AppendLine("		,e.\"Id\" EventId ");
                        sql.AppendLine("		,e.\"InputTypeId\"  ");
                        sql.AppendLine("		,e.\"LotId\" ");
                        sql.AppendLine("		,e.\"AnimalId\" ");
                        sql.AppendLine("		,et.\"Name\" EventTypeName ");
                        sql.AppendLine("		,et.\"HistoryTypeId\" ");
                        sql.AppendLine("		,et.\"Label\" ");
                        // Label is selected twice, the second time as EventTypeLabel; both columns
                        // hold the same value.
                        sql.AppendLine("		,et.\"Label\" EventTypeLabel ");
                        sql.AppendLine("		,et.\"Default\"  ");
                        sql.AppendLine("		,et.\"Id\" EventTypeId ");
                        sql.AppendLine("		,etf.\"FatherTypeId\" EventTypeFatherId ");
                        sql.AppendLine("		,ed.\"Id\" EventDayId ");
                        sql.AppendLine("		,ed.\"Date\" EventDayDate ");                        
                        // Two correlated subqueries each take the newest historic row by Date for
                        // the task. TypeUpdate and LastUpdate describe the latest change, not the
                        // first one at or after startDate.
                        sql.AppendLine("		,(SELECT  tvh.\"Type\" FROM \"TaskEventHistoric\" tvh where t.\"Id\" = tvh.\"TaskEventId\" order by tvh.\"Date\" desc limit 1 ) as TypeUpdate ");
                        sql.AppendLine("		,(SELECT  tvh.\"Date\" FROM \"TaskEventHistoric\" tvh where t.\"Id\" = tvh.\"TaskEventId\" order by tvh.\"Date\" desc limit 1 ) as LastUpdate ");
                        sql.AppendLine("FROM \"TaskEvent\" t ");
                        sql.AppendLine("INNER JOIN \"TaskEventUser\" teu ");
                        sql.AppendLine("   ON teu.\"TaskEventId\" = t.\"Id\"  ");
                        sql.AppendLine("INNER JOIN \"User\" u ");
                        sql.AppendLine("   ON teu.\"UserId\" = u.\"Id\"  ");
                        sql.AppendLine("INNER JOIN \"EventDay\" ed ");
                        sql.AppendLine("   ON ed.\"Id\" = t.\"EventDayId\"  ");
                        sql.AppendLine("INNER JOIN \"Event\" e ");
                        sql.AppendLine("   ON e.\"Id\" = ed.\"EventId\"  ");
                        sql.AppendLine("   AND e.\"PropertyId\" = @propertyId  ");
                        sql.AppendLine("INNER JOIN \"EventType\" et ");
                        sql.AppendLine("   ON e.\"EventTypeId\" = et.\"Id\"  ");
                        sql.AppendLine("INNER JOIN \"EventType\" etf ");
                        sql.AppendLine("   ON et.\"EventTypeFatherId\" = etf.\"Id\"  ");
                        sql.AppendLine("WHERE teu.\"UserId\" = @userId ");
                        // A task qualifies if any historic entry has Date ≥ startDate. For
                        // example, entries on days 1 and 10 with startDate on day 5 include the
                        // task, and LastUpdate is day 10.
                        sql.AppendLine("      AND  t.\"Id\" in (SELECT tvh.\"TaskEventId\" FROM \"TaskEventHistoric\" tvh WHERE tvh.\"Date\" >= @startDate) ");
                        sql.AppendLine("ORDER BY t.\"StartTime\" ");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("startDate", startDate);
                        cmd.Parameters.AddWithValue("userId", userData.Id);
                        cmd.Parameters.AddWithValue("propertyId", propertyId);

                        var reader = cmd.ExecuteReader();
                       
                        while (reader.Read())
                        {
                            // A new DTO per row with no grouping. A task linked to this user by
                            // two link rows would appear twice.
                            TaskEventAppDTO taskEventAppDTO = new TaskEventAppDTO();                            

                            if (reader["EventDayDate"] != DBNull.Value)
                            {
                                taskEventAppDTO.Date = Convert.ToDateTime(reader["EventDayDate"]);
                            }

                            taskEventAppDTO.Description = string.IsNullOrEmpty(reader["Description"].ToString()) ? null : reader["Description"].ToString();

                            if (reader["EndTime"] != DBNull.Value)
                            {
                                taskEventAppDTO.EndTime = TimeSpan.Parse(reader["EndTime"].ToString());
                            }

                            taskEventAppDTO.EventType = new EventType();

                            taskEventAppDTO.EventType.Id = string.IsNullOrEmpty(reader["EventTypeId"].ToString()) ? 0 : Convert.ToInt32(reader["EventTypeId"].ToString());
                            taskEventAppDTO.EventType.Name = string.IsNullOrEmpty(reader["EventTypeName"].ToString()) ? null : reader["EventTypeName"].ToString();
                            taskEventAppDTO.EventType.EventTypeFather = new EventType();
                            taskEventAppDTO.EventType.EventTypeFather.Id = string.IsNullOrEmpty(reader["EventTypeFatherId"].ToString()) ? 0 : Convert.ToInt32(reader["EventTypeFatherId"].ToString());
                            // Default types take Label as the localizer key for their display
                            // name; others keep the stored Name.
                            taskEventAppDTO.EventType.Default = !string.IsNullOrEmpty(reader["Default"].ToString()) && Convert.ToBoolean(reader["Default"]);
                            taskEventAppDTO.EventType.Label = string.IsNullOrEmpty(reader["Label"].ToString()) ? null : reader["Label"].ToString();
                            if (taskEventAppDTO.EventType.Default)
                            {
                                taskEventAppDTO.EventType.Label = string.IsNullOrEmpty(reader["EventTypeLabel"].ToString()) ? null : reader["EventTypeLabel"].ToString();
                                taskEventAppDTO.EventType.Name = _localizer[taskEventAppDTO.EventType.Label];
                            }
                            // An empty HistoryTypeId maps to enum value 0.
                            var historyTypeId = string.IsNullOrEmpty(reader["HistoryTypeId"].ToString()) ? 0 : Convert.ToInt32(reader["HistoryTypeId"].ToString());
                            taskEventAppDTO.EventType.SpecificEvent = (SpecificEventEnum)historyTypeId;

                            taskEventAppDTO.Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString());
                            var inputTypeId = string.IsNullOrEmpty(reader["InputTypeId"].ToString()) ? 0 : Convert.ToInt32(reader["InputTypeId"].ToString());
                            taskEventAppDTO.InputType = (InputTypeEnum)inputTypeId;
                            // AnimalId and LotId are both read whatever the input type, and each
                            // becomes 0 when NULL.
                            taskEventAppDTO.AnimalId = string.IsNullOrEmpty(reader["AnimalId"].ToString()) ? 0 : Convert.ToInt64(reader["AnimalId"].ToString());
                            taskEventAppDTO.LotId = string.IsNullOrEmpty(reader["LotId"].ToString()) ? 0 : Convert.ToInt64(reader["LotId"].ToString());

                            if (reader["LastUpdate"] != DBNull.Value)
                            {
                                taskEventAppDTO.LastUpdate = Convert.ToDateTime(reader["LastUpdate"]);
                            }
                            if (reader["StartTime"] != DBNull.Value)
                            {
                                taskEventAppDTO.StartTime = TimeSpan.Parse(reader["StartTime"].ToString());
                            }

                            // Status is stored as an integer and cast to the enum; NULL becomes
                            // value 0.
                            var statusTypeId = string.IsNullOrEmpty(reader["Status"].ToString()) ? 0 : Convert.ToInt32(reader["Status"].ToString());
                            taskEventAppDTO.TaskEventStatusEnum = (TaskEventStatusEnum)statusTypeId;

                            // When the newest entry's Type is NULL, UpdateType keeps the DTO's
                            // default value.
                            if (reader["TypeUpdate"] != DBNull.Value)
                            {
                                taskEventAppDTO.UpdateType = string.IsNullOrEmpty(reader["TypeUpdate"].ToString()) ? "" : reader["TypeUpdate"].ToString();
                            }
                            
                            numbers.Add(taskEventAppDTO);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter Tarefas", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            return numbers;
        }

        /// <summary>
        /// Lists the historic deletion entries (Type 'D') a user recorded on or after startDate,
        /// oldest first, as DTOs carrying only the task Id, the entry date and UpdateType "D".
        /// There is no property filter and no join to TaskEvent, so a task with two such entries
        /// yields two DTOs.
        /// </summary>
        public ICollection<TaskEventAppDTO> GetByLastDelete(DateTime startDate, User userData)
        {
            List<TaskEventAppDTO> numbers = new List<TaskEventAppDTO>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		tvh.\"TaskEventId\" ");
                        sql.AppendLine("		,tvh.\"Date\" ");
                        sql.AppendLine("FROM \"TaskEventHistoric\" tvh ");
                        sql.AppendLine("WHERE tvh.\"UserId\" = @userId ");
                        sql.AppendLine("      AND  tvh.\"Type\" = 'D' ");
                        sql.AppendLine("      AND tvh.\"Date\" >= @startDate ");
                        sql.AppendLine("ORDER BY tvh.\"Date\" ");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("startDate", startDate);
                        cmd.Parameters.AddWithValue("userId", userData.Id);

                        var reader = cmd.ExecuteReader();

                        while (reader.Read())
                        {
                            TaskEventAppDTO taskEventAppDTO = new TaskEventAppDTO();                            
                            // TaskEventId is the only task data available here; every other DTO
                            // field stays at its default.
                            taskEventAppDTO.Id = string.IsNullOrEmpty(reader["TaskEventId"].ToString()) ? 0 : Convert.ToInt64(reader["TaskEventId"].ToString());

                            if (reader["Date"] != DBNull.Value)
                            {
                                taskEventAppDTO.LastUpdate = Convert.ToDateTime(reader["Date"]);
                            }

                            // Fixed to "D", the same code the query filters on.
                            taskEventAppDTO.UpdateType = "D";

                            numbers.Add(taskEventAppDTO);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter Tarefas", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            return numbers;
        }

        /// <summary>
        /// Lists a user's tasks that are not done and still active, in every property, with no
        /// ORDER BY. Each becomes a TaskUserDTO holding times, day date and an event type
        /// description.
        /// </summary>
        public ICollection<TaskUserDTO> GetAllbyUserId(long userId)
        {
            _logger.LogDebug("enter in: ICollection<TaskEvent> GetAllbyUserId(long userId)");
            _logger.LogDebug("userId: [{0}]", userId);

            List<TaskUserDTO> taskUserDTO = new List<TaskUserDTO>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		t.\"Id\" ");
                        sql.AppendLine("		,t.\"Description\" ");
                        sql.AppendLine("		,t.\"StartTime\" ");
                        sql.AppendLine("		,t.\"EndTime\" ");
                        sql.AppendLine("		,ed.\"Date\" ");
                        sql.AppendLine("		,et.\"Label\" ");
                        sql.AppendLine("		,et.\"Name\" ");
                        sql.AppendLine("FROM \"TaskEvent\" t ");
                        sql.AppendLine("INNER JOIN \"TaskEventUser\" teu ");
                        sql.AppendLine("   ON teu.\"TaskEventId\" = t.\"Id\"  ");
                        sql.AppendLine("INNER JOIN \"EventDay\" ed ");
                        sql.AppendLine("   ON ed.\"Id\" = t.\"EventDayId\"  ");
                        sql.AppendLine("INNER JOIN \"Event\" e ");
                        sql.AppendLine("   ON e.\"Id\" = ed.\"EventId\"  ");
                        sql.AppendLine("INNER JOIN \"EventType\" et ");
                        sql.AppendLine("   ON e.\"EventTypeId\" = et.\"Id\"  ");
                        sql.AppendLine("WHERE teu.\"UserId\" = @userId ");
                        sql.AppendLine("AND t.\"Done\" = false ");
                        // Active = true drops soft-deleted tasks, and Done = false drops tasks
                        // closed through Update or UpdateTaskDone.
                        sql.AppendLine("AND t.\"Active\" = true ");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("userId", userId);

                        var reader = cmd.ExecuteReader();

                        TaskUserDTO taskUser = null;

                        // StartTime, EndTime and Date are parsed without NULL checks, so each
                        // returned row needs all three set.
                        while (reader.Read())
                        {
                            // EventTypeDescription uses the localized Label when the row has one,
                            // and otherwise the raw event type Name. For example, an empty Label
                            // with Name "N" gives "N".
                            taskUser = new TaskUserDTO
                            {
                                TaskId = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Description = string.IsNullOrEmpty(reader["Description"].ToString()) ? null : reader["Description"].ToString(),
                                StartTime = TimeSpan.Parse(reader["StartTime"].ToString()),
                                EndTime = TimeSpan.Parse(reader["EndTime"].ToString()),
                                Date = Convert.ToDateTime(reader["Date"]),
                                EventTypeDescription = string.IsNullOrEmpty(reader["Label"].ToString()) ? reader["Name"].ToString() : _localizer[reader["Label"].ToString()].Value
                            };
                            taskUserDTO.Add(taskUser);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter Tarefas", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<TaskEvent> GetAllbyUserId(long userId)");
            _logger.LogDebug("return: [{0}]", taskUserDTO);

            return taskUserDTO;
        }
    }
}
