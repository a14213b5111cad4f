/*
 * Runs SQL against the application database and turns the results into ExpandoObjects keyed by
 * column name, with DBNull as null, or into lists of them, typed lists or JSON. Instance methods
 * open their own connection through JSCommon and dispose it before returning. The static methods
 * use the connection the caller passes in. ToDynamicObject holds the rule for several result sets:
 * the first set's column names label the later sets in order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;
using System.Linq;
using Newtonsoft.Json;

namespace JSLibrary
{
    /// <summary>
    /// Reads query results as ExpandoObjects, lists of them, tables or JSON. A procedure that returns
    /// several result sets names them with the columns of its first set; "_" is the object itself.
    /// </summary>
    public class DBCollection : IDisposable
    {
        /// <summary>
        /// Parameters are added by name through JSCommon.AddParameters, and dates are written in
        /// JSUtility.DATEFORMAT.
        /// </summary>
        public string ToJson(string SQL, IDictionary<string, object> Parameters = null)
        {
            return JsonConvert.SerializeObject(GetDynamicObjectList(getDataTable(SQL, Parameters)), Formatting.None,
                new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, DateFormatString = JSUtility.DATEFORMAT });
        }

        public dynamic GetDynamicObject(string SQL, bool IsNullWhenEmpty = false)
        {
            using (SqlConnection conn = JSCommon.GetSQLConnection())
            {
                conn.Open();
                // All result sets are read into the DataSet before the connection is disposed, so
                // the returned object does not depend on the connection.
                return ToDynamicObject(GetDataSet(conn, SQL), IsNullWhenEmpty);
            }
        }

        public static dynamic _GetDynamicObject(SqlConnection conn, string SQL)
        {
            return ToDynamicObject(GetDataSet(conn, SQL), false);
        }

        public List<dynamic> GetDynamicCollections(string SQL)
        {
            return GetDynamicObjectList(getDataTable(SQL)).ToList();
        }

        public List<T> GetCollection<T>(string SQL) where T : new()
        {
            var list = new List<T>();
            foreach (DataRow row in getDataTable(SQL).Rows)
            {
                var item = new T();
                // A property is set only where a column of the same name exists and is not DBNull;
                // other properties keep what new T() gave them. The value is assigned as is, so
                // its CLR type must fit the property's type.
                foreach (var property in typeof(T).GetProperties())
                    if (row.Table.Columns.Contains(property.Name) && row[property.Name] != DBNull.Value)
                        property.SetValue(item, row[property.Name]);
                list.Add(item);
            }
            return list;
        }

        public DataTable getDataTable(string SQL, IDictionary<string, object> Parameters = null)
        {
            using (SqlConnection conn = JSCommon.GetSQLConnection())
            {
                conn.Open();
                return GetDataTable(SQL, conn, null, Parameters);
            }
        }

        public static DataTable GetDataTable(string SQL, SqlConnection conn, SqlTransaction tran, IDictionary<string, object> Parameters = null)
        {
            var table = new DataTable();
            new SqlDataAdapter(JSCommon.AddParameters(new SqlCommand(SQL, conn, tran) { CommandTimeout = JSUtility.SQL_COMMAND_TIMEOUT }, Parameters)).Fill(table);
            return table;
        }

        public static DataSet GetDataSet(SqlConnection conn, string SQL)
        {
            var set = new DataSet();
            new SqlDataAdapter(new SqlCommand(SQL, conn) { CommandTimeout = JSUtility.SQL_COMMAND_TIMEOUT }).Fill(set);
            return set;
        }

        public static List<object> GetDynamicObjectList(DataTable Table, bool IsNullWhenEmpty = false)
        {
            // When IsNullWhenEmpty is false, an empty table gives an empty list, not null.
            if (IsNullWhenEmpty && Table.Rows.Count == 0) return null;
            return Table.Rows.Cast<DataRow>().Select(r => (object)ToExpando(r)).ToList();
        }

        internal static dynamic ToDynamicObject(DataSet Set, bool IsNullWhenEmpty)
        {
            if (Set.Tables.Count < 2)
            {
                // With one result set or none, the answer is the first row of the first set, or an
                // empty object (or null) when there is no row.
                if (Set.Tables.Count == 0 || Set.Tables[0].Rows.Count == 0)
                    return IsNullWhenEmpty ? null : new ExpandoObject();
                return ToExpando(Set.Tables[0].Rows[0]);
            }
            IDictionary<string, object> obj = null;
            var names = Set.Tables[0].Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            var lists = new Dictionary<string, object>();
            // Example: if set 1 has the columns _ and Lines, set 2's first row becomes the object
            // itself and set 3 becomes its Lines list. Names beyond the sets present, and sets
            // beyond the names, are skipped.
            for (int i = 0; i < names.Count && i + 1 < Set.Tables.Count; i++)
            {
                DataTable table = Set.Tables[i + 1];
                if (names[i] == "_")
                    obj = table.Rows.Count > 0 ? ToExpando(table.Rows[0]) : null;
                else
                    lists[names[i]] = GetDynamicObjectList(table);
            }
            if (obj == null)
            {
                // The answer is null only when IsNullWhenEmpty is set and a "_" column was named
                // but no row filled it; otherwise the lists are attached to an empty object.
                if (IsNullWhenEmpty && names.Contains("_")) return null;
                obj = new ExpandoObject();
            }
            // A list whose name matches a column of the "_" row replaces that column's value.
            foreach (var list in lists) obj[list.Key] = list.Value;
            return obj;
        }

        private static IDictionary<string, object> ToExpando(DataRow Row)
        {
            IDictionary<string, object> obj = new ExpandoObject();
            foreach (DataColumn column in Row.Table.Columns)
                obj[column.ColumnName] = Row[column] == DBNull.Value ? null : Row[column];
            return obj;
        }

        public void Dispose()
        {
        }
    }
}
