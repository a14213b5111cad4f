/*
 * Serves a tree view page and uploads and downloads report layout files. TreeView asks a stored
 * procedure for a view model, using the request ID and the session's ID_Session, and checks it
 * before rendering. UploadReportFile loads an uploaded report layout and inserts a _tReport row
 * first, because its identity ID links the parameter and data source rows added for each query
 * after the first. It then writes the layout under App_Content/Reports. DownloadReportFile decodes
 * a stored base64 layout, serializes it again and returns it as a .repx attachment.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using DevExpress.XtraReports.UI;
using ElviVia.Utility;
using JSLibrary;
using JSLibrary.JSCommonModel;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {
        public ActionResult TreeView()
        {
            // int.Parse throws if ID is missing or not numeric, so a bad request fails before any
            // database work.
            var ID =int.Parse(Request["ID"].ToString());

            // The session value is dynamic, so ID_Session is resolved at run time; a missing
            // session object makes the call below throw.
            dynamic currentUser = Session["CurrentUser"];
            using (var SQLCon = JSCommon.GetSQLConnection())
            {
                // With this check the connection can arrive either open or closed.
                if (SQLCon.State == System.Data.ConnectionState.Closed) SQLCon.Open();

                // Both values are parsed as integers before being appended, so only digits reach
                // the command text. For example, ID 5 and session 12 give "_pGetTreeView @ID = 5,
                // @ID_Session = 12".
                ViewBag.TreeViewModel = DBCollection._GetDynamicObject(SQLCon, "_pGetTreeView @ID = " + ID + ", @ID_Session = " + int.Parse(currentUser.ID_Session.ToString()));

                // Both checks run before the view renders, so missing tree configuration raises a
                // clear exception instead of an error inside the view.
                if (ViewBag.TreeViewModel.DataSource == null) throw new System.ApplicationException("Please specify TreeView DataSource");
                if (ViewBag.TreeViewModel.PropertyKey == null) throw new System.ApplicationException("Please specify TreeView PropertyKey");

                SQLCon.Close();
            }
            return View("JsTreeView");
        }

        

        public ActionResult TreeViewTemplate()
        {
            return View("TreeViewTemplate");
        }


        [HttpPost]
        public ActionResult UploadReportFile()
        {
            // Only the first posted file is used; any others are ignored.
            if (Request.Files.Count == 0)
            {
                throw new Exception("Report file not found.");
            }

            var report = Request.Files[0];
            // GetFileName drops any directory part sent by the client: "C:\x\Sales.repx" becomes
            // "Sales.repx". This name is reused for the saved layout path.
            var reportFileName = Path.GetFileName(report.FileName);
            BinaryReader reader = new BinaryReader(report.InputStream);

            // The whole upload is buffered so the report can be loaded from a new MemoryStream.
            Byte[] bytes = reader.ReadBytes(report.ContentLength);

            using (var xtraReport = XtraReport.FromStream(new MemoryStream(bytes), true))
            {
                using (var SQLCon = JSCommon.GetSQLConnection())
                {
                    SQLCon.Open();
                    // insert to database
                    var SQLCmd = new SqlCommand(@"INSERT INTO _tReport (Name,IsActive,Title,ReportFile) VALUES (@Name,@IsActive,@Title,@ReportFile);SELECT @@IDENTITY", SQLCon);
                    // Name and Title both take the ReportName form field, and ToString throws if
                    // that field is absent.
                    SQLCmd.Parameters.AddWithValue("@Name", Request["ReportName"].ToString());
                    SQLCmd.Parameters.AddWithValue("@Title", Request["ReportName"].ToString());
                    SQLCmd.Parameters.AddWithValue("@IsActive", true);
                    // Only the text before the first dot is kept: "Sales.Q1.repx" becomes "Sales".
                    SQLCmd.Parameters.AddWithValue("@ReportFile", reportFileName.Split('.')[0]);

                    var SQLReader = SQLCmd.ExecuteReader();
                    SQLReader.Read();

                    // SELECT @@IDENTITY returns the new report ID as the first column. Every child
                    // row inserted below points to this ID.
                    var newID = int.Parse(SQLReader[0].ToString());
                    SQLReader.Close();

                    List<dynamic> parameters = null;
                    // The cast requires an SqlDataSource: another type throws
                    // InvalidCastException, and a null source fails when the loop reads Queries.
                    var SqlDS = (DevExpress.DataAccess.Sql.SqlDataSource)xtraReport.DataSource;

                    foreach (var Query in SqlDS.Queries)
                    {
                        // The query at index 0 is skipped, so only the second and later queries
                        // are stored as data sources.
                        if (SqlDS.Queries.IndexOf(Query) != 0)
                        {
                            string dataSourceSQL = null;
                            // Resetting here keeps parameters found for an earlier stored
                            // procedure query from being inserted again for a select or custom
                            // query.
                            parameters = null;
                            // The types are compared exactly, so a subclass of these query types
                            // matches no branch and leaves dataSourceSQL null.
                            if (Query.GetType() == typeof(DevExpress.DataAccess.Sql.SelectQuery))
                            {
                                dataSourceSQL = ((DevExpress.DataAccess.Sql.SelectQuery)(Query)).GetSql(SqlDS.DBSchema);
                            }
                            else if (Query.GetType() == typeof(DevExpress.DataAccess.Sql.CustomSqlQuery))
                            {
                                dataSourceSQL = ((DevExpress.DataAccess.Sql.CustomSqlQuery)Query).Sql;
                            }
                            else if (Query.GetType() == typeof(DevExpress.DataAccess.Sql.StoredProcQuery))
                            {
                                // For a stored procedure, only its name is stored as the data
                                // source SQL.
                                dataSourceSQL = ((DevExpress.DataAccess.Sql.StoredProcQuery)Query).StoredProcName;

                                // Reads the procedure's parameter names, type IDs and default
                                // flags from the SQL Server catalog. Single quotes in the name are
                                // doubled to fit the string literal.
                                parameters = new DBCollection().GetDynamicCollections(@"select parameters.name,parameters.system_type_id,parameters.has_default_value from sys.parameters 
                                inner join sys.procedures on parameters.object_id = procedures.object_id
                                inner join sys.types on parameters.system_type_id = types.system_type_id AND parameters.user_type_id = types.user_type_id
                                where procedures.name = '" + (dataSourceSQL ?? "").Replace("'", "''") + "'");
                            }
                            if(parameters != null)
                            foreach (var parameter in parameters)
                            {
                                // The catalog names include the "@" prefix, which is removed:
                                // "@FromDate" becomes "FromDate".
                                string parameterName = ((string)parameter.name).Replace("@", "");
                                int parameterSystemType = (int)parameter.system_type_id;
                                bool hasDefaultValue = (bool)parameter.has_default_value;


                                //varchar = 167,  date = 40,  datetime = 61,  decimal = 106,  nvarchar = 231

                                var ControlType = 1;//textbox
                                // Maps the SQL Server system type ID to a control code, with 1
                                // (textbox) as the default. For example, 61 (datetime) gives 6,
                                // and 231 (nvarchar) keeps 1.
                                switch (parameterSystemType)
                                {
                                    case 56://int
                                        ControlType = 2;// number
                                        break;
                                    case 61://datetime
                                    case 40://date
                                    case 41://time
                                        ControlType = 6;// datebox
                                        break;
                                    case 104://bit
                                        ControlType = 3;// checkbox
                                        break;
                                    case 106://decimal
                                        ControlType = 4;// numberrange
                                        break;
                                }

                                // newID and ControlType are integers written into the text, and
                                // the name is sent as a parameter. The control code goes into
                                // ID_PropertyType while ID_ControlType stays NULL. Creator,
                                // modifier and company are fixed at 1.
                                SQLCmd = new SqlCommand(@"INSERT INTO dbo.[_tReport_Parameter]
                                                    ( Code ,
                                                        Name ,
                                                        IsActive ,
                                                        DateCreated ,
                                                        DateModified ,
                                                        ID_CreatedBy ,
                                                        ID_LastModifiedBy ,
                                                        ID_Company ,
                                                        Comment ,
                                                        ID_Report ,
                                                        ID_Report_DataSource ,
                                                        ID_ControlType ,
                                                        Caption ,
                                                        DataSource ,
                                                        ID_PropertyType ,
                                                        FormatKey ,
                                                        SeqNo ,
                                                        IsReportDateFilter
                                                    ) VALUES  ( 
                                                        '' , -- Code - varchar(50)
                                                        @ParameterName , -- Name - varchar(200)
                                                        1 , -- IsActive - bit
                                                        GETDATE() , -- DateCreated - datetime
                                                        GETDATE() , -- DateModified - datetime
                                                        1 , -- ID_CreatedBy - int
                                                        1 , -- ID_LastModifiedBy - int
                                                        1 , -- ID_Company - int
                                                        '' , -- Comment - varchar(200)
                                                        " + newID + @" , -- ID_Report - int
                                                        NULL , -- ID_Report_DataSource - int
                                                        NULL , -- ID_ControlType - int
                                                        @ParameterName , -- Caption - varchar(100)
                                                        NULL , -- DataSource - varchar(max)
                                                        " + ControlType + @" , -- ID_PropertyType - int
                                                        NULL , -- FormatKey - varchar(100)
                                                        0 , -- SeqNo - int
                                                        NULL  -- IsReportDateFilter - bit
                                                    )", SQLCon);
                                SQLCmd.Parameters.AddWithValue("@ParameterName", parameterName);

                                SQLCmd.ExecuteNonQuery();
                            }


                            // Adds one data source row per stored query, linked to the new report,
                            // after that query's parameter rows.
                            SQLCmd = new SqlCommand(@"INSERT INTO _tReport_DataSource (Name,SQLQuery,ID_Report) VALUES (@Name,@SQLQuery,@ID_Report);SELECT @@IDENTITY", SQLCon);
                            SQLCmd.Parameters.AddWithValue("@Name", Query.Name);
                            SQLCmd.Parameters.AddWithValue("@SQLQuery", dataSourceSQL);
                            SQLCmd.Parameters.AddWithValue("@ID_Report", newID);

                            var DSReader = SQLCmd.ExecuteReader();
                            DSReader.Read();

                            var newDSID = int.Parse(DSReader[0].ToString());
                            DSReader.Close();
                            
                        }
                    }
                    SQLCon.Close();
                    
                }
                
                // The layout is written only after all inserts have succeeded. A database
                // exception leaves no file behind, but rows already inserted stay.
                xtraReport.SaveLayout(Server.MapPath("~/App_Content/Reports/" + reportFileName), true);
            }
            
            // The client gets an empty JSON string on success; failures surface as exceptions.
            return Json("", JsonRequestBehavior.AllowGet);
        }

        public FileResult DownloadReportFile()
        {
            // Without a signed-in session object, the download is refused with an exception.
            if (Session["CurrentUser"] == null)
            {
                throw new ApplicationException("Session not initialized");
            }

            int reportId = int.Parse(Request["ID"].ToString());
            // The parsed integer ID is appended to the query, and [0] throws if no report has that
            // ID.
            var report = new DBCollection().GetCollection<Report>(@"SELECT ID, Layout, Title FROM _tReport WHERE ID = " + reportId)[0];

            // Layout holds the report as base64 text, which is decoded and loaded as a report.
            var xtraReportMemoryStream = new MemoryStream(Convert.FromBase64String(report.Layout));
            using (var xtraReport = XtraReport.FromStream(xtraReportMemoryStream, true))
            {
                var reportMemoryStream = new MemoryStream();
                // The layout is serialized again into a new stream. Its bytes become the download.
                xtraReport.SaveLayout(reportMemoryStream, true);
                // The file name is the trimmed title with double spaces removed: "Sales  Report "
                // becomes "SalesReport.repx".
                return File(reportMemoryStream.ToArray(), "application/octet-stream", report.Title.Trim().Replace("  ", "") + ".repx");
            }
        }
    }
}
