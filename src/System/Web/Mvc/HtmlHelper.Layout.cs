/*
 * Builds HTML and script fragments for Razor views. It encrypts SQL text into a string a page can
 * carry, minifies inline JavaScript unless the session marks developer mode, and assembles markup
 * for a model's detail grids. The grid builders read ModelName from the model object, and Name,
 * Caption, PropertyName and related members from each grid descriptor, all at run time through
 * dynamic. They emit {{...}} placeholders such as {{CurrentObject.ID}} for Angular to bind in the
 * browser. GetGridViews and GetFormattedGridView form container ids the same way, so ng-click
 * targets and grid containers match. Colour helpers lighten or darken a hex colour by a factor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using System.Web.Mvc.Html;
using System.Linq.Expressions;
using System.Web;
using DevExpress.XtraReports.UI;
using System.Dynamic;
using ElviVia.Utility;


namespace System.Web.Mvc
{
    public static class HtmlHelperExtensions
    {

        /// <summary>
        /// Line breaks are stripped before encryption. The result is wrapped in MvcHtmlString so
        /// Razor writes it without HTML-encoding.
        /// </summary>
        public static MvcHtmlString EncryptSQL(this HtmlHelper helper, string SQL, bool forceEncrypt = false)
        {
            // Every CRLF, LF and CR is removed with nothing put in its place, so the encrypted
            // text is always one line.
            SQL = SQL.Replace("\r\n", "").Replace("\n", "").Replace("\r", "");  
            return new MvcHtmlString(ElviVia.Utility.StringCipher.Encrypt(SQL,ElviVia.Utility.StringCipher.passPhrase));
        }

        /// <summary>
        /// Does the same stripping and encryption as EncryptSQL but returns a plain string, so code
        /// without an HtmlHelper can call it.
        /// </summary>
        public static string _EncryptSQL(string SQL, bool forceEncrypt = false)
        {
            SQL = SQL.Replace("\r\n", "").Replace("\n", "").Replace("\r", ""); 
            return ElviVia.Utility.StringCipher.Encrypt(SQL, ElviVia.Utility.StringCipher.passPhrase);
        }

        /// <summary>
        /// Renders the Razor template delegate against the ViewContext into a string, turning null
        /// into empty. It returns that text unchanged only when ForceMinify is false and the
        /// session value "IsDevelopersMode" parses as true. Every other case minifies.
        /// </summary>
        public static MvcHtmlString JsMinify(this HtmlHelper helper, Func<dynamic, dynamic> markup, bool ForceMinify)
        {
            string content = (markup(helper.ViewContext) ?? "").ToString();
            if (!ForceMinify)
            {
                // A missing HttpContext, session or key, or text that is not "True" or "False",
                // throws here. The catch writes the message and falls through to minification, so
                // a failed check never blocks the page.
                try
                {
                    if (Boolean.Parse(System.Web.HttpContext.Current.Session["IsDevelopersMode"].ToString()))
                    {
                        return new MvcHtmlString(content);
                    }
                }
                catch(Exception ex)
                {
                    Console.Write(ex.Message);
                }
            }

                // Important comments are not kept in the output, and eval is handled with the
                // MakeImmediateSafe treatment.
                return new MvcHtmlString(new Microsoft.Ajax.Utilities.Minifier().
                MinifyJavaScript(content, new Microsoft.Ajax.Utilities.CodeSettings
                {
                    EvalTreatment = Microsoft.Ajax.Utilities.EvalTreatment.MakeImmediateSafe,
                    PreserveImportantComments = false
                }));
         }

        /// <summary>
        /// One instance is shared by all calls and is used only inside the lock in RandomString.
        /// </summary>
        private static Random random = new Random();

        public static string RandomString()
        {
            // Random is not thread-safe, so concurrent requests take turns with it.
            lock (random)
            {
                // Repeats the alphabet ten times and picks one letter from each copy, giving ten
                // uppercase letters A to Z.
                return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ", 10)
                    .Select(s => s[random.Next(s.Length)]).ToArray());
            }
        }


        /// <summary>
        /// Builds one JavaScript object literal per grid and places them as an array into the
        /// dx-tab-panel template's dataSource. The template's buttons get ids of the form
        /// container^propertyName, which the $event handlers receive. An empty sequence returns "".
        /// </summary>
        public static string GetGridViewsPanels(string TabName, dynamic ModelObject, IEnumerable<dynamic> GridViews)
        {
            int count = GridViews.Count();

            if (count == 0) return "";

            List<String> panels = new List<string>();

            foreach (var Grid in GridViews)
            {
                string title = "title : '" + (Grid.Caption) + "'";
                string property = "propertyName : '" + (Grid.PropertyName) + "'";
                string template  = "template : 'Grid'";
                string gridOption = "gridOption: '$parent." + Grid.Name + "GridOption'";
                // With ModelName "Order" and grid Name "Lines", this gives gridcontainer
                // 'Order_LinesGridContainer', and the line above gives gridOption
                // '$parent.LinesGridOption'.
                string gridcontainer = "gridcontainer:'" + ModelObject.ModelName + "_" + Grid.Name + "GridContainer" + "'";

                panels.Add("{" + string.Join(",\n", title, gridcontainer, gridOption, template, property) + "}");
            }

            String format = @"
                <div dx-tab-panel = ""{
                        dataSource : @DATASOURCE,
                    }"">
                    <div data-options=""dxTemplate: { name: 'Grid' }"">
                        <div class=""js-grid-toolbar"">
                            <div class=""btn-group"">
                                <button class=""btn"" type=""button"" id=""{{gridcontainer}}^{{propertyName}}"" ng-click=""$parent.AddGridNewItem($event)""><span class=""icon mdi mdi-file-outline""></span> Add</button>
                                <button class=""btn"" type=""button"" id=""{{gridcontainer}}^{{propertyName}}"" ng-click=""$parent.DeleteGridItem($event)""><span class=""icon red mdi mdi-close""></span> Delete</button>
                            </div>
                        </div>
                        <div ng-init=""$parent.registerListView($event)"" id=""{{gridcontainer}}"" dx-data-grid=""{{gridOption}}""></div>
                    </div>
                </div>                    
            ";

            // The panel literals are comma-joined inside brackets, such as [{...},{...}], at the
            // spot marked @DATASOURCE.
            return @format.Replace("@TABPANELITEMS", ModelObject.ModelName + "_" + TabName + "_TabPanelItems").Replace("@DATASOURCE", "[" + string.Join(",", panels) + "]");
        }


        /// <summary>
        /// Returns null for no grids, not "" as the panels method does. It returns a plain body for
        /// one grid, and a tab strip with matching panes for several.
        /// </summary>
        public static string GetGridViews(dynamic ModelObject, IEnumerable<dynamic> GridViews, bool IsDevelopersMode)
        {
            int count = GridViews.ToList().Count;

            if (count == 0) return null;

            var str = new StringBuilder();
            // Takes two passes over the grids, the first writing tab headers and the second
            // writing panes. The grid equal to GridViews.First() is marked active in both passes.
            if (count > 1)
            {
                str.Append("<ul class='tab nav-tab'>").Append(Environment.NewLine);

                foreach (var Grid in GridViews)
                {
                    // The GridControl id serves as both the tab's href anchor and the pane's id,
                    // which is what ties a tab to its pane.
                    var id = ModelObject.ModelName + "_" + Grid.Name + "GridControl{{CurrentObject.ID}}";
                    var id_item = ModelObject.ModelName + "_" + Grid.Name + "GridContainer_{{CurrentObject.ID}}";

                    var format = @"
                        <li @ISACTIVE style='width:200px'>
                            <a href=""#@GRIDNAME"" data-toggle=""tab"" target=""_self"" @ONCLICK>
                                <span style=""overflow: inherit"" class=""icon @PROPERTYMODELICON""></span>
                                @GRIDCAPTION
                            </a>
                        </li>
                    ";

                    // The first tab gets no click handler. Each later tab calls OnDetailTabClick
                    // with the same container id GetFormattedGridView gives its grid.
                    var onClick = Grid == GridViews.First() ? "" : "ng-click=\"OnDetailTabClick('" + id_item + "')\"";

                    str.Append(
                               @format.Replace("@GRIDNAME", id)
                                      .Replace("@PROPERTYMODELICON", Grid.PropertyModelIcon)
                                      .Replace("@GRIDCAPTION", Grid.Caption)
                                      .Replace("@ISACTIVE", Grid == GridViews.First() ? "class='active'" : "")
                                      .Replace("@ONCLICK", onClick)
                              );
                }

                str.Append("</ul>").Append(Environment.NewLine);

                str.Append("<div class=\"tab-content\">");

                foreach (var Grid in GridViews)
                {
                    var id = ModelObject.ModelName + "_" + Grid.Name + "GridControl{{CurrentObject.ID}}";
                    var format = @"
                        <div class=""tab-pane @ISACTIVE"" id=""@GRIDNAME"">
                           @FORMATTEDGRIDVIEW
                        </div>";


                    str.Append(
                               @format.Replace("@ISACTIVE", Grid == GridViews.First() ? "Active" : "")
                                      .Replace("@GRIDNAME", id)
                                      .Replace("@FORMATTEDGRIDVIEW", GetFormattedGridView(ModelObject, Grid, IsDevelopersMode))
                              );
                }

                str.Append("</div>");
            }
            else
            {
                // With exactly one grid, no tab markup is written, only the grid body.
                var Grid = GridViews.First();
                str.Append(GetFormattedGridView(ModelObject, Grid, IsDevelopersMode));
            }


            return str.ToString();

        }

        /// <summary>
        /// Emits the Add and Delete toolbar and the dx-data-grid container for one grid, plus edit
        /// buttons in developer mode. The Add caption falls back to PropertyName when Caption is
        /// null.
        /// </summary>
        private static string GetFormattedGridView(dynamic ModelObject, dynamic Grid, bool IsDevelopersMode)
        {

            var GridOption = Grid.Name + "GridOption";
            var Id = ModelObject.ModelName + "_" + Grid.Name + "GridContainer_{{CurrentObject.ID}}";
            var Prop = Grid.PropertyName;
            var Name = Grid.Caption == null ? Grid.PropertyName : Grid.Caption;

            // The list-view edit button passes -1 when ID_ModelListView is null. The
            // property-model button is written only when ID_PropertyModel is not null.
            String debugButtons = (!IsDevelopersMode) ? "" : (@"
                        <div style=""position:absolute;width:100%"">
                        <div class=""btn-group js-btn-debug-group-detail"">
                            <button class=""btn"" type=""button"" ng-click=""EditListViewControl(" + ((Grid.ID_ModelListView != null) ? Grid.ID_ModelListView.ToString() : "-1") + @")"" data-toggle=""tooltip"" title =""Edit (" + Grid.ID_ModelListView + @") " + Grid.ModelListViewName + @"""><span class=""icon mdi mdi-square-inc""></span></button>"
                                + ((Grid.ID_PropertyModel != null) ? (@"<button class=""btn"" type=""button"" ng-click=""EditModelObject(" + Grid.ID_PropertyModel + @")"" data-toggle=""tooltip"" title =""Edit (" + Grid.ID_PropertyModel + @") " + Grid.PropertyModelName + @" Model""><span class=""icon mdi mdi-arrange-send-backward""></span></button>") : "") +
                        @"</div>
                    </div>");

            var formatedGrid = @"
                <div class=""js-detailview-detail"">
                    " + debugButtons + @"
                    <div class=""js-grid-toolbar"">
                        <div class=""btn-group"">
                            <button class=""btn"" type=""button"" ng-click=""AddGridNewItem('@GRIDCONTAINER','@GRIDPROPERTYNAME')""><span class=""icon mdi mdi-file-outline""></span> Add @ADDBUTTONCAPTION</button>
                            <button class=""btn"" type=""button"" ng-click=""DeleteGridItem('@GRIDCONTAINER','@GRIDPROPERTYNAME')""><span class=""icon red mdi mdi-close""></span> Delete</button>
                        </div>
                    </div>
                    <div id=""@GRIDCONTAINER"" dx-data-grid=""@GRIDOPTIONNAME"" class=""js-dx-data-grid""></div>
                </div>
            ";

            // String.Replace substitutes every occurrence, so @GRIDCONTAINER is filled in all
            // three places it appears.
            return @formatedGrid.Replace("@GRIDCONTAINER", Id)
                                .Replace("@GRIDPROPERTYNAME", Prop)
                                .Replace("@GRIDOPTIONNAME", GridOption)
                                .Replace("@ADDBUTTONCAPTION", Name);

        }
        #region "Utility"

        /// <summary>
        /// Moves each channel 80% of the way toward 255. For #336699, red is 204×0.8+51=214.2,
        /// giving D6. Green 224.4 gives E0 and blue 234.6 gives EA, so the result is #D6E0EA.
        /// </summary>
        public static string setSecondaryColor(string Hex)
        {
            return SetColorBrightness(Hex, .8F);
        }


        public static string SetColorBrightness(string Hex, float A)
        {
            // ColorTranslator.FromHtml accepts "#RRGGBB" strings as well as known colour names.
            System.Drawing.Color colorInstance = System.Drawing.ColorTranslator.FromHtml(Hex);
            return HexConverter(ChangeColorBrightness(colorInstance, A));
        }

        /// <summary>
        /// A negative factor darkens by scaling toward 0, so -0.25 multiplies each channel by 0.75.
        /// A zero or positive factor moves each channel toward 255. Fractions are truncated by the
        /// int cast. The factor must stay within -1 to 1, since a channel outside 0 to 255 makes
        /// FromArgb throw.
        /// </summary>
        public static System.Drawing.Color ChangeColorBrightness(System.Drawing.Color color, float correctionFactor)
        {
            float red = color.R;
            float green = color.G;
            float blue = color.B;
            if (correctionFactor < 0)
            {
                correctionFactor = 1 + correctionFactor;
                red *= correctionFactor;
                green *= correctionFactor;
                blue *= correctionFactor;
            }
            else
            {
                red = (255 - red) * correctionFactor + red;
                green = (255 - green) * correctionFactor + green;
                blue = (255 - blue) * correctionFactor + blue;
            }
            return System.Drawing.Color.FromArgb(color.A, (int)red, (int)green, (int)blue);
        }
        static string HexConverter(System.Drawing.Color c)
        {
            // Writes two uppercase hex digits per channel and drops alpha.
            return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }
        #endregion

    }

}
