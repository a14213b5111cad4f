/*
 * Builds the cells of a report table from a dynamic report definition, one per active, ungrouped
 * column, choosing checkbox, date, numeric or plain text display from column types read from the
 * database. GetSQLSchema runs the definition's SQL with an ID = -1 filter and reads only the
 * result's column metadata. GenerateField matches each column name against that metadata, adds an
 * optional header cell, and adds a data cell bound to a path built from the parent data sources,
 * data source name and field name. With IsTotal set, the same pass builds a totals row instead:
 * numeric columns with ShowTotal get a Sum summary, and other numeric or text columns are blanked
 * or labelled.
 */
using JSLibrary;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Data.SqlClient;
using DevExpress.XtraReports.UI;
using DevExpress.DataAccess.Sql;
using System.Drawing;

namespace DrateRo.Controllers
{
    public partial class ReportDesignerController : Controller
    {
        //Find SqlSchema from an empty result
        private DataTable GetSQLSchema(string SQL)
        {
            // The check is case-sensitive, so only an uppercase WHERE makes the filter join with
            // AND. The query must expose an ID column for the command to run.
            if (SQL.Contains("WHERE"))
                SQL += " AND ID = -1";
            else
                SQL += " WHERE ID = -1";

            DataTable TableSchema = null;
            using (SqlConnection SQLConn = JSCommon.GetSQLConnection())
            {
                SqlCommand SQLComm = new SqlCommand(SQL, SQLConn);
                SQLConn.Open();
                // GetSchemaTable returns one row per result column, with ColumnName and DataType,
                // even when no data rows come back.
                TableSchema = SQLComm.ExecuteReader().GetSchemaTable();
                SQLConn.Close();
            }
            return TableSchema;
        }

