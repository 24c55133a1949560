/*
 * Reads and writes rows of the PostgreSQL "Device" table through Npgsql, and most methods open a
 * fresh connection from the "WorkFlow" connection string for each call. Each method builds its SQL
 * text in a StringBuilder, binds values as named parameters and maps reader columns into Device or
 * DeviceReportDTO objects. A PostgresException is wrapped in a RepositoryException with a
 * Portuguese message. Removal is logical: Delete clears the "Active" flag, and some queries filter
 * on that flag while others do not. OpenConnection, the Create and Update overloads that take a
 * connection, and CloseConnection work together so several writes can share one transaction that
 * the caller commits.
 */
using System;
using Npgsql;
using System.Data;
using System.Text;
using System.Collections.Generic;
using LorveNo.Domain.Models;
using LorveNo.Domain.Exceptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using LorveNo.Domain.DTO.Reports;
using LorveNo.Domain.DTO.Reports.Filter;
using LorveNo.Infrastructure.Date;

namespace LorveNo.Domain.Repository.Implementation
{
    /// <summary>
    /// Connection-string lookup, CloseResources and ValidateSearch come from NpgsqlBaseRepository.
    /// The two injected services are the only instance fields, so no per-call data is kept between
    /// method calls.
    /// </summary>
    public class DeviceRepository : NpgsqlBaseRepository, IDeviceRepository
    {
        /// <summary>
        /// Debug logger for the entry, argument, exit and return traces in every method; it never
        /// changes a result.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Supplies the localized unit words "Days", "Hours", "Minutes" and "Seconds" that the two
        /// report methods append to the elapsed-time text.
        /// </summary>
        private readonly IStringLocalizer<ServiceResource> _localizer;
        public DeviceRepository(ILogger<DeviceRepository> logger, IStringLocalizer<ServiceResource> localizer) {
            _logger = logger;
            _localizer = localizer;
        }
        /// <summary>
        /// Opens a new connection, starts a transaction on it and returns only the transaction. The
        /// caller reaches the connection through tran.Connection and passes it to the overloads
        /// that take a connection. The caller then commits or rolls back and finally calls
        /// CloseConnection, because nothing in this method closes the connection.
        /// </summary>
        public NpgsqlTransaction OpenConnection()
        {
            try
            {
                // The same "WorkFlow" connection string is used by every method, so all of them
                // work against one database.
                var conn = new NpgsqlConnection(GetConnectionString("WorkFlow"));
                conn.Open();
                return conn.BeginTransaction();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Close database.
        /// </summary>
        /// <param name="tran">Transaction.</param>
        public void CloseConnection(ref NpgsqlTransaction tran)
        {
            // Closes the transaction's connection only when one is present and not already closed.
            // It neither commits nor rolls back, so Commit must be called before this for the
            // shared writes to be kept.
            if (tran.Connection != null && tran.Connection.State != ConnectionState.Closed)
                tran.Connection.Close();
        }
        /// <summary>
        /// Write a device.
        /// </summary>
        /// <param name="device"></param>
        /// <returns>See Device class.</returns>
        public Device Create(Device device)
        {
            // Standalone insert: it opens its own connection without a transaction, so the row is
            // committed by itself and cannot be rolled back together with other writes.
            _logger.LogDebug("enter in: Device Create(Device device)");
            _logger.LogDebug("device: [{0}]", device);
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        // The INSERT and the SELECT are sent as one command text in a single round
                        // trip. The INSERT returns no rows, so the value ExecuteScalar reads comes
                        // from the SELECT.
                        StringBuilder sqlCommand = new StringBuilder("INSERT INTO public.\"Device\" (");
                        sqlCommand.AppendLine($"   \"Code\"         ");
                        sqlCommand.AppendLine($"   ,\"DeviceModelId\"  ");
                        sqlCommand.AppendLine($"   ,\"PropertyId\") ");
                        sqlCommand.AppendLine($"VALUES (@Code, @DeviceModelId, @PropertyId); ");
                        // lastval() returns the value most recently taken from any sequence in
                        // this session, and it is stored below as the new device Id.
                        sqlCommand.AppendLine($"SELECT lastval(); ");
                        cmd.CommandText = sqlCommand.ToString();
                        // Codes are stored upper-cased, so "ab-12" becomes "AB-12". GetAllByCode
                        // upper-cases its argument itself, but GetIdByCode compares exactly, so
                        // its callers must pass the upper-cased form. A null Code, DeviceModel or
                        // Property throws before any SQL runs.
                        cmd.Parameters.AddWithValue("Code", device.Code.ToUpper());
                        cmd.Parameters.AddWithValue("DeviceModelId", device.DeviceModel.Id);
                        cmd.Parameters.AddWithValue("PropertyId", device.Property.Id);

                        // The (long) cast needs the scalar to be a boxed Int64, which lastval()
                        // yields as a bigint. The caller's own device object receives the Id and
                        // is the object returned.
                        device.Id = (long)cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException pe)
                {
                    // Only errors reported by the server, such as a constraint violation, are
                    // wrapped. Connection failures and null arguments propagate as they are.
                    throw new RepositoryException("Erro ao tentar criar o Device", pe);
                }
                finally
                {
                    // Runs whether the insert succeeded or threw, before the using block disposes
                    // the connection.
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: Device Create(Device device)");
            _logger.LogDebug("return: [{0}]", device);
            return device;

        }

        /// <summary>
        /// Transactional insert: it runs on the caller's open connection, such as tran.Connection
        /// from OpenConnection, and neither opens nor closes it. The row is therefore kept or
        /// discarded by the caller's commit or rollback. The SQL and parameter binding are the same
        /// as in the standalone Create, so a change to one should be made in the other as well.
        /// </summary>
        public Device Create(Device device, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: Device Create(Device device, NpgsqlConnection conn)");
            _logger.LogDebug("device: [{0}]", device);
            _logger.LogDebug("conn: [{0}]", conn);
            try
            {
                using (NpgsqlCommand cmd = conn.CreateCommand())
                {
                    StringBuilder sqlCommand = new StringBuilder("INSERT INTO public.\"Device\" (");
                    sqlCommand.AppendLine($"   \"Code\"         ");
                    sqlCommand.AppendLine($"   ,\"DeviceModelId\"  ");
                    sqlCommand.AppendLine($"   ,\"PropertyId\") ");
                    sqlCommand.AppendLine($"VALUES (@Code, @DeviceModelId, @PropertyId); ");
                    sqlCommand.AppendLine($"SELECT lastval(); ");
                    cmd.CommandText = sqlCommand.ToString();
                    cmd.Parameters.AddWithValue("Code", device.Code.ToUpper());
                    cmd.Parameters.AddWithValue("DeviceModelId", device.DeviceModel.Id);
                    cmd.Parameters.AddWithValue("PropertyId", device.Property.Id);

                    device.Id = (long)cmd.ExecuteScalar();
                }
            }
            catch (PostgresException pe)
            {
                // There is no finally here, unlike the standalone overload, because the connection
                // belongs to the caller and must stay open for its later commands.
                throw new RepositoryException("Erro ao tentar criar o Device", pe);
            }
            _logger.LogDebug("exit: Device Create(Device device, NpgsqlConnection conn)");
            _logger.LogDebug("return: [{0}]", device);
            return device;
        }

        /// <summary>
        /// Changes only Code and DeviceModelId and stamps "Updated" with the server's now().
        /// PropertyId, Active and CreationDate are left as they are, so this cannot move a device
        /// to another property or reactivate it. It runs on the caller's connection, like the
        /// transactional Create.
        /// </summary>
        public Device Update(Device device, NpgsqlConnection conn)
        {
            _logger.LogDebug("enter in: Device Update(Device device, NpgsqlConnection conn)");
            _logger.LogDebug("device: [{0}]", device);
            _logger.LogDebug("conn: [{0}]", conn);
            try
            {
                using (NpgsqlCommand cmd = conn.CreateCommand())
                {
                    StringBuilder sqlCommand = new StringBuilder("UPDATE public.\"Device\" SET ");
                    sqlCommand.AppendLine($"   \"Code\" = @Code ");
                    sqlCommand.AppendLine($"	,\"DeviceModelId\" = @DeviceModelId ");
                    // In PostgreSQL now() is the start time of the current transaction, so every
                    // update made within one OpenConnection transaction receives the same
                    // timestamp.
                    sqlCommand.AppendLine($"	,\"Updated\" = now() ");
                    sqlCommand.AppendLine($"WHERE \"Id\" = @Id");

                    cmd.CommandText = sqlCommand.ToString();
                    cmd.Parameters.AddWithValue("Id", device.Id);
                    // Code is upper-cased exactly as on insert, so stored codes stay uniformly
                    // upper case for the case-sensitive lookups.
                    cmd.Parameters.AddWithValue("Code", device.Code.ToUpper());
                    cmd.Parameters.AddWithValue("DeviceModelId", device.DeviceModel.Id);

                    // ExecuteScalar only runs the statement. An Id that matches no row raises no
                    // error, and the object is still returned as if it had been updated.
                    cmd.ExecuteScalar();
                }
            }
            catch (PostgresException pe)
            {
                throw new RepositoryException("Erro ao tentar atualizar o Device", pe);
            }
            _logger.LogDebug("exit: Device Update(Device device, NpgsqlConnection conn)");
            _logger.LogDebug("return: [{0}]", device);
            return device;
        }

        /// <summary>
        /// Standalone counterpart of the Update above with the same SQL. It runs on its own
        /// connection and is committed by itself.
        /// </summary>
        public Device Update(Device device)
        {
            _logger.LogDebug("enter in: Device Update(Device device)");
            _logger.LogDebug("device: [{0}]", device);
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sqlCommand = new StringBuilder("UPDATE public.\"Device\" SET ");
                        sqlCommand.AppendLine($"   \"Code\" = @Code ");
                        sqlCommand.AppendLine($"	,\"DeviceModelId\" = @DeviceModelId ");
                        sqlCommand.AppendLine($"	,\"Updated\" = now() ");
                        sqlCommand.AppendLine($"WHERE \"Id\" = @Id");

                        cmd.CommandText = sqlCommand.ToString();
                        cmd.Parameters.AddWithValue("Id", device.Id);
                        cmd.Parameters.AddWithValue("Code", device.Code.ToUpper());
                        cmd.Parameters.AddWithValue("DeviceModelId", device.DeviceModel.Id);

                        cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao tentar atualizar o Device", pe);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: Device Update(Device device)");
            _logger.LogDebug("return: [{0}]", device);
            return device;
        }

        /// <summary>
        /// Soft delete: the row stays in the table with "Active" set to FALSE. GetById,
        /// GetAll(propertyId), GetAllByCode and both reports still return it, while List,
        /// GetIdByCode and the active-only queries no longer do. Deleting an unknown id changes
        /// nothing and raises no error.
        /// </summary>
        public void Delete(long id)
        {
            _logger.LogDebug("enter in: void Delete(long id)");
            _logger.LogDebug("id: [{0}]", id);
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sqlCommand = new StringBuilder("UPDATE public.\"Device\" SET ");
                        sqlCommand.AppendLine($"\"Active\" = FALSE WHERE \"Id\" = @Id");
                        cmd.CommandText = sqlCommand.ToString();
                        cmd.Parameters.AddWithValue("Id", id);
                        cmd.ExecuteScalar();
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao tentar deletar Device", pe);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: void Delete(long id)");
        }

