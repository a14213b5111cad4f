/*
 * Builds a list-style DevExpress report from a JSON description posted by the browser and hands it
 * to the Index view as its model. The action decrypts the posted SQL, loads a template layout, and
 * points an SQL data source at a one-row company query and at the posted query. It then fits the
 * template's title, header and detail tables to the printable width. Each grouped column adds a
 * group header band, and when any column is flagged for totals, group footers and a grand-total
 * footer are added. GenerateField, called with different row arguments, fills the header, detail
 * and footer rows, whose cells are then styled in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

using DevExpress.XtraReports.UI;
using DevExpress.DataAccess.ConnectionParameters;
using DevExpress.DataAccess.Sql;
using System.Data;
using System.Drawing;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Drawing.Printing;
using System.Configuration;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using ElviVia.Utility;

namespace DrateRo.Controllers {
    public partial class ReportDesignerController : Controller
    {
        /// <summary>
        /// Reads the posted CurrentObject JSON, whose SQL, Name, Columns, ID_PageSize and
        /// ID_Orientation members drive the whole layout below.
        /// </summary>
        [HttpPost]
        public ActionResult GenerateLayoutReport()
        {
            dynamic JSON = JObject.Parse(Request["CurrentObject"].ToString());
            // The SQL comes back encrypted, as the site handed it to the browser.
            JSON.SQL = StringCipher.Decrypt((string)JSON.SQL, StringCipher.passPhrase);
            // Columns sorted by SeqNo; the first ungrouped column, the group columns and the total
            // columns are all picked from this list.
            var columns = ((IEnumerable<dynamic>)JSON.Columns).OrderBy(p => p.SeqNo).ToList();
            string sqlServer = ConfigurationManager.AppSettings["Server"];
            string Database = ConfigurationManager.AppSettings["Database"];
            string UserID = ConfigurationManager.AppSettings["UserID"];
            string Password = ConfigurationManager.AppSettings["Password"];


            // The template must contain the controls looked up by name below (ReportHeader,
            // txtReportTitle, XRTableHeader, XRDetailTable and others); FindControl returns null
            // for a missing name, and the casts and property sets that follow would then throw.
            XtraReport xtraReport = XtraReport.FromFile(Server.MapPath("~/App_Content/ReportTemplate/ListReportTemplate.repx"), true);

            SqlDataSource ds = new SqlDataSource(new DevExpress.DataAccess.ConnectionParameters.MsSqlConnectionParameters(sqlServer, Database, UserID, Password, DevExpress.DataAccess.ConnectionParameters.MsSqlAuthorizationType.SqlServer));
            string finalQuery = JSON.SQL;
            string reportname = JSON.Name;
            // Registered in the report's style sheet under the name DefaultStyle so controls can
            // refer to it by that name.
            XRControlStyle defaultStyle = new XRControlStyle()
            {
                Name = "DefaultStyle",
                Font = new Font("Arial", 10, FontStyle.Regular),
                ForeColor = System.Drawing.Color.Black
            };


            xtraReport.StyleSheet.Add(defaultStyle);
            // DsCompany feeds the company name and address labels; TOP 1 means only the first row
            // of tCompany is ever shown.
            ds.Queries.Add(new CustomSqlQuery("DsCompany", "SELECT TOP 1 * FROM tCompany"));
            // Keeps everything from the first whole-word FROM onward and replaces the select list
            // with SELECT *, so every column of the source is available to bind. For example
            // "SELECT a, b FROM t WHERE x = 1" becomes "SELECT * FROM t WHERE x = 1". If no FROM
            // matches, the failed Match has Index 0, so the whole query is kept with "SELECT * "
            // put in front of it.
            ds.Queries.Add(new CustomSqlQuery("dsMain", "SELECT * " + finalQuery.Substring(Regex.Match(finalQuery, @"\bFROM\b", RegexOptions.IgnoreCase).Index)));
            xtraReport.DataSource = ds;
            xtraReport.DataMember = "dsMain";

            xtraReport.Margins = new Margins(25, 25, 25, 25);
            // Only the values 1, 2 and 3 change the paper; any other value keeps the paper size
            // stored in the template.
            int ID_PageSize = JSON.ID_PageSize;
            switch (ID_PageSize)
            {
                case 1:xtraReport.PaperKind = System.Drawing.Printing.PaperKind.Letter; break;
                case 2: xtraReport.PaperKind = System.Drawing.Printing.PaperKind.Legal; break;
                case 3: xtraReport.PaperKind = System.Drawing.Printing.PaperKind.LegalExtra; break;
            }


            // Refreshes the schema of both queries so that field paths such as dsMain.Name and
            // DsCompany.Name can be resolved when the bindings below are added.
            ds.RebuildResultSchema();
            // Any orientation value other than "1" switches to landscape; this has to happen
            // before pageWidth is read, because swapping orientation changes PageWidth.
            if (JSON.ID_Orientation != "1")
            {
                xtraReport.Landscape = true;
            }

            // Printable width in the report's units. For example, if PageWidth is 850, the 25-unit
            // margins on each side leave 800.
            int pageWidth = xtraReport.PageWidth-(xtraReport.Margins.Left+ xtraReport.Margins.Right);
            // Height 0 with CanGrow lets the header band size itself to its contents when printed.
            xtraReport.FindControl("ReportHeader", false).HeightF = 0;
            xtraReport.FindControl("ReportHeader", false).CanGrow = true;
            XRLabel lblReportTitle = (XRLabel)xtraReport.FindControl("txtReportTitle", false);
            lblReportTitle.Text = reportname;
            XRLabel lblCompany = (XRLabel)xtraReport.FindControl("txtCompanyName", false);
            XRLabel lblCompanyAdd = (XRLabel)xtraReport.FindControl("txtCompanyAddress", false);
            ((XRLabel)xtraReport.FindControl("lblReportDateRange", false)).Visible = false;

            lblCompany.WidthF = pageWidth;
            lblCompanyAdd.WidthF = pageWidth;
            lblReportTitle.WidthF = pageWidth;
            lblReportTitle.Font = new Font("Arial", 18F, FontStyle.Bold | FontStyle.Underline);

            lblCompany.DataBindings.Add("Text", ds, "DsCompany.Name");
            lblCompanyAdd.DataBindings.Add("Text", ds, "DsCompany.Address");

            XRControl lblReportDate = xtraReport.FindControl("lblReportDateRange", false);
            // Centres the date label within the printable width; it is hidden above but still
            // positioned.
            lblReportDate.LeftF = (pageWidth - lblReportDate.WidthF) / 2;
            XRPageInfo pageInfo = (XRPageInfo)xtraReport.FindControl("xrTotalPages", false);
            // Puts the page-number control flush against the right margin.
            pageInfo.LeftF = (pageWidth - pageInfo.WidthF)  ;
        
            int rowHeight = 30 ;

            
            XRTable tableHeader = (XRTable)xtraReport.FindControl("XRTableHeader", false);
            tableHeader.HeightF = rowHeight;
            xtraReport.FindControl("PageHeader", false).HeightF = rowHeight;
            XRTableRow tableHeaderRow = (XRTableRow)xtraReport.FindControl("XRTableHeaderRow", false);
            tableHeaderRow.HeightF = rowHeight;


            var detailTable = (XRTable)xtraReport.FindControl("XRDetailTable", false);
            // BeginInit and EndInit bracket all later edits to the header and detail tables, so
            // both must stay paired; the matching EndInit calls come after the final width
            // changes.
            detailTable.BeginInit();
            tableHeader.BeginInit();

            var style = new XRControlStyle();
            style.Name = "DetailOddStyleName";

            if (ds.Queries.Count == 2)
            {
                style.BackColor = System.Drawing.ColorTranslator.FromHtml("#fff");
            }
            var detailEvenStyle = new XRControlStyle();
            detailEvenStyle.Name = "DetailEvenStyleName";
            detailEvenStyle.BackColor = System.Drawing.ColorTranslator.FromHtml("#fff");

            // Odd and even rows get separate named styles, and both are set to the same background
            // here.
            detailTable.Styles.OddStyle= style;
            detailTable.Styles.EvenStyle = detailEvenStyle;
            var detailRow = (XRTableRow)xtraReport.FindControl("XRDetailRow", false);
            tableHeaderRow.Controls.Clear();
            detailRow.Controls.Clear();

            
            // Starting column count comes from the schema helper; it is replaced below by the
            // number of active columns whenever Columns is present.
            var colCount = GetSQLSchema(finalQuery).Rows.Count;
     

            if (JSON.Columns != null)
            {
                colCount = ((IEnumerable<dynamic>)JSON.Columns).Where(r => r.IsActive == true).Count();
            }
            
            // The first active, ungrouped column; the list index throws
            // ArgumentOutOfRangeException when every active column is grouped or there are none.
            var firstColumn = columns
              .Where(p => p.GroupIndex == null && p.IsActive == true).ToList()[0];

            // Sorted by GroupIndex from highest to lowest, so the first column handled gets group
            // Level 0, the level that sits nearest the detail rows, and the lowest GroupIndex ends
            // up outermost.
            var groupByCol = columns
              .Where(p => p.GroupIndex != null).ToList()
              .OrderByDescending(p => p.GroupIndex).ToArray();

            // When this list is empty, no group footers and no grand-total footer are built.
            var totalCols = columns
              .Where(p => p.ShowTotal == true).ToList();

            Font headerFont = new Font("Arial", 11.25f, FontStyle.Bold);
            Font valueFont = new Font("Arial", 11.25f);
            Font captionFont = new Font("Arial", 9.25f, FontStyle.Bold);
            int level = 0;
            int indent = 0;
            // Integer division spreads the printable width evenly across the active columns. For
            // example, 800 across 3 columns gives 266 each, leaving 2 units unused. A colCount of
            // 0 throws DivideByZeroException.
            int colWidth = pageWidth / colCount;

            var activeCols = ((IEnumerable<dynamic>)JSON.Columns)
              .Where(p => p.IsActive == true).OrderBy(p => p.SeqNo).ToList();

            // With grouping, the page header band is removed and the column captions are built
            // inside the outermost group header instead.
            if (groupByCol.Length > 0)
            {
                ((XRControlCollection)xtraReport.Bands).Remove(xtraReport.FindControl("PageHeader", false));
            }

            // Each grouped column gets its own group header band, plus a group footer when any
            // column shows a total.
            foreach (var col in groupByCol)
            {
                var detailBand = (DetailBand)xtraReport.FindControl("Detail", false);

                var groupHeader = new GroupHeaderBand()
                {
                    RepeatEveryPage = true,
                    HeightF = 60,
                    KeepTogether = true
                };

                // Groups by the column's field name and sorts the groups in ascending order of
                // that field.
                var groupField = new GroupField(col.Name.ToString());

                // The post-increment gives the bands levels 0, 1, 2 and so on in loop order.
                groupHeader.Level = level++;

                groupHeader.KeepTogether = true;

                var sortGroup = new DevExpress.XtraReports.UI.XRGroupSortingSummary()
                {
                    Enabled = true,
                    FieldName = col.Name.ToString(),
                    SortOrder = XRColumnSortOrder.Ascending
                };

                groupHeader.SortingSummary = sortGroup;
                groupHeader.GroupFields.Add(groupField);
                
               
                XRTable xrtableheadercalc = null;


                // Only the last entry (the lowest GroupIndex, which is the outermost group) gets
                // the caption row. Because that band repeats on every page, the captions replace
                // the removed page header.
                if (groupByCol.Last() == col)
                {
                    xrtableheadercalc = new XRTable();
                    xrtableheadercalc.WidthF = pageWidth;
                    xrtableheadercalc.HeightF = 30;
                    XRTableRow xrrowheadercalcs = new XRTableRow();
                    xrrowheadercalcs.WidthF = pageWidth;
                    xrrowheadercalcs.HeightF = xrtableheadercalc.HeightF;

                    // Starting width of each caption cell; the loop after the cells are built
                    // resets every cell to colWidth.
                    int WidthF = 100;
                    foreach (var seg in activeCols)
                    {
                        // Grouped columns are left out of the caption row because their values are
                        // shown in the group headers.
                        if (seg.GroupIndex == null)
                        {
                            string caption = seg.Caption != null ? seg.Caption : seg.Name;

                            XRTableCell xrheadercalc1 = new XRTableCell();
                            xrheadercalc1.Name = "xrHeader_" + seg.Name;
                            xrheadercalc1.HeightF = xrtableheadercalc.HeightF;
                            xrheadercalc1.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
                            xrheadercalc1.Font = captionFont;
                            xrheadercalc1.CanGrow = false;

                            xrheadercalc1.Borders = DevExpress.XtraPrinting.BorderSide.All;
                            xrheadercalc1.BorderColor = System.Drawing.ColorTranslator.FromHtml("#000");
                            xrheadercalc1.BorderWidth = 1;
                            xrheadercalc1.CanShrink = false;
                            xrheadercalc1.WordWrap = false;
                            xrheadercalc1.WidthF = WidthF;
                            xrheadercalc1.BackColor =  Color.DarkGray;
                            xrheadercalc1.Text = caption;

                            xrrowheadercalcs.Cells.Add(xrheadercalc1);
                        }
                    }

                    foreach (XRControl xrcontrol in xrrowheadercalcs.Controls)
                    {
                        xrcontrol.ForeColor = System.Drawing.Color.Black;
                        xrcontrol.WordWrap = true;
                        xrcontrol.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 10, 10);
                        xrcontrol.HeightF = rowHeight;
                        xrcontrol.WidthF = colWidth;
                    }
                    xrtableheadercalc.Rows.Add(xrrowheadercalcs);
                }


                var headerGroup = new XRTableCell();
                headerGroup.Font = headerFont;
                headerGroup.HeightF = 30;
                headerGroup.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
                headerGroup.CanGrow = true;
                headerGroup.CanShrink = true;

                // Uses the caption when one is set, otherwise the column name, followed by " : ",
                // e.g. "Region : ".
                headerGroup.Text = (col.Caption != null ? col.Caption.ToString() : col.Name) + " : ";


                var headerGroupDetails = new XRTableCell();
                headerGroupDetails.WidthF = 150;
                headerGroupDetails.Font = valueFont;
                headerGroupDetails.HeightF = 30;
                headerGroupDetails.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
                headerGroupDetails.Padding = new DevExpress.XtraPrinting.PaddingInfo(10, 0, 0, 0);
                headerGroupDetails.WordWrap = false;
                // Bound to the grouped field, so each group header shows the value of the current
                // group.
                headerGroupDetails.DataBindings.Add("Text", ds, "dsMain." + col.Name.ToString());
                


                var grouprowCount = new XRTableCell();
                grouprowCount.WidthF = 40;
                grouprowCount.Font = new System.Drawing.Font("Tahoma", 10.25f, System.Drawing.FontStyle.Bold);
                grouprowCount.HeightF = 30;
                grouprowCount.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
                grouprowCount.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 0, 0, 0);
                grouprowCount.DataBindings.Add("Text", ds, "dsMain." + firstColumn.Name.ToString());
                grouprowCount.Summary = new XRSummary()
                {
                    Func = SummaryFunc.RecordNumber,
                    Running = SummaryRunning.Group,
                    FormatString = "({0})",
                    IgnoreNullValues = true
                };

                XRTableRow groupheaderrow = new XRTableRow();
                groupheaderrow.HeightF = 30;

                groupheaderrow.Controls.Add(headerGroup);
                groupheaderrow.Controls.Add(headerGroupDetails);
                var xrArrowBandTable = new XRTable();
                xrArrowBandTable.LeftF = indent;
                xrArrowBandTable.TopF = 5F;
                // The title-and-value table takes half of the printable width.
                xrArrowBandTable.WidthF = pageWidth/2 ;
                xrArrowBandTable.HeightF = 30;
                xrArrowBandTable.Rows.Add(groupheaderrow);

                if (xrtableheadercalc != null)
                {
                    // Places the caption table 5 units below the 30-high group title table, inside
                    // the same band.
                    xrtableheadercalc.TopF = xrArrowBandTable.HeightF + 5;
                    groupHeader.Controls.Add(xrtableheadercalc);
                }
                // Hides the template's header table, because captions now come from the group
                // header.
                tableHeader.Visible = false;
                groupHeader.Controls.Add(xrArrowBandTable);


                xtraReport.Bands.Add(groupHeader);
                if (totalCols.Count > 0)
                {
                    GroupFooterBand groupFooter = new GroupFooterBand();
                    // Keeps each group footer on the same page as the last detail row of its
                    // group.
                    groupFooter.GroupUnion = GroupFooterUnion.WithLastDetail;
                    groupFooter.HeightF = 60;

                    XRTable groupFooterTable = new XRTable();

                    XRTableRow groupFooterRow = new XRTableRow();
                    groupFooterRow.WidthF = pageWidth;
                    groupFooterTable.WidthF = pageWidth;

                    // No header row is passed, so the helper only fills groupFooterRow; the true
                    // flag and SummaryRunning.Group are the totals arguments for this group-level
                    // footer.
                    GenerateField("dsMain", JSON, null, groupFooterRow, ds, null, true, SummaryRunning.Group);
                    foreach (XRControl xrcontrol in groupFooterRow.Controls)
                    {
                        xrcontrol.WidthF = colWidth;
                        xrcontrol.Borders = DevExpress.XtraPrinting.BorderSide.Top;
                        xrcontrol.BorderWidth = 2;
                        xrcontrol.BorderColor = System.Drawing.Color.Black;
                        xrcontrol.Font = headerFont;
                    }

                    groupFooterTable.Rows.Add(groupFooterRow);

                    var xrResultHeader = new XRLabel();
                    xrResultHeader.Font = new System.Drawing.Font("Arial", 12, System.Drawing.FontStyle.Regular);
                    xrResultHeader.CanGrow = true;
                    xrResultHeader.WidthF = pageWidth/2;
                    xrResultHeader.TopF = 5;

                    // Format string wraps the bound group value, e.g. a Region of "North" prints
                    // "Total for North".
                    xrResultHeader.DataBindings.Add("Text", ds, "dsMain." + col.Name.ToString(), "Total for {0}");

                    // The totals table starts 10 units below the bottom of the label.
                    groupFooterTable.TopF = xrResultHeader.HeightF + 10;

                    groupFooter.Controls.Add(xrResultHeader);
                    groupFooter.Controls.Add(groupFooterTable);

                    xtraReport.Bands.Add(groupFooter);
                }
            }

            // Fills the column header row and the detail row together, so their cells line up one
            // to one before the styling loops below.
            GenerateField("dsMain", JSON, tableHeaderRow, detailRow, ds, null);
            foreach (XRControl xrcontrol in tableHeaderRow.Controls)
            {
                xrcontrol.BackColor = System.Drawing.Color.DarkGray;
                xrcontrol.ForeColor = System.Drawing.Color.White;
                xrcontrol.WordWrap = true;
                xrcontrol.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 10, 10);
                xrcontrol.BorderColor = System.Drawing.ColorTranslator.FromHtml("#fff");
                xrcontrol.HeightF = rowHeight;
                xrcontrol.WidthF = colWidth;
            }

            // Detail cells draw left, right and bottom borders only, so stacked rows share a
            // single line between them.
            foreach (XRControl xrcontrol in detailRow.Controls)
            {
                xrcontrol.ForeColor = System.Drawing.Color.Black;
                xrcontrol.WordWrap = true;
                xrcontrol.Borders = DevExpress.XtraPrinting.BorderSide.Left | DevExpress.XtraPrinting.BorderSide.Right | DevExpress.XtraPrinting.BorderSide.Bottom;
                xrcontrol.BorderColor = System.Drawing.Color.DimGray;
                xrcontrol.WidthF = colWidth;
            }

            if (totalCols.Count > 0)
            {

                // Searches nested controls (second argument true), because the footer band and
                // pageInfo2 are looked up by name within the template.
                ReportFooterBand rptfooter = (ReportFooterBand)xtraReport.FindControl("ReportFooter", true);

                var pageinfo2 = xtraReport.FindControl("pageInfo2", true);
                pageinfo2.WidthF = pageWidth;
                // Aligns pageInfo2 with the bottom of the footer, whose height is set to 170
                // below.
                pageinfo2.TopF = 170 - pageinfo2.HeightF;
                

                XRLabel lblgrandtotal = new XRLabel();
                lblgrandtotal.Font = new System.Drawing.Font("Arial", 14, System.Drawing.FontStyle.Bold);
                lblgrandtotal.CanGrow = true;
                lblgrandtotal.WidthF = pageWidth/2;


                lblgrandtotal.Text = "GRAND TOTAL";
                lblgrandtotal.TopF = 5;


                rptfooter.Controls.Add(lblgrandtotal);
                rptfooter.HeightF = 170;
                // With PrintAtBottom off, the grand total prints right after the last data rather
                // than at the foot of the page.
                rptfooter.PrintAtBottom = false;

                XRTable rptfooterTable = new XRTable();
                rptfooterTable.Borders = DevExpress.XtraPrinting.BorderSide.None;
                rptfooterTable.TopF = 30;
                rptfooterTable.HeightF = 70;

                XRTableRow rptfooterTableRow = new XRTableRow();
                rptfooterTableRow.WidthF = pageWidth;
                rptfooterTableRow.HeightF = 70;
                rptfooterTable.WidthF = pageWidth;
                // Same helper as for the group footers, but passed SummaryRunning.Page as the
                // running mode for the report-level totals.
                GenerateField("dsMain", JSON, null, rptfooterTableRow, ds, null, true, SummaryRunning.Page);
                foreach (XRControl xrcontrol in rptfooterTableRow.Controls)
                {

                    xrcontrol.WidthF = colWidth;
                    xrcontrol.HeightF = 70;
                    xrcontrol.Borders = DevExpress.XtraPrinting.BorderSide.Top | DevExpress.XtraPrinting.BorderSide.Bottom;
                    xrcontrol.BorderWidth = 2;
                    xrcontrol.WordWrap = false;
                    xrcontrol.BorderDashStyle = DevExpress.XtraPrinting.BorderDashStyle.Solid;
                    xrcontrol.BorderColor = System.Drawing.Color.LightGray;
                    xrcontrol.Font = headerFont;
                }

                rptfooterTable.Rows.Add(rptfooterTableRow);
                rptfooter.Controls.Add(rptfooterTable);



            }




            // Header and detail tables span the full printable width; these widths must be set
            // before the EndInit calls that close the edits begun earlier.
            tableHeader.WidthF = pageWidth;
            tableHeaderRow.WidthF = pageWidth;
            detailTable.WidthF = pageWidth;
            detailRow.WidthF = pageWidth;

            detailTable.EndInit();
            tableHeader.EndInit();

            // The view receives the parsed JSON, the decrypted SQL and the report name alongside
            // the report model.
            ViewBag.CurrentObject = JSON;
            ViewBag.SQL = JSON.SQL;
            ViewBag.Name = JSON.Name;

            return View("Index", xtraReport);
        }

    }
}
