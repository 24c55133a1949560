/*
 * Builds and runs single EventDrug statements on a connection the caller supplies, so opening,
 * closing and any transaction belong to the caller, and exceptions reach the caller unwrapped. In
 * every method, the event a drug row belongs to is identified by eventDrug.Id, or by the eventId
 * argument, rather than by EventDrugId. CreateCommand inserts a row and writes the generated key
 * into EventDrugId, UpdateCommand rewrites DrugId on every row of that event, and
 * DeleteByEventIdCommand removes them all.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using System.Text;
namespace LorveNo.Domain.Repository.Implementation
{
    public class EventDrugRepository : NpgsqlBaseRepository, IEventDrugRepository
    {
        private readonly ILogger _logger;
        private readonly IStringLocalizer<ServiceResource> _localizer;
        public EventDrugRepository(ILogger<EventRepository> logger, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// conn must already be open. The statement runs on it directly, so a transaction already
        /// running on that connection covers it.
        /// </summary>
        public void CreateCommand(EventDrug eventDrug, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: void CreateCommand(EventDrug eventDrug)");
            _logger.LogDebug("event: [{0}]", eventDrug);

            using (var cmd = conn.CreateCommand())
            {
                StringBuilder sql = new StringBuilder();
                sql.AppendLine("INSERT INTO public.\"EventDrug\" ");
                sql.AppendLine("           (\"DrugId\" ");
                sql.AppendLine("           ,\"EventId\") ");
                sql.AppendLine("VALUES ");
                sql.AppendLine("           (@drugId ");
                sql.AppendLine("           ,@eventId); ");
                // lastval() gives back the key this session's INSERT just drew, and it is stored
                // in eventDrug.EventDrugId rather than in Id.
                sql.AppendLine("SELECT lastval(); ");

                cmd.CommandText = sql.ToString();
                cmd.Parameters.AddWithValue("drugId", eventDrug.Drug.Id);
                cmd.Parameters.AddWithValue("eventId", eventDrug.Id);

                eventDrug.EventDrugId = (long)cmd.ExecuteScalar();
            }
            _logger.LogDebug("exit: void CreateCommand(EventDrug eventDrug)");
        }

        public void UpdateCommand(EventDrug eventDrug, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: void UpdateCommand(EventDrug eventDrug, NpgsqlConnection conn)");
            _logger.LogDebug("event: [{0}]", eventDrug);

            // The WHERE clause matches on EventId, so when an event has several drug rows, all of
            // them receive the same DrugId. Setting EventId to the value it already has changes
            // nothing.
            using (var cmd = conn.CreateCommand())
            {
                StringBuilder sql = new StringBuilder();
                sql.AppendLine("UPDATE public.\"EventDrug\" ");
                sql.AppendLine("		SET \"EventId\" = @eventId ");
                sql.AppendLine("		,\"DrugId\" = @drugId ");
                sql.AppendLine("WHERE \"EventId\" = @eventId");

                cmd.CommandText = sql.ToString();
                cmd.Parameters.AddWithValue("eventId", eventDrug.Id);
                cmd.Parameters.AddWithValue("drugId", eventDrug.Drug.Id);

                cmd.ExecuteScalar();
            }
            _logger.LogDebug("exit: void UpdateCommand(EventDrug eventDrug, NpgsqlConnection conn)");
        }

        public void DeleteByEventIdCommand(long eventId, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in:void DeleteCommand(EventDrug eventDrug, NpgsqlConnection conn)");
            _logger.LogDebug("event: [{0}]", eventId);

            // Removes every drug link of the event in one statement. Zero matching rows is not an
            // error.
            using (var cmd = conn.CreateCommand())
            {
                StringBuilder sql = new StringBuilder();
                sql.AppendLine("DELETE FROM public.\"EventDrug\" ");
                sql.AppendLine("WHERE \"EventId\" = @eventId");

                cmd.CommandText = sql.ToString();
                cmd.Parameters.AddWithValue("eventId", eventId);

                cmd.ExecuteScalar();
            }
            _logger.LogDebug("exit: void DeleteCommand(EventDrug eventDrug, NpgsqlConnection conn)");
        }

    }
}
