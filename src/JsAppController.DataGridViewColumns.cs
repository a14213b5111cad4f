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
            foreach (dynamic CEReverseDetailsXML in ListView.ModeListViewDetails)
            {
                // A null IsVisible counts as visible. Only an explicit false hides the column.
                if (CEReverseDetailsXML.IsVisible != false)
                {
                    string s1 = "ID_Column : " + CEReverseDetailsXML.ID;
                    string s2 = null;
                    if (CEReverseDetailsXML.ID_ModelProperty != null)
                    {
                        s2 = "ID_ModelProperty : " + CEReverseDetailsXML.ID_ModelProperty;
                    }

                    string s3 = "data:'" + CEReverseDetailsXML.Name + "'";
                    string s4 = "caption:'" + CEReverseDetailsXML.Caption + "'";
                    string s5 = (CEReverseDetailsXML.Width > 0) ? ("width:" + CEReverseDetailsXML.Width) : null;
                    string s6 = null;
                    string s7 = null;
                    // readOnly is emitted only when IsAllowEdit is explicitly false.
                    // AllowEdit:false below is also emitted when it is null, so a null setting
                    // yields AllowEdit:false without readOnly.
                    string s8 = (CEReverseDetailsXML.IsAllowEdit == false) ? "readOnly:true" : null;
                    string s9 = (CEReverseDetailsXML.IsAllowEdit != true) ? "AllowEdit:false" : null;
                    string s10 = null;
                    string s11 = null;
                    string s12 = null;
                    string s13 = null;
                    string s14 = null;

                    // ID_Type goes through ToString and Int32.Parse, so a non-numeric value throws
                    // FormatException. A number not handled below leaves the type and format
                    // unset.
                    int colDataType = (CEReverseDetailsXML.ID_Type != null) ? Int32.Parse(CEReverseDetailsXML.ID_Type.ToString()) : -1;
                    if (colDataType != -1)
                    {
                        switch (colDataType)
                        {
                            case 2:
                                s6 = "type:'numeric'";
                                break;
                            case 3:
                                s6 = "type:'checkbox'";
                                s11 = "className:'htCenter htMiddle'";
                                break;
                            case 4:
                            // Types 4 and 5 share the numeric type with two decimals and thousands
                            // grouping, e.g. 1234.5 shows as 1,234.50.
                            case 5:
                                s6 = "type:'numeric'";
                                s7 = "format:'0,0.00'";
                                break;
                        }
                    }

                    int id_ControlType = (CEReverseDetailsXML.ID_ControlType != null) ? Int32.Parse(CEReverseDetailsXML.ID_ControlType.ToString()) : -1;
                    bool isRequired = CEReverseDetailsXML.IsRequired;
                    if (id_ControlType != -1)
                    {
                        switch (id_ControlType) {
                            case 17:
                                s10 = "dxListView";
                                // Unlike the select box, this encrypts DataSource without checking
                                // it for null.
                                s13 = HtmlHelperExtensions._EncryptSQL(CEReverseDetailsXML.DataSource, forceMinify);
                                break;
                            case 3:
                                s10 = "dxSelectBox";
                                if (CEReverseDetailsXML.DataSource != null)
                                {
                                    // With IsLoadData the query runs now and its rows are embedded
                                    // in the column definition. Otherwise only the encrypted SQL
                                    // is sent, for the client to request the data later.
                                    if (CEReverseDetailsXML.IsLoadData == true)
                                    {
                                        s12 = "dataSource : " + JsonHelper.ConvertDataTabletoString(new DBCollection().getDataTable(CEReverseDetailsXML.DataSource));
                                    }
                                    else
                                    {
                                        s13 = HtmlHelperExtensions._EncryptSQL(CEReverseDetailsXML.DataSource, forceMinify);
                                    }
                                }
                                break;
                        }
                    }

                    // The editor and SQL values are wrapped only after both switches, so a null
                    // stays null and emits no key.
                    s10 = (s10 != null) ? ("editor: '" + s10 + "'") : null;
                    s13 = (s13 != null) ? ("SQL:'" + s13 + "'") : null;

                    if (CEReverseDetailsXML.DisplayProperty != null)
                    {
                        s14 = "DisplayProperty:'" + CEReverseDetailsXML.DisplayProperty + "'";
                    }

                    string s15 = null;
                    string s16 = null;
                    // Every numeric type (2, 4 and 5) gets no validator or IsValidated function,
                    // so a required numeric column is flagged only through IsRequired.
                    if (s6 != "type:'numeric'")
                    {
                        s15 = "validator : _.ColumnValidator";
                        // When the column is required, a null value fails validation. Otherwise
                        // the generated function always returns true.
                        s16 = "IsValidated : function(c,value) { \r\n" +
                                "                    " + (isRequired ? "if (     value === null) return false;" : "") + "\r\n" +
                                "                        return true;\r\n" +
                                "                    }";
                    }

                    var v1 = "currentColClassName: 'currentColumn'";
                    var v2 = isRequired ? "IsRequired : true" : null;

                    // Null entries are dropped, so an unset setting produces no key at all.
                    // allowInvalid is always present.
                    lstCol.Add("{" + string.Join(",",
                        new string[] { s3, s1, s2, s4, s5, s6, s7, s10, s9, s13, s12, s8, s14, s11, s15, "allowInvalid: true", s16, v1, v2 }.Where(s => s != null).ToArray()) + "}");
                }
            }

            // No visible columns produce "[]".
            return "[" + string.Join(",", lstCol) + "]";
        }
    }
}
