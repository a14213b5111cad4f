/*
 * Serves client data requests and view-controller scripts. GetCurrentObject runs a stored
 * procedure for one record and returns the result as JSON text wrapped in a JsonResult.
 * GetDataCollection decrypts a SQL string, then either narrows it to one ID or adds a LIKE search
 * and paging, and returns DBCollection's JSON. GetScript fills ViewBag from the session user and
 * the request, then renders a .cshtml under App_Content/ViewControllers. PrepareDataTableType
 * builds an empty DataTable shaped like a named user-defined type. The actions read a dynamic
 * Session["CurrentUser"], so a session user must already be set.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using Newtonsoft.Json;
using System.Data.SqlClient;
using ElviVia.Utility;
using JSLibrary;
using System.Data;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {
        /// <summary>
        /// Returns null when _vUserDefinedTypes has no rows for the type; otherwise the table has
        /// one column per row, in ColumnId order, typed through JSUtility.GetTypeByID.
        /// </summary>
        private DataTable PrepareDataTableType(string UserDefinedTypeName)
        {
            DataTable dtRet = null;


            using (SqlConnection conn = JSCommon.GetSQLConnection())
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand("SELECT * FROM _vUserDefinedTypes WHERE Type = @Type ORDER BY ColumnId", conn);
                // A null name is sent as DBNull, so the equality test matches no rows and the
                // method returns null.
                cmd.Parameters.AddWithValue("@Type", (object)UserDefinedTypeName ?? DBNull.Value);
                SqlDataReader rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    dtRet = new DataTable();
                    while (rdr.Read())
                    {
                        // TypeID is parsed from its string form, so a non-integer value throws
                        // FormatException.
                        Type type = JSUtility.GetTypeByID(int.Parse(rdr["TypeID"].ToString()));
                        DataColumn dc = new DataColumn(rdr["ColumnName"].ToString(), type);
                        dtRet.Columns.Add(dc);
                    }
                    rdr.Close();
                }
                conn.Close();
            }

            return dtRet;
        }

        [HttpPost]
        public ActionResult GetCurrentObject()
        {
            dynamic CurrentUser = Session["CurrentUser"];

            // In this branch the procedure name comes from the session entry named by
            // DataSourceKey, and the current-object ID passed is -1.
            if (Request["DataSourceKey"] != null)
            {
                string DataSourceKey = Request["DataSourceKey"].ToString();

                // If the session has no such entry, ToString on null throws
                // NullReferenceException.
                string SessionDataSource = Session[DataSourceKey].ToString();

                string prms = null;
                if (Request["params"] != null)
                {
                    // The literal text "null" is treated the same as sending no parameters.
                    prms = Request["params"] == "null" ? null : Request["params"].ToString();
               
                }

                var obj = JSUtility._ExecSQLProc(CurrentUser, SessionDataSource, prms, true, -1);

                // The object is serialized to a string first, and Json then encodes that string
                // again, so the client receives JSON text inside a JSON string. Reference loops
                // are dropped, and dates use JSUtility.DATEFORMAT.
                return Json(JsonConvert.SerializeObject(obj, Formatting.Indented, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, DateFormatString = JSUtility.DATEFORMAT }), JsonRequestBehavior.AllowGet);
            }

            int ID = int.Parse(Request["ID"].ToString());
            int ID_CurrentObject = int.Parse(Request["ID_CurrentObject"].ToString());


            string ViewName = Request["ViewName"].ToString();
            string DataSource = Request["DataSource"].ToString();
            DataSource = StringCipher.Decrypt(DataSource, StringCipher.passPhrase);
            dynamic ret = null;


            // An absent params value and the text "null" both leave parameters null.
            string parameters = Request["params"] == null ? null : Request["params"] == "null" ? null : Request["params"].ToString();
            if (parameters != null)
            {
                ret = JSUtility._ExecSQLProc(CurrentUser, DataSource, parameters, true, ID_CurrentObject);
            }
            else
            {
                using (DBCollection DBC = new DBCollection())
                {
                    // Without parameters, the procedure is called with the record and session IDs
                    // inlined. For example, DataSource p, ID_CurrentObject 5 and ID_Session 9 give
                    // "EXEC p @ID = 5 , @ID_Session = 9".
                    ret = (DBC.GetDynamicObject("EXEC " + DataSource + " @ID = " + ID_CurrentObject + " , @ID_Session = " + CurrentUser.ID_Session));
                }
            }

            return Json(JsonConvert.SerializeObject(ret, Formatting.Indented, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, DateFormatString = JSUtility.DATEFORMAT }), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Each dot-separated part is trimmed, stripped of brackets and re-bracketed, so " t.[Name]
        /// " becomes "[t].[Name]".
        /// </summary>
        private static string QuoteColumnName(string columnExpr)
        {
            using (SqlCommandBuilder builder = new SqlCommandBuilder())
            {
                return string.Join(".", columnExpr.Trim().Split('.')
                    .Select(p => builder.QuoteIdentifier(p.Trim().TrimStart('[').TrimEnd(']'))));
            }
        }

        [HttpPost]
        public ActionResult GetDataCollection()
        {
            string SQL = StringCipher.Decrypt(Request["SQL"], StringCipher.passPhrase);

            // In Key mode, everything from the first WHERE (case-insensitive) onward is replaced
            // by an ID filter, which drops any earlier filter and any trailing clauses. Key must
            // parse as a long.
            if (Request.Form.AllKeys.Contains("Key"))
            {
                if (SQL.ToUpper().Contains("WHERE"))
                {
                    SQL = 
                        SQL.Substring(0, SQL.ToUpper().IndexOf("WHERE")) + 
                        "  WHERE ( ID = "+long.Parse(Request["Key"].ToString())+" )";
                }
                else
                {
                    SQL += "  WHERE ( ID = " + long.Parse(Request["Key"].ToString()) + " )";
                }
            }
            else
            {
                string SearchValue = Request["SearchValue"];
                int Skip = int.Parse(Request["Skip"].ToString());
                // The page size is fixed. Skip 40 returns rows 41 to 60 in ID order.
                int PageSize = 20;

                // Each comma-separated SearchExpr column gets its own LIKE test, and these are
                // joined with OR. Single quotes in the value are doubled. For example, "Name,Code"
                // with "ab" adds " WHERE ([Name] LIKE '%ab%' OR [Code] LIKE '%ab%')", using AND
                // instead of WHERE if the SQL already contains WHERE.
                if (SearchValue != "null")
                {
                    string EscapedSearchValue = SearchValue == null ? null : SearchValue.Replace("'", "''");
                    SQL += (
                                (SQL.ToUpper().Contains("WHERE") ? " AND " : " WHERE ") +
                                "(" + string.Join(" OR ",
                                        Request["SearchExpr"].Split(',').Select(s => QuoteColumnName(s) + " LIKE '%" + EscapedSearchValue + "%'").ToList()
                                ) + ")"
                           );
                    
                }

                // OFFSET/FETCH needs an ORDER BY, so this clause goes after any search filter.
                SQL += " ORDER BY ID OFFSET " +
                        Skip + " ROWS FETCH NEXT " +
                        PageSize + " ROWS ONLY;";
            }

            string json = null;

            using (DBCollection DBC = new DBCollection())
            {
                json = DBC.ToJson(SQL);
            }
            // A fixed two-character suffix is appended to the JSON text before it is wrapped.
            return Json(json + "£-", JsonRequestBehavior.AllowGet);
        }

        public ActionResult GetScript()
        {
            dynamic CurrentUser = Session["CurrentUser"];
            ViewBag.IsDebug = CurrentUser.IsDeveloperMode;
            if (Request["ID"] != null)
            {
                ViewBag.ID = int.Parse(Request["ID"].ToString());
            }

            if (Request["ViewName"] != null)
            {
                ViewBag.ViewName = Request["ViewName"].ToString();
            }

            var url = Request["Url"].ToString();
            ViewBag.CurrentUser = CurrentUser;
            // A Url rejected by StaysInsideViewsFolder returns 404 before any view path is built.
            if (!StaysInsideViewsFolder(url))
            {
                return HttpNotFound();
            }

            string controllerName = "~/App_Content/ViewControllers/" + url + ".cshtml";

            string path = System.Configuration.ConfigurationManager.AppSettings["AppContentPath"];
            // A non-empty AppContentPath setting replaces the "~" root of the view path.
            if (!String.IsNullOrEmpty(path))
                controllerName = path + "/App_Content/ViewControllers/" + url + ".cshtml";
            
            // Only the home view controller gets TabLimit, read from tSetting row 2, with 6 used
            // when IntValue is NULL.
            if(url.Contains("VC_HomeController"))
                ViewBag.TabLimit = JSCommon.SQL.ExecuteScalar("SELECT ISNULL(IntValue,6) FROM dbo.tSetting WHERE ID = 2");

            return View(controllerName);
        }
    }
}
