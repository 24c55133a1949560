/*
 * Reads animal lists for one property from the PostgreSQL "WorkFlow" database. It covers paged,
 * searchable candidate lists for buying and for slaughter, the animals of a lot, and the animal
 * linked to a geolocation point. Each method opens its own connection, builds the SQL text in a
 * StringBuilder, binds every input value as an Npgsql parameter, and maps each reader row into an
 * Animal that carries only the columns that query selects. A PostgresException is wrapped in
 * RepositoryException, and CloseResources runs in the finally block whether the query succeeds or
 * fails.
 */
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.AspNetCore.Http;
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
        /// Returns one page of active animals on the property whose origin is
        /// AcquiredFromAnotherProperty and whose status is not sold, slaughtered, dead or
        /// quarantine. Rows are filtered by a case-insensitive substring search over nickname,
        /// code, pelage, subspecies and device code. Each returned Animal carries the total match
        /// count in Count, so callers can page without a second query.
        /// </summary>
        public ICollection<Animal> ListForBuying(string search, int limit, long offset, long propertyId, bool? InLot)
        {
            _logger.LogDebug($"enter in: ICollection<Animal> ListForBuying(string search, int limit, long offset, long propertyId, bool? InLot)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("InLot: [{0}]", InLot);

            // Stays empty, not null, when nothing matches or when the offset is past the last
            // match.
            ICollection<Animal> animals = new List<Animal>();
            // The using disposes the connection even when the catch below throws
            // RepositoryException.
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.AppendLine(@"SELECT  ");
                        sql.AppendLine(@"   query.""Id""  ");
                        sql.AppendLine(@"   ,query.""Code"" ");
                        sql.AppendLine(@"   ,query.""NickName"" ");
                        sql.AppendLine(@"   ,query.SubSpeciesName ");
                        sql.AppendLine(@"   ,query.PelageName ");
                        sql.AppendLine(@"   ,query.""Gender"" ");
                        // Numbers the rows of the current page again after grouping. The reader
                        // never reads this column, so the mapping does not depend on it.
                        sql.AppendLine(@"   ,ROW_NUMBER() OVER(ORDER BY query.""Code"" ASC) AS Number  ");
                        sql.AppendLine(@"   ,query.TotalRows ");
                        // The outer query selects from the already paged rows produced by the CTE
                        // block below.
                        sql.AppendLine(@"FROM (    ");
                        // The CTE holds every match before paging, numbered by Code. Its highest
                        // Number therefore equals the total number of matches.
                        sql.AppendLine(@"WITH CTE AS ( ");
                        sql.AppendLine(@"SELECT ");
                        sql.AppendLine(@"	a.""Id"" ");
                        sql.AppendLine(@"	,a.""Code"" ");
                        sql.AppendLine(@"	,a.""NickName"" ");
                        sql.AppendLine(@"	,s.""Name"" AS SubSpeciesName");
                        sql.AppendLine(@"	,pel.""Name"" AS PelageName ");
                        sql.AppendLine(@"	,a.""Gender"" ");
                        sql.AppendLine(@"	,ROW_NUMBER() OVER(ORDER BY a.""Code"" ASC) AS Number ");
                        sql.AppendLine(@"FROM public.""Animal"" a ");
                        sql.AppendLine(@"INNER JOIN public.""Property"" p ");
                        sql.AppendLine(@"   ON a.""PropertyId"" = p.""Id"" ");
                        // The property filter sits in the INNER JOIN condition, so an animal of
                        // another property is dropped exactly as a WHERE clause would drop it.
                        sql.AppendLine(@"   AND a.""PropertyId"" = @propertyId ");
                        sql.AppendLine(@"LEFT JOIN public.""SubSpecies"" s ");
                        sql.AppendLine(@"   ON a.""SubSpeciesId"" = s.""Id"" ");
                        sql.AppendLine(@"LEFT JOIN public.""Pelage"" pel ");
                        sql.AppendLine(@"   ON a.""PelageId"" = pel.""Id"" ");
                        sql.AppendLine(@"LEFT JOIN public.""AnimalStatus"" ast ");
                        sql.AppendLine(@"   ON a.""AnimalStatusId"" = ast.""Id"" ");
                        sql.AppendLine(@"LEFT JOIN public.""Device"" d ");
                        sql.AppendLine(@"   ON a.""DeviceId"" = d.""Id"" ");
                        // Each LOWER(column) LIKE LOWER(@search) is a case-insensitive contains
                        // test, because @search is wrapped in % on both sides. A NULL column, such
                        // as a missing pelage or device, makes only its own test NULL, and the OR
                        // still lets any other matching column admit the row.
                        sql.AppendLine(@"WHERE (LOWER(a.""NickName"") LIKE LOWER(@search) ");
                        sql.AppendLine(@"	OR LOWER(a.""Code"") LIKE LOWER(@search) ");
                        sql.AppendLine(@"	OR LOWER(pel.""Name"") LIKE LOWER(@search) ");
                        sql.AppendLine(@"	OR LOWER(s.""Name"") LIKE LOWER(@search) ");
                        sql.AppendLine(@"	OR LOWER(d.""Code"") LIKE LOWER(@search)) ");
                        // Statuses are compared by their stored Label keys. The status comes from
                        // a LEFT JOIN, so an animal with no status row has a NULL Label. NULL NOT
                        // IN (...) is not true, so such animals are left out as well.
                        sql.AppendLine(@"	AND ast.""Label"" NOT IN ('animalStatus.sold','animalStatus.slaughtered','animalStatus.dead','animalStatus.quarantine') ");
                        // @origin is bound below to the AcquiredFromAnotherProperty value of
                        // AnimalOriginEnum.
                        sql.AppendLine(@"   AND a.""Active"" = true AND a.""Origin"" = @origin) ");
                        // Cross-joins every CTE row with the one-row total below, so each row
                        // carries the same TotalRows value.
                        sql.AppendLine(@"SELECT * FROM CTE, ");
                        // Example: with 25 matches, limit 10 and offset 20, the query yields 5
                        // rows, each with TotalRows 25. With no matches this subquery is empty, so
                        // the cross join and the whole result are empty too.
                        sql.AppendLine(@"(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        // LIMIT and OFFSET apply only after the total is attached, so TotalRows
                        // counts all matches and not just the page.
                        sql.AppendLine(@"LIMIT @limit OFFSET @offset ) AS query ");
                        // Groups by every selected column except the CTE's Number, so rows
                        // identical in all of these columns collapse into one.
                        sql.AppendLine(@"GROUP BY  ");
                        sql.AppendLine(@"   query.""Id""  ");
                        sql.AppendLine(@"   ,query.""Code"" ");
                        sql.AppendLine(@"   ,query.""NickName"" ");
                        sql.AppendLine(@"   ,query.SubSpeciesName ");
                        sql.AppendLine(@"   ,query.PelageName ");
                        sql.AppendLine(@"   ,query.""Gender"" ");
                        sql.AppendLine(@"   ,query.TotalRows ");
                        // This final ORDER BY sets the order of the returned list.
                        sql.AppendLine(@"ORDER BY query.""Code"", query.""NickName"", query.SubSpeciesName, query.PelageName, query.""Gender"" ");
                        command.CommandText = sql.ToString();
                        command.Parameters.AddWithValue("limit", limit);
                        command.Parameters.AddWithValue("offset", offset);
                        // The search text passes through ValidateSearch and is then wrapped in %,
                        // so LIKE matches it anywhere in a column.
                        command.Parameters.AddWithValue("search", string.Format("%{0}%", ValidateSearch(search)));
                        command.Parameters.AddWithValue("propertyId", propertyId);
                        // The enum is cast to int because the Origin column is compared as a
                        // number.
                        command.Parameters.AddWithValue("origin", (int)AnimalOriginEnum.AcquiredFromAnotherProperty);

                        // Reads forward only, and each row becomes one Animal.
                        NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.Default);

                        // Reassigned on every row, so each list entry is a separate object.
                        Animal animal = null;
                        while (reader.Read())
                        {
                            // The indexer yields DBNull for a NULL column, and DBNull.ToString()
                            // is empty. Each IsNullOrEmpty test therefore maps NULL to 0 for
                            // numbers and to null for text, and Gender falls back to the enum
                            // value 0.
                            animal = new Animal
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                NickName = string.IsNullOrEmpty(reader["NickName"].ToString()) ? null : reader["NickName"].ToString(),
                                Code = string.IsNullOrEmpty(reader["Code"].ToString()) ? null : reader["Code"].ToString(),
                                Gender = (GenderEnum)(string.IsNullOrEmpty(reader["Gender"].ToString()) ? 0 : Convert.ToInt32(reader["Gender"].ToString())),
                                SubSpecies = new SubSpecies { Name = string.IsNullOrEmpty(reader["SubSpeciesName"].ToString()) ? null : reader["SubSpeciesName"].ToString() },
                            };
                            // PelageName is used as a localizer key. IStringLocalizer returns the
                            // key itself when no translation exists, so an untranslated name still
                            // shows. The value is written into the Pelage the Animal already
                            // holds, whereas List below creates a new Pelage.
                            if (!string.IsNullOrEmpty(reader["PelageName"].ToString()))
                            {
                                animal.Pelage.Name = _localizer[reader["PelageName"].ToString()];
                            }
                            // Every animal on the page gets the same TotalRows value as its Count.
                            animal.Count = string.IsNullOrEmpty(reader["TotalRows"].ToString()) ? 0 : Convert.ToInt64(reader["TotalRows"].ToString());
                            animals.Add(animal);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    // Only PostgresException is wrapped here. Exceptions of other types, such as a
                    // failed Convert call, propagate unchanged.
                    throw new RepositoryException("Erro ao tentar listar Animal", e);
                }
                finally
                {
                    // Runs after both success and failure, before the using disposes the
                    // connection.
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: ICollection<Animal> List(string search, int limit, long offset)");
            _logger.LogDebug("return: [{0}]", animals);
            return animals;
        }

        /// <summary>
        /// Returns one page of active animals on the property that have a recorded weight above
        /// zero and are not sold, slaughtered or dead. Unlike ListForBuying, animals in quarantine
        /// and animals of any origin are included. Search, paging and the total in Count work the
        /// same way as in ListForBuying.
        /// </summary>
        public ICollection<Animal> ListForSlaughter(string search, int limit, long offset, long propertyId, bool? InLot)
        {
            _logger.LogDebug($"enter in: ICollection<Animal> ListForSlaughter(string search, int limit, long offset, long propertyId, bool? InLot)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("InLot: [{0}]", InLot);

            ICollection<Animal> animals = new List<Animal>();
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        // The builder starts with SELECT and no line break, so the first appended
                        // column follows it on the same line.
                        StringBuilder sql = new StringBuilder("SELECT ");
                        sql.AppendLine(@"    query.""Id""  ");
                        sql.AppendLine(@"   ,query.""Code"" ");
                        sql.AppendLine(@"   ,query.""NickName"" ");
                        sql.AppendLine(@"   ,query.SubSpeciesName ");
                        sql.AppendLine(@"   ,query.PelageName ");
                        sql.AppendLine(@"   ,query.""Gender"" ");
                        // Weight is selected in both query levels and grouped, so it reaches the
                        // reader for mapping.
                        sql.AppendLine(@"   ,query.""Weight"" ");
                        sql.AppendLine(@"   ,ROW_NUMBER() OVER(ORDER BY query.""Code"" ASC) AS Number  ");
                        sql.AppendLine(@"   ,query.TotalRows ");
                        // Same shape as ListForBuying: the CTE holds all matches and the outer
                        // query pages and groups them.
                        sql.AppendLine(@"FROM ( WITH CTE AS ( ");
                        sql.AppendLine(@"SELECT ");
                        sql.AppendLine(@"	a.""Id"" ");
                        sql.AppendLine(@"	,a.""Code"" ");
                        sql.AppendLine(@"	,a.""NickName"" ");
                        sql.AppendLine(@"	,s.""Name"" AS SubSpeciesName");
                        sql.AppendLine(@"	,pel.""Name"" AS PelageName ");
                        sql.AppendLine(@"	,a.""Gender"" ");
                        sql.AppendLine(@"	,a.""Weight"" ");
                        sql.AppendLine(@"	,ROW_NUMBER() OVER(ORDER BY a.""Code"" ASC) AS Number ");
                        sql.AppendLine(@"FROM public.""Animal"" a ");
                        sql.AppendLine(@"INNER JOIN public.""Property"" p ");
                        sql.AppendLine(@"   ON a.""PropertyId"" = p.""Id"" ");
                        sql.AppendLine(@"   AND a.""PropertyId"" = @propertyId ");
                        sql.AppendLine(@"LEFT JOIN public.""SubSpecies"" s ");
                        sql.AppendLine(@"   ON a.""SubSpeciesId"" = s.""Id"" ");
                        sql.AppendLine(@"LEFT JOIN public.""Pelage"" pel ");
                        sql.AppendLine(@"   ON a.""PelageId"" = pel.""Id"" ");
                        sql.AppendLine(@"LEFT JOIN public.""AnimalStatus"" ast ");
                        sql.AppendLine(@"   ON a.""AnimalStatusId"" = ast.""Id"" ");
                        sql.AppendLine(@"LEFT JOIN public.""Device"" d ");
                        sql.AppendLine(@"   ON a.""DeviceId"" = d.""Id"" ");
                        sql.AppendLine(@"WHERE (LOWER(a.""NickName"") LIKE LOWER(@search) ");
                        sql.AppendLine(@"	OR LOWER(a.""Code"") LIKE LOWER(@search) ");
                        sql.AppendLine(@"	OR LOWER(pel.""Name"") LIKE LOWER(@search) ");
                        sql.AppendLine(@"	OR LOWER(s.""Name"") LIKE LOWER(@search) ");
                        sql.AppendLine(@"	OR LOWER(d.""Code"") LIKE LOWER(@search)) ");
                        // Quarantine is absent from this list, so quarantined animals stay
                        // eligible here. Animals with no status row are still excluded, because
                        // NULL NOT IN (...) is not true.
                        sql.AppendLine(@"	AND ast.""Label"" NOT IN ('animalStatus.sold','animalStatus.slaughtered','animalStatus.dead') ");
                        // COALESCE turns a NULL weight into 0, so animals without a weight fail
                        // the > 0 test along with those weighing exactly 0. There is no origin
                        // condition here.
                        sql.AppendLine(@"   AND a.""Active"" = true AND COALESCE(a.""Weight"", 0) > 0) ");
                        sql.AppendLine(@"SELECT * FROM CTE, ");
                        sql.AppendLine(@"(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        sql.AppendLine(@"LIMIT @limit OFFSET @offset ) AS query ");
                        sql.AppendLine(@"GROUP BY  ");
                        sql.AppendLine(@"   query.""Id""  ");
                        sql.AppendLine(@"   ,query.""Code"" ");
                        sql.AppendLine(@"   ,query.""NickName"" ");
                        sql.AppendLine(@"   ,query.SubSpeciesName ");
                        sql.AppendLine(@"   ,query.PelageName ");
                        sql.AppendLine(@"   ,query.""Gender"" ");
                        sql.AppendLine(@"   ,query.""Weight"" ");
                        sql.AppendLine(@"   ,query.TotalRows ");
                        sql.AppendLine(@"ORDER BY query.""Code"", query.""NickName"", query.SubSpeciesName, query.PelageName, query.""Gender"" ");

                        command.CommandText = sql.ToString();
                        command.Parameters.AddWithValue("limit", limit);
                        command.Parameters.AddWithValue("offset", offset);
                        // No @origin parameter is bound, because this query has no origin filter.
                        command.Parameters.AddWithValue("search", string.Format("%{0}%", ValidateSearch(search)));
                        command.Parameters.AddWithValue("propertyId", propertyId);

                        NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.Default);

                        // Reassigned on every row, so each list entry is a separate object.
                        Animal animal = null;
                        while (reader.Read())
                        {
                            animal = new Animal
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                NickName = string.IsNullOrEmpty(reader["NickName"].ToString()) ? null : reader["NickName"].ToString(),
                                Code = string.IsNullOrEmpty(reader["Code"].ToString()) ? null : reader["Code"].ToString(),
                                Gender = (GenderEnum)(string.IsNullOrEmpty(reader["Gender"].ToString()) ? 0 : Convert.ToInt32(reader["Gender"].ToString())),
                                SubSpecies = new SubSpecies { Name = string.IsNullOrEmpty(reader["SubSpeciesName"].ToString()) ? null : reader["SubSpeciesName"].ToString() },
                            };
                            // The localized name is written into the Pelage the Animal already
                            // holds, as in ListForBuying.
                            if (!string.IsNullOrEmpty(reader["PelageName"].ToString()))
                            {
                                animal.Pelage.Name = _localizer[reader["PelageName"].ToString()];
                            }
                            // The WHERE clause keeps NULL and zero weights out, so this text is
                            // never empty and needs no fallback.
                            animal.Weight = Convert.ToDouble(reader["Weight"].ToString());
                            // Each animal on the page gets the total match count, as in
                            // ListForBuying.
                            animal.Count = string.IsNullOrEmpty(reader["TotalRows"].ToString()) ? 0 : Convert.ToInt64(reader["TotalRows"].ToString());
                            animals.Add(animal);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    // Only PostgresException is wrapped here, and other exception types propagate
                    // as they are.
                    throw new RepositoryException("Erro ao tentar listar Animal", e);
                }
                finally
                {
                    // Runs on success and failure alike, before the using disposes the connection.
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: ICollection<Animal> ListForSelling(string search, int limit, long offset)");
            _logger.LogDebug("return: [{0}]", animals);
            return animals;
        }

        /// <summary>
        /// Returns every animal of the lot on the property, with only Id, NickName and Code filled,
        /// ordered by Code. There is no paging, search, status or active filter, and an unknown lot
        /// gives an empty list.
        /// </summary>
        public ICollection<Animal> GetByLot(long lotId, long propertyId)
        {
            _logger.LogDebug($"enter in:ICollection<Animal> GetByLote(long lotId, long propertyId)");
            _logger.LogDebug("lotId: [{0}]", lotId);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<Animal> animals = new List<Animal>();
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.AppendLine(@"SELECT ");
                        sql.AppendLine(@"		a.""Id"" ");
                        sql.AppendLine(@"		,a.""NickName"" ");
                        sql.AppendLine(@"		,a.""Code"" ");
                        sql.AppendLine(@"FROM public.""Animal"" a ");
                        // Both conditions must hold, so a lot id paired with a different property
                        // returns nothing.
                        sql.AppendLine(@"WHERE a.""LotId"" = @lotId ");
                        sql.AppendLine(@"   AND a.""PropertyId"" = @propertyId ");
                        sql.AppendLine(@"ORDER BY a.""Code"" ASC ");

                        // Parameters may be added before CommandText is set, because they are
                        // matched by name when the command runs.
                        command.Parameters.AddWithValue("lotId", lotId);
                        command.Parameters.AddWithValue("propertyId", propertyId);
                        command.CommandText = sql.ToString();

                        NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.Default);

                        Animal animal = null;
                        while (reader.Read())
                        {
                            // Only the three selected columns are mapped, and all other Animal
                            // members keep their defaults.
                            animal = new Animal
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                NickName = string.IsNullOrEmpty(reader["NickName"].ToString()) ? null : reader["NickName"].ToString(),
                                Code = string.IsNullOrEmpty(reader["Code"].ToString()) ? null : reader["Code"].ToString(),
                            };
                            animals.Add(animal);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    // A PostgresException becomes a RepositoryException, and the finally block
                    // still closes the connection.
                    throw new RepositoryException("Erro ao tentar listar Animal", e);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: ICollection<Animal> GetByLote(long lotId, long propertyId)");
            _logger.LogDebug("return: [{0}]", animals);
            return animals;
        }

        /// <summary>
        /// Finds the animal whose trajectory contains the given geolocation point. The result
        /// carries only Id, NickName and Code.
        /// </summary>
        public Animal GetByGeolocationId(long GeolocationId)
        {
            _logger.LogDebug($"enter in: Animal GetByGeolocationId(long GeolocationId)");
            _logger.LogDebug("GeolocationId: [{0}]", GeolocationId);

            // Stays null unless the query returns at least one row.
            Animal animal = null;
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.AppendLine(@"SELECT ");
                        sql.AppendLine(@"	a.""Id"" ");
                        sql.AppendLine(@"	,a.""NickName"" ");
                        sql.AppendLine(@"	,a.""Code"" ");
                        // The query starts from Geolocation and LEFT JOINs outward, so an existing
                        // point always yields a row even when its trajectory or animal is missing.
                        sql.AppendLine(@"FROM public.""Geolocation"" g ");
                        sql.AppendLine(@"LEFT JOIN public.""Trajectory"" t ");
                        sql.AppendLine(@"   ON g.""TrajectoryId"" = t.""Id"" ");
                        sql.AppendLine(@"LEFT JOIN public.""Animal"" a ");
                        sql.AppendLine(@"   ON t.""AnimalId"" = a.""Id"" ");
                        // Filtering on g.Id means an unknown geolocation id returns no row at all.
                        sql.AppendLine(@"WHERE g.""Id"" = @GeolocationId ");

                        command.Parameters.AddWithValue("GeolocationId", GeolocationId);
                        command.CommandText = sql.ToString();

                        NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.Default);
                        // Returns null when no geolocation has that id. When the point exists but
                        // has no trajectory or animal, the row holds NULLs, and the result is an
                        // Animal with Id 0 and null NickName and Code. If several rows came back,
                        // the last one read is returned.
                        while (reader.Read())
                        {
                            animal = new Animal
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                NickName = string.IsNullOrEmpty(reader["NickName"].ToString()) ? null : reader["NickName"].ToString(),
                                Code = string.IsNullOrEmpty(reader["Code"].ToString()) ? null : reader["Code"].ToString()
                            };
                        }
                    }
                }
                catch (PostgresException e)
                {
                    // A PostgresException is wrapped with a geolocation-specific message, while
                    // other exception types propagate unchanged.
                    throw new RepositoryException("Erro ao buscar animal associado ao Geolocation Id. ", e);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: Animal GetByGeolocationId(long GeolocationId)");
            _logger.LogDebug("return: [{0}]", animal);
            return animal;
        }

        /// <summary>
        /// Returns all animals of the property that belong to the given lot, with code, nickname,
        /// subspecies, gender, localized pelage name and lot id. There is no search, paging, status
        /// or active filter, and the list follows whatever order the database returns.
        /// </summary>
        public ICollection<Animal> List(long propertyId, long LotId)
        {
            _logger.LogDebug($"enter in: ICollection<Animal> List(string search, int limit, long offset, long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            ICollection<Animal> animals = new List<Animal>();
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder sql = new StringBuilder();
                        sql.AppendLine(@"SELECT ");
                        sql.AppendLine(@"   a.""Id""  ");
                        sql.AppendLine(@"   ,a.""Code"" ");
                        sql.AppendLine(@"   ,a.""NickName"" ");
                        sql.AppendLine(@"   ,s.""Name"" AS SubSpeciesName ");
                        sql.AppendLine(@"   ,a.""Gender"" ");
                        sql.AppendLine(@"	,pel.""Name"" AS PelageName ");
                        sql.AppendLine(@"	,a.""LotId"" AS LotId ");
                        sql.AppendLine(@"FROM public.""Animal"" a ");
                        sql.AppendLine(@"INNER JOIN public.""Property"" p ");
                        sql.AppendLine(@"   ON a.""PropertyId"" = p.""Id"" ");
                        // The property condition sits in the INNER JOIN, so animals of other
                        // properties drop out before the lot filter runs.
                        sql.AppendLine(@"   AND a.""PropertyId"" = @propertyId ");
                        sql.AppendLine(@"LEFT JOIN public.""Device"" d ");
                        sql.AppendLine(@"   ON a.""DeviceId"" = d.""Id"" ");
                        sql.AppendLine(@"LEFT JOIN public.""SubSpecies"" s ");
                        sql.AppendLine(@"   ON a.""SubSpeciesId"" = s.""Id"" ");
                        sql.AppendLine(@"LEFT JOIN public.""Pelage"" pel ");
                        sql.AppendLine(@"   ON a.""PelageId"" = pel.""Id"" ");
                        sql.AppendLine(@"LEFT JOIN public.""Lot"" lot ");
                        sql.AppendLine(@"   ON a.""LotId"" = lot.""Id"" ");
                        // An animal must match both the property in the join and this lot id. A
                        // NULL LotId never equals the parameter, so animals outside any lot are
                        // left out.
                        sql.AppendLine(@"WHERE a.""LotId""  = @LotId ");

                        command.CommandText = sql.ToString();
                        command.Parameters.AddWithValue("propertyId", propertyId);
                        // Parameter names are matched to @propertyId and @LotId in the SQL text
                        // above.
                        command.Parameters.AddWithValue("LotId", LotId);

                        NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.Default);

                        Animal animal = null;
                        while (reader.Read())
                        {
                            // NULL columns arrive as empty strings through DBNull.ToString() and
                            // fall back to 0 or null, as in the paged lists.
                            animal = new Animal
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                NickName = string.IsNullOrEmpty(reader["NickName"].ToString()) ? null : reader["NickName"].ToString(),
                                Code = string.IsNullOrEmpty(reader["Code"].ToString()) ? null : reader["Code"].ToString(),
                                Gender = (GenderEnum)(string.IsNullOrEmpty(reader["Gender"].ToString()) ? 0 : Convert.ToInt32(reader["Gender"].ToString())),
                                SubSpecies = new SubSpecies { Name = string.IsNullOrEmpty(reader["SubSpeciesName"].ToString()) ? null : reader["SubSpeciesName"].ToString() },
                                Lot = new Lot { Id = string.IsNullOrEmpty(reader["LotId"].ToString()) ? 0 : Convert.ToInt64(reader["LotId"].ToString()) }
                            };
                            // A new Pelage is created only when a name exists, so an animal
                            // without a pelage keeps whatever Pelage the Animal starts with.
                            if (!string.IsNullOrEmpty(reader["PelageName"].ToString()))
                            {
                                animal.Pelage = new Pelage { Name = _localizer[reader["PelageName"].ToString()] };
                            }
                            // Every matching row is added, so the list is empty when the lot has
                            // no animals on this property.
                            animals.Add(animal);
                        }
                    }
                }
                catch (PostgresException e)
                {
                    // Only PostgresException is wrapped, and the finally block below still
                    // releases the connection.
                    throw new RepositoryException("Erro ao tentar listar Animal", e);
                }
                finally
                {
                    // Runs after both success and failure, before the using disposes the
                    // connection.
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: ICollection<Animal> List(string search, int limit, long offset)");
            _logger.LogDebug("return: [{0}]", animals);
            return animals;
        }
    }
}
