/*
 * Serves a list view page and the grid rows behind it. Index fills the ViewBag for the page from
 * request values and the session. GetDataSet takes an encrypted query from the request, decrypts
 * it and rewrites its text step by step: @name tokens from the params JSON, a full-text search
 * across the query's columns, the filter and FilterString clauses, then ordering and OFFSET/FETCH
 * paging. One parameter dictionary is filled by those steps and passed to the schema lookup, the
 * summary query and the final query, so each clause is added before the query that uses it runs.
 */
using JSLibrary;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;

namespace DrateRo.Controllers
{
    public class ListViewController : BaseController
    {
        /// <summary>
        /// ID is parsed as an int, so a missing or non-numeric value throws. ID and ViewName pick
        /// the view model object. IsModal is true only when the request sends exactly "1", and
        /// developer mode falls back to false when the session has no entry.
        /// </summary>
        public ActionResult Index()
        {
            var listViewModelID = int.Parse(Request["ID"].ToString());
            var listViewModelMode = Request["ViewName"].ToString();

            ViewBag.ViewModelObject = GetListViewModelObject(listViewModelID, listViewModelMode);
            ViewBag.IsModal = false;

            if (Request["IsModal"] != null)
            {
                ViewBag.IsModal = Request["IsModal"].ToString() == "1";
            }
            ViewBag.IsDeveloperMode = Session["IsDevelopersMode"] != null ? Session["IsDevelopersMode"] : false;
            ViewBag.ControllerName = Request["ViewController"];

            return View();
        }

