/*
 * Calls stored procedures with values taken from a JSON object. It looks up the procedure's
 * parameters in sys.parameters and fills each one from the JSON key of the same name without "@".
 * It builds DataTables for table-valued parameters, and reads the result sets through
 * DBCollection.ToDynamicObject. GetTypeByID gives the CLR type for each table-type column. Each
 * call opens a fresh connection, and GetProcedureParameters opens one more.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace JSLibrary
{
    public static class JSUtility
    {
        /// <summary>
        /// DBCollection and JsonHelper use this as Json.NET's DateFormatString, so dates go out
        /// without a time zone or fractional seconds.
        /// </summary>
        public const string DATEFORMAT = "yyyy-MM-ddTHH:mm:ss";
        /// <summary>
        /// This is in seconds, as SqlCommand.CommandTimeout expects.
        /// </summary>
        public const int SQL_COMMAND_TIMEOUT = 300;

        /// <summary>
        /// Runs a stored procedure with parameters taken from the JSON Params (keys without "@"), the
        /// way JsAppController.getSQLParams builds them; with IsReturn, answers its result sets as one
        /// object by the program's naming convention. A database error keeps its number (51000 → 601).
        /// </summary>
        public static dynamic _ExecSQLProc(dynamic CurrentUser, string SQL, string Params, bool IsReturn = true, int ID_CurrentObject = -1)
        {
            // A missing Params, or the text "null", means no values; any other text must be a JSON
            // object, or JObject.Parse throws outside the try block.
            JObject json = Params != null && Params != "null" ? JObject.Parse(Params) : new JObject();
            using (SqlConnection conn = JSCommon.GetSQLConnection())
            {
                try
                {
                    conn.Open();
                    var cmd = new SqlCommand(SQL, conn) { CommandType = CommandType.StoredProcedure, CommandTimeout = SQL_COMMAND_TIMEOUT };
                    // Parameters are added in declaration order. Precedence for each one: a table
                    // type always gets a table (empty when there is no array); then @ID_Session
                    // comes from the current user; then @ID comes from ID_CurrentObject when the
                    // JSON lacks it; otherwise a non-null JSON scalar is used. Anything else,
                    // arrays and objects included, stays DBNull.
                    foreach (dynamic param in GetProcedureParameters(SQL))
                    {
                        string name = param.Name;
                        JToken value = json[name.Replace("@", "")];
                        var par = new SqlParameter { ParameterName = name, Value = DBNull.Value };
                        if (param.system_type_id == 243)
                        {
                            par.SqlDbType = SqlDbType.Structured;
                            par.Value = ToTable((string)param.TypeParameters, value as JArray);
                        }
                        else if (name == "@ID_Session" && CurrentUser != null)
                            par.Value = CurrentUser.ID_Session;
                        else if (name == "@ID" && value == null)
                            par.Value = ID_CurrentObject;
                        else if (value is JValue && ((JValue)value).Value != null)
                            par.Value = ((JValue)value).Value;
                        cmd.Parameters.Add(par);
                    }
                    // Without IsReturn the result sets are never read, and the method gives null.
                    if (!IsReturn)
                    {
                        cmd.ExecuteNonQuery();
                        return null;
                    }
                    var set = new DataSet();
                    new SqlDataAdapter(cmd).Fill(set);
                    // IsNullWhenEmpty is false here, so a procedure that returns no rows gives an
                    // empty object.
                    return DBCollection.ToDynamicObject(set, false);
                }
                catch (SqlException ex)
                {
                    // Only SqlException is converted, and ex.Number is kept as ErrorNumber.
                    throw new JsAppException(ex.Message, ex.Number);
                }
            }
        }

        private static DataTable ToTable(string TypeParameters, JArray Rows)
        {
            var table = new DataTable();
            // Example: "Code$167,Qty$56" gives a string column Code (167 is not listed in
            // GetTypeByID) and an int column Qty.
            foreach (string column in TypeParameters.Split(','))
                table.Columns.Add(column.Split('$')[0].Trim(), GetTypeByID(int.Parse(column.Split('$')[1])));
            foreach (JToken item in Rows ?? new JArray())
            {
                DataRow row = table.NewRow();
                foreach (DataColumn column in table.Columns)
                {
                    // A JSON object fills the columns by name. Any other item, such as a bare
                    // number, fills every column with itself, which suits a one-column type.
                    JToken cell = item is JObject ? item[column.ColumnName] : item;
                    if (cell != null && cell.Type != JTokenType.Null)
                        row[column] = Convert.ChangeType(((JValue)cell).Value, column.DataType);
                }
                table.Rows.Add(row);
            }
            return table;
        }

        /// <summary>
        /// The parameters of a stored procedure in order: Name (with "@"), system_type_id, and for a
        /// table type TypeParameters as "column$typeId,...".
        /// </summary>
        public static List<Object> GetProcedureParameters(string ProcedureName)
        {
            // Only the last dotted part, with surrounding brackets trimmed, is matched; for
            // example, "[dbo].[pSave]" becomes pSave.
            string name = ProcedureName.Split('.').Last().Trim('[', ']', ' ');
            var list = new List<Object>();
            using (SqlConnection conn = JSCommon.GetSQLConnection())
            {
                conn.Open();
                var cmd = new SqlCommand("SELECT parameters.name AS Name, parameters.system_type_id, parameters.user_type_id FROM sys.parameters INNER JOIN sys.procedures ON parameters.object_id = procedures.object_id WHERE procedures.name = @Name ORDER BY parameters.parameter_id", conn);
                cmd.Parameters.AddWithValue("@Name", name);
                foreach (IDictionary<string, object> param in DBCollection.GetDynamicObjectList(Fill(cmd)))
                {
                    // A system_type_id of 243 is the table-type case. That type's columns are read
                    // in column order on the same open connection.
                    if (Convert.ToInt32(param["system_type_id"]) == 243)
                    {
                        var columns = new SqlCommand("SELECT columns.name, columns.system_type_id FROM sys.table_types INNER JOIN sys.columns ON columns.object_id = table_types.type_table_object_id WHERE table_types.user_type_id = @TypeID ORDER BY columns.column_id", conn);
                        columns.Parameters.AddWithValue("@TypeID", Convert.ToInt32(param["user_type_id"]));
                        // The text is stored on the same ExpandoObject, where _ExecSQLProc reads
                        // it as param.TypeParameters.
                        param["TypeParameters"] = string.Join(",", Fill(columns).Rows.Cast<DataRow>().Select(r => r["name"] + "$" + r["system_type_id"]));
                    }
                    list.Add(param);
                }
            }
            return list;
        }

        private static DataTable Fill(SqlCommand cmd)
        {
            var table = new DataTable();
            new SqlDataAdapter(cmd).Fill(table);
            return table;
        }

        /// <summary>The CLR type of a SQL Server system_type_id.</summary>
        public static Type GetTypeByID(int TypeID)
        {
            // Any id not listed gives string, so ToTable converts those cells to string.
            switch (TypeID)
            {
                case 48: case 52: case 56: return typeof(int);
                case 127: return typeof(long);
                case 104: return typeof(bool);
                case 106: case 108: case 60: case 122: return typeof(decimal);
                case 59: case 62: return typeof(double);
                case 40: case 42: case 43: case 58: case 61: return typeof(DateTime);
                case 36: return typeof(Guid);
                case 165: case 173: case 34: return typeof(byte[]);
                default: return typeof(string);
            }
        }
    }
}
