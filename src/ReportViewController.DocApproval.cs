/*
 * Serves two controller actions. GeSQLSchema decrypts a SQL string posted by the client, reads its
 * schema rows as dynamic objects and returns them as indented JSON. DocApproval looks up one
 * approver-link row by its key and loads the report definition that row names. It points the
 * report's data source at the application connection, narrows the first query other than DSCOMPANY
 * to the linked record, and passes the row's details to the DocApproval view through ViewBag,
 * re-encrypting the approval SQL on the way.
 */
using JSLibrary;
using System.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;
using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Excel;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports;
using DevExpress.XtraPrinting;
using DrateRo.Controllers;
using DevExpress.DataAccess.Sql;

namespace DrateRo.Controllers
{
    public partial class ReportViewController : Controller
    {
        [HttpPost]
        public ActionResult GeSQLSchema()
        {
            // The SQL arrives encrypted in the "SQL" request field and is decrypted with the
            // shared pass phrase before the schema lookup runs.
            string vSQL = ElviVia.Utility.StringCipher.Decrypt(Request["SQL"], ElviVia.Utility.StringCipher.passPhrase);
            List<dynamic> vResult = DBCollection.GetDynamicObjectList(JSCommon.SQL.GetSQLSchema(vSQL));
            // Reference loops are skipped rather than thrown on, and dates use the shared
            // JSUtility format.
            string vReturn = Newtonsoft.Json.JsonConvert.SerializeObject(vResult, Newtonsoft.Json.Formatting.Indented,
new Newtonsoft.Json.JsonSerializerSettings
{
    ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore,
    DateFormatString = JSUtility.DATEFORMAT
});

            // vReturn is already JSON text, so Json() wraps it again and the client receives a
            // JSON string literal that holds the indented JSON.
            return Json(vReturn, JsonRequestBehavior.AllowGet);
        }
        public ActionResult DocApproval()
        {
            string vKey = Request["key"].ToString();
            XtraReport rpt = null;
            string vReportFile = null;
            int vID = -1;
            string vName = "";
            string vEmployee = "";
            int vID_Model = -1;
            string vColor = "";
            string vApprovalSQL = "";
            string vFilingStatus = null;
            bool vIsApproved = false;
            string vUserLogin = "";

            //================================================
            //GET DOC APPROVAL DETAILS
            //================================================
            using (SqlConnection _SQLConnection = JSCommon.GetSQLConnection())
            {
                _SQLConnection.Open();
                // The key is bound as a parameter, and TOP 1 means only the first matching
                // approver link is read.
                SqlCommand _SQLCommand = new SqlCommand("SELECT TOP 1 * FROM vApproverLinkList WHERE ApproverKey = @ApproverKey", _SQLConnection);
                _SQLCommand.Parameters.AddWithValue("@ApproverKey", vKey);

                SqlDataReader _SQLDataReader = _SQLCommand.ExecuteReader();
                // An unknown key ends the request with a 404 before any report file is touched.
                if (!_SQLDataReader.Read())
                {
                    return HttpNotFound();
                }

                vReportFile = _SQLDataReader["ReportFile"].ToString();
                vID = int.Parse(_SQLDataReader["ID_CurrentObject"].ToString());
                vName = _SQLDataReader["DocumentName"].ToString();
                vEmployee = _SQLDataReader["Employee"].ToString();
                vIsApproved = (int.Parse(_SQLDataReader["ID_FilingStatus"].ToString()) == 2);
                // The flag sent to the view depends only on whether DateApproved holds a value,
                // and it replaces the filing-status result from the previous line.
                vIsApproved = (_SQLDataReader["DateApproved"] != System.DBNull.Value);

                vID_Model = int.Parse(_SQLDataReader["ID_Model"].ToString());
                vApprovalSQL = _SQLDataReader["DocApprovalSQL"].ToString();
                vFilingStatus = _SQLDataReader["FilingStatus"].ToString();
                vUserLogin = _SQLDataReader["Username"].ToString();
                vColor = _SQLDataReader["PrimaryColor"].ToString();

                _SQLConnection.Close();
            }

            //================================================
            //INIT REPORT+SETUP DATAVALUES
            //================================================
            rpt = XtraReport.FromFile((Server.MapPath("~/App_Content/Reports/" + vReportFile + ".repx")), true);
            (rpt.DataSource as SqlDataSource).Connection.ConnectionString = JSCommon.GetSQLConnectionString();

            //filter the main query by the current record
            List<CustomSqlQuery> queries = (from q in (rpt.DataSource as SqlDataSource).Queries
                                                where q.Name.ToUpper() != "DSCOMPANY"
                                                select q as CustomSqlQuery).ToList();
            // queries[0] is the first query whose name is not DSCOMPANY in any letter case, and
            // only this query gets the record filter.
            string query = queries[0].Sql;

            // The WHERE check ignores case and matches the word anywhere in the text. For example,
            // "SELECT * FROM vDoc" with vID 15 becomes "SELECT * FROM vDoc WHERE (1 = 1) AND ID =
            // 15".
            if (query.ToUpper().Contains("WHERE") == false)
            {
                query = query + " WHERE (1 = 1)";
            }

            query = query + " AND ID = " + vID;
            queries[0].Sql = query;


            //set sto varibles
            ViewBag.Title = (vName + " (" + vEmployee + ")");
            ViewBag.DocumentName = vName;
            ViewBag.ID_CurrentObject = vID;
            ViewBag.ID_Model = vID_Model;
            ViewBag.FilingStatus = vFilingStatus;
            ViewBag.IsApproved = vIsApproved;
            // The approval SQL reaches the view only in encrypted form.
            ViewBag.ApprovalSQL = HtmlHelperExtensions._EncryptSQL(vApprovalSQL, false);
            ViewBag.PrimaryColor = vColor;
            ViewBag.Username = vUserLogin;

            // The loaded and filtered report object is the view's model.
            return View("DocApproval", rpt);
        }

    }
}
