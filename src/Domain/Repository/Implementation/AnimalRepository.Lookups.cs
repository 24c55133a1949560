/*
 * Looks up active rows of the PostgreSQL "Animal" table in several ways: one animal by its code
 * within a property, one animal by the code of its linked device, a display label by id, the
 * status id by id, and a filtered list for a property. Each method opens its own connection from
 * the "WorkFlow" connection string and builds its SQL text line by line. Caller values are bound
 * as parameters rather than written into the SQL, and rows are mapped field by field into models.
 * Related entities are filled with their Id only. A PostgresException is rethrown as
 * RepositoryException, and CloseResources runs in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text;
using LorveNo.Domain.Enums;
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;

namespace LorveNo.Domain.Repository.Implementation
{
    public partial class AnimalRepository : NpgsqlBaseRepository, IAnimalRepository
    {
        /// <summary>
        /// Returns the active animal whose Code matches within the given property, with its related
        /// entities and parents carrying only their Id, or null when no active row matches.
        /// </summary>
        public Animal GetByCode(string code, long propertyId)
        {
            _logger.LogDebug("enter in: Animal GetByCode(string code, long propertyId)");
            _logger.LogDebug("code: [{0}]", code);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            // Stays null if the query returns no row, which is how callers learn that the code is
            // unknown or the animal is inactive.
            Animal result = null;


            // The using block disposes the connection on exit, and CloseResources in the finally
            // block below also receives it after success or failure.
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        stringBuilder.AppendLine("SELECT ");
                        stringBuilder.AppendLine("	\"Id\" ");
                        stringBuilder.AppendLine("	,\"MotherId\" ");
                        stringBuilder.AppendLine("	,\"FatherId\" ");
                        stringBuilder.AppendLine("	,\"PropertyId\" ");
                        stringBuilder.AppendLine("	,\"NickName\" ");
                        stringBuilder.AppendLine("	,\"Code\" ");
                        stringBuilder.AppendLine("	,\"DateBirth\" ");
                        stringBuilder.AppendLine("	,\"DateWeaning\" ");
                        stringBuilder.AppendLine("	,\"DateCastrate\" ");
                        stringBuilder.AppendLine("	,\"Gender\" ");
                        stringBuilder.AppendLine("	,\"ClassificationId\" ");
                        stringBuilder.AppendLine("	,\"SubSpeciesId\" ");
                        stringBuilder.AppendLine("	,\"PelageId\" ");
                        stringBuilder.AppendLine("	,\"AnimalStatusId\" ");
                        stringBuilder.AppendLine("	,\"Weight\" ");
                        stringBuilder.AppendLine("FROM public.\"Animal\" ");
                        // Code matching is exact SQL equality, so letter case and surrounding
                        // spaces in the argument must match the stored value.
                        stringBuilder.AppendLine("WHERE \"Code\" = @Code ");
                        stringBuilder.AppendLine("   AND \"PropertyId\" = @PropertyId ");
                        stringBuilder.AppendLine("   AND \"Active\" = true ");
                        command.CommandText = stringBuilder.ToString();
                        // Binding code as a parameter keeps its text out of the SQL, so quotes in
                        // a code cannot change the statement.
                        command.Parameters.AddWithValue("Code", code);
                        command.Parameters.AddWithValue("PropertyId", propertyId);

                        // The reader is consumed fully in the loop below before the connection is
                        // released in the finally block.
                        var dataReader = command.ExecuteReader();
                        // These hold the parent ids read from the current row; 0 stands for no
                        // parent.
                        long motherId = 0;
                        long fatherId = 0;
                        // Should more than one active row share the same code and property, each
                        // row overwrites result and the last one read is returned.
                        while (dataReader.Read())
                        {
                            // A database NULL converts to an empty string through ToString, so a
                            // missing Id becomes 0; a stored 42 reads as "42" and converts to 42.
                            result = new Animal
                            {
                                Id = string.IsNullOrEmpty(dataReader["Id"].ToString()) ? 0 : Convert.ToInt64(dataReader["Id"].ToString()),
                                NickName = string.IsNullOrEmpty(dataReader["NickName"].ToString()) ? null : dataReader["NickName"].ToString(),
                                Code = string.IsNullOrEmpty(dataReader["Code"].ToString()) ? null : dataReader["Code"].ToString()
                            };

                            // Dates are nullable: a DBNull column gives null, and any other value
                            // is passed through Convert.ToDateTime.
                            result.DateBirth = (dataReader["DateBirth"] != DBNull.Value) ? Convert.ToDateTime(dataReader["DateBirth"]) : (DateTime?)null;
                            result.DateCastrate = (dataReader["DateCastrate"] != DBNull.Value) ? Convert.ToDateTime(dataReader["DateCastrate"]) : (DateTime?)null;
                            result.DateWeaning = (dataReader["DateWeaning"] != DBNull.Value) ? Convert.ToDateTime(dataReader["DateWeaning"]) : (DateTime?)null;
                            // A null Gender maps to GenderEnum.Default. Any other value is cast
                            // directly from the stored integer.
                            result.Gender = (string.IsNullOrEmpty(dataReader["Gender"].ToString()) == true) ? GenderEnum.Default : (GenderEnum)Convert.ToInt32(dataReader["Gender"].ToString());

                            // A NULL weight becomes 0, so callers cannot tell it apart from a
                            // stored weight of zero.
                            result.Weight = string.IsNullOrEmpty(dataReader["Weight"].ToString()) ? 0 : Convert.ToDouble(dataReader["Weight"].ToString());
                            // Each related object is a fresh instance holding only the foreign-key
                            // Id, with 0 for a NULL column; callers that need labels or other
                            // fields must load them separately.
                            result.SubSpecies = new SubSpecies { Id = string.IsNullOrEmpty(dataReader["SubSpeciesId"].ToString()) ? 0 : Convert.ToInt64(dataReader["SubSpeciesId"].ToString()) };
                            result.Pelage = new Pelage { Id = string.IsNullOrEmpty(dataReader["PelageId"].ToString()) ? 0 : Convert.ToInt64(dataReader["PelageId"].ToString()) };
                            result.Classification = new Classification { Id = string.IsNullOrEmpty(dataReader["ClassificationId"].ToString()) ? 0 : Convert.ToInt64(dataReader["ClassificationId"].ToString()) };
                            result.AnimalStatus = new AnimalStatus { Id = string.IsNullOrEmpty(dataReader["AnimalStatusId"].ToString()) ? 0 : Convert.ToInt64(dataReader["AnimalStatusId"].ToString()) };
                            result.Property = new Property { Id = string.IsNullOrEmpty(dataReader["PropertyId"].ToString()) ? 0 : Convert.ToInt64(dataReader["PropertyId"].ToString()) };

                            // The parent ids use the same empty-string test as the other ids, so a
                            // NULL parent column gives 0.
                            motherId = string.IsNullOrEmpty(dataReader["MotherId"].ToString()) ? 0 : Convert.ToInt64(dataReader["MotherId"].ToString());
                            fatherId = string.IsNullOrEmpty(dataReader["FatherId"].ToString()) ? 0 : Convert.ToInt64(dataReader["FatherId"].ToString());

                            // A Father object is assigned only for a positive id, so a NULL or 0
                            // column leaves Father unassigned by this method.
                            if (fatherId > 0)
                            {
                                result.Father = new Animal
                                {
                                    Id = fatherId
                                };
                            }

                            // Mother follows the same rule: only a positive MotherId produces a
                            // Mother object holding that Id.
                            if (motherId > 0)
                            {
                                result.Mother = new Animal
                                {
                                    Id = motherId
                                };
                            }
                        }

                    }
                }
                catch (PostgresException ex)
                {
                    // Only PostgresException is wrapped; a conversion error from Convert, or any
                    // other exception, leaves the method unwrapped.
                    throw new RepositoryException("Erro ao tentar obter Animal", ex);
                }
                finally
                {
                    // Runs whether the query succeeded or threw, including after the
                    // RepositoryException above is raised.
                    CloseResources(connection);
                }
            }
            // Logging here happens only on the normal path; an exception skips these exit lines.
            _logger.LogDebug("exit: Animal GetByCode(string code, long propertyId)");
            _logger.LogDebug("return: [{0}]", result);
            return result;
        }

        /// <summary>
        /// Returns the active animal linked to the device whose Code matches deviceCode, optionally
        /// limited to one property, with the device's Id and Code filled in, or null when nothing
        /// matches.
        /// </summary>
        public Animal GetByDeviceCode(string deviceCode, long propertyId)
        {
            _logger.LogDebug("enter in: Animal GetByDeviceCode(string deviceCode, long propertyId)");
            _logger.LogDebug("code: [{0}]", deviceCode);
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            Animal result = null;


            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        stringBuilder.AppendLine("SELECT ");
                        stringBuilder.AppendLine("		a.\"Id\" ");
                        stringBuilder.AppendLine("		,a.\"MotherId\" ");
                        stringBuilder.AppendLine("		,a.\"FatherId\" ");
                        stringBuilder.AppendLine("		,a.\"PropertyId\" ");
                        stringBuilder.AppendLine("		,a.\"NickName\" ");
                        stringBuilder.AppendLine("		,a.\"Code\" ");
                        stringBuilder.AppendLine("		,a.\"DateBirth\" ");
                        stringBuilder.AppendLine("		,a.\"DateWeaning\" ");
                        stringBuilder.AppendLine("		,a.\"DateCastrate\" ");
                        stringBuilder.AppendLine("		,a.\"Gender\" ");
                        stringBuilder.AppendLine("	    ,a.\"ClassificationId\" ");
                        stringBuilder.AppendLine("		,a.\"SubSpeciesId\" ");
                        stringBuilder.AppendLine("		,a.\"PelageId\" ");
                        stringBuilder.AppendLine("		,a.\"AnimalStatusId\" ");
                        stringBuilder.AppendLine("		,a.\"Weight\" ");
                        stringBuilder.AppendLine("		,a.\"DeviceId\" AS DeviceId");
                        // The device's own Code is read under a separate alias so it does not
                        // clash with the animal's Code column selected above.
                        stringBuilder.AppendLine("		,d.\"Code\" AS DeviceCode");
                        stringBuilder.AppendLine("FROM public.\"Animal\" a ");
                        // Because the WHERE clause tests d."Code", animals with no device row
                        // cannot match, so only animals joined to a device with that code are
                        // returned.
                        stringBuilder.AppendLine("LEFT JOIN public.\"Device\" d ");
                        stringBuilder.AppendLine("   ON a.\"DeviceId\" = d.\"Id\" ");
                        stringBuilder.AppendLine("WHERE d.\"Code\" = @deviceCode ");
                        stringBuilder.AppendLine("   AND a.\"Active\" = true ");
                        // A propertyId of 0 or less searches all properties, for example when the
                        // caller only knows the device; a positive value restricts the match to
                        // that property.
                        if (propertyId > 0)
                        {
                            stringBuilder.AppendLine("   AND a.\"PropertyId\" = @propertyId ");
                        }
                        command.CommandText = stringBuilder.ToString();
                        command.Parameters.AddWithValue("deviceCode", deviceCode);
                        // This check must stay identical to the one that appends the property
                        // filter, otherwise the SQL would reference @propertyId without a bound
                        // value or bind an unused one.
                        if (propertyId > 0)
                        {
                            command.Parameters.AddWithValue("propertyId", propertyId);
                        }


                        var dataReader = command.ExecuteReader();
                        // If one device code maps to several active animals, each row overwrites
                        // result and the last one read is returned.
                        while (dataReader.Read())
                        {
                            result = new Animal
                            {
                                Id = string.IsNullOrEmpty(dataReader["Id"].ToString()) ? 0 : Convert.ToInt64(dataReader["Id"].ToString()),
                                NickName = string.IsNullOrEmpty(dataReader["NickName"].ToString()) ? null : dataReader["NickName"].ToString(),
                                Code = string.IsNullOrEmpty(dataReader["Code"].ToString()) ? null : dataReader["Code"].ToString()
                            };

                            result.DateBirth = (dataReader["DateBirth"] != DBNull.Value) ? Convert.ToDateTime(dataReader["DateBirth"]) : (DateTime?)null;
                            result.DateCastrate = (dataReader["DateCastrate"] != DBNull.Value) ? Convert.ToDateTime(dataReader["DateCastrate"]) : (DateTime?)null;
                            result.DateWeaning = (dataReader["DateWeaning"] != DBNull.Value) ? Convert.ToDateTime(dataReader["DateWeaning"]) : (DateTime?)null;
                            // As in GetByCode, a NULL Gender gives GenderEnum.Default and any
                            // stored integer is cast to the enum.
                            result.Gender = (string.IsNullOrEmpty(dataReader["Gender"].ToString()) == true) ? GenderEnum.Default : (GenderEnum)Convert.ToInt32(dataReader["Gender"].ToString());

                            // The device object gets both its Id, 0 when NULL, and its Code, null
                            // when NULL or empty, taken from the aliased columns.
                            result.Device = new Device { Id = string.IsNullOrEmpty(dataReader["DeviceId"].ToString()) ? 0 : Convert.ToInt64(dataReader["DeviceId"].ToString()), Code = string.IsNullOrEmpty(dataReader["DeviceCode"].ToString()) ? null : dataReader["DeviceCode"].ToString() };
                            result.SubSpecies = new SubSpecies { Id = string.IsNullOrEmpty(dataReader["SubSpeciesId"].ToString()) ? 0 : Convert.ToInt64(dataReader["SubSpeciesId"].ToString()) };
                            result.Property = new Property { Id = string.IsNullOrEmpty(dataReader["PropertyId"].ToString()) ? 0 : Convert.ToInt64(dataReader["PropertyId"].ToString()) };

                            // Unlike the lines above, these three set Id on the Pelage,
                            // Classification and AnimalStatus objects that result already refers
                            // to, instead of creating new ones.
                            result.Pelage.Id = string.IsNullOrEmpty(dataReader["PelageId"].ToString()) ? 0 : Convert.ToInt64(dataReader["PelageId"].ToString());
                            result.Classification.Id = string.IsNullOrEmpty(dataReader["ClassificationId"].ToString()) ? 0 : Convert.ToInt64(dataReader["ClassificationId"].ToString());
                            result.AnimalStatus.Id = string.IsNullOrEmpty(dataReader["AnimalStatusId"].ToString()) ? 0 : Convert.ToInt64(dataReader["AnimalStatusId"].ToString());
                            result.Weight = string.IsNullOrEmpty(dataReader["Weight"].ToString()) ? 0 : Convert.ToDouble(dataReader["Weight"].ToString());



                            // Parent ids are locals of the loop body here, with 0 meaning no
                            // parent, and feed the checks below.
                            var motherId = string.IsNullOrEmpty(dataReader["MotherId"].ToString()) ? 0 : Convert.ToInt64(dataReader["MotherId"].ToString());
                            var fatherId = string.IsNullOrEmpty(dataReader["FatherId"].ToString()) ? 0 : Convert.ToInt64(dataReader["FatherId"].ToString());

                            // Father and Mother are assigned only for positive ids, matching the
                            // rule used in GetByCode.
                            if (fatherId > 0)
                            {
                                result.Father = new Animal
                                {
                                    Id = fatherId
                                };
                            }

                            if (motherId > 0)
                            {
                                result.Mother = new Animal
                                {
                                    Id = motherId
                                };
                            }
                        }

                    }
                }
                catch (PostgresException ex)
                {
                    // The message and wrapping match GetByCode, so callers can handle both lookups
                    // the same way.
                    throw new RepositoryException("Erro ao tentar obter Animal", ex);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: Animal GetByDeviceCode(string deviceCode, long propertyId)");
            _logger.LogDebug("return: [{0}]", result);
            return result;
        }

        /// <summary>
        /// Builds a readable label for an active animal, in the form Label (NickName - Code), with
        /// the classification label passed through the localizer, or returns an empty string when
        /// no active row has that Id.
        /// </summary>
        public string GetDescriptionById(long Id)
        {
            _logger.LogDebug("enter in: string GetDescriptionById(long animalId)");
            _logger.LogDebug("Id: [{0}]", Id);
            // An empty string, not null, is the result when no active animal matches.
            var result = "";


            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        stringBuilder.AppendLine("SELECT ");
                        stringBuilder.AppendLine("		a.\"Id\" ");
                        stringBuilder.AppendLine("		,a.\"NickName\" ");
                        stringBuilder.AppendLine("		,a.\"Code\" ");
                        stringBuilder.AppendLine("		,c.\"Label\" ");
                        stringBuilder.AppendLine("FROM public.\"Animal\" a ");
                        stringBuilder.AppendLine("LEFT JOIN public.\"Classification\" c ");
                        stringBuilder.AppendLine("   ON a.\"ClassificationId\" = c.\"Id\" ");
                        // The LEFT JOIN keeps animals without a classification; their Label column
                        // comes back NULL.
                        stringBuilder.AppendLine("WHERE a.\"Id\" = @animalId AND a.\"Active\" = true ");

                        // Adding the parameter before setting CommandText is fine, because both
                        // are only combined when the command executes.
                        command.Parameters.AddWithValue("animalId", Id);
                        command.CommandText = stringBuilder.ToString();

                        var dataReader = command.ExecuteReader();
                        Animal animal = null;
                        while (dataReader.Read())
                        {
                            // The stored Label is used as the key into _localizer, so the label
                            // shown is the localized text for that key, not the raw column value.
                            animal = new Animal
                            {
                                NickName = string.IsNullOrEmpty(dataReader["NickName"].ToString()) ? null : dataReader["NickName"].ToString(),
                                Code = string.IsNullOrEmpty(dataReader["Code"].ToString()) ? null : dataReader["Code"].ToString(),
                                Classification = new Classification { Label = string.IsNullOrEmpty(dataReader["Label"].ToString()) ? null : _localizer[dataReader["Label"].ToString()].Value }
                            };

                            // The separator is added only when a nickname exists, so an animal
                            // with no nickname shows just its code.
                            if (!string.IsNullOrEmpty(animal.NickName))
                            {
                                animal.NickName += " - ";
                            }
                            // Worked example: NickName "Bela", Code "A12" and localized Label
                            // "Cow" give "Cow (Bela - A12)"; with no nickname it is "Cow (A12)".
                            animal.NickName += animal.Code;
                            // A null Label concatenates as empty text, so an animal without
                            // classification yields " (Bela - A12)" with a leading space.
                            animal.NickName = animal.Classification.Label + " (" + animal.NickName + ")";
                            result = animal.NickName;
                        }

                    }
                }
                catch (PostgresException ex)
                {
                    // Only PostgresException is wrapped into RepositoryException; other exceptions
                    // leave the method unwrapped.
                    throw new RepositoryException("Erro ao tentar listar Animal", ex);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: string GetDescriptionById(long animalId)");
            _logger.LogDebug("return: [{0}]", result);
            return result;
        }


        /// <summary>
        /// Returns an AnimalStatus holding only the status Id of the active animal with the given
        /// id, or null when no such active animal exists.
        /// </summary>
        public AnimalStatus GetStatusById(long id)
        {
            _logger.LogDebug("enter in: AnimalStatus GetStatusById(long id)");
            _logger.LogDebug("id: [{0}]", id);

            // Null here means no active animal was found, which differs from a found animal with
            // no status, covered below.
            AnimalStatus result = null;


            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        stringBuilder.AppendLine("SELECT ");
                        // Only the foreign key is read; the status label or other fields are not
                        // loaded here.
                        stringBuilder.AppendLine("	a.\"AnimalStatusId\" ");
                        stringBuilder.AppendLine("FROM public.\"Animal\" a ");
                        stringBuilder.AppendLine("WHERE a.\"Id\" = @Id ");
                        stringBuilder.AppendLine("   AND a.\"Active\" = true ");
                        command.CommandText = stringBuilder.ToString();
                        command.Parameters.AddWithValue("Id", id);

                        var dataReader = command.ExecuteReader();
                        while (dataReader.Read())
                        {
                            // A NULL AnimalStatusId yields a status object with Id 0, so a 0 Id
                            // means the animal exists but has no status recorded.
                            result = new AnimalStatus
                            {
                                Id = string.IsNullOrEmpty(dataReader["AnimalStatusId"].ToString()) ? 0 : Convert.ToInt64(dataReader["AnimalStatusId"].ToString())
                            };
                        }

                    }
                }
                catch (PostgresException ex)
                {
                    // Wraps database errors so callers see the same RepositoryException type as
                    // the other lookups.
                    throw new RepositoryException("Erro ao tentar obter o status do Animal", ex);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: AnimalStatus  GetStatusById(long id)");
            _logger.LogDebug("return: [{0}]", result);
            return result;
        }

        /// <summary>
        /// Lists active animals of one property that have a code or a nickname, sorted by code,
        /// optionally filtered by gender and by a latest birth date; only Id, NickName and Code are
        /// filled.
        /// </summary>
        public ICollection<Animal> GetAll(long propertyId, GenderEnum gender, DateTime? minDateBirth)
        {
            _logger.LogDebug("enter in: ICollection<Animal> GetAll(long propertyId, GenderEnum gender, DateTime minDateBirth)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("gender: [{0}]", gender);
            _logger.LogDebug("minDateBirth: [{0}]", minDateBirth);

            // Starts as an empty list, so a property with no matching animals returns an empty
            // collection rather than null.
            ICollection<Animal> result = new List<Animal>();


            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        StringBuilder stringBuilder = new StringBuilder();
                        stringBuilder.AppendLine("SELECT ");
                        stringBuilder.AppendLine("		a.\"Id\" ");
                        stringBuilder.AppendLine("		,a.\"NickName\" ");
                        stringBuilder.AppendLine("		,a.\"Code\" ");
                        stringBuilder.AppendLine("FROM public.\"Animal\" a ");
                        stringBuilder.AppendLine("INNER JOIN public.\"Property\" p ");
                        stringBuilder.AppendLine("   ON a.\"PropertyId\" = p.\"Id\" ");
                        // The property filter sits in the INNER JOIN's ON clause, which for an
                        // inner join has the same effect as putting it in WHERE.
                        stringBuilder.AppendLine("   AND a.\"PropertyId\" = @propertyId ");
                        // Despite the parameter's name, the date acts as an upper bound: only
                        // animals born on or before it are kept, and animals with a NULL birth
                        // date drop out whenever the filter is applied.
                        if (minDateBirth != null)
                        {
                            stringBuilder.AppendLine("   AND a.\"DateBirth\" <= @minValueDateBirth ");
                        }
                        // GenderEnum.Default means no gender filter; any other value is compared
                        // with the stored integer, so the enum's numeric values must match the
                        // column's.
                        if (gender != GenderEnum.Default)
                        {
                            stringBuilder.AppendLine("   AND a.\"Gender\" = @gender ");
                            // The gender parameter is bound in the same branch that adds its SQL
                            // line, keeping text and parameters in step.
                            command.Parameters.AddWithValue("gender", (int)gender);
                        }

                        // Rows where both Code and NickName are NULL are skipped, because such
                        // animals would have nothing to display.
                        stringBuilder.AppendLine("WHERE (a.\"Code\" IS NOT NULL OR a.\"NickName\" IS NOT NULL) ");
                        stringBuilder.AppendLine("   AND a.\"Active\" = true ");
                        // PostgreSQL sorts NULLs last in ascending order, so animals known only by
                        // nickname come after all coded ones.
                        stringBuilder.AppendLine("ORDER BY a.\"Code\" ASC ");
                        command.Parameters.AddWithValue("propertyId", propertyId);

                        if (minDateBirth != null)
                        {
                            // Only the date part is bound, so an argument of 2020-05-10 14:30 is
                            // compared as 2020-05-10 00:00.
                            command.Parameters.AddWithValue("minValueDateBirth", minDateBirth.Value.Date);
                        }

                        command.CommandText = stringBuilder.ToString();

                        var dataReader = command.ExecuteReader();
                        // A new Animal is created per row, so each list entry is a separate
                        // object.
                        Animal animal = null;
                        while (dataReader.Read())
                        {
                            animal = new Animal
                            {
                                Id = string.IsNullOrEmpty(dataReader["Id"].ToString()) ? 0 : Convert.ToInt64(dataReader["Id"].ToString()),
                                NickName = string.IsNullOrEmpty(dataReader["NickName"].ToString()) ? null : dataReader["NickName"].ToString(),
                                Code = string.IsNullOrEmpty(dataReader["Code"].ToString()) ? null : dataReader["Code"].ToString()
                            };

                            // Rows are added in the order the query returns them, which preserves
                            // the ORDER BY on Code.
                            result.Add(animal);
                        }

                    }
                }
                catch (PostgresException ex)
                {
                    // Only PostgresException is wrapped; conversion errors from the row mapping
                    // leave the method unwrapped.
                    throw new RepositoryException("Erro ao tentar listar Animal", ex);
                }
                finally
                {
                    // Releases the connection whether the list was built fully or an exception was
                    // thrown.
                    CloseResources(connection);
                }
            }
            _logger.LogDebug("exit: ICollection<Animal> GetAll(long propertyId, GenderEnum gender, DateTime minDateBirth)");
            _logger.LogDebug("return: [{0}]", result);
            return result;
        }

    }
}