        [ElviVia.Utility.DeflateCompression]
        [HttpPost]
        public ActionResult GetDataSet()
        {

            // pageSize and skip become the FETCH NEXT and OFFSET counts near the end. skip also
            // decides whether summaries are computed.
            var gridPageSize = int.Parse(Request["pageSize"].ToString());

            var SQL = Request["DataSource"].ToString();

            // DataSource arrives as cipher text, and every later step edits the decrypted query
            // text.
            SQL = ElviVia.Utility.StringCipher.Decrypt(SQL, ElviVia.Utility.StringCipher.passPhrase);

            var gridSkip = int.Parse(Request["skip"].ToString());
            var IsExport = bool.Parse(Request["IsExport"].ToString());

            // "-" is what goes back in place of summaries when the request is not for the first
            // page.
            var summaryJson = "-";
            var FullTextSearch = Request["FullTextSearch"] != null ? Request["FullTextSearch"].ToString() : null;

            // The literal text "null" is treated like no search at all.
            if (FullTextSearch == "null")
            {
                FullTextSearch = null;
            }

            List<string> lstWhere = null;
            // The literals of the request's filters and the items of its params arrays reach the SQL as these parameters.
            var SQLParameters = new Dictionary<string, object>();

            var Params = Request["params"] != null ? Request["params"].ToString() : null;

            // Each query token written as a space followed by @name is replaced by the value under
            // name in the params JSON. The \b keeps @id from matching inside @idx, and every
            // occurrence of the token is replaced, not only the matched one.
            if (Params != null)
            {
                dynamic dynObj = JObject.Parse(Params);
                foreach (Match m in Regex.Matches(SQL, @" (\@\w+)"))
                {
                    string key = m.Groups[1].Value.Replace("@", "");
                    if (dynObj[key].GetType() == typeof(JArray))
                    {
                        // An array becomes a comma list of whatever SQLFilter.Parameter returns
                        // for each item, so [3,4] yields two entries. An empty array becomes -1,
                        // so an IN list still has one item.
                        var arrValues = ((JArray)dynObj[key]).ToList();
                        if (arrValues.Count > 0)
                        {
                            SQL = Regex.Replace(SQL, m.Groups[1].Value + @"\b", x => string.Join(",", arrValues.Select(v => SQLFilter.Parameter(((JValue)v).Value, SQLParameters))));
                        }
                        else
                        {
                            SQL = Regex.Replace(SQL, m.Groups[1].Value + @"\b", x => "-1");
                        }
                    }
                    else
                    {
                        // Newtonsoft reads JSON integers as long, which IsNumber accepts, so
                        // {"id":5} turns " @id" into " 5". Anything else is quoted with its
                        // apostrophes doubled, so O'Brien becomes 'O''Brien'.
                        dynamic value = dynObj[key].Value;

                        if (IsNumber(value))
                        {
                            SQL = Regex.Replace(SQL, m.Groups[1].Value + @"\b", x => value.ToString());
                        }
                        else
                        {
                            SQL = Regex.Replace(SQL, m.Groups[1].Value + @"\b", x => "'" + value.ToString().Replace("'", "''") + "'");
                        }
                    }
                }
            }


            if (FullTextSearch != null)
            {
                var ColumnSearhOption = Request["ColumnSearhOption"];

                if (ColumnSearhOption == "null")
                {
                    ColumnSearhOption = null;
                }

                var indexOfOrderBy = 0;
                string subStringOrderBy = null;
                // The ORDER BY tail is saved so the search condition can go before it. The cut
                // also drops the one character before ORDER BY. Without ORDER BY, indexOfOrderBy
                // stays 0 and the whole text is kept.
                if (SQL.Contains("ORDER BY"))
                {
                    indexOfOrderBy = SQL.IndexOf("ORDER BY");
                    subStringOrderBy = SQL.Substring(SQL.IndexOf("ORDER BY"), SQL.Length - SQL.IndexOf("ORDER BY"));
                }

                SQL = SQL.Substring(0, indexOfOrderBy == 0 ? SQL.Length : indexOfOrderBy - 1);
                // WHERE ( 1 = 1 ) gives the query a WHERE clause, so the search can always be
                // joined with AND.
                if (!SQL.ToUpper().Contains("WHERE"))
                {
                    SQL = SQL + " WHERE ( 1 = 1 ) ";
                }

                lstWhere = new List<string>();

                // The schema of the query's result columns, read with the parameters gathered so
                // far, lists the columns to search. ColumnSearhOption narrows this to the one
                // column with that name.
                foreach (DataRow item in JSLibrary.JSCommon.SQL.GetSQLSchema(SQL, true, SQLParameters).Rows)
                {
                    var dataType = (System.Type)item["DataType"];
                    var ColumnName = item["ColumnName"].ToString();

                    if (ColumnSearhOption == null || ColumnName == ColumnSearhOption)
                    {
                        // Column names starting with $ are wrapped in brackets so they are read as
                        // identifiers.
                        if (ColumnName.StartsWith("$")) { ColumnName = "[" + ColumnName + "]"; }

                        // Text columns are matched directly, and others are cast to VARCHAR(100)
                        // first. For search ab, column Name gives Name LIKE '%ab%' and column ID
                        // gives CAST(ID AS VARCHAR(100)) LIKE '%ab%'.
                        if (dataType == typeof(string))
                        {
                            lstWhere.Add(ColumnName + " LIKE '%" + FullTextSearch.Replace("'", "''") + "%'");
                        }
                        else
                        {
                            ColumnName = "CAST(" + ColumnName + " AS VARCHAR(100))";
                            lstWhere.Add(ColumnName + " LIKE '%" + FullTextSearch.Replace("'", "''") + "%'");
                        }
                    }
                }

                // The column conditions are joined with OR, so a row matches if any searched
                // column contains the text. The saved ORDER BY tail goes back on the end.
                SQL += " AND (" + String.Join(" OR ", lstWhere) + ") " + (subStringOrderBy == null ? "" : subStringOrderBy);
            }

            //Filter ****
            if (Request["filter"] != "null")
            {
                // SortingExpr keeps the ORDER BY tail, including its leading space, so the filter
                // lands before it and the tail is appended afterwards.
                var SortingExpr = "";
                //Firstly we should move the order by clause
                if (SQL.Contains(" ORDER BY "))
                {
                    var indexOfOrderBy = SQL.IndexOf(" ORDER BY ");
                    SortingExpr = SQL.Substring(SQL.IndexOf(" ORDER BY "), SQL.Length - SQL.IndexOf(" ORDER BY "));
                    SQL = SQL.Substring(0, SQL.IndexOf(" ORDER BY ", StringComparison.CurrentCultureIgnoreCase));
                }

                // SQLFilter.Where turns the filter text into a condition and is handed the shared
                // parameter dictionary.
                var filter = SQLFilter.Where(Request["filter"].ToString(), SQLParameters);

                // A WHERE anywhere in the text, in any case, makes the filter join with AND;
                // otherwise the filter starts the WHERE clause.
                if (SQL.ToUpper().Contains("WHERE"))
                {
                    SQL = SQL + " AND " + filter;
                }
                else
                {
                    SQL = SQL + " WHERE " + filter;
                }

                SQL = SQL + " " + SortingExpr;
            }

            var FilterString = Request["FilterString"];


            var IsOwner = bool.Parse(Request["IsOwner"].ToString().ToLower());

            // When IsOwner is true, FilterString gains the session CurrentUser's ID, giving e.g.
            // (X) AND  ID_CreatedBy = 7. With no incoming filter string it is just ID_CreatedBy =
            // 7, since concatenating the null prefix adds nothing.
            if (IsOwner)
            {
                string fltrStr = null;
                if (FilterString != null && FilterString != "null")
                {
                    fltrStr = "(" + FilterString + ") AND ";
                }
                dynamic currentUser = Session["CurrentUser"];
                FilterString = fltrStr + " ID_CreatedBy = " + currentUser.ID;
            }

            // The condition, in brackets, goes before any ORDER BY so the ordering stays last.
            if (FilterString != null && FilterString != "null")
            {
                FilterString = SQLFilter.Where(FilterString, SQLParameters);
                if (SQL.ToUpper().Contains("ORDER BY"))
                {
                    var indexOfOrderBy = SQL.ToUpper().IndexOf("ORDER BY");
                    SQL = SQL.Substring(0, indexOfOrderBy) + (SQL.ToUpper().Contains("WHERE") ? " AND " : " WHERE ") + " (" + FilterString + ") " + SQL.Substring(indexOfOrderBy, SQL.Length - indexOfOrderBy);
                }
                else
                {
                    SQL = SQL + (SQL.ToUpper().Contains("WHERE") ? " AND " : " WHERE ") + " (" + FilterString + ")";
                }
            }

            // Summaries are computed only when skip is 0, and before sorting and paging are added,
            // so they cover every row that passes the search and filters.
            if (gridSkip == 0)
            {
                var SummaryColumns = Request["SummaryColumns"] != null ? JArray.Parse(Request["SummaryColumns"].ToString()) : null;

                var FieldSummaries = new List<string>();

                // The row count is always the first summary, named RecordCount.
                FieldSummaries.Add("ISNULL(COUNT(ID),0) AS RecordCount");

                if (SummaryColumns != null)
                {
                    for (int i = 0; i < SummaryColumns.Count; i++)
                    {
                        // Each summary column yields an aggregate from its operator, aliased
                        // through SQLFilter.Column. It is wrapped in ISNULL so an empty result
                        // reads 0.
                        FieldSummaries.Add("ISNULL(" + SQLFilter.Aggregate((string)SummaryColumns[i]["operator"]) + ",0) AS " + SQLFilter.Column((string)SummaryColumns[i]["name"]));
                    }
                }

                summaryJson = GetRecordSummaries(SQL, FieldSummaries, SQLParameters);
            }

            // A requested sort replaces everything from the first ORDER BY on. Without one, the
            // query keeps its own ORDER BY or gets ORDER BY ID DESC.
            var SortingClause = Request["SortingExpr"] != null && Request["SortingExpr"] != "null" ? SQLFilter.OrderBy(Request["SortingExpr"]) : null;

            if (SortingClause != null)
            {
                if (SQL.ToUpper().IndexOf("ORDER BY") > -1)
                {
                    SQL = SQL.Substring(0, SQL.ToUpper().IndexOf("ORDER BY")) + "ORDER BY " + SortingClause;
                }
                else
                {
                    SQL = SQL + " ORDER BY " + SortingClause;
                }
            }
            else
            {
                if (SQL.ToUpper().IndexOf("ORDER BY") == -1)
                {
                    SQL += " ORDER BY ID DESC";
                }
            }

            // SQL Server accepts OFFSET ... FETCH only after ORDER BY, which every path above
            // ensures. Skip 40 and pageSize 20 give OFFSET 40 ROWS FETCH NEXT 20 ROWS ONLY.
            // Exports skip paging and return all rows.
            if (!IsExport)
            {
                SQL = SQL + " OFFSET " + gridSkip + " ROWS FETCH NEXT " + gridPageSize + " ROWS ONLY;";
            }

            string json = null;
            using (var DB = new DBCollection())
            {
                json = DB.ToJson(SQL, SQLParameters);
            }

            // The rows JSON and the summary JSON, or "-" after the first page, are joined by £
            // into one string.
            return Json(json + "£" + summaryJson, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Replaces the select list with the aggregates and keeps the text from the first FROM up
        /// to the first " ORDER ". SELECT A FROM T WHERE X = 1 ORDER BY ID DESC becomes SELECT
        /// ISNULL(COUNT(ID),0) AS RecordCount FROM T WHERE X = 1, run with the same parameters.
        /// </summary>
        protected string GetRecordSummaries(string SQL, List<string> FieldSummaries, IDictionary<string, object> Parameters)
        {
            if (SQL.ToUpper().IndexOf(" ORDER ") > -1)
            {
                SQL = "SELECT " + string.Join(",", FieldSummaries) + " " +
                    SQL.Substring(SQL.ToUpper().IndexOf("FROM"), SQL.ToUpper().IndexOf(" ORDER ") - SQL.ToUpper().IndexOf("FROM"));
            }
            else
            {
                SQL = "SELECT " + string.Join(",", FieldSummaries) + " " + SQL.Substring(SQL.ToUpper().IndexOf("FROM"));
            }

            using (var DB = new DBCollection())
                return DB.ToJson(SQL, Parameters);
        }

        /// <summary>
        /// Only boxed numeric primitives count as numbers. Strings, booleans and dates do not, so
        /// GetDataSet quotes them.
        /// </summary>
        private static bool IsNumber(object value)
        {
            return value is sbyte
                   || value is byte
                   || value is short
                   || value is ushort
                   || value is int
                   || value is uint
                   || value is long
                   || value is ulong
                   || value is float
                   || value is double
                   || value is decimal;
        }

    }
}
