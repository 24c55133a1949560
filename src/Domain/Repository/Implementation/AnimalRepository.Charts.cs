/*
 * Builds read-only reports and chart series about a property's animals from PostgreSQL. Each
 * public method opens its own connection from the "WorkFlow" connection string. It builds the SQL
 * text in a StringBuilder, binds values by parameter name, reads the rows with a data reader, and
 * maps them into domain objects or DataPieChartDTO slices. Between calls the methods share only
 * the logger, the localizer and base-class helpers. The pie-chart methods count in SQL and then
 * relabel the group keys through the localizer; the age chart also folds its rows into month
 * buckets in memory.
 */
using LorveNo.Domain.DTO;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    public partial class AnimalRepository : NpgsqlBaseRepository, IAnimalRepository
    {
        /// <summary>
        /// Returns the active animals of one property, narrowed by whichever optional filters are
        /// set, with display names from related tables flattened into nested objects. The filter
        /// object must not be null, because its members are read without a check.
        /// </summary>
        public ICollection<Animal> SimplifiedReport(AnimalFilterReport filter)
        {
            // Entry and exit debug lines bracket the method so a trace shows the filter that
            // produced a given result.
            _logger.LogDebug("enter in: ICollection<Animal> SimplifiedReport(AnimalFilterReport filter)");
            _logger.LogDebug("filter: [{0}]", filter);

            // Starts empty. When no rows match, the caller gets an empty list rather than null.
            var animals = new List<Animal>();

            // The using block disposes the connection even when an exception escapes the try block
            // below.
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        // The SQL is assembled line by line. Column aliases such as SubSpeciesName
                        // and DeviceCode must match the names read from the reader further down,
                        // or those lookups fail at run time.
                        var query = new StringBuilder();
                        query.AppendLine("SELECT ");
                        query.AppendLine("	a.\"Id\" ");
                        query.AppendLine("	,a.\"PropertyId\" ");
                        query.AppendLine("	,a.\"NickName\" ");
                        query.AppendLine("	,a.\"Code\" ");
                        query.AppendLine("	,a.\"DateBirth\" ");
                        query.AppendLine("	,a.\"DateWeaning\" ");
                        query.AppendLine("	,a.\"Gender\" ");
                        query.AppendLine("	,a.\"SubSpeciesId\" ");
                        query.AppendLine("	,s.\"Name\" AS SubSpeciesName");
                        query.AppendLine("	,a.\"ClassificationId\" ");
                        query.AppendLine("	,c.\"Label\" AS ClassificationLabel");
                        query.AppendLine("	,d.\"Code\" AS DeviceCode ");
                        query.AppendLine("	,p.\"Name\" AS PropertyName ");
                        query.AppendLine("	,a.\"PelageId\" ");
                        query.AppendLine("	,pel.\"Name\" AS PelageName ");
                        query.AppendLine("	,lot.\"Name\" AS LotName ");
                        query.AppendLine("	,ast.\"Label\" AS AnimalStatusLabel");
                        // Animal is the only required table. Every join except Property is a LEFT
                        // JOIN, so an animal with no classification, device, lot, pelage,
                        // sub-species or status still appears, with those columns null.
                        query.AppendLine("FROM public.\"Animal\" a ");
                        query.AppendLine("INNER JOIN public.\"Property\" p ");
                        query.AppendLine("   ON a.\"PropertyId\" = p.\"Id\" ");
                        // The property restriction sits in the join condition. With an inner join
                        // this removes animals of other properties just as a WHERE clause would,
                        // and it makes @propertyId a parameter that every execution must bind.
                        query.AppendLine("   AND a.\"PropertyId\" = @propertyId ");
                        query.AppendLine("LEFT JOIN public.\"Classification\" c ");
                        query.AppendLine("   ON a.\"ClassificationId\" = c.\"Id\" ");
                        query.AppendLine("LEFT JOIN public.\"Device\" d ");
                        query.AppendLine("   ON a.\"DeviceId\" = d.\"Id\" ");
                        // The Animal table is joined twice more under the aliases af and am,
                        // matching on the father and mother ids.
                        query.AppendLine("LEFT JOIN public.\"Animal\" af ");
                        query.AppendLine("   ON a.\"FatherId\" = af.\"Id\" ");
                        query.AppendLine("LEFT JOIN public.\"Animal\" am ");
                        query.AppendLine("   ON a.\"MotherId\" = am.\"Id\" ");
                        query.AppendLine("LEFT JOIN public.\"SubSpecies\" s ");
                        query.AppendLine("   ON a.\"SubSpeciesId\" = s.\"Id\" ");
                        query.AppendLine("LEFT JOIN public.\"Pelage\" pel ");
                        query.AppendLine("   ON a.\"PelageId\" = pel.\"Id\" ");
                        query.AppendLine("LEFT JOIN public.\"Lot\" lot ");
                        query.AppendLine("   ON a.\"LotId\" = lot.\"Id\" ");
                        query.AppendLine("LEFT JOIN public.\"AnimalStatus\" ast ");
                        query.AppendLine("   ON a.\"AnimalStatusId\" = ast.\"Id\" ");

                        // The constant-true condition lets every optional filter below start with
                        // AND, whatever combination of filters is applied.
                        query.AppendLine("WHERE 1 = 1 ");
                        query.AppendLine("   AND a.\"Active\" = true ");

                        // @propertyId is always bound. A property with Id 0 or less binds 0,
                        // which matches no property, so the export is empty rather than listing
                        // other accounts' animals.
                        if (filter.Property != null && filter.Property.Id > 0)
                            command.Parameters.AddWithValue("propertyId", filter.Property.Id);
                        else
                            command.Parameters.AddWithValue("propertyId", 0L);

                        // Each lookup filter follows the same pattern: it is applied only when the
                        // object is present and its Id is positive. A zero or negative Id means
                        // the filter is ignored, not that animals without that value are wanted.
                        if (filter.Classification != null && filter.Classification.Id > 0)
                        {
                            query.AppendLine("AND a.\"ClassificationId\" = @ClassificationId ");
                            command.Parameters.AddWithValue("ClassificationId", filter.Classification.Id);
                        }

                        if (filter.Lot != null && filter.Lot.Id > 0)
                        {
                            query.AppendLine("AND a.\"LotId\" = @LotId ");
                            command.Parameters.AddWithValue("LotId", filter.Lot.Id);
                        }

                        if (filter.SubSpecies != null && filter.SubSpecies.Id > 0)
                        {
                            query.AppendLine("AND a.\"SubSpeciesId\" = @SubSpeciesId ");
                            command.Parameters.AddWithValue("SubSpeciesId", filter.SubSpecies.Id);
                        }
                        
                        if (filter.AnimalStatus != null && filter.AnimalStatus.Id > 0)
                        {
                            query.AppendLine("AND a.\"AnimalStatusId\" = @AnimalStatusId ");
                            command.Parameters.AddWithValue("AnimalStatusId", filter.AnimalStatus.Id);
                        }

                        if (filter.Pelage != null && filter.Pelage.Id > 0)
                        {
                            query.AppendLine("AND a.\"PelageId\" = @PelageId ");
                            command.Parameters.AddWithValue("PelageId", filter.Pelage.Id);
                        }

                        // GenderEnum.Default means no gender filter. Any other value is compared
                        // as its integer value, the same form that is read back from the Gender
                        // column below.
                        if (filter.Gender != GenderEnum.Default)
                        {
                            query.AppendLine("AND a.\"Gender\" = @Gender ");
                            command.Parameters.AddWithValue("Gender", (int)filter.Gender);
                        }

                        // Both ends of each date range are inclusive, and each end is optional.
                        // Giving only DateBirthStart, for example, returns every animal born on or
                        // after that day.
                        if (filter.DateBirthStart != null)
                        {
                            query.AppendLine("AND a.\"DateBirth\" >= @DateBirthIni  ");
                            command.Parameters.AddWithValue("DateBirthIni", filter.DateBirthStart);
                        }

                        if (filter.DateBirthEnd != null)
                        {
                            query.AppendLine("AND  a.\"DateBirth\" <= @DateBirthEnd  ");
                            command.Parameters.AddWithValue("DateBirthEnd", filter.DateBirthEnd);
                        }

                        if (filter.DateWeaningStart != null)
                        {
                            query.AppendLine("AND a.\"DateWeaning\" >= @DateWeaningStart  ");
                            command.Parameters.AddWithValue("DateWeaningStart", filter.DateWeaningStart);
                        }

                        if (filter.DateWeaningEnd != null)
                        {
                            query.AppendLine("AND  a.\"DateWeaning\" <= @DateWeaningEnd  ");
                            command.Parameters.AddWithValue("DateWeaningEnd", filter.DateWeaningEnd);
                        }

                        // DeviceOption 1 keeps only animals with a device, and 2 keeps only those
                        // without one. Any other value, including 0, adds no device condition.
                        if (filter.DeviceOption == 1)
                        {
                            query.AppendLine("AND  a.\"DeviceId\" IS NOT NULL  ");
                        }
                        else if (filter.DeviceOption == 2)
                        {
                            query.AppendLine("AND  a.\"DeviceId\" IS NULL  ");
                        }
                        
                        // Every selected non-aggregate column is listed here. PostgreSQL rejects a
                        // grouped query whose selected columns are neither grouped nor aggregated,
                        // so a column added to SELECT must also be added here. Grouping by a.Id
                        // yields one row per animal.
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

                        // The text is set only after every optional filter has been appended, so
                        // the SQL matches the parameters that were added.
                        command.CommandText = query.ToString();

                        var dr = command.ExecuteReader(CommandBehavior.Default);
                        Animal animal = null;
                        while (dr.Read())
                        {
                            // Each field is read through ToString, which turns a database null
                            // into an empty string. Empty ids therefore become 0, and empty texts
                            // become null.
                            animal = new Animal
                            {
                                Id = string.IsNullOrEmpty(dr["Id"].ToString()) ? 0 : Convert.ToInt64(dr["Id"].ToString()),
                                NickName = string.IsNullOrEmpty(dr["NickName"].ToString()) ? null : dr["NickName"].ToString(),
                                Code = string.IsNullOrEmpty(dr["Code"].ToString()) ? null : dr["Code"].ToString(),
                                Gender = (GenderEnum)(string.IsNullOrEmpty(dr["Gender"].ToString()) ? 0 : Convert.ToInt32(dr["Gender"].ToString())),
                            };

                            // Dates are tested against DBNull directly, because converting an
                            // empty string to DateTime would throw.
                            animal.DateBirth = dr["DateBirth"] == DBNull.Value ? null : (DateTime?)Convert.ToDateTime(dr["DateBirth"]);
                            animal.DateWeaning = dr["DateWeaning"] == DBNull.Value ? null : (DateTime?)Convert.ToDateTime(dr["DateWeaning"]);
                            // Classification, SubSpecies, Device, Lot and Property are always
                            // created, even when the join found nothing. Callers get objects whose
                            // fields are null, not null references.
                            animal.Classification = new Classification() { Label = string.IsNullOrEmpty(dr["ClassificationLabel"].ToString()) ? null : dr["ClassificationLabel"].ToString() };
                            animal.SubSpecies = new SubSpecies()
                            {
                                Id = string.IsNullOrEmpty(dr["SubSpeciesId"].ToString()) ? 0 : Convert.ToInt64(dr["SubSpeciesId"].ToString()),
                                Name = string.IsNullOrEmpty(dr["SubSpeciesName"].ToString()) ? null : dr["SubSpeciesName"].ToString()
                            };
                            animal.Device = new Device { Code = string.IsNullOrEmpty(dr["DeviceCode"].ToString()) ? null : dr["DeviceCode"].ToString() };
                            animal.Lot = new Lot() { Name = string.IsNullOrEmpty(dr["LotName"].ToString()) ? null : dr["LotName"].ToString() };
                            animal.Property = new Property
                            {
                                Id = string.IsNullOrEmpty(dr["PropertyId"].ToString()) ? 0 : Convert.ToInt64(dr["PropertyId"].ToString()),
                                Name = string.IsNullOrEmpty(dr["PropertyName"].ToString()) ? null : dr["PropertyName"].ToString()
                            };

                            // AnimalStatus is set only when a label was found, so it stays null
                            // for animals whose status join matched nothing.
                            if (!string.IsNullOrEmpty(dr["AnimalStatusLabel"].ToString()))
                                animal.AnimalStatus = new AnimalStatus { Label = string.IsNullOrEmpty(dr["AnimalStatusLabel"].ToString()) ? null : dr["AnimalStatusLabel"].ToString() };

                            // NickName is reused as a display label: "Bella" with code "A12"
                            // becomes "Bella - A12". With no nickname it becomes just "A12", and
                            // with neither value it is null.
                            if (!string.IsNullOrEmpty(animal.NickName))
                                animal.NickName = animal.NickName + " - ";

                            animal.NickName = animal.NickName + animal.Code;

                            // Pelage is attached only for a positive PelageId. Unlike the other
                            // lookups, an animal without a pelage keeps a null Pelage.
                            var idPelage = string.IsNullOrEmpty(dr["PelageId"].ToString()) ? 0 : Convert.ToInt64(dr["PelageId"].ToString());
                            if (idPelage > 0)
                                animal.Pelage = new Pelage
                                {
                                    Id = idPelage,
                                    Name = string.IsNullOrEmpty(dr["PelageName"].ToString()) ? null : dr["PelageName"].ToString()
                                };

                            animals.Add(animal);
                        }
                    }
                }
                catch (PostgresException pe)
                {
                    // Only PostgreSQL server errors are wrapped. Other exceptions, such as a
                    // failed conversion in the mapping above, propagate unchanged.
                    throw new RepositoryException("Erro ao tentar listar Animal", pe);
                }
                finally
                {
                    // CloseResources is called in finally, so it runs on the connection whether
                    // the read succeeded or threw.
                    CloseResources(connection);
                }
            }

            _logger.LogDebug("exit: ICollection<Animal> SimplifiedReport(AnimalFilterReport filter)");
            _logger.LogDebug("return: [{0}]", animals);

            return animals;
        }

        /// <summary>
        /// Counts a property's active animals per Gender value for a pie chart, one slice per
        /// distinct value.
        /// </summary>
        public ICollection<DataPieChartDTO> GetCountByGender(long propertyId)
        {
            ICollection<DataPieChartDTO> dataPie = new List<DataPieChartDTO>();

            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        var query = new StringBuilder();
                        // The count column is aliased "count" so the reader below can fetch it by
                        // that name.
                        query.AppendLine("SELECT \"Gender\",count(*) as count FROM  public.\"Animal\" ");
                        query.AppendLine("WHERE \"PropertyId\" = @PropertyId ");
                        query.AppendLine("   AND \"Active\" = true ");
                        query.AppendLine("group by \"Gender\" ");
                        // Ordered descending by the stored gender number, so slices come as 2, 1,
                        // 0 when all three exist.
                        query.AppendLine("order by \"Gender\" DESC ");

                        command.CommandText = query.ToString();

                        // A property id that matches no animals yields no rows and an empty list.
                        command.Parameters.AddWithValue("PropertyId", propertyId);

                        var dr = command.ExecuteReader(CommandBehavior.Default);
                        while (dr.Read())
                        {
                            // The slice name is the gender number as text at first. The localizer
                            // then replaces it with a display label.
                            var pie = new DataPieChartDTO
                            {
                                Name = string.IsNullOrEmpty(dr["Gender"].ToString()) ? string.Empty : dr["Gender"].ToString(),
                                Y = dr["count"] == null ? 0 : Convert.ToInt64(dr["count"])
                            };

                            // Only 0, 1 and 2 have labels; 0 uses the "Default" key. Any other
                            // stored number stays as its numeric text.
                            if (pie.Name == "0")
                            {
                                pie.Name = _localizer["Default"];
                            }
                            else if (pie.Name == "1")
                            {
                                pie.Name = _localizer["GenderMale"];
                            }
                            else if (pie.Name == "2")
                            {
                                pie.Name = _localizer["GenderFemale"];
                            }

                            dataPie.Add(pie);
                        }
                    }
                }
                catch (PostgresException pe)
                {
                    // As in the report method, only PostgresException is wrapped in
                    // RepositoryException.
                    throw new RepositoryException("Erro ao tentar obter Animal", pe);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            return dataPie;
        }

        /// <summary>
        /// Counts a property's active animals per sub-species name for a pie chart.
        /// </summary>
        public ICollection<DataPieChartDTO> GetCountBySubSpecies(long propertyId)
        {
            ICollection<DataPieChartDTO> dataPie = new List<DataPieChartDTO>();

            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        var query = new StringBuilder();
                        // The count has no alias; PostgreSQL names such a column "count", which is
                        // the name the reader uses below.
                        query.AppendLine("SELECT sub.\"Name\",count(a.\"Id\")  ");
                        query.AppendLine("FROM  public.\"Animal\" a ");
                        // A LEFT JOIN keeps animals with no sub-species. They fall into one group
                        // whose name is null.
                        query.AppendLine("LEFT JOIN public.\"SubSpecies\" sub ON a.\"SubSpeciesId\" = sub.\"Id\" ");
                        // The unqualified PropertyId resolves to the Animal column, as long as
                        // SubSpecies has no column of that name.
                        query.AppendLine("WHERE \"PropertyId\" = @PropertyId ");
                        query.AppendLine("   AND a.\"Active\" = true ");
                        // Grouping is by name, not id. Two sub-species sharing a name are counted
                        // as one slice.
                        query.AppendLine("GROUP BY sub.\"Name\" ");
                        query.AppendLine("ORDER BY sub.\"Name\" ");

                        command.CommandText = query.ToString();

                        command.Parameters.AddWithValue("PropertyId", propertyId);

                        var dr = command.ExecuteReader(CommandBehavior.Default);
                        while (dr.Read())
                        {
                            var pie = new DataPieChartDTO
                            {
                                Name = string.IsNullOrEmpty(dr["Name"].ToString()) ? string.Empty : dr["Name"].ToString(),
                                Y = dr["count"] == null ? 0 : Convert.ToInt64(dr["count"])
                            };

                            // The null-name group reads as an empty string and is relabelled with
                            // the "NotDefined" key.
                            if (pie.Name == "")
                            {
                                pie.Name = _localizer["NotDefined"];
                            }

                            dataPie.Add(pie);
                        }
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao tentar obter Animal", pe);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            return dataPie;
        }

        /// <summary>
        /// Counts a property's active animals per pelage name, the same way as the sub-species
        /// chart.
        /// </summary>
        public ICollection<DataPieChartDTO> GetCountByPelages(long propertyId)
        {
            ICollection<DataPieChartDTO> dataPie = new List<DataPieChartDTO>();

            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        var query = new StringBuilder();
                        query.AppendLine("SELECT sub.\"Name\",count(a.\"Id\")  ");
                        query.AppendLine("FROM  public.\"Animal\" a ");
                        // The alias sub here refers to the Pelage table. Animals without a pelage
                        // are kept by the LEFT JOIN and grouped under a null name.
                        query.AppendLine("LEFT JOIN public.\"Pelage\" sub ON a.\"PelageId\" = sub.\"Id\" ");
                        query.AppendLine("WHERE \"PropertyId\" = @PropertyId ");
                        query.AppendLine("   AND a.\"Active\" = true ");
                        query.AppendLine("GROUP BY sub.\"Name\" ");
                        query.AppendLine("ORDER BY sub.\"Name\" ");

                        command.CommandText = query.ToString();

                        command.Parameters.AddWithValue("PropertyId", propertyId);

                        var dr = command.ExecuteReader(CommandBehavior.Default);
                        while (dr.Read())
                        {
                            var pie = new DataPieChartDTO
                            {
                                Name = string.IsNullOrEmpty(dr["Name"].ToString()) ? string.Empty : dr["Name"].ToString(),
                                Y = dr["count"] == null ? 0 : Convert.ToInt64(dr["count"])
                            };

                            // Relabels the null-name group with the localized "NotDefined" text.
                            if (pie.Name == "")
                            {
                                pie.Name = _localizer["NotDefined"];
                            }

                            dataPie.Add(pie);
                        }
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao tentar obter Animal", pe);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            return dataPie;
        }

        /// <summary>
        /// Counts a property's active animals by age, in four month ranges plus a not-defined
        /// slice.
        /// </summary>
        public ICollection<DataPieChartDTO> GetCountByAge(long propertyId)
        {
            ICollection<DataPieChartDTO> dataPie = new List<DataPieChartDTO>();

            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        var query = new StringBuilder();
                        // The outer query turns each age interval into whole months: 2 years 3
                        // months 10 days gives 3 + 2 * 12 = 27. Days are dropped.
                        query.AppendLine("SELECT DATE_PART('month', a.age) + DATE_PART('year', a.age) * 12 as months, COUNT(*) as count ");
                        // age(current_date, DateBirth) is the interval from birth to today. It is
                        // null when DateBirth is null, so those animals end up with an empty month
                        // value.
                        query.AppendLine("FROM ( SELECT age(current_date , animal.\"DateBirth\") as age ");
                        query.AppendLine("FROM public.\"Animal\" animal ");
                        query.AppendLine("WHERE \"PropertyId\" = @PropertyId ");
                        query.AppendLine("   AND animal.\"Active\" = true ");
                        // Grouping by the full interval, days included, produces one row per
                        // distinct age. Several rows can share the same month total, which is why
                        // rows are merged in memory below.
                        query.AppendLine(") as a GROUP BY age ");

                        command.CommandText = query.ToString();

                        command.Parameters.AddWithValue("PropertyId", propertyId);

                        var dr = command.ExecuteReader(CommandBehavior.Default);
                        while (dr.Read())
                        {
                            // The month total becomes the slice name first, so that it can be
                            // parsed into a range below.
                            var pie = new DataPieChartDTO
                            {
                                Name = string.IsNullOrEmpty(dr["months"].ToString()) ? string.Empty : dr["months"].ToString(),
                                Y = dr["count"] == null ? 0 : Convert.ToInt64(dr["count"])
                            };

                            // An empty name comes from a null birth date.
                            if (pie.Name == "")
                            {
                                pie.Name = _localizer["NotDefined"];
                            }
                            else if (int.Parse(pie.Name) <= 5)
                            {
                                // The ranges are checked in order. A birth date after today gives
                                // a negative month total, which also lands in the 0 - 5 range.
                                pie.Name = "0 - 5 " + _localizer["Months"];
                            }
                            else if (int.Parse(pie.Name) <= 10)
                            {
                                // The lower bound of 6 holds because any total of 5 or less was
                                // taken by the branch above.
                                pie.Name = "6 - 10 " + _localizer["Months"];
                            }
                            else if (int.Parse(pie.Name) <= 15)
                            {
                                pie.Name = "11 - 15 " + _localizer["Months"];
                            }
                            else if (int.Parse(pie.Name) > 15)
                            {
                                // After the checks above, anything left is greater than 15, so
                                // this branch catches every remaining value.
                                pie.Name = "> 15 " + _localizer["Months"];
                            }

                            // Rows that fall into a range already present add their count to that
                            // slice. Ages of 3 and 4 months, with counts 2 and 5, become one "0 -
                            // 5" slice of 7.
                            if (dataPie.Count(x => x.Name == pie.Name) > 0)
                            {
                                // Adds to the existing slice object in place. Slices appear in the
                                // order their ranges are first met, which follows the database's
                                // row order.
                                dataPie.Where(x => x.Name == pie.Name).FirstOrDefault().Y += pie.Y;
                            }
                            else
                            {
                                dataPie.Add(pie);
                            }
                        }
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao tentar obter Animal", pe);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            return dataPie;
        }

        /// <summary>
        /// Reads monthly birth and death figures from vw_birthdeath_indicator, oldest month first.
        /// Only the property's rows are read; when a month or year is given, only months from
        /// that one onward are returned.
        /// </summary>
        public ICollection<AnimalIndicator> GetBirthDeathIndicators(int? month, int? year, long propertyId)
        {
            // Holds the results in view order. It stays empty when the property has no rows.
            ICollection<AnimalIndicator> list = new List<AnimalIndicator>();
            _logger.LogDebug("enter in: ICollection<AnimalIndicator> GetBirthDeathIndicators(int? month, int? year, long propertyId)");
            _logger.LogDebug("month: [{0}]", month);
            _logger.LogDebug("year: [{0}]", year);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();

                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        var query = new StringBuilder();
                        // All columns of the view are selected. The reader below needs month,
                        // year, qtd and type.
                        query.AppendLine("SELECT * FROM vw_birthdeath_indicator ");
                        query.AppendLine("WHERE propertyid = @PropertyId ");
                        command.Parameters.AddWithValue("PropertyId", propertyId);
                        // The month and year filter is applied only when at least one of them is
                        // given. With both null, every row of the property is returned.
                        if (month != null || year != null)
                        {
                            // Month and year are joined into a date on the first of that month on
                            // both sides, so the comparison works across year boundaries: with
                            // month 11 and year Y, rows from November of Y onward are kept,
                            // including any in Y + 1.
                            query.AppendLine("AND to_Date(month::varchar ||' '|| year::varchar, 'mm YYYY') ");
                            query.AppendLine(" >= to_Date(@month::varchar ||' '|| @year::varchar, 'mm YYYY') ");

                            // If only a month is given, the year defaults to the current year. If
                            // only a year is given, the month defaults to 1, so that whole year
                            // onward is included.
                            command.Parameters.AddWithValue("year", year ?? DateTime.Today.Year);
                            command.Parameters.AddWithValue("month", month ?? 1);
                        }
                        // Sorting is by the same derived date, so rows come in calendar order, not
                        // by the text or number of the month.
                        query.AppendLine("ORDER BY to_Date(month::varchar ||' '|| year::varchar, 'mm YYYY') ASC");

                        command.CommandText = query.ToString();

                        var dr = command.ExecuteReader(CommandBehavior.Default);
                        AnimalIndicator animalIndicator = null;
                        while (dr.Read())
                        {
                            // Qtd is parsed with no empty check, unlike the other fields, so a
                            // null qtd throws here.
                            animalIndicator = new AnimalIndicator
                            {
                                Month = string.IsNullOrEmpty(dr["month"].ToString()) ? 0 : Convert.ToInt32(dr["month"].ToString()),
                                Year = string.IsNullOrEmpty(dr["year"].ToString()) ? 0 : Convert.ToInt32(dr["year"].ToString()),
                                Qtd = int.Parse(dr["qtd"].ToString()),
                                Type = string.IsNullOrEmpty(dr["type"].ToString()) ? null : dr["type"].ToString()
                            };

                            // An empty month or year becomes 0 above, and this constructor rejects
                            // 0. Such a row raises an exception that the catch below wraps.
                            animalIndicator.DateTime = new DateTime(animalIndicator.Year, animalIndicator.Month, 1, 0, 0, 0, 0, DateTimeKind.Utc);

                            list.Add(animalIndicator);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Unlike the other methods, every exception is wrapped here, including failed
                    // parsing or date construction during mapping.
                    throw new RepositoryException("Erro pra obter indicadores de mortalidade", e);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            // The exit log runs only when no exception was thrown, so a trace without it points to
            // a failure.
            _logger.LogDebug("exit: ICollection<AnimalIndicator> GetBirthDeathIndicators(int month,int year, long propertyId)");
            _logger.LogDebug("return: [{0}]", list);

            return list;
        }
    }
}
