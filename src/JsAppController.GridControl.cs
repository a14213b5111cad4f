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
            int controlType =int.Parse(Control.ID_Type.ToString());
            string controlParameter3 = null;
            string controlParameter1 = null;
            // The name is inserted unescaped, so a quote in it would break the quoted text.
            string controlParameter2 = "dataField : '"+Control.Name+"'";

            List<String> dxEditorOption = new List<string>();

            int sqlControlType = int.Parse(Control.ID_ControlType.ToString());

            // Control kind 15 takes precedence over the data type and always gives a jDxSelectBox,
            // even for a date field.
            if (sqlControlType == 15)
                controlParameter1 = "jDxSelectBox";
            else
                switch (controlType)
                {
                    case 1:
                    case 2:
                    case 4:
                    case 5:
                        controlParameter1 = "dxTextBox";
                        break;
                    case 3:
                        controlParameter1 = "dxCheckBox";
                        break;

                    case 6:
                        controlParameter1 = "dxDateBox";
                        dxEditorOption.Add("width: '100%'");
                        break;

                    // Data types 7, 8 and 9, and any type not listed, set no editor type, so the
                    // editorType entry is left out.
                    case 7:
                    case 8:
                    case 9:
                        break;
                }



            // Editor options are always written, as "editorOptions : {}" when none were added.
            controlParameter3 = "editorOptions : {" + string.Join(",", dxEditorOption.Where(s => s != null).ToList()) + "}";

            controlParameter1 = controlParameter1 != null ? "editorType : '" + controlParameter1 + "'" : null;


            // Entries left null drop out, so with no editor type the result holds only the field
            // name and editor options, e.g. "{dataField : 'Amount',editorOptions : {}}".
            return "{" + string.Join(",", (new string[] { controlParameter1, controlParameter2, controlParameter3 }).Where(s => s != null).ToArray()) + "}";
        }
    }
}
