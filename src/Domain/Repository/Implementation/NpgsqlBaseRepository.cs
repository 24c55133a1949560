/*
 * Holds the helpers the derived repositories build on: turning a connection name into a connection
 * string, closing a connection only while it is still open, preparing search text for a LIKE
 * pattern, and converting domain Polygon and Point models into Npgsql geometric types.
 * Repositories call GetConnectionString for each new connection and CloseResources in their
 * finally blocks.
 */
using LorveNo.Domain.Exceptions;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using LorveNo.Domain.Models;

namespace LorveNo.Domain.Repository.Implementation
{
    public abstract class NpgsqlBaseRepository
    {

        /// <summary>
        /// A null name throws RepositoryException; "WorkFlow" maps to the pooled local database
        /// string; any other name yields an empty string.
        /// </summary>
        public string GetConnectionString(string connectionString)
        {
            string connection = "";

            if (connectionString == null)
            {
                throw new RepositoryException("ConnectionString not found");
            }

            if (connectionString.Equals("WorkFlow"))
            {
                connection = "User ID=lorveno;Password=<DB_PASSWORD>;Host=localhost;Port=5432;Database=lorveno;Pooling=true;Minimum Pool Size=5;Maximum Pool Size=20;Connection Idle Lifetime=300;";
            }
            return connection;

        }

        public void CloseResources(NpgsqlConnection conn)
        {
            if (conn != null)
            {
                if (conn.State != System.Data.ConnectionState.Closed)
                {
                    conn.Close();
                }
            }
        }

        public String ValidateSearch(string search)
        {

            if (search != null) {
                search = search.Trim();
                // Doubling backslashes keeps them literal inside a LIKE pattern, where PostgreSQL
                // treats a backslash as the escape character; for example a\b becomes a\\b. Null
                // passes through untouched.
                search = search.Replace("\\", "\\\\");
            }

            return search;
        }

        public NpgsqlPolygon ParsePoligon(Polygon polygon)
        {
            ICollection<NpgsqlPoint> points = new List<NpgsqlPoint>();

            if (polygon.Points != null)
            {
                foreach (Point point in polygon.Points)
                {
                    points.Add(ParsePoint(point));
                }
            }
            return new NpgsqlPolygon(points.ToArray());
        }
        public NpgsqlPoint ParsePoint(Point point)
        {
            return new NpgsqlPoint(point.X, point.Y);
        }
    }
}
