/*
 * Answers a grid's POST by turning an encrypted base query and the request's fields into one SQL
 * statement, running it and returning the rows as JSON. The query text goes through a fixed chain
 * of edits. First comes the FilterExpr filter. Then #-tokens get the signed-in user's ids and
 * @-names get values from the params object. After that come a text search across columns, the
 * FilterString and filter filters, and finally sorting and paging. The filter steps put their
 * literals into the shared SQLParameters dictionary, and every later step and both queries receive
 * it. For the first page a row count and column aggregates are also computed, and the reply joins
 * rows and summaries with "£".
 */
using ElviVia.Utility;
using JSLibrary;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Mvc;

namespace DrateRo.Controllers
{
    public partial class JsAppController : BaseController
    {
        [System.Web.Mvc.HttpPost]
        public ActionResult GetSQLDataSet()
        {
            // The session user is dynamic, so its ID fields are looked up at run time when a
            // #-token needs them.
            dynamic user = Session["CurrentUser"];
            string SQL = Request["SQL"].ToString();
            // A missing IsExport field throws here, as does any text bool.Parse rejects.
            bool IsExport = bool.Parse(Request["IsExport"].ToString());
            SQL = StringCipher.Decrypt(SQL, StringCipher.passPhrase);
            // The literals of the request's filters and the items of its params arrays reach the SQL as these parameters.
            var SQLParameters = new Dictionary<string, object>();
            // The client sends the text "null" when it has no filter, so that string counts as
            // absent.
            if (Request["FilterExpr"] != null && Request["FilterExpr"] != "null")
            {
                int orderByIndex = 0;

                // An existing WHERE is extended with AND, and otherwise the always-true ( -1 = -1
                // ) gives the AND something to follow. The filter is placed before ORDER BY so the
                // sort stays last. For example, "SELECT * FROM T ORDER BY Name" becomes "SELECT *
                // FROM T  WHERE ( -1 = -1 ) AND (<filter>) ORDER BY Name". The WHERE test looks at
                // the whole text, so a WHERE in a subquery also counts.
                if (SQL.ToUpper().Contains("ORDER BY"))
                {
                    orderByIndex = SQL.ToUpper().IndexOf("ORDER BY");
                    SQL =
                    SQL.Substring(0, orderByIndex) + (SQL.ToUpper().Contains("WHERE") ? "" : " WHERE ( -1 = -1 )") + " AND (" + SQLFilter.Where(Request["FilterExpr"].ToString(), SQLParameters) + ") " +
                    SQL.Substring(orderByIndex, SQL.Length - orderByIndex);
                }
                else
                {
                    SQL = SQL + (SQL.ToUpper().Contains("WHERE") ? "" : " WHERE ( -1 = -1 )") + " AND (" + SQLFilter.Where(Request["FilterExpr"].ToString(), SQLParameters) + ")";
                }
            }

            // Matches are collected before any replacement. Tokens not listed below are left in
            // the text unchanged.
            foreach (Match match in System.Text.RegularExpressions.Regex.Matches(SQL, "(\\#\\w+)"))
            {
                switch (match.Groups[1].Value.Replace("#", ""))
                {
                    case "ID_CurrentUser":
                        SQL = SQL.Replace(match.Groups[1].Value, user.ID.ToString());
                        break;
                    case "ID_BusinessUnit":
                        SQL = SQL.Replace(match.Groups[1].Value, user.ID_BusinessUnit.ToString());
                        break;
                    case "ID_Employee":
                        SQL = SQL.Replace(match.Groups[1].Value, user.ID_Employee.ToString());
                        break;
                    case "ID_Warehouse":
                        SQL = SQL.Replace(match.Groups[1].Value, user.ID_Warehouse.ToString());
                        break;
                    case "ID_Session":
                        SQL = SQL.Replace(match.Groups[1].Value, user.ID_Session.ToString());
                        break;
                    case "ID_Company":
                        SQL = SQL.Replace(match.Groups[1].Value, user.ID_Company.ToString());
                        break;
                    default:
                        break;
                }
            }
            if (Request["params"] != null)
            {
                dynamic paramsObj = Newtonsoft.Json.Linq.JObject.Parse(Request["params"].ToString());
                // Names that the filter steps already put into SQLParameters stay real parameters.
                // Every other @name is replaced inline with its value from params. The \b in each
                // replace pattern stops @Id from also rewriting @IdType.
                foreach (Match match in System.Text.RegularExpressions.Regex.Matches(SQL, "(\\@\\w+)"))
                {

                    string ParameterName = match.Groups[1].Value.Replace("@", "");
                    if (SQLParameters.ContainsKey(match.Groups[1].Value))
                    {
                        continue;
                    }
                    // A name that params lacks becomes NULL.
                    if (((Newtonsoft.Json.Linq.JObject)paramsObj).Properties().Where(p => p.Name == ParameterName).ToArray().Length == 0)
                    {
                        SQL = Regex.Replace(SQL, match.Groups[1].Value + @"\b", m => "NULL");

                    }
                    else if (paramsObj[ParameterName].GetType() == typeof(Newtonsoft.Json.Linq.JArray))
                    {

                        // An array becomes a comma list of parameters made by SQLFilter.Parameter,
                        // meant for IN (...). For example, [3,5] yields two entries joined by a
                        // comma.
                        List<Newtonsoft.Json.Linq.JToken> Parameters = ((Newtonsoft.Json.Linq.JArray)paramsObj[ParameterName]).ToList();
                        if (Parameters.Count > 0)
                        {
                            SQL = Regex.Replace(SQL, match.Groups[1].Value + @"\b", m => String.Join(",", Parameters.Select(p => SQLFilter.Parameter(((Newtonsoft.Json.Linq.JValue)p).Value, SQLParameters))));
                        }
                        else
                        {
                            // An empty array becomes -1 so that IN (...) still has an item.
                            SQL = Regex.Replace(SQL, match.Groups[1].Value + @"\b", m => "-1");
                        }


                    }
                    else if (IsNumber(paramsObj[ParameterName].Value))
                    {
                        SQL = Regex.Replace(SQL, match.Groups[1].Value + @"\b", m => paramsObj[ParameterName].Value.ToString());

                    }
                    else
                    {
                        // Other values are quoted with their single quotes doubled, so O'Hara
                        // becomes 'O''Hara', and a JSON null becomes NULL.
                        String ParameterValue = paramsObj[ParameterName].Value != null ? "'" + paramsObj[ParameterName].Value.ToString().Replace("'", "''") + "'" : "NULL";
                        SQL = Regex.Replace(SQL, match.Groups[1].Value + @"\b", m => ParameterValue);
                    }
                }
            }
            string FullTextSearch = Request["FullTextSearch"] != null ? Request["FullTextSearch"].ToString() : null;
            if (FullTextSearch == "null")
            {
                FullTextSearch = null;
            }

            if (FullTextSearch != null)
            {
                string FullTextSearchColumn = Request["ColumnSearhOption"];
                string searchValue = FullTextSearch.Replace("'", "''");
                int orderIndex = 0;
                string orderClause = null;
                // This ORDER BY test is case-sensitive, unlike the others. The split drops the
                // character before ORDER BY, normally a space, and a null orderClause adds nothing
                // when appended later.
                if (SQL.Contains("ORDER BY"))
                {
                    orderIndex = SQL.IndexOf("ORDER BY");
                    orderClause = SQL.Substring(SQL.IndexOf("ORDER BY"), SQL.Length - SQL.IndexOf("ORDER BY"));
                }
                SQL = SQL.Substring(0, orderIndex == 0 ? SQL.Length : orderIndex - 1);
                if (!SQL.ToUpper().Contains("WHERE"))
                {
                    SQL = SQL + " WHERE ( 1 = 1 ) ";
                }


                List<string> whereClause = new List<string>();
                // GetSQLSchema reports the query's columns. Each column, or only the one named by
                // ColumnSearhOption, gets a LIKE '%value%' test, and the tests are joined with OR.
                foreach (DataRow dr in JSLibrary.JSCommon.SQL.GetSQLSchema(SQL, true, SQLParameters).Rows)
                {
                    Type ClassFieldType = (Type)dr["DataType"];
                    string ColumnName = dr["ColumnName"].ToString();

                    if (FullTextSearchColumn != null && ColumnName != FullTextSearchColumn)
                    {
                        continue;
                    }

                    // Names starting with $ are bracketed so they parse as identifiers.
                    if (ColumnName.StartsWith("$"))
                    {
                        ColumnName = "[" + ColumnName + "]";
                    }

                    if (ClassFieldType == typeof(string))
                    {
                        whereClause.Add(ColumnName + " LIKE '%" + searchValue + "%'");
                        continue;
                    }
                    else
                    {
                        // Non-string columns are cast to text so that LIKE can apply to them.
                        ColumnName = "CAST(" + ColumnName + " AS VARCHAR(100))";
                        whereClause.Add(ColumnName + " LIKE '%" + searchValue + "%'");
                    }
                }

                SQL = SQL + " AND (" + String.Join(" OR ", whereClause) + ") " + orderClause;
            }


            string queryFilterString = Request["FilterString"];

            // This field is also ignored when it holds "undefined".
            if (queryFilterString != null && queryFilterString != "null" && queryFilterString != "undefined")
            {
                int orderByIndex = 0;
                queryFilterString = SQLFilter.Where(queryFilterString, SQLParameters);
                if (SQL.ToUpper().Contains("ORDER BY"))
                {
                    orderByIndex = SQL.ToUpper().IndexOf("ORDER BY");
                    SQL =
                    SQL.Substring(0, orderByIndex) + (SQL.ToUpper().Contains("WHERE") ? "" : " WHERE ") + (SQL.ToUpper().Contains("WHERE") ? " AND " : "") + " (" + queryFilterString + ") " +
                    SQL.Substring(orderByIndex, SQL.Length - orderByIndex);
                }
                else
                {
                    SQL = SQL + (SQL.ToUpper().Contains("WHERE") ? "" : " WHERE ") + (SQL.ToUpper().Contains("WHERE") ? " AND " : " ") + " (" + queryFilterString + ")";
                }
            }



            if (Request["filter"] != null)
            {
                string orderBy = "";
                // Here ORDER BY is found only with spaces on both sides. Everything from it onward
                // is held back and appended after the filter.
                if (SQL.Contains(" ORDER BY "))
                {
                    orderBy = SQL.Substring(SQL.IndexOf(" ORDER BY "), SQL.Length - SQL.IndexOf(" ORDER BY "));

                    SQL = SQL.Substring(0, SQL.IndexOf(" ORDER BY ", StringComparison.CurrentCultureIgnoreCase));
                }
                string FilterExpr = SQLFilter.Where(Request["filter"].ToString(), SQLParameters);

                if (SQL.ToUpper().Contains("WHERE"))
                {
                    SQL = SQL + " AND " + FilterExpr;
                }
                else
                {
                    SQL = SQL + " WHERE " + FilterExpr;
                }
                SQL = SQL + " " + orderBy;
            }

            int? skip = null;
            // Paging happens only when skip is sent. A pageSize of 80 is used if none is given.
            if (Request["skip"] != null)
            {
                skip = int.Parse(Request["skip"].ToString());

                int pageSize = 80;
                if (Request["pageSize"] != null)
                {
                    pageSize = int.Parse(Request["pageSize"].ToString());
                }
                string orderClause = Request["SortingExpr"] != null && Request["SortingExpr"] != "null" ? SQLFilter.OrderBy(Request["SortingExpr"]) : null;
                if (orderClause != null)
                {
                    // SortingExpr replaces everything from the first ORDER BY onward.
                    if (SQL.ToUpper().IndexOf("ORDER BY") > -1)
                    {
                        SQL = SQL.Substring(0, SQL.ToUpper().IndexOf("ORDER BY")) + "ORDER BY " + orderClause;
                    }
                    else
                    {
                        SQL = SQL + " ORDER BY " + orderClause;
                    }
                }
                else
                {
                    if (SQL.ToUpper().IndexOf("ORDER BY") == -1)
                    {
                        // SQL Server's OFFSET needs an ORDER BY, so ID DESC is the fallback sort.
                        SQL += " ORDER BY ID DESC";
                    }
                }
                if (!IsExport)
                {
                    // With skip 160 and pageSize 80 this returns rows 161 to 240. An export keeps
                    // the sort but skips OFFSET, so it returns every row.
                    SQL = SQL + " OFFSET " + skip + " ROWS FETCH NEXT " + pageSize + " ROWS ONLY;";
                }
            }

            // The "-" placeholder is sent when no summaries are computed.
            string recordSummaryString = "-";

            bool showSummaries = true;

            if (Request["ShowSummaries"] != null)
            {
                showSummaries = bool.Parse(Request["ShowSummaries"].ToString());
            }

            if (showSummaries)
            {
                // Summaries are computed only for the first page. A null skip (no paging) never
                // gets here, because null == 0 is false.
                if (skip == 0 && skip != null)
                {
                    dynamic summaryColumns = Request["SummaryColumns"] != null ? Newtonsoft.Json.Linq.JArray.Parse(Request["SummaryColumns"].ToString()) : null;
                    List<string> selectClauses = new List<string>();
                    // COUNT('-') counts every row because the constant is never NULL.
                    selectClauses.Add("ISNULL(COUNT('-'),0) AS RecordCount");


                    if (summaryColumns != null)
                    {
                        for (int i = 0; i < summaryColumns.Count; i++)
                        {
                            // Each SummaryColumns item adds one aggregate, wrapped in ISNULL so an
                            // empty result gives 0, and named by SQLFilter.Column.
                            selectClauses.Add("ISNULL(" + SQLFilter.Aggregate((string)summaryColumns[i]["operator"]) + ",0) AS " + SQLFilter.Column((string)summaryColumns[i]["name"]));
                        }
                    }


                    recordSummaryString = GetRecordSummaries(SQL, selectClauses, SQLParameters);
                }
            }

            string response = null;

            // A SqlException is rethrown as JsAppException with its message and error number.
            // Other exceptions pass through unchanged.
            try
            {
                using (DBCollection db = new DBCollection())
                {
                    response = db.ToJson(SQL, SQLParameters);
                }
            }
            catch (global::System.Data.SqlClient.SqlException sqlEx)
            {
                throw new JsAppException(sqlEx.Message, sqlEx.Number);
            }

            // The client must split the reply on "£" to separate the row JSON from the summaries.
            return Json(response + "£" + recordSummaryString, JsonRequestBehavior.AllowGet);
        }
    }
}
