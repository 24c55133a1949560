/*
 * Reads animal data from PostgreSQL for three uses: an animal's location history within a time
 * window, a check for whether a device code is already taken by another animal, and a filtered,
 * paged animal report. Each method follows the same path. It opens its own connection from the
 * "WorkFlow" connection string, builds SQL with named parameters, and maps the reader rows into
 * domain models. It wraps only PostgresException in a RepositoryException, and calls
 * CloseResources in a finally block. No state is shared between calls beyond the injected logger,
 * localizer and base-class helpers, so the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace LorveNo.Domain.Repository.Implementation
{
    public partial class AnimalRepository : NpgsqlBaseRepository, IAnimalRepository
    {
        /// <summary>
        /// Returns the geolocation points of one animal whose event time lies between start and
        /// end, both ends inclusive, newest first. An animal that does not belong to propertyId
        /// yields an empty collection rather than an error.
        /// </summary>
        public ICollection<Geolocation> GetGeoLocations(DateTime start, DateTime end, long animalId, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Geolocation> GetGeoLocations(DateTime start, DateTime end, long animalId, long propertyId)");
			_logger.LogDebug("start: [{0}]", start);
			_logger.LogDebug("end: [{0}]", end);
			_logger.LogDebug("animalId: [{0}]", animalId);
			_logger.LogDebug("propertyId: [{0}]", propertyId);
            // Created before the connection is opened, so when no row matches, the caller gets an
            // empty list rather than null.
            ICollection<Geolocation> result = new List<Geolocation>();
            // Each call opens and disposes its own connection, so no connection state carries over
            // between calls.
            using (var connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand cmd = connection.CreateCommand())
                    {
                        StringBuilder query = new StringBuilder();
                        query.AppendLine("SELECT g.* FROM  public.\"vw_geolocations_animal\" g");
                        // Joining on Animal with the property filter limits results to animals of
                        // the given property; the view row is dropped when the animal's PropertyId
                        // differs.
                        query.AppendLine("INNER JOIN public.\"Animal\" a ON a.\"Id\" = g.\"animalid\" AND a.\"PropertyId\" = @propertyId");
                        query.AppendLine("WHERE g.\"animalid\" = @animalId");
                        // Parameters are bound by name, so adding them while the SQL is still
                        // being built, or after CommandText is set, makes no difference to the
                        // result.
                        query.AppendLine("AND g.\"DateTimeEvent\" >= @start  ");
                        cmd.Parameters.AddWithValue("start", start);
                        query.AppendLine("AND g. \"DateTimeEvent\" <= @end  ");
                        cmd.Parameters.AddWithValue("end", end);
                        // The descending order fixes the order of the returned list, since rows
                        // are appended in reader order.
                        query.AppendLine("ORDER BY g.\"DateTimeEvent\" DESC ");
                        cmd.CommandText = query.ToString();

                        cmd.Parameters.AddWithValue("animalId", animalId);
                        cmd.Parameters.AddWithValue("propertyId", propertyId);

                        // The reader is consumed fully in the loop below before the connection is
                        // closed in the finally block.
                        NpgsqlDataReader queryResult = cmd.ExecuteReader(CommandBehavior.Default);
                        Geolocation model = null;

                        while (queryResult.Read())
                        {
                            model = new Geolocation()
                            {
                            };
                            // The null check is made on DateTimeEvent, but the coordinate is
                            // parsed from CoordinateString. A row with a null DateTimeEvent is
                            // still added, with its Coordinate left as the Geolocation default.
                            if (queryResult["DateTimeEvent"] != DBNull.Value)
                            {
                                // The Point is built from the textual form of the CoordinateString
                                // column, as returned by ToString on the reader value.
                                model.Coordinate = new Point(queryResult["CoordinateString"].ToString());
                            }
                            result.Add(model);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    // Only PostgreSQL server errors are wrapped here. Connection or mapping
                    // failures of other exception types propagate unwrapped, and the finally block
                    // still runs for both.
                    throw new RepositoryException("Erro ao tentar obter Animal", e);
                }
                finally
                {
                    // Runs on success and on any exception, before the using block disposes the
                    // connection.
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: ICollection<Geolocation> GetGeoLocations(DateTime start, DateTime end, long animalId, long propertyId)");
			_logger.LogDebug("return: [{0}]", result);
			return result;
        }

        /// <summary>
        /// Returns true when at least one other animal, meaning any Id other than AnimalId, already
        /// has a DeviceCode equal to device, ignoring case. For example, "TAG01" on animal 7
        /// against "tag01" on animal 3 gives true when AnimalId is 7, and false when AnimalId is 3.
        /// </summary>
        public bool VerifyExistDevice(string device, long AnimalId)
        {
            _logger.LogDebug("enter in: bool VerifyExistDevice(string device, long AnimalId)");
            var connectionString = GetConnectionString("WorkFlow");
            // Stays 0 if no row is read, which makes the method return false.
            long count = 0;
            using (var connection = new NpgsqlConnection(connectionString))
            {
                try
                {
                    connection.Open();

                    using (NpgsqlCommand cmd = connection.CreateCommand())
                    {
                        StringBuilder query = new StringBuilder();

                        query.AppendLine("SELECT ");
                        query.AppendLine("		COUNT(animal.\"Id\") as count                 ");
                        query.AppendLine("FROM public.\"Animal\" animal                        ");
                        // Applying LOWER to both sides makes the match case-insensitive.
                        // Surrounding spaces are not trimmed, so "TAG01 " and "TAG01" do not
                        // match.
                        query.AppendLine("WHERE LOWER(animal.\"DeviceCode\") = LOWER(@device)  ");
                        // Excluding the animal's own Id lets an animal keep its current device
                        // code when it is saved again without being counted as a duplicate.
                        query.AppendLine("AND animal.\"Id\" != @Id ");

                        cmd.CommandText = query.ToString();
                        cmd.Parameters.AddWithValue("Id", AnimalId);
                        cmd.Parameters.AddWithValue("device", device);

                        // COUNT without GROUP BY returns exactly one row, so the loop body runs
                        // once.
                        NpgsqlDataReader queryResult = cmd.ExecuteReader(CommandBehavior.Default);

                        while (queryResult.Read())
                        {
                            // The count is parsed from its text form, and an empty value is
                            // treated as 0.
                            count = (string.IsNullOrEmpty(queryResult["count"].ToString()) ? 0 : Convert.ToInt64(queryResult["count"].ToString()));
                        }
                    }
                }
                catch (PostgresException e)
                {
                    // As in the other methods, only PostgresException is wrapped; any other
                    // exception leaves the method as it is.
                    throw new RepositoryException("Erro ao tentar validar device", e);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: bool VerifyExistDevice(string device, long AnimalId)");
            // Any count of one or more means the code is already in use elsewhere.
            if (count <= 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns one page of active animals matching the filter, ordered by Code. The page size
        /// is lenght and the number of rows skipped is start. Every returned animal carries in
        /// Count the total number of matching animals, so a caller can page without a second query.
        /// </summary>
        public ICollection<Animal> Report(int lenght, long start, AnimalFilterReport filter)
        {
            _logger.LogDebug("enter in: ICollection<Animal> Report(int lenght, long start, AnimalFilterReport filter)");
			_logger.LogDebug("lenght: [{0}]", lenght);
			_logger.LogDebug("start: [{0}]", start);
			_logger.LogDebug("filter: [{0}]", filter);
            ICollection<Animal> result = new List<Animal>();
            using (var connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand cmd = connection.CreateCommand())
                    {
                        StringBuilder query = new StringBuilder();

                        // The CTE numbers every matching animal before paging, so the total can be
                        // read from it and the page cut from it in the same statement.
                        query.AppendLine("WITH CTE AS ( ");
                        query.AppendLine("SELECT ");
                        query.AppendLine("	a.\"Id\" ");
                        query.AppendLine("	,a.\"PropertyId\" ");
                        query.AppendLine("	,a.\"NickName\" ");
                        query.AppendLine("	,a.\"Code\" ");
                        query.AppendLine("	,a.\"DateBirth\" ");
                        query.AppendLine("	,a.\"DateWeaning\" ");
                        query.AppendLine("	,a.\"Gender\" ");
                        query.AppendLine("	,a.\"SubSpeciesId\" ");
                        // Related names come from LEFT JOINs, so an animal without a device,
                        // classification, subspecies, pelage, lot or status is still listed, with
                        // nulls in those columns.
                        query.AppendLine("	,s.\"Name\" AS SubSpeciesName");
                        query.AppendLine("	,a.\"ClassificationId\" ");
                        query.AppendLine("	,c.\"Label\" AS ClassificationLabel");
                        query.AppendLine("	,d.\"Code\" AS DeviceCode ");
                        query.AppendLine("	,p.\"Name\" AS PropertyName ");
                        query.AppendLine("	,a.\"PelageId\" ");
                        query.AppendLine("	,pel.\"Name\" AS PelageName ");
                        query.AppendLine("	,lot.\"Name\" AS LotName ");
                        query.AppendLine("	,ast.\"Label\" AS AnimalStatusLabel");
                        // ROW_NUMBER is evaluated after GROUP BY. Since a."Id" is among the
                        // grouped columns, each animal gets one number, and 1..N follow Code
                        // order.
                        query.AppendLine("	,ROW_NUMBER() OVER(ORDER BY a.\"Code\" ASC) AS Number ");
                        query.AppendLine("FROM public.\"Animal\" a ");
                        query.AppendLine("INNER JOIN public.\"Property\" p ");
                        query.AppendLine("   ON a.\"PropertyId\" = p.\"Id\" ");
                        // The property condition sits in the join, so rows of other properties are
                        // removed before numbering and never count toward the total.
                        query.AppendLine("   AND a.\"PropertyId\" = @propertyId ");
                        query.AppendLine("LEFT JOIN public.\"Device\" d ");
                        query.AppendLine("   ON a.\"DeviceId\" = d.\"Id\" ");
                        query.AppendLine("LEFT JOIN public.\"Classification\" c ");
                        query.AppendLine("   ON a.\"ClassificationId\" = c.\"Id\" ");
                        query.AppendLine("LEFT JOIN public.\"SubSpecies\" s ");
                        query.AppendLine("   ON a.\"SubSpeciesId\" = s.\"Id\" ");
                        query.AppendLine("LEFT JOIN public.\"Pelage\" pel ");
                        query.AppendLine("   ON a.\"PelageId\" = pel.\"Id\" ");
                        query.AppendLine("LEFT JOIN public.\"Lot\" lot ");
                        query.AppendLine("   ON a.\"LotId\" = lot.\"Id\" ");
                        query.AppendLine("LEFT JOIN public.\"AnimalStatus\" ast ");
                        query.AppendLine("   ON a.\"AnimalStatusId\" = ast.\"Id\" ");
                        // The always-true condition lets every optional filter below be appended
                        // uniformly with AND.
                        query.AppendLine("WHERE 1 = 1 ");
                        // Inactive animals are excluded regardless of the filter.
                        query.AppendLine("   AND a.\"Active\" = true ");

                        // Each filter below applies only when its object is present and has a
                        // positive Id. A null object or an Id of zero or less leaves that criterion
                        // out of the query. The property is the exception: @propertyId is always
                        // bound, and with no property it is 0, which matches no property, so the
                        // report is empty rather than listing other accounts' animals.
                        if (filter.Property != null && filter.Property.Id > 0)
                        {
                            cmd.Parameters.AddWithValue("propertyId", filter.Property.Id);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("propertyId", 0L);
                        }
						if (filter.Classification != null && filter.Classification.Id > 0)
                        {
                            query.AppendLine("AND a.\"ClassificationId\" = @ClassificationId ");
                            cmd.Parameters.AddWithValue("ClassificationId", filter.Classification.Id);
                        }

                        if (filter.Lot != null && filter.Lot.Id > 0)
                        {
                            query.AppendLine("AND a.\"LotId\" = @LotId ");
                            cmd.Parameters.AddWithValue("LotId", filter.Lot.Id);
                        }
                        if (filter.SubSpecies != null && filter.SubSpecies.Id > 0)
                        {
                            query.AppendLine("AND a.\"SubSpeciesId\" = @SubSpeciesId ");
                            cmd.Parameters.AddWithValue("SubSpeciesId", filter.SubSpecies.Id);
                        }

                        if (filter.AnimalStatus != null && filter.AnimalStatus.Id > 0)
                        {
                            query.AppendLine("AND a.\"AnimalStatusId\" = @AnimalStatusId ");
                            cmd.Parameters.AddWithValue("AnimalStatusId", filter.AnimalStatus.Id);
                        }

                        if (filter.Pelage != null && filter.Pelage.Id > 0)
                        {
                            query.AppendLine("AND a.\"PelageId\" = @PelageId ");
                            cmd.Parameters.AddWithValue("PelageId", filter.Pelage.Id);
                        }

                        // The default value of GenderEnum means "any gender". Any other value is
                        // compared as its integer value.
                        if (filter.Gender != default(GenderEnum))
                        {
                            query.AppendLine("AND a.\"Gender\" = @Gender ");
                            cmd.Parameters.AddWithValue("Gender", (int)filter.Gender);
                        }
                        // The birth and weaning bounds are independent and inclusive. Either end
                        // may be given alone to leave that side open.
                        if (filter.DateBirthStart != null)
                        {
                            query.AppendLine("AND a.\"DateBirth\" >= @DateBirthIni  ");
                            cmd.Parameters.AddWithValue("DateBirthIni", filter.DateBirthStart);
                        }
                        if (filter.DateBirthEnd != null)
                        {
                            query.AppendLine("AND  a.\"DateBirth\" <= @DateBirthEnd  ");
                            cmd.Parameters.AddWithValue("DateBirthEnd", filter.DateBirthEnd);
                        }

                        if (filter.DateWeaningStart != null)
                        {
                            query.AppendLine("AND a.\"DateWeaning\" >= @DateWeaningStart  ");
                            cmd.Parameters.AddWithValue("DateWeaningStart", filter.DateWeaningStart);
                        }
                        if (filter.DateWeaningEnd != null)
                        {
                            query.AppendLine("AND  a.\"DateWeaning\" <= @DateWeaningEnd  ");
                            cmd.Parameters.AddWithValue("DateWeaningEnd", filter.DateWeaningEnd);
                        }
						// DeviceOption 1 keeps only animals with a device, and 2 keeps only those
						// without one. Any other value applies no device condition.
						if (filter.DeviceOption == 1)
                        {
                            query.AppendLine("AND  a.\"DeviceId\" IS NOT NULL  ");
                        }
                        else if (filter.DeviceOption == 2)
                        {
                            query.AppendLine("AND  a.\"DeviceId\" IS NULL  ");
                        }


                        // Every non-aggregated column selected in the CTE must appear here for
                        // PostgreSQL to accept the GROUP BY.
                        query.AppendLine("GROUP BY ");
                        query.AppendLine("		a.\"Id\" ");
                        query.AppendLine("		,a.\"PropertyId\" ");
                        query.AppendLine("		,a.\"NickName\" ");
                        query.AppendLine("		,a.\"Code\" ");
                        query.AppendLine("		,a.\"DateBirth\" ");
                        query.AppendLine("		,a.\"DateWeaning\" ");
                        query.AppendLine("		,a.\"Gender\" ");
                        query.AppendLine("		,a.\"ClassificationId\" ");
                        query.AppendLine("		,c.\"Label\" ");
                        query.AppendLine("		,a.\"SubSpeciesId\" ");
                        query.AppendLine("		,s.\"Name\" ");
                        query.AppendLine("		,d.\"Code\" ");
                        query.AppendLine("		,p.\"Name\" ");
                        query.AppendLine("		,a.\"PelageId\" ");
                        query.AppendLine("		,pel.\"Name\" ");
                        query.AppendLine("		,lot.\"Name\" ");
                        query.AppendLine("		,ast.\"Label\" ");
                        query.AppendLine(") ");
                        // The CTE is cross-joined with a one-row subquery, so each CTE row gains a
                        // TotalRows column holding the highest Number.
                        query.AppendLine("SELECT * FROM CTE, ");
                        // Because the numbers run 1..N without gaps, the highest Number equals the
                        // count of matching animals. If nothing matches, the subquery is empty and
                        // so is the whole result.
                        query.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        query.AppendLine("ORDER BY Number ASC ");
                        // Paging is applied after the total is attached. With 45 matches, lenght
                        // 10 and start 20, rows numbered 21 to 30 are returned, each with
                        // TotalRows 45.
                        query.AppendLine("LIMIT @limit OFFSET @offset ");

                        cmd.CommandText = query.ToString();

                        // lenght is passed straight to LIMIT and start to OFFSET, with no
                        // adjustment here.
                        cmd.Parameters.AddWithValue("limit", lenght);
                        cmd.Parameters.AddWithValue("offset", start);

                        NpgsqlDataReader queryResult = cmd.ExecuteReader(CommandBehavior.Default);

                        Animal model = null;
                        // Declared outside the loop and overwritten on every row, so no value
                        // carries over from one animal to the next.
                        long pelageId = 0;
                        while (queryResult.Read())
                        {
                            // Each related object is created even when its columns are null, so
                            // the mapped animal has non-null Classification, SubSpecies, Device,
                            // Lot, Property and AnimalStatus instances whose fields may be null or
                            // 0. Classification and status labels are passed through the localizer
                            // for display.
                            model = new Animal()
                            {
                                Id = (string.IsNullOrEmpty(queryResult["Id"].ToString()) ? 0 : Convert.ToInt64(queryResult["Id"].ToString())),
                                NickName = (string.IsNullOrEmpty(queryResult["NickName"].ToString()) ? null : queryResult["NickName"].ToString()),
                                Code = (string.IsNullOrEmpty(queryResult["Code"].ToString()) ? null : queryResult["Code"].ToString()),
                                DateBirth = queryResult["DateBirth"] != DBNull.Value ? Convert.ToDateTime(queryResult["DateBirth"]) : (DateTime?)null,
                                DateWeaning = queryResult["DateWeaning"] != DBNull.Value ? Convert.ToDateTime(queryResult["DateWeaning"]) : (DateTime?)null,
                                Gender = (GenderEnum)(string.IsNullOrEmpty(queryResult["Gender"].ToString()) ? 0 : Convert.ToInt32(queryResult["Gender"].ToString())),
                                Classification = new Classification()
                                {
                                    Label = string.IsNullOrEmpty(queryResult["ClassificationLabel"].ToString()) ? null : _localizer[queryResult["ClassificationLabel"].ToString()]
                                },
                                SubSpecies = new SubSpecies()
                                {
                                    Id = (string.IsNullOrEmpty(queryResult["SubSpeciesId"].ToString()) ? 0 : Convert.ToInt64(queryResult["SubSpeciesId"].ToString())),
                                    Name = (string.IsNullOrEmpty(queryResult["SubSpeciesName"].ToString()) ? null : queryResult["SubSpeciesName"].ToString())
                                },
                                Device = new Device()
                                {
                                    Code = (string.IsNullOrEmpty(queryResult["DeviceCode"].ToString()) ? null : queryResult["DeviceCode"].ToString())
                                },
                                Lot = new Lot()
                                {
                                    Name = (string.IsNullOrEmpty(queryResult["LotName"].ToString()) ? null : queryResult["LotName"].ToString())
                                },
                                Property = new Property()
                                {
                                    Id = (string.IsNullOrEmpty(queryResult["PropertyId"].ToString()) ? 0 : Convert.ToInt64(queryResult["PropertyId"].ToString())),
                                    Name = (string.IsNullOrEmpty(queryResult["PropertyName"].ToString()) ? null : queryResult["PropertyName"].ToString())
                                },
                                AnimalStatus = new AnimalStatus()
                                {
                                    Label = _localizer[string.IsNullOrEmpty(queryResult["AnimalStatusLabel"].ToString()) ? null : queryResult["AnimalStatusLabel"].ToString()]
                                }
                            };

                            // Builds the display name from the nickname and the code. "Mimosa"
                            // with code "B17" becomes "Mimosa - B17", and an empty nickname leaves
                            // just "B17".
                            if (!string.IsNullOrEmpty(model.NickName))
                            {
                                model.NickName = model.NickName + " - ";
                            }
                            // Concatenation treats a null as empty, so an animal with neither
                            // nickname nor code ends with an empty NickName rather than null.
                            model.NickName += model.Code;
                            // Pelage is read separately from the initializer so it can be attached
                            // only when the animal has one.
                            pelageId = (string.IsNullOrEmpty(queryResult["PelageId"].ToString()) ? 0 : Convert.ToInt64(queryResult["PelageId"].ToString()));
                            // When there is no pelage, model.Pelage is not set by this method and
                            // keeps whatever the Animal constructor gives it.
                            if (pelageId > 0)
							{
                                model.Pelage = new Pelage()
                                {
                                    Id = pelageId,
                                    Name = _localizer[string.IsNullOrEmpty(queryResult["PelageName"].ToString()) ? null : queryResult["PelageName"].ToString()]  
                                };
                            }
                                
                            // Every row carries the same TotalRows, so each animal on the page
                            // holds the full match count, not the page size.
                            model.Count = (string.IsNullOrEmpty(queryResult["TotalRows"].ToString()) ? 0 : Convert.ToInt64(queryResult["TotalRows"].ToString()));

                            result.Add(model);
                        }

                    }
                }
                catch (PostgresException e)
                {
                    // The message is in Portuguese, like the other repository errors, and the
                    // original PostgresException is kept as the inner exception.
                    throw new RepositoryException("Erro ao tentar listar Animal", e);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
            // The exit log is written only on success, because an exception leaves the method from
            // the catch block before this line.
            _logger.LogDebug("exit: ICollection<Animal> Report(int lenght, long start, AnimalFilterReport filter)");
			_logger.LogDebug("return: [{0}]", result);
			return result;
        }
    }
}
