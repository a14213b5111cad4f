/*
 * Serves a partial MVC controller's actions that run SQL or stored procedures sent encrypted by
 * the client, list, read and write view-controller .cshtml files, read an uploaded Excel file,
 * change a user's password and deactivate file attachment details. The SQL actions decrypt the
 * request's SQL with StringCipher and pass it, the raw Params string and the session's CurrentUser
 * to JSUtility._ExecSQLProc. The script actions first resolve a file path, then require
 * IsViewControllerPath, which compares full paths against the view-controller folder under the app
 * root or under the AppContentPath setting. Every action returns a Json result that allows GET.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Mvc;
using JSLibrary;
using Newtonsoft.Json;
using System.Linq;
using ElviVia.Utility;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {

        int ID_Model;
        /// <summary>
        /// Keeps the text from the first FROM up to, not including, " ORDER " and puts the joined
        /// summaries in front, so ordering is dropped; e.g. "select a from t where x=1 order by a"
        /// with ["COUNT(*) AS N"] gives "SELECT COUNT(*) AS N from t where x=1 ". The SQL must
        /// contain FROM, or Substring throws on index -1.
        /// </summary>
        protected string GetRecordSummaries(string SQL, List<string> FieldSummaries, IDictionary<string, object> Parameters) {
            if (SQL.ToUpper().IndexOf(" ORDER ") > -1)
            {
                // The length is the ORDER position minus the FROM position, so the ORDER BY clause
                // and everything after it are cut off.
                SQL = "SELECT " + String.Join(",",FieldSummaries) + " " + SQL.Substring(SQL.ToUpper().IndexOf("FROM"), SQL.ToUpper().IndexOf(" ORDER ") - SQL.ToUpper().IndexOf("FROM"));
            }
            else {
                SQL = "SELECT " + String.Join(",", FieldSummaries) + " " + SQL.Substring(SQL.ToUpper().IndexOf("FROM"));
            }
            using (DBCollection DBC = new DBCollection())
                return DBC.ToJson(SQL, Parameters);

        }
        /// <summary>
        /// Accepts paths under the app's own ViewControllers folder, or under the one below
        /// AppContentPath when that setting is not empty.
        /// </summary>
        private bool IsViewControllerPath(string path)
        {
            if (IsPathInside(path, Server.MapPath("~/App_Content/ViewControllers")))
            {
                return true;
            }
            string AppContentPath = System.Configuration.ConfigurationManager.AppSettings["AppContentPath"];
            return !string.IsNullOrEmpty(AppContentPath)
                && IsPathInside(path, Server.MapPath(AppContentPath + "/App_Content/ViewControllers"));
        }
        private static bool IsPathInside(string path, string baseFolder)
        {
            // The trailing separator stops a sibling such as "ViewControllersOld" from matching
            // "ViewControllers" by prefix alone.
            string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments first, so "ViewControllers/../web.config" is
            // compared as its resolved location and fails.
            return Path.GetFullPath(path).StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }
        private static bool IsNumber(object value)
        {
            // True only for boxed built-in numeric types; null, char, bool and strings give false.
            return value is sbyte
                    || value is byte
                    || value is short
                    || value is ushort
                    || value is int
                    || value is uint
                    || value is long
                    || value is ulong
                    || value is float
                    || value is double
                    || value is decimal;
        }
        [HttpPost]
        public ActionResult pGetCurrentObject() {
            dynamic CurrentUser = Session["CurrentUser"];
            string SQL = Request["SQL"].ToString();
            SQL = StringCipher.Decrypt(SQL, StringCipher.passPhrase);
            string Params = Request["Params"];
            // The result is serialized by Json.NET and then wrapped by Json, so the client
            // receives a JSON string that holds JSON text.
            dynamic currentObject = JSUtility._ExecSQLProc(CurrentUser, SQL, Params, true, -1);

            var jsonResult = Json(JsonConvert.SerializeObject(currentObject, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, DateFormatString = JSUtility.DATEFORMAT }), JsonRequestBehavior.AllowGet);
            // Raises the JavaScriptSerializer length limit so large results do not fail when the
            // response is written.
            jsonResult.MaxJsonLength = int.MaxValue;
            return jsonResult;
        }

        [HttpPost]
        public ActionResult ExecSQLProc()
        {
            dynamic CurrentUser = Session["CurrentUser"];
            string SQL = Request["SQL"].ToString();
            SQL = StringCipher.Decrypt(SQL, StringCipher.passPhrase);
            string Params = Request["Params"];
            // Any result of the call is discarded; the client only gets an empty string.
            JSUtility._ExecSQLProc(CurrentUser, SQL, Params, false, -1);
            return Json("", JsonRequestBehavior.AllowGet);          
        }
        
        [HttpPost]
        public ActionResult GetViewControllerFileList() {
            string DirectoryPath = "~/App_Content/ViewControllers";
            string AppContentPath = System.Configuration.ConfigurationManager.AppSettings["AppContentPath"];
            if (!(string.IsNullOrEmpty(AppContentPath))) {
                DirectoryPath = AppContentPath + "/App_Content/ViewControllers";
            }
            DirectoryInfo directory = new DirectoryInfo(Server.MapPath(DirectoryPath));
            // Searches subfolders too and returns full server paths, which can be passed back
            // unchanged to GetViewScript without ID_Model.
            FileInfo[] FilePaths =  directory.GetFiles("*.cshtml",System.IO.SearchOption.AllDirectories);
            List<object> files = new List<object>();
            foreach (FileInfo file in FilePaths) {
                files.Add(new { Path = file.FullName, Name = file.Name });
            }
            return Json( JsonConvert.SerializeObject(files, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, DateFormatString = JSUtility.DATEFORMAT }), JsonRequestBehavior.AllowGet);
        }
        [HttpPost]
        public ActionResult GetViewScript()
        {
            string DirectoryPath = Request["DirectoryPath"].ToString();
            // With ID_Model present, DirectoryPath is a relative name without extension; otherwise
            // it is taken as a full path, as returned by the file list.
            if (Request["ID_Model"] != null)
            {
                string viewPath = "~/App_Content/ViewControllers/" + DirectoryPath + ".cshtml";
                string AppContentPath = System.Configuration.ConfigurationManager.AppSettings["AppContentPath"];
                if (!(string.IsNullOrEmpty(AppContentPath))) {
                    viewPath = AppContentPath + "/App_Content/ViewControllers/" + DirectoryPath + ".cshtml";
                }
                DirectoryPath = Server.MapPath(viewPath);
            }
            if (!IsViewControllerPath(DirectoryPath))
            {
                throw new Exception("Invalid path");
            }
            string Script = System.IO.File.ReadAllText(DirectoryPath);
            return Json(Script, JsonRequestBehavior.AllowGet);
        }
        [HttpPost]
        public ActionResult SaveViewScript()
        {
            // Both the script and its path arrive Base64-encoded UTF-8 text; bad Base64 throws
            // FormatException.
            byte[] byteScript = Convert.FromBase64String(Request["Script"].ToString());
            string DirectoryPath = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(Request["DirectoryPath"].ToString()));
            string Script = System.Text.Encoding.UTF8.GetString(byteScript);
            // Unlike GetViewScript, the relative name is mapped under the app's own folder
            // whatever AppContentPath holds.
            if (Request["ID_Model"] != null)
            {
                DirectoryPath = Server.MapPath("~/App_Content/ViewControllers/" + DirectoryPath + ".cshtml");
            }
            // Runs after mapping, so both the relative and the full-path forms are checked before
            // any write.
            if (!IsViewControllerPath(DirectoryPath))
            {
                throw new Exception("Invalid path");
            }
            // Creates the file or overwrites it.
            System.IO.File.WriteAllText(DirectoryPath, Script);            
            return Json("OK", JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult ImportExcel()
        {

            // A missing file throws, while an empty first file skips reading and still returns an
            // empty result.
            if (Request.Files.Count == 0)
            {
                throw new Exception("Cannot find file");
            }

            var file = Request.Files[0];
            if (file != null && file.ContentLength > 0)
            {
                using (var stream = file.InputStream)
                using (Excel.IExcelDataReader excelReader = Excel.ExcelReaderFactory.CreateBinaryReader(stream))
                {
                    excelReader.IsFirstRowAsColumnNames = true;

                    excelReader.AsDataSet();
                }
            }
            return Json("", JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult ChangeUserPassword()
        {
            dynamic CurrentUser = Session["CurrentUser"];
            // Data is Base64-encoded UTF-8 and is passed unchanged as the procedure's parameter
            // string.
            string DataParam = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(Request["Data"].ToString()));
            JSUtility._ExecSQLProc(CurrentUser, "pChangeUserPassword", DataParam, false, -1);
            return Json("", JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult DeleteFileAttachments()
        {
            // int.Parse throws on non-numeric input, so only an integer reaches the SQL text
            // below.
            int ID_FileAttachment_Detail = int.Parse(Request["ID_FileAttachment_Detail"].ToString());
            // Deactivates the detail row by setting isActive to 0 rather than deleting it.
            JSCommon.SQL.Execute("UPDATE tFileAttachment_Detail SET isActive = 0 WHERE ID = " + ID_FileAttachment_Detail);

            return Json("", JsonRequestBehavior.AllowGet);
        }

    }
}
