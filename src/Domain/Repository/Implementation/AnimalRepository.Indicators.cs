/*
 * Reads herd indicators for one property from PostgreSQL: how many animals fall in each
 * classification, the average weight per classification, and each animal's age in months. Each
 * method opens its own connection from the "WorkFlow" connection string, runs one parameterized
 * query, maps the rows into plain results, and closes the connection through CloseResources in a
 * finally block. All three queries count only active animals of the given property whose status
 * label is not sold, slaughtered or dead. Any failure while querying or mapping is rethrown as a
 * RepositoryException that wraps the original error.
 */
using LorveNo.Domain.Enums;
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
        /// Obtém a quantidade de animais por classifica��o
        /// </summary>
        /// <param name="propertyId">Identifica��o da propriedade</param>
        public ICollection<AnimalIndicator> GetAnimalClassificationProportion(long propertyId)
        {
            #region Autologer
            // Starts empty, so a property with no matching animals returns an empty collection,
            // not null.
            ICollection<AnimalIndicator> response = new List<AnimalIndicator>();

            _logger.LogDebug("enter in: ICollection<AnimalIndicator> GetAnimalClassificationProportion(long propertyId)");

            // Holds the arguments only for the debug line below; the query binds propertyId on its
            // own.
            object[] loggingParams =
            {
                    propertyId,
            };

            _logger.LogDebug($"propertyId: [{loggingParams[0]}]");
            #endregion

            // A new connection for each call; the using block disposes it even when the catch
            // rethrows.
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder commandText = new StringBuilder();
                        commandText.AppendLine("SELECT ");
                        commandText.AppendLine("   a.\"ClassificationId\", ");
                        commandText.AppendLine("   c.\"Label\", ");
                        // Counts the animals in each classification group. Animals with no
                        // classification form one group with a null ClassificationId, and COUNT(*)
                        // counts every row of that group too.
                        commandText.AppendLine("   COUNT(*) AS CountClass ");
                        commandText.AppendLine("FROM public.\"Animal\" a ");
                        // The status join is a LEFT JOIN, but the NOT IN filter below drops any
                        // animal whose status label is null, because NOT IN against a null gives
                        // null and WHERE keeps only true rows. So animals with no status row are
                        // left out of the counts.
                        commandText.AppendLine("LEFT JOIN \"AnimalStatus\" ast ON a.\"AnimalStatusId\" = ast.\"Id\" ");
                        commandText.AppendLine("LEFT JOIN public.\"Classification\" c  ");
                        commandText.AppendLine("   ON a.\"ClassificationId\" = c.\"Id\" ");
                        commandText.AppendLine("WHERE a.\"PropertyId\" = @propertyId AND a.\"Active\" = TRUE ");
                        commandText.AppendLine("AND ast.\"Label\" NOT IN('animalStatus.sold','animalStatus.slaughtered','animalStatus.dead') ");
                        // The label must be in GROUP BY because it is selected without an
                        // aggregate; grouping on the id and the label together gives one row per
                        // classification.
                        commandText.AppendLine("GROUP BY a.\"ClassificationId\",  ");
                        commandText.AppendLine("         c.\"Label\"  ");
                        // In ascending order PostgreSQL sorts nulls last by default, so the group
                        // of unclassified animals comes after all numbered classifications.
                        commandText.AppendLine("ORDER BY a.\"ClassificationId\" ASC");

                        // Bound by name without the @; Npgsql matches it to @propertyId in the
                        // command text.
                        command.Parameters.AddWithValue("propertyId", propertyId);
                        command.CommandText = commandText.ToString();

                        NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.Default);
                        AnimalIndicator obj = null;
                        while (reader.Read())
                        {
                            // A null ClassificationId reads as DBNull, whose text is empty, so
                            // that group gets Id 0, and a null label becomes an empty key for the
                            // localizer. COUNT returns a bigint that is parsed from its text into
                            // int. Example: 4 unclassified animals give Qtd 4 with Id 0.
                            obj = new AnimalIndicator()
                            {
                                Qtd = int.Parse(reader["CountClass"].ToString()),
                                Classification = new Classification
                                {
                                    Id = string.IsNullOrEmpty(reader["ClassificationId"].ToString()) ? 0 : Convert.ToInt32(reader["ClassificationId"].ToString()),
                                    Label = _localizer[string.IsNullOrEmpty(reader["Label"].ToString()) ? string.Empty : reader["Label"].ToString()],
                                }
                            };
                            response.Add(obj);

                        }
                    }
                }
                catch (Exception e)
                {
                    // Every exception is wrapped here, including parse errors raised while mapping
                    // rows; the finally block still runs before the exception leaves the method.
                    throw new RepositoryException("Erro pra obter a quantidade classes de animais presentes na propriedade", e);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            #region Autologger
            _logger.LogDebug("exit: ICollection<AnimalIndicator> GetAnimalClassificationProportion(long propertyId)");
            _logger.LogDebug($"return: [{response}]");
            #endregion

            return response;
        }


        /// <summary>
        /// Obtém a somat�ria do peso das classes de animais.
        /// </summary>
        /// <param name="propertyId">Identifica��o da propriedade</param>
        public ICollection<AnimalIndicator> GetClassificationWeightAverage(long propertyId)
        {
            #region Autologer
            ICollection<AnimalIndicator> response = new List<AnimalIndicator>();

            _logger.LogDebug("enter in: ICollection<AnimalIndicator> GetClassificationWeightAverage(long propertyId)");

            object[] loggingParams =
            {
                    propertyId,
            };

            _logger.LogDebug($"propertyId: [{loggingParams[0]}]");
            #endregion

            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder commandText = new StringBuilder();
                        commandText.AppendLine("SELECT ");
                        commandText.AppendLine("   a.\"ClassificationId\", ");
                        commandText.AppendLine("   c.\"Label\", ");
                        // Both branches of the CASE give a non-null value, so this COUNT counts
                        // every row of the group, the same as COUNT(*).
                        commandText.AppendLine("   COUNT(CASE WHEN a.\"ClassificationId\" > 0 AND a.\"Weight\" is not null THEN 1 ELSE 0 END) AS CountClass, ");
                        // This is the sum of the weights. The average is
                        // computed in code by dividing it by the row count.
                        commandText.AppendLine("   COALESCE(SUM(a.\"Weight\"),0) AS WeightSum ");
                        commandText.AppendLine("FROM public.\"Animal\" a ");
                        commandText.AppendLine("LEFT JOIN \"AnimalStatus\" ast ON a.\"AnimalStatusId\" = ast.\"Id\" ");
                        commandText.AppendLine("LEFT JOIN public.\"Classification\" c  ");
                        commandText.AppendLine("   ON a.\"ClassificationId\" = c.\"Id\" ");
                        commandText.AppendLine("WHERE a.\"PropertyId\" = @propertyId AND a.\"Active\" = TRUE ");
                        // Animals without a weight are removed before grouping, so the sum and the
                        // count cover the same rows, and a classification whose animals all lack a
                        // weight forms no group at all.
                        commandText.AppendLine("AND a.\"Weight\" is not null ");
                        commandText.AppendLine("AND ast.\"Label\" NOT IN('animalStatus.sold','animalStatus.slaughtered','animalStatus.dead') ");
                        commandText.AppendLine("GROUP BY a.\"ClassificationId\",  ");
                        commandText.AppendLine("         c.\"Label\"  ");
                        commandText.AppendLine("ORDER BY a.\"ClassificationId\" ASC");

                        command.Parameters.AddWithValue("propertyId", propertyId);
                        command.CommandText = commandText.ToString();

                        NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.Default);
                        AnimalIndicator obj = null;
                        // Reused across rows; it holds only the current group's sum while that row
                        // is mapped.
                        double weightSum = 0;
                        while (reader.Read())
                        {
                            // CountClass and ClassificationId share the same empty-text guard, so
                            // a null value in either maps to 0.
                            obj = new AnimalIndicator()
                            {
                                Qtd = string.IsNullOrEmpty(reader["CountClass"].ToString()) ? 0 : Convert.ToInt32(reader["CountClass"].ToString()),
                                Classification = new Classification
                                {
                                    Id = string.IsNullOrEmpty(reader["ClassificationId"].ToString()) ? 0 : Convert.ToInt32(reader["ClassificationId"].ToString()),
                                    Label = _localizer[string.IsNullOrEmpty(reader["Label"].ToString()) ? string.Empty : reader["Label"].ToString()]
                                }
                            };
                            // Example: a group with 3 animals weighing 300, 320 and 340 gives
                            // WeightSum 960 and Qtd 3. The stored WeightAvg is then 960 / 3 = 320.
                            weightSum = string.IsNullOrEmpty(reader["WeightSum"].ToString()) ? 0 : Convert.ToDouble(reader["WeightSum"].ToString());
                            // Every group returned holds at least one row, so Qtd is at least 1
                            // here. The division is done in double, because weightSum is a double.
                            obj.WeightAvg = weightSum / obj.Qtd;
                            response.Add(obj);
                        }
                    }
                }
                catch (Exception e)
                {
                    throw new RepositoryException("Erro pra obter a media de peso das classes de animais presentes na propriedade", e);
                }
                finally
                {
                    CloseResources(connection);
                }
            }

            #region Autologger
            _logger.LogDebug("exit: ICollection<AnimalIndicator> GetClassificationWeightAverage(long propertyId)");
            _logger.LogDebug($"return: [{response}]");
            #endregion

            return response;
        }

        /// <summary>
        /// Obtém a idade dos animais presentes em uma propriedade.
        /// </summary>
        /// <param name="propertyId">Identifica��o da propriedade</param>
        /// <param name="gender">Sexo do animal</param>
        public List<int> GetAnimalsAge(long propertyId, GenderEnum gender)
        {
            #region Autologer

            _logger.LogDebug("enter in: List<int> GetAnimalsAge(long propertyId, GenderEnum gender)");

            object[] loggingParams =
            {
                    propertyId,
                    gender.ToString(),
            };

            _logger.LogDebug($"propertyId: [{loggingParams[0]}]");
            _logger.LogDebug($"gender: [{loggingParams[1]}]");
            #endregion

            // Declared outside the using block so the try block can return it directly.
            List<int> response = new List<int>();
            using (NpgsqlConnection connection = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    connection.Open();
                    using (NpgsqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder commandText = new StringBuilder();
                        // AGE(NOW(), DateBirth) yields an interval in years, months and days;
                        // years times 12 plus months gives whole months and drops the days.
                        // Example: an animal aged 3 years, 2 months and 20 days gives 3*12+2 = 38.
                        commandText.AppendLine("SELECT CAST(EXTRACT(YEAR FROM AGE(NOW(), \"DateBirth\"))*12 + EXTRACT(MONTH FROM AGE(NOW(), \"DateBirth\")) AS INTEGER) AS Months FROM \"Animal\" a LEFT JOIN \"AnimalStatus\" ast ON a.\"AnimalStatusId\" = ast.\"Id\" WHERE \"DateBirth\" IS NOT NULL AND ast.\"Label\" NOT IN('animalStatus.sold','animalStatus.slaughtered','animalStatus.dead') AND a.\"Active\" = TRUE AND a.\"PropertyId\" = @propertyId");
                        command.Parameters.AddWithValue("propertyId", propertyId);
                        // Only Female and Male add the gender filter; any other GenderEnum value
                        // leaves it out, so ages for all genders are returned. The enum is sent as
                        // its integer value.
                        if (gender == GenderEnum.Female || gender == GenderEnum.Male)
                        {
                            // Appended after the base WHERE text, so it joins the same AND chain
                            // before the ORDER BY added next.
                            commandText.AppendLine(" AND a.\"Gender\" = @gender");
                            command.Parameters.AddWithValue("gender", (int)gender);
                        }
                        // Newest births first, so the list runs from the youngest animal to the
                        // oldest.
                        commandText.AppendLine(" ORDER BY \"DateBirth\" DESC ");
                        command.CommandText = commandText.ToString();

                        using (NpgsqlDataReader reader = command.ExecuteReader(CommandBehavior.Default))
                        {
                            while (reader.Read())
                            {
                                // Months is never null here because rows with a null DateBirth are
                                // filtered out, so the parse always sees a number.
                                response.Add(int.Parse(reader[0].ToString()));
                            }
                        }
                    }
                    // Returning inside try still runs the finally block, so the connection is
                    // closed before the caller receives the list.
                    return response;
                }
                catch (Exception e)
                {
                    throw new RepositoryException("Erro pra obter a idade dos animais", e);
                }
                finally
                {
                    CloseResources(connection);
                }
            }
        }
    }
}
