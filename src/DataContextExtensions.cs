/*
 * Reads the first result set of a raw SQL batch into a DataTable. The public extension chooses the
 * connection, and on the context's own connection it reuses the current transaction. The private
 * overload builds the command, binds the parameters and copies the rows. A connection is closed
 * only by the code that opened it.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using RalbeTor.DataSource;

namespace RalbeTor.DataAccess.Extensions
{
    public static class DataContextExtensions
    {
        /// <summary>
        /// Runs the SQL with the options' parameters and returns the first result set as a table,
        /// or null when the batch returns none. A ConnectionString in the options opens a
        /// SqlConnection of its own; otherwise the context's connection is used, opened only if it
        /// was closed and then closed again.
        /// </summary>
        public static DataTable SelectQuery(this DataContext db, string sql, SelectQueryOptions options)
        {
            // A connection string of only whitespace counts as none.
            if (!string.IsNullOrWhiteSpace(options.ConnectionString))
            {
                // The using disposes this connection on return. That is safe because the table
                // already holds copied values. The context's transaction belongs to another
                // connection, so none is passed.
                using (var connection = new SqlConnection(options.ConnectionString))
                {
                    connection.Open();
                    return SelectQuery(connection, null, sql, options);
                }
            }

            var dbConnection = db.Database.GetDbConnection();
            // The flag records whether this method opened the connection. An already open
            // connection, such as the in-memory one in Program, must stay open, or its data would
            // be lost.
            var isClosed = dbConnection.State == ConnectionState.Closed;
            if (isClosed)
            {
                dbConnection.Open();
            }
            try
            {
                // A provider such as SqlClient refuses a command on a connection with a pending
                // local transaction unless the command is enlisted in it. CurrentTransaction is
                // null when there is none.
                return SelectQuery(dbConnection, db.Database.CurrentTransaction?.GetDbTransaction(), sql, options);
            }
            finally
            {
                // In finally, so a connection opened here is closed even when the query throws.
                if (isClosed)
                {
                    dbConnection.Close();
                }
            }
        }

        private static DataTable SelectQuery(DbConnection connection, DbTransaction transaction, string sql, SelectQueryOptions options)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                if (transaction != null)
                {
                    command.Transaction = transaction;
                }
                foreach (var item in options.Parameters)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = item.Name;
                    // Providers need DBNull.Value to send SQL NULL; a plain null Value would not
                    // be sent as NULL.
                    parameter.Value = item.Value ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
                using (var reader = command.ExecuteReader())
                {
                    // Result sets with no columns are skipped, so a batch whose first statement
                    // returns no rows still yields the table of a later SELECT.
                    do
                    {
                        if (reader.FieldCount > 0)
                        {
                            var table = new DataTable();
                            for (var i = 0; i < reader.FieldCount; i++)
                            {
                                // Column types come from the reader. A result set that repeats a
                                // column name makes Columns.Add throw DuplicateNameException.
                                table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                            }
                            while (reader.Read())
                            {
                                var values = new object[reader.FieldCount];
                                reader.GetValues(values);
                                table.Rows.Add(values);
                            }
                            // Only the first result set that has columns is read; any later ones
                            // are left unread.
                            return table;
                        }
                    }
                    while (reader.NextResult());
                }
            }
            // Reached only when no result set had columns.
            return null;
        }
    }
}
