/*
 * Reads the animals of one property from PostgreSQL through Npgsql and maps each row into Animal
 * objects for lists and maps. GetAllWithDescription and GetAllWithDescriptionAndWeight use the
 * same query shape and the same mapping, which folds the localized classification label, nickname
 * and code into one display string in NickName. The second method only adds a filter that requires
 * a non-null weight. GetAllGeolocationByPropertyId reads a geolocation view instead and fills
 * nested subspecies, device, position and classification objects. Each method opens its own
 * connection from the "WorkFlow" connection string, wraps PostgresException in RepositoryException
 * and calls CloseResources in a finally block, so no connection is kept between calls.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    public partial class AnimalRepository : NpgsqlBaseRepository, IAnimalRepository
    {
        /// <summary>
        /// Retorna a lista de Animal
        /// </summary>
        public ICollection<Animal> GetAllWithDescription(long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Animal> GetAllWithDescription(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            // Starts empty, so the method returns an empty list, not null, when no row matches.
            ICollection<Animal> ret = new List<Animal>();

            // Each call gets a new connection, and the using block disposes it after the finally
            // clause below has run CloseResources.
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (NpgsqlCommand cmd = connection.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine(@"SELECT ");
                        sql.AppendLine(@"		a.""Id"" ");
                        sql.AppendLine(@"		,a.""NickName"" ");
                        sql.AppendLine(@"		,a.""Code"" ");
                        sql.AppendLine(@"		,c.""Label"" ");
                        sql.AppendLine(@"FROM public.""Animal"" a ");
                        // The inner join on Property, with the id test in its ON clause, keeps
                        // only rows of the given property and drops animals whose property row is
                        // missing.
                        sql.AppendLine(@"INNER JOIN public.""Property"" p ");
                        sql.AppendLine(@"   ON a.""PropertyId"" = p.""Id"" ");
                        sql.AppendLine(@"   AND a.""PropertyId"" = @propertyId ");
                        // A left join, so animals without a classification are still listed; for
                        // them Label comes back null.
                        sql.AppendLine(@"LEFT JOIN public.""Classification"" c ");
                        sql.AppendLine(@"   ON a.""ClassificationId"" = c.""Id"" ");
                        // Skips animals that have neither a code nor a nickname, treating null and
                        // empty string alike, because the display text below is built from these
                        // two values.
                        sql.AppendLine(@"WHERE (coalesce(a.""Code"", '') <> '' OR  coalesce(a.""NickName"", '') <> '') ");
                        sql.AppendLine(@"   AND a.""Active"" = true ");
                        // In ascending order PostgreSQL puts null codes last by default, so
                        // animals known only by a nickname come after the coded ones.
                        sql.AppendLine(@"ORDER BY a.""Code"" ASC ");

                        // Bound as a parameter, not concatenated, so the value is never parsed as
                        // SQL text.
                        cmd.Parameters.AddWithValue("propertyId", propertyId);

                        cmd.CommandText = sql.ToString();

                        // Rows are mapped one at a time as the reader advances, inside the
                        // command's using block.
                        NpgsqlDataReader dr = cmd.ExecuteReader(CommandBehavior.Default);
                        Animal obj = null;
                        while (dr.Read())
                        {
                            // A DBNull column becomes an empty string through ToString, so each
                            // field maps null or empty to 0 or null. The stored Label is used as a
                            // key into _localizer, so Label holds the localizer's text for it.
                            obj = new Animal()
                            {
                                Id = string.IsNullOrEmpty(dr["Id"].ToString()) ? 0 : Convert.ToInt64(dr["Id"].ToString())
                                ,
                                NickName = string.IsNullOrEmpty(dr["NickName"].ToString()) ? null : dr["NickName"].ToString(),
                                Code = string.IsNullOrEmpty(dr["Code"].ToString()) ? null : dr["Code"].ToString(),
                                Classification = new Classification()
                                {
                                    Label = string.IsNullOrEmpty(dr["Label"].ToString()) ? null : _localizer[dr["Label"].ToString()]
                                }
                            };

                            // The separator is added only when a nickname exists, so a code on its
                            // own gets no leading dash.
                            if (!String.IsNullOrEmpty(obj.NickName))
                            {
                                obj.NickName += " - ";
                            }

                            obj.NickName += obj.Code;
                            // Example: label Vaca, nickname Mimosa and code 123 give "Vaca (Mimosa
                            // - 123)"; with no nickname the result is "Vaca (123)". A null label
                            // concatenates as empty, giving " (Mimosa - 123)". The raw nickname is
                            // overwritten, so callers see only the composed text.
                            obj.NickName = obj.Classification.Label + " (" + obj.NickName + ")";

                            ret.Add(obj);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    // Only errors raised as PostgresException are wrapped, with the original kept
                    // as the inner exception. Other errors, such as a FormatException from the
                    // Convert calls, pass through unchanged.
                    throw new RepositoryException("Erro ao tentar listar Animal", ex);
                }
                finally
                {
                    // Runs on both success and failure, before the using block disposes the
                    // connection.
                    CloseResources(connection);
                }
            }

            _logger.LogDebug("exit: ICollection<Animal> GetAllWithDescription(long propertyId)");
            _logger.LogDebug("return: [{0}]", ret);

            return ret;
        }

        /// <summary>
        /// Retorna a lista de Animal
        /// </summary>
        public ICollection<Animal> GetAllWithDescriptionAndWeight(long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Animal> GetAllWithDescriptionAndWeight(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<Animal> ret = new List<Animal>();

            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (NpgsqlCommand cmd = connection.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        sql.AppendLine(@"SELECT ");
                        sql.AppendLine(@"		a.""Id"" ");
                        sql.AppendLine(@"		,a.""NickName"" ");
                        sql.AppendLine(@"		,a.""Code"" ");
                        sql.AppendLine(@"		,c.""Label"" ");
                        sql.AppendLine(@"FROM public.""Animal"" a ");
                        sql.AppendLine(@"INNER JOIN public.""Property"" p ");
                        sql.AppendLine(@"   ON a.""PropertyId"" = p.""Id"" ");
                        sql.AppendLine(@"   AND a.""PropertyId"" = @propertyId ");
                        sql.AppendLine(@"LEFT JOIN public.""Classification"" c ");
                        sql.AppendLine(@"   ON a.""ClassificationId"" = c.""Id"" ");
                        sql.AppendLine(@"WHERE (coalesce(a.""Code"", '') <> '' OR  coalesce(a.""NickName"", '') <> '') ");
                        sql.AppendLine(@"   AND a.""Active"" = true ");
                        // The one difference from GetAllWithDescription: animals with no recorded
                        // weight are left out.
                        sql.AppendLine(@"   AND a.""Weight"" IS NOT NULL ");
                        sql.AppendLine(@"ORDER BY a.""Code"" ASC ");

                        cmd.Parameters.AddWithValue("propertyId", propertyId);

                        cmd.CommandText = sql.ToString();

                        NpgsqlDataReader dr = cmd.ExecuteReader(CommandBehavior.Default);
                        Animal obj = null;
                        while (dr.Read())
                        {
                            // The mapping and the NickName composition below match
                            // GetAllWithDescription, so a change to the display format has to be
                            // made in both methods.
                            obj = new Animal()
                            {
                                Id = string.IsNullOrEmpty(dr["Id"].ToString()) ? 0 : Convert.ToInt64(dr["Id"].ToString())
                                ,
                                NickName = string.IsNullOrEmpty(dr["NickName"].ToString()) ? null : dr["NickName"].ToString(),
                                Code = string.IsNullOrEmpty(dr["Code"].ToString()) ? null : dr["Code"].ToString(),
                                Classification = new Classification()
                                {
                                    Label = string.IsNullOrEmpty(dr["Label"].ToString()) ? null : _localizer[dr["Label"].ToString()]
                                }
                            };

                            if (!String.IsNullOrEmpty(obj.NickName))
                            {
                                obj.NickName += " - ";
                            }

                            obj.NickName += obj.Code;
                            obj.NickName = obj.Classification.Label + " (" + obj.NickName + ")";

                            ret.Add(obj);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    // Uses the same message as GetAllWithDescription, so the message text alone
                    // does not show which of the two queries failed.
                    throw new RepositoryException("Erro ao tentar listar Animal", ex);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            _logger.LogDebug("exit: ICollection<Animal> GetAllWithDescriptionAndWeight(long propertyId)");
            _logger.LogDebug("return: [{0}]", ret);

            return ret;
        }
        /// <summary>
        /// Returns one Animal per row of the view for the property, each carrying a coordinate and
        /// an event time. When dateLimit is null, no date filter is applied.
        /// </summary>
        public ICollection<Animal> GetAllGeolocationByPropertyId(long propertyId, DateTime? dateLimit)
        {
            _logger.LogDebug("enter in: ICollection<Animal> GetAllGeolocationByPropertyId(long propertyId, DateTime? dateLimit)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("dateLimit: [{0}]", dateLimit);

            ICollection<Animal> ret = new List<Animal>();

            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (NpgsqlCommand cmd = connection.CreateCommand())
                    {
                        var sql = new StringBuilder();
                        // Because of SELECT *, the mapping below depends on the view's column
                        // names, including CoodinateString, since every column is read by name.
                        sql.Append(@"SELECT * from vw_geolocations_property ");
                        sql.Append(@"WHERE ""PropertyId"" = @propertyId ");
                        // PostGIS test that drops rows whose coordinate is exactly POINT(0 0).
                        sql.Append(@"AND ST_Equals(""Coordinate"", ST_GeomFromText('POINT(0 0)')) = false ");

                        // Without a dateLimit, events of every date are returned.
                        if (dateLimit.HasValue)
                        {
                            // The cast to date drops the time of day, and the comparison is
                            // strict: with dateLimit on the 10th, only events from the 11th onward
                            // qualify. The leading space keeps this clause apart from the previous
                            // fragment, because Append adds no line break.
                            sql.AppendLine(@" AND ""datetimeevent""::date > @dateLimit ");
                            cmd.Parameters.AddWithValue("dateLimit", dateLimit);
                        }

                        cmd.CommandText = sql.ToString();

                        // Adding this parameter after CommandText is set still works, because
                        // parameters are only bound when ExecuteReader runs.
                        cmd.Parameters.AddWithValue("propertyId", propertyId);

                        NpgsqlDataReader dr = cmd.ExecuteReader(CommandBehavior.Default);
                        while (dr.Read())
                        {
                            // DateBirth and DateTimeEvent fall back to default(DateTime) on
                            // DBNull, and Gender falls back to enum value 0 when empty. SubSpecies
                            // Name uses ToString directly, so a null there becomes an empty string
                            // rather than null. Only the classification Name is filled here, not
                            // its Label.
                            ret.Add(new Animal()
                            {
                                Id = string.IsNullOrEmpty(dr["Id"].ToString()) ? 0 : Convert.ToInt64(dr["Id"].ToString()),
                                NickName = string.IsNullOrEmpty(dr["NickName"].ToString()) ? null : dr["NickName"].ToString(),
                                Code = string.IsNullOrEmpty(dr["Code"].ToString()) ? null : dr["Code"].ToString(),
                                DateBirth = dr["DateBirth"] == DBNull.Value ? default(DateTime) : Convert.ToDateTime(dr["DateBirth"]),
                                Gender = (Enums.GenderEnum)(string.IsNullOrEmpty(dr["Gender"].ToString()) ? 0 : Convert.ToInt32(dr["Gender"].ToString())),
                                SubSpecies = new SubSpecies()
                                {
                                    Id = string.IsNullOrEmpty(dr["SubSpeciesId"].ToString()) ? 0 : Convert.ToInt64(dr["SubSpeciesId"].ToString()),
                                    Name = dr["SubSpecieName"].ToString()
                                },
                                Device = new Device()
                                {
                                    Id = string.IsNullOrEmpty(dr["DeviceId"].ToString()) ? 0 : Convert.ToInt64(dr["DeviceId"].ToString()),
                                    Code = string.IsNullOrEmpty(dr["DeviceCode"].ToString()) ? null : dr["DeviceCode"].ToString()
                                },
                                Geolocation = new Geolocation()
                                {
                                    Coordinate = new Point(dr["CoodinateString"].ToString()),
                                    DateTimeEvent = dr["DateTimeEvent"] == DBNull.Value ? default(DateTime) : Convert.ToDateTime(dr["DateTimeEvent"])
                                },
                                Classification = new Classification()
                                {
                                    Name = string.IsNullOrEmpty(dr["ClassificationName"].ToString()) ? null : dr["ClassificationName"].ToString()
                                }
                            });
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    // Follows the same wrapping rule as the listing methods, with a message that
                    // names geolocation.
                    throw new RepositoryException("Erro ao tentar obter Geolocalizacao", ex);
                }
                finally
                {
                    // As in the other methods, this runs whether the query succeeds or throws.
                    CloseResources(connection);
                }
            }

            _logger.LogDebug("exit: ICollection<Animal> GetAllGeolocationByPropertyId(long propertyId)");
            _logger.LogDebug("return: [{0}]", ret);

            return ret;
        }
    }
}
