/*
 * Serves spreadsheet templates for download and turns uploaded CSV files into JSON.
 * DownloadExcelFile takes a template path either from a tBillOfQuantity row or from a fixed
 * universal template and streams that file back. UploadCSV decrypts a procedure name from the
 * request. With no procedure it parses the CSV into a list of row objects. Otherwise it builds
 * parameters with getSQLParams from the upload and a JSON parameter string, runs the named stored
 * procedure and shapes its result sets into one named object. Both JSON responses carry text
 * already serialized by Json.NET, which MVC's Json then wraps again as a string.
 */
using JSLibrary;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using ElviVia.Utility;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {
        /// <summary>
        /// Removes every semicolon, comma, tab, carriage return, line feed and space anywhere in
        /// the value, not only at the ends, so "a, b;" becomes "ab".
        /// </summary>
        public string TrimCell(string CellValue)
        {
            return Regex.Replace(CellValue, @"[;,\t\r \r\n]|[\n]{2}", "");
        }

        public FileResult DownloadExcelFile()
        {
            // An ID of -1 selects the universal template; any other value must parse as an int or
            // the request throws.
            int ID = int.Parse(Request["ID"].ToString());

            string name;
            string path;

            if (ID != -1)
            {
                using (SqlConnection cnn = JSCommon.GetSQLConnection())
                {
                    cnn.Open();

                    SqlCommand Cmd = new SqlCommand("Select Name,TemplatePath from tBillOfQuantity where ID = " + ID, cnn);

                    SqlDataReader Reader = Cmd.ExecuteReader();

                    // A missing row gives a null result instead of a file.
                    if (!Reader.Read()) return null;

                    name = Reader["Name"].ToString();
                    path = Reader["TemplatePath"].ToString();

                    Reader.Close();

                    cnn.Close();

                }
            }
            else
            {
                name = "UniversalTemplate";
                path = "App_Content/Files/ItemExcel/UniversalTemplate.xlsx";
            }

            // Stored paths are resolved relative to the application root.
            var filePath = Server.MapPath("~/" + path);

            if (!System.IO.File.Exists(filePath)) return null;

            var fileBytes = System.IO.File.ReadAllBytes(filePath);


            // The download name adds year, month, day and the seconds of the current minute, then
            // always ends in .xlsx.
            return File(fileBytes, "application/octet-stream", name + "_" + DateTime.Now.ToString("yyyyMMddss") + ".xlsx");
        }

        [HttpPost]
        public ActionResult UploadCSV()
        {
            if (Request.Files.Count == 0) throw new Exception("Report file not found.");

            var file = Request.Files[0];

            var Procedure = Request["Procedure"].ToString();

            var paramslist = Request["Params"].ToString();

            dynamic result = null;

            // The decrypted name decides the path: empty or "null" means plain CSV parsing,
            // anything else is run as a stored procedure.
            Procedure = StringCipher.Decrypt(Procedure, StringCipher.passPhrase);            

            using (var stream = file.InputStream)
            {
                if (Procedure.Length == 0 || Procedure == "null")
                {
                    StreamReader sr = new StreamReader(stream);

                    String line = sr.ReadLine();
                    // Header names are split on every comma with no quote handling, and a
                    // duplicate name makes Columns.Add throw.
                    string[] headers = line.Split(',');
                    DataTable dt = new DataTable();
                    DataRow row;

                    foreach (string header in headers)
                    {
                        dt.Columns.Add(header);
                    }

                    while (!sr.EndOfStream)
                    {
                        row = dt.NewRow();
                        // Splits only at commas followed by an even number of quotes, so a,"b,c",d
                        // gives a, "b,c" and d, with the quotes kept in the cell.
                        string[] cells = Regex.Split(sr.ReadLine(), ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");
                        // A blank line adds no row, and a row with fewer fields leaves the rest empty.
                        if (cells.Length == 1 && cells[0].Trim().Length == 0) continue;
                        for (int i = 0; i < headers.Length && i < cells.Length; i++)
                        {
                            row[headers[i]] = cells[i];
                        }
                        dt.Rows.Add(row);
                    }

                    var data = DBCollection.GetDynamicObjectList(dt, true);

                    dynamic obj = new ExpandoObject();

                    // Rows are returned under the property named _.
                    obj._ = data;

                    return Json(JsonConvert.SerializeObject(obj, Formatting.Indented, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, DateFormatString = JSUtility.DATEFORMAT }), JsonRequestBehavior.AllowGet);
                }

                var paramList = getSQLParams(Procedure, paramslist, stream);

                using (SqlConnection cnn = JSCommon.GetSQLConnection())
                {
                    cnn.Open();
                    try
                    {
                        SqlCommand cmd = new SqlCommand(Procedure, cnn);

                        cmd.CommandType = CommandType.StoredProcedure;

                        if (paramList != null)
                            foreach (var param in paramList)
                                cmd.Parameters.Add(param);
                        JObject json = new JObject();
                        // A missing or "null" parameter string leaves an empty object, which
                        // selects the query path below.
                        if (paramslist != "null" && paramslist != null)
                            json = JObject.Parse(paramslist);
                        if (json["ExecuteNonQuery"] == null)
                        {
                            DataSet ds = new DataSet();
                            SqlDataAdapter da = new SqlDataAdapter(cmd);
                            da.Fill(ds);
                            if (ds.Tables.Count == 0) return null;
                            // The first result set only names the others: if its columns are Items
                            // and Totals, Items gets Tables[1] and Totals gets Tables[2].
                            var colnames = ds.Tables[0].Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();

                            // If the second result set converts to null, the whole response is
                            // null.
                            if (DBCollection.GetDynamicObjectList(ds.Tables[1], true) == null)
                                return null;

                            IDictionary<string, object> obj = new ExpandoObject();

                            for (int i = 0; i < colnames.Count; i++)
                                obj.Add(colnames[i], DBCollection.GetDynamicObjectList(ds.Tables[i + 1], true));

                            result = obj;
                        }
                        else
                            cmd.ExecuteNonQuery();
                    }
                    finally
                    {
                        // The connection is closed even when the procedure or the fill throws.
                        cnn.Close();
                    }

                }

            }

            return Json(JsonConvert.SerializeObject(result, Formatting.Indented, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, DateFormatString = JSUtility.DATEFORMAT }), JsonRequestBehavior.AllowGet);
        }
    }
}
