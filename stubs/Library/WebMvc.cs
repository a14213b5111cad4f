// Stand-in for DevExpress.Web.Mvc (report designer/viewer extensions) and DevExpress.DashboardWeb.Mvc (dashboard viewer):
// the designer posts the layout XML back in a form field, the document viewer runs the report's main query and shows
// its rows as a plain HTML table, the dashboard viewer shows the dashboard XML's title, OLAP connections and items.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Xml.Linq;
using DevExpress.DashboardWeb.Mvc;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Sql;
using DevExpress.XtraReports.UI;

namespace DevExpress.Web.Mvc
{
    public static class ReportDesignerExtension
    {
        // The layout posted by the designer form: base64 of the layout XML (raw XML would fail request validation).
        public static byte[] GetReportXml(string name) => Convert.FromBase64String(HttpContext.Current.Request.Form[name]);

        // The designer's model: the report's layout XML.
        public static string GetModel(XtraReport report) => report.ToXml().ToString();
    }

    public static class ViewerHtmlHelpers
    {
        static string E(object v) => HttpUtility.HtmlEncode(Convert.ToString(v, CultureInfo.CurrentCulture));

        public static MvcHtmlString DocumentViewer(this HtmlHelper html, XtraReport report, string title = null)
        {
            var sb = new StringBuilder("<div class=\"document-viewer\"><h2>");
            sb.Append(E(title ?? (report?.FindControl("txtReportTitle", true) as XRLabel)?.Text ?? report?.Name)).Append("</h2>");
            var range = report?.FindControl("lblReportDateRange", true) as XRLabel;
            if (range != null && range.Visible && !string.IsNullOrEmpty(range.Text)) sb.Append("<p class=\"date-range\">").Append(E(range.Text)).Append("</p>");
            var ds = report?.DataSource as SqlDataSource;
            var query = ds?.Queries.FirstOrDefault(q => !string.Equals(q.Name, "DsCompany", StringComparison.OrdinalIgnoreCase));
            if (query != null)
            {
                using (var conn = new SqlConnection(ds.Connection.ConnectionString))
                using (var cmd = conn.CreateCommand())
                {
                    if (query is StoredProcQuery sp)
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = sp.StoredProcName;
                    }
                    else cmd.CommandText = query is SelectQuery s ? s.GetSql(ds.DBSchema) : ((CustomSqlQuery)query).Sql;
                    foreach (var p in query.Parameters)
                    {
                        object v = p.Value;
                        if (v != null && p.Type != null && !p.Type.IsInstanceOfType(v)) v = Convert.ChangeType(v, p.Type, CultureInfo.InvariantCulture);
                        cmd.Parameters.AddWithValue(p.Name.StartsWith("@") ? p.Name : "@" + p.Name, v ?? DBNull.Value);
                    }
                    conn.Open();
                    using (var r = cmd.ExecuteReader())
                    {
                        sb.Append("<table border=\"1\"><thead><tr>");
                        for (int i = 0; i < r.FieldCount; i++) sb.Append("<th>").Append(E(r.GetName(i))).Append("</th>");
                        sb.Append("</tr></thead><tbody>");
                        while (r.Read())
                        {
                            sb.Append("<tr>");
                            for (int i = 0; i < r.FieldCount; i++) sb.Append("<td>").Append(E(r.GetValue(i))).Append("</td>");
                            sb.Append("</tr>");
                        }
                        sb.Append("</tbody></table>");
                    }
                }
            }
            return new MvcHtmlString(sb.Append("</div>").ToString());
        }

        // SQL Server Analysis Services can't be had: each OLAP data source shows the connection string that the
        // model's ConfigureDataConnection built, with no cube data.
        public static MvcHtmlString DashboardViewer(this HtmlHelper html, DashboardSourceModel model)
        {
            var x = XElement.Parse(model.LoadDashboardXml());
            var sb = new StringBuilder("<div class=\"dashboard-viewer\" id=\"").Append(E(model.DashboardId)).Append("\"><h2>")
                .Append(E((string)x.Attribute("Title"))).Append("</h2><ul class=\"data-sources\">");
            foreach (var d in x.Elements("DataSource"))
            {
                string cs = (string)d.Attribute("ConnectionString");
                if (string.Equals((string)d.Attribute("Type"), "OLAP", StringComparison.OrdinalIgnoreCase))
                {
                    var p = new OlapConnectionParameters(cs);
                    model.ConfigureDataConnection?.Invoke(model, new ConfigureDataConnectionWebEventArgs { ConnectionParameters = p });
                    cs = p.ConnectionString + " (OLAP server not available: no cube data)";
                }
                sb.Append("<li>").Append(E(d.Attribute("Name")?.Value)).Append(": ").Append(E(cs)).Append("</li>");
            }
            sb.Append("</ul>");
            foreach (var i in x.Elements("Item"))
                sb.Append("<div class=\"dashboard-item\"><h3>").Append(E(i.Attribute("Name")?.Value)).Append("</h3><p>")
                  .Append(E(i.Attribute("Type")?.Value)).Append(" from ").Append(E(i.Attribute("DataSource")?.Value)).Append("</p></div>");
            return new MvcHtmlString(sb.Append("</div>").ToString());
        }
    }
}

namespace DevExpress.DashboardWeb.Mvc
{
    public class DashboardLoadingEventArgs : EventArgs
    {
        public string DashboardXml { get; set; }
    }

    public class ConfigureDataConnectionWebEventArgs : EventArgs
    {
        public DataConnectionParametersBase ConnectionParameters { get; set; }
    }

    public class DashboardSourceModel
    {
        public string DashboardId { get; set; }
        public EventHandler<DashboardLoadingEventArgs> DashboardLoading { get; set; }
        public EventHandler<ConfigureDataConnectionWebEventArgs> ConfigureDataConnection { get; set; }

        public string LoadDashboardXml()
        {
            var e = new DashboardLoadingEventArgs();
            DashboardLoading?.Invoke(this, e);
            return e.DashboardXml;
        }
    }

    public static class DashboardViewerExtension
    {
        public static FileStreamResult Export(string name, DashboardSourceModel model) =>
            new FileStreamResult(new MemoryStream(Encoding.UTF8.GetBytes(model.LoadDashboardXml())), "text/xml") { FileDownloadName = name + ".xml" };
    }
}
