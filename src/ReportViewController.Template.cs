/*
 * Two report-viewer actions. Template reads the report ID and current object ID from the request,
 * and the developer-mode flag from the session user, then checks whether the report has a
 * date-filter parameter before rendering its view. ReportPartialTemplate builds a DevExpress
 * XtraReport from the report's record and hands it, with the ID, to a partial view.
 */
namespace DrateRo
{
    using System;
    using System.Collections.Generic;
    using System.Web;
    using System.Web.Mvc;
    using JSLibrary;
    using JSLibrary.JSCommonModel;
    using Newtonsoft.Json;
    using System.Web.Security;
    using System.IO;
    using System.Dynamic;

    using System.Data.SqlClient;
    using System.Linq.Expressions;
    using DevExpress.XtraReports.UI;
    namespace Controllers
    {

        public partial class ReportViewController : Controller
        {
            // GET: ReportView
            public ActionResult Template()
            {
                ViewBag.ReportID = int.Parse(Request["ID"].ToString());

                int ID_CurrentObject = -1;
                // If ID_CurrentObject is not a plain integer, it is kept as a string with its
                // commas removed; for example "1,234" fails TryParse and becomes "1234".
                if (int.TryParse(Request["ID_CurrentObject"].ToString(), out ID_CurrentObject))
                {
                    ViewBag.ID_CurrentObject = ID_CurrentObject;
                }
                else
                {
                    ViewBag.ID_CurrentObject = Request["ID_CurrentObject"].ToString().Replace(",", "");
                }

                ViewBag.IsDeveloperMode = ((dynamic)Session["CurrentUser"]).IsDeveloperMode;

                ViewBag.IsHasReportDateFilter = false;

                List<dynamic> ParameterCollection = new DBCollection().GetDynamicCollections(@"SELECT ID,Name FROM dbo.[_tReport_Parameter] WHERE IsReportDateFilter = 1 AND ID_Report = " + ViewBag.ReportID);
                if (ParameterCollection != null)
                {
                    // The flag turns true only when at least one date-filter parameter row exists;
                    // a null result leaves it false.
                    ViewBag.IsHasReportDateFilter = (ParameterCollection.Count > 0);
                }

                return View();
            }
            public ActionResult ReportPartialTemplate(int ID_Report)
            {
                DevExpress.XtraReports.UI.XtraReport Report = null;

                Report Report_Object = new DBCollection().GetCollection<Report>(@"SELECT ID, ReportFile, Layout, Title FROM _tReport WHERE ID = " + ID_Report)[0];
                // A .repx file name takes precedence over a stored layout, so Layout is read only
                // when ReportFile is null.
                if (Report_Object.ReportFile != null)
                {
                    Report = DevExpress.XtraReports.UI.XtraReport.FromFile(Server.MapPath("~/App_Content/Reports/" + Report_Object.ReportFile + ".repx"), true);

                    ((DevExpress.DataAccess.Sql.SqlDataSource)Report.DataSource).Connection.ConnectionString = JSLibrary.JSCommon.GetSQLConnectionString();
                }
                else
                    if (Report_Object.Layout == null)
                {
                    // With neither a file nor a layout, an empty report is shown.
                    Report = new DevExpress.XtraReports.UI.XtraReport();
                }
                else
                {
                    Report = DevExpress.XtraReports.UI.XtraReport.FromStream(new MemoryStream(Convert.FromBase64String(Report_Object.Layout)), true);
                    ((DevExpress.DataAccess.Sql.SqlDataSource)Report.DataSource).Connection.ConnectionString = JSLibrary.JSCommon.GetSQLConnectionString();
                }

                return PartialView("ReportPartialTemplate", new ReportModel
                {
                    Report = Report,
                    ID_Report = ID_Report,
                });
            }
        }


    }

}