        /// <summary>
        /// Loads one device by Id regardless of its Active flag and returns null when no row
        /// matches. Property and DeviceModel are filled with their Id only, so any other fields of
        /// those objects must be loaded separately.
        /// </summary>
        public Device GetById(long Id)
        {
            _logger.LogDebug("enter in: Device GetById(long Id)");
            _logger.LogDebug("propertyId: [{0}]", Id);
            Device device = null;
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sqlCommand = new StringBuilder("SELECT ");
                        sqlCommand.AppendLine($"    d.\"PropertyId\" ");
                        sqlCommand.AppendLine($"	,d.\"Code\" ");
                        sqlCommand.AppendLine($"	,d.\"DeviceModelId\" ");
                        sqlCommand.AppendLine($"	,d.\"CreationDate\" ");
                        sqlCommand.AppendLine($"	,d.\"Updated\" ");
                        sqlCommand.AppendLine($"FROM public.\"Device\" d ");
                        sqlCommand.AppendLine($"WHERE d.\"Id\" = @Id ");

                        cmd.CommandText = sqlCommand.ToString();
                        cmd.Parameters.AddWithValue("Id", Id);

                        var dr = cmd.ExecuteReader();

                        // Only the first row is read. CreationDate must be non-null, because a
                        // DBNull turns into an empty string and DateTime.Parse throws on it.
                        if (dr.Read())
                        {
                            device = new Device
                            {
                                Code = dr["Code"].ToString(),
                                Id = Id,
                                CreatedDate = DateTime.Parse(dr["CreationDate"].ToString()),
                                Property = new Property
                                {
                                    Id = long.Parse(dr["PropertyId"].ToString())
                                },
                                DeviceModel = new DeviceModel()
                                {
                                    Id = long.Parse(dr["DeviceModelId"].ToString())
                                }
                            };

                            // A NULL "Updated" (set by Update, never by Create) becomes an empty
                            // string through ToString, so UpdateDate keeps its default instead of
                            // failing in DateTime.Parse. Dates go through text, so parsing relies
                            // on the current culture reading back the format that ToString
                            // produced.
                            if (!string.IsNullOrEmpty(dr["Updated"].ToString())) { device.UpdateDate = DateTime.Parse(dr["Updated"].ToString()); }

                        }
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao obter Device", pe);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: Device GetById(long Id)");
            _logger.LogDebug("return: [{0}]", device);
            return device;
        }

