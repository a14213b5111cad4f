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
            return new SqlConnection(GetSQLConnectionString());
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
                    return new SqlCommand(SQL, conn) { CommandTimeout = JSUtility.SQL_COMMAND_TIMEOUT }.ExecuteScalar();
                }
            }

            /// <summary>The columns of a query's result (ColumnName, DataType, ...), one row each.</summary>
            public static DataTable GetSQLSchema(string SQL, bool SchemaOnly = false)
            {
                using (var conn = GetSQLConnection())
                {
                    conn.Open();
                    using (var reader = new SqlCommand(SQL, conn).ExecuteReader(SchemaOnly ? CommandBehavior.SchemaOnly : CommandBehavior.Default))
                        return reader.GetSchemaTable();
                }
            }
        }
    }
}
