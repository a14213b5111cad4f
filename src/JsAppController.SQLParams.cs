/*
 * Builds the SqlParameter list for one stored procedure call from the procedure's parameter
 * metadata, a JSON argument string and the request body stream. Each metadata entry is matched to
 * a JSON property of the same name without the leading "@". Table-typed entries get a DataTable
 * filled either from comma-separated text in the stream or from a JSON array. Scalar entries get a
 * session value, a fixed value or a value typed from the JSON token. The returned list keeps the
 * metadata order.
 */
using System.Data;
using System.Web;
using System.Web.Mvc;
using JSLibrary;
using DevExpress.XtraReports.UI;
using System.Data.SqlClient;
using System;
using System.IO;
using DevExpress.XtraPrinting;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Linq;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {
        public List<SqlParameter> getSQLParams(String ProcedureName, string Params, Stream inputStream)
        {
            // Read only for @ID_Session, which takes CurrentUser.ID_Session.
            dynamic CurrentUser = Session["CurrentUser"];
            List<SqlParameter> SQLParams = new List<SqlParameter>();
            JObject Proc_Params = new JObject();
            List<Object> ProcedureParams = JSUtility.GetProcedureParameters(ProcedureName);

            // The literal text "null" counts as no arguments, so Proc_Params stays empty and every
            // later lookup returns null.
            if (Params != "null" && Params != null)
            {
                Proc_Params = JObject.Parse(Params);
            }

            foreach (dynamic param in ProcedureParams)
            {
                // Parameters whose system_type_id is 243 are sent as Structured table values; all
                // others take the scalar branch.
                if (param.system_type_id == 243)
                {
                    SqlParameter tblPar = new SqlParameter();
                    tblPar.SqlDbType = SqlDbType.Structured;
                    tblPar.ParameterName = param.Name;

                    if (Proc_Params[param.Name.Replace("@", "")] == null) // UploadExcel
                    {
                        DataTable tbl = new DataTable();
                        // TypeParameters is a comma list of "name$typeid" pairs; "Qty$N" adds a
                        // column "Qty" whose type comes from GetTypeByID(N), so a pair without "$"
                        // or with a non-numeric id makes the parse throw.
                        string[] typeParameters = ((string)param.TypeParameters).Split(',');
                        foreach (string tbParam in typeParameters.ToArray())
                        {
                            int typeID = int.Parse(tbParam.Split('$')[1]);
                            string columnName = tbParam.Split('$')[0];

                            tbl.Columns.Add(columnName.Trim(), JSUtility.GetTypeByID(typeID));
                        }

                        // Only reached when the JSON has no property for this table parameter, so
                        // the whole body is read as text.
                        StreamReader reader = new StreamReader(inputStream);
                        // The first line must be a header naming the columns; on an empty stream
                        // ReadLine returns null and Split throws.
                        var headerArray = reader.ReadLine().Split(',');

                        while (!reader.EndOfStream)
                        {
                            // Splits only on commas followed by an even number of double quotes up
                            // to the line's end, so `a,"b,c",d` gives three fields `a`, `"b,c"`
                            // and `d`, with the quotes kept.
                            var splitted_line = System.Text.RegularExpressions.Regex.Split(reader.ReadLine(), ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");

                            var newRow = tbl.NewRow();

                            foreach (DataColumn column in tbl.Columns)
                            {
                                for (int i = 0; i < headerArray.Length; i++)
                                {
                                    // Headers are matched to columns by position and
                                    // case-insensitively, so CSV column order need not follow the
                                    // table type's order, and headers with no matching column are
                                    // ignored.
                                    if (headerArray[i].ToString().ToUpper().Trim() == column.ColumnName.ToUpper())
                                    {
                                        // A field that fails to convert, or a line with fewer
                                        // fields than the header, leaves that cell at its default
                                        // and the row is still added.
                                        try
                                        {
                                            if (column.DataType == typeof(int))
                                            {
                                                newRow[column.ColumnName] = Convert.ToInt32(splitted_line[i]);
                                            }
                                            else if (column.DataType == typeof(bool))
                                            {
                                                newRow[column.ColumnName] = Convert.ToInt32(splitted_line[i]);

                                            }
                                            else if (column.DataType == typeof(float))
                                            {
                                                newRow[column.ColumnName] = Convert.ToDouble(splitted_line[i]);
                                            }
                                            else if (column.DataType == typeof(decimal))
                                            {
                                                // An empty decimal field is stored as 0.00 rather
                                                // than left empty.
                                                newRow[column.ColumnName] = Convert.ToDecimal(string.IsNullOrEmpty(splitted_line[i]) ? "0.00" : splitted_line[i]);
                                            }
                                            else if (column.DataType == typeof(DateTime))
                                            {
                                                newRow[column.ColumnName] = Convert.ToDateTime(splitted_line[i]);
                                            }
                                            else
                                            {
                                                newRow[column.ColumnName] = splitted_line[i];
                                            }
                                        }
                                        catch
                                        {

                                        }
                                        
                                    }
                                }

                            }
                            tbl.Rows.Add(newRow);
                        }
                        tblPar.Value = tbl;
                    }
                    else // UploadExcelFromObject 
                    {
                        // The JSON property must be an array; if it has no items, Value is never
                        // set on tblPar.
                        var items = ((JArray)Proc_Params[param.Name.Replace("@", "")]);
                        if (items.Count > 0) {

                            DataTable tblUpload = new DataTable();
                            foreach (string tbParam in ((string)param.TypeParameters).Split(','))
                            {
                                int type_SystemTypeID = int.Parse(tbParam.Split('$')[1]);
                                string column_Name = tbParam.Split('$')[0];

                                tblUpload.Columns.Add(column_Name, JSUtility.GetTypeByID(type_SystemTypeID));
                            }

                            foreach (var item in items)
                            {
                                var newRow = tblUpload.NewRow();

                                foreach (DataColumn column in tblUpload.Columns)
                                {
                                    // Only integer items fill the row, and each integer is written
                                    // into every column; any other item adds a row whose cells
                                    // keep their defaults.
                                    if (item.Type.ToString() == "Integer")
                                    {
                                        newRow[column.ColumnName] = (int)item;
                                    }
                                }
                                tblUpload.Rows.Add(newRow);
                            }

                            tblPar.Value = tblUpload;
                        }
                       
                    }

                    SQLParams.Add(tblPar);
                }
                else
                {
                    SqlParameter par = new SqlParameter();
                    par.ParameterName = param.Name;

                    // The JSON value for @ID_User is ignored; -1 is always sent.
                    if (param.Name.Equals("@ID_User"))
                    {
                        par.Value = -1;
                    }
                    else if (param.Name.Equals("@ID_Warehouse") && Proc_Params[param.Name.Replace("@", "")] == null)
                    {
                    }
                    else if (param.Name.Equals("@ID_Session"))
                    {
                        par.Value = CurrentUser.ID_Session;
                    }
                    else if (param.Name.Equals("@ID_Company"))
                    {
                    }
                    else if (param.Name.Equals("@ID"))
                    {
                        JValue idObject = Proc_Params[param.Name.Replace("@", "")];

                        // A missing "ID" property sends -1, while a present one is cast to int.
                        if (idObject == null)
                        {
                            par.Value = -1;
                        }
                        else
                        {
                            par.DbType = DbType.Int32;
                            par.Value = (int)Proc_Params[param.Name.Replace("@", "")];
                        }
                    }
                    else 
                    {
                        var dataObject = (JValue)Proc_Params[param.Name.Replace("@", "")];

                        // A missing property becomes DBNull, so the procedure receives SQL NULL
                        // for that argument.
                        if (dataObject == null)
                        {
                            par.Value = DBNull.Value;
                        }
                        else if (dataObject.Type == JTokenType.String)
                        {
                            par.Value = (string)Proc_Params[param.Name.Replace("@", "")];
                        }
                        else if (dataObject.Type == JTokenType.Boolean)
                        {
                            par.DbType = DbType.Boolean;
                            // The token is turned into its string form and lowercased before
                            // bool.Parse, so JSON true becomes "true".
                            par.Value = bool.Parse(((string)Proc_Params[param.Name.Replace("@", "")]).ToLower());
                        }
                        else if (dataObject.Type == JTokenType.Integer)
                        {
                            par.DbType = DbType.Int32;
                            par.Value = (int)Proc_Params[param.Name.Replace("@", "")];
                        }
                        else if (dataObject.Type == JTokenType.Float)
                        {
                            // JSON floating-point numbers are sent as Decimal, converted from the
                            // token with a decimal cast.
                            par.DbType = DbType.Decimal;
                            par.Value = (decimal)Proc_Params[param.Name.Replace("@", "")];
                        }
                        else if (dataObject.Type == JTokenType.Null || dataObject.Type == JTokenType.None)
                        {
                            // Any other token type not handled above leaves Value unset.
                            par.Value = DBNull.Value;
                        }
                        else if (dataObject.Type == JTokenType.Date)
                        {
                            par.DbType = DbType.DateTime;
                            // The date token is parsed again from its string form, so that
                            // conversion follows the current culture's date format.
                            par.Value = DateTime.Parse(dataObject.ToString());
                        }
                    }

                    // Every scalar parameter is added, including those left without a Value.
                    SQLParams.Add(par);
                }
                
            }

            return SQLParams;
        }
    }
}
