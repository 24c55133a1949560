/*
 * Loads the forwarding settings for one property from the WorkFlow PostgreSQL database.
 * GetByPropertyId opens one connection and first joins Property to PropertyForwarder to read the
 * URL, credentials, owner and property name. Only when that row exists does it run a second query
 * for the forwarder's field mappings, ordered by OrderJSON. A PostgresException is wrapped in a
 * general exception, and the connection is handed to the base class's CloseResources on both
 * success and failure.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text;
using Npgsql;
using LorveNo.Domain.Models;
using Microsoft.ApplicationInsights;
using LorveNo.Domain.Enums;
using System.Data;
using Microsoft.Extensions.Logging;

namespace LorveNo.Domain.Repository.Implementation
{
	/// <summary>
	/// Relies on NpgsqlBaseRepository for GetConnectionString and CloseResources.
	/// </summary>
	public class PropertyForwarderRepository : NpgsqlBaseRepository, IPropertyForwarderRepository
	{
        private readonly ILogger _logger;

        public PropertyForwarderRepository(ILogger<PropertyForwarderRepository> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Returns null when no Property with this id joins to a PropertyForwarder row.
        /// </summary>
        public PropertyForwarder GetByPropertyId(long propertyId)
        {
            _logger.LogDebug("enter in: PropertyForwarder GetByPropertyId(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);

            string connString = GetConnectionString("WorkFlow");
            // Stays null unless the first query finds a row, and the later null check uses that to
            // skip the field lookup.
            PropertyForwarder propertyForwarder = null;

            using (var conn = new NpgsqlConnection(connString))
			{
				try
				{
					conn.Open();

                    #region PropertyForwarder
                    using (var cmd = conn.CreateCommand())
                    {
                        // The inner JOIN drops properties whose PropertyForwarderId matches no
                        // forwarder, so those ids return null instead of a partial object.
                        StringBuilder query = new StringBuilder("SELECT ");
                        query.AppendLine("   pf.\"Url\", ");
                        query.AppendLine("   pf.\"User\", ");
                        query.AppendLine("   pf.\"Password\", ");
                        query.AppendLine("   p.\"OwnerName\" AS Owner, ");
                        query.AppendLine("   p.\"Name\" as Property ");
                        query.AppendLine("FROM public.\"Property\" p ");
                        query.AppendLine("JOIN public.\"PropertyForwarder\" pf ON pf.\"Id\" = p.\"PropertyForwarderId\" ");
                        query.AppendLine("WHERE p.\"Id\" = @PropertyId  ");


                        cmd.CommandText = query.ToString();
                        // The id is bound as a command parameter, not written into the SQL text.
                        cmd.Parameters.AddWithValue("PropertyId", propertyId);

                        using (var reader = cmd.ExecuteReader(CommandBehavior.Default))
                        {
                            // Only the first matching row is read. A NULL column becomes an empty
                            // string through DBNull's ToString.
                            if (reader.Read())
                            {
                                propertyForwarder = new PropertyForwarder()
                                {
                                    Url = reader["Url"].ToString(),
                                    User = reader["User"].ToString(),
                                    Password = reader["Password"].ToString(),
                                    PropertyOwner = reader["Owner"].ToString(),
                                    PropertyName = reader["Property"].ToString()
                                };
                            }
                        }
                    }
                    #endregion

                    if(propertyForwarder != null)
                    {
                        #region Fields
                        // Keyed by the internal enum, with each value holding the client-side name
                        // for that field.
                        Dictionary<PropertyForwarderFieldsEnum, String> fields = new Dictionary<PropertyForwarderFieldsEnum, string>();
                        using (var cmd = conn.CreateCommand())
                        {
                            // The subquery looks up the forwarder id again from the property id,
                            // so this command needs the same PropertyId parameter as the first
                            // one.
                            cmd.CommandText = "SELECT \"LorvenoName\", \"ClientName\" FROM \"PropertyForwarderFields\" WHERE \"PropertyForwarderId\" = (SELECT \"PropertyForwarderId\" FROM public.\"Property\" WHERE \"Id\" = @PropertyId) ORDER BY \"OrderJSON\" ";
                            cmd.Parameters.AddWithValue("PropertyId", propertyId);

                            using (var reader = cmd.ExecuteReader(CommandBehavior.Default))
                            {
                                while (reader.Read())
                                {
                                    // Enum.Parse throws when a LorvenoName matches no
                                    // PropertyForwarderFieldsEnum member, and that exception is
                                    // not caught by the PostgresException handler below.
                                    PropertyForwarderFieldsEnum name = (PropertyForwarderFieldsEnum)Enum.Parse(typeof(PropertyForwarderFieldsEnum), reader["LorvenoName"].ToString());
                                    // Add throws on a second row with the same LorvenoName, so
                                    // each internal name may be mapped only once per forwarder.
                                    fields.Add(name, reader["ClientName"].ToString());
                                }
                            }
                        }

                        // Fields is assigned only when at least one mapping row exists. With no
                        // rows, the property keeps whatever PropertyForwarder initializes it to.
                        if (fields.Count > 0)
                        {
                            propertyForwarder.Fields = fields;
                        }
                        #endregion
                    }
				}
				catch (PostgresException ex)
				{
					// Only PostgresException is wrapped here. Other errors, such as those from
					// Enum.Parse or Dictionary.Add, propagate unchanged.
					throw new Exception("Erro ao retornar PropertyForwarder", ex);
				}
				finally
				{
					// Runs whether the queries succeed or throw, before the using block disposes
					// the connection.
					CloseResources(conn);
				}
            }

            _logger.LogDebug("exit: PropertyForwarder GetByPropertyId(long propertyId)");
            _logger.LogDebug("return: [{0}]", propertyForwarder);

            // Either a fully read forwarder, with or without Fields, or null.
            return propertyForwarder;
        }
	}
}
