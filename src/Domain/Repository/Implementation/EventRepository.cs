/*
 * Stores and reads events, their event days and their drug or supplement detail rows in PostgreSQL
 * through Npgsql, opening a new connection from the "WorkFlow" connection string in every public
 * method. Each write method (create, date update, full update, delete) runs all its statements in
 * one transaction that is committed at the end or rolled back on any exception, which is then
 * wrapped in RepositoryException. The injected drug and supplement repositories receive the same
 * open connection, so their rows belong to that unit of work. Delete and UpdateDate mostly set
 * Active flags to false instead of removing rows, and both readers filter on Active = true, so
 * deactivated events and days drop out of GetById and List. In those two methods task-event users,
 * task events, event days and the event are handled in a fixed order, because later filters depend
 * on flags that earlier steps leave unchanged.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Text;
using Animal = LorveNo.Domain.Models.Animal;
using Event = LorveNo.Domain.Models.Event;
using User = LorveNo.Domain.Models.User;

namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// Gets GetConnectionString and CloseResources from NpgsqlBaseRepository. Every public method
    /// opens and closes its own connection and transaction, so nothing is kept between calls and
    /// the instance holds only the injected collaborators.
    /// </summary>
    public class EventRepository : NpgsqlBaseRepository, IEventRepository
    {
        /// <summary>
        /// Used only for debug traces of method entry, arguments and returned objects.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Turns the stored labels of default event types and of father types into display names in
        /// List.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;
        /// <summary>
        /// Its CreateCommand and DeleteByEventIdCommand are called with this repository's open
        /// connection, so drug detail rows are written inside the transaction opened here.
        /// </summary>
        private readonly IEventDrugRepository _eventDrugRepository;
        /// <summary>
        /// Used like the drug repository, on the same connection, for supplement detail rows.
        /// </summary>
        private readonly IEventSupplementRepository _eventSupplementRepository;

        /// <summary>
        /// Stores the four collaborators as given. No null checks are made, so a missing
        /// collaborator fails only when a method first uses it.
        /// </summary>
        public EventRepository(ILogger<EventRepository> logger,
            IStringLocalizer<ServiceResource> localizer,
            IEventDrugRepository eventDrugRepository,
            IEventSupplementRepository eventSupplementRepository)
        {
            _logger = logger;
            _localizer = localizer;
            _eventDrugRepository = eventDrugRepository;
            _eventSupplementRepository = eventSupplementRepository;
        }

        /// <summary>
        /// Inserts the Event row, its drug or supplement detail if the event type asks for one, and
        /// one row per EventDay. It writes the generated ids back into the passed object and its
        /// days, and returns that same object.
        /// </summary>
        public Event Create(Event eventt)
        {
            _logger.LogDebug("enter in: Event Create(Event event)");
            _logger.LogDebug("event: [{0}]", eventt);

            // Each call opens its own connection and disposes it at the end of the using block.
            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    // One transaction covers the event insert, the detail row and every day, so a
                    // failure in any of them leaves no partial event stored.
                    using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("INSERT INTO public.\"Event\" ");
                                sql.AppendLine("           (\"EventTypeId\" ");
                                sql.AppendLine("           ,\"OwnerId\" ");
                                sql.AppendLine("           ,\"Description\" ");
                                sql.AppendLine("           ,\"StartDate\" ");
                                sql.AppendLine("           ,\"EndDate\" ");
                                sql.AppendLine("           ,\"InputTypeId\" ");
                                sql.AppendLine("           ,\"LotId\" ");
                                sql.AppendLine("           ,\"AnimalId\" ");
                                sql.AppendLine("           ,\"PropertyId\")  ");
                                sql.AppendLine("VALUES ");
                                sql.AppendLine("           (@eventTypeId ");
                                sql.AppendLine("           ,@ownerId ");
                                sql.AppendLine("           ,@description ");
                                sql.AppendLine("           ,@startDate ");
                                sql.AppendLine("           ,@endDate ");
                                sql.AppendLine("           ,@inputTypeId ");
                                sql.AppendLine("           ,@lotId ");
                                sql.AppendLine("           ,@animalId ");
                                sql.AppendLine("           ,@propertyId);  ");
                                // lastval() returns the value most recently taken from a sequence
                                // in this session, here the new Event id, and ExecuteScalar hands
                                // it back. It has to follow the insert directly, in the same
                                // command, so that no other sequence call comes in between.
                                sql.AppendLine("SELECT lastval(); ");

                                cmd.CommandText = sql.ToString();

                                // EventType, Owner and Property are dereferenced without null
                                // checks, so they must be set. A null throws inside the inner try
                                // and rolls the transaction back.
                                cmd.Parameters.AddWithValue("eventTypeId", eventt.EventType.Id);
                                cmd.Parameters.AddWithValue("ownerId", eventt.Owner.Id);
                                // A null Description is sent as DBNull.Value so that the column is
                                // stored as SQL NULL.
                                cmd.Parameters.AddWithValue("description", eventt.Description ?? (object)DBNull.Value);
                                cmd.Parameters.AddWithValue("startDate", eventt.StartDate);
                                // An event without EndDate is stored with EndDate equal to
                                // StartDate, that is, as a one-day event. Both update methods
                                // apply the same fallback.
                                if(eventt.EndDate != null)
                                    cmd.Parameters.AddWithValue("endDate", eventt.EndDate);
                                else
                                    cmd.Parameters.AddWithValue("endDate", eventt.StartDate);
                                cmd.Parameters.AddWithValue("propertyId", eventt.Property.Id);
                                // The enum goes in as its integer value. GetById casts the column
                                // back to InputTypeEnum.
                                cmd.Parameters.AddWithValue("inputTypeId", (int)eventt.InputType);
                                // Lot and Animal are optional. The cast to object gives both
                                // branches of the conditional the same type, so a missing
                                // reference is stored as NULL.
                                cmd.Parameters.AddWithValue("lotId", eventt.Lot == null ? DBNull.Value : (object)eventt.Lot.Id);
                                cmd.Parameters.AddWithValue("animalId", eventt.Animal == null ? DBNull.Value : (object)eventt.Animal.Id);

                                // The id read back is cast to long, so the sequence value must
                                // arrive as bigint. Setting it on eventt here matters because the
                                // day inserts below read it through each day's Event reference.
                                eventt.Id = (long)cmd.ExecuteScalar();
                            }

                            // The event type's SpecificEvent decides whether a detail row is
                            // written. The cast requires the passed object to really be an
                            // EventDrug when the type says Drug. Otherwise InvalidCastException is
                            // thrown, caught below, and the whole insert is rolled back.
                            if (eventt.EventType.SpecificEvent == Enums.SpecificEventEnum.Drug)
                            {
                                _eventDrugRepository.CreateCommand((EventDrug)eventt, conn);
                            }

                            // Same rule for supplements: a Supplement event must be passed as an
                            // EventSupplement.
                            if (eventt.EventType.SpecificEvent == Enums.SpecificEventEnum.Supplement)
                            {
                                _eventSupplementRepository.CreateCommand((EventSupplement)eventt, conn);
                            }

                            // Each EventDay becomes one row. The event id comes from
                            // eventDay.Event.Id, not from eventt, so each day's Event must already
                            // carry the new id, as it does when it refers to eventt itself. An
                            // empty collection inserts no days. A null collection throws and rolls
                            // back.
                            foreach (var eventDay in eventt.EventDay)
                            {
                                using (var cmd = conn.CreateCommand())
                                {
                                    StringBuilder sql = new StringBuilder();
                                    sql.AppendLine("INSERT INTO public.\"EventDay\" ");
                                    sql.AppendLine("           (\"Date\" ");
                                    sql.AppendLine("           ,\"EventId\")  ");
                                    sql.AppendLine("VALUES ");
                                    sql.AppendLine("           (@date");
                                    sql.AppendLine("           ,@eventId);  ");
                                    sql.AppendLine("SELECT lastval(); ");

                                    cmd.CommandText = sql.ToString();

                                    cmd.Parameters.AddWithValue("date", eventDay.Date);
                                    cmd.Parameters.AddWithValue("eventId", eventDay.Event.Id);

                                    // The generated day id is written back, so the returned object
                                    // holds the stored ids of all its days.
                                    eventDay.Id = (long)cmd.ExecuteScalar();
                                }
                            }

                            // Commit only after the event, detail and all days have been written.
                            transaction.Commit();
                        }
                        catch (Exception e)
                        {
                            // Any failure above, including bad casts and null dereferences, undoes
                            // every insert made so far. The original exception is kept as the
                            // inner exception.
                            transaction.Rollback();
                            throw new RepositoryException("Erro ao tentar criar Evento", e);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    // Reached only for a PostgresException thrown outside the inner try, such as
                    // from conn.Open. The RepositoryException rethrown by the inner catch is not a
                    // PostgresException and passes straight through. Other exception types from
                    // Open propagate unwrapped.
                    throw new RepositoryException("Erro ao tentar criar Evento", e);
                }
                finally
                {
                    // Runs on success and on every failure path, before the using block disposes
                    // the connection.
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Event Create(Event eventt)");
            _logger.LogDebug("return: [{0}]", eventt);
            return eventt;
        }

        /// <summary>
        /// Moves an event to new dates and retires its scheduled days. With deleteEventDay null,
        /// every day of the event is deactivated along with its active-day task events, and one new
        /// day at StartDate is inserted. With a day given, only that day and its task events are
        /// retired and nothing is inserted. The Event row's StartDate and EndDate are updated in
        /// both cases. Example: an event with days d1, d2, d3 and UpdateDate(e, d2) leaves d1 and
        /// d3 active.
        /// </summary>
        public Event UpdateDate(Event eventt, EventDay deleteEventDay)
        {
            _logger.LogDebug("enter in: Event UpdateDate(Event eventt, EventDay deleteEventDay)");
            _logger.LogDebug("event: [{0}]", eventt);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            // Only the two date columns change; the other event columns stay as
                            // stored.
                            using (var cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("UPDATE public.\"Event\" ");
                                sql.AppendLine("		SET \"StartDate\" = @startDate ");
                                sql.AppendLine("		,\"EndDate\" = @endDate ");
                                sql.AppendLine("WHERE \"Id\" = @id");

                                cmd.CommandText = sql.ToString();

                                cmd.Parameters.AddWithValue("startDate", eventt.StartDate);
                                if (eventt.EndDate != null)
                                    cmd.Parameters.AddWithValue("endDate", eventt.EndDate);
                                else
                                    cmd.Parameters.AddWithValue("endDate", eventt.StartDate);
                                cmd.Parameters.AddWithValue("id", eventt.Id);

                                // ExecuteScalar runs the statement; its result is not used.
                                cmd.ExecuteScalar();
                            }

                            // Assignment rows are deleted for good, not deactivated. This
                            // statement has no Active filter, so in whole-event mode it also
                            // removes users from task events of days that were already inactive.
                            using (var cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("DELETE FROM public.\"TaskEventUser\" ");
                                sql.AppendLine("WHERE \"TaskEventId\" IN");
                                sql.AppendLine("   (SELECT TE.\"Id\" ");
                                sql.AppendLine("  FROM public.\"TaskEvent\" TE ");
                                sql.AppendLine("   INNER JOIN public.\"EventDay\" EV ON TE.\"EventDayId\" = EV.\"Id\"  ");
                                // One statement text serves two scopes: the whole event, by
                                // EventId, or one day, by its Id. The parameter added below must
                                // match the branch chosen here, because Npgsql binds parameters by
                                // name.
                                if (deleteEventDay == null)
                                {
                                    sql.AppendLine("WHERE EV.\"EventId\" = @eventId )");
                                }
                                else
                                {
                                    sql.AppendLine("WHERE EV.\"Id\" = @id )");
                                }

                                cmd.CommandText = sql.ToString();

                                if (deleteEventDay == null)
                                {
                                    cmd.Parameters.AddWithValue("eventId", eventt.Id);
                                }
                                else
                                {
                                    cmd.Parameters.AddWithValue("id", deleteEventDay.Id);
                                }
                                    
                                cmd.ExecuteScalar();
                            }

                            // Only task events of days that are still active are deactivated. This
                            // must run before the EventDay update below; after that update, the
                            // filter EV.Active = true would match nothing and the task events
                            // would stay active.
                            using (var cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("UPDATE public.\"TaskEvent\" ");
                                sql.AppendLine("		SET \"Active\" = false ");
                                sql.AppendLine("WHERE \"EventDayId\" IN");
                                sql.AppendLine("   (SELECT EV.\"Id\" ");
                                sql.AppendLine("  FROM public.\"EventDay\" EV ");
                                if (deleteEventDay == null)
                                {
                                    sql.AppendLine("WHERE EV.\"EventId\" = @eventId ");
                                }
                                else
                                {
                                    sql.AppendLine("WHERE EV.\"Id\" = @id ");
                                }   
                                sql.AppendLine("AND EV.\"Active\" = true)");

                                cmd.CommandText = sql.ToString();

                                if (deleteEventDay == null)
                                {
                                    cmd.Parameters.AddWithValue("eventId", eventt.Id);
                                }
                                else
                                {
                                    cmd.Parameters.AddWithValue("id", deleteEventDay.Id);
                                }
                                cmd.ExecuteScalar();
                            }

                            // Deactivates either every day of the event or just the given day. The
                            // rows stay in the table but are no longer returned by GetById's count
                            // or by List.
                            using (var cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("UPDATE public.\"EventDay\" ");
                                sql.AppendLine("		SET \"Active\" = false ");
                                if (deleteEventDay == null)
                                {
                                    sql.AppendLine("WHERE \"EventId\" = @eventId");
                                }
                                else
                                {
                                    sql.AppendLine("WHERE \"Id\" = @id");
                                }

                                cmd.CommandText = sql.ToString();

                                if (deleteEventDay == null)
                                {
                                    cmd.Parameters.AddWithValue("eventId", eventt.Id);
                                }
                                else
                                {
                                    cmd.Parameters.AddWithValue("id", deleteEventDay.Id);
                                }
                                    
                                cmd.ExecuteScalar();
                            }

                            // In whole-event mode the retired days are replaced by a single active
                            // day at StartDate. EndDate adds no further days here. The new row's
                            // id is discarded and eventt.EventDay is left as it was, so the
                            // returned object does not include this day.
                            if (deleteEventDay == null)
                            {
                                using (var cmd = conn.CreateCommand())
                                {
                                    StringBuilder sql = new StringBuilder();
                                    sql.AppendLine("INSERT INTO public.\"EventDay\" ");
                                    sql.AppendLine("           (\"Date\" ");
                                    sql.AppendLine("           ,\"EventId\")  ");
                                    sql.AppendLine("VALUES ");
                                    sql.AppendLine("           (@date");
                                    sql.AppendLine("           ,@eventId);  ");
                                    sql.AppendLine("SELECT lastval(); ");

                                    cmd.CommandText = sql.ToString();

                                    cmd.Parameters.AddWithValue("date", eventt.StartDate);
                                    cmd.Parameters.AddWithValue("eventId", eventt.Id);

                                    cmd.ExecuteScalar();
                                }
                            }

                            // All five statements commit together, so a half-rescheduled event is
                            // never stored.
                            transaction.Commit();
                        }
                        catch (Exception e)
                        {
                            // Any failure restores the previous dates, task events and days, and
                            // the cause is wrapped as the inner exception.
                            transaction.Rollback();
                            throw new RepositoryException("Erro ao tentar atualizar Evento", e);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    // Same outer handling as in Create: only a PostgresException raised outside
                    // the inner try is wrapped here.
                    throw new RepositoryException("Erro ao tentar atualizar Evento", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Event Update(Event event)");
            _logger.LogDebug("return: [{0}]", eventt);
            return eventt;
        }

        /// <summary>
        /// Rewrites every column of the Event row, rebuilds its drug or supplement detail, deletes
        /// stored days outside the new date range and inserts the days carried in eventt.EventDay,
        /// all in one transaction. Unlike UpdateDate, days outside the range are deleted rather
        /// than deactivated, and no statement touches TaskEvent or TaskEventUser.
        /// </summary>
        public Event UpdateEventAndInsertDay(Event eventt)
        {
            _logger.LogDebug("enter in: Event Update(Event eventt)");
            _logger.LogDebug("event: [{0}]", eventt);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("UPDATE public.\"Event\" ");
                                sql.AppendLine("		SET \"EventTypeId\" = @eventTypeId ");
                                sql.AppendLine("		,\"OwnerId\" = @ownerId ");
                                sql.AppendLine("		,\"Description\" = @description ");
                                sql.AppendLine("		,\"StartDate\" = @startDate ");
                                sql.AppendLine("		,\"EndDate\" = @endDate ");
                                sql.AppendLine("		,\"PropertyId\" = @propertyId ");
                                sql.AppendLine("		,\"InputTypeId\" = @inputTypeId ");
                                sql.AppendLine("		,\"LotId\" = @lotId ");
                                sql.AppendLine("		,\"AnimalId\" = @animalId ");
                                sql.AppendLine("WHERE \"Id\" = @id");

                                cmd.CommandText = sql.ToString();

                                // As in Create, EventType, Owner and Property must be non-null; a
                                // null throws inside the inner try and rolls back.
                                cmd.Parameters.AddWithValue("eventTypeId", eventt.EventType.Id);
                                cmd.Parameters.AddWithValue("ownerId", eventt.Owner.Id);
                                cmd.Parameters.AddWithValue("description", eventt.Description ?? (object)DBNull.Value);
                                cmd.Parameters.AddWithValue("startDate", eventt.StartDate);
                                if (eventt.EndDate != null)
                                    cmd.Parameters.AddWithValue("endDate", eventt.EndDate);
                                else
                                    cmd.Parameters.AddWithValue("endDate", eventt.StartDate);
                                cmd.Parameters.AddWithValue("propertyId", eventt.Property.Id);
                                // The id parameter only selects the row to update. Npgsql matches
                                // parameters by name, so the order in which they are added does
                                // not matter.
                                cmd.Parameters.AddWithValue("id", eventt.Id);
                                cmd.Parameters.AddWithValue("inputTypeId", (int)eventt.InputType);
                                cmd.Parameters.AddWithValue("lotId", eventt.Lot == null ? DBNull.Value : (object)eventt.Lot.Id);
                                cmd.Parameters.AddWithValue("animalId", eventt.Animal == null ? DBNull.Value : (object)eventt.Animal.Id);

                                cmd.ExecuteScalar();
                            }

                            // Both detail tables are cleared first, whatever the new type is. So a
                            // change from drug to supplement, or to neither, leaves no old detail
                            // row, and an unchanged type gets a fresh row built from the current
                            // object.
                            _eventDrugRepository.DeleteByEventIdCommand(eventt.Id, conn);
                            _eventSupplementRepository.DeleteByEventIdCommand(eventt.Id, conn);

                            // The cast requires an EventDrug instance for drug events; a mismatch
                            // throws and rolls back the whole update.
                            if (eventt.EventType.SpecificEvent == Enums.SpecificEventEnum.Drug)
                            {
                                _eventDrugRepository.CreateCommand((EventDrug)eventt, conn);
                            }

                            if (eventt.EventType.SpecificEvent == Enums.SpecificEventEnum.Supplement)
                            {
                                _eventSupplementRepository.CreateCommand((EventSupplement)eventt, conn);
                            }

                            // Stored days before the new start or after the new end are deleted;
                            // days on either bound are kept. Example: a range of days 1 to 10
                            // changed to days 3 to 5 deletes days 1, 2 and 6 to 10 and keeps days
                            // 3, 4 and 5.
                            using (var cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("DELETE FROM public.\"EventDay\" ");
                                sql.AppendLine("WHERE \"EventId\" = @eventId");
                                sql.AppendLine("and (\"Date\" < @startDate or \"Date\" > @endDate)");

                                cmd.CommandText = sql.ToString();

                                cmd.Parameters.AddWithValue("startDate", eventt.StartDate);
                                // A missing EndDate falls back to StartDate, as in the update above.
                                cmd.Parameters.AddWithValue("endDate", eventt.EndDate ?? eventt.StartDate);
                                cmd.Parameters.AddWithValue("eventId", eventt.Id);

                                cmd.ExecuteScalar();
                            }

                            // Each supplied day is inserted as a new row with eventt.Id as its
                            // event, so here the day's own Event reference is not read. Rows kept
                            // by the trim above are left as they are and are not compared with the
                            // collection. A null collection throws and rolls back everything.
                            foreach (var eventDay in eventt.EventDay)
                            {
                                using (var cmd = conn.CreateCommand())
                                {
                                    StringBuilder sql = new StringBuilder();
                                    sql.AppendLine("INSERT INTO public.\"EventDay\" ");
                                    sql.AppendLine("           (\"Date\" ");
                                    sql.AppendLine("           ,\"EventId\")  ");
                                    sql.AppendLine("VALUES ");
                                    sql.AppendLine("           (@date");
                                    sql.AppendLine("           ,@eventId);  ");
                                    sql.AppendLine("SELECT lastval(); ");

                                    cmd.CommandText = sql.ToString();

                                    cmd.Parameters.AddWithValue("date", eventDay.Date);
                                    cmd.Parameters.AddWithValue("eventId", eventt.Id);

                                    // The generated id is written back into each supplied day, so
                                    // the returned event carries the ids of the rows just
                                    // inserted.
                                    eventDay.Id = (long)cmd.ExecuteScalar();
                                }
                            }

                            // Commits the row update, detail rebuild, trim and inserts together.
                            transaction.Commit();
                        }
                        catch (Exception e)
                        {
                            // Any failure restores the previous event columns, detail row and
                            // days.
                            transaction.Rollback();
                            throw new RepositoryException("Erro ao tentar atualizar Evento", e);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar atualizar Evento", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Event Update(Event event)");
            _logger.LogDebug("return: [{0}]", eventt);
            return eventt;
        }

        /// <summary>
        /// Deletes an event of a given property by deactivating it. In order, it removes task-event
        /// user links, deactivates task events and event days, removes drug and supplement details,
        /// and finally deactivates the event. The SQL built here matches the event only together
        /// with its propertyId. No error is raised when nothing matches, and the drug and
        /// supplement repositories receive only the id.
        /// </summary>
        public void Delete(long id, long propertyId)
        {
            _logger.LogDebug("enter in: void Delete(long id, long propertyId)");
            _logger.LogDebug("id: [{0}]", id);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            // Assignment rows are deleted for good. This has to happen while the
                            // task events they point to can still be found through the joins
                            // below.
                            using (var cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("DELETE FROM public.\"TaskEventUser\" ");
                                sql.AppendLine("WHERE \"TaskEventId\" IN");
                                sql.AppendLine("   (SELECT TE.\"Id\" ");
                                sql.AppendLine("  FROM public.\"TaskEvent\" TE ");
                                sql.AppendLine("   INNER JOIN public.\"EventDay\" EV ON TE.\"EventDayId\" = EV.\"Id\"  ");
                                sql.AppendLine("   INNER JOIN public.\"Event\" E ON E.\"Id\" = EV.\"EventId\"  ");
                                sql.AppendLine("   WHERE E.\"PropertyId\" = @propertyId");
                                sql.AppendLine("   AND E.\"Id\" = @id)");

                                cmd.CommandText = sql.ToString();

                                cmd.Parameters.AddWithValue("id", id);
                                cmd.Parameters.AddWithValue("propertyId", propertyId);

                                cmd.ExecuteScalar();
                            }

                            // Only task events of active days are deactivated, so this must run
                            // before the EventDay update. Once the days are inactive, the
                            // EV.Active = true filter would match none of them.
                            using (var cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("UPDATE public.\"TaskEvent\" ");
                                sql.AppendLine("		SET \"Active\" = false ");
                                sql.AppendLine("WHERE \"EventDayId\" IN");
                                sql.AppendLine(" (SELECT EV.\"Id\" ");
                                sql.AppendLine("  FROM public.\"EventDay\" EV ");
                                sql.AppendLine("       INNER JOIN public.\"Event\" E   ");
                                sql.AppendLine("           ON E.\"Id\" = EV.\"EventId\" ");
                                sql.AppendLine("  WHERE E.\"PropertyId\" = @propertyId  ");
                                sql.AppendLine("  AND E.\"Id\" = @id AND EV.\"Active\" = true)");

                                cmd.CommandText = sql.ToString();

                                cmd.Parameters.AddWithValue("id", id);
                                cmd.Parameters.AddWithValue("propertyId", propertyId);

                                cmd.ExecuteScalar();
                            }

                            // The subquery requires the Event itself to still be active, so this
                            // must run before the final Event update. On a second Delete of the
                            // same event, after it has been deactivated, the days are left
                            // untouched.
                            using (var cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("UPDATE public.\"EventDay\" ");
                                sql.AppendLine("	SET \"Active\" = false ");
                                sql.AppendLine("WHERE \"EventId\" IN ");
                                sql.AppendLine("   (SELECT \"Id\" FROM public.\"Event\" ");
                                sql.AppendLine("   WHERE \"PropertyId\" = @propertyId ");
                                sql.AppendLine("   AND \"Id\" = @id AND \"Active\" = true) ");
                                sql.AppendLine("AND \"EventId\" = @id ");

                                cmd.CommandText = sql.ToString();

                                cmd.Parameters.AddWithValue("id", id);
                                cmd.Parameters.AddWithValue("propertyId", propertyId);

                                cmd.ExecuteScalar();
                            }

                            // Detail rows are removed by event id alone on the shared connection,
                            // so they are rolled back with the rest if a later step fails.
                            _eventDrugRepository.DeleteByEventIdCommand(id, conn);

                            _eventSupplementRepository.DeleteByEventIdCommand(id, conn);

                            // Last step: the Event row stays in the table with Active set to
                            // false. GetById then returns null for it, and List leaves it out.
                            using (var cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("UPDATE public.\"Event\" ");
                                sql.AppendLine("	SET \"Active\" = false ");
                                sql.AppendLine("WHERE \"Id\" = @id");
                                sql.AppendLine("   AND \"PropertyId\" = @propertyId");

                                cmd.CommandText = sql.ToString();

                                cmd.Parameters.AddWithValue("id", id);
                                cmd.Parameters.AddWithValue("propertyId", propertyId);

                                cmd.ExecuteScalar();
                            }

                            // All deactivations and deletions commit together, so an event is
                            // never left with some of its days active.
                            transaction.Commit();
                        }
                        catch (Exception e)
                        {
                            // Any failure restores every link, flag and detail row touched above.
                            transaction.Rollback();
                            throw new RepositoryException("Erro ao tentar deletar Evento", e);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar deletar Evento", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: void Delete(long id, long property)");
        }

        /// <summary>
        /// Loads one active event of the property with its type, owner, property, lot or animal
        /// reference, drug or supplement detail and its number of active days. Returns null when no
        /// row matches because the id is unknown, belongs to another property, or the event is
        /// inactive. The concrete type depends on HistoryTypeId: EventDrug for the Drug value,
        /// EventSupplement for the Supplement value, and a plain Event otherwise.
        /// </summary>
        public Event GetById(long id, long propertyId)
        {
            _logger.LogDebug("enter in: Event GetById(long id, long propertyId)");
            _logger.LogDebug("id: [{0}]", id);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            Event result = null;

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		e.\"Id\" ");
                        sql.AppendLine("		,e.\"EventTypeId\" ");
                        sql.AppendLine("		,e.\"OwnerId\" ");
                        sql.AppendLine("		,e.\"Description\" ");
                        sql.AppendLine("		,e.\"StartDate\" ");
                        sql.AppendLine("		,e.\"EndDate\" ");
                        sql.AppendLine("		,e.\"PropertyId\" ");
                        sql.AppendLine("		,e.\"LotId\" ");
                        sql.AppendLine("		,e.\"AnimalId\" ");
                        sql.AppendLine("		,e.\"InputTypeId\" ");
                        sql.AppendLine("		,et.\"Name\" EventTypeName ");
                        sql.AppendLine("		,et.\"Label\" EventTypeLabel ");
                        sql.AppendLine("		,et.\"HistoryTypeId\" ");
                        sql.AppendLine("		,d.\"Shortage\" ");
                        sql.AppendLine("		,d.\"Immunization\" ");
                        sql.AppendLine("		,d.\"Dosage\" ");
                        sql.AppendLine("		,d.\"Name\" DrugName ");
                        sql.AppendLine("		,d.\"Id\" DrugId ");
                        sql.AppendLine("		,s.\"Id\" AS SupplementId ");
                        sql.AppendLine("		,s.\"Name\" AS SupplementName ");
                        // GROUP BY folds back the rows multiplied by the day, supplement and
                        // ingredient joins, and DISTINCT counts each active day once. Example: 3
                        // active days and a supplement with 2 ingredients give 6 joined rows, but
                        // one grouped row with CountEventDay = 3. With no active day, the LEFT
                        // JOIN still yields the event, with a count of 0.
                        sql.AppendLine("		,COUNT(DISTINCT ed.\"Id\") CountEventDay ");
                        sql.AppendLine("FROM public.\"Event\" e ");
                        sql.AppendLine("   INNER JOIN public.\"EventType\" et ");
                        sql.AppendLine("   ON et.\"Id\" = e.\"EventTypeId\" ");
                        sql.AppendLine("LEFT JOIN public.\"EventDay\" ed ");
                        sql.AppendLine("   ON ed.\"EventId\" = e.\"Id\" ");
                        sql.AppendLine("   AND ed.\"Active\" = true ");
                        // The drug tables join only when the event type's HistoryTypeId equals the
                        // Drug enum value passed as @specificEventDrug. For any other type the
                        // drug columns come back NULL, even if an EventDrug row exists. The
                        // supplement joins have no such condition.
                        sql.AppendLine("LEFT JOIN public.\"EventDrug\" er ");
                        sql.AppendLine("   ON et.\"HistoryTypeId\" = @specificEventDrug ");
                        sql.AppendLine("   AND er.\"EventId\" = e.\"Id\" ");
                        sql.AppendLine("LEFT JOIN public.\"EventSupplement\" es ");
                        sql.AppendLine("   ON es.\"EventId\" = e.\"Id\" ");
                        sql.AppendLine("LEFT JOIN public.\"Drug\" d ");
                        sql.AppendLine("   ON et.\"HistoryTypeId\" = @specificEventDrug ");
                        sql.AppendLine("   AND er.\"DrugId\" = d.\"Id\" ");
                        sql.AppendLine("LEFT JOIN public.\"Supplement\" s ");
                        sql.AppendLine("   ON s.\"Id\" = es.\"SupplementId\" ");
                        sql.AppendLine("LEFT JOIN public.\"SupplementType\" st ");
                        sql.AppendLine("   ON st.\"Id\" = s.\"SupplementTypeId\" ");
                        sql.AppendLine("LEFT JOIN \"SupplementIngredient\" si ");

                        sql.AppendLine("	ON si.\"SupplementId\" = s.\"Id\" ");
                        sql.AppendLine("LEFT JOIN \"Ingredient\" i ");
                        sql.AppendLine("	ON si.\"IngredientId\" = i.\"Id\" ");
                        sql.AppendLine("WHERE e.\"Id\" = @id ");
                        sql.AppendLine("   AND e.\"PropertyId\" = @propertyId");
                        sql.AppendLine("   AND e.\"Active\" = true");
                        sql.AppendLine("GROUP BY e.\"Id\" ");
                        sql.AppendLine("	    ,e.\"EventTypeId\" ");
                        sql.AppendLine("	    ,e.\"OwnerId\" ");
                        sql.AppendLine("	    ,e.\"Description\" ");
                        sql.AppendLine("	    ,e.\"StartDate\" ");
                        sql.AppendLine("	    ,e.\"EndDate\" ");
                        sql.AppendLine("	    ,e.\"PropertyId\" ");
                        sql.AppendLine("	    ,et.\"Name\" ");
                        sql.AppendLine("	    ,et.\"Label\" ");
                        sql.AppendLine("	    ,et.\"HistoryTypeId\" ");
                        sql.AppendLine("		,d.\"Name\" ");
                        sql.AppendLine("		,d.\"Shortage\" ");
                        sql.AppendLine("		,d.\"Immunization\" ");
                        sql.AppendLine("		,d.\"Dosage\" ");
                        sql.AppendLine("		,d.\"Id\" ");
                        sql.AppendLine("		,s.\"Id\" ");
                        sql.AppendLine("		,s.\"Name\"  ");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("id", id);
                        cmd.Parameters.AddWithValue("propertyId", propertyId);
                        // The enum is sent as its integer so that it can be compared with the
                        // integer HistoryTypeId column.
                        cmd.Parameters.AddWithValue("specificEventDrug", (int)Enums.SpecificEventEnum.Drug);

                        var reader = cmd.ExecuteReader();

                        // The grouped query gives one row per distinct supplement, so an event
                        // with several supplement rows yields several rows. Each iteration
                        // rebuilds result from scratch, so the last row read is the one returned.
                        while (reader.Read())
                        {
                            // A NULL HistoryTypeId becomes an empty string through DBNull's
                            // ToString and maps to enum value 0. Any other value is parsed as text
                            // and cast to SpecificEventEnum.
                            Enums.SpecificEventEnum specificEvent = string.IsNullOrEmpty((reader["HistoryTypeId"]).ToString()) ? 0 : (Enums.SpecificEventEnum)Convert.ToInt32(reader["HistoryTypeId"].ToString());
                            if (specificEvent == Enums.SpecificEventEnum.Drug)
                            {
                                result = new EventDrug();
                                result.Id = reader["Id"] == DBNull.Value ? 0 : Convert.ToInt64(reader["Id"]);
                                var drug = new Drug();
                                // Numeric drug columns go through ToString and Convert.ToInt32,
                                // with NULL read as 0. Dosage stays text, and a NULL dosage or
                                // name becomes null.
                                drug.Immunization = reader["Immunization"] == DBNull.Value ? 0 : Convert.ToInt32(reader["Immunization"].ToString());
                                drug.Dosage = reader["Dosage"] == DBNull.Value ? null : reader["Dosage"].ToString(); ;
                                drug.Shortage = reader["Shortage"] == DBNull.Value ? 0 : Convert.ToInt32(reader["Shortage"].ToString());
                                drug.Name = reader["DrugName"] == DBNull.Value ? null : reader["DrugName"].ToString();
                                drug.Id = reader["DrugId"] == DBNull.Value ? 0 : Convert.ToInt64(reader["DrugId"].ToString());
                                ((EventDrug)result).Drug = drug;
                            }
                            else if (specificEvent == Enums.SpecificEventEnum.Supplement)
                            {
                                result = new EventSupplement();
                                var supplement = new Supplement();
                                // A supplement event without a stored supplement row still gets a
                                // Supplement object, with Id 0 and a null name.
                                supplement.Id = string.IsNullOrEmpty(reader["SupplementId"].ToString()) ? 0 : Convert.ToInt32(reader["SupplementId"].ToString());
                                supplement.Name = string.IsNullOrEmpty(reader["SupplementName"].ToString()) ? null : reader["SupplementName"].ToString();
                                ((EventSupplement)result).Supplement = supplement;
                            }
                            else
                            {
                                result = new Event();
                            }

                            result.Id = (reader["Id"] == DBNull.Value ? 0 : Convert.ToInt64(reader["Id"]));
                            result.Description = reader["Description"] == DBNull.Value ? null : reader["Description"].ToString();
                            // A NULL InputTypeId is read as 0 before the cast to InputTypeEnum.
                            result.InputType = (Enums.InputTypeEnum)(reader["InputTypeId"] == DBNull.Value ? 0 : Convert.ToInt32(reader["InputTypeId"]));
                            // Only one reference is filled in: Lot when the input type is Lot, and
                            // Animal for every other value, including 0 from a NULL column. A NULL
                            // id inside either becomes 0.
                            if (result.InputType == Enums.InputTypeEnum.Lot)
                            {
                                result.Lot = new Lot();
                                result.Lot.Id = reader["LotId"] == DBNull.Value ? 0 : Convert.ToInt64(reader["LotId"]);
                            }
                            else
                            {
                                result.Animal = new Animal();
                                result.Animal.Id = reader["AnimalId"] == DBNull.Value ? 0 : Convert.ToInt64(reader["AnimalId"]);
                            }

                            // A NULL date leaves the property at whatever value a new object has.
                            if (reader["StartDate"] != DBNull.Value)
                                result.StartDate = Convert.ToDateTime(reader["StartDate"].ToString());
                            if (reader["EndDate"] != DBNull.Value)
                                result.EndDate = Convert.ToDateTime(reader["EndDate"].ToString());
                            // The event type here carries only its id, name and the SpecificEvent
                            // already worked out above.
                            var eventType = new EventType();
                            eventType.Id = string.IsNullOrEmpty(reader["EventTypeId"].ToString()) ? 0 : Convert.ToInt32(reader["EventTypeId"].ToString());
                            eventType.Name = reader["EventTypeName"] == DBNull.Value ? null : reader["EventTypeName"].ToString();
                            eventType.SpecificEvent = specificEvent;

                            if (eventType.Default)
                            {
                                eventType.Label = string.IsNullOrEmpty(reader["EventTypeFatherLabel"].ToString()) ? null : reader["EventTypeFatherLabel"].ToString(); ;
                                eventType.Name = _localizer[eventType.EventTypeFather.Label];
                            }

                            eventType.Name = string.IsNullOrEmpty(reader["EventTypeName"].ToString()) ? null : reader["EventTypeName"].ToString();
                            // Owner and Property below are bare objects holding only their ids.
                            // Ids that come back NULL become 0.
                            result.EventType = eventType;
                            var owner = new User();
                            owner.Id = string.IsNullOrEmpty(reader["OwnerId"].ToString()) ? 0 : Convert.ToInt32(reader["OwnerId"].ToString());
                            result.Owner = owner;
                            var property = new Property();
                            property.Id = string.IsNullOrEmpty(reader["PropertyId"].ToString()) ? 0 : Convert.ToInt32(reader["PropertyId"].ToString());
                            result.Property = property;
                            // COUNT never returns NULL, so this conversion needs no DBNull check.
                            result.CountEventDay = Convert.ToInt64(reader["CountEventDay"]);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    // Reading errors are wrapped. Because there is no inner try here, a
                    // PostgresException from Open, from the query or from reading rows all ends up
                    // in this handler.
                    throw new RepositoryException("Erro ao tentar obter Evento", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: Event GetById(int id)");
            _logger.LogDebug("return: [{0}]", result);
            return result;
        }

        /// <summary>
        /// Returns the property's active events that have at least one active day in the inclusive
        /// range [startDate, endDate], keyed by event id. Each event carries only its days inside
        /// that range. The query yields one row per matching day: an event's first row builds it,
        /// and every row adds one EventDay. Example: event 9 with active days on the 1st, 2nd and
        /// 4th and a range from the 2nd to the 4th gives one entry, key 9, with two days. Drug,
        /// supplement, lot and animal data are not loaded.
        /// </summary>
        public IDictionary<long, Event> List(DateTime startDate, DateTime endDate, long propertyId)
        {
            _logger.LogDebug("enter in: IDictionary<long, Event> List(DateTime startDate, DateTime endDate, long propertyId)");
            _logger.LogDebug("startDate: [{0}]", startDate);
            _logger.LogDebug("endDate: [{0}]", endDate);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            // An empty dictionary, not null, is returned when nothing matches.
            IDictionary<long, Event> result = new Dictionary<long, Event>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		e.\"Id\" ");
                        sql.AppendLine("		,e.\"EventTypeId\" ");
                        sql.AppendLine("		,e.\"OwnerId\" ");
                        sql.AppendLine("		,e.\"Description\" ");
                        sql.AppendLine("		,e.\"StartDate\" ");
                        sql.AppendLine("		,e.\"EndDate\" ");
                        sql.AppendLine("		,e.\"PropertyId\" ");
                        sql.AppendLine("		,et.\"HistoryTypeId\" ");
                        sql.AppendLine("		,et.\"Name\" as EventTypeName ");
                        sql.AppendLine("		,et.\"Label\" as EventTypeLabel ");
                        sql.AppendLine("		,et.\"Default\" as EventTypeDefault ");
                        sql.AppendLine("		,ed.\"Date\" as EventyDayDate ");
                        sql.AppendLine("		,ed.\"Id\" as EventyDayId ");
                        sql.AppendLine("		,ety.\"Name\" as EventTypeFatherName ");
                        sql.AppendLine("		,ety.\"Label\" as EventTypeFatherLabel ");
                        sql.AppendLine("		,ety.\"FatherTypeId\" as EventTypeFatherId ");
                        sql.AppendLine("FROM public.\"Event\" e ");
                        // The inner join drops events with no active day in the range, even if the
                        // event's own StartDate and EndDate overlap it.
                        sql.AppendLine("INNER JOIN public.\"EventDay\" ed ");
                        sql.AppendLine("   ON ed.\"EventId\" = e.\"Id\" ");
                        sql.AppendLine("   AND (ed.\"Date\" >= @startDate ");
                        sql.AppendLine("   AND ed.\"Date\" <= @endDate ");
                        sql.AppendLine("   AND ed.\"Active\" = true) ");
                        // The event type and its father are joined with LEFT JOIN, so missing rows
                        // give NULL columns, which are read below as 0, null or false.
                        sql.AppendLine("LEFT JOIN public.\"EventType\" et ");
                        sql.AppendLine("   ON et.\"Id\" = e.\"EventTypeId\" ");
                        sql.AppendLine("LEFT JOIN public.\"EventType\" ety ");
                        sql.AppendLine("   ON ety.\"Id\" = et.\"EventTypeFatherId\" ");
                        sql.AppendLine("WHERE e.\"PropertyId\" = @propertyId ");
                        sql.AppendLine("AND e.\"Active\" = true ");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("startDate", startDate);
                        cmd.Parameters.AddWithValue("endDate", endDate);
                        cmd.Parameters.AddWithValue("propertyId", propertyId);

                        var reader = cmd.ExecuteReader();

                        // Holds the event belonging to the current row, whether it was just built
                        // or found in the dictionary.
                        Event convertedAnimalEvent = null;
                        while (reader.Read())
                        {
                            long id = reader["Id"] == DBNull.Value ? 0 : Convert.ToInt64(reader["Id"]);

                            // There is no ORDER BY, so the rows of one event need not be adjacent.
                            // The dictionary lookup finds the event wherever its rows appear.
                            if (result.ContainsKey(id))
                            {
                                convertedAnimalEvent = result[id];
                            }
                            else
                            {
                                // The list is created here so that the first row and every later
                                // row of this event can add their day to it.
                                convertedAnimalEvent = new Event()
                                {
                                    Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt32(reader["Id"].ToString()),
                                    Description = reader["Description"] == DBNull.Value ? null : reader["Description"].ToString(),
                                    EventDay = new List<EventDay>()
                                };

                                var eventType = new EventType();
                                eventType.Id = string.IsNullOrEmpty(reader["EventTypeId"].ToString()) ? 0 : Convert.ToInt32(reader["EventTypeId"].ToString());
                                eventType.Name = string.IsNullOrEmpty(reader["EventTypeName"].ToString()) ? null : reader["EventTypeName"].ToString();

                                // A NULL HistoryTypeId leaves SpecificEvent at its default value.
                                if (!string.IsNullOrEmpty(reader["HistoryTypeId"].ToString()))
                                    eventType.SpecificEvent = (Enums.SpecificEventEnum)Convert.ToInt32(reader["HistoryTypeId"]);
                                convertedAnimalEvent.EventType = eventType;

                                // A NULL Default column counts as false.
                                eventType.Default = string.IsNullOrEmpty(reader["EventTypeDefault"].ToString()) ? false : Convert.ToBoolean(reader["EventTypeDefault"]);

                                // For default event types the stored label is passed to the
                                // localizer, and the localized text replaces the name read from
                                // the table. When no translation exists, the localizer returns the
                                // key, so the label itself is shown.
                                if (eventType.Default)
                                {
                                    eventType.Label = string.IsNullOrEmpty(reader["EventTypeLabel"].ToString()) ? null : reader["EventTypeLabel"].ToString(); ;
                                    eventType.Name = _localizer[eventType.Label];
                                }

                                // The father type is attached only when this column comes back
                                // positive; NULL counts as 0 and skips it.
                                var eventTypeFatherId = reader["EventTypeFatherId"] == DBNull.Value ? 0 : Convert.ToInt64(reader["EventTypeFatherId"]);

                                if (eventTypeFatherId > 0)
                                {
                                    var eventTypeFather = new EventType();
                                    eventTypeFather.Id = eventTypeFatherId;
                                    eventTypeFather.Label = string.IsNullOrEmpty(reader["EventTypeFatherLabel"].ToString()) ? null : reader["EventTypeFatherLabel"].ToString(); ;
                                    // The father's name is always the localized form of its label,
                                    // whether or not the child type is a default one.
                                    eventTypeFather.Name = _localizer[eventTypeFather.Label];
                                    eventType.EventTypeFather = eventTypeFather;
                                }

                                var owner = new User();
                                owner.Id = reader["OwnerId"] == DBNull.Value ? 0 : Convert.ToInt64(reader["OwnerId"]);
                                convertedAnimalEvent.Owner = owner;

                                var property = new Property();
                                property.Id = string.IsNullOrEmpty(reader["PropertyId"].ToString()) ? 0 : Convert.ToInt32(reader["PropertyId"].ToString());
                                convertedAnimalEvent.Property = property;

                                if (reader["StartDate"] != DBNull.Value)
                                    convertedAnimalEvent.StartDate = Convert.ToDateTime(reader["StartDate"]);
                                if (reader["EndDate"] != DBNull.Value)
                                    convertedAnimalEvent.EndDate = Convert.ToDateTime(reader["EndDate"]);

                                // The event is added once, on its first row. Later rows find it
                                // through the lookup above.
                                result.Add(id, convertedAnimalEvent);
                            }

                            // Every row adds one day. The inner join on EventDay guarantees that
                            // the date and id columns are not NULL, so they are converted without
                            // checks.
                            var eventDay = new EventDay();
                            eventDay.Date = Convert.ToDateTime(reader["EventyDayDate"]);
                            eventDay.Id = Convert.ToInt64(reader["EventyDayId"]);

                            convertedAnimalEvent.EventDay.Add(eventDay);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    // Only a PostgresException is wrapped. Conversion errors while reading rows
                    // propagate unwrapped.
                    throw new RepositoryException("Erro ao tentar listar Dias do Evento", e);
                }
                finally
                {
                    // Runs whether reading succeeded or failed, before the using block disposes
                    // the connection.
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: IDictionary<long, Event> List(DateTime startDate, DateTime endDate, long propertyId)");
            _logger.LogDebug("return: [{0}]", result);
            return result;
        }
    }
}
