/*
 * Prepares the JsListView view from request parameters by loading a list-view model by ID and view
 * name, then putting into ViewBag JavaScript text that the view emits: column definitions, a New
 * context-menu item, custom summary definitions and a created-by flag. It also stores a JSON list
 * of searchable columns. Developer mode comes from the session, but forced minification switches
 * it off for the controller. The model's own IsDeveloperMode keeps the session value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using ElviVia.ModelFlowData;
using Newtonsoft.Json;
using ElviVia.Utility;
using DevExpress.XtraReports.UI;
using DevExpress.Web.Mvc;
using System.Data.SqlClient;
using System.Data.OleDb;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using System.Web.UI;
using System.Text;
using System.Web.UI.WebControls;
using DevExpress.Web;
using System.Web.Hosting;
using System.Data;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {
        public ActionResult ListView()
        {
            

            // A missing ID or ViewName throws here, because ToString is called on the raw request
            // value. A non-numeric ID also makes int.Parse throw.
            int ID = int.Parse(Request["ID"].ToString());
            string viewName = Request["ViewName"].ToString();

            // Only the value 1 enables minification; an absent parameter means false.
            forceMinify = Request["isMinify"] != null ? int.Parse(Request["isMinify"].ToString()) == 1 : false;

            ViewBag.ListViewModelObject = GetListViewModelObject(ID, viewName);

            ViewBag.ListViewModelObject.PropertyName = "undefined";

            bool IsBase = false;
            if (Request["IsBase"] != null)
            {
                // Any value other than "1" leaves IsBase false.
                IsBase = Request["IsBase"].ToString() == "1";
            }
            ViewBag.IsBase = IsBase;

            StringBuilder gridContextMenu = new StringBuilder();

            var columns = (IEnumerable<dynamic>) ViewBag.ListViewModelObject.ModeListViewDetails;
            var arrayColumn = new List<string>();

            var isDevelopersMode = Session["IsDevelopersMode"] != null ? bool.Parse(Session["IsDevelopersMode"].ToString()) : false;

            this.IsDeveloperMode = isDevelopersMode;
            // This is set before the columns are generated, so minification overrides the
            // session's developer mode from that point on.
            if (forceMinify)
            {
                this.IsDeveloperMode = false;
            }

            arrayColumn.AddRange(GetListViewColumns(ViewBag.ListViewModelObject, false));
            
            // The column snippets are joined into the text of a JavaScript array literal.
            ViewBag.DataColumns = "[" + string.Join("\n, ", arrayColumn) + "]";

            List<string> columnItems = new List<string>();

            // The New item is added only for a model with a positive ID_View that allows adding.
            // unshift puts it first in the context menu.
            if (ViewBag.ListViewModelObject.ID_View > 0)
            {
                if (ViewBag.ListViewModelObject.IsAllowAdd == true)
                {
                    gridContextMenu.Append("_.ButNew = {ID:1,text:'New',icon:'fa fa-file-o'};");
                    gridContextMenu.Append("_.$scope.ContextMenuItems.unshift(_.ButNew);");
                }
            }
            
            var summaryColumns = columns.Where(d => d.ID_SummaryType != null).ToList();
            var arraySummary = new List<string>();
            foreach (var summaryColumn in summaryColumns)
            {
                // A summary type that matches none of the cases falls back to SUM.
                var summaryType = "SUM";
                switch (int.Parse(summaryColumn.ID_SummaryType.ToString()))
                {
                    case (int) SummaryType.Sum :
                        summaryType = "SUM";
                        break;
                    case (int) SummaryType.Avarage :
                        summaryType = "AVE";
                        break;
                    case (int) SummaryType.Count :
                        summaryType = "COUNT";
                        break;
                }

                // For a column named Amount with Precision 3, customizeText returns
                // Globalize.format(_.$Summary.Amount,'n3'), or a formatted 0 when the value is
                // undefined. Without a precision, undefined shows the literal '0.00' and values
                // use n2.
                arraySummary.Add(@"
                    {
                        name:  '" + summaryColumn.Name + @"_Summary',
                        showInColumn: '" + summaryColumn.Name + @"',
                        summaryType: 'custom',
                        type : '" + summaryType + @"',
                        customizeText : function() { 
                            " + (summaryColumn.Precision == null ? @"return _.$Summary." + summaryColumn.Name + @" == undefined ? '0.00' : Globalize.format(_.$Summary." + summaryColumn.Name + @" ,'n2');"
                            : @"return _.$Summary." + summaryColumn.Name + @" == undefined ? Globalize.format(0,'n" + summaryColumn.Precision + @"') : Globalize.format(_.$Summary." + summaryColumn.Name + @" ,'n" + summaryColumn.Precision + @"')" )
                            + @"
                            

                        }
                    }
                ");
            }
            
            if (arraySummary.Count > 0)
            {
                // The script is appended only when at least one column has a summary type.
                gridContextMenu.Append("SummaryColumns = [" + string.Join(",", arraySummary) + "];");
            }

            if (columns.Where(c => c.Name == "ID_CreatedBy").Count() > 0)
            {
                gridContextMenu.Append("_.IsHasCreatedByColumn = true;");
            }
            ViewBag.ListViewModelObject.IsDeveloperMode = isDevelopersMode;


            // DisplayProperty falls back to PropertyName when it is null.
            ViewBag.SearchColumns = JsonConvert.SerializeObject(columns.Where(c => c.IsSearchColumn == true).Select( c => new { ID = c.ID, DisplayProperty = c.DisplayProperty == null ? c.PropertyName : c.DisplayProperty, Caption = c.Caption  }).ToList());
            ViewBag.GridContextMenus = gridContextMenu.ToString();
            
            ViewBag.forceMinify = forceMinify;
            return View("JsListView");
        }
        
    }

}
