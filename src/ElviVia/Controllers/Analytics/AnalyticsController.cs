/*
 * Shows DevExpress dashboards that are stored as XML files under App_Content/Dashboards. Index,
 * DashboardViewerPartial and DashboardViewerPartialExport each build a DashboardSourceModel from a
 * dashboard file name. Its loading callback reads that file only when the viewer asks for it. Its
 * connection callback points every OLAP data source at the server and catalog in app settings,
 * keeping only the cube name written in the dashboard. File names are resolved to full paths and
 * refused if they leave the dashboards folder.
 */
using System.IO;
using System.Web.Mvc;
using DevExpress.DashboardWeb.Mvc;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DashboardWeb;
using System.Configuration;
using DevExpress.DataAccess.Sql;

namespace ElviVia.Controllers.Analytics
{
    public class AnalyticsController : Controller
    {
        #region Openninh dashboard
        public ActionResult Index()
        {
            // The Request indexer looks through the query string, form, cookies and server
            // variables; if no value is found it returns null and ToString throws.
            string DashboardFileName = Request["DashboardFileName"].ToString();
            ViewBag.DashboardFilePath = DashboardFileName;
            DashboardSourceModel model = DashboardViewerSettings.Model(DashboardFileName);
            return View(model);
        }

        #endregion

        public ActionResult JsDashboard() {
            return View();
        }

        public ActionResult Designer()
        {
            return View();
        }

        public ActionResult Wrapper(string ViewName)
        {
            ViewBag.ViewName = ViewName;
            return View();
        }

        #region Start Settings
        private class DashboardViewerSettings
        {
            /// <summary>
            /// The callbacks capture FilePath, so the file is located and read each time the viewer
            /// loads the dashboard, not when the model is built.
            /// </summary>
            public static DashboardSourceModel Model(string FilePath)
            {
                var model = new DashboardSourceModel()
                {
                    DashboardId = "SalesDashboard",
                    DashboardLoading = (sender, e) => {
                        var StrXML = System.IO.File.ReadAllText(ResolveDashboardPath(FilePath));
                        // The text goes through a memory stream and back, producing the same
                        // string that was read from the file.
                        using (Stream stream = GenerateStreamFromString(StrXML))
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                e.DashboardXml = reader.ReadToEnd();
                            }
                        }
                    },
                    ConfigureDataConnection = (sender, e) =>
                    {
                        // Only OLAP parameters are handled; with any other type, dataParams is
                        // null and the next line throws.
                        var dataParams = e.ConnectionParameters as OlapConnectionParameters;
                        var strConnectionParams = dataParams.ConnectionString.Split(';');
                        var cubeName = null as string;
                        // For "Provider=MSOLAP;Data Source=x;Cube Name=Sales", the key CUBE NAME
                        // matches after upper-casing and cubeName becomes Sales. Keys with
                        // surrounding spaces do not match, and a later match overwrites an earlier
                        // one.
                        foreach (var prm in strConnectionParams)
                        {
                            var keyValue = prm.Split('=');
                            if (keyValue[0].ToUpper() == "CUBE NAME")
                            {
                                cubeName = keyValue[1];
                            }
                        }
                        var server = ConfigurationManager.AppSettings["SASS_DataSource"];
                        var initialCatalog = ConfigurationManager.AppSettings["SASS_InitialCatalog"];
                        // The rebuilt string keeps no other setting from the dashboard's own
                        // connection; the provider and the 1200-second timeout are fixed here.
                        dataParams.ConnectionString = "provider=msolap;data source=" + server + ";"
                            + "initial catalog=" + initialCatalog + ";"
                            + "timeout=1200;"
                            + "Cube Name=" + cubeName + ";";
                    }
                };
                return model;
            }

            private static string ResolveDashboardPath(string FilePath)
            {
                var baseFolder = Path.GetFullPath(System.Web.Hosting.HostingEnvironment.MapPath("~/App_Content/Dashboards/"));
                // Adding the trailing separator makes the prefix check below reject a sibling
                // folder such as Dashboards2, whose path also starts with Dashboards.
                if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseFolder += Path.DirectorySeparatorChar;
                }
                // ".xml" is appended and dot segments are resolved. Sales maps to
                // Dashboards/Sales.xml, while ../Web resolves outside the base folder and throws
                // FileNotFoundException.
                var fullPath = Path.GetFullPath(Path.Combine(baseFolder, FilePath + ".xml"));
                if (!fullPath.StartsWith(baseFolder, System.StringComparison.OrdinalIgnoreCase))
                {
                    throw new FileNotFoundException("Dashboard not found.", FilePath);
                }
                return fullPath;
            }
        }

        #endregion

        #region DataSource GenerateSteamFromString
        /// <summary>
        /// The writer is left undisposed so the stream stays open, and Position is reset to 0 so a
        /// reader starts at the first byte.
        /// </summary>
        static Stream GenerateStreamFromString(string s)
        {
            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }
        #endregion

        #region Dashboard
        /// <summary>
        /// Turns off ASP.NET request validation for this action, so posted values that look like
        /// markup are not rejected.
        /// </summary>
        [ValidateInput(false)]
        public ActionResult DashboardViewerPartial(string DashboardFileName)
        {
            return PartialView("_DashboardViewerPartial", DashboardViewerSettings.Model(DashboardFileName));
        }

        public FileStreamResult DashboardViewerPartialExport(string DashboardFileName)
        {
            // The export builds the same model as the viewer, so the exported file uses the same
            // dashboard XML and OLAP connection rewrite.
            DashboardSourceModel model = DashboardViewerSettings.Model(DashboardFileName);
            return DashboardViewerExtension.Export("DashboardViewer", model);
        }
        #endregion
    }
}
