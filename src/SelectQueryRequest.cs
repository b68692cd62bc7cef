/*
 * Holds the pieces of a stored or ad hoc SQL query, namely pre, select, post and save text, along
 * with a DataContext set through SetDb, and reports the SQL Server release of the target database.
 * The version is read from a new connection when ConnectionString is set, otherwise from the
 * DataContext's own connection, so on that path SetDb must have been called first.
 */
using RalbeTor.DataAccess.Extensions;
using RalbeTor.Core.Extensions;
using System;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Data;

namespace RalbeTor.DataSource
{
    public class SelectQueryRequest : SelectQueryOptions
    {
        public bool IsStoredQuery { get; set; }
        public string PreQuery { get; set; }
        public string SelectQuery { get; set; }
        public string PostQuery { get; set; }
        /// <summary>
        /// Internal, so only this assembly reads it; outside code assigns it through SetDb.
        /// </summary>
        internal DataContext Db { get; set; }
        public string SaveQuery { get; set; }

        public void SetDb(DataContext db)
        {
            Db = db;
        }

        /// <summary>
        /// Maps the server's major version to its release year: a version "14.00.1000" splits to
        /// "14", which gives 2017. A major version outside 8 to 14 leaves the result at 0.
        /// </summary>
        public int GetServerVersion()
        {
            int serverVersion = 0;
            string version = string.Empty;
            string[] versionParts;

            if (!string.IsNullOrWhiteSpace(ConnectionString))
            {
                using (SqlConnection scon = new SqlConnection(ConnectionString))
                {
                    scon.Open();
                    version = scon.ServerVersion;
                    scon.Close();
                }
            }
            else
            {
                // The context's connection is opened only if it was closed, and closed again only
                // in that case, so a connection the caller already had open stays open.
                var isDbConnClose = false;
                var dbConn = Db.Database.GetDbConnection();
                if (dbConn.State == ConnectionState.Closed)
                {
                    isDbConnClose = true;
                    dbConn.Open();
                }
                version = dbConn.ServerVersion;
                if (isDbConnClose)
                    dbConn.Close();
            }
            versionParts = version.Split('.');
            if (versionParts.Length > 0)
            {
                int versionPart = versionParts[0].As<int>();
                switch (versionPart)
                {
                    case 8:
                        serverVersion = 2000;
                        break;
                    case 9:
                        serverVersion = 2005;
                        break;
                    case 10:
                        serverVersion = 2008;
                        break;
                    case 11:
                        serverVersion = 2012;
                        break;
                    case 12:
                        serverVersion = 2014;
                        break;
                    case 13:
                        serverVersion = 2016;
                        break;
                    case 14:
                        serverVersion = 2017;
                        break;
                }
            }
            return serverVersion;
        }
    }
}
