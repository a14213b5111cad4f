/*
 * Builds the grid column definitions for a JavaScript report page from a report record that the
 * stored procedure pGetReport returns for the requested ID_Report. Each active report parameter
 * becomes a JavaScript object literal string, and these are joined into one array literal in
 * ViewBag.Columns. Parameters of property type 6 that are flagged as report date filters supply
 * the default date filter name. The report's script, filter flag, record and IsStoredProc value
 * are then handed to the JsReport view.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;
using DevExpress.DataAccess.Sql;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Dynamic;
using Newtonsoft.Json.Linq;
using System.Collections;
using JSLibrary;

namespace DrateRo.Controllers
{
    public partial class ReportViewController : Controller
    {
        public ActionResult GetReportController()
        {
            // ID_Report must be present in the request and parse as an integer, or Int32.Parse
            // throws before any database call.
            int ID_Report = Int32.Parse(Request["ID_Report"].ToString());
            dynamic report = new DBCollection().GetDynamicObject("EXEC pGetReport @ID = " + ID_Report,true);
            StringBuilder columns_array = new StringBuilder();
            List<string> fields = null;
            dynamic defaultDateFilter = null;
            dynamic dateFilters = null;
            if (report.Parameters != null)
            {
                // The first date-typed parameter flagged as a report date filter becomes the
                // default, and only its Name reaches the view.
                dateFilters = ((IEnumerable<dynamic>)report.Parameters).Where(d => d.ID_PropertyType == 6 && d.IsReportDateFilter == true).ToArray();
                if(((Array)dateFilters).Length > 0) defaultDateFilter = dateFilters[0];
                fields = new List<string>();
                foreach (dynamic parameter in (IEnumerable)report.Parameters)
                {
                    if (parameter.IsActive  == true)
                    {
                        // Name and caption are passed through JavaScriptStringEncode so they fit
                        // inside the single-quoted literals, and the caption falls back to Name
                        // when it is null.
                        string dataField = "dataField:'" + HttpUtility.JavaScriptStringEncode(Convert.ToString(parameter.Name)) + "'";
                        string caption = "caption:'" + HttpUtility.JavaScriptStringEncode(Convert.ToString((parameter.Caption != null) ? parameter.Caption : parameter.Name)) + "'";
                        string alignment = null;
                        // The missing control type is written back onto the parameter object, so
                        // the control-type check further down always finds a value.
                        if (parameter.ID_ControlType == null) parameter.ID_ControlType = 1;
                        // A missing property type defaults to 1, which gives a string column with
                        // a contains filter.
                        int propertyType = parameter.ID_PropertyType == null ? 1 : parameter.ID_PropertyType;
                        string dataType = null;
                        string sql = null;
                        string formatKey = null;
                        string param = "ID_ReportParameter:" + parameter.ID;
                        string parent = "ID_Parent:" + parameter.ID_Report;
                        string filterOperation = null;
                        switch (propertyType)
                        {
                            case 1:
                                dataType = "string";
                                filterOperation = "selectedFilterOperation:'contains'";
                                break;
                            case 2:
                            case 4:
                            case 5:
                                dataType = "number";
                                break;
                            case 3:
                                dataType = "boolean";
                                break;
                            case 6:
                                dataType = "date";
                                filterOperation = "selectedFilterOperation:'='";
                                break;
                            case 7:
                            case 8:
                            case 9:
                                dataType = "object";
                                break;
                        }
                        // A parameter named "ID" gets width:100, and every other parameter gets
                        // width:200.
                        Int32 columnWidth = parameter.Name == "ID" ? 100 : 200;
                        string width = "width:" + columnWidth;
                        dataType = "dataType:'" + dataType + "'";
                        string source = null;

                        if (parameter.ID_ControlType != null)
                        {
                            int controlType = parameter.ID_ControlType;
                            // Only control types 3 and 17 get controlType, left alignment and an
                            // SQL entry built by _EncryptSQL. A missing DataSource throws and
                            // aborts the whole action.
                            if (controlType == 3 || controlType == 17)
                            {
                                source = "controlType:" + controlType;
                                if(parameter.DataSource == null) throw new Exception ("DataSource not specified.");
                                alignment = "alignment:'left'";
                                sql = "SQL:'" + System.Web.Mvc.HtmlHelperExtensions._EncryptSQL(parameter.DataSource,false) + "'";
                                if (parameter.FormatKey != null) formatKey = "FormatKey:'"+ HttpUtility.JavaScriptStringEncode(Convert.ToString(parameter.FormatKey)) + "'";
                            }
                        }
                        // Null parts are dropped, and the rest keep this order. Example: an active
                        // string parameter with ID 12, Name "Name", no caption and ID_Report 5
                        // gives
                        // {dataField:'Name',ID_Parent:5,ID_ReportParameter:12,selectedFilterOperation:'contains',dataType:'string',width:200,caption:'Name'}.
                        fields.Add("{" + string.Join(",", (new string[] { dataField, parent, param, filterOperation, alignment, dataType, width, caption, source, sql, formatKey }).Where(s => s != null).ToArray()) + "}");
                    }
                }
            }

            // fields is null when the report has no Parameters, and then ViewBag.Columns is never
            // assigned. When every parameter is inactive, ViewBag.Columns is set to null
            // explicitly.
            if (fields != null)
            {
                if (fields.Count > 0)
                {
                    columns_array.Append("[" + string.Join(",", fields) + "]");
                    ViewBag.Columns = columns_array.ToString();
                }
                else
                {
                    ViewBag.Columns = null;
                }

            }

            ViewBag.ReportScript = (report.Script != null) ? report.Script : "";
            // ShowFilter is true whenever Parameters exists, even if none of them is active.
            ViewBag.ShowFilter = (report.Parameters != null);
            ViewBag.CurrentReport = report;
            ViewBag.DefaultDateFilter = defaultDateFilter != null ? defaultDateFilter.Name : null;
            // The report must carry a non-null IsStoredProc, because a null cannot be cast to
            // bool.
            ViewBag.IsStoredProc = (bool)report.IsStoredProc;
            return View("JsReport");
        }
    }
}
