/*
 * Integration tests that drive the running site over HTTP through the shared Site fixture, which
 * is signed in as admin, and check status codes, error texts, row IDs and JSON shapes. Most tests
 * build a base set of form fields and a local helper that merges per-case overrides into it with
 * With, then compare the returned ID column in order. Several tests change stored data (cart
 * status, saved formats, view state), and later assertions within the same test rely on those
 * changes. The Grid and Text accessors throw unless the status is 200, so every grid assertion
 * also checks for success.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;
using static Tests.Site;

namespace Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
[Collection("site")]
public class RuleTests
{
    /// <summary>
    /// The one Site instance xUnit shares across the "site" collection; its client carries the
    /// admin session cookies.
    /// </summary>
    readonly Site s;
    public RuleTests(Site site) { s = site; }

    /// <summary>
    /// Percent-encodes a value for a query string, so slashes, backslashes, colons, spaces and
    /// braces reach the site as data; for example "../Views" becomes "..%2FViews".
    /// </summary>
    static string Esc(string text) => Uri.EscapeDataString(text);

    /// <summary>The fields a grid request sends, with some replaced or added.</summary>
    static (string, string)[] With((string, string)[] fields, (string, string)[] extra) =>
        fields.Where(f => !extra.Any(e => e.Item1 == f.Item1)).Concat(extra).ToArray();

    /// <summary>
    /// User-facing validation errors answer 601, and database or file failures answer 599. Both
    /// carry an "errormsg" field in the JSON body.
    /// </summary>
    [Fact]
    public void ErrorAnswers_601ForUserMessages_599ForOthers()
    {
        // Builds the JSON by interpolation, where doubled braces emit literal braces, then
        // Base64-encodes it into the Data field. Both calls here expect a refusal, so the
        // admin/admin sign-in the fixture relies on should stay valid.
        Answer Password(string from, string to) =>
            s.Post("JsApp/ChangeUserPassword", ("Data", B64($"{{\"OldPassword\":\"{from}\",\"NewPassword\":\"{to}\"}}")));
        var wrong = Password("wrong", "x");
        Assert.Equal((601, true), (wrong.Status, wrong.ErrorMsg.Contains("Invalid password.")));
        var empty = Password("admin", "");
        Assert.Equal((601, true), (empty.Status, empty.ErrorMsg.Contains("The new password is required.")));

        // A filter on a column that does not exist makes the SQL fail, and the database message is
        // passed through under 599.
        var column = s.Post("JsApp/GetSQLDataSet", ("SQL", s.ListViewSource(2)), ("IsExport", "false"), ("FilterExpr", "NoSuchColumn = 1"));
        Assert.Equal((599, true), (column.Status, column.ErrorMsg.Contains("Invalid column name 'NoSuchColumn'.")));
        // Only checks that some message comes back, not its wording.
        var noLayout = s.Post("JsApp/DownloadReportFile", ("ID", "1"));
        Assert.Equal(599, noLayout.Status);
        Assert.NotEmpty(noLayout.ErrorMsg);
        // Posts with no file part at all, which gives the exact message "Cannot find file".
        var noFile = s.Post("JsApp/ImportExcel");
        Assert.Equal((599, "Cannot find file"), (noFile.Status, noFile.ErrorMsg));
    }

    /// <summary>
    /// Only the plain name "Sample" is served. Parent-directory steps with either slash, a " . "
    /// segment, a leading "./" and a drive-rooted path all answer 404.
    /// </summary>
    [Theory]
    [InlineData("Sample", 200)]
    [InlineData("../Views/Login/Index", 404)]
    [InlineData("..\\Views\\Login\\Index", 404)]
    [InlineData("x/ . /Sample", 404)]
    [InlineData("./Sample", 404)]
    [InlineData("C:/Sample", 404)]
    public void GetView_StaysInsideTheViewsFolder(string url, int status) =>
        Assert.Equal(status, s.Get("JsApp/GetView?Url=" + Esc(url)).Status);

    [Fact]
    public void ListViewDataSet_FiltersSearchSortingPagingExport()
    {
        // Base request: the first page of 10 rows, the literal text "null" as filter and IsOwner
        // off. The expected arrays show that unsorted rows come back with the highest ID first.
        var basic = new[] { ("DataSource", s.ListViewSource(2)), ("pageSize", "10"), ("skip", "0"), ("IsExport", "false"), ("filter", "null"), ("IsOwner", "false") };
        // Sends the merged fields and reduces the answer to the ordered IDs of its rows.
        int[] Grid(params (string, string)[] extra) => Ids(s.Post("ListView/GetDataSet", With(basic, extra)).Grid.Rows);
        Assert.Equal(new[] { 2, 1 }, Grid(("filter", "Amount > 1000")));
        Assert.Equal(new[] { 3 }, Grid(("FilterString", "Payee LIKE '%Net%'")));
        // IsOwner keeps rows 3 and 1, the same rows that ID_CreatedBy = #ID_CurrentUser selects in
        // the SQL data set test.
        Assert.Equal(new[] { 3, 1 }, Grid(("IsOwner", "true")));
        // Owner and FilterString combine as an intersection: {3,1} and {2,1} share only row 1.
        Assert.Equal(new[] { 1 }, Grid(("IsOwner", "true"), ("FilterString", "Amount > 1000")));
        // Row 2 matches Amount > 1000 but is still absent, so the OR inside FilterString stays
        // grouped under the owner condition.
        Assert.Equal(new[] { 3, 1 }, Grid(("IsOwner", "true"), ("FilterString", "Amount > 1000 OR Amount < 1000")));
        Assert.Equal(new[] { 2 }, Grid(("FullTextSearch", "power")));
        Assert.Equal(new[] { 2 }, Grid(("FullTextSearch", "3250")));
        // "PV-" matches all three rows, but once the search is limited to Payee it matches none.
        Assert.Equal(new[] { 3, 2, 1 }, Grid(("FullTextSearch", "PV-")));
        Assert.Empty(Grid(("FullTextSearch", "PV-"), ("ColumnSearhOption", "Payee")));
        Assert.Equal(new[] { 3, 1, 2 }, Grid(("SortingExpr", "Amount ASC")));
        // With IsExport true, pageSize 1 is ignored and all three rows return.
        Assert.Equal(new[] { 3, 2, 1 }, Grid(("pageSize", "1"), ("IsExport", "true")));
        // List view 3 takes its employee through params; the search "Mia" then narrows that
        // employee's rows to row 2.
        var dependents = s.Post("ListView/GetDataSet", With(basic, new[] { ("DataSource", s.ListViewSource(3)), ("params", "{\"ID_Employee\":1}"), ("FullTextSearch", "Mia") })).Grid;
        Assert.Equal(new[] { 2 }, Ids(dependents.Rows));
        // Summary operators run over the filtered rows: 2 rows, SUM(Amount) 4750.5 and MAX(ID) 2
        // under the name "Last", plus a RecordCount.
        var summary = s.Post("ListView/GetDataSet", With(basic, new[] { ("filter", "Amount > 1000"),
            ("SummaryColumns", "[{\"operator\":\"SUM(Amount)\",\"name\":\"Amount\"},{\"operator\":\"MAX(ID)\",\"name\":\"Last\"}]") })).Grid.Summary[0];
        Assert.Equal((2, 4750.5m, 2), ((int)summary["RecordCount"], (decimal)summary["Amount"], (int)summary["Last"]));
    }

    [Fact]
    public void SqlDataSet_PlaceholdersParamsFiltersPagingSummaries()
    {
        // No pageSize here. The unpaged call near the end shows that omitting it returns every
        // row.
        var basic = new[] { ("SQL", s.ListViewSource(2)), ("IsExport", "false"), ("skip", "0") };
        Answer Post(params (string, string)[] extra) => s.Post("JsApp/GetSQLDataSet", With(basic, extra));
        int[] Grid(params (string, string)[] extra) => Ids(Post(extra).Grid.Rows);
        // The #-prefixed placeholders are filled on the server from the session, and all three
        // select rows 3 and 1.
        Assert.Equal(new[] { 3, 1 }, Grid(("FilterExpr", "ID_CreatedBy = #ID_CurrentUser")));
        Assert.Equal(new[] { 3, 1 }, Grid(("FilterExpr", "ID_Employee = #ID_Employee")));
        Assert.Equal(new[] { 3, 1 }, Grid(("FilterExpr", "ID_Employee = #ID_Warehouse")));
        // A JSON array expands into the IN list. An empty array matches nothing instead of
        // failing.
        Assert.Equal(new[] { 3, 1 }, Grid(("FilterExpr", "ID IN (@ids)"), ("params", "{\"ids\":[1,3]}")));
        Assert.Empty(Grid(("FilterExpr", "ID IN (@ids)"), ("params", "{\"ids\":[]}")));
        Assert.Equal(new[] { 2 }, Grid(("FilterExpr", "Payee = @payee"), ("params", "{\"payee\":\"City Power\"}")));
        Assert.Equal(new[] { 2, 1 }, Grid(("FilterExpr", "Payee IN (@payees)"), ("params", "{\"payees\":[\"City Power\",\"Office Depot\"]}")));
        Assert.Equal(new[] { 2, 1 }, Grid(("FilterExpr", "Payee = @payee OR Payee = @payee2"), ("params", "{\"payee\":\"City Power\",\"payee2\":\"Office Depot\"}")));
        // A missing @payee value gives no rows rather than an error.
        Assert.Empty(Grid(("FilterExpr", "Payee = @payee"), ("params", "{}")));
        Assert.Equal(new[] { 3 }, Grid(("filter", "Amount < 1000")));
        Assert.Equal(new[] { 3 }, Grid(("FilterString", "Amount < 1000")));
        // ColumnSearhOption is spelled as the site reads it. It limits the search to one column,
        // so "net" found in Payee is not found in DocumentNo.
        Assert.Equal(new[] { 3 }, Grid(("FullTextSearch", "net"), ("ColumnSearhOption", "Payee")));
        Assert.Empty(Grid(("FullTextSearch", "net"), ("ColumnSearhOption", "DocumentNo")));
        Assert.Equal(new[] { 2, 3, 1 }, Grid(("SortingExpr", "Payee")));

        // Skip 1 with page size 1 returns the second row in default order, row 2.
        var page = Post(("skip", "1"), ("pageSize", "1")).Grid;
        Assert.Equal(new[] { 2 }, Ids(page.Rows));
        Assert.Null(page.Summary);
        // RecordCount counts all 3 matching rows, not the one-row page, and MIN(Amount) is 899.99.
        var first = Post(("pageSize", "1"), ("SummaryColumns", "[{\"operator\":\"MIN(Amount)\",\"name\":\"Least\"}]")).Grid;
        Assert.Equal(new[] { 3 }, Ids(first.Rows));
        Assert.Equal((3, 899.99m), ((int)first.Summary[0]["RecordCount"], (decimal)first.Summary[0]["Least"]));
        Assert.Null(Post(("ShowSummaries", "false")).Grid.Summary);
        var dependents = s.Post("JsApp/GetSQLDataSet", ("SQL", s.ListViewSource(3)), ("IsExport", "false"), ("params", "{\"ID_Employee\":1}"), ("FullTextSearch", "Mia")).Grid;
        Assert.Equal(new[] { 2 }, Ids(dependents.Rows));
        // With no paging fields and no summary columns, all 3 rows return and Summary is null.
        var all = s.Post("JsApp/GetSQLDataSet", ("SQL", s.ListViewSource(2)), ("IsExport", "false")).Grid;
        Assert.Equal((3, true), (all.Rows.Count, all.Summary == null));
    }

    [Fact]
    public void UploadCsv_IntoTableValuedParameter()
    {
        // The encrypted procedure name taken from the "Upload" button of the CSV upload view.
        var procedure = s.CsvProcedure("Upload");
        Answer Upload(string csv, string prms) => s.Upload("JsApp/UploadCSV", new[] { ("file", "cart.csv", Encoding.UTF8.GetBytes(csv)) },
            ("Procedure", procedure), ("Params", prms));
        // Columns match headers by name (any case, spaces trimmed, any order); a value that won't convert stays NULL.
        var order = Upload(" quantity ,Extra,CODE\n3,x,ITM-004\nabc,y,ITM-001\n", "{\"CustomerCode\":\"CUST-002\"}").Json;
        // The answer's "_" set holds the created order header; "Items" holds its lines.
        Assert.Equal(("Pending", "Globex"), ((string)order["_"][0]["Status"], (string)order["_"][0]["Customer"]));
        var items = order["Items"].AsArray();
        // The "Extra" column is ignored, and "abc" does not convert to a quantity, so ITM-001 gets
        // null.
        Assert.Equal(new[] { ("ITM-004", (int?)3), ("ITM-001", null) }, items.Select(i => ((string)i["Code"], (int?)i["Quantity"])));
        // A JSON array of the parameter's name fills the table instead of the file: item code "7" is unknown.
        var fromJson = Upload("Code,Quantity\nITM-004,1\n", "{\"CustomerCode\":\"CUST-002\",\"Items\":[7]}");
        Assert.Contains("Item not found.", fromJson.ErrorMsg);
    }

    [Fact]
    public void DeleteModelObject_ForeignKeyAnswersAndRollsBack()
    {
        // Deletes items 1 and 5 of model 1 in one call. ErrorNumber 547 is SQL Server's
        // constraint-conflict number, and ErrorModels names the referencing model.
        var answer = s.Post("JsApp/DeleteModelObject", ("ID_Model", "1"), ("items", "1,5")).Json;
        Assert.True((bool)answer["hasError"]);
        Assert.Equal((547, "Payment Voucher"), ((int)answer["ErrorNumber"], (string)answer["ErrorModels"]));
        Assert.Contains("REFERENCE constraint", (string)answer["ErrorMessage"]);
        Assert.Null(answer["ErrorStackTrace"]);
        // Employee 1 still has both dependent rows after the failed delete.
        var dependents = s.Post("JsApp/GetSQLDataSet", ("SQL", s.ListViewSource(3)), ("IsExport", "false"), ("params", "{\"ID_Employee\":1}")).Grid;
        Assert.Equal(2, dependents.Rows.Count);
        // Both item 1 and item 5 are still listed, so neither deletion of the batch was kept.
        var kept = s.Post("ListView/GetDataSet", ("DataSource", s.ListViewSource(1)), ("pageSize", "10"), ("skip", "0"), ("IsExport", "false"),
            ("filter", "ID IN (1,5)"), ("IsOwner", "false")).Grid;
        Assert.Equal(new[] { 5, 1 }, Ids(kept.Rows));
    }

    [Fact]
    public void SaveViewGridLookupState_InsertsThenUpdates()
    {
        // A fresh key each run makes the first save an insert and the second an update of that
        // same row.
        var key = "Tests_" + Guid.NewGuid().ToString("N");
        // Saves and then reads back through LoadGridViewState, so the assertions see the stored
        // form, not the posted one.
        JsonArray Save(string columns)
        {
            Assert.Equal("OK", s.Post("JsApp/SaveViewGridLookupState", ("format", "{\"columns\":" + columns + "}"), ("formatKey", key)).Text);
            return s.Post("JsApp/LoadGridViewState", ("ID_View", key)).Json["columns"].AsArray();
        }
        // Of the four posted columns, only Payee and Date come back: Amount (visible false) and
        // ID_Employee are not returned.
        var first = Save("[{\"dataField\":\"Payee\",\"caption\":\"Payee\",\"width\":200,\"visibleIndex\":1},{\"dataField\":\"ID_Employee\",\"visibleIndex\":2}," +
            "{\"dataField\":\"Amount\",\"visible\":false,\"visibleIndex\":3},{\"dataField\":\"Date\",\"visibleIndex\":4,\"fixed\":true,\"fixedPosition\":\"left\",\"groupIndex\":0}]");
        Assert.Equal(new[] { "Payee", "Date" }, first.Select(c => (string)c["dataField"]));
        // Payee was posted without "fixed" and reads back as false.
        Assert.Equal((200, false), ((int)first[0]["width"], (bool)first[0]["fixed"]));
        Assert.Equal((true, "left", 0), ((bool)first[1]["fixed"], (string)first[1]["fixedPosition"], (int)first[1]["groupIndex"]));
        // The second save reorders by visibleIndex, so Date comes first. Date's fixed,
        // fixedPosition and groupIndex were left out and are cleared, while Payee's caption and
        // width are updated.
        var second = Save("[{\"dataField\":\"Payee\",\"caption\":\"Paid to\",\"width\":260,\"visibleIndex\":2},{\"dataField\":\"Date\",\"visibleIndex\":1}]");
        Assert.Equal(new[] { "Date", "Payee" }, second.Select(c => (string)c["dataField"]));
        Assert.False((bool)second[0]["fixed"]);
        Assert.Null(second[0]["fixedPosition"]);
        Assert.Null(second[0]["groupIndex"]);
        Assert.Equal(("Paid to", 260), ((string)second[1]["caption"], (int)second[1]["width"]));
    }

    [Fact]
    public void SaveListViewFormat_AbsentFieldsKeepOrClear()
    {
        JsonNode Save(string column)
        {
            // Saves the grid state of list view 2, then reads the DocumentNo column back from the
            // model view definition.
            Assert.Equal("OK", s.Post("JsApp/SaveListViewFormat", ("State", "{\"columns\":[" + column + "]}"), ("ID_ListView", "2")).Text);
            return s.Post("JsApp/GetModelView", ("ID", "2"), ("ID_ViewType", "1")).Json["ModeListViewDetails"].AsArray().Single(c => (string)c["Name"] == "DocumentNo");
        }
        Save("{\"dataField\":\"DocumentNo\",\"visibleIndex\":1,\"visible\":true,\"width\":140,\"fixed\":true,\"groupIndex\":2}");
        // Width is absent from the second save yet stays 140, while the absent GroupIndex and
        // Fixed are cleared to null.
        var c = Save("{\"dataField\":\"DocumentNo\",\"visibleIndex\":1,\"visible\":true}");
        Assert.Equal((140, true), ((int)c["Width"], (bool)c["IsVisible"]));
        Assert.Null(c["GroupIndex"]);
        Assert.Null(c["Fixed"]);
    }

    [Fact]
    public void Viewer_FiltersSearchParametersDateRange()
    {
        // Opens report 1 in the viewer and takes the second cell of each row.
        string[] Codes(string query) => Site.ViewerRows(s.Get("Viewer?ID=1&" + query).Body).Select(r => r[1]).ToArray();
        // FilterString must be Base64 text, and Esc is still needed because Base64 can contain
        // '+', '/' and '='.
        Assert.Equal(new[] { "E-001", "E-002", "E-005" }, Codes("FilterString=" + Esc(B64("Salary > 40000"))));
        Assert.Equal(new[] { "E-002" }, Codes("FullTextSearch=Cruz"));
        Assert.Equal(new[] { "E-002" }, Codes("FullTextSearch=42000"));
        // ReportParams accepts a scalar, an array of IDs, a string, or an array of strings per
        // parameter.
        Assert.Equal(new[] { "E-004" }, Codes("ReportParams=" + Esc("{\"IsActive\":0}")));
        Assert.Equal(new[] { "E-001", "E-002", "E-005" }, Codes("ReportParams=" + Esc("{\"ID_Company\":[1]}")));
        Assert.Equal(new[] { "E-002" }, Codes("ReportParams=" + Esc("{\"Code\":\"E-002\"}")));
        Assert.Equal(new[] { "E-001", "E-005" }, Codes("ReportParams=" + Esc("{\"Code\":[\"E-001\",\"E-005\"]}")));
        Assert.Contains("<title>Blank Report</title>", s.Get("Viewer?ID=4").Body);
        // Filter and search combine: of E-001, E-002 and E-005, only E-005 matches "Tan".
        Assert.Equal(new[] { "E-005" }, Codes("FilterString=" + Esc(B64("Salary > 40000")) + "&FullTextSearch=Tan"));
        // The date range shows up both as heading text in year/month/day form and as a row
        // restriction to E-004.
        var range = s.Get("Viewer?ID=1&DateRangeParameter=DateHired&DateRangeParameterValue=" + Esc("{\"startDate\":\"2020-01-01\",\"endDate\":\"2021-12-31\"}")).Body;
        Assert.Contains("From 2020/01/01 To 2021/12/31", range);
        Assert.Equal(new[] { "E-004" }, Site.ViewerRows(range).Select(r => r[1]));
    }

    [Fact]
    public void GetReportController_Columns()
    {
        var js = s.Get("ReportView/GetReportController?ID_Report=1").Body;
        // Each column is emitted as a JavaScript object literal in exactly this key order, so any
        // reordering breaks the match.
        Assert.Contains("{dataField:'DateHired',ID_Parent:1,ID_ReportParameter:1,selectedFilterOperation:'=',dataType:'date',width:200,caption:'Date Hired'}", js);
        Assert.Contains("{dataField:'Name',ID_Parent:1,ID_ReportParameter:3,selectedFilterOperation:'contains',dataType:'string',width:200,caption:'Name'}", js);
        // Captures the lookup column's SQL between single quotes, which works only while that
        // value holds no quote. The value is then sent back to GetDataCollection.
        var lookup = Regex.Match(js, @"\{dataField:'ID_Company',ID_Parent:1,ID_ReportParameter:2,alignment:'left',dataType:'number',width:200,caption:'Company',controlType:3,SQL:'([^']+)',FormatKey:'Company'\}");
        Assert.True(lookup.Success, js);
        var companies = s.Post("JsApp/GetDataCollection", ("SQL", lookup.Groups[1].Value), ("SearchValue", "null"), ("Skip", "0")).Grid.Rows;
        Assert.Equal(new[] { 1, 2 }, Ids(companies));
        Assert.Contains("_.DefaultDateFilter = \"Date\";", s.Get("ReportView/GetReportController?ID_Report=2").Body);
        // Report 3 has no parameters, so Columns is null and the default date filter is an empty
        // string.
        var none = s.Get("ReportView/GetReportController?ID_Report=3").Body;
        Assert.Contains("_.Columns = null;", none);
        Assert.Contains("_.DefaultDateFilter = \"\";", none);
    }

    [Theory]
    [InlineData(1, null, false, 0)]
    [InlineData(1, "1", true, 1)]
    [InlineData(2, null, true, 1)]
    [InlineData(2, "0", false, 0)]
    [InlineData(2, "-1", true, 1)]
    public void DetailView_Orientation(int id, string orientation, bool horizontal, int shown)
    {
        // Appends Orientation only when the case gives one, so null cases test each view's
        // default.
        var page = s.Get($"DetailView/Index?ID={id}&ViewName=Any_DetailView" + (orientation == null ? "" : "&Orientation=" + orientation)).Body;
        Assert.Equal(horizontal, page.Contains("js-detailview-horizontal"));
        Assert.Contains($"data-orientation=\"{shown}\"", page);
    }

    [Fact]
    public void DataCollection_KeySearchPaging()
    {
        // The lookup SQL of the ID_Employee column in list view 2.
        var sql = s.ColumnSql(2, "ID_Employee");
        JsonArray Rows(params (string, string)[] f) => s.Post("JsApp/GetDataCollection", f.Prepend(("SQL", sql)).ToArray()).Grid.Rows;
        // Key fetches one row by ID, here employee 4.
        Assert.Equal("Dan Lim", (string)Assert.Single(Rows(("Key", "4")))["Name"]);
        Assert.Equal(new[] { 1, 2 }, Ids(Rows(("SearchValue", "null"), ("Skip", "0"))).Take(2));
        Assert.Equal(2, Ids(Rows(("SearchValue", "null"), ("Skip", "1")))[0]);
        Assert.Equal(new[] { 2 }, Ids(Rows(("SearchValue", "E-002"), ("SearchExpr", "Code,Name"), ("Skip", "0"))));
        // A quote inside the search value returns no rows and still a 200, because Grid would
        // throw otherwise.
        Assert.Empty(Rows(("SearchValue", "O'Neil"), ("SearchExpr", "Name"), ("Skip", "0")));
        // A name search for "Dan" returns nothing, even though Key 4 above finds Dan Lim.
        Assert.Empty(Rows(("SearchValue", "Dan"), ("SearchExpr", "Name"), ("Skip", "0")));
        // A source with no WHERE clause still accepts a Key lookup.
        var withoutWhere = s.Post("JsApp/GetDataCollection", ("SQL", s.ListViewSource(1)), ("Key", "2")).Grid.Rows;
        Assert.Equal("Ben Cruz", (string)Assert.Single(withoutWhere)["Name"]);
    }

    [Fact]
    public void StoreApi_CartStatusRules()
    {
        // The store API answers raw JSON, not the JSON-in-a-string of the other actions, so it is
        // parsed directly.
        JsonNode Api(string action, string json) => JsonNode.Parse(s.Api("api/Data/" + action, json).Body);
        var cart = Api("AddToCart", "{\"CustomerCode\":\"CUST-002\",\"Items\":[{\"Code\":\"ITM-004\",\"Quantity\":4}]}");
        Assert.Equal(3600m, (decimal)cart["TotalAmount"]);
        var order = $"{{\"ID_CartOrder\":{(int)cart["ID_CartOrder"]}}}";
        // Cancelling moves the order out of Pending; the first two refusals below depend on this
        // step coming first.
        Assert.Equal("Cancelled", (string)Api("CartCancel", order)["Status"]);
        // Errors of the store procedures answer 500 with their message.
        void Refused(string action, string json, string message)
        {
            var answer = s.Api("api/Data/" + action, json);
            Assert.Equal((500, true), (answer.Status, answer.Body.Contains(message)));
        }
        Refused("CartCheckOut", order, "Only a pending cart order can be checked out.");
        Refused("CartCancel", order, "Only a pending cart order can be cancelled.");
        // Assumes no cart order with ID 999 exists.
        Refused("GetCartOrderStatus", "{\"ID_CartOrder\":999}", "Cart order not found.");
        Refused("AddToCart", "{\"CustomerCode\":\"NOBODY\",\"Items\":[{\"Code\":\"ITM-004\",\"Quantity\":1}]}", "Customer not found.");
        Refused("AddToCart", "{\"CustomerCode\":\"CUST-002\",\"Items\":[]}", "The cart is empty.");
        Refused("AddToCart", "{\"CustomerCode\":\"CUST-002\",\"Items\":[{\"Code\":\"ITM-006\",\"Quantity\":1}]}", "Item not found.");
    }
}
