/*
 * Loads a view definition from the database and returns it to the client as JSON. The request's
 * view type chooses which stored procedure runs, and the result comes back as a dynamic object
 * that is adjusted by type before it is serialized. For type 5 the data source is moved into
 * session and only a flag is sent. For type 2 the data source text is encrypted, and viewing a
 * specific record can write an audit entry on a background thread while the response goes out.
 */
using Newtonsoft.Json;
using System.Web.Mvc;
using ElviVia.Utility;
using JSLibrary;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Parameters;
using System.ComponentModel;
using DevExpress.DashboardWeb.Mvc;
using System.Data.SqlClient;
using System.Data;
using System.Threading;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {
        [HttpPost]
        public ActionResult GetModelView()
        {

            // The session user is dynamic, so its ID, Name and ID_Session are resolved only at
            // runtime when they are read below.
            dynamic CurrentUser = Session["CurrentUser"];

            // This stays 0 when the request has no record id, and the audit step below then does
            // not run.
            int ID_CurrentObject = 0;
            if (Request["ID_CurrentObject"] != null)
            {
                ID_CurrentObject = int.Parse(Request["ID_CurrentObject"].ToString());
            }

            // ID and ID_ViewType are required; if either is missing or not numeric, the call
            // throws before any query runs.
            int ID = int.Parse(Request["ID"].ToString());
            int ID_ViewType = int.Parse(Request["ID_ViewType"].ToString());
            // Only report views (type 3) read a navigation id; a missing or unparsable value
            // leaves -1 because the catch swallows the parse error.
            int ID_Navigation = -1;
            try
            {
                if (ID_ViewType == 3)
                {
                    ID_Navigation = Request["ID_Navigation"] != null ? int.Parse(Request["ID_Navigation"].ToString()) : -1;
                }
            }
            catch { }

            string ViewName = Request["ViewName"] != null ? Request["ViewName"].ToString() : null;
            string Summary = null;
            string SQLCommand = null;
            // Types 1 to 3 pass the user id, and 5 and 7 share one procedure. For example, ID 12,
            // type 1 and user 4 give "EXEC _pGetListView 12, @ID_User = 4". Any other type leaves
            // SQLCommand null.
            switch (ID_ViewType)
            {
                case 1:
                    SQLCommand = "EXEC _pGetListView " + ID + ", @ID_User = " + CurrentUser.ID;
                    break;
                case 2:
                    SQLCommand = "EXEC _pGetDetailView " + ID + ", @ID_User = " + CurrentUser.ID;
                    break;
                case 3:
                    SQLCommand = "EXEC _pGetReportView " + ID + ", @ID_Navigation = " + ID_Navigation + ", @ID_User = " + CurrentUser.ID;
                    break;
                case 5:
                case 7:
                    SQLCommand = "EXEC pGetModelView @ID = " + ID + ", @ID_Session = -1" ;
                    break;
                case 6:
                    SQLCommand = "EXEC _pGetTreeView @ID = " + ID + ", @ID_Session = -1";
                    break;
            }

            dynamic ViewObject = null;

            using (DBCollection oDBCollection = new DBCollection())
            {
                ViewObject = oDBCollection.GetDynamicObject(SQLCommand, true);
            }

            // For type 5 the data source is kept server-side under "Ds" plus the view name (e.g.
            // "DsOrders"), and the client only gets IsHasDataSource.
            if (ID_ViewType == 5)
            {
                ViewObject.IsHasDataSource = false;

                if (ViewObject.DataSource != null)
                {
                    Session["Ds" + ViewObject.Name] = ViewObject.DataSource;
                    ViewObject.DataSource = null;
                    ViewObject.IsHasDataSource = true;
                }
            }

            ViewObject.CurrentUser = Session["CurrentUser"];

            if (ID_ViewType == 2)
            {
                // Detail views must carry a DataSource, since ToString is called on it before it
                // is replaced by its encrypted form.
                ViewObject.DataSource = HtmlHelperExtensions._EncryptSQL(ViewObject.DataSource.ToString());

                if (ID_CurrentObject > 0)
                {
                    if (ViewObject.IsEnabledAuditTrail == true)
                    {
                        Summary = CurrentUser.Name + " has viewed " + ViewObject.DisplayName + " record (" + ID_CurrentObject + ")";

                        (new Thread(() =>
                        {
                            // As a background thread it will not keep the process alive. The
                            // response is returned without waiting for the audit insert, which
                            // reads the captured user, view and summary.
                            Thread.CurrentThread.IsBackground = true;

                            // An exception left on this thread would end the whole process, so a failed audit entry is
                            // only logged.
                            try
                            {
                                using (SqlConnection oSQLConnection = JSCommon.GetSQLConnection())
                                {
                                    oSQLConnection.Open();

                                    SqlCommand oSQLCommand = new SqlCommand();
                                    oSQLCommand.Connection = oSQLConnection;
                                    oSQLCommand.CommandType = CommandType.StoredProcedure;
                                    oSQLCommand.CommandText = "pGenerateAuditTrail";
                                    oSQLCommand.Parameters.Add(new SqlParameter { ParameterName = "@ID_Session", Value = CurrentUser.ID_Session });
                                    oSQLCommand.Parameters.Add(new SqlParameter { ParameterName = "@ID_Model", Value = ViewObject.ID_Model });
                                    // The audit entry is recorded as type 4 with notification
                                    // turned off, and Summary becomes its description.
                                    oSQLCommand.Parameters.Add(new SqlParameter { ParameterName = "@ID_AuditType", Value = 4 });
                                    oSQLCommand.Parameters.Add(new SqlParameter { ParameterName = "@IsSendNotification", Value = false });
                                
                                    if (ID_CurrentObject > 0)
                                    {
                                        oSQLCommand.Parameters.Add(new SqlParameter { ParameterName = "@ID_CurrentObject", Value = ID_CurrentObject });
                                    }

                                    oSQLCommand.Parameters.Add(new SqlParameter { ParameterName = "@Description", Value = Summary });
                                    oSQLCommand.ExecuteNonQuery();

                                    oSQLConnection.Close();
                                }
                            }
                            catch (System.Exception ex)
                            {
                                System.Console.WriteLine(ex.Message);
                            }
                        })).Start();
                    }
                }
            }

            // The object is serialized to indented text with reference loops dropped and dates
            // formatted by JSUtility.DATEFORMAT. Because that text is then passed to Json, the
            // client receives a JSON string it must parse a second time.
            return Json(JsonConvert.SerializeObject(ViewObject, Formatting.Indented, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, DateFormatString = JSUtility.DATEFORMAT }), JsonRequestBehavior.AllowGet);
        }
    }
}
