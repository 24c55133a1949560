/*
 * Writes rows of the PostgreSQL EventSupplement link table, which pairs a supplement id with an
 * event id. Each method builds a parameterized SQL command on a connection the caller opened and
 * owns, runs it at once, and leaves the connection and any transaction to the caller. Inserting
 * writes the generated key back onto the model, while updating and deleting match rows by event id
 * alone.
 */
using LorveNo.Domain.Models;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using System.Data.Common;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    public class EventSupplementRepository : NpgsqlBaseRepository, IEventSupplementRepository
    {
        private readonly ILogger _logger;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public EventSupplementRepository(
            ILogger<EventRepository> logger,
            IStringLocalizer<ServiceResource> localizer
            )
        {
            _logger = logger;
            _localizer = localizer;
        }

        public void CreateCommand(EventSupplement EventSupplement, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: void CreateCommand(EventSupplement EventSupplement)");
            _logger.LogDebug("event: [{0}]", EventSupplement);

            using (NpgsqlCommand cmd = conn.CreateCommand())
            {
                var sb = new StringBuilder();

                sb.AppendLine("INSERT INTO public.\"EventSupplement\" ");
                sb.AppendLine("           (\"SupplementId\" ");
                sb.AppendLine("           ,\"EventId\") ");
                sb.AppendLine("VALUES ");
                sb.AppendLine("           (@supplementId ");
                sb.AppendLine("           ,@eventId); ");
                // lastval() returns the value most recently drawn from a sequence in this session.
                // It gives this row's key only if no other sequence is used between the INSERT and
                // it, and here both statements run as one command.
                sb.AppendLine("SELECT lastval(); ");

                cmd.CommandText = sb.ToString();

                cmd.Parameters.AddWithValue("supplementId", EventSupplement.Supplement.Id);
                // The model's own Id is bound as the event id, and its Supplement must be non-null
                // or this line throws.
                cmd.Parameters.AddWithValue("eventId", EventSupplement.Id);

                // ExecuteScalar returns the first column of the first row produced, which is the
                // lastval() result, and the cast to long matches its bigint type.
                EventSupplement.EventSupplementId = (long)cmd.ExecuteScalar();
            }

            _logger.LogDebug("exit: void CreateCommand(EventSupplement EventSupplement)");
        }

        public void UpdateCommand(EventSupplement EventSupplement, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: void UpdateCommand(EventSupplement EventSupplement, NpgsqlConnection conn)");
            _logger.LogDebug("event: [{0}]", EventSupplement);

            using (NpgsqlCommand cmd = conn.CreateCommand())
            {
                var sb = new StringBuilder();

                sb.AppendLine("UPDATE public.\"EventSupplement\" ");
                sb.AppendLine("\t\tSET \"EventId\" = @eventId ");
                sb.AppendLine("\t\t,\"SupplementId\" = @supplementId ");
                // Setting EventId to the value it is matched on leaves it unchanged, so only
                // SupplementId changes, and every row of that event receives the same supplement.
                sb.AppendLine("WHERE \"EventId\" = @eventId");

                cmd.CommandText = sb.ToString();

                cmd.Parameters.AddWithValue("eventId", EventSupplement.Id);
                cmd.Parameters.AddWithValue("supplementId", EventSupplement.Supplement.Id);

                cmd.ExecuteScalar();
            }

            _logger.LogDebug("exit: void UpdateCommand(EventSupplement EventSupplement, NpgsqlConnection conn)");
        }

        public void DeleteByEventIdCommand(long eventId, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in:void DeleteCommand(EventSupplement EventSupplement, NpgsqlConnection conn)");
            _logger.LogDebug("event: [{0}]", eventId);

            using (NpgsqlCommand cmd = conn.CreateCommand())
            {
                var sb = new StringBuilder();

                sb.AppendLine("DELETE FROM public.\"EventSupplement\" ");
                // Removes every link row of the event, and an event with none deletes zero rows
                // without raising an error.
                sb.AppendLine("WHERE \"EventId\" = @eventId");

                cmd.CommandText = sb.ToString();

                cmd.Parameters.AddWithValue("eventId", eventId);

                cmd.ExecuteScalar();
            }

            _logger.LogDebug("exit: void DeleteCommand(EventSupplement EventSupplement, NpgsqlConnection conn)");
        }
    }
}
