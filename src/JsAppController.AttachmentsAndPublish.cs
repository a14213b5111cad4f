/*
 * Serves three actions: downloading one stored attachment located by a stored procedure,
 * downloading a payment voucher's generated text, and publishing a view's script to disk while
 * recording its file name on the view's row. Both downloads send the bytes as
 * application/octet-stream and return null when their lookup finds nothing. Publishing writes the
 * file before running the update, so a failed update leaves the written file in place.
 */
using DevExpress.XtraReports.UI;
using JSLibrary;
using DrateRo;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;
using ElviVia.Utility;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {

        [HttpPost]
        public FileResult GetAttachments()
        {
            // With no user in session the action throws instead of returning a result.
            if (Session["CurrentUser"] == null)
                throw new ApplicationException("Session not initialized");

            string propertyName = Request["PropertyName"].ToString();
            var ID_Model = int.Parse(Request["ID_Model"].ToString());
            var ID_CurrentObject = int.Parse(Request["ID_CurrentObject"].ToString());
            int? ID_Detail = null;

            try
            {
                // A missing or unparsable ID_Detail stays null and is sent to the procedure as SQL
                // NULL.
                if (Request["ID_Detail"] != null)
                    ID_Detail = int.Parse(Request["ID_Detail"].ToString());
            }
            catch
            {
            }

            DBCollection dbc = new DBCollection();

            // Single quotes in the property name are doubled to keep it one SQL string literal.
            // The numeric ids are already validated by int.Parse.
            dynamic result = dbc.GetDynamicObject("pGetAttachmentPath @ID_Model = " + ID_Model + ", @ID_CurrentObject = " + ID_CurrentObject + ", @PropertyName = '" + propertyName.Replace("'", "''") + "', @ID_Detail = " + (ID_Detail.HasValue ? ID_Detail.ToString() : "NULL"), true);

            string serverPath = null;
            string clientPath = null;

            if (result.Attachements != null)
            {
                // Only an exact single match is served. Zero or several attachments fall through
                // to the null return.
                if (result.Attachements.Count == 1)
                {
                    serverPath = result.Attachements[0].FilePath;
                    clientPath = result.Attachements[0].FileName;
                }
            }

            if (serverPath == null)
                return null;

            // The stored path is resolved relative to the application root.
            serverPath = Server.MapPath("~/" + serverPath);

            if (!System.IO.File.Exists(serverPath))
                return null;

            byte[] fileBytes = System.IO.File.ReadAllBytes(serverPath);
            return File(fileBytes, "application/octet-stream", clientPath);
        }

        [HttpGet]
        public FileResult GetTextFile()
        {
            int ID_PaymentVoucher = int.Parse(Request["ID_PaymentVoucher"].ToString());
            string textFile = null;
            string DocumentNo = null;
            MemoryStream stream = null;

            using (SqlConnection conn = JSCommon.GetSQLConnection())
            {
                conn.Open();

                SqlCommand comm = new SqlCommand("SELECT dbo.fGetPaymentVoucherTextFile(H.ID) AS TextFile, H.DocumentNo FROM tPaymentVoucher H WHERE H.ID = " + ID_PaymentVoucher, conn);
                comm.CommandTimeout = JSUtility.SQL_COMMAND_TIMEOUT;

                SqlDataReader reader = comm.ExecuteReader();
                // If no voucher row matches the id, the action returns null.
                if (!reader.Read()) return null;

                textFile = reader["TextFile"].ToString();
                DocumentNo = reader["DocumentNo"].ToString();

                stream = new MemoryStream(Encoding.UTF8.GetBytes(textFile ?? ""));

                reader.Close();
                conn.Close();
            }

            // The current local time as fourteen digits (yyyyMMddHHmmss) is appended to the
            // document number. For example, document V1 becomes V1_ followed by those digits and
            // .txt.
            long DateTimeNow = long.Parse(DateTime.Now.ToString("yyyyMMddHHmmss"));
            
            return File(stream.ToArray(), "application/octet-stream", DocumentNo + "_" + DateTimeNow.ToString() + ".txt");
        }

        /// <summary>
        /// The stream is rewound so readers start at the beginning. The writer is left undisposed
        /// because disposing it would close the stream.
        /// </summary>
        private static Stream GenerateStreamFromString(string s)
        {
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        [HttpPost]
        [ValidateInput(false)]
        public ActionResult PublishJs()
        {
            int ID_View = int.Parse(Request["ID_View"]);
            string script = Request["Script"];
            string viewName = Request["ViewName"];
            int ID_ViewType = -1;
            // On a missing or non-numeric value, TryParse sets ID_ViewType to 0, which matches no
            // case below, so no row is updated.
            int.TryParse(Request["ID_ViewType"], out ID_ViewType);

            var destinationPath = "~/App_Content/ModuleJs/";
            var serverPath = Server.MapPath(destinationPath);

            if (!Directory.Exists(serverPath))
                Directory.CreateDirectory(serverPath);

            // The trailing separator keeps the prefix check below from matching a sibling folder
            // whose name starts the same way.
            string baseDirectory = Path.GetFullPath(serverPath);
            if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseDirectory += Path.DirectorySeparatorChar;

            // GetFullPath resolves any ".." in viewName. A path that lands outside the base folder
            // gets a 400 before anything is written.
            string filePath = Path.GetFullPath(Path.Combine(baseDirectory, viewName + ".js"));
            if (!filePath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
                return new HttpStatusCodeResult(400);

            // Environment newline sequences are removed, so the script is saved as a single line.
            script = script.Replace(Environment.NewLine, "");
            System.IO.File.WriteAllText(filePath, script);

            string sql = null;
            string sqlViewName = viewName == null ? null : viewName.Replace("'", "''");

            // Type 1 updates the list-view table and type 2 the detail-view table. Any other value
            // skips the update.
            switch (ID_ViewType)
            {
                case 1:
                    sql = "UPDATE _tModelListView SET JsController = '" + sqlViewName + ".js' WHERE ID = " + ID_View;
                    break;
                case 2:
                    sql = "UPDATE _tModelDetailView SET JsController = '" + sqlViewName + ".js' WHERE ID = " + ID_View;
                    break;
            }

            if(sql != null)
                JSCommon.SQL.Execute(sql);

            return Json(new { });
        }
    }
}
