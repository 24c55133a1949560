/*
 * Stores and reads menu entries in the PostgreSQL "Menu" table, opening a new connection from the
 * "WorkFlow" connection string for every call and closing it through CloseResources in a finally
 * block. Create inserts a row and reads back its generated key, Update overwrites every editable
 * column by Id, and Delete only marks the row inactive. GetAll filters on that Active flag and
 * builds a two-level tree: entries without a father become dictionary keys, and the rest are
 * attached to their father's SubMenu list. Only PostgresException is wrapped in
 * RepositoryException; other exceptions pass through unchanged.
 */
using LorveNo.Domain.Exceptions;
using LorveNo.Domain.Models;
using LorveNo.Domain.Repository;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;

namespace LorveNo.Domain.Repository.Implementation
{
    public class MenuRepository : NpgsqlBaseRepository, IMenuRepository
    {
        private readonly ILogger _logger;
        private readonly IStringLocalizer<ServiceResource> _localizer;

        public MenuRepository(ILogger<MenuRepository> logger, IStringLocalizer<ServiceResource> localizer)
        {
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// Writes Menu as a new row, sets Menu.Id to the generated key and returns the same
        /// instance it was given. Menu must not be null, while MenuFather, Icon and Href may be
        /// null and are then stored as SQL NULL.
        /// </summary>
        public Menu Create(Menu Menu)
        {
            _logger.LogDebug("enter in: Menu Create(Menu Menu)");

            _logger.LogDebug("Menu: [{0}]", Menu);
            // Each call owns its connection; the using block disposes it even when the command or
            // CloseResources throws.
            using (var npgsqlConnection = new NpgsqlConnection(this.GetConnectionString("WorkFlow")))
            {
                try
                {
                    //abre a conexão
                    npgsqlConnection.Open();

                    //cria o comando SQL
                    using (var npgsqlCommand = npgsqlConnection.CreateCommand())
                    {
                        StringBuilder SQL = new StringBuilder();
                        SQL.AppendLine("INSERT INTO public.\"Menu\" ");
                        SQL.AppendLine("           (\"MenuFatherId\" ");
                        SQL.AppendLine("           ,\"Name\" ");
                        SQL.AppendLine("           ,\"I18n\" ");
                        SQL.AppendLine("           ,\"Icon\" ");
                        SQL.AppendLine("           ,\"Href\") ");
                        SQL.AppendLine("VALUES ");
                        SQL.AppendLine("           (@MenuFatherId ");
                        SQL.AppendLine("           ,@Name ");
                        SQL.AppendLine("           ,@I18n ");
                        SQL.AppendLine("           ,@Icon ");
                        SQL.AppendLine("           ,@Href); ");
                        // lastval() returns the latest sequence value produced in this session,
                        // here the key of the row inserted just above. It works only because both
                        // statements run on this one connection, and it yields a bigint, which is
                        // why the scalar is cast to long.
                        SQL.AppendLine("SELECT lastval(); ");
                        //aloca o comando SQL
                        npgsqlCommand.CommandText = SQL.ToString();

                        // A root entry has no father, so the column gets NULL; GetAll relies on
                        // that NULL to tell roots from sub-entries.
                        if (Menu.MenuFather != null)
                        {
                            npgsqlCommand.Parameters.AddWithValue("MenuFatherId", Menu.MenuFather.Id);
                        }
                        else
                        {
                            npgsqlCommand.Parameters.AddWithValue("MenuFatherId", DBNull.Value);
                        }

                        npgsqlCommand.Parameters.AddWithValue("Name", Menu.Name);
                        npgsqlCommand.Parameters.AddWithValue("I18n", Menu.I18n);
                        // The object cast lets ?? combine a string with DBNull.Value, so a null
                        // Icon or Href is sent as SQL NULL, while Name and I18n are passed as they
                        // are.
                        npgsqlCommand.Parameters.AddWithValue("Icon", (object)Menu.Icon ?? DBNull.Value);
                        npgsqlCommand.Parameters.AddWithValue("Href", (object)Menu.Href ?? DBNull.Value);

                        //executa o comando verificando se existe erro de comunicação.
                        Menu.Id = (long)npgsqlCommand.ExecuteScalar();
                    }
                }
                catch (PostgresException exception)
                {
                    // Only errors reported by the server are wrapped here; a
                    // NullReferenceException from a null Menu, for example, leaves the method
                    // unwrapped.
                    throw new RepositoryException("Erro ao tentar criar Tipo de Evento", exception);
                }
                finally
                {
                    //encerra a conexao com a base de dados
                    this.CloseResources(npgsqlConnection);
                }
            }


            _logger.LogDebug("exit: Menu Create(Menu Menu)");

            _logger.LogDebug("return: [{0}]", Menu);

            return Menu;
        }

        /// <summary>
        /// Overwrites all five editable columns of the row whose Id equals Menu.Id, so a field left
        /// null on Menu clears the stored value instead of keeping it. The number of matched rows
        /// is not checked, so an unknown Id changes nothing and the method still returns Menu
        /// normally.
        /// </summary>
        public Menu Update(Menu Menu)
        {
            _logger.LogDebug("enter in: Menu Update(Menu Menu)");

            _logger.LogDebug("Menu: [{0}]", Menu);

            using (var npgsqlConnection = new NpgsqlConnection(this.GetConnectionString("WorkFlow")))
            {
                try
                {
                    //abre a conexão
                    npgsqlConnection.Open();

                    //cria o comando SQL
                    using (var npgsqlCommand = npgsqlConnection.CreateCommand())
                    {
                        StringBuilder SQL = new StringBuilder();
                        SQL.AppendLine("UPDATE public.\"Menu\" SET ");
                        SQL.AppendLine("		\"MenuFatherId\" = @MenuFatherId ");
                        SQL.AppendLine("		,\"Name\" = @name ");
                        SQL.AppendLine("		,\"I18n\" = @I18n ");
                        SQL.AppendLine("		,\"Icon\" = @Icon ");
                        SQL.AppendLine("		,\"Href\" = @Href ");
                        SQL.AppendLine("WHERE \"Id\" = @id");

                        //aloca o comando SQL
                        npgsqlCommand.CommandText = SQL.ToString();

                        npgsqlCommand.Parameters.AddWithValue("id", Menu.Id);

                        if (Menu.MenuFather != null)
                        {
                            npgsqlCommand.Parameters.AddWithValue("MenuFatherId", Menu.MenuFather.Id);
                        }
                        else
                        {
                            npgsqlCommand.Parameters.AddWithValue("MenuFatherId", DBNull.Value);
                        }

                        npgsqlCommand.Parameters.AddWithValue("Name", Menu.Name);
                        npgsqlCommand.Parameters.AddWithValue("I18n", Menu.I18n);
                        npgsqlCommand.Parameters.AddWithValue("Icon", (object)Menu.Icon ?? DBNull.Value);
                        npgsqlCommand.Parameters.AddWithValue("Href", (object)Menu.Href ?? DBNull.Value);

                        //executa o comando verificando se existe erro de comunicação.
                        npgsqlCommand.ExecuteScalar();
                    }
                }
                catch (PostgresException exception)
                {
                    throw new RepositoryException("Erro ao tentar atualizar um Menu", exception);
                }
                finally
                {
                    //encerra a conexao com a base de dados
                    this.CloseResources(npgsqlConnection);
                }
            }

            _logger.LogDebug("exit: Menu Update(Menu Menu)");

            _logger.LogDebug("return: [{0}]", Menu);

            return Menu;
        }

        /// <summary>
        /// Soft delete: the row stays in the table with Active set to false, which drops it from
        /// GetAll. Sub-entries of a deactivated root keep Active true in the table, yet GetAll no
        /// longer returns them.
        /// </summary>
        public void Delete(long id)
        {
            _logger.LogDebug("enter in: void Delete(long id)");

            _logger.LogDebug("id: [{0}]", id);

            using (var npgsqlConnection = new NpgsqlConnection(this.GetConnectionString("WorkFlow")))
            {
                try
                {
                    //abre a conexão
                    npgsqlConnection.Open();

                    //cria o comando SQL
                    using (var npgsqlCommand = npgsqlConnection.CreateCommand())
                    {
                        StringBuilder SQL = new StringBuilder();
                        SQL.AppendLine("UPDATE public.\"Menu\" ");
                        SQL.AppendLine("		SET \"Active\" = false ");
                        SQL.AppendLine("WHERE \"Id\" = @id");

                        //aloca o comando SQL
                        npgsqlCommand.CommandText = SQL.ToString();

                        npgsqlCommand.Parameters.AddWithValue("Id", id);

                        //executa o comando verificando se existe erro de comunicação.
                        npgsqlCommand.ExecuteScalar();
                    }
                }
                catch (PostgresException exception)
                {
                    throw new RepositoryException("Erro ao tentar deletar Menu", exception);
                }
                finally
                {
                    //encerra a conexao com a base de dados
                    this.CloseResources(npgsqlConnection);
                }
            }


            _logger.LogDebug("exit: void Delete(long id)");
        }

        /// <summary>
        /// Returns the active root entries keyed by Id, each with a SubMenu list of its active
        /// direct children in ascending Id order. An empty table yields an empty dictionary, not
        /// null.
        /// </summary>
        public IDictionary<long, Menu> GetAll()
        {
            _logger.LogDebug("enter in: IDictionary<long, Menu> GetAll()");

            IDictionary<long, Menu> resultado = new Dictionary<long, Menu>();

            using (var npgsqlConnection = new NpgsqlConnection(this.GetConnectionString("WorkFlow")))
            {
                try
                {
                    //abre a conexão
                    npgsqlConnection.Open();

                    //cria o comando SQL
                    using (var npgsqlCommand = npgsqlConnection.CreateCommand())
                    {
                        StringBuilder SQL = new StringBuilder("SELECT ");
                        SQL.AppendLine("		m.\"Id\" ");
                        SQL.AppendLine("		,m.\"MenuFatherId\" ");
                        SQL.AppendLine("		,m.\"Name\" ");
                        SQL.AppendLine("		,m.\"I18n\" ");
                        SQL.AppendLine("		,m.\"Icon\" ");
                        SQL.AppendLine("		,m.\"Href\" ");
                        SQL.AppendLine("FROM public.\"Menu\" m ");
                        SQL.AppendLine("WHERE  m.\"Active\" = true ");
                        // PostgreSQL sorts NULLs first in a DESC order by default, so every root
                        // is read before any child and its key already exists when the children
                        // arrive. Example: rows (Id 1, father null), (2, 1), (3, null), (4, 1)
                        // come back as 1, 3, 2, 4, giving {1: SubMenu [2, 4], 3: SubMenu []}.
                        SQL.AppendLine("ORDER BY m.\"MenuFatherId\" DESC, ");
                        SQL.AppendLine("   m.\"Id\" ASC ");

                        //aloca o comando SQL
                        npgsqlCommand.CommandText = SQL.ToString();

                        NpgsqlDataReader reader = npgsqlCommand.ExecuteReader();

                        Menu auxMenu = null;

                        while (reader.Read())
                        {
                            // Each column is read through ToString, and DBNull.Value converts to
                            // an empty string. A NULL Id therefore becomes 0 and a NULL text
                            // column becomes null; a stored empty string also comes back as null.
                            auxMenu = new Menu
                            {
                                Id = string.IsNullOrEmpty(reader["Id"].ToString()) ? 0 : Convert.ToInt64(reader["Id"].ToString()),
                                Name = string.IsNullOrEmpty(reader["Name"].ToString()) ? null : reader["Name"].ToString(),
                                I18n = string.IsNullOrEmpty(reader["I18n"].ToString()) ? null : reader["I18n"].ToString(),
                                Icon = string.IsNullOrEmpty(reader["Icon"].ToString()) ? null : reader["Icon"].ToString(),
                                Href = string.IsNullOrEmpty(reader["Href"].ToString()) ? null : reader["Href"].ToString()
                            };


                            // The raw reader value is compared here, because a NULL column is
                            // returned as DBNull.Value rather than as null.
                            if (reader["MenuFatherId"] == DBNull.Value)
                            {
                                resultado.Add(auxMenu.Id, auxMenu);
                                // Every root gets an empty list up front, so children can be
                                // appended with Add and callers see an empty list, not null, for
                                // roots without children.
                                resultado[auxMenu.Id].SubMenu = new List<Menu>();
                            }
                            else
                            {
                                // A sub-entry whose father is inactive, missing, or itself a
                                // sub-entry has no key here and is left out of the result.
                                // Only one level of nesting can be returned.
                                if (resultado.TryGetValue(Convert.ToInt64(reader["MenuFatherId"]), out Menu father))
                                {
                                    // father is the same instance held in the dictionary, so
                                    // adding to its list updates the entry that is returned.
                                    father.SubMenu.Add(auxMenu);
                                }
                            }
                        }
                    }
                }
                catch (PostgresException exception)
                {
                    // As in the other methods, only PostgresException is turned into
                    // RepositoryException.
                    throw new RepositoryException("Erro ao tentar listar os menus", exception);
                }
                finally
                {
                    //encerra a conexao com a base de dados
                    this.CloseResources(npgsqlConnection);
                }
            }


            _logger.LogDebug("exit: new IDictionary<long, Menu> GetAll()");

            _logger.LogDebug("return: [{0}]", resultado);

            return resultado;
        }
    }
}