        /// <summary>
        /// Lists every device of a property ordered by Code, inactive ones included. Each carries
        /// Id, Code and the two dates, but no model or property objects.
        /// </summary>
        public ICollection<Device> GetAll(long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Device> GetAll(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<Device> devices = new List<Device>();
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sqlCommand = new StringBuilder("SELECT ");
                        sqlCommand.AppendLine($"   d.\"Id\" ");
                        sqlCommand.AppendLine($"	,d.\"Code\" ");
                        sqlCommand.AppendLine($"	,d.\"CreationDate\" ");
                        sqlCommand.AppendLine($"	,d.\"Updated\" ");
                        sqlCommand.AppendLine($"FROM public.\"Device\" d ");
                        sqlCommand.AppendLine($"WHERE d.\"PropertyId\" = @PropertyId ");
                        sqlCommand.AppendLine($"ORDER BY d.\"Code\" ASC ");

                        cmd.CommandText = sqlCommand.ToString();
                        cmd.Parameters.AddWithValue("propertyId", propertyId);

                        NpgsqlDataReader dr = cmd.ExecuteReader();

                        Device device = null;

                        // A new Device is created for each row, so every list entry is a separate
                        // object even though one variable is reused.
                        while (dr.Read())
                        {
                            device = new Device
                            {
                                Code = dr["Code"].ToString(),
                                Id = Convert.ToInt64(dr["Id"].ToString()),
                                CreatedDate = DateTime.Parse(dr["CreationDate"].ToString())
                            };
                            if (!string.IsNullOrEmpty(dr["Updated"].ToString())) { device.UpdateDate = DateTime.Parse(dr["Updated"].ToString()); }
                            devices.Add(device);
                        }
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao tentar listar Device", pe);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: ICollection<Device> GetAll(long propertyId)");
            _logger.LogDebug("return: [{0}]", devices);
            return devices;
        }

