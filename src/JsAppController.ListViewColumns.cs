/*
 * Holds the Item Excel header names and builds dxDataGrid column literals from a list view's field
 * metadata. GetListViewColumns walks ModeListViewDetails in order and emits one object string per
 * entry. The shared forceMinify flag is passed along whenever a lookup column's SQL is encrypted.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {
        // Item Excel headers, compared after TrimCell strips the spaces ("IAMS Code" reads "IAMSCode").
        const string f_IAMSCODE = "IAMSCode";
        const string f_QTY = "Quantity";
        const string f_UNITPRICE = "UnitPrice";
        const string f_DESC = "Description";

        /// <summary>
        /// Passed to _EncryptSQL for every lookup column's SQL.
        /// </summary>
        bool forceMinify = false;

        /// <summary>
        /// One dxDataGrid column definition for each ModeListViewDetails entry of the list view, e.g.
        /// "{dataField:'Salary',caption:'Salary',dataType:'number',format:'#,##0.00',allowEditing:false}";
        /// a lookup column (control type 3) carries its encrypted SQL for GetDataCollection.
        /// </summary>
        private List<string> GetListViewColumns(dynamic ListView, bool IsAllowEditing)
        {
            var columns = new List<string>();
            foreach (dynamic detail in (IEnumerable<dynamic>)ListView.ModeListViewDetails)
            {
                string dataType = null, format = null;
                // A null ID_Type maps to -1. That value, type 1 and types 7 and above set no
                // dataType, which leaves the choice to the grid. Types 4 and 5 both get the
                // "#,##0.00" format.
                switch (detail.ID_Type != null ? int.Parse(detail.ID_Type.ToString()) : -1)
                {
                    case 2: dataType = "number"; break;
                    case 3: dataType = "boolean"; break;
                    case 4:
                    case 5: dataType = "number"; format = "#,##0.00"; break;
                    case 6: dataType = "date"; break;
                }
                // Absent parts are null and filtered out, so a column with no width, type or SQL
                // leaves no empty entries between commas. Caption falls back to Name, and a Width
                // of 0 is omitted.
                columns.Add("{" + string.Join(",", new string[] {
                    "dataField:'" + detail.Name + "'",
                    "caption:'" + (detail.Caption ?? detail.Name) + "'",
                    detail.Width != null && detail.Width > 0 ? "width:" + detail.Width : null,
                    detail.IsVisible == false ? "visible:false" : null,
                    dataType != null ? "dataType:'" + dataType + "'" : null,
                    format != null ? "format:'" + format + "'" : null,
                    detail.ID_ControlType == 3 && detail.DataSource != null ? "SQL:'" + HtmlHelperExtensions._EncryptSQL(detail.DataSource, forceMinify) + "'" : null,
                    "allowEditing:" + (IsAllowEditing ? "true" : "false")
                }.Where(s => s != null)) + "}");
            }
            return columns;
        }
    }
}
