/*
 * Serves a DevExpress report designer page backed by the _tReport table and .repx files on disk.
 * Index looks up a report by the ID_Report request value and builds an XtraReport from one of
 * three sources: its layout file, a Base64 layout column, or a blank report bound to SQL Server
 * through app settings. It then passes the report and naming values to the view.
 * ReportDesignerSaveLayout takes the designer's XML and writes it to a .repx file. It then either
 * updates the row's file name or inserts a new report row plus a DsMain data source row, all in
 * one transaction. GetReportFilePath resolves file names into the Reports content folder for both
 * loading and saving.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Data.SqlClient;
using JSLibrary;
using System.Data.Odbc;
using System.Data.OleDb;
using System.IO;
using System.Security.Cryptography;
using DevExpress.XtraReports.Parameters;
using System.Configuration;

namespace DrateRo.Controllers
{
    public partial class ReportDesignerController : Controller
    {
        public ActionResult Index()
        {
            string serverName = ConfigurationManager.AppSettings["Server"];
            string dbName = ConfigurationManager.AppSettings["Database"];
            string userName = ConfigurationManager.AppSettings["UserID"];
            string pass = ConfigurationManager.AppSettings["Password"];
            // A missing ID_Report becomes -1, which means a new, unsaved report; a non-numeric
            // value makes int.Parse throw.
            int ID_Report = (Request["ID_Report"] != null) ? int.Parse(Request["ID_Report"]) : -1;
            ViewBag.ID_Report = ID_Report;
            // The header is shown unless IsShowHeader is exactly "0", so an absent parameter also
            // shows it.
            ViewBag.IsShowHeader = Request["IsShowHeader"] != "0";               
             string reportFile= null,reportName="";           
            DevExpress.XtraReports.UI.XtraReport report = null;            
            // With -1 the report stays null, so the view gets no model and both names stay empty.
            if (ID_Report != -1)
            {
                JSLibrary.JSCommonModel.Report r = new JSLibrary.DBCollection().GetCollection<JSLibrary.JSCommonModel.Report>("SELECT ID,Name, ReportFile, Layout FROM _tReport WHERE ID = " + ID_Report).FirstOrDefault();
                if (r == null)
                {
                    return HttpNotFound();
                }
                reportName = r.Name;
                reportFile = r.ReportFile;
                // A stored file wins over a stored layout, and a report with neither gets a blank
                // designer.
                if (r.ReportFile != null)
                {
                    // The cast needs the loaded report's DataSource to be a SqlDataSource;
                    // otherwise it throws InvalidCastException. The connection string saved in the
                    // layout is replaced with the one from JSCommon.
                    report = DevExpress.XtraReports.UI.XtraReport.FromFile(GetReportFilePath(r.ReportFile), true);
                    ((DevExpress.DataAccess.Sql.SqlDataSource)report.DataSource).Connection.ConnectionString = JSLibrary.JSCommon.GetSQLConnectionString();
                }
                else if (r.Layout != null)
                {
                    // Layout holds the layout XML as Base64, the form SaveCreatedXtraReport
                    // writes.
                    report = DevExpress.XtraReports.UI.XtraReport.FromStream(new System.IO.MemoryStream(Convert.FromBase64String(r.Layout)), true);                    
                    ((DevExpress.DataAccess.Sql.SqlDataSource)report.DataSource).Connection.ConnectionString = JSLibrary.JSCommon.GetSQLConnectionString();
                }
                else
                {
                    report = new DevExpress.XtraReports.UI.XtraReport();
                    // The blank report connects with SQL Server authentication, using the four
                    // appSettings values read above.
                    var dataSource = new DevExpress.DataAccess.Sql.SqlDataSource(new DevExpress.DataAccess.ConnectionParameters.MsSqlConnectionParameters(serverName, dbName, userName, pass, DevExpress.DataAccess.ConnectionParameters.MsSqlAuthorizationType.SqlServer));
                    report.DataSource = dataSource;
                }                
            }
            ViewBag.SQL = "";
              
            
            ViewBag.Name = reportName;
            // Without a file, the view falls back to the report name, which is empty for a new
            // report.
            ViewBag.ReportFile = reportFile != null ? reportFile : reportName;
            return View(report);
        }
        [HttpPost]
        public ActionResult ReportDesignerSaveLayout()
        {
            int ID_Report = -1;
            dynamic cUser = Session["CurrentUser"];
            using (SqlConnection conn = JSCommon.GetSQLConnection())
            {
                try
                {
                    conn.Open();                    
                    SqlTransaction trans = conn.BeginTransaction();
                    // The name "designer" has to match the name the view gives the designer
                    // extension.
                    byte[] reportData = DevExpress.Web.Mvc.ReportDesignerExtension.GetReportXml("designer");
                    string reportName = Request["ReportName"].ToString();                    
                    string reportFile=null;
                    if (Request["ReportFile"] != null)
                    {
                        reportFile = Request["ReportFile"].ToString();
                    }else
                    {
                        // The default file name is the report name without spaces, e.g. "Sales
                        // Summary" becomes SalesSummary.repx in the Reports folder.
                        reportFile = reportName.Replace(" ", "");
                    }
                    string sql = Request["SQL"];                                                         
                    using (MemoryStream ms = new System.IO.MemoryStream(reportData))
                    {
                        // The layout file is written before any database command runs, so it stays
                        // on disk even if a later command fails.
                        DevExpress.XtraReports.UI.XtraReport report = DevExpress.XtraReports.UI.XtraReport.FromStream(ms,true);                       
                        report.SaveLayout(GetReportFilePath(reportFile), true);
                    }
                    // For an existing report only ReportFile is changed; Name, Title and the data
                    // source rows are left as they were.
                    if (Request["ID_Report"] != null)
                    {
                        ID_Report = int.Parse(Request["ID_Report"]);
                        SqlCommand updateCommand = new SqlCommand(
                            "UPDATE _tReport SET ReportFile=@ReportFile WHERE ID = " + ID_Report,
                            conn, trans);
                        updateCommand.Parameters.AddWithValue("@ReportFile", reportFile);
                        updateCommand.ExecuteNonQuery();
                    } else
                    {         
                        // SELECT @@IDENTITY runs in the same batch, so the reader's first value is
                        // the ID of the row just inserted.
                        SqlCommand insertCommand = new SqlCommand(@"INSERT INTO dbo.[_tReport] (Name,IsActive,ReportFile,ID_Orientation,ID_ReportType,Title,Subtitle,Caption,IsLoadImmediately,ID_CreatedBy) VALUES 
                                                (@Name , 1 , @ReportFile, NULL, NULL,@Title, NULL,@Caption,1,@ID_CreatedBy);" + "SELECT @@IDENTITY", conn, trans);
                        // Name is stored without spaces, while Title and Caption keep the name as
                        // typed.
                        insertCommand.Parameters.AddWithValue("@Name", reportName.Replace(" ", ""));
                        insertCommand.Parameters.AddWithValue("@ReportFile", reportFile);
                        insertCommand.Parameters.AddWithValue("@Title", reportName);
                        insertCommand.Parameters.AddWithValue("@Caption", reportName);
                        // The cast to object makes the call bind statically, since cUser is
                        // dynamic.
                        insertCommand.Parameters.AddWithValue("@ID_CreatedBy", (object)cUser.ID);
                        SqlDataReader rdr = insertCommand.ExecuteReader();
                        rdr.Read();
                        ID_Report = int.Parse(rdr[0].ToString());
                        // The reader has to be closed before the next command can run on the same
                        // connection.
                        rdr.Close();
                        SqlCommand dataSourceCommand = new SqlCommand("INSERT INTO dbo.[_tReport_DataSource] (Name,ID_Report,SQLQuery,IsActive) VALUES ('DsMain'," + ID_Report + ",@SQLQuery,1)",
                                        conn, trans);
                        // A missing SQL value is stored as an empty string rather than NULL.
                        dataSourceCommand.Parameters.AddWithValue("@SQLQuery", sql ?? "");
                        dataSourceCommand.ExecuteNonQuery();
                    }
                    // Both inserts become visible together here; an exception before this point
                    // leaves the transaction uncommitted, and disposing the connection discards
                    // it.
                    trans.Commit();
                    conn.Close();
                }
                catch (SqlException se)
                {
                    // Only SqlException is wrapped, keeping its error number; other exceptions
                    // propagate unchanged.
                    throw new JsAppException(se.Message, se.Number);
                }
            }
            // Request values are echoed back so the Index view can re-render. ID_Report now holds
            // the new ID, so the next save from this page takes the update branch.
            ViewBag.CurrentObject = new { name = Request["ReportName"], sql = Request["SQL"] };
            ViewBag.SQL = Request["SQL"];
            ViewBag.Name = Request["ReportName"];
            ViewBag.ReportFile = Request["ReportFile"];
            ViewBag.ID_Report = ID_Report;
            return View("Index");
        }

        private string GetReportFilePath(string reportFile)
        {
            // The base folder is normalized with a trailing separator so that the prefix check
            // cannot match a sibling folder such as Reports2.
            string baseDir = Path.GetFullPath(Server.MapPath("~/App_Content/Reports/"));
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            // For example, "Sales" resolves to the base folder plus Sales.repx. A name like "..\x"
            // resolves outside the base folder and gets a 400 response.
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, reportFile + ".repx"));
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new HttpException(400, "Invalid report file name.");
            }
            return fullPath;
        }

        /// <summary>
        /// Encodes the current designer XML as Base64 and writes it into the Layout column of the
        /// given row inside a transaction. A SqlException is rethrown as JsAppException, and true
        /// is returned once the commit succeeds.
        /// </summary>
        bool SaveCreatedXtraReport(DevExpress.XtraReports.UI.XtraReport xtraReport, int ID_Report)
        {
            var model = DevExpress.Web.Mvc.ReportDesignerExtension.GetModel(xtraReport);

            using (SqlConnection conn = JSCommon.GetSQLConnection())
            {
                try
                {
                    conn.Open();
                    SqlTransaction trans = conn.BeginTransaction();
                    byte[] reportData = DevExpress.Web.Mvc.ReportDesignerExtension.GetReportXml("designer");
                    // The Base64 has no line breaks, the form Index decodes with
                    // Convert.FromBase64String.
                    new SqlCommand(
                        "UPDATE _tReport SET Layout = '" + Convert.ToBase64String(reportData, Base64FormattingOptions.None) + "' WHERE ID = " + ID_Report,
                        conn, trans).ExecuteNonQuery();
                
                    trans.Commit();
                    conn.Close();
                }
                catch (SqlException se)
                {
                    throw new JsAppException(se.Message, se.Number);
                }
            }
            return true;
        }
    }

}