        /// <summary>
        /// Prefix search on Code within one property, inactive devices included. The argument is
        /// upper-cased and given a trailing %, so "ab" becomes "AB%" and matches "AB01" and "AB-7"
        /// but not "XAB". An empty code yields "%" and returns the whole property, and a null code
        /// throws before the query runs.
        /// </summary>
        public ICollection<Device> GetAllByCode(string code, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Device> GetAllByCode(string code, long propertyId)");
            _logger.LogDebug("code: [{0}]", code);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<Device> devices = new List<Device>();
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sqlCommand = new StringBuilder("SELECT ");
                        sqlCommand.AppendLine($"   d.\"Id\" ");
                        sqlCommand.AppendLine($"	,d.\"Code\" ");
                        sqlCommand.AppendLine($"	,d.\"CreationDate\" ");
                        sqlCommand.AppendLine($"	,d.\"Updated\" ");
                        sqlCommand.AppendLine($"FROM public.\"Device\" d ");
                        sqlCommand.AppendLine($"WHERE d.\"PropertyId\" = @PropertyId ");
                        // LIKE is case-sensitive in PostgreSQL, so this relies on codes being
                        // stored upper case, as Create and Update do.
                        sqlCommand.AppendLine($"AND d.\"Code\" LIKE @codePattern ");
                        sqlCommand.AppendLine($"ORDER BY d.\"Code\" ASC ");

                        cmd.CommandText = sqlCommand.ToString();
                        cmd.Parameters.AddWithValue("propertyId", propertyId);
                        cmd.Parameters.AddWithValue("codePattern", code.ToUpper() + "%");

                        NpgsqlDataReader dr = cmd.ExecuteReader();
                        Device device = null;
                        while (dr.Read())
                        {
                            device = new Device()
                            {
                                Code = dr["Code"].ToString(),
                                Id = !string.IsNullOrEmpty(dr["Id"].ToString()) ? Convert.ToInt64(dr["Id"].ToString()) : 0,
                                CreatedDate = DateTime.Parse(dr["CreationDate"].ToString())
                            };
                            if (!string.IsNullOrEmpty(dr["Updated"].ToString())) { device.UpdateDate = DateTime.Parse(dr["Updated"].ToString()); }
                            devices.Add(device);
                        }
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao tentar listar Device", pe);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: ICollection<Device> GetAll(long propertyId)");
            _logger.LogDebug("return: [{0}]", devices);
            return devices;
        }
        /// <summary>
        /// Returns one page of active devices of a property, ordered by Code. Each device carries
        /// its model name and, in Count, the total number of matches before paging, so the caller
        /// can compute the number of pages. limit and offset are row counts, not page numbers:
        /// limit 10 with offset 20 gives rows 21 to 30.
        /// </summary>
        public ICollection<Device> List(string search, int limit, long offset, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Device> List(string search, int limit, long offset)");
            _logger.LogDebug("search: [{0}]", search);
            _logger.LogDebug("limit: [{0}]", limit);
            _logger.LogDebug("offset: [{0}]", offset);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<Device> devices = new List<Device>();
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        // Inside the CTE, ROW_NUMBER numbers every matching device by Code, so
                        // Number runs from 1 to N in the same order the page is cut from.
                        StringBuilder sqlCommand = new StringBuilder("WITH CTE AS ( ");
                        sqlCommand.AppendLine($"SELECT d.\"Id\"  ");
                        sqlCommand.AppendLine($"       ,d.\"Code\"  ");
                        sqlCommand.AppendLine($"       ,dm.\"Name\"  ");
                        sqlCommand.AppendLine($"       ,ROW_NUMBER() OVER(ORDER BY d.\"Code\" ASC) AS Number ");
                        sqlCommand.AppendLine($"FROM public.\"Device\" d ");
                        // The LEFT JOIN keeps devices whose model row is missing; for those
                        // devices Name reads as an empty string.
                        sqlCommand.AppendLine($"LEFT JOIN public.\"DeviceModel\" dm ");
                        sqlCommand.AppendLine($"   ON d.\"DeviceModelId\" = dm.\"Id\"  ");
                        // Inactive devices are excluded here, unlike in GetAll(propertyId).
                        sqlCommand.AppendLine($"WHERE d.\"PropertyId\" = @PropertyId AND d.\"Active\" = TRUE ");
                        // When search is empty the clause is left out, and every active device of
                        // the property matches.
                        if (!string.IsNullOrEmpty(search))
                        {
                            // Both sides are lowered, so the match ignores case. The text is
                            // wrapped as %text% after it passes through ValidateSearch, so a
                            // search that stays "b1" matches both "AB12" and "B1".
                            sqlCommand.AppendLine($"AND LOWER(\"Code\") LIKE LOWER(@search) ");
                        }
                        sqlCommand.AppendLine($"ORDER BY \"Code\" ) ");
                        sqlCommand.AppendLine($"SELECT * FROM CTE, ");
                        // The one-row subquery takes the highest Number, which equals the number
                        // of rows in the CTE, and the comma cross-joins it onto every row. For 25
                        // matches with limit 10 and offset 20, the page holds rows 21 to 25 and
                        // each carries TotalRows 25. When nothing matches, the cross join is
                        // empty, so the list is empty and no total is reported.
                        sqlCommand.AppendLine($"(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        sqlCommand.AppendLine($"ORDER BY Number ASC ");
                        sqlCommand.AppendLine($"LIMIT @limit OFFSET @offset ");

                        cmd.CommandText = sqlCommand.ToString();
                        cmd.Parameters.AddWithValue("limit", limit);
                        cmd.Parameters.AddWithValue("offset", offset);
                        cmd.Parameters.AddWithValue("search", string.Format("%{0}%", ValidateSearch(search)));
                        cmd.Parameters.AddWithValue("PropertyId", propertyId);

                        NpgsqlDataReader dr = cmd.ExecuteReader();
                        Device device = null;
                        while (dr.Read())
                        {
                            // The same total is copied into every device of the page. DeviceModel
                            // carries only Name, with no Id.
                            device = new Device()
                            {
                                Id = !string.IsNullOrEmpty(dr["Id"].ToString()) ? Convert.ToInt64(dr["Id"].ToString()) : 0,
                                Code = dr["Code"].ToString(),
                                Count = Convert.ToInt64(dr["TotalRows"].ToString()),
                                DeviceModel = new DeviceModel() {  Name = dr["Name"].ToString()}
                            };
                            devices.Add(device);
                        }
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao tentar listar Device", pe);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: ICollection<Pelage> List(string search, int limit, long offset)");
            _logger.LogDebug("return: [{0}]", devices);
            return devices;
        }
        /// <summary>
        /// Lists Id and Code of a property's devices, either all of them or only the active ones
        /// depending on OnlyActives. No ORDER BY is given, so the rows come in whatever order
        /// PostgreSQL returns them.
        /// </summary>
        public ICollection<Device> GetAll(bool OnlyActives, long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Device> GetAll(bool OnlyActives, long propertyId)");
            _logger.LogDebug("OnlyActives: [{0}]", OnlyActives);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<Device> devices = new List<Device>();
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sqlCommand = new StringBuilder("SELECT  ");
                        sqlCommand.AppendLine($"	d.\"Id\" ");
                        sqlCommand.AppendLine($"  ,d.\"Code\" ");
                        sqlCommand.AppendLine($"FROM public.\"Device\" d ");
                        sqlCommand.AppendLine($"WHERE d.\"PropertyId\" = @propertyId ");
                        if (OnlyActives)
                        {
                            sqlCommand.AppendLine($"AND d.\"Active\" = true  ");
                        }
                        cmd.Parameters.AddWithValue("propertyId", propertyId);
                        cmd.CommandText = sqlCommand.ToString();

                        NpgsqlDataReader dr = cmd.ExecuteReader();
                        Device device = null;
                        while (dr.Read())
                        {
                            // An empty Code is stored as null rather than "", and an empty Id
                            // becomes 0.
                            device = new Device()
                            {
                                Id = !string.IsNullOrEmpty(dr["Id"].ToString()) ? Convert.ToInt64(dr["Id"].ToString()) : 0,
                                Code = !string.IsNullOrEmpty(dr["Code"].ToString()) ? dr["Code"].ToString() : null
                            };
                            devices.Add(device);
                        }
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao tentar listar os devices da propriedade.", pe);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: ICollection<Device> GetAll(bool OnlyActives, long propertyId)");
            _logger.LogDebug("return: [{0}]", devices);
            return devices;
        }
        /// <summary>
        /// Lists active devices of a property, with the id of a linked Animal row in AnimalId.
        /// Because of the LEFT JOIN, a device without an animal still appears with AnimalId 0. A
        /// device referenced by several animals appears once per animal, so Ids can repeat in the
        /// result.
        /// </summary>
        public ICollection<Device> GetAllWithAnimalAssociated(long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Device> GetAllWithAnimalAssociated(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<Device> devices = new List<Device>();
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sqlCommand = new StringBuilder("SELECT ");
                        sqlCommand.AppendLine($"	d.\"Id\" ");
                        sqlCommand.AppendLine($"  ,d.\"Code\" ");
                        sqlCommand.AppendLine($"  ,a.\"Id\" AS AnimalId ");
                        sqlCommand.AppendLine($"FROM public.\"Device\" d ");
                        sqlCommand.AppendLine($"LEFT JOIN public.\"Animal\" a ");
                        sqlCommand.AppendLine($"   ON d.\"Id\" = a.\"DeviceId\"  ");
                        sqlCommand.AppendLine($"WHERE  d.\"PropertyId\" = @propertyId ");
                        sqlCommand.AppendLine($"AND d.\"Active\" = true  ");
                        cmd.Parameters.AddWithValue("propertyId", propertyId);
                        cmd.CommandText = sqlCommand.ToString();

                        NpgsqlDataReader dr = cmd.ExecuteReader();
                        Device device = null;
                        while (dr.Read())
                        {
                            device = new Device()
                            {
                                Id = !string.IsNullOrEmpty(dr["Id"].ToString()) ? Convert.ToInt64(dr["Id"].ToString()) : 0,
                                Code = !string.IsNullOrEmpty(dr["Code"].ToString()) ? dr["Code"].ToString() : null,
                                AnimalId = !string.IsNullOrEmpty(dr["AnimalId"].ToString()) ? Convert.ToInt64(dr["AnimalId"].ToString()) : 0
                            };
                            devices.Add(device);
                        }
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao tentar listar os devices da propriedade.", pe);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: ICollection<Device> GetAllWithAnimalAssociated(long propertyId)");
            _logger.LogDebug("return: [{0}]", devices);
            return devices;
        }
        /// <summary>
        /// Lists the active devices of a property, each once. The LEFT JOIN to "Trajectory" keeps
        /// devices that have no trajectory. DISTINCT on Id and Code collapses the repeats that
        /// several trajectories per device would produce, so the result holds the same devices as
        /// GetAll(true, propertyId).
        /// </summary>
        public ICollection<Device> GetAllWithTrajectoryAssociated(long propertyId)
        {
            _logger.LogDebug("enter in: ICollection<Device> GetAllWithTrajectoryAssociated(long propertyId)");
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            ICollection<Device> devices = new List<Device>();
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sqlCommand = new StringBuilder("SELECT DISTINCT ");
                        sqlCommand.AppendLine($"	d.\"Id\" ");
                        sqlCommand.AppendLine($"  ,d.\"Code\" ");
                        sqlCommand.AppendLine($"FROM public.\"Device\" d ");
                        sqlCommand.AppendLine($"LEFT JOIN public.\"Trajectory\" t ");
                        sqlCommand.AppendLine($"   ON d.\"Id\" = t.\"DeviceId\"  ");
                        sqlCommand.AppendLine($"WHERE  d.\"PropertyId\" = @propertyId ");
                        sqlCommand.AppendLine($"AND d.\"Active\" = true  ");
                        cmd.Parameters.AddWithValue("propertyId", propertyId);
                        cmd.CommandText = sqlCommand.ToString();

                        NpgsqlDataReader dr = cmd.ExecuteReader();
                        Device device = null;
                        while (dr.Read())
                        {
                            device = new Device()
                            {
                                Id = !string.IsNullOrEmpty(dr["Id"].ToString()) ? Convert.ToInt64(dr["Id"].ToString()) : 0,
                                Code = !string.IsNullOrEmpty(dr["Code"].ToString()) ? dr["Code"].ToString() : null
                            };
                            devices.Add(device);
                        }
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao tentar listar os devices da propriedade com trajetórias associadas.", pe);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: ICollection<Device> GetAllWithTrajectoryAssociated(long propertyId)");
            _logger.LogDebug("return: [{0}]", devices);
            return devices;
        }
        /// <summary>
        /// Finds the id of an active device by exact Code across all properties and returns 0 when
        /// none matches. The comparison is case-sensitive and the argument is not upper-cased here,
        /// so "ab01" does not find a device stored as "AB01".
        /// </summary>
        public long GetIdByCode(string code)
        {
            _logger.LogDebug("enter in: long GetIdByCode(string code)");
            _logger.LogDebug("code: [{0}]", code);
            long id = 0;
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sqlCommand = new StringBuilder("SELECT ");
                        sqlCommand.AppendLine($"   d.\"Id\" ");
                        sqlCommand.AppendLine($"FROM public.\"Device\" d ");
                        sqlCommand.AppendLine($"WHERE d.\"Code\" = @Code AND d.\"Active\" = true ");

                        cmd.CommandText = sqlCommand.ToString();
                        cmd.Parameters.AddWithValue("Code", code);

                        NpgsqlDataReader dr = cmd.ExecuteReader();

                        // If several active devices in different properties share the code,
                        // whichever row PostgreSQL returns first supplies the id.
                        if (dr.Read())
                        {
                            id = !string.IsNullOrEmpty(dr["Id"].ToString()) ? Convert.ToInt64(dr["Id"].ToString()) : 0;
                        }

                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao verificar existência do id de um dispositivo.", pe);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: long GetIdByCode(string code)");
            _logger.LogDebug("return: [{0}]", id);
            return id;
        }
        /// <summary>
        /// This method gives the informations to the main report of devices.
        /// </summary>
        /// <param name="filter">Filter of devices idenfied by User.</param>
        /// <param name="lenght">for pagination the lenght of itens is nencessary.</param>
        /// <param name="start">for pagination the start of itens is nencessary.</param>
        /// <param name="propertyId">Identify property.</param>
        /// <returns>List of deviceRelatoryDTO with the informations about it.</returns>
        public ICollection<DeviceReportDTO> Report(DeviceFilterReport filter, int lenght, long start, long propertyId, int offsetUTC)
        {
            // For each device of the property, the report gives the latest event time, the
            // position and battery level at that event, and the linked animal. It also gives a
            // localized time-without-data text and a highlight flag. lenght is the page size,
            // start is the number of rows skipped, and offsetUTC selects the zone in which "now"
            // is taken. The inner joins drop devices that have no trajectory, no animal or no
            // geolocation.
            _logger.LogDebug("enter in: ICollection<Device> Report(DeviceFilterReport filter, int lenght, long start, long propertyId, int offsetUTC)");
            _logger.LogDebug("filter: [{0}]", filter);
            _logger.LogDebug("lenght: [{0}]", lenght);
            _logger.LogDebug("start: [{0}]", start);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("offsetUTC: [{0}]", offsetUTC);
            ICollection<DeviceReportDTO> devices = new List<DeviceReportDTO>();
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        StringBuilder sqlCommand = new StringBuilder("WITH CTE AS ( ");
                        // DISTINCT ON (d."Id") keeps one row per device: the first one in the
                        // d."Id" ordering at the end of the CTE. When a device has several
                        // matching trajectory, animal or geolocation rows, that ordering does not
                        // fix which of them is kept.
                        sqlCommand.AppendLine($"SELECT DISTINCT ON (d.\"Id\") ");
                        sqlCommand.AppendLine($"   d.\"Id\" ");
                        sqlCommand.AppendLine($"	,d.\"Code\" AS DeviceCode ");
                        sqlCommand.AppendLine($"	,tg.datetimeevent  ");
                        sqlCommand.AppendLine($"	,a.\"NickName\" ");
                        sqlCommand.AppendLine($"	,a.\"Code\" ");
                        sqlCommand.AppendLine($"	,ge.\"Coordinate\" ");
                        sqlCommand.AppendLine($"	,ge.\"BatteryPercentage\" ");
                        sqlCommand.AppendLine($"   ,ROW_NUMBER() OVER(ORDER BY d.\"Id\" ASC) AS Number ");
                        sqlCommand.AppendLine($"FROM public.\"Device\" d ");
                        sqlCommand.AppendLine($"JOIN public.\"Trajectory\" t ");
                        sqlCommand.AppendLine($"   ON d.\"Id\" = t.\"DeviceId\"  ");
                        sqlCommand.AppendLine($"JOIN public.\"Animal\" a ");
                        sqlCommand.AppendLine($"   ON a.\"Id\" = t.\"AnimalId\" ");
                        // The tg subquery takes, for each device, the latest DateTimeEvent across
                        // all geolocations of all its trajectories.
                        sqlCommand.AppendLine($"JOIN( ");
                        sqlCommand.AppendLine($"  SELECT ");
                        sqlCommand.AppendLine($"       tr.\"DeviceId\" ");
                        sqlCommand.AppendLine($"       ,max(g.\"DateTimeEvent\") AS datetimeevent ");
                        sqlCommand.AppendLine($"FROM public.\"Geolocation\" g ");
                        sqlCommand.AppendLine($"JOIN public.\"Trajectory\" tr  ");
                        sqlCommand.AppendLine($"   ON g.\"TrajectoryId\" = tr.\"Id\" ");
                        sqlCommand.AppendLine($"GROUP BY tr.\"DeviceId\" ");
                        sqlCommand.AppendLine($"ORDER BY datetimeevent DESC ");
                        sqlCommand.AppendLine($") tg ON tg.\"DeviceId\" = d.\"Id\" ");
                        // Joining back on that timestamp and on t."Id" selects the geolocation row
                        // of the latest event within the trajectory that recorded it, which
                        // supplies Coordinate and BatteryPercentage. Rows for the device's other
                        // trajectories find no match and drop out.
                        sqlCommand.AppendLine($"JOIN public.\"Geolocation\" ge ");
                        sqlCommand.AppendLine($"   ON tg.datetimeevent = ge.\"DateTimeEvent\" ");
                        sqlCommand.AppendLine($"   AND ge.\"TrajectoryId\" = t.\"Id\" ");
                        sqlCommand.AppendLine($"WHERE d.\"PropertyId\" = @PropertyId ");
                        // PeriodOption 2 keeps only devices whose latest event falls between
                        // StartDate and EndDate, both ends included; any other value applies no
                        // date filter. The two parameters are bound only in this branch because
                        // the clause exists only here.
                        if (filter.PeriodOption == 2)
                        {
                            sqlCommand.AppendLine($"AND tg.datetimeevent BETWEEN  @dateStart AND @dateEnd ");
                            cmd.Parameters.AddWithValue("dateStart", filter.StartDate);
                            cmd.Parameters.AddWithValue("dateEnd", filter.EndDate);
                        }
                        sqlCommand.AppendLine($"ORDER BY d.\"Id\" ASC ");
                        sqlCommand.AppendLine($") ");

                        // Same paging pattern as List: every row carries the highest Number as
                        // TotalRows, and @limit and @offset cut the page.
                        sqlCommand.AppendLine($"SELECT * FROM CTE, ");
                        sqlCommand.AppendLine($"(SELECT Number AS TotalRows FROM CTE ORDER BY Number DESC LIMIT 1) AS TotalRows ");
                        sqlCommand.AppendLine($"ORDER BY Number ASC ");
                        sqlCommand.AppendLine($"LIMIT @limit OFFSET @offset ");

                        cmd.CommandText = sqlCommand.ToString();
                        cmd.Parameters.AddWithValue("PropertyId", propertyId);
                        // lenght and start are bound as the SQL limit and offset, so lenght 10
                        // with start 30 returns rows 31 to 40.
                        cmd.Parameters.AddWithValue("limit", lenght);
                        cmd.Parameters.AddWithValue("offset", start);

                        NpgsqlDataReader dr = cmd.ExecuteReader();

                        DeviceReportDTO deviceRelatory = null;

                        // "Now" is converted once before the loop with
                        // DateTimeUtil.ConvertToTimezone and offsetUTC, so every row is measured
                        // against the same instant. Stored event times are subtracted from it
                        // unchanged, so they are taken to be in that same zone.
                        DateTime brDateTime = DateTimeUtil.ConvertToTimezone(DateTime.Now, (Int16)offsetUTC);
                        TimeSpan timeSpan = TimeSpan.Zero;
                        while (dr.Read())
                        {
                            deviceRelatory = new DeviceReportDTO
                            {
                                Device = new Device
                                {
                                    Id = !string.IsNullOrEmpty(dr["Id"].ToString()) ? Convert.ToInt64(dr["Id"].ToString()) : 0,
                                    Code = !string.IsNullOrEmpty(dr["DeviceCode"].ToString()) ? dr["DeviceCode"].ToString() : null
                                },
                                LastDataReceived = dr["datetimeevent"] != DBNull.Value ? Convert.ToDateTime(dr["datetimeevent"]) : (DateTime?)null,
                                Coordinate = new Point(dr["Coordinate"].ToString()),
                                AnimalName = !string.IsNullOrEmpty(dr["NickName"].ToString()) ? dr["NickName"].ToString() : null
                            };
                            // When the column is NULL, BatteryPercentage is left unassigned.
                            // Otherwise it is parsed from text as a double, so a value such as
                            // 87.5 keeps its fraction.
                            if (!string.IsNullOrEmpty(dr["BatteryPercentage"].ToString()))
                            {
                                deviceRelatory.BatteryPercentage = Convert.ToDouble(dr["BatteryPercentage"].ToString());
                            }
                            // Name and code are joined as "NickName - Code", so "Mimosa" and "A12"
                            // give "Mimosa - A12". With no nickname only the code remains. With a
                            // nickname but no code the text ends in " - ", because appending null
                            // adds nothing.
                            if (!string.IsNullOrEmpty(deviceRelatory.AnimalName)) { deviceRelatory.AnimalName += " - "; }
                            deviceRelatory.AnimalName += !string.IsNullOrEmpty(dr["Code"].ToString()) ? dr["Code"].ToString() : null;
                            // Count is the TotalRows value from the cross join, repeated on every
                            // row of the page.
                            deviceRelatory.Count = Convert.ToInt64(dr["TotalRows"].ToString());

                            // The flag is reset for each row and can only be raised in the days
                            // branch below.
                            deviceRelatory.ChangeColor = false;
                            // The .Value access relies on datetimeevent being non-null. The
                            // equality join on ge."DateTimeEvent" ensures this, since a NULL never
                            // compares equal.
                            timeSpan = brDateTime.Subtract(deviceRelatory.LastDataReceived.Value);
                            // Only the largest nonzero unit is shown. Two days and 5 hours reads
                            // "2" plus the localized "Days", 3 hours and 40 minutes reads "3" plus
                            // "Hours", and 45 seconds reads "45" plus "Seconds". An event later
                            // than "now" gives negative components and falls through to the
                            // seconds branch.
                            if (timeSpan.Days > 0)
                            {
                                deviceRelatory.TimeWithoutData = timeSpan.Days.ToString() + " " + _localizer["Days"];

                                // Highlighting is decided only in the days branch, so with
                                // InactiveDays 0 a device silent for less than a day is still not
                                // highlighted. With InactiveDays 3, a device silent for 3 days and
                                // 1 hour is highlighted, but one silent for 2 days and 23 hours is
                                // not.
                                if (filter.HighlightInactiveDevices && timeSpan.Days >= filter.InactiveDays)
                                    deviceRelatory.ChangeColor = true;

                            }
                            else if (timeSpan.Hours > 0)
                            {
                                deviceRelatory.TimeWithoutData = timeSpan.Hours.ToString() + " " + _localizer["Hours"];
                            }
                            else if (timeSpan.Minutes > 0) { deviceRelatory.TimeWithoutData = timeSpan.Minutes.ToString() + " " + _localizer["Minutes"]; }
                            else { deviceRelatory.TimeWithoutData = timeSpan.Seconds.ToString() + " " + _localizer["Seconds"]; }
                            devices.Add(deviceRelatory);
                        }
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao tentar listar devices para relatório.", pe);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: ICollection<Device> Report(int lenght, long start, long propertyId, int offsetUTC)");
            _logger.LogDebug("return: [{0}]", devices);
            return devices;
        }

        /// <summary>
        /// Unpaged variant of Report that uses the same latest-geolocation query and period filter
        /// but has no TotalRows wrapper. Every matching device is returned, and Count is never set.
        /// offsetUTC arrives as Int16 here, so no narrowing cast is needed.
        /// </summary>
        public ICollection<DeviceReportDTO> SimplifiedReport(DeviceFilterReport filter, long propertyId, Int16 offsetUTC)
        {
            _logger.LogDebug("enter in: ICollection<DeviceReportDTO> SimplifiedReport(DeviceFilterReport filter, long propertyId, Int16 offsetUTC)");
            _logger.LogDebug("filter: [{0}]", filter);
            _logger.LogDebug("propertyId: [{0}]", propertyId);
            _logger.LogDebug("offsetUTC: [{0}]", offsetUTC);
            ICollection<DeviceReportDTO> devices = new List<DeviceReportDTO>();
            using (NpgsqlConnection conn = new NpgsqlConnection(GetConnectionString("WorkFlow")))
            {
                try
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        // The query has no CTE, LIMIT or OFFSET, so the result size grows with the
                        // number of devices in the property.
                        StringBuilder sqlCommand = new StringBuilder();
                        sqlCommand.AppendLine($"SELECT DISTINCT ON (d.\"Id\") ");
                        sqlCommand.AppendLine($"		d.\"Id\" ");
                        sqlCommand.AppendLine($"	   ,d.\"Code\" AS DeviceCode ");
                        sqlCommand.AppendLine($"	   ,tg.datetimeevent  ");
                        sqlCommand.AppendLine($"	   ,a.\"NickName\" ");
                        sqlCommand.AppendLine($"	   ,a.\"Code\" ");
                        sqlCommand.AppendLine($"	   ,ge.\"Coordinate\" ");
                        sqlCommand.AppendLine($"	   ,ge.\"BatteryPercentage\" ");
                        sqlCommand.AppendLine($"      ,ROW_NUMBER() OVER(ORDER BY d.\"Id\" ASC) AS Number ");
                        sqlCommand.AppendLine($"FROM public.\"Device\" d ");
                        sqlCommand.AppendLine($"JOIN public.\"Trajectory\" t ");
                        sqlCommand.AppendLine($"   ON d.\"Id\" = t.\"DeviceId\"  ");
                        sqlCommand.AppendLine($"JOIN public.\"Animal\" a ");
                        sqlCommand.AppendLine($"   ON a.\"Id\" = t.\"AnimalId\" ");
                        sqlCommand.AppendLine($"JOIN( ");
                        sqlCommand.AppendLine($"  SELECT ");
                        sqlCommand.AppendLine($"        tr.\"DeviceId\" ");
                        sqlCommand.AppendLine($"       ,max(g.\"DateTimeEvent\") AS datetimeevent ");
                        sqlCommand.AppendLine($"FROM public.\"Geolocation\" g ");
                        sqlCommand.AppendLine($"JOIN public.\"Trajectory\" tr  ");
                        sqlCommand.AppendLine($"   ON g.\"TrajectoryId\" = tr.\"Id\" ");
                        sqlCommand.AppendLine($"GROUP BY tr.\"DeviceId\" ");
                        sqlCommand.AppendLine($"ORDER BY datetimeevent DESC ");
                        sqlCommand.AppendLine($") tg ON tg.\"DeviceId\" = d.\"Id\" ");
                        sqlCommand.AppendLine($"JOIN public.\"Geolocation\" ge ");
                        sqlCommand.AppendLine($"   ON tg.datetimeevent = ge.\"DateTimeEvent\" ");
                        sqlCommand.AppendLine($"   AND ge.\"TrajectoryId\" = t.\"Id\" ");
                        sqlCommand.AppendLine($"LEFT JOIN public.\"Environment\" e  ");
                        sqlCommand.AppendLine($"   ON ge.\"EnvironmentId\" = e.\"Id\" ");
                        sqlCommand.AppendLine($"WHERE d.\"PropertyId\" = @PropertyId ");

                        // Same rule as Report: only PeriodOption 2 adds the inclusive date range
                        // on the latest event.
                        if (filter.PeriodOption == 2)
                        {
                            sqlCommand.AppendLine($"AND tg.datetimeevent BETWEEN  @dateStart AND @dateEnd ");
                            cmd.Parameters.AddWithValue("dateStart", filter.StartDate);
                            cmd.Parameters.AddWithValue("dateEnd", filter.EndDate);
                        }
                        sqlCommand.AppendLine($"ORDER BY d.\"Id\" ASC ");

                        cmd.CommandText = sqlCommand.ToString();
                        cmd.Parameters.AddWithValue("PropertyId", propertyId);
                        NpgsqlDataReader dr = cmd.ExecuteReader();

                        DeviceReportDTO deviceRelatory = null;

                        // As in Report, "now" is converted once, and every row's elapsed time is
                        // measured against it.
                        DateTime brDateTime = DateTimeUtil.ConvertToTimezone(DateTime.Now, offsetUTC);
                        TimeSpan timeSpan = TimeSpan.Zero;

                        while (dr.Read())
                        {
                            // Battery defaults to 0 when NULL, and otherwise it is parsed with
                            // Convert.ToInt16. The column text must therefore be a whole number in
                            // range; a value with a fraction makes the conversion throw.
                            deviceRelatory = new DeviceReportDTO
                            {
                                Device = new Device
                                {
                                    Id = !string.IsNullOrEmpty(dr["Id"].ToString()) ? Convert.ToInt64(dr["Id"].ToString()) : 0,
                                    Code = !string.IsNullOrEmpty(dr["DeviceCode"].ToString()) ? dr["DeviceCode"].ToString() : null
                                },
                                LastDataReceived = dr["datetimeevent"] != DBNull.Value ? Convert.ToDateTime(dr["datetimeevent"]) : (DateTime?)null,
                                BatteryPercentage = !string.IsNullOrEmpty(dr["BatteryPercentage"].ToString()) ? Convert.ToInt16(dr["BatteryPercentage"].ToString()) : 0,
                                Coordinate = new Point(dr["Coordinate"].ToString()),
                                AnimalName = !string.IsNullOrEmpty(dr["NickName"].ToString()) ? dr["NickName"].ToString() : null
                            };

                            // Same "NickName - Code" joining as in Report, with the same trailing
                            // " - " when the code is empty.
                            if (!string.IsNullOrEmpty(deviceRelatory.AnimalName)) deviceRelatory.AnimalName += " - ";

                            deviceRelatory.AnimalName += !string.IsNullOrEmpty(dr["Code"].ToString()) ? dr["Code"].ToString() : null;

                            deviceRelatory.ChangeColor = false;
                            // As in Report, the .Value access relies on the equality join, which
                            // keeps datetimeevent non-null.
                            timeSpan = brDateTime.Subtract(deviceRelatory.LastDataReceived.Value);
                            // Same elapsed-time wording and days-only highlight rule as in Report;
                            // keep the two copies in step when changing either.
                            if (timeSpan.Days > 0)
                            {
                                deviceRelatory.TimeWithoutData = timeSpan.Days.ToString() + " " + _localizer["Days"];

                                if (filter.HighlightInactiveDevices && timeSpan.Days >= filter.InactiveDays)
                                    deviceRelatory.ChangeColor = true;

                            }
                            else if (timeSpan.Hours > 0)
                            {
                                deviceRelatory.TimeWithoutData = timeSpan.Hours.ToString() + " " + _localizer["Hours"];
                            }
                            else if (timeSpan.Minutes > 0) { deviceRelatory.TimeWithoutData = timeSpan.Minutes.ToString() + " " + _localizer["Minutes"]; }
                            else { deviceRelatory.TimeWithoutData = timeSpan.Seconds.ToString() + " " + _localizer["Seconds"]; }
                            devices.Add(deviceRelatory);
                        }
                    }
                }
                catch (PostgresException pe)
                {
                    throw new RepositoryException("Erro ao tentar listar devices para relatório.", pe);
                }
                finally
                {
                    CloseResources(conn);
                }
            }
            _logger.LogDebug("exit: ICollection<DeviceReportDTO> SimplifiedReport(DeviceFilterReport filter, long propertyId, Int16 offsetUTC)");
            _logger.LogDebug("return: [{0}]", devices);
            return devices;
        }
    }
}
