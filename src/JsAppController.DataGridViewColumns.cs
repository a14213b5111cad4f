/*
 * Turns a list view's detail rows into a JavaScript array literal of column definitions, one
 * object per visible detail. Each detail's flags and type ids become small "key:value" text
 * fragments, left null when an option does not apply, and the non-null fragments are joined into
 * one object. For select-box columns, the data source query either runs through DBCollection while
 * the string is built, so its rows are embedded as JSON, or its text is passed through
 * _EncryptSQL.
 */
using System;
using System.Web.Mvc;
using System.Web.Configuration;
using System.Web.Security;
using System.Collections.Generic;
using System.Linq;

using JSLibrary;
using System.Data.SqlClient;
using System.Data;
using System.Timers;
using ElviVia.Utility;
using System.Net.Http;
using System.Web;

using DevExpress.XtraReports.UI;
using DevExpress.DataAccess.Sql;
using DevExpress.DataAccess.ConnectionParameters;
#pragma warning disable 649
using System.Web.Http;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {

        private string DataGridViewColumns(string PropertyName, dynamic ListView)
        {
            List<string> lstCol = new List<string>();
            foreach (dynamic detail in ListView.ModeListViewDetails)
            {
                // Only an explicit false hides a column, so a null IsVisible still produces a
                // column.
                if (detail.IsVisible != false)
                {
                    string idColumn = "ID_Column : " + detail.ID;
                    string idModelProperty = null;
                    if (detail.ID_ModelProperty != null)
                    {
                        idModelProperty = "ID_ModelProperty : " + detail.ID_ModelProperty;
                    }

                    string data = "data:'" + detail.Name + "'";
                    string caption = "caption:'" + detail.Caption + "'";
                    string width = (detail.Width > 0) ? ("width:" + detail.Width) : null;
                    string type = null;
                    string format = null;
                    // A null IsAllowEdit emits AllowEdit:false but not readOnly:true; only an
                    // explicit false emits both.
                    string readOnly = (detail.IsAllowEdit == false) ? "readOnly:true" : null;
                    string allowEdit = (detail.IsAllowEdit != true) ? "AllowEdit:false" : null;
                    string editor = null;
                    string className = null;
                    string dataSource = null;
                    string sql = null;
                    string displayProperty = null;

                    // A missing ID_Type becomes -1 and skips the switch, and unlisted ids leave
                    // type null, so such columns get no type, format or className.
                    int colDataType = (detail.ID_Type != null) ? Int32.Parse(detail.ID_Type.ToString()) : -1;
                    if (colDataType != -1)
                    {
                        switch (colDataType)
                        {
                            case 2:
                                type = "type:'numeric'";
                                break;
                            case 3:
                                type = "type:'checkbox'";
                                className = "className:'htCenter htMiddle'";
                                break;
                            case 4:
                            // Ids 4 and 5 share the numeric setup and also get a
                            // thousands-separated, two-decimal format.
                            case 5:
                                type = "type:'numeric'";
                                format = "format:'0,0.00'";
                                break;
                        }
                    }

                    int id_ControlType = (detail.ID_ControlType != null) ? Int32.Parse(detail.ID_ControlType.ToString()) : -1;
                    bool isRequired = detail.IsRequired;
                    if (id_ControlType != -1)
                    {
                        switch (id_ControlType) {
                            // Control type 17 always gets the _EncryptSQL result of DataSource,
                            // without the null check done for select boxes.
                            case 17:
                                editor = "dxListView";
                                sql = HtmlHelperExtensions._EncryptSQL(detail.DataSource, forceMinify);
                                break;
                            case 3:
                                editor = "dxSelectBox";
                                if (detail.DataSource != null)
                                {
                                    // With IsLoadData true, the query runs now and its table is
                                    // embedded as a dataSource array; otherwise only the
                                    // _EncryptSQL text is emitted and no rows are included.
                                    if (detail.IsLoadData == true)
                                    {
                                        dataSource = "dataSource : " + JsonHelper.ConvertDataTabletoString(new DBCollection().getDataTable(detail.DataSource));
                                    }
                                    else
                                    {
                                        sql = HtmlHelperExtensions._EncryptSQL(detail.DataSource, forceMinify);
                                    }
                                }
                                break;
                        }
                    }

                    // The key is added only after both switches, so an editor or SQL value that
                    // was never set stays null and is dropped at the join.
                    editor = (editor != null) ? ("editor: '" + editor + "'") : null;
                    sql = (sql != null) ? ("SQL:'" + sql + "'") : null;

                    if (detail.DisplayProperty != null)
                    {
                        displayProperty = "DisplayProperty:'" + detail.DisplayProperty + "'";
                    }

                    string validator = null;
                    string isValidated = null;
                    // Checkbox and untyped columns get the validator pair, but numeric ones (ids
                    // 2, 4, 5) do not.
                    if (type != "type:'numeric'")
                    {
                        validator = "validator : _.ColumnValidator";
                        // For a required column the generated function returns false for a null
                        // value; otherwise it always returns true.
                        isValidated = "IsValidated : function(c,value) { \r\n" +
                                "                    " + (isRequired ? "if (     value === null) return false;" : "") + "\r\n" +
                                "                        return true;\r\n" +
                                "                    }";
                    }

                    var currentColClassName = "currentColClassName: 'currentColumn'";
                    var required = isRequired ? "IsRequired : true" : null;

                    // The array order sets the key order in the output, and allowInvalid:true is
                    // the only fragment every visible column gets.
                    lstCol.Add("{" + string.Join(",",
                        new string[] { data, idColumn, idModelProperty, caption, width, type, format, editor, allowEdit, sql, dataSource, readOnly, displayProperty, className, validator, "allowInvalid: true", isValidated, currentColClassName, required }.Where(s => s != null).ToArray()) + "}");
                }
            }

            // Two visible details give "[{...},{...}]", and none give "[]".
            return "[" + string.Join(",", lstCol) + "]";
        }
    }
}
