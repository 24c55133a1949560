/*
 * Stores and reads event types in a PostgreSQL table and maps rows into EventType objects, each
 * with an optional father and an account. The types form a two-level tree: a row with a null
 * EventTypeFatherId is top level, and any other row points at its father. Delete is a soft delete
 * that only clears Active, and every read filters on Active = true, so removed rows drop out of
 * all reads but stay in the table. Rows flagged Default, and in some reads every top-level row,
 * show a Name taken from the localizer by Label instead of the stored Name. Each method opens its
 * own connection, wraps server errors in RepositoryException and calls CloseResources in finally,
 * so calls share only the injected logger and localizer.
 */
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// Every method builds parameterized SQL for the "WorkFlow" connection string. Reads turn NULL
    /// columns into defaults through the ToString check: DBNull.ToString() is an empty string, so a
    /// NULL Id becomes 0, a NULL Name becomes null and a NULL Default becomes false.
    /// </summary>
    public class EventTypeRepository : NpgsqlBaseRepository, IEventTypeRepository
    {
        /// <summary>
        /// Writes only Debug-level entry, argument and return traces, so these calls cost little
        /// unless Debug logging is on.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Turns a stored Label key into the display Name for default and top-level types, so the
        /// Label column must hold keys known to ServiceResource.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public EventTypeRepository(ILogger<EventTypeRepository> logger, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// Inserts one row and writes the new key back into the same object it returns, so callers
        /// may keep their own reference. Account must be set, because its Id is read without a null
        /// check and a null Account throws before the insert runs.
        /// </summary>
        public EventType Create(EventType eventType)
        {
            _logger.LogDebug("enter in: EventType Create(EventType eventType)");
            _logger.LogDebug("eventType: [{0}]", eventType);

            // Only PostgresException, the server-side error type, is wrapped below. Connection
            // failures and cast errors reach the caller as they are.
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("INSERT INTO public.\"EventType\" ");
                        sql.AppendLine("           (\"EventTypeFatherId\" ");
                        sql.AppendLine("           ,\"Name\" ");
                        sql.AppendLine("           ,\"HistoryTypeId\" ");
                        sql.AppendLine("           ,\"AccountId\") ");
                        sql.AppendLine("VALUES ");
                        sql.AppendLine("           (@eventTypeFatherId ");
                        sql.AppendLine("           ,@Name ");
                        sql.AppendLine("           ,@HistoryTypeId ");
                        sql.AppendLine("           ,@AccountId); ");
                        // lastval() returns the last sequence value produced in this session,
                        // which is the key just generated by the INSERT in the same command, as
                        // long as the insert advances a sequence.
                        sql.AppendLine("SELECT lastval(); ");

                        cmd.CommandText = sql.ToString();

                        // With no father object the row is stored with a NULL father and becomes a
                        // top-level type. The other reads then treat it as a root.
                        if (eventType.EventTypeFather != null)
                            cmd.Parameters.AddWithValue("eventTypeFatherId", eventType.EventTypeFather.Id);
                        else
                            cmd.Parameters.AddWithValue("eventTypeFatherId", DBNull.Value);

                        cmd.Parameters.AddWithValue("Name", eventType.Name);
                        // The enum is stored as its integer value in HistoryTypeId and cast back
                        // to SpecificEventEnum by GetById and GetAll.
                        cmd.Parameters.AddWithValue("HistoryTypeId", (int)eventType.SpecificEvent);
                        cmd.Parameters.AddWithValue("AccountId", eventType.Account.Id);
                        // lastval() yields a PostgreSQL bigint, which Npgsql returns boxed as a
                        // long, so the unboxing cast matches.
                        eventType.Id = (long)cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    // The PostgresException is kept as the inner exception, so the server's error
                    // code and message stay available to the caller.
                    throw new RepositoryException("Erro ao tentar criar Tipo de Evento", ex);
                }
                finally
                {
                    // Runs on success and on failure alike, before the using block disposes the
                    // connection.
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: EventType Create(EventType eventType)");
            _logger.LogDebug("return: [{0}]", eventType);

            return eventType;
        }

        /// <summary>
        /// Overwrites father, Name and HistoryTypeId for the row with the given Id and leaves
        /// AccountId and Active as they are. If no row matches, the statement changes nothing and
        /// no error is raised. The object passed in is returned unchanged.
        /// </summary>
        public EventType Update(EventType eventType)
        {
            _logger.LogDebug("enter in: EventType Update(EventType eventType)");
            _logger.LogDebug("eventType: [{0}]", eventType);

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("UPDATE public.\"EventType\" ");
                        sql.AppendLine("		SET \"EventTypeFatherId\" = @eventTypeFatherId ");
                        sql.AppendLine("		,\"Name\" = @name ");
                        sql.AppendLine("		,\"HistoryTypeId\" = @HistoryTypeId ");
                        sql.AppendLine("WHERE \"Id\" = @id");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("id", eventType.Id);

                        if (eventType.EventTypeFather != null)
                            cmd.Parameters.AddWithValue("EventTypeFatherId", eventType.EventTypeFather.Id);
                        else
                            cmd.Parameters.AddWithValue("EventTypeFatherId", DBNull.Value);

                        cmd.Parameters.AddWithValue("Name", eventType.Name);
                        cmd.Parameters.AddWithValue("HistoryTypeId", (int)eventType.SpecificEvent);
                        // The UPDATE returns no result set, so the scalar result is ignored; the
                        // statement is run only for its effect.
                        cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar atualizar Tipo de Evento", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: EventType Update(EventType eventType)");
            _logger.LogDebug("return: [{0}]", eventType);

            return eventType;
        }

        /// <summary>
        /// The row stays in the table and only stops showing up in reads. Its id can still be found
        /// in Event.EventTypeId and in children's EventTypeFatherId.
        /// </summary>
        public void Delete(long id)
        {
            _logger.LogDebug("enter in: void Delete(long id)");
            _logger.LogDebug("id: [{0}]", id);

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("UPDATE public.\"EventType\" ");
                        // Nothing here looks at children, so the children of a deactivated father
                        // stay active. GetAll then leaves them out of its tree because their
                        // father is never added.
                        sql.AppendLine("		SET \"Active\" = false ");
                        sql.AppendLine("WHERE \"Id\" = @id");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("Id", id);
                        cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar deletar EventType", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: void Delete(long id)");
        }

        /// <summary>
        /// Returns null when no active row has this id, because eventType is assigned only inside
        /// the read loop.
        /// </summary>
        public EventType GetById(long id)
        {
            _logger.LogDebug("enter in: EventType GetById(long id)");
            _logger.LogDebug("id: [{0}]", id);

            EventType eventType = null;

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		et.\"Id\" ");
                        sql.AppendLine("		,et.\"EventTypeFatherId\" ");
                        sql.AppendLine("		,et.\"Name\" ");
                        sql.AppendLine("		,et.\"Default\" ");
                        sql.AppendLine("		,et.\"Label\" ");
                        sql.AppendLine("		,et.\"FatherTypeId\" ");
                        sql.AppendLine("		,et.\"HistoryTypeId\" ");
                        sql.AppendLine("		,evt.\"Name\" AS FatherName ");
                        sql.AppendLine("		,et.\"AccountId\" ");
                        sql.AppendLine("FROM public.\"EventType\" et ");
                        // The self-join is LEFT, so a top-level type still comes back, with a NULL
                        // FatherName. The join does not check the father's Active flag, so the
                        // father's name is returned even after that father is deleted.
                        sql.AppendLine("LEFT JOIN public.\"EventType\" evt ");
                        sql.AppendLine("   ON evt.\"Id\" = et.\"EventTypeFatherId\" ");
                        sql.AppendLine("WHERE et.\"Id\" = @Id ");
                        sql.AppendLine("AND  et.\"Active\" = true ");

                        cmd.CommandText = sql.ToString();
                        cmd.Parameters.AddWithValue("id", id);
                        var reader = cmd.ExecuteReader(CommandBehavior.Default);

                        // Ids select at most one row here. If several rows came back, the last one
                        // read would win.
                        while (reader.Read())
                        {
                            eventType = new EventType()
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString(),
                                Default = !string.IsNullOrEmpty(reader["Default"].ToString()) && Convert.ToBoolean(reader["Default"]),
                                Label = string.IsNullOrEmpty(reader["Label"].ToString()) ? null : reader["Label"].ToString(),
                                Account = new Account() { Id = string.IsNullOrEmpty(reader["AccountId"].ToString()) ? 0 : Convert.ToInt64(reader["AccountId"].ToString()) }
                            };


                            // A NULL FatherTypeId becomes FatherTypeEnum.Default. Otherwise the
                            // stored integer is cast straight to the enum, and C# accepts integers
                            // that have no named member.
                            if (string.IsNullOrEmpty(reader["FatherTypeId"].ToString()))
                            {
                                eventType.FatherType = FatherTypeEnum.Default;
                            }
                            else
                            {
                                int idFatherType = Convert.ToInt32(reader["FatherTypeId"].ToString());
                                eventType.FatherType = (FatherTypeEnum)idFatherType;
                            }

                            // For default types the display Name comes from the localizer, keyed
                            // by Label, and the stored Name is discarded.
                            if (eventType.Default)
                                eventType.Name = _localizer[eventType.Label];

                            // With a NULL HistoryTypeId, SpecificEvent keeps the default value of
                            // its type.
                            if (!string.IsNullOrEmpty(reader["HistoryTypeId"].ToString()))
                            {
                                eventType.SpecificEvent = (SpecificEventEnum)Convert.ToInt32(reader["HistoryTypeId"]);
                            }

                            var eventTypeFatherId = string.IsNullOrEmpty(reader["EventTypeFatherId"].ToString()) ? 0 : Convert.ToInt64(reader["EventTypeFatherId"].ToString());

                            // A NULL father id maps to 0, which the check treats as no father. The
                            // father built here carries only Id and the joined name, not a full
                            // object.
                            if (eventTypeFatherId > 0)
                            {
                                eventType.EventTypeFather = new EventType()
                                {
                                    Id = eventTypeFatherId,
                                    Name = string.IsNullOrEmpty(reader["FatherName"].ToString()) ? null : reader["FatherName"].ToString()
                                };
                            }
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter Tipo de Evento", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: EventType GetById(long id)");
            _logger.LogDebug("return: [{0}]", eventType);

            return eventType;
        }

        /// <summary>
        /// Matches with LIKE on lower-cased text and adds no wildcards, so a plain name gives a
        /// case-insensitive exact match, while % or _ inside name act as wildcards. Returns null
        /// when nothing matches. Without an ORDER BY, when several rows match, the one that ends up
        /// returned is whichever the server sends last.
        /// </summary>
        public EventType GetByName(string name, long accountId)
        {
            _logger.LogDebug("enter in: EventType GetByName(string name)");
            _logger.LogDebug("name: [{0}]", name);

            EventType eventType = null;

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		et.\"Id\" ");
                        sql.AppendLine("		,et.\"EventTypeFatherId\" ");
                        sql.AppendLine("		,et.\"Name\" ");
                        sql.AppendLine("		,et.\"Default\" ");
                        sql.AppendLine("		,et.\"Label\" ");
                        sql.AppendLine("		,et.\"AccountId\" ");
                        sql.AppendLine("FROM public.\"EventType\" et ");
                        sql.AppendLine("WHERE LOWER(et.\"Name\") LIKE LOWER(@name) ");
                        sql.AppendLine("AND  et.\"Active\" = true ");
                        sql.AppendLine("AND  et.\"AccountId\" = @accountId ");

                        cmd.CommandText = sql.ToString();
                        cmd.Parameters.AddWithValue("name", name);
                        cmd.Parameters.AddWithValue("accountId", accountId);

                        var reader = cmd.ExecuteReader(CommandBehavior.Default);

                        while (reader.Read())
                        {
                            eventType = new EventType()
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString(),
                                Default = !string.IsNullOrEmpty(reader["Default"].ToString()) && Convert.ToBoolean(reader["Default"]),
                                Label = string.IsNullOrEmpty(reader["Label"].ToString()) ? null : reader["Label"].ToString(),
                                Account = new Account() { Id = string.IsNullOrEmpty(reader["AccountId"].ToString()) ? 0 : Convert.ToInt64(reader["AccountId"].ToString()) }
                            };

                            if (eventType.Default)
                                eventType.Name = _localizer[eventType.Label];

                            var eventTypeFatherId = string.IsNullOrEmpty(reader["EventTypeFatherId"].ToString()) ? 0 : Convert.ToInt64(reader["EventTypeFatherId"].ToString());

                            if (eventTypeFatherId > 0)
                            {
                                // Only the father's Id is filled in, because this query does not
                                // join the father row.
                                eventType.EventTypeFather = new EventType()
                                {
                                    Id = eventTypeFatherId,
                                };
                            }

                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter Tipo de Evento", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: EventType GetByName(string name, long accountId)");
            _logger.LogDebug("return: [{0}]", eventType);

            return eventType;
        }

        /// <summary>
        /// Lists the active top-level types of one account, sorted by stored Name. Children are not
        /// loaded and EventTypes stays unset.
        /// </summary>
        public ICollection<EventType> GetAllFather(long accountId)
        {
            _logger.LogDebug("enter in: ICollection<EventType> GetAllFather()");

            ICollection<EventType> list = new List<EventType>();

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		et.\"Id\" ");
                        sql.AppendLine("		,et.\"EventTypeFatherId\" ");
                        sql.AppendLine("		,et.\"Name\" ");
                        sql.AppendLine("		,et.\"Default\" ");
                        sql.AppendLine("		,et.\"Label\" ");
                        sql.AppendLine("FROM public.\"EventType\" et ");
                        sql.AppendLine("WHERE et.\"EventTypeFatherId\" IS NULL ");
                        sql.AppendLine("AND  et.\"Active\" = true ");
                        sql.AppendLine("AND  et.\"AccountId\" = @accountId ");
                        sql.AppendLine("ORDER BY et.\"Name\" ASC ");

                        cmd.CommandText = sql.ToString();
                        cmd.Parameters.AddWithValue("accountId", accountId);

                        var reader = cmd.ExecuteReader(CommandBehavior.Default);

                        EventType eventType = null;

                        while (reader.Read())
                        {
                            eventType = new EventType()
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString(),
                                Default = !string.IsNullOrEmpty(reader["Default"].ToString()) && Convert.ToBoolean(reader["Default"]),
                                Label = string.IsNullOrEmpty(reader["Label"].ToString()) ? null : reader["Label"].ToString()
                            };

                            // Unlike the other reads, this replaces Name with the localized Label
                            // for every row, default or not. Each top-level row therefore needs a
                            // Label.
                            eventType.Name = _localizer[eventType.Label];

                            list.Add(eventType);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Tipo de Evento", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<EventType> GetAllFather()");
            _logger.LogDebug("return: [{0}]", list);

            return list;
        }

        /// <summary>
        /// Builds the whole active tree for one account, keyed by top-level Id. Each root's
        /// EventTypes list holds its children, ordered by Name within each father.
        /// </summary>
        public IDictionary<long, EventType> GetAll(long accountId)
        {
            _logger.LogDebug("enter in: IDictionary<long,EventType> GetAll()");

            IDictionary<long, EventType> dictionary = new Dictionary<long, EventType>();

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("		et.\"Id\" ");
                        sql.AppendLine("		,et.\"EventTypeFatherId\" ");
                        sql.AppendLine("		,et.\"Name\" ");
                        sql.AppendLine("		,et.\"Default\" ");
                        sql.AppendLine("		,et.\"Label\" ");
                        sql.AppendLine("		,et.\"HistoryTypeId\" ");
                        sql.AppendLine("FROM public.\"EventType\" et ");
                        sql.AppendLine("WHERE  et.\"Active\" = true ");
                        sql.AppendLine("AND  et.\"AccountId\" = @accountId ");
                        // PostgreSQL sorts NULLs first under DESC, so every top-level row is read
                        // before any child. Its dictionary entry and empty EventTypes list
                        // therefore exist by the time its children arrive. Changing this ordering
                        // would make children look up fathers that are not there yet.
                        sql.AppendLine("ORDER BY et.\"EventTypeFatherId\" DESC, ");
                        sql.AppendLine("   et.\"Name\" ASC ");

                        cmd.CommandText = sql.ToString();
                        cmd.Parameters.AddWithValue("accountId", accountId);

                        var reader = cmd.ExecuteReader(CommandBehavior.Default);

                        EventType eventType = null;

                        while (reader.Read())
                        {
                            eventType = new EventType()
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString(),
                                Default = !string.IsNullOrEmpty(reader["Default"].ToString()) && Convert.ToBoolean(reader["Default"]),
                                Label = string.IsNullOrEmpty(reader["Label"].ToString()) ? null : reader["Label"].ToString()
                            };

                            // A NULL HistoryTypeId maps to 0 and is cast to SpecificEventEnum, so
                            // every node gets an explicit value.
                            var historyTypeId = string.IsNullOrEmpty(reader["HistoryTypeId"].ToString()) ? 0 : Convert.ToInt32(reader["HistoryTypeId"].ToString());

                            eventType.SpecificEvent = (SpecificEventEnum)historyTypeId;

                            if (eventType.Default)
                                eventType.Name = _localizer[eventType.Label];

                            // Top-level rows are always given their localized Label as Name,
                            // whatever the Default flag says. Children keep their stored Name
                            // unless they are default.
                            if (reader["EventTypeFatherId"] == DBNull.Value)
                            {
                                eventType.Name = _localizer[eventType.Label];
                                dictionary.Add(eventType.Id, eventType);
                                dictionary[eventType.Id].EventTypes = new List<EventType>();
                            }
                            else
                            {
                                // Only two levels are supported. A child whose father is not an
                                // active top-level row is missing from the dictionary, so it is
                                // left out of the tree.
                                if (dictionary.TryGetValue(Convert.ToInt64(reader["EventTypeFatherId"]), out var father))
                                    father.EventTypes.Add(eventType);
                            }
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar listar Tipo de Evento", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }


            _logger.LogDebug("exit: new Dictionary<int,EventType> GetAll(long accountId, long propertyId)");
            _logger.LogDebug("return: [{0}]", dictionary);

            return dictionary;
        }

        /// <summary>
        /// Returns one page of active, non-default child types of an account whose Name contains
        /// search, ignoring case. Each item also carries the total match count for paging, plus a
        /// lock flag for types that are still in use.
        /// </summary>
        public ICollection<EventType> List(string search, int limit, long offset, long accountId)
        {
            _logger.LogDebug("enter in: ICollection<EventType> List(string search, int limit, long offset)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);

            ICollection<EventType> list = new List<EventType>();

            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();

                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine("WITH CTE AS (");
                        sql.AppendLine("SELECT ");
                        sql.AppendLine("    et.\"Id\" ");
                        sql.AppendLine("    , et.\"EventTypeFatherId\" ");
                        sql.AppendLine("    , et.\"Name\" ");
                        sql.AppendLine("    , et.\"Default\" ");
                        sql.AppendLine("    , et.\"Label\" ");
                        sql.AppendLine("    , evt.\"Name\" AS EventTypeFatherName ");
                        sql.AppendLine("    , evt.\"Label\" AS EventTypeFatherLabel ");
                        sql.AppendLine("    , COUNT(evtp.\"Id\") AS CountEventType ");
                        sql.AppendLine("    , COUNT(e.\"Id\") AS CountEvent ");
                        // Numbers the grouped rows by Name, so the numbering sets both the page
                        // order and the total count below.
                        sql.AppendLine("    , ROW_NUMBER() OVER(ORDER BY et.\"Name\" ASC) AS Number ");
                        sql.AppendLine("FROM public.\"EventType\" et ");
                        sql.AppendLine("LEFT JOIN public.\"EventType\" evt ");
                        sql.AppendLine("   ON et.\"EventTypeFatherId\" = evt.\"Id\" ");
                        sql.AppendLine("LEFT JOIN public.\"EventType\" evtp ");
                        sql.AppendLine("   ON evtp.\"EventTypeFatherId\" = et.\"Id\" ");
                        sql.AppendLine("LEFT JOIN public.\"Event\" e ");
                        sql.AppendLine("   ON e.\"EventTypeId\" = et.\"Id\"  ");
                        // The search value arrives already wrapped in % signs, so this works as a
                        // case-insensitive contains test.
                        sql.AppendLine("WHERE(LOWER(et.\"Name\") LIKE LOWER(@search)) ");
                        sql.AppendLine("	AND et.\"EventTypeFatherId\" IS NOT NULL ");
                        sql.AppendLine("	AND et.\"Default\" IS false ");
                        sql.AppendLine("   AND et.\"Active\" = true ");
                        sql.AppendLine("   AND et.\"AccountId\" = @accountId ");
                        sql.AppendLine("GROUP BY ");
                        sql.AppendLine("    et.\"Id\" ");
                        sql.AppendLine("	, et.\"EventTypeFatherId\" ");
                        sql.AppendLine("	, et.\"Name\" ");
                        sql.AppendLine("	, et.\"Default\" ");
                        sql.AppendLine("	, et.\"Label\" ");
                        sql.AppendLine("	, evt.\"Label\" ");
                        sql.AppendLine("	, evt.\"Name\") ");
                        sql.AppendLine("SELECT * FROM CTE, ");
                        // The single-row subquery takes the highest Number, which equals the
                        // number of matching rows before LIMIT and OFFSET are applied. The cross
                        // join copies that total onto every row. Example: with 23 matches, limit
                        // 10 and offset 20, three rows come back and each carries TotalRows 23.
                        // With no matches the cross join is empty and the list is empty.
                        sql.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        sql.AppendLine("ORDER BY Number ASC ");
                        sql.AppendLine("LIMIT @limit OFFSET @offset ");

                        cmd.CommandText = sql.ToString();

                        cmd.Parameters.AddWithValue("limit", limit);
                        cmd.Parameters.AddWithValue("offset", offset);
                        cmd.Parameters.AddWithValue("accountId", accountId);
                        // Whatever ValidateSearch returns is wrapped as %value%, so an empty
                        // result would match every name.
                        cmd.Parameters.AddWithValue("search", string.Format("%{0}%", ValidateSearch(search)));

                        var reader = cmd.ExecuteReader(CommandBehavior.Default);

                        EventType eventType = null;

                        // The query already returns rows sorted by Number, and the loop keeps that
                        // order.
                        while (reader.Read())
                        {
                            eventType = new EventType()
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString(),
                                Default = !string.IsNullOrEmpty(reader["Default"].ToString()) && Convert.ToBoolean(reader["Default"]),
                                Label = string.IsNullOrEmpty(reader["Label"].ToString()) ? null : reader["Label"].ToString()
                            };


                            if (eventType.Default)
                                eventType.Name = _localizer[eventType.Label];

                            var eventTypeFatherId = string.IsNullOrEmpty(reader["EventTypeFatherId"].ToString()) ? 0 : Convert.ToInt64(reader["EventTypeFatherId"].ToString());

                            if (eventTypeFatherId > 0)
                            {
                                eventType.EventTypeFather = new EventType()
                                {
                                    Id = eventTypeFatherId,
                                    Label = string.IsNullOrEmpty(reader["EventTypeFatherLabel"].ToString()) ? null : reader["EventTypeFatherLabel"].ToString()
                                };
                                // The father's display Name always comes from its localized Label.
                                // The father's stored Name, which the query also selects, is not
                                // used.
                                eventType.EventTypeFather.Name = _localizer[eventType.EventTypeFather.Label];
                            }

                            // Both counts come from LEFT JOINs grouped per type, and a type that
                            // has no child types and no events yields 0 for both.
                            var countEventTypeDependency = reader["CountEvent"] == DBNull.Value ? 0 : Convert.ToInt64(reader["CountEvent"]);
                            var countEventDependency = reader["CountEventType"] == DBNull.Value ? 0 : Convert.ToInt64(reader["CountEventType"]);
                            // Every item on the page carries the same total, so a caller can read
                            // the page count from any item.
                            eventType.Count = reader["TotalRows"] == DBNull.Value ? 0 : Convert.ToInt64(reader["TotalRows"]);

                            // A type counts as in use when any child type points at it or any
                            // event uses it, and callers can read Locked to keep such types from
                            // being removed.
                            if (countEventTypeDependency > 0 || countEventDependency > 0)
                                eventType.Locked = true;

                            list.Add(eventType);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new RepositoryException("Erro ao tentar obter lista de Tipo de Evento", ex);
                }
                finally
                {
                    CloseResources(conn);
                }
            }

            _logger.LogDebug("exit: ICollection<EventType> List(string search, int limit, long offset, long accountId)");
            _logger.LogDebug("return: [{0}]", list);

            return list;
        }
    }
}
