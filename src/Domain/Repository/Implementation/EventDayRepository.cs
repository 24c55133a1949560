/*
 * Stores and reads EventDay rows in PostgreSQL through Npgsql, each public method opening its own
 * connection from the "WorkFlow" connection string and passing it to CloseResources in a finally
 * block. Create inserts a day and hands back the same object with its generated key filled in.
 * GetById and GetAllByEventId read only rows whose Active flag is true, so a day switched off by
 * UpdateStatus drops out of both reads. UpdateStatus and Delete run several statements in one
 * transaction, changing the TaskEventUser and TaskEvent rows tied to the day before the EventDay
 * row itself, and roll all of it back if any step throws.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
namespace LorveNo.Domain.Repository.Implementation
{
    public class EventDayRepository : NpgsqlBaseRepository, IEventDayRepository
    {
        private readonly ILogger _logger;
        public EventDayRepository(ILogger<EventDayRepository> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Inserts one EventDay and writes the new key into eventDay.Id, so the caller's instance
        /// is changed in place and also returned. eventDay.Event must not be null, because its Id
        /// supplies the EventId column. Only PostgresException is wrapped in RepositoryException;
        /// any other exception leaves unwrapped.
        /// </summary>
        public EventDay Create(EventDay eventDay)
        {
            _logger.LogDebug("enter in: EventDay Create(EventDay eventDay)");
            _logger.LogDebug("eventDay: [{0}]", eventDay);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.AppendLine("INSERT INTO public.\"EventDay\" ");
                        sql.AppendLine("           (\"Date\" ");
                        sql.AppendLine("           ,\"EventId\")  ");
                        sql.AppendLine("VALUES ");
                        sql.AppendLine("           (@date");
                        sql.AppendLine("           ,@eventId);  ");
                        // lastval() returns the last value this session drew from a sequence,
                        // which here is the key the INSERT just took, so the new Id comes back in
                        // the same round trip.
                        sql.AppendLine("SELECT lastval(); ");
                        cmd.CommandText = sql.ToString();
                        
                        cmd.Parameters.AddWithValue("date", eventDay.Date);
                        cmd.Parameters.AddWithValue("eventId", eventDay.Event.Id);
                        // The cast only succeeds when ExecuteScalar returns a boxed long, which
                        // matches the bigint that lastval() yields.
                        eventDay.Id = (long)cmd.ExecuteScalar();
                        
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar criar EventDay", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: EventDay Create(EventDay eventDay)");
            _logger.LogDebug("return: [{0}]", eventDay);

            return eventDay;
        }

        /// <summary>
        /// Deactivates a day and its tasks instead of deleting them, as three statements in one
        /// transaction. It reads only eventDay.Id. A day that is already inactive still loses its
        /// TaskEventUser rows, but its TaskEvent rows are left as they are.
        /// </summary>
        public void UpdateStatus(EventDay eventDay){
            _logger.LogDebug("enter in: EventDay Update(EventDay eventDay)");
            _logger.LogDebug("eventDay: [{0}]", eventDay);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var tran = conn.BeginTransaction())
                    {
                        try
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                // Step one removes every TaskEventUser row whose TaskEvent belongs
                                // to this day, whether or not the day is active.
                                sql.AppendLine("DELETE FROM public.\"TaskEventUser\" ");
                                sql.AppendLine("WHERE \"TaskEventId\" IN");
                                sql.AppendLine("   (SELECT TE.\"Id\" ");
                                sql.AppendLine("  FROM public.\"TaskEvent\" TE ");
                                sql.AppendLine("   INNER JOIN public.\"EventDay\" EV ON TE.\"EventDayId\" = EV.\"Id\"  ");
                                sql.AppendLine("WHERE EV.\"Id\" = @id )");
                                cmd.CommandText = sql.ToString();
                                cmd.Parameters.AddWithValue("id", eventDay.Id);
                                cmd.ExecuteScalar();
                            }
                            using (var cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                // This step must come before the EventDay update below, because
                                // its subquery matches the day only while EV.Active is still true.
                                // If the order were swapped, the subquery would find nothing and
                                // the tasks would stay active.
                                sql.AppendLine("UPDATE public.\"TaskEvent\" ");
                                sql.AppendLine("		SET \"Active\" = false ");
                                sql.AppendLine("WHERE \"EventDayId\" IN");
                                sql.AppendLine("   (SELECT EV.\"Id\" ");
                                sql.AppendLine("    FROM public.\"EventDay\" EV ");
                                sql.AppendLine("    WHERE EV.\"Id\" = @id ");
                                sql.AppendLine("    AND EV.\"Active\" = true)");
                                cmd.CommandText = sql.ToString();
                                cmd.Parameters.AddWithValue("id", eventDay.Id);
                                cmd.ExecuteScalar();
                            }

                            using (var cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                // Deactivating the day last means that GetById and GetAllByEventId
                                // stop returning it only once its tasks have been handled.
                                sql.AppendLine("UPDATE public.\"EventDay\" ");
                                sql.AppendLine("		SET \"Active\" = false ");
                                sql.AppendLine("WHERE \"Id\" = @id");

                                cmd.CommandText = sql.ToString();
                                cmd.Parameters.AddWithValue("id", eventDay.Id);
                                cmd.ExecuteScalar();
                            }
                            tran.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Any failure undoes all three statements and is rethrown as
                            // RepositoryException. The outer PostgresException handler therefore
                            // only sees errors raised before or outside this block, such as from
                            // Open or BeginTransaction.
                            tran.Rollback();
                            throw new RepositoryException("Erro ao tentar atualizar EventDay", ex);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar atualizar EventDay", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: EventDay Update(EventDay eventDay)");
            _logger.LogDebug("return: [{0}]", eventDay);

        }

        /// <summary>
        /// Permanently removes a day and everything that hangs off it, in one transaction. It first
        /// logs the removal in TaskEventHistoric, then deletes from the lowest child table up to
        /// EventDay. The propertyId argument takes no part in any statement.
        /// </summary>
        public void Delete(long id, long propertyId)
        {
            _logger.LogDebug("enter in: void Delete(long id, long propertyId)");
            _logger.LogDebug("id: [{0}]", id);

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var tran = conn.BeginTransaction())
                    {
                        try
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                // This runs first because it joins TaskEventUser, whose rows are
                                // deleted in the next step. It writes one 'D' row per (TaskEvent,
                                // user) pair. For example, a day with 2 tasks of 3 assigned users
                                // each produces 6 history rows, and a task with no users produces
                                // none.
                                sql.AppendLine("INSERT INTO public.\"TaskEventHistoric\" ");
                                sql.AppendLine("(\"TaskEventId\", \"UserId\", \"Type\", \"Date\")");
                                sql.AppendLine("  SELECT t.\"Id\", tu.\"UserId\", 'D', @date ");
                                sql.AppendLine("  FROM public.\"TaskEvent\" t");
                                sql.AppendLine("   INNER JOIN public.\"TaskEventUser\" tu ON  t.\"Id\" = tu.\"TaskEventId\"  ");
                                sql.AppendLine("   WHERE t.\"EventDayId\" = @id  ");

                                cmd.CommandText = sql.ToString();
                                cmd.Parameters.AddWithValue("id", id);
                                // Every history row from this call shares one timestamp, taken in
                                // UTC when the parameter is built.
                                cmd.Parameters.AddWithValue("date", DateTime.UtcNow);
                                cmd.ExecuteScalar();
                            }
                            using (var cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                // Assignments go before their TaskEvent rows, and those go before
                                // the EventDay, so no remaining row is left pointing at one
                                // already removed.
                                sql.AppendLine("DELETE FROM public.\"TaskEventUser\" ");
                                sql.AppendLine("WHERE \"TaskEventId\" IN");
                                sql.AppendLine("   (SELECT TE.\"Id\" ");
                                sql.AppendLine("  FROM public.\"TaskEvent\" TE ");
                                sql.AppendLine("   INNER JOIN public.\"EventDay\" EV ON TE.\"EventDayId\" = EV.\"Id\"  ");
                                sql.AppendLine("  WHERE EV.\"Id\" = @id )");
                                cmd.CommandText = sql.ToString();
                                cmd.Parameters.AddWithValue("id", id);
                                cmd.ExecuteScalar();
                            }
                            using (var cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.AppendLine("DELETE FROM public.\"TaskEvent\" ");
                                sql.AppendLine("WHERE \"EventDayId\" IN");
                                sql.AppendLine("   (SELECT EV.\"Id\" ");
                                sql.AppendLine("  FROM public.\"EventDay\" EV ");
                                sql.AppendLine("  WHERE \"Id\" = @id )");
                                cmd.CommandText = sql.ToString();
                                cmd.Parameters.AddWithValue("id", id);
                                cmd.ExecuteScalar();
                            }
                            using (var cmd = conn.CreateCommand())
                            {
                                StringBuilder sql = new StringBuilder();
                                // The day row is removed last. If no row has this id, each
                                // statement affects zero rows and the transaction still commits
                                // without error.
                                sql.AppendLine("DELETE FROM public.\"EventDay\" ");
                                sql.AppendLine("WHERE \"Id\" = @id");

                                cmd.CommandText = sql.ToString();
                                cmd.Parameters.AddWithValue("id", id);
                                cmd.ExecuteScalar();
                            }
                            tran.Commit();
                        }
                        catch (Exception ex)
                        {
                            tran.Rollback();
                            throw new RepositoryException("Erro ao tentar deletar Dia do Evento", ex);
                        }

                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar deletar Dia do Evento", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: void Delete(long id, long propertyId)");

        }

        /// <summary>
        /// Loads one active day together with its event id and that event's PropertyId, or returns
        /// null when no active row matches.
        /// </summary>
        public EventDay GetById(long id)
        {
            _logger.LogDebug("enter in: EventDay GetById(int id)");
            _logger.LogDebug("id: [{0}]", id);

            // Stays null if the reader yields no row, for example when the id is unknown or the
            // day has been deactivated.
            EventDay eventDay = null;

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		ed.\"Id\" ");
                        sql.AppendLine("		,ed.\"Date\" ");
                        sql.AppendLine("		,ed.\"EventId\" ");
                        sql.AppendLine("		,e.\"PropertyId\" ");
                        sql.AppendLine("FROM public.\"EventDay\" ed ");
                        sql.AppendLine("INNER JOIN \"Event\" e ");
                        sql.AppendLine("   ON e.\"Id\" = ed.\"EventId\" ");
                        sql.AppendLine("WHERE ed.\"Id\" = @Id ");
                        sql.AppendLine("AND ed.\"Active\" = true ");


                        cmd.CommandText = sql.ToString();
                        cmd.Parameters.AddWithValue("Id", id);


                        NpgsqlDataReader reader = cmd.ExecuteReader(CommandBehavior.Default);

                        // If the query returned several rows, each one would replace eventDay and
                        // only the last would be kept.
                        while (reader.Read())
                        {
                            // NULL columns map to 0. For EventId and PropertyId this works because
                            // DBNull.ToString() gives an empty string, which string.IsNullOrEmpty
                            // catches. The Event and Property objects carry only their Id.
                            eventDay = new EventDay
                            {
                                Id = (reader["Id"] == DBNull.Value) ? 0 : Convert.ToInt64(reader["Id"])
                                ,
                                Event = new Event
                                {
                                    Id = (string.IsNullOrEmpty(reader["EventId"].ToString())) ? 0 : System.Convert.ToInt64(reader["EventId"].ToString())
                                ,
                                    Property = new Property
                                    {
                                        Id = (string.IsNullOrEmpty(reader["propertyId"].ToString())) ? 0 : System.Convert.ToInt64(reader["propertyId"].ToString())
                                    }
                                }
                            };
                            // A NULL Date leaves eventDay.Date at whatever default the EventDay
                            // model gives it.
                            if (reader["Date"] != DBNull.Value)
                            {
                                eventDay.Date = Convert.ToDateTime(reader["Date"]);
                            }
                        }
                    }
                }
                catch (PostgresException e)
                {
                    throw new RepositoryException("Erro ao tentar obter EventDay", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: EventDay GetById(int id)");
            _logger.LogDebug("return: [{0}]", eventDay);

            return eventDay;
        }

        /// <summary>
        /// Lists the active days of one event in ascending date order. It returns an empty list,
        /// never null, when nothing matches. Each Event carries only its Id, with no Property,
        /// unlike GetById.
        /// </summary>
        public ICollection<EventDay> GetAllByEventId(long EventId)
        {
            _logger.LogDebug("enter in: ICollection<EventType> GetAllByEventId(long accountId)");
            _logger.LogDebug("accountId: [{0}]", EventId);

            ICollection<EventDay> eventDays = new List<EventDay>();

            using (var conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (var cmd = conn.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		\"Id\" ");
                        sql.AppendLine("		,\"Date\" ");
                        sql.AppendLine("		,\"EventId\" ");
                        sql.AppendLine("FROM public.\"EventDay\" ");
                        sql.AppendLine("WHERE \"EventId\" = @eventId ");
                        sql.AppendLine("AND \"Active\" = true ");
                        sql.AppendLine("ORDER BY \"Date\" ASC ");
                        cmd.CommandText = sql.ToString();
                        cmd.Parameters.AddWithValue("eventId", EventId);

                        NpgsqlDataReader reader = cmd.ExecuteReader(CommandBehavior.Default);
                        // A fresh EventDay is created on each pass before it is added, so the list
                        // never holds the same instance twice.
                        EventDay eventDay = null;
                        while (reader.Read())
                        {
                            eventDay = new EventDay
                            {
                                Id = (reader["Id"] == DBNull.Value) ? 0 : Convert.ToInt64(reader["Id"])
                                ,
                                Event = new Event
                                {
                                    Id = (string.IsNullOrEmpty(reader["EventId"].ToString())) ? 0 : System.Convert.ToInt64(reader["EventId"].ToString())
                                }
                            };

                            // As in GetById, a NULL Date is skipped rather than converted, leaving
                            // the model's default.
                            if (reader["Date"] != DBNull.Value)
                            {
                                eventDay.Date = Convert.ToDateTime(reader["Date"]);
                            }

                            eventDays.Add(eventDay);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    // The list built so far is discarded, because the exception stops the method
                    // before it returns.
                    throw new RepositoryException("Erro ao tentar listar Evento Dayo", e);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: ICollection<EventType> GetAllByEventId(long eventId)");
            _logger.LogDebug("return: [{0}]", eventDays);

            return eventDays;
        }
    }
}
