/*
 * Reads one page of a property's active animals from PostgreSQL, with a case-insensitive substring
 * search, and maps each row into an Animal graph. Each method builds its SQL text in a
 * StringBuilder, binds the property, search pattern, limit and offset as parameters, and copies
 * reader columns into the model. Null columns become 0 or null through the same string-empty
 * checks. Stored label keys are translated through _localizer. The filtered total is returned on
 * every item's Count, and only PostgresException is wrapped in a RepositoryException. List returns
 * the full detail view, including parents, lot and a Locked flag. ListForSelling returns a slim
 * view that leaves out sold, slaughtered and dead animals.
 */
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Npgsql;
using System;
using System.Collections.Generic;

namespace LorveNo.Domain.Repository.Implementation
{
    public partial class AnimalRepository : NpgsqlBaseRepository, IAnimalRepository
    {
        /// <summary>
        /// Returns up to limit animals of propertyId, skipping offset matches. InLot true keeps
        /// only animals in a lot, false keeps only those with no lot, and null applies no lot
        /// filter. Each item carries the total number of matches in Count, so a caller can page
        /// without a separate count query.
        /// </summary>
        public ICollection<Animal> List(string search, int limit, long offset, long propertyId, bool? InLot)
        {
            _logger.LogDebug("enter in: ICollection<Animal> List(string search, int limit, long offset, long propertyId)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            // Stays empty, not null, when nothing matches, because the cross join with the
            // TotalRows subquery yields no rows when the CTE is empty.
            ICollection<Animal> result = new List<Animal>();

            // The using block disposes the connection even when a non-Postgres exception escapes
            // the try.
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        // The outer SELECT reads from the paged subquery "query" and adds the
                        // offspring count. Its column list must match the GROUP BY list below,
                        // apart from the aggregate and ROW_NUMBER columns.
                        var builder = new System.Text.StringBuilder();
                        builder.AppendLine("SELECT  ");
                        builder.AppendLine("   query.\"Id\"  ");
                        builder.AppendLine("   ,query.\"MotherId\" ");
                        builder.AppendLine("   ,query.\"FatherId\" ");
                        builder.AppendLine("   ,query.\"PropertyId\" ");
                        builder.AppendLine("   ,query.\"NickName\" ");
                        builder.AppendLine("   ,query.\"Code\" ");
                        builder.AppendLine("   ,query.\"DateBirth\" ");
                        builder.AppendLine("   ,query.\"Gender\" ");
                        builder.AppendLine("   ,query.\"ClassificationId\" ");
                        builder.AppendLine("   ,query.ClassificationLabel ");
                        builder.AppendLine("   ,query.\"SubSpeciesId\" ");
                        builder.AppendLine("   ,query.SubSpeciesName ");
                        builder.AppendLine("   ,query.DeviceCode ");
                        builder.AppendLine("   ,query.PropertyName ");
                        builder.AppendLine("   ,query.MotherNickName ");
                        builder.AppendLine("   ,query.FatherNickName ");
                        builder.AppendLine("   ,query.MotherCode ");
                        builder.AppendLine("   ,query.FatherCode ");
                        builder.AppendLine("   ,query.\"PelageId\" ");                        
                        builder.AppendLine("   ,query.PelageName ");
                        builder.AppendLine("   ,query.\"AnimalStatusId\" ");
                        builder.AppendLine("   ,query.AnimalStatusLabel ");
                        builder.AppendLine("   ,query.\"Weight\"  ");
                        builder.AppendLine("   ,query.LotId  ");
                        builder.AppendLine("   ,query.LotName ");
                        // This outer Number is recomputed over the current page only, and the row
                        // mapping below never reads it.
                        builder.AppendLine("   ,ROW_NUMBER() OVER(ORDER BY query.\"Code\" ASC) AS Number  ");
                        builder.AppendLine("   ,query.countWeight     ");
                        // COUNT of afm."Id" ignores the NULLs that the LEFT JOIN produces for
                        // animals with no offspring, so those animals get 0 rather than 1.
                        builder.AppendLine("   ,COUNT(afm.\"Id\") AS countChildrens    ");
                        builder.AppendLine("   ,query.TotalRows ");
                        builder.AppendLine("FROM (    ");
                        // The CTE holds every filtered animal of the property, before any paging,
                        // so the total can be taken from it.
                        builder.AppendLine("WITH CTE AS ( ");
                        builder.AppendLine("SELECT ");
                        builder.AppendLine("	a.\"Id\" ");
                        builder.AppendLine("	,a.\"MotherId\" ");
                        builder.AppendLine("	,a.\"FatherId\" ");
                        builder.AppendLine("	,a.\"PropertyId\" ");
                        builder.AppendLine("	,a.\"NickName\" ");
                        builder.AppendLine("	,a.\"Code\" ");
                        builder.AppendLine("	,a.\"DateBirth\" ");
                        builder.AppendLine("	,a.\"Gender\" ");
                        builder.AppendLine("	,a.\"ClassificationId\" ");
                        builder.AppendLine("	,cls.\"Label\" AS ClassificationLabel ");
                        builder.AppendLine("	,a.\"SubSpeciesId\" ");
                        builder.AppendLine("	,s.\"Name\" AS SubSpeciesName");
                        builder.AppendLine("	,a.\"AnimalStatusId\" ");
                        builder.AppendLine("	,ast.\"Label\" AS AnimalStatusLabel");
                        builder.AppendLine("	,a.\"Weight\" ");
                        builder.AppendLine("	,d.\"Code\" AS DeviceCode ");
                        builder.AppendLine("	,p.\"Name\" AS PropertyName ");
                        builder.AppendLine("	,am.\"NickName\" AS MotherNickName ");
                        builder.AppendLine("	,af.\"NickName\" AS FatherNickName ");
                        builder.AppendLine("	,am.\"Code\" AS MotherCode ");
                        builder.AppendLine("	,af.\"Code\" AS FatherCode ");
                        builder.AppendLine("	,a.\"PelageId\" ");                        
                        builder.AppendLine("	,pel.\"Name\" AS PelageName ");
                        builder.AppendLine("	,a.\"LotId\" AS LotId ");
                        builder.AppendLine("	,lot.\"Name\" AS LotName ");
                        // A correlated subquery counts the HistoryAnimal rows of each animal. A
                        // value above zero later marks the animal as Locked.
                        builder.AppendLine("	,(select count(\"Id\") from \"HistoryAnimal\" ha where a.\"Id\" = ha.\"AnimalId\"  ) as countWeight");
                        // Numbers the filtered rows by Code. The largest Number is therefore the
                        // match count, which the TotalRows subquery picks up.
                        builder.AppendLine("	,ROW_NUMBER() OVER(ORDER BY a.\"Code\" ASC) AS Number ");
                        builder.AppendLine("FROM public.\"Animal\" a ");
                        builder.AppendLine("INNER JOIN public.\"Property\" p ");
                        builder.AppendLine("   ON a.\"PropertyId\" = p.\"Id\" ");
                        // Putting the property filter in the INNER JOIN condition restricts the
                        // rows just as a WHERE clause would. Animals whose PropertyId has no
                        // Property row are dropped as well.
                        builder.AppendLine("   AND a.\"PropertyId\" = @propertyId ");
                        // Father and mother are self-joins on Animal. LEFT JOIN keeps animals with
                        // unknown parents, and their parent columns come back NULL.
                        builder.AppendLine("LEFT JOIN public.\"Animal\" af ");
                        builder.AppendLine("   ON a.\"FatherId\" = af.\"Id\" ");
                        builder.AppendLine("LEFT JOIN public.\"Animal\" am ");
                        builder.AppendLine("   ON a.\"MotherId\" = am.\"Id\" ");
                        builder.AppendLine("LEFT JOIN public.\"SubSpecies\" s ");
                        builder.AppendLine("   ON a.\"SubSpeciesId\" = s.\"Id\" ");
                        builder.AppendLine("LEFT JOIN public.\"Pelage\" pel ");
                        builder.AppendLine("   ON a.\"PelageId\" = pel.\"Id\" ");
                        builder.AppendLine("LEFT JOIN public.\"AnimalStatus\" ast ");
                        builder.AppendLine("   ON a.\"AnimalStatusId\" = ast.\"Id\" ");
                        builder.AppendLine("LEFT JOIN public.\"Lot\" lot ");
                        builder.AppendLine("   ON a.\"LotId\" = lot.\"Id\" ");
                        builder.AppendLine("LEFT JOIN public.\"Device\" d ");
                        builder.AppendLine("   ON a.\"DeviceId\" = d.\"Id\" ");
                        builder.AppendLine("LEFT JOIN public.\"Classification\" cls ");
                        builder.AppendLine("   ON a.\"ClassificationId\" = cls.\"Id\" ");
                        // Each OR branch compares a lowered column with the lowered pattern. A
                        // NULL column from a missing join makes its branch NULL, not true, so the
                        // other branches decide. Example: pattern "%ab%" matches an animal whose
                        // Code is "XAB1".
                        builder.AppendLine("WHERE (LOWER(a.\"NickName\") LIKE LOWER(@search) ");
                        builder.AppendLine("	OR LOWER(a.\"Code\") LIKE LOWER(@search) ");
                        builder.AppendLine("	OR LOWER(a.\"Specie\") LIKE LOWER(@search) ");
                        builder.AppendLine("	OR LOWER(am.\"NickName\") LIKE LOWER(@search) ");
                        builder.AppendLine("	OR LOWER(af.\"NickName\") LIKE LOWER(@search) ");
                        builder.AppendLine("	OR LOWER(pel.\"Name\") LIKE LOWER(@search) ");
                        builder.AppendLine("	OR LOWER(s.\"Name\") LIKE LOWER(@search) ");
                        builder.AppendLine("	OR LOWER(d.\"Code\") LIKE LOWER(@search) ");
                        builder.AppendLine("	OR LOWER(lot.\"Name\") LIKE LOWER(@search)) ");
                        // The Active filter is ANDed with the whole parenthesised search group.
                        // That is why the OR chain above is closed by its own parenthesis.
                        builder.AppendLine("   AND a.\"Active\" = true ");

                        // The lot condition is appended inside the CTE, before it is closed below,
                        // so it also narrows the total count.
                        if (InLot.HasValue && InLot.Value)
                            builder.AppendLine("	AND a.\"LotId\" IS NOT NULL ");
                        else if (InLot.HasValue && !InLot.Value)
                            builder.AppendLine("	AND a.\"LotId\" IS NULL ");

                        builder.AppendLine(") ");
                        // Cross-joining the one-row TotalRows subquery repeats the filtered total
                        // on every page row. Example: with 57 matches, limit 20 and offset 40, the
                        // 17 returned rows each carry TotalRows 57.
                        builder.AppendLine("SELECT * FROM CTE, ");
                        builder.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        // LIMIT and OFFSET apply here, inside the subquery, before the offspring
                        // join. Paging therefore counts animals, not the joined offspring rows.
                        builder.AppendLine("LIMIT @limit OFFSET @offset ) AS query ");
                        // An offspring row matches when the page animal is either its mother or
                        // its father. An animal with 3 offspring produces 3 joined rows, which the
                        // GROUP BY folds back into one.
                        builder.AppendLine("LEFT JOIN public.\"Animal\" afm ");
                        builder.AppendLine("   ON afm.\"MotherId\" = query.\"Id\" ");
                        builder.AppendLine("   OR afm.\"FatherId\" = query.\"Id\" ");
                        // The GROUP BY lists every non-aggregated outer column, so each page
                        // animal yields exactly one row with its offspring count.
                        builder.AppendLine("GROUP BY  ");
                        builder.AppendLine("   query.\"Id\"  ");
                        builder.AppendLine("   ,query.\"MotherId\" ");
                        builder.AppendLine("   ,query.\"FatherId\" ");
                        builder.AppendLine("   ,query.\"PropertyId\" ");
                        builder.AppendLine("   ,query.\"NickName\" ");
                        builder.AppendLine("   ,query.\"Code\" ");
                        builder.AppendLine("   ,query.\"DateBirth\" ");
                        builder.AppendLine("   ,query.\"Gender\" ");
                        builder.AppendLine("   ,query.\"ClassificationId\" ");
                        builder.AppendLine("   ,query.ClassificationLabel ");
                        builder.AppendLine("   ,query.\"SubSpeciesId\" ");
                        builder.AppendLine("   ,query.SubSpeciesName ");
                        builder.AppendLine("   ,query.DeviceCode ");
                        builder.AppendLine("   ,query.PropertyName ");
                        builder.AppendLine("   ,query.MotherNickName ");
                        builder.AppendLine("   ,query.FatherNickName ");
                        builder.AppendLine("   ,query.MotherCode ");
                        builder.AppendLine("   ,query.FatherCode ");
                        builder.AppendLine("   ,query.\"PelageId\" ");
                        builder.AppendLine("   ,query.PelageName ");
                        builder.AppendLine("   ,query.\"AnimalStatusId\" ");
                        builder.AppendLine("   ,query.AnimalStatusLabel ");
                        builder.AppendLine("   ,query.\"Weight\"  ");
                        builder.AppendLine("   ,query.LotId  ");
                        builder.AppendLine("   ,query.LotName ");
                        builder.AppendLine("   ,query.countWeight ");
                        builder.AppendLine("   ,query.TotalRows ");
                        // The final order sorts the page by Code, then Gender, subspecies and
                        // property name. The ROW_NUMBER numbering does not affect it.
                        builder.AppendLine("ORDER BY query.\"Code\",query.\"Gender\",query.SubSpeciesName,query.PropertyName  ");
                        command.CommandText = builder.ToString();
                        command.Parameters.AddWithValue("limit", limit);
                        command.Parameters.AddWithValue("offset", offset);
                        // The validated search text is wrapped in % on both sides, so it matches
                        // anywhere in a column. An empty search becomes "%%", which matches any
                        // row where at least one searched column is non-null.
                        command.Parameters.AddWithValue("search", string.Format("%{0}%", ValidateSearch(search)));
                        command.Parameters.AddWithValue("propertyId", propertyId);

                        NpgsqlDataReader reader = command.ExecuteReader();

                        Animal animal = null;
                        long motherId = 0;
                        long fatherId = 0;
                        long pelageId = 0;

                        // Each row produces a new Animal. A DBNull column turns into an empty
                        // string through ToString, which the checks below map to 0 for ids and
                        // numbers and to null for text.
                        while (reader.Read())
                        {
                            // Gender becomes enum value 0 when the column is NULL. The nested
                            // SubSpecies, AnimalStatus, Classification, Device, Lot and Property
                            // objects are always created, even when their join found nothing, and
                            // then hold 0 or null fields.
                            animal = new Animal()
                            {
                                Id = (string.IsNullOrEmpty(reader["Id"].ToString())) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                NickName = (string.IsNullOrEmpty(reader["NickName"].ToString())) ? null : reader["NickName"].ToString(),
                                Code = (string.IsNullOrEmpty(reader["Code"].ToString())) ? null : reader["Code"].ToString(),
                                DateBirth = (reader["DateBirth"] != System.DBNull.Value) ? Convert.ToDateTime(reader["DateBirth"]) : (DateTime?)null,
                                Gender = (GenderEnum)((string.IsNullOrEmpty(reader["Gender"].ToString())) ? 0 : Convert.ToInt32(reader["Gender"].ToString())),
                                SubSpecies = new SubSpecies()
                                {
                                    Id = (string.IsNullOrEmpty(reader["SubSpeciesId"].ToString())) ? 0 : Convert.ToInt64(reader["SubSpeciesId"].ToString()),
                                    Name = (string.IsNullOrEmpty(reader["SubSpeciesName"].ToString())) ? null : reader["SubSpeciesName"].ToString(),
                                },
                                AnimalStatus = new AnimalStatus
                                {
                                    Id = (string.IsNullOrEmpty(reader["AnimalStatusId"].ToString())) ? 0 : Convert.ToInt64(reader["AnimalStatusId"].ToString())
                                },
                                Classification = new Classification()
                                {
                                    Id = (string.IsNullOrEmpty(reader["ClassificationId"].ToString())) ? 0 : Convert.ToInt64(reader["ClassificationId"].ToString()),
                                },
                                Device = new Device()
                                {
                                    Code = (string.IsNullOrEmpty(reader["DeviceCode"].ToString())) ? null : reader["DeviceCode"].ToString(),
                                },
                                Lot = new Lot()
                                {
                                    Id = (string.IsNullOrEmpty(reader["LotId"].ToString())) ? 0 : Convert.ToInt64(reader["LotId"].ToString()),
                                    Name = (string.IsNullOrEmpty(reader["LotName"].ToString())) ? null : reader["LotName"].ToString(),
                                },
                                Property = new Property()
                                {
                                    Id = (string.IsNullOrEmpty(reader["PropertyId"].ToString())) ? 0 : Convert.ToInt64(reader["PropertyId"].ToString()),
                                    Name = (string.IsNullOrEmpty(reader["PropertyName"].ToString())) ? null : reader["PropertyName"].ToString(),
                                },
                                Weight = (string.IsNullOrEmpty(reader["Weight"].ToString())) ? 0 : Convert.ToDouble(reader["Weight"].ToString()),
                            };

                            // Status and classification labels are stored as keys, translated
                            // through _localizer only when present. Otherwise Label keeps its
                            // default.
                            if (!string.IsNullOrEmpty(reader["AnimalStatusLabel"].ToString()))
                            {
                                animal.AnimalStatus.Label = _localizer[reader["AnimalStatusLabel"].ToString()];
                            }

                            if (!string.IsNullOrEmpty(reader["ClassificationLabel"].ToString()))
                            {
                                animal.Classification.Label = _localizer[reader["ClassificationLabel"].ToString()];
                            }

                            // The parent and pelage ids are read separately, so the nested objects
                            // are created only for real references.
                            motherId = (string.IsNullOrEmpty(reader["MotherId"].ToString())) ? 0 : Convert.ToInt64(reader["MotherId"].ToString());
                            fatherId = (string.IsNullOrEmpty(reader["FatherId"].ToString())) ? 0 : Convert.ToInt64(reader["FatherId"].ToString());
                            pelageId = (string.IsNullOrEmpty(reader["PelageId"].ToString())) ? 0 : Convert.ToInt64(reader["PelageId"].ToString());

                            // A mother object is attached only for a positive id. With no mother,
                            // Mother is left unset rather than given an empty Animal.
                            if (motherId > 0)
                            {
                                animal.Mother = new Animal()
                                {
                                    Id = motherId,
                                    NickName = (string.IsNullOrEmpty(reader["MotherNickName"].ToString())) ? null : reader["MotherNickName"].ToString(),
                                    Code = (string.IsNullOrEmpty(reader["MotherCode"].ToString())) ? null : reader["MotherCode"].ToString(),
                                };
                            }

                            if (fatherId > 0)
                            {
                                animal.Father = new Animal()
                                {
                                    Id = fatherId,
                                    NickName = (string.IsNullOrEmpty(reader["FatherNickName"].ToString())) ? null : reader["FatherNickName"].ToString(),
                                    Code = (string.IsNullOrEmpty(reader["FatherCode"].ToString())) ? null : reader["FatherCode"].ToString(),
                                };
                            }

                            // The pelage name is also a stored key and is translated through
                            // _localizer.
                            if (pelageId > 0)
                            {
                                animal.Pelage = new Pelage()
                                {
                                    Id = pelageId,
                                    Name = _localizer[(string.IsNullOrEmpty(reader["PelageName"].ToString())) ? null : reader["PelageName"].ToString()],
                                };
                            }

                            // Both counts come from the SQL: offspring from the grouped join, and
                            // history rows from the correlated subquery.
                            long countChildrens = string.IsNullOrEmpty(reader["countChildrens"].ToString()) ? 0 : Convert.ToInt64(reader["countChildrens"].ToString());
                            long countWeight = string.IsNullOrEmpty(reader["countWeight"].ToString()) ? 0 : Convert.ToInt64(reader["countWeight"].ToString());

                            // An animal becomes Locked as soon as it has at least one offspring or
                            // one HistoryAnimal row. Example: 0 offspring and 2 history rows still
                            // lock it.
                            if (countChildrens > 0 || countWeight > 0)
                            {
                                animal.Locked = true;
                            }

                            // Count holds the total number of filtered animals across all pages,
                            // not the size of this page.
                            animal.Count = (string.IsNullOrEmpty(reader["TotalRows"].ToString())) ? 0 : Convert.ToInt64(reader["TotalRows"].ToString());

                            result.Add(animal);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    // Only database errors reported by PostgreSQL are wrapped. Connection failures
                    // of other exception types and conversion errors propagate unchanged.
                    throw new RepositoryException("Erro ao tentar listar Animal", ex);
                }
                finally
                {
                    // Runs on both success and failure, before the using block disposes the
                    // connection.
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: ICollection<Animal> List(string search, int limit, long offset)");
            _logger.LogDebug("return: [{0}]", result);
            return result;
        }

        /// <summary>
        /// Returns a slim page of the property's active animals whose status label is not one of
        /// the excluded keys. Each item has only Id, Code, NickName, Gender, subspecies name and
        /// Count, with a translated pelage name when one is present.
        /// </summary>
        public ICollection<Animal> ListForSelling(string search, int limit, long offset, long propertyId, bool? InLot)
        {
            _logger.LogDebug("enter in: ICollection<Animal> ListForSelling(string search, int limit, long offset, long propertyId, bool? InLot)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("InLot: [{0}]", InLot);
            ICollection<Animal> result = new List<Animal>();

            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        var builder = new System.Text.StringBuilder();
                        builder.AppendLine("SELECT  ");
                        builder.AppendLine("   query.\"Id\"  ");
                        builder.AppendLine("   ,query.\"Code\" ");
                        builder.AppendLine("   ,query.\"NickName\" ");
                        builder.AppendLine("   ,query.SubSpeciesName ");
                        builder.AppendLine("   ,query.PelageName ");
                        builder.AppendLine("   ,query.\"Gender\" ");                        
                        builder.AppendLine("   ,ROW_NUMBER() OVER(ORDER BY query.\"Code\" ASC) AS Number  ");
                        builder.AppendLine("   ,query.TotalRows ");
                        builder.AppendLine("FROM (    ");
                        builder.AppendLine("WITH CTE AS ( ");
                        builder.AppendLine("SELECT ");
                        builder.AppendLine("	a.\"Id\" ");
                        builder.AppendLine("	,a.\"Code\" ");
                        builder.AppendLine("	,a.\"NickName\" ");
                        builder.AppendLine("	,s.\"Name\" AS SubSpeciesName");
                        builder.AppendLine("	,pel.\"Name\" AS PelageName ");
                        builder.AppendLine("	,a.\"Gender\" ");
                        // Numbers the filtered rows by Code, as in List, so the largest Number is
                        // the total number of matches.
                        builder.AppendLine("	,ROW_NUMBER() OVER(ORDER BY a.\"Code\" ASC) AS Number ");
                        builder.AppendLine("FROM public.\"Animal\" a ");
                        // As in List, the property restriction sits in the INNER JOIN condition.
                        builder.AppendLine("INNER JOIN public.\"Property\" p ");
                        builder.AppendLine("   ON a.\"PropertyId\" = p.\"Id\" ");
                        builder.AppendLine("   AND a.\"PropertyId\" = @propertyId ");
                        builder.AppendLine("LEFT JOIN public.\"SubSpecies\" s ");
                        builder.AppendLine("   ON a.\"SubSpeciesId\" = s.\"Id\" ");
                        builder.AppendLine("LEFT JOIN public.\"Pelage\" pel ");
                        builder.AppendLine("   ON a.\"PelageId\" = pel.\"Id\" ");
                        builder.AppendLine("LEFT JOIN public.\"AnimalStatus\" ast ");
                        builder.AppendLine("   ON a.\"AnimalStatusId\" = ast.\"Id\" ");
                        builder.AppendLine("LEFT JOIN public.\"Device\" d ");
                        builder.AppendLine("   ON a.\"DeviceId\" = d.\"Id\" ");
                        // The search covers fewer columns than in List: nickname, code, pelage,
                        // subspecies and device code.
                        builder.AppendLine("WHERE (LOWER(a.\"NickName\") LIKE LOWER(@search) ");
                        builder.AppendLine("	OR LOWER(a.\"Code\") LIKE LOWER(@search) ");
                        builder.AppendLine("	OR LOWER(pel.\"Name\") LIKE LOWER(@search) ");
                        builder.AppendLine("	OR LOWER(s.\"Name\") LIKE LOWER(@search) ");
                        builder.AppendLine("	OR LOWER(d.\"Code\") LIKE LOWER(@search)) ");
                        // NOT IN compares the raw label keys. An animal with no status row has a
                        // NULL Label, so the comparison is NULL and that animal is excluded as
                        // well.
                        builder.AppendLine("	AND ast.\"Label\" NOT IN ('animalStatus.sold','animalStatus.slaughtered','animalStatus.dead') ");
                        // This closing parenthesis ends the CTE, so no further filters can be
                        // appended after this point.
                        builder.AppendLine("   AND a.\"Active\" = true ) ");

                        builder.AppendLine("SELECT * FROM CTE, ");
                        // The one-row TotalRows subquery again repeats the total match count on
                        // every page row.
                        builder.AppendLine("(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        // Paging happens inside the subquery, so limit and offset count filtered
                        // animals.
                        builder.AppendLine("LIMIT @limit OFFSET @offset ) AS query ");
                        // No aggregate is computed here. The GROUP BY only merges page rows that
                        // are identical in every listed column.
                        builder.AppendLine("GROUP BY  ");
                        builder.AppendLine("   query.\"Id\"  ");
                        builder.AppendLine("   ,query.\"Code\" ");
                        builder.AppendLine("   ,query.\"NickName\" ");
                        builder.AppendLine("   ,query.SubSpeciesName ");
                        builder.AppendLine("   ,query.PelageName ");
                        builder.AppendLine("   ,query.\"Gender\" ");
                        builder.AppendLine("   ,query.TotalRows ");
                        // Sorts the page by Code and then by the remaining display columns, so
                        // rows with equal codes come out in a stable order.
                        builder.AppendLine("ORDER BY query.\"Code\", query.\"NickName\", query.SubSpeciesName, query.PelageName, query.\"Gender\" ");
                        command.CommandText = builder.ToString();
                        command.Parameters.AddWithValue("limit", limit);
                        command.Parameters.AddWithValue("offset", offset);
                        // Uses the same %search% wrapping and parameter binding as List.
                        command.Parameters.AddWithValue("search", string.Format("%{0}%", ValidateSearch(search)));
                        command.Parameters.AddWithValue("propertyId", propertyId);

                        NpgsqlDataReader reader = command.ExecuteReader();

                        Animal animal = null;
                        while (reader.Read())
                        {
                            // Only the subspecies name is copied, so SubSpecies.Id keeps its
                            // default. Parents, lot, status and the Locked flag are not filled in
                            // this view.
                            animal = new Animal()
                            {
                                Id = (string.IsNullOrEmpty(reader["Id"].ToString())) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                NickName = (string.IsNullOrEmpty(reader["NickName"].ToString())) ? null : reader["NickName"].ToString(),
                                Code = (string.IsNullOrEmpty(reader["Code"].ToString())) ? null : reader["Code"].ToString(),
                                Gender = (GenderEnum)((string.IsNullOrEmpty(reader["Gender"].ToString())) ? 0 : Convert.ToInt32(reader["Gender"].ToString())),
                                SubSpecies = new SubSpecies()
                                {
                                    Name = (string.IsNullOrEmpty(reader["SubSpeciesName"].ToString())) ? null : reader["SubSpeciesName"].ToString(),
                                },
                            };

                            // The pelage name is translated through _localizer only when the
                            // column is non-empty.
                            if (!string.IsNullOrEmpty(reader["PelageName"].ToString()))
                            {
                                animal.Pelage.Name = _localizer[reader["PelageName"].ToString()];
                            }

                            // Count carries the total number of filtered animals, taken from the
                            // TotalRows column on each row.
                            animal.Count = (string.IsNullOrEmpty(reader["TotalRows"].ToString())) ? 0 : Convert.ToInt64(reader["TotalRows"].ToString());

                            result.Add(animal);
                        }
                    }
                }
                catch (PostgresException ex)
                {
                    // Only PostgresException is wrapped into RepositoryException, as in List.
                    // Other exceptions propagate unchanged.
                    throw new RepositoryException("Erro ao tentar listar Animal", ex);
                }
                finally
                {
                    // Runs on both success and failure, before the using block disposes the
                    // connection.
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: ICollection<Animal> ListForSelling(string search, int limit, long offset)");
            _logger.LogDebug("return: [{0}]", result);
            return result;
        }
    }
}
