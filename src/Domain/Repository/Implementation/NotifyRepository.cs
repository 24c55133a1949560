/*
 * Reads and writes notification records in PostgreSQL through Npgsql. Each public method opens its
 * own connection from the "WorkFlow" connection string, runs one hand-built parameterised SQL
 * command, and passes the connection to CloseResources in a finally block. Create inserts a Notify
 * row and writes the generated key back onto the object it was given; Update and UpdateRead change
 * a notification or one user's read flag. The read methods map rows from the vw_notify view, or
 * from joins over Notify, UserNotify, NotifyDevice, Geolocation and Device, into DTOs, turning
 * null columns into zero, null or empty-string defaults. A PostgresException is rethrown wrapped
 * in a RepositoryException, while other exception types pass through unchanged.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// Repository for the Notify and UserNotify tables. It inherits GetConnectionString,
    /// CloseResources and ValidateSearch from NpgsqlBaseRepository and keeps no state between calls
    /// apart from the two injected services.
    /// </summary>
    public class NotifyRepository : NpgsqlBaseRepository, INotifyRepository
    {
        /// <summary>
        /// Used only for LogDebug tracing of entry, arguments and return values;
        /// GetUsersReceiveAlerts writes nothing to it.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Supplies the translated labels that List puts into NotifyListDTO.Device; no other method
        /// reads it.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;
        /// <summary>
        /// Both dependencies come from the caller and are stored as given; the typed
        /// ILogger&lt;NotifyRepository&gt; is held through the non-generic ILogger interface.
        /// </summary>
        public NotifyRepository(ILogger<NotifyRepository> logger, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// Inserts one Notify row and returns the same instance with Id filled in from the
        /// database. PropertyId, Date and CreationDate are written as given, and Type is written as
        /// its integer value.
        /// </summary>
        public Notify Create(Notify notify)
        {
            _logger.LogDebug("enter in: Notify Create(Notify notify)");
            _logger.LogDebug("notify: [{0}]", notify);
            using (NpgsqlConnection con = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    con.Open();
                    using (NpgsqlCommand command = con.CreateCommand())
                    {
                        // The INSERT and a trailing SELECT lastval() go out as one command text.
                        // ExecuteScalar therefore returns the value most recently drawn from a
                        // sequence in this session, which is the new row's key when Notify.Id is
                        // sequence-backed.
                        var sb = new StringBuilder("INSERT INTO public.\"Notify\" ");
                        sb.AppendLine("   (\"Type\" ");
                        sb.AppendLine("   ,\"PropertyId\" ");
                        sb.AppendLine("   ,\"Date\"");
                        sb.AppendLine("   ,\"CreationDate\")");
                        sb.AppendLine("VALUES ");
                        sb.AppendLine("   (@Type ");
                        sb.AppendLine("   ,@PropertyId ");
                        sb.AppendLine("   ,@Date");
                        sb.AppendLine("   ,@CreationDate);");
                        sb.AppendLine("SELECT lastval(); ");

                        command.CommandText = sb.ToString();
                        // AlertEnum is stored as its underlying int, so renumbering enum members
                        // would change what rows already in the table mean.
                        command.Parameters.AddWithValue("Type", (int)notify.Type);
                        command.Parameters.AddWithValue("PropertyId", notify.PropertyId);
                        command.Parameters.AddWithValue("Date", NpgsqlDbType.Date).Value = notify.Date;
                        command.Parameters.AddWithValue("CreationDate", NpgsqlDbType.Date).Value = notify.CreationDate;

                        // lastval() yields a bigint, which Npgsql returns as Int64, so the
                        // unboxing cast to long matches. The key is written onto the caller's
                        // object, and the method returns that same object.
                        notify.Id = (long)command.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    // Only errors reported by the server are wrapped here. A failure in Open or in
                    // the cast above surfaces as its own exception type.
                    throw new Exceptions.RepositoryException("Erro ao tentar criar notifiy", ex);
                }
                finally
                {
                    // Runs whether or not the insert succeeded, before the using block disposes
                    // the connection.
                    CloseResources(con);
                }
            }
            _logger.LogDebug("exit:Notify Create(Notify notify)");
            _logger.LogDebug("return: [{0}]", notify);
            return notify;
        }

        /// <summary>
        /// Changes only Type and Date on the row whose Id equals notify.Id, leaving PropertyId and
        /// CreationDate as stored. The passed object is returned unchanged. If no row has that Id,
        /// nothing is updated and no error is raised, because the affected row count is never
        /// checked.
        /// </summary>
        public Notify Update(Notify notify)
        {
            _logger.LogDebug("enter in: Notify Update(Notify notify)");
            _logger.LogDebug("notify: [{0}]", notify);
            using (NpgsqlConnection con = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    con.Open();
                    using (NpgsqlCommand command = con.CreateCommand())
                    {
                        var sb = new StringBuilder("UPDATE public.\"Notify\" SET ");
                        sb.AppendLine("   \"Type\" = @Type ");
                        sb.AppendLine("	,\"Date\" = @Date ");
                        sb.AppendLine("WHERE \"Id\" = @Id");

                        command.CommandText = sb.ToString();
                        command.Parameters.AddWithValue("Id", notify.Id);
                        command.Parameters.AddWithValue("Type", (int)notify.Type);
                        command.Parameters.AddWithValue("Date", NpgsqlDbType.Date).Value = notify.Date;

                        // An UPDATE returns no result set, so ExecuteScalar serves only to run the
                        // statement and its return value is discarded.
                        command.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    throw new Exceptions.RepositoryException("Erro ao tentar atualizar notify", ex);
                }
                finally
                {
                    CloseResources(con);
                }
            }
            _logger.LogDebug("exit: Notify Update(Notify notify)");
            _logger.LogDebug("return: [{0}]", notify);
            return notify;
        }

        /// <summary>
        /// Marks one notification as read for one user by setting Read on the UserNotify row for
        /// that (NotifyId, UserId) pair. Other users linked to the same notification keep their own
        /// flag, so read state is per user, not per notification. A pair with no row updates
        /// nothing and raises no error.
        /// </summary>
        public void UpdateRead(long id, long userId)
        {
            _logger.LogDebug("enter in: void Update(long id, long userId)");
            _logger.LogDebug("id: [{0}]", id);
            _logger.LogDebug("userId: [{0}]", userId);

            using (NpgsqlConnection con = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    con.Open();
                    using (NpgsqlCommand command = con.CreateCommand())
                    {
                        var sb = new StringBuilder("UPDATE public.\"UserNotify\" ");
                        sb.AppendLine("SET \"Read\" = true ");
                        sb.AppendLine("WHERE \"NotifyId\" = @Id AND \"UserId\" = @UserId ");

                        command.CommandText = sb.ToString();
                        command.Parameters.AddWithValue("Id", id);
                        command.Parameters.AddWithValue("UserId", userId);

                        command.ExecuteScalar();
                    }
                }
                catch (PostgresException ex)
                {
                    throw new Exceptions.RepositoryException("Erro ao tentar atualizar UserNotify", ex);
                }
                finally
                {
                    CloseResources(con);
                }
            }
            _logger.LogDebug("exit: void Update(long id, long userId)");
        }

        /// <summary>
        /// Returns the newest unread vw_notify row for the user mapped into a NotifyDTO, or null
        /// when the user has no unread row.
        /// </summary>
        public NotifyDTO GetByUser(long UserId)
        {
            _logger.LogDebug("enter in: NotifyDTO GetByUser(long UserId)");
            _logger.LogDebug("UserId: [{0}]", UserId);

            NotifyDTO notifyDTOReturn = null;
            using (var connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        // vw_notify holds the user's active alerts with their device and gateway
                        // columns, which the message built from this alert reads.
                        StringBuilder sb = new StringBuilder("SELECT * FROM public.\"vw_notify\" n ");
                        sb.AppendLine("WHERE n.\"UserId\" = @UserId AND n.\"Read\" = false ");
                        // Descending Date with LIMIT 1 picks only the latest of the user's unread
                        // rows. The while loop below therefore assigns at most once, and
                        // notifyDTOReturn stays null when the reader is empty.
                        sb.AppendLine("ORDER BY n.\"Date\" DESC");
                        sb.AppendLine("LIMIT 1");

                        command.CommandText = sb.ToString();
                        command.Parameters.AddWithValue("UserId", UserId);
                        var reader = command.ExecuteReader(CommandBehavior.Default);

                        // Columns are read by name and tested through ToString, because
                        // DBNull.Value.ToString() is empty. A null AlertType maps to enum value 0,
                        // a null DeviceCode to null, and a null Date to DateTime.Now. Gateway
                        // description and MAC are copied as text, so nulls become empty strings.
                        // Unlike GetTop50GeoByUser, this mapping leaves NotifyDevice.Id,
                        // Coordinate and the animal fields at their defaults.
                        while (reader.Read())
                            notifyDTOReturn = new NotifyDTO
                            {
                                Id = !string.IsNullOrEmpty(reader["Id"].ToString()) ? Convert.ToInt64(reader["Id"].ToString()) : 0,
                                Type = (AlertEnum)(!string.IsNullOrEmpty(reader["Type"].ToString()) ? Convert.ToInt32(reader["Type"].ToString()) : 0),
                                Date = reader["Date"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(reader["Date"]),
                                NotifyDevice = new NotifyDeviceDTO()
                                {
                                    Type = (AlertDeviceEnum)(string.IsNullOrEmpty(reader["AlertType"].ToString()) ? 0 : Convert.ToInt32(reader["AlertType"].ToString())),
                                    Code = string.IsNullOrEmpty(reader["DeviceCode"].ToString()) ? null : reader["DeviceCode"].ToString(),
                                    GeolocationId = string.IsNullOrEmpty(reader["GeolocationId"].ToString()) ? 0 : Convert.ToInt64(reader["GeolocationId"].ToString()),
                                    BatteryPercentage = string.IsNullOrEmpty(reader["BatteryPercentage"].ToString()) ? 0 : Convert.ToDouble(reader["BatteryPercentage"].ToString()),
                                    AreaId = string.IsNullOrEmpty(reader["AreaId"].ToString()) ? 0 : Convert.ToInt64(reader["AreaId"].ToString())
                                },
                                NotifyGateway = new NotifyGatewayDTO()
                                {
                                    GatewayDescription = reader["Description"].ToString(),
                                    GatewayMAC = reader["MacAddress"].ToString(),
                                    Status = (GatewayStatusEnum)(string.IsNullOrEmpty(reader["Status"].ToString()) ? 0 : Convert.ToInt32(reader["Status"].ToString()))
                                }
                            };
                    }
                }
                catch (PostgresException ex)
                {
                    throw new Exceptions.RepositoryException("Erro ao tentar obter Notify", ex);
                }
                finally
                {
                    // Runs after the reader loop or after the rethrow, so the connection is handed
                    // back in both cases.
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: NotifyDTO GetByUser(long UserId)");
            _logger.LogDebug("return: [{0}]", notifyDTOReturn);
            return notifyDTOReturn;
        }

        /// <summary>
        /// Returns the users linked to the property through UserProperty who are active, have
        /// accepted the terms and have ReceiveEmailNotifies set. An empty list comes back when none
        /// match. This method writes no debug log.
        /// </summary>
        public List<UserEmail> GetUsersReceiveAlerts(long propertyId)
        {
            string connectionString = GetConnectionString("WorkFlow");
            List<UserEmail> list = new List<UserEmail>();
            using (NpgsqlConnection con = new NpgsqlConnection(connectionString))
            {
                // Open sits before the try, so a connection failure here is not wrapped in
                // RepositoryException and does not reach the finally block.
                con.Open();
                var transaction = con.BeginTransaction();
                try
                {
                    using (NpgsqlCommand command = con.CreateCommand())
                    {
                        StringBuilder sb = new StringBuilder("SELECT ");
                        sb.AppendLine("    us.\"Id\", ");
                        sb.AppendLine("    us.\"Email\", ");
                        sb.AppendLine("    us.\"Name\", ");
                        sb.AppendLine("    us.\"DefaultLanguage\" ");
                        // The comma join with the Id match in WHERE acts as an inner join. A user
                        // linked to the same property by two UserProperty rows would therefore
                        // appear twice in the list.
                        sb.AppendLine("FROM public.\"User\" us, public.\"UserProperty\" up ");
                        sb.AppendLine("WHERE us.\"Id\" = up.\"UserId\" AND up.\"PropertyId\" = @PropertyId");
                        sb.AppendLine("AND us.\"ReceiveEmailNotifies\" = true AND us.\"Active\" = true");
                        sb.AppendLine("AND us.\"AcceptanceTerms\" = true ");

                        command.CommandText = sb.ToString();
                        command.Parameters.AddWithValue("PropertyId", propertyId);

                        using (NpgsqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Columns are read by position in SELECT order: Id, Email, Name,
                                // DefaultLanguage. Reordering the select list breaks this mapping,
                                // and GetString throws on a null Email, Name or DefaultLanguage
                                // instead of defaulting.
                                list.Add(new UserEmail()
                                {
                                    Id = reader.GetInt64(0),
                                    Email = reader.GetString(1),
                                    Name = reader.GetString(2),
                                    DefaultLanguage = reader.GetString(3)
                                });
                            }
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new Exceptions.RepositoryException("Erro ao receber os usuarios que podem receber emails. ", ex);
                }
                finally
                {
                    CloseResources(con);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns up to 50 vw_notify rows for the user, newest first, optionally narrowed by read
        /// state and by property. Each row becomes a NotifyDTO with device, gateway and animal
        /// details.
        /// </summary>
        public ICollection<NotifyDTO> GetTop50GeoByUser(long userId, bool? readed, int? id, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<NotifyDTO> GetTop50GeoByUser(long userId, bool? readed, int? id, long propertyId)");
            _logger.LogDebug("userId: [{0}]", userId);
            _logger.LogDebug("readed: [{0}]", readed);
            _logger.LogDebug("id: [{0}]", id);
            _logger.LogDebug("id: [{0}]", propertyId);

            var list = new List<NotifyDTO>();
            using (NpgsqlConnection con = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    con.Open();
                    using (NpgsqlCommand command = con.CreateCommand())
                    {
                        var sb = new StringBuilder();
                        sb.AppendLine("SELECT * FROM public.\"vw_notify\" n ");
                        sb.AppendLine("WHERE n.\"UserId\" = @UserId ");

                        // A null readed returns read and unread rows alike; true or false keeps
                        // only rows with that flag.
                        if (readed.HasValue)
                        {
                            sb.AppendLine("AND n.\"Read\" = @Readed ");
                            command.Parameters.AddWithValue("Readed", readed);
                        }

                        // A propertyId of 0 or less skips this filter, so rows for all of the
                        // user's properties can be returned.
                        if (propertyId > 0)
                        {
                            sb.AppendLine("AND n.\"PropertyId\" = @PropertyId ");
                            command.Parameters.AddWithValue("PropertyId", propertyId);
                        }

                        sb.AppendLine("ORDER BY n.\"Date\" DESC ");
                        sb.AppendLine("LIMIT 50 ");

                        command.CommandText = sb.ToString();
                        // Parameters are bound by name, so adding UserId after the optional ones
                        // does not disturb the placeholders already written into the text.
                        command.Parameters.AddWithValue("UserId", userId);

                        var reader = command.ExecuteReader(CommandBehavior.Default);
                        NotifyDTO notifyDTO = null;
                        while (reader.Read())
                        {
                            // Uses the same null-to-default rules as GetByUser, plus the animal
                            // fields and the NotifyDevice Id. AnimalName and the gateway text fall
                            // back to empty strings rather than null.
                            notifyDTO = new NotifyDTO
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                AnimalId = string.IsNullOrEmpty(reader["AnimalId"].ToString()) ? 0 : Convert.ToInt64(reader["AnimalId"].ToString()),
                                AnimalName = string.IsNullOrEmpty(reader["AnimalName"].ToString()) ? "" : reader["AnimalName"].ToString(),
                                Type = (AlertEnum)(string.IsNullOrEmpty(reader["Type"].ToString()) ? 0 : Convert.ToInt64(reader["Type"].ToString())),
                                Date = reader["Date"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(reader["Date"]),
                                NotifyDevice = new NotifyDeviceDTO()
                                {
                                    Id = string.IsNullOrEmpty(reader["NotifyDeviceId"].ToString()) ? 0 : Convert.ToInt64(reader["NotifyDeviceId"].ToString()),
                                    Type = (AlertDeviceEnum)(string.IsNullOrEmpty(reader["AlertType"].ToString()) ? 0 : Convert.ToInt32(reader["AlertType"].ToString())),
                                    Code = string.IsNullOrEmpty(reader["DeviceCode"].ToString()) ? null : reader["DeviceCode"].ToString(),
                                    GeolocationId = string.IsNullOrEmpty(reader["GeolocationId"].ToString()) ? 0 : Convert.ToInt64(reader["GeolocationId"].ToString()),
                                    BatteryPercentage = string.IsNullOrEmpty(reader["BatteryPercentage"].ToString()) ? 0 : Convert.ToDouble(reader["BatteryPercentage"].ToString()),
                                    AreaId = string.IsNullOrEmpty(reader["AreaId"].ToString()) ? 0 : Convert.ToInt64(reader["AreaId"].ToString())
                                },
                                NotifyGateway = new NotifyGatewayDTO()
                                {
                                    GatewayDescription = string.IsNullOrEmpty(reader["Description"].ToString()) ? "" : reader["Description"].ToString(),
                                    GatewayMAC = string.IsNullOrEmpty(reader["MacAddress"].ToString()) ? "" : reader["MacAddress"].ToString(),
                                    Status = (GatewayStatusEnum)(string.IsNullOrEmpty(reader["Status"].ToString()) ? 0 : Convert.ToInt32(reader["Status"].ToString()))
                                }
                            };

                            // Coordinate is parsed into a Point only when the column has text. A
                            // row without one keeps the DTO's default Coordinate instead of
                            // passing an empty string to the Point constructor.
                            if (!string.IsNullOrEmpty(reader["Coordinate"].ToString()))
                                notifyDTO.NotifyDevice.Coordinate = new Point(reader["Coordinate"].ToString());
                            list.Add(notifyDTO);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new Exceptions.RepositoryException("Erro ao obter as últinas 50 notificações.", ex);
                }
                finally
                {
                    CloseResources(con);
                }
            }
            _logger.LogDebug("exit: ICollection<NotifyDTO> GetTop50GeoByUser(long userId, bool? readed, int? id, long propertyId)");
            _logger.LogDebug("return: [{0}]", list);
            return list;
        }

        /// <summary>
        /// Queries the base tables instead of the view. It keeps only active notifications for one
        /// user, one property (matched through the Device row) and one device alert type,
        /// optionally within a date range, capped at the 50 newest. Gateway columns are not
        /// selected, so NotifyGateway is never assigned.
        /// </summary>
        public ICollection<NotifyDTO> GetTop50GeoByUser(long userId, long accountId, long propertyId, DateTime? initialDate, DateTime? finalDate, AlertDeviceEnum alertType)
        {
            _logger.LogDebug("enter in: ICollection<NotifyDTO> GetTop50GeoByUser(long userId, long accountId, long propertyId, DateTime? initialDate, DateTime? finalDate, AlertDeviceEnum alertType)");
            _logger.LogDebug("userId: [{0}]", userId);
            _logger.LogDebug("accountId: [{0}]", accountId);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("initialDate: [{0}]", initialDate);
            _logger.LogDebug("finalDate: [{0}]", finalDate);
            _logger.LogDebug("alertType: [{0}]", alertType);

            var list = new List<NotifyDTO>();
            using (NpgsqlConnection con = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    con.Open();
                    using (NpgsqlCommand command = con.CreateCommand())
                    {
                        var sb = new StringBuilder();
                        sb.AppendLine("SELECT ");
                        sb.AppendLine("	    n.\"Id\" ");
                        sb.AppendLine("	   ,n.\"Type\" ");
                        sb.AppendLine("	   ,n.\"Date\" ");
                        sb.AppendLine("	   ,un.\"Read\" ");
                        sb.AppendLine("	   ,un.\"UserId\" ");
                        sb.AppendLine("	   ,d.\"Type\" AS AlertType ");
                        sb.AppendLine("	   ,dev.\"Code\" AS DeviceCode ");
                        sb.AppendLine("	   ,d.\"GeolocationId\" ");
                        sb.AppendLine("	   ,d.\"AreaId\" ");
                        sb.AppendLine("	   ,g.\"Coordinate\" ");
                        sb.AppendLine("	   ,g.\"BatteryPercentage\" ");
                        sb.AppendLine("	   ,d.\"Id\" AS NotifyDeviceId ");
                        sb.AppendLine("FROM public.\"Notify\" n ");
                        sb.AppendLine("INNER JOIN public.\"UserNotify\" un ");
                        sb.AppendLine("   ON un.\"NotifyId\" = n.\"Id\" ");
                        sb.AppendLine("INNER JOIN public.\"NotifyDevice\" d ");
                        sb.AppendLine("   ON d.\"NotifyId\" = n.\"Id\" ");
                        // Because these are inner joins, a notification comes back only when it
                        // has a UserNotify link for this user, a NotifyDevice row and a matching
                        // Geolocation. A notification with two NotifyDevice rows yields two
                        // entries.
                        sb.AppendLine("INNER JOIN public.\"Geolocation\" g ");
                        sb.AppendLine("   ON d.\"GeolocationId\" = g.\"Id\" ");
                        sb.AppendLine("LEFT JOIN public.\"Device\" dev ");
                        sb.AppendLine("   ON d.\"DeviceId\" = dev.\"Id\" ");
                        sb.AppendLine("WHERE un.\"UserId\" = @UserId ");
                        sb.AppendLine("AND n.\"Active\" = true ");
                        // Device is left-joined, but this test on dev.PropertyId is never true
                        // when no Device row matched. In effect, only alerts tied to a device of
                        // this property are returned.
                        sb.AppendLine("AND dev.\"PropertyId\" = @PropertyId ");
                        sb.AppendLine("AND d.\"Type\" = @AlertType ");
                        // Both bounds are inclusive. A notification whose Date equals initialDate
                        // or finalDate is kept, and either bound may be left null for an
                        // open-ended range.
                        if (initialDate.HasValue)
                        {
                            sb.AppendLine("AND @InitialDate <= n.\"Date\" ");
                            command.Parameters.AddWithValue("InitialDate", initialDate.Value);
                        }
                        if (finalDate.HasValue)
                        {
                            sb.AppendLine("AND @FinalDate >= n.\"Date\" ");
                            command.Parameters.AddWithValue("FinalDate", finalDate.Value);
                        }
                        sb.AppendLine("ORDER BY n.\"Date\" DESC ");
                        sb.AppendLine("LIMIT 50 ");

                        command.CommandText = sb.ToString();
                        command.Parameters.AddWithValue("UserId", userId);
                        command.Parameters.AddWithValue("PropertyId", propertyId);
                        // The alert type is compared as its integer value against
                        // NotifyDevice.Type.
                        command.Parameters.AddWithValue("AlertType", (int)alertType);

                        var reader = command.ExecuteReader(CommandBehavior.Default);
                        NotifyDTO notifyDTO = null;
                        while (reader.Read())
                        {
                            // Coordinate is parsed without an emptiness check here, unlike the
                            // other overload. A row whose Coordinate column is null hands an empty
                            // string to the Point constructor.
                            notifyDTO = new NotifyDTO
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Type = (AlertEnum)(string.IsNullOrEmpty(reader["Type"].ToString()) ? 0 : Convert.ToInt64(reader["Type"].ToString())),
                                Date = reader["Date"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(reader["Date"]),
                                NotifyDevice = new NotifyDeviceDTO()
                                {
                                    Id = string.IsNullOrEmpty(reader["NotifyDeviceId"].ToString()) ? 0 : Convert.ToInt64(reader["NotifyDeviceId"].ToString()),
                                    Type = (AlertDeviceEnum)(string.IsNullOrEmpty(reader["AlertType"].ToString()) ? 0 : Convert.ToInt32(reader["AlertType"].ToString())),
                                    Code = string.IsNullOrEmpty(reader["DeviceCode"].ToString()) ? null : reader["DeviceCode"].ToString(),
                                    GeolocationId = string.IsNullOrEmpty(reader["GeolocationId"].ToString()) ? 0 : Convert.ToInt64(reader["GeolocationId"].ToString()),
                                    Coordinate = new Point(reader["Coordinate"].ToString()),
                                    BatteryPercentage = string.IsNullOrEmpty(reader["BatteryPercentage"].ToString()) ? 0 : Convert.ToDouble(reader["BatteryPercentage"].ToString()),
                                    AreaId = string.IsNullOrEmpty(reader["AreaId"].ToString()) ? 0 : Convert.ToInt64(reader["AreaId"].ToString())
                                }
                            };
                            list.Add(notifyDTO);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new Exceptions.RepositoryException("Erro ao obter as últinas 50 notificações.", ex);
                }
                finally
                {
                    CloseResources(con);
                }
            }
            _logger.LogDebug("exit: ICollection<NotifyDTO> GetTop50GeoByUser(long userId, long accountId, long propertyId, DateTime? initialDate, DateTime? finalDate, AlertDeviceEnum alertType)");
            _logger.LogDebug("return: [{0}]", list);
            return list;
        }

        /// <summary>
        /// Pages through the user's UserNotify links for one property, matching the search text
        /// against animal nickname, property name or area name. It returns one NotifyListDTO per
        /// link, carrying a localized label and the total number of matches.
        /// </summary>
        public ICollection<NotifyListDTO> List(string search, int limit, long offset, long propertyId, long userId)
        {
            _logger.LogDebug("enter in: ICollection<NotifyListDTO> List(string search, int limit, long offset, long propertyId, long userId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("userId: [{0}]", userId);

            var list = new List<NotifyListDTO>();
            using (NpgsqlConnection con = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    con.Open();
                    using (NpgsqlCommand command = con.CreateCommand())
                    {
                        // The CTE numbers every matching link once. The outer query cross-joins it
                        // with its highest Number, so each page row also carries the total match
                        // count and the caller gets the total without a second query.
                        var sb = new StringBuilder("WITH CTE AS ( ");
                        sb.AppendLine("SELECT ");
                        sb.AppendLine("	un.\"Id\", ");
                        sb.AppendLine("   n.\"Type\", ");
                        sb.AppendLine("	un.\"Read\", ");
                        // MAX over NotifyDevice.Type collapses a notification with several device
                        // rows into one row, keeping the highest alert type value.
                        sb.AppendLine("	MAX(nd.\"Type\") NotifyDeviceType, ");
                        // ROW_NUMBER is applied after GROUP BY, ordered by NotifyId, so numbers
                        // run 1 to N over the grouped rows. For example, 23 matches give Numbers 1
                        // to 23 and TotalRows 23 on every returned row.
                        sb.AppendLine("	ROW_NUMBER() OVER(ORDER BY un.\"NotifyId\" ASC) AS Number ");
                        sb.AppendLine("FROM public.\"UserNotify\" un ");
                        sb.AppendLine("LEFT JOIN \"Notify\" n ON un.\"NotifyId\" = n.\"Id\" ");
                        sb.AppendLine("LEFT JOIN \"NotifyDevice\" nd ON un.\"NotifyId\" = nd.\"NotifyId\" ");
                        sb.AppendLine("LEFT JOIN \"Animal\" a ON a.\"DeviceId\" = nd.\"DeviceId\" ");
                        sb.AppendLine("LEFT JOIN \"Property\" p ON p.\"Id\" = n.\"PropertyId\" ");
                        sb.AppendLine("LEFT JOIN \"Area\" ar ON ar.\"Id\" = nd.\"AreaId\" ");
                        // LIKE on a null name is not true. A link whose animal, property and area
                        // names are all null never matches, even when the pattern is just the two
                        // wildcards.
                        sb.AppendLine("WHERE (LOWER(a.\"NickName\") LIKE LOWER(@Search) ");
                        sb.AppendLine("    OR LOWER(p.\"Name\") LIKE LOWER(@Search) ");
                        sb.AppendLine("    OR LOWER(ar.\"Name\") LIKE LOWER(@Search)) ");
                        sb.AppendLine("AND un.\"UserId\" = @UserId AND n.\"PropertyId\" = @PropertyId ");
                        sb.AppendLine("GROUP BY ");
                        sb.AppendLine("	un.\"Id\", ");
                        sb.AppendLine("   n.\"Type\", ");
                        sb.AppendLine("	un.\"Read\" ");
                        sb.AppendLine(") ");
                        sb.AppendLine("SELECT * FROM CTE, ");
                        // When nothing matches, this subquery is empty and the cross join yields
                        // no rows. The result is an empty list rather than a row with a zero
                        // count.
                        sb.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        sb.AppendLine("ORDER BY Number ASC ");
                        // OFFSET counts rows, not pages: limit 10 with offset 20 returns the rows
                        // numbered 21 to 30.
                        sb.AppendLine("LIMIT @Limit OFFSET @Offset ");

                        command.CommandText = sb.ToString();
                        command.Parameters.AddWithValue("Limit", limit);
                        command.Parameters.AddWithValue("Offset", offset);
                        // The text returned by ValidateSearch is wrapped in % on both sides so it
                        // matches anywhere in a name; for example, cow becomes %cow%.
                        command.Parameters.AddWithValue("Search", string.Format("%{0}%", ValidateSearch(search)));
                        command.Parameters.AddWithValue("PropertyId", propertyId);
                        command.Parameters.AddWithValue("UserId", userId);

                        var reader = command.ExecuteReader(CommandBehavior.Default);
                        NotifyListDTO notify = null;
                        while (reader.Read())
                        {
                            // Read is parsed through its text form, so a null Read counts as
                            // unread. Count repeats the same total on every row of the page.
                            notify = new NotifyListDTO
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Readed = !string.IsNullOrEmpty(reader["Read"].ToString()) && Convert.ToBoolean(reader["Read"].ToString()),
                                Count = string.IsNullOrEmpty(reader["TotalRows"].ToString()) ? 0 : Convert.ToInt64(reader["TotalRows"].ToString())
                            };
                            // Notify.Type 0 gets the notify.device label. Any other non-null type
                            // gets notify.gateway and the fixed AlertType text "Status".
                            if (!string.IsNullOrEmpty(reader["Type"].ToString()))
                            {
                                if (Convert.ToInt32(reader["Type"].ToString()) == 0)
                                    notify.Device = _localizer["notify.device"];
                                else
                                {
                                    notify.Device = _localizer["notify.gateway"];
                                    notify.AlertType = "Status";
                                }
                            }
                            // This runs after the Type check and overwrites Device whenever a
                            // NotifyDevice type is present, so the alert-type label replaces the
                            // device or gateway one. A type outside the five listed values sets
                            // Device to an empty string, while AlertType keeps whatever the Type
                            // branch set.
                            if (!string.IsNullOrEmpty(reader["NotifyDeviceType"].ToString()))
                            {
                                var alertType = (AlertDeviceEnum)Convert.ToInt32(reader["NotifyDeviceType"].ToString());
                                if (alertType == AlertDeviceEnum.Battery)
                                    notify.Device = _localizer["notify.type.battery"];
                                else if (alertType == AlertDeviceEnum.AnimalOutArea)
                                    notify.Device = _localizer["notify.type.animalOutArea"];
                                else if (alertType == AlertDeviceEnum.AnimalOutProperty)
                                    notify.Device = _localizer["notify.type.animalOutProperty"];
                                else if (alertType == AlertDeviceEnum.DeviceReset)
                                    notify.Device = _localizer["notify.type.deviceReset"];
                                else if (alertType == AlertDeviceEnum.FallenDevice)
                                    notify.Device = _localizer["notify.type.fallenDevice"];
                                else
                                    notify.Device = "";
                            }
                            list.Add(notify);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    throw new Exceptions.RepositoryException("Erro ao tentar listar as notificações do usuário.", ex);
                }
                finally
                {
                    CloseResources(con);
                }
            }
            // The exit message omits userId from the signature it prints, so it does not match the
            // entry message text exactly.
            _logger.LogDebug("exit: ICollection<NotifyListDTO> List(string search, int limit, long offset, long propertyId)");
            _logger.LogDebug("return: [{0}]", list);
            return list;
        }
    }
}
