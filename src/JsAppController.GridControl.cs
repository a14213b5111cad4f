/*
 * Builds a JavaScript object-literal string for one grid form item from a dynamic control record,
 * choosing its editor type and options from the control's type codes and binding it to the
 * control's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Dynamic;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {
        public string GetGridControl(dynamic Control)
        {
            int dataType =int.Parse(Control.ID_Type.ToString());
            string editorOptions = null;
            string editorType = null;
            string dataField = "dataField : '"+Control.Name+"'";

            List<String> dxEditorOption = new List<string>();

            int sqlControlType = int.Parse(Control.ID_ControlType.ToString());

            // A control type of 15 overrides the data type and forces the select-box editor.
            if (sqlControlType == 15)
                editorType = "jDxSelectBox";
            else
                switch (dataType)
                {
                    case 1:
                    case 2:
                    case 4:
                    case 5:
                        editorType = "dxTextBox";
                        break;
                    case 3:
                        editorType = "dxCheckBox";
                        break;

                    case 6:
                        editorType = "dxDateBox";
                        dxEditorOption.Add("width: '100%'");
                        break;

                    // These codes, like any unlisted code, leave editorType null, so the
                    // editorType entry is left out of the output.
                    case 7:
                    case 8:
                    case 9:
                        break;
                }



            // This is emitted even with no options, giving editorOptions : {}.
            editorOptions = "editorOptions : {" + string.Join(",", dxEditorOption.Where(s => s != null).ToList()) + "}";

            editorType = editorType != null ? "editorType : '" + editorType + "'" : null;


            // Null parts are dropped before joining, so data type 6 with Name X gives {editorType
            // : 'dxDateBox',dataField : 'X',editorOptions : {width: '100%'}}.
            return "{" + string.Join(",", (new string[] { editorType, dataField, editorOptions }).Where(s => s != null).ToArray()) + "}";
        }
    }
}
