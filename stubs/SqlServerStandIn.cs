// A stand-in for SQL Server, which no machine here has: an SQLite connection that reports a SQL
// Server version and rewrites the three T-SQL forms that the library writes and SQLite lacks.
// SQLite runs everything else as it is. It is not SQL Server and gives no canned rows.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace RalbeTor.SqlServerStandIn
{
    /// <summary>
    /// Hand it to EF Core's UseSqlite, so that the context's connection is this stand-in.
    /// </summary>
    public class SqlServerStandInConnection : SqliteConnection
    {
        private readonly string serverVersion;

        public SqlServerStandInConnection(string connectionString, string serverVersion) : base(connectionString)
        {
            this.serverVersion = serverVersion;
        }

        public override string ServerVersion => serverVersion;

        public override SqliteCommand CreateCommand()
        {
            return new SqlServerStandInCommand { Connection = this, Transaction = Transaction };
        }
    }

    /// <summary>
    /// A command whose text is rewritten as it is set: a string '+' joined to a '%' literal
    /// becomes '||', OFFSET n ROWS FETCH NEXT m ROWS ONLY becomes LIMIT m OFFSET n, and a bare
    /// OFFSET n ROWS becomes LIMIT -1 OFFSET n.
    /// </summary>
    public class SqlServerStandInCommand : SqliteCommand
    {
        public override string CommandText
        {
            get => base.CommandText;
            set => base.CommandText = Rewrite(value);
        }

        private static string Rewrite(string sql)
        {
            if (sql == null)
            {
                return null;
            }
            sql = Regex.Replace(sql, @"'%'\s*\+", "'%' ||");
            sql = Regex.Replace(sql, @"\+\s*'%'", "|| '%'");
            sql = Regex.Replace(sql, @"\bOFFSET\s+(\d+)\s+ROWS\s+FETCH\s+NEXT\s+(\d+)\s+ROWS\s+ONLY\b", "LIMIT $2 OFFSET $1", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\bOFFSET\s+(\d+)\s+ROWS\b", "LIMIT -1 OFFSET $1", RegexOptions.IgnoreCase);
        }
    }
}
