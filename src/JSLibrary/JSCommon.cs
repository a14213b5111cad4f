/*
 * Builds SQL Server connections from the Server, Database, UserID and Password appSettings, and
 * runs one-off commands. Each SQL helper opens its own connection and disposes it before
 * returning, so no connection stays open between calls. AddParameters is shared with DBCollection,
 * so named values reach commands the same way in both.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace JSLibrary
{
    /// <summary>Connections to the application database, built from appSettings.</summary>
    public static class JSCommon
    {
        public static string GetSQLConnectionString()
        {
            var settings = ConfigurationManager.AppSettings;
            // Only these four keys go into the connection string; every other option keeps the
            // builder's default.
            return new SqlConnectionStringBuilder
            {
                DataSource = settings["Server"],
                InitialCatalog = settings["Database"],
                UserID = settings["UserID"],
                Password = settings["Password"]
            }.ConnectionString;
        }

        public static SqlConnection GetSQLConnection()
        {
            // The connection is returned closed; the caller opens it and owns its disposal.
            return new SqlConnection(GetSQLConnectionString());
        }

        /// <summary>Adds the named values (null as DBNull) to the command's parameters.</summary>
        public static SqlCommand AddParameters(SqlCommand Command, IDictionary<string, object> Parameters)
        {
            // A null dictionary adds nothing. AddWithValue infers each SQL type from the value's
            // CLR type. Null has to become DBNull, because a parameter whose Value is null counts
            // as not supplied.
            foreach (var p in Parameters ?? new Dictionary<string, object>())
                Command.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
            return Command;
        }

        public static class SQL
        {
            public static void Execute(string SQL)
            {
                using (var conn = GetSQLConnection())
                {
                    conn.Open();
                    new SqlCommand(SQL, conn) { CommandTimeout = JSUtility.SQL_COMMAND_TIMEOUT }.ExecuteNonQuery();
                }
            }

            public static object ExecuteScalar(string SQL)
            {
                using (var conn = GetSQLConnection())
                {
                    conn.Open();
                    // ExecuteScalar gives the first column of the first row: null when there are
                    // no rows, DBNull when that value is NULL.
                    return new SqlCommand(SQL, conn) { CommandTimeout = JSUtility.SQL_COMMAND_TIMEOUT }.ExecuteScalar();
                }
            }

            /// <summary>The columns of a query's result (ColumnName, DataType, ...), one row each.</summary>
            public static DataTable GetSQLSchema(string SQL, bool SchemaOnly = false, IDictionary<string, object> Parameters = null)
            {
                using (var conn = GetSQLConnection())
                {
                    conn.Open();
                    // With SchemaOnly the query only describes its columns and produces no rows.
                    // Otherwise it runs, and the reader is closed once the schema has been read.
                    using (var reader = AddParameters(new SqlCommand(SQL, conn), Parameters).ExecuteReader(SchemaOnly ? CommandBehavior.SchemaOnly : CommandBehavior.Default))
                        return reader.GetSchemaTable();
                }
            }
        }
    }
}
