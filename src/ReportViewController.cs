/*
 * Builds the viewer page for one saved report and hands the prepared DevExpress report to the
 * Index view. It loads the report row by ID and takes its layout from a .repx file, from a stored
 * base64 layout, or as a blank report. It then points the SQL data source at the application
 * connection string. Request values filter the first query that is not named DSCOMPANY: a stored
 * procedure gets its parameter values set, and custom SQL gets AND conditions plus query
 * parameters appended. Report parameters named after the session user are then filled in, and an
 * audit entry is written on a background thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.IO;
using DevExpress.XtraReports.UI;
using JSLibrary;
using JSLibrary.JSCommonModel;
using DevExpress.DataAccess.Sql;
using DevExpress.XtraReports.Parameters;
using Newtonsoft.Json.Linq;

using System.Text;

namespace DrateRo.Controllers
{
    public partial class ReportViewController : Controller
    {
        [Route("~/Viewer")]
        public ActionResult Viewer()
        {
            // A missing ID fails at ToString and a non-numeric one fails at int.Parse.
            int ID = int.Parse(Request["ID"].ToString());
            // Only the first row of the lookup is used, so an ID with no row leaves the list empty
            // and the [0] index throws.
            Report report = new DBCollection().GetCollection<Report>("SELECT ID, Layout, ReportFile, Title FROM _tReport WHERE ID = " + ID)[0];
            XtraReport r = null;
            XRLabel lblDateRange = null;
            // A named report file takes precedence over the stored Layout. Only a file-based
            // report has its date range label looked up, so the label stays null for layouts
            // loaded from the database.
            if (report.ReportFile != null)
            {
                r = XtraReport.FromFile(Server.MapPath("~/App_Content/Reports/" + report.ReportFile + ".repx"), true);
                ((SqlDataSource)r.DataSource).Connection.ConnectionString = JSCommon.GetSQLConnectionString();
                lblDateRange = r.FindControl("lblReportDateRange", true) as XRLabel;

            }
            else if (report.Layout == null)
            {
                r = new XtraReport();
            }
            else
            {
                // Layout holds a base64-encoded serialized report, which is decoded and loaded
                // from memory; its data source is expected to be a SqlDataSource.
                r = XtraReport.FromStream(new MemoryStream(Convert.FromBase64String(report.Layout)), true);
                ((SqlDataSource)r.DataSource).Connection.ConnectionString = JSCommon.GetSQLConnectionString();
            }
            // The DSCOMPANY test ignores case. Only queries[0] of the remaining list is filtered
            // below, and a report with no data source gives an empty list.
            List<SqlQuery> queries = r.DataSource == null ? new List<SqlQuery>() : ((SqlDataSource)r.DataSource).Queries.Where(q => q.Name.ToUpper() != "DSCOMPANY").ToList();
            // RemoteUrl passes the caller's BaseUri into the report as a hidden parameter, and
            // turning off RequestParameters keeps the viewer from prompting for values.
            r.Parameters.Add(new Parameter { Name = "RemoteUrl", Value = Request["BaseUri"], Visible = false });
            r.RequestParameters = false;
            if (queries.Count == 0)
            {
                // A blank report has no query to filter.
            }
            else if (queries[0].GetType() == typeof(StoredProcQuery))
            {
                // ReportParams is a JSON object whose property names match the procedure
                // parameters without '@'; for example, {"ID_Branch":5} sets @ID_Branch to 5.
                string ReportParams = Request["ReportParams"] == null ? "" : Request["ReportParams"].ToString();
                if (ReportParams.Length > 0)
                {
                    JObject o = JObject.Parse(ReportParams);
                    foreach (QueryParameter p in ((StoredProcQuery)queries[0]).Parameters)
                    {
                        foreach (JProperty prop in o.Properties())
                        {
                            if (prop.Name == p.Name.Replace("@", ""))
                            {
                                // The value type the parameter already holds decides the
                                // conversion: date parameters get the JSON text parsed as a
                                // DateTime, and all others take the token as it is.
                                if (p.Value.GetType() == typeof(DateTime))
                                {
                                    if (prop.Value != null)
                                    {
                                        p.Value = DateTime.Parse(prop.Value.ToString());
                                    }
                                    else
                                    {
                                        p.Value = null;
                                    }
                                }
                                else
                                {
                                    p.Value = prop.Value;
                                }

                            }
                        }
                    }
                }
            }
            else
            {
                // Every condition below is appended with a leading AND, so the query text must
                // contain a WHERE first.
                CustomSqlQuery cq = queries[0] as CustomSqlQuery;
                string query = cq.Sql;
                // The literals of the filter and the values of the report parameters reach the SQL as these parameters.
                var QueryParameters = new Dictionary<string, object>();
                // For example, "SELECT * FROM T" becomes "SELECT * FROM T WHERE (1 = 1)", and
                // later clauses can then start with AND.
                if (!query.ToUpper().Contains("WHERE"))
                {
                    query += " WHERE (1 = 1)";
                }
                // The literal text "null" counts as no filter. FilterString is the base64 of UTF-8
                // filter text, which SQLFilter.Where turns into a condition while adding its
                // values to QueryParameters.
                string FilterString = Request["FilterString"] != null && Request["FilterString"] != "null" ? Request["FilterString"].ToString() : null;
                if (FilterString != null && FilterString.Trim().Length > 0)
                {
                    query += " AND " + SQLFilter.Where(Encoding.UTF8.GetString(Convert.FromBase64String(FilterString)), QueryParameters);
                }

                List<string> LikeClauses = new List<string>();
                string FullTextSearch = Request["FullTextSearch"] != null ? Request["FullTextSearch"].ToString() : null;
                if (FullTextSearch != null && FullTextSearch.Trim().Length > 0)
                {
                    // The column list comes from the schema of the query as filtered so far,
                    // together with the parameters collected so far. Each column gets a LIKE test,
                    // with non-string columns cast to VARCHAR(100), and the tests are joined with
                    // OR. For example, "ab" over Name and Amount gives AND (Name LIKE '%ab%' OR
                    // CAST(Amount AS VARCHAR(100)) LIKE '%ab%').
                    foreach (DataRow row in JSCommon.SQL.GetSQLSchema(query, true, QueryParameters).Rows)
                    {
                        Type columnType = (Type)row["DataType"];
                        string columnName = row["ColumnName"].ToString();
                        if (columnType == typeof(string))
                        {
                            // Single quotes in the search term are doubled so that it stays one
                            // SQL string literal.
                            LikeClauses.Add(columnName + " LIKE '%" + FullTextSearch.Replace("'", "''") + "%'");
                        }
                        else
                        {
                            columnName = "CAST(" + columnName + " AS VARCHAR(100))";
                            LikeClauses.Add(columnName + " LIKE '%" + FullTextSearch.Replace("'", "''") + "%'");
                        }
                    }
                    query += " AND (" + string.Join(" OR ", LikeClauses) + ")";
                }

                // Each ReportParams property becomes a condition on the column of the same name. A
                // scalar gives an equality test, and an array gives an IN list with one parameter
                // per element, so {"Status":[1,2]} yields AND (Status IN (two placeholders)).
                string ReportParams = Request["ReportParams"] != null ? Request["ReportParams"].ToString() : null;
                if (ReportParams != null && ReportParams != "")
                {
                    JObject o = JObject.Parse(ReportParams);
                    foreach (JProperty prop in o.Properties())
                    {
                        JToken t = o[prop.Name];
                        if (t.GetType() == typeof(JArray))
                        {
                            string arr = string.Join(",", ((JArray)t).Select(v => SQLFilter.Parameter(((JValue)v).Value, QueryParameters)).ToList());
                            query += " AND (" + SQLFilter.Column(prop.Name) + " IN (" + arr + "))";
                        }
                        else
                        {
                            query += " AND (" + SQLFilter.Column(prop.Name) + " = " + SQLFilter.Parameter(((JValue)t).Value, QueryParameters) + ")";
                        }
                    }
                }
                {
                    // The date range label is cleared on every request, so it shows text only when
                    // a range is applied below.
                    string columnName = Request["DateRangeParameter"];
                    if (lblDateRange != null)
                    {
                        lblDateRange.DataBindings.Clear();
                        lblDateRange.Text = "";
                    }
                    // A date range needs a column name plus a JSON object with startDate and
                    // endDate. Both dates are cut to yyyy/MM/dd and compared with the column cast
                    // to DATE, so the whole end day is included.
                    if (columnName != null && Request["DateRangeParameterValue"] != "null")
                    {
                        dynamic o = JObject.Parse(Request["DateRangeParameterValue"].ToString());
                        string startDate = DateTime.Parse(o.startDate.ToString()).ToString("yyyy/MM/dd");
                        string endDate = DateTime.Parse(o.endDate.ToString()).ToString("yyyy/MM/dd");

                        if (!query.ToUpper().Contains("WHERE"))
                        {
                            query += " WHERE (-1 = -1)";
                        }

                        query += " AND CAST(" + SQLFilter.Column(columnName) + " AS DATE) BETWEEN '" + startDate + "' AND '" + endDate + "'";
                        if (lblDateRange != null)
                        {
                            lblDateRange.Text = "From " + startDate + " To " + endDate;
                            lblDateRange.Visible = true;
                        }
                    }
                    // The rebuilt SQL and the collected parameters are written back only here,
                    // after all conditions are added. Each parameter's Type is taken from its
                    // value, and a null value gets a null Type.
                    cq.Sql = query;
                    cq.Parameters.AddRange(QueryParameters.Select(p => new QueryParameter { Name = p.Key, Type = p.Value?.GetType(), Value = p.Value }));
                }
            }
            ViewBag.Title = report.Title;
            // The session user is dynamic and must expose ID_UserGroup, ID, Name and ID_Session
            // for the report parameters with matching names; parameters with any other name keep
            // their values.
            dynamic CurrentUser = Session["CurrentUser"];

            if (r.Parameters != null)
            {
                foreach (Parameter r_Param in r.Parameters)
                {
                    switch (r_Param.Name)
                    {
                        case "ID_UserGroup":
                            r_Param.Value = int.Parse(CurrentUser.ID_UserGroup.ToString());
                            break;
                        case "ID_CurrentUser":
                            r_Param.Value = int.Parse(CurrentUser.ID.ToString());
                            break;
                        case "CurrentUser":
                            r_Param.Value = CurrentUser.Name;
                            break;
                        case "ID_Session":
                            r_Param.Value = int.Parse(CurrentUser.ID_Session.ToString());
                            break;

                        default:
                            break;
                    }
                }
            }

            // The summary is built on the request thread, and the audit thread captures it
            // together with ID and CurrentUser.
            string Summary = CurrentUser.Name + " has viewed report (" + report.Title + ")";

            // The audit write runs on its own thread so the view is returned without waiting for
            // the database; marking it as a background thread lets it stop the process from
            // exiting.
            new Thread(new ThreadStart(delegate
            {
                Thread.CurrentThread.IsBackground = true;

                // An exception left on this thread would end the whole process, so a failed audit entry is only logged.
                try
                {
                    using (SqlConnection conn = JSCommon.GetSQLConnection())
                    {
                        conn.Open();

                        SqlCommand cmd = new SqlCommand();
                        cmd.Connection = conn;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = "pGenerateAuditTrail";
                        // The audit row records the viewing session, the viewed report ID and the
                        // summary, along with fixed model and audit type codes and notification
                        // switched off.
                        cmd.Parameters.Add(new SqlParameter { ParameterName = "@ID_Session", Value = CurrentUser.ID_Session });
                        cmd.Parameters.Add(new SqlParameter { ParameterName = "@ID_Model", Value = 3195 });
                        cmd.Parameters.Add(new SqlParameter { ParameterName = "@ID_AuditType", Value = 4 });
                        cmd.Parameters.Add(new SqlParameter { ParameterName = "@IsSendNotification", Value = false });
                        cmd.Parameters.Add(new SqlParameter { ParameterName = "@ID_CurrentObject", Value = ID });
                        cmd.Parameters.Add(new SqlParameter { ParameterName = "@Description", Value = Summary });

                        cmd.ExecuteNonQuery();
                        conn.Close();
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is kept, written to the console.
                    Console.WriteLine(ex.Message);
                }
            })).Start();



            // The Index view gets the fully prepared XtraReport as its model.
            return View("Index", r);
        }


    }
}