        //Generate Field Column
        private void GenerateField(string DataSourceName, dynamic CurrentObject, XRTableRow HeaderRow, XRTableRow TableRow, SqlDataSource ds, string ParentDataSources, bool IsTotal = false, SummaryRunning _SummaryRunning = SummaryRunning.None)
        {
            // Columns whose IsActive is false or null are dropped. SeqNo sets the left-to-right
            // order of the cells.
            List<dynamic> col = ((IEnumerable<dynamic>)CurrentObject.Columns).Where(p => p.IsActive == true)
                .OrderBy(p => p.SeqNo)
                .ToList();

            DataTable d = GetSQLSchema((string)CurrentObject.SQL);
            Font HeaderFont = new Font("Tahoma", 8.25f, FontStyle.Bold);
            Font RowFont = new Font("Tahoma", 9.25f);
            // Becomes 1 once the "Total" label has been placed, so only one cell in a totals row
            // gets it.
            int i = 0;

            foreach (dynamic p in col)
            {
                string FieldName = p.Name;
                string HeaderText = p.Caption != null ? p.Caption : p.Name;

                // Grouped columns get no header or data cell at all.
                if (p.GroupIndex != null)
                    continue;

                float Width = 100;
                Type FieldType = null;

                // Names are compared case-insensitively. If no schema row matches, FieldType stays
                // null and the column falls through to a plain text binding.
                foreach (DataRow dr in d.Rows)
                {
                    if (FieldName.ToUpper() == dr["ColumnName"].ToString().ToUpper())
                    {
                        FieldType = (Type)dr["DataType"];
                    }
                }

                XRTableCell HeaderCell = null;

                // Callers pass a null HeaderRow when only the data or totals row is wanted.
                if (HeaderRow != null)
                {
                    HeaderCell = new XRTableCell();
                    HeaderCell.Name = "xrHeader_" + FieldName ?? "";
                    HeaderCell.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
                    HeaderCell.Font = HeaderFont;
                    HeaderCell.CanGrow = false;
                    HeaderCell.CanShrink = false;
                    HeaderCell.WordWrap = false;
                    HeaderCell.WidthF = Width;
                    HeaderCell.BackColor = Color.FromArgb(3, 114, 221);
                    HeaderCell.Text = HeaderText;
                    HeaderRow.Cells.Add(HeaderCell);
                }

                XRTableCell Cell = new XRTableCell();
                Cell.Name = "xr" + FieldName ?? "";
                Cell.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
                Cell.Padding = new DevExpress.XtraPrinting.PaddingInfo(5, 5, 5, 5);
                Cell.Font = RowFont;
                Cell.WidthF = Width;
                Cell.CanGrow = false;
                Cell.CanShrink = false;
                Cell.WordWrap = true;
                Cell.ForeColor = Color.Black;
                Cell.BorderColor = ColorTranslator.FromHtml("#ddd");

                if (FieldType == typeof(Boolean))
                {
                    XRCheckBox _XRCheckbox = new XRCheckBox();
                    _XRCheckbox.Borders = DevExpress.XtraPrinting.BorderSide.None;
                    _XRCheckbox.Text = "";
                    _XRCheckbox.Padding = new DevExpress.XtraPrinting.PaddingInfo(0, 0, 0, 0);
                    // With ParentDataSources "Orders", DataSourceName "Lines" and FieldName "Qty",
                    // the binding path is "Orders.Lines.Qty". Boolean columns keep this binding
                    // even in a totals row.
                    _XRCheckbox.DataBindings.Add("CheckState", ds, (ParentDataSources != null ? ParentDataSources + "." : "") + DataSourceName + "." + FieldName);
                    _XRCheckbox.Name = "XRCB" + FieldName;
                    _XRCheckbox.GlyphAlignment = DevExpress.Utils.HorzAlignment.Center;
                    Cell.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
                    if (HeaderCell != null)
                        HeaderCell.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter;
                    Cell.Controls.Add(_XRCheckbox);
                }
                else
                {
                    Cell.DataBindings.Add("Text", ds, (ParentDataSources != null ? ParentDataSources + "." : "") + DataSourceName + "." + FieldName);

                    if (FieldType == typeof(DateTime))
                    {
                        // DataBindings[0] is the Text binding added just above.
                        Cell.DataBindings[0].FormatString = "{0:MM/dd/yyyy}";
                    }

                    // Only decimal and Double count as numeric here. Integer columns take the text
                    // branch, so in a totals row they are blanked or labelled rather than summed.
                    if (FieldType == typeof(decimal) || FieldType == typeof(Double))
                    {
                        Cell.DataBindings[0].FormatString = "{0:n2}";
                        Cell.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
                        if (HeaderCell != null)
                            HeaderCell.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight;
                        if (IsTotal)
                        {
                            if (p.ShowTotal == true)
                            {
                                XRSummary _XRSummary = new XRSummary();
                                _XRSummary.Func = DevExpress.XtraReports.UI.SummaryFunc.Sum;
                                _XRSummary.Running = _SummaryRunning;
                                _XRSummary.FormatString = "{0:N2}";
                                Cell.Font = HeaderFont;
                                Cell.Summary = _XRSummary;
                            }
                            else
                            {
                                // Removing the binding keeps detail values out of the totals row,
                                // so numeric columns without ShowTotal print empty.
                                Cell.DataBindings.Clear();
                                Cell.Text = "";
                            }
                        }

                    }
                    else
                    {
                        if (IsTotal)
                        {
                            Cell.DataBindings.Clear();

                            // For columns Name, Date and Amount in a totals row, Name shows
                            // "Total", Date is blank and Amount is summed.
                            if (i == 0)
                            {
                                Cell.Text = "Total";
                                Cell.WordWrap = true;
                                i++;
                            }
                            else
                            {
                                Cell.Text = "";
                            }
                        }
                    }
                }

                // Data cells are added in the same order as the header cells, so each column lines
                // up with its header.
                TableRow.Cells.Add(Cell);
            }
        }
    }
}
