/*
 * Drives each site endpoint end to end through the shared Site fixture, sending the form fields,
 * query strings, Base64 payloads and uploads the front end sends, then checking status codes, HTML
 * fragments, JSON and grid payloads. The tests join the "site" collection, so xunit runs them one
 * after another against one fixture instance. Most calls go through s, which runs as a signed-in
 * user the site names Administrator. Tests that need no session or another user build their own
 * client with Site.Client and Site.SignIn. Some tests change stored data: they either put it back
 * in a finally block or work on rows they create themselves.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;
using static Tests.Site;

namespace Tests;

/// <summary>One test for each job the site does, driven as the front end drives it.</summary>
[Collection("site")]
public class JobTests
{
    /// <summary>
    /// Requests through s run as the Administrator user, as the CurrentUser and audit checks show.
    /// Anonymous or per-user requests go through Site.Client instead.
    /// </summary>
    readonly Site s;
    /// <summary>
    /// xunit passes in the single Site instance shared by the "site" collection. Whatever a test
    /// leaves in the site's data is still there for the tests that run after it.
    /// </summary>
    public JobTests(Site site) { s = site; }


    [Fact]
    public void SignIn()
    {
        // A fresh client has no session, so Login serves the form instead of redirecting.
        var c = Site.Client();
        Assert.Contains("action=\"/Login/SignIn\"", Site.Send(c, HttpMethod.Get, "Login").Body);
        // A wrong password does not raise an HTTP error. It comes back as Status -1 with a
        // readable message.
        var bad = Site.SignIn(c, "jdoe", "wrong");
        Assert.Equal(-1, (int)bad["Status"]);
        Assert.Contains("Invalid username or password.", (string)bad["Message"]);
        // Companies can be listed before signing in. The raw text ends with the "£-" marker that
        // the grid answers carry, and Grid exposes the rows.
        var companies = Site.Send(c, HttpMethod.Get, "Login/GetCompanies");
        Assert.EndsWith("£-", companies.Text);
        Assert.Equal(new[] { 1, 2 }, Ids(companies.Grid.Rows));
        // A good sign-in returns Status 1, the user's ID (2 for jdoe) and a positive session ID.
        var user = Site.SignIn(c, "jdoe", "secret");
        Assert.Equal(1, (int)user["Status"]);
        Assert.Equal(2, (int)user["ID"]);
        Assert.True((int)user["ID_Session"] > 0);
        Assert.False((bool)user["IsDeveloperMode"]);
        // Once the client holds a session, asking for Login again answers 302. Following its
        // Location reaches the page that greets the signed-in user.
        var again = Site.Send(c, HttpMethod.Get, "Login");
        Assert.Equal(302, again.Status);
        Assert.Contains("Welcome, John Doe", Site.Send(c, HttpMethod.Get, again.Message.Headers.Location.OriginalString).Body);
    }

    [Fact]
    public void SessionGuardAndErrorCodes()
    {
        var anonymous = Site.Client();
        // Each protected path, posted without a session, answers the custom status 600 with
        // "Session Expired" rather than a redirect. This includes Error/SendError itself.
        foreach (var path in new[] { "JsApp/GetModelView", "ListView/GetDataSet", "DetailView/Index", "Error/SendError" })
        {
            var a = Site.Send(anonymous, HttpMethod.Post, path, Site.Form(("ID", "1")));
            Assert.Equal(600, a.Status);
            Assert.Equal("Session Expired", a.ErrorMsg);
        }
        // A plain GET of a page is guarded the same way.
        var get = Site.Send(anonymous, HttpMethod.Get, "Home/Index");
        Assert.Equal((600, "Session Expired"), (get.Status, get.ErrorMsg));
        // Posts through the signed-in s, so the status comes from the error fields and not from
        // the session guard.
        int Code(string expired, string number) =>
            s.Post("Error/SendError", ("message", "m"), ("isSessionExpired", expired), ("ErrorCode", number)).Status;
        // isSessionExpired false with ErrorCode 51000 gives 601, and isSessionExpired true gives
        // 600 even with code 1. Any other pair falls to 599.
        Assert.Equal(601, Code("false", "51000"));
        Assert.Equal(600, Code("true", "1"));
        Assert.Equal(599, Code("false", "1"));
    }

    [Fact]
    public void DetailView()
    {
        // The ViewController query value is rendered into data-controller, and the detail fields
        // bind through ng-model on CurrentObject.
        var page = s.Get("DetailView/Index?ID=1&ViewName=Employee_DetailView&ViewController=VC_EmployeeController").Body;
        Assert.Contains("data-model=\"Employee\"", page);
        Assert.Contains("data-controller=\"VC_EmployeeController\"", page);
        Assert.Contains("ng-model=\"CurrentObject.Code\"", page);
        Assert.Contains("Employee_DependentsGridContainer_", page);
        // The non-modal page offers New() and no Close(). Passing IsModal=1 swaps the two buttons.
        Assert.Contains("New()", page);
        Assert.DoesNotContain("Close()", page);
        var modal = s.Get("DetailView/Index?ID=1&ViewName=Employee_DetailView&IsModal=1&IsEditingOnly=0").Body;
        Assert.Contains("Close()", modal);
        Assert.DoesNotContain("New()", modal);
    }

    [Fact]
    public void ListViewScreens()
    {
        var page = s.Get("ListView/Index?ID=1&ViewName=Employee_ListView&ViewController=VC_EmployeeController").Body;
        Assert.Contains("<h3>Employees</h3>", page);
        Assert.Contains("data-field=\"Salary\"", page);
        Assert.Contains("data-controller=\"VC_EmployeeController\"", page);
        // ListViewSource(1) is the SQL behind list 1, and later tests post it back as a
        // DataSource.
        Assert.NotEmpty(s.ListViewSource(1));

        // JsApp/ListView returns script, not HTML, so the checks match the literal JavaScript text
        // it emits.
        var js = s.Get("JsApp/ListView?ID=2&ViewName=PaymentVoucher_ListView").Body;
        Assert.Contains("dataField:'Amount'", js);
        Assert.NotEmpty(s.ColumnSql(2, "ID_Employee"));
        Assert.Contains("_.ButNew = {ID:1,text:'New',icon:'fa fa-file-o'};", js);
        Assert.Contains("showInColumn: 'DocumentNo',", js);
        // The regexes allow any whitespace between the summary lines. The DocumentNo column counts
        // rows and the Amount column averages.
        Assert.Matches(@"showInColumn: 'DocumentNo',\s*summaryType: 'custom',\s*type : 'COUNT'", js);
        Assert.Matches(@"showInColumn: 'Amount',\s*summaryType: 'custom',\s*type : 'AVE'", js);
        Assert.Contains("_.IsHasCreatedByColumn = true;", js);
        // The lazy match stops at the first "]" followed by ";". Without Singleline, the array
        // must sit on one line and hold no "];" inside it.
        var search = JsonNode.Parse(Regex.Match(js, @"_\.SearchColumns = (\[.*?\]);").Groups[1].Value).AsArray();
        // Order sorts the names, so the comparison does not depend on the order the page lists
        // them in.
        Assert.Equal(new[] { "DocumentNo", "Employee", "Payee" }, search.Select(c => (string)c["DisplayProperty"]).Order());
        // The greedy match takes the object literal passed into the "})(" call, up to the last
        // "});" on that line.
        var list = JsonNode.Parse(Regex.Match(js, @"\}\)\((\{.*\})\);").Groups[1].Value);
        Assert.Equal("PaymentVoucher_ListView", (string)list["Name"]);
        // The list object embedded in the page carries a DataSource value with no SELECT text in
        // it.
        Assert.DoesNotContain("SELECT", (string)list["DataSource"]);

        // The dependents list has no New button and no summary columns, so neither name appears in
        // its script.
        var dependents = s.Get("JsApp/ListView?ID=3&ViewName=EmployeeDependent_ListView").Body;
        Assert.DoesNotContain("ButNew", dependents);
        Assert.DoesNotContain("showInColumn", dependents);
    }

    [Fact]
    public void GridData()
    {
        // Page builds the grid request. It asks for 2 rows starting at skip and requests a SUM
        // over Amount in the summary.
        var ds = s.ListViewSource(2);
        (string, string)[] Page(string skip) => new[] { ("DataSource", ds), ("pageSize", "2"), ("skip", skip), ("IsExport", "false"),
            ("filter", "null"), ("IsOwner", "false"), ("SummaryColumns", "[{\"operator\":\"SUM(Amount)\",\"name\":\"Amount\"}]") };
        // Three vouchers exist, listed from highest ID down. Page one (skip 0) holds IDs 3 and 2.
        // Its summary covers all three records: RecordCount 3 and an Amount total of 5650.49.
        var first = s.Post("ListView/GetDataSet", Page("0")).Grid;
        Assert.Equal(new[] { 3, 2 }, Ids(first.Rows));
        Assert.Equal(3, (int)first.Summary[0]["RecordCount"]);
        Assert.Equal(5650.49m, (decimal)first.Summary[0]["Amount"]);
        // Skip 2 leaves only voucher 1. No summary is sent after the first page.
        var second = s.Post("ListView/GetDataSet", Page("2")).Grid;
        Assert.Equal(new[] { 1 }, Ids(second.Rows));
        Assert.Null(second.Summary);

        // The params JSON binds ID_Employee 1 into the dependents SQL, so only that employee's two
        // dependents come back.
        var dependents = s.Post("JsApp/GetSQLDataSet", ("SQL", s.ListViewSource(3)), ("IsExport", "false"), ("skip", "0"), ("pageSize", "10"),
            ("params", "{\"ID_Employee\":1}")).Grid;
        Assert.Equal(new[] { 1, 2 }, Ids(dependents.Rows));
        Assert.Equal(2, (int)dependents.Summary[0]["RecordCount"]);
    }

    [Fact]
    public void LookupData()
    {
        var sql = s.ColumnSql(2, "ID_Employee");
        // Key=2 fetches the single lookup row for that ID. The answer carries the same trailing
        // marker as other grid answers.
        var byKey = s.Post("JsApp/GetDataCollection", ("SQL", sql), ("Key", "2"));
        Assert.EndsWith("£-", byKey.Text);
        Assert.Equal("Ben Cruz", (string)Assert.Single(byKey.Grid.Rows)["Name"]);
        // The search value "cruz" is lower case yet still matches "Ben Cruz" in the Name column.
        var search = s.Post("JsApp/GetDataCollection", ("SQL", sql), ("SearchValue", "cruz"), ("SearchExpr", "Name"), ("Skip", "0")).Grid.Rows;
        Assert.Equal(2, (int)Assert.Single(search)["ID"]);
    }

    [Fact]
    public void ModelViews()
    {
        // ID_CurrentObject is sent only when given, and each ID_ViewType value asks for a
        // different shape of the model view.
        JsonNode View(int id, int type, string current = null) =>
            s.Post("JsApp/GetModelView", ("ID", $"{id}"), ("ID_ViewType", $"{type}"), ("ID_CurrentObject", current)).Json;
        var list = View(1, 1);
        Assert.Equal("Employee_ListView", (string)list["Name"]);
        // Type 1 returns the list view with its SQL in DataSource and the signed-in user under
        // CurrentUser.
        Assert.Contains("FROM vEmployee", (string)list["DataSource"]);
        Assert.Equal("Administrator", (string)list["CurrentUser"]["Name"]);
        var detail = View(2, 2, "2");
        Assert.Equal("PaymentVoucher_DetailView", (string)detail["Name"]);
        // Type 2 with a current object returns the detail view with six detail entries. Its
        // DataSource text holds no "pGet".
        Assert.DoesNotContain("pGet", (string)detail["DataSource"]);
        Assert.Equal(6, detail["ModelDetailViewDetails"].AsArray().Count);
        // Type 3 returns three Parameters for model 1.
        Assert.Equal(3, View(1, 3)["Parameters"].AsArray().Count);
        // Type 5 sends no DataSource but reports through IsHasDataSource that one exists.
        var model = View(1, 5);
        Assert.Null(model["DataSource"]);
        Assert.True((bool)model["IsHasDataSource"]);
        // Type 6 carries ParentPropertyKey, which TreeView uses to link rows.
        Assert.Equal("ID_Supervisor", (string)View(1, 6)["ParentPropertyKey"]);
        // Type 7 returns the bare procedure name as DataSource.
        Assert.Equal("pGetPaymentVoucher", (string)View(2, 7)["DataSource"]);
        // Opening detail record 2 of model 2 above writes an audit row of type 4 naming the viewer
        // and the record.
        var audit = s.Eventually("SELECT Description FROM tAuditTrail WHERE ID_AuditType = 4 AND ID_Model = 2 AND ID_CurrentObject = 2");
        Assert.Contains(audit, r => r[0] == "Administrator has viewed Payment Voucher record (2)");
    }

    [Fact]
    public void CurrentObject()
    {
        var src = s.DetailViewSource(1);
        JsonNode Current(string id, string prms) => s.Post("JsApp/GetCurrentObject", ("ID", "1"), ("ViewName", "Employee_DetailView"),
            ("DataSource", src), ("ID_CurrentObject", id), ("params", prms)).Json;
        // Without params, ID_CurrentObject picks the row: ID 1 yields Alice Santos and her two
        // dependents.
        var plain = Current("1", null);
        Assert.Equal("Alice Santos", (string)plain["Name"]);
        Assert.Equal(2, plain["Dependents"].AsArray().Count);
        // Params without an ID key leave ID_CurrentObject 2 in effect (Ben Cruz). Params with ID 5
        // win over it (Eve Tan).
        Assert.Equal("Ben Cruz", (string)Current("2", "{\"Other\":1}")["Name"]);
        Assert.Equal("Eve Tan", (string)Current("2", "{\"ID\":5}")["Name"]);

        // The answer is discarded. The call is made ahead of the next request, which names the
        // data source only by DataSourceKey.
        s.Post("JsApp/GetModelView", ("ID", "1"), ("ID_ViewType", "5"));
        Assert.Equal("Ben Cruz", (string)s.Post("JsApp/GetCurrentObject", ("DataSourceKey", "DsEmployee"), ("params", "{\"ID\":2}")).Json["Name"]);
        // pGetCurrentObject takes the SQL and params directly and returns the dependents in the
        // order shown.
        var p = s.Post("JsApp/pGetCurrentObject", ("SQL", src), ("Params", "{\"ID\":1}")).Json;
        Assert.Equal(new[] { "Mark Santos", "Mia Santos" }, p["Dependents"].AsArray().Select(d => (string)d["Name"]));
    }

    [Fact]
    public void Procedures()
    {
        // A procedure that returns nothing answers 200 with an empty body. A non-numeric ID makes
        // it fail with 599.
        var exec = s.Post("JsApp/ExecSQLProc", ("SQL", s.DetailViewSource(2)), ("Params", "{\"ID\":1}"));
        Assert.Equal(200, exec.Status);
        Assert.Equal("", exec.Text);
        Assert.Equal(599, s.Post("JsApp/ExecSQLProc", ("SQL", s.DetailViewSource(2)), ("Params", "{\"ID\":\"abc\"}")).Status);

        // A separate client signed in as jdoe, so the password change applies to that user and not
        // to the fixture's.
        var jdoe = Site.Client();
        Site.SignIn(jdoe, "jdoe", "secret");
        // Data is the Base64 of a JSON object holding OldPassword and NewPassword.
        Answer Change(string from, string to) => Site.Send(jdoe, HttpMethod.Post, "JsApp/ChangeUserPassword",
            Site.Form(("Data", B64($"{{\"OldPassword\":\"{from}\",\"NewPassword\":\"{to}\"}}"))));
        // The finally block changes the password back to "secret" so the SignIn test and later
        // runs can still sign in as jdoe.
        try
        {
            Assert.Equal(200, Change("secret", "secret2").Status);
            // After the change the new password signs in (Status 1) and the old one is refused
            // (Status -1).
            Assert.Equal(1, (int)Site.SignIn(Site.Client(), "jdoe", "secret2")["Status"]);
            Assert.Equal(-1, (int)Site.SignIn(Site.Client(), "jdoe", "secret")["Status"]);
        }
        finally { Change("secret2", "secret"); }
    }

    [Fact]
    public void AppViewsAndScripts()
    {
        // The sample view echoes the ID and ViewName it was asked for.
        var view = s.Get("JsApp/GetView?Url=Sample&ID=7&ViewName=Employee_DetailView").Body;
        Assert.Contains("ID: 7", view);
        Assert.Contains("View: Employee_DetailView", view);
        Assert.Contains("window.TabLimit = 6;", s.Get("JsApp/GetScript?Url=VC_HomeController").Body);
        // The ID and ViewName query values are written into the served controller script.
        Assert.Contains("ID: 3, ViewName: \"V\"", s.Get("JsApp/GetScript?Url=VC_EmployeeController&ID=3&ViewName=V").Body);
        var files = s.Post("JsApp/GetViewControllerFileList").Json.AsArray().Select(f => (string)f["Name"]);
        Assert.Contains("VC_HomeController.cshtml", files);
        Assert.Contains("VC_EmployeeController.cshtml", files);

        // GetViewScript takes DirectoryPath as plain text, while SaveViewScript below expects both
        // Script and DirectoryPath Base64-encoded.
        string Script() => s.Post("JsApp/GetViewScript", ("DirectoryPath", "VC_EmployeeController"), ("ID_Model", "1")).Text;
        var original = Script();
        Assert.Contains("window.VC_EmployeeController", original);
        try
        {
            // A Razor comment is appended so the saved text differs and still renders nothing. The
            // read-back must match it exactly.
            var changed = original + "@* saved by the tests *@";
            Assert.Equal("OK", s.Post("JsApp/SaveViewScript", ("Script", B64(changed)), ("DirectoryPath", B64("VC_EmployeeController")), ("ID_Model", "1")).Text);
            Assert.Equal(changed, Script());
        }
        finally { s.Post("JsApp/SaveViewScript", ("Script", B64(original)), ("DirectoryPath", B64("VC_EmployeeController")), ("ID_Model", "1")); }

        // Publishing records TestsVoucherList.js as list view 2's JsController. The served file
        // drops the newline: "var a = 1;\nvar b = 2;" comes back as "var a = 1;var b = 2;".
        Assert.Equal(200, s.Post("JsApp/PublishJs", ("ID_View", "2"), ("ID_ViewType", "1"), ("ViewName", "TestsVoucherList"), ("Script", "var a = 1;\nvar b = 2;")).Status);
        Assert.Equal("TestsVoucherList.js", (string)s.Post("JsApp/GetModelView", ("ID", "2"), ("ID_ViewType", "1")).Json["JsController"]);
        Assert.Equal("var a = 1;var b = 2;", s.Get("App_Content/ModuleJs/TestsVoucherList.js").Body);
    }

    [Fact]
    public void TreeView()
    {
        var page = s.Get("JsApp/TreeView?ID=1").Body;
        // Uses the same object-literal extraction as the list script.
        var tree = JsonNode.Parse(Regex.Match(page, @"\}\)\((\{.*\})\);").Groups[1].Value);
        Assert.Equal("ID", (string)tree["PropertyKey"]);
        Assert.Equal("Name", (string)tree["DisplayProperty"]);
        // The tree's DataSource runs through GetSQLDataSet. Employee 2 points at supervisor 1, and
        // employee 1 has no supervisor, making it a root.
        var nodes = s.Post("JsApp/GetSQLDataSet", ("SQL", (string)tree["DataSource"]), ("IsExport", "false")).Grid;
        Assert.Equal(1, (int)nodes.Rows.Single(n => (int)n["ID"] == 2)["ID_Supervisor"]);
        Assert.Null(nodes.Rows.Single(n => (int)n["ID"] == 1)["ID_Supervisor"]);
        Assert.Contains("dx-tree-view", s.Get("JsApp/TreeViewTemplate").Body);
    }

    [Fact]
    public void ItemExcel()
    {
        // ID -1 asks for the universal template, named with a numeric suffix. "PK" is the zip
        // signature that .xlsx files start with.
        var template = s.Get("JsApp/DownloadExcelFile?ID=-1");
        Assert.Matches(@"^UniversalTemplate_\d+\.xlsx$", template.FileName);
        Assert.Equal("PK", Encoding.ASCII.GetString(template.Bytes, 0, 2));
        // Stored item file 1 is served under its own name but with the same bytes as the template.
        var stored = s.Get("JsApp/DownloadExcelFile?ID=1");
        Assert.StartsWith("BOQ Sample_", stored.FileName);
        Assert.Equal(template.Bytes, stored.Bytes);
        // Importing a valid workbook answers 200 with an empty body. Bytes that are not a workbook
        // give 599.
        var import = s.Upload("JsApp/ImportExcel", new[] { ("file", "items.xlsx", template.Bytes) });
        Assert.Equal(200, import.Status);
        Assert.Equal("", import.Text);
        Assert.Equal(599, s.Upload("JsApp/ImportExcel", new[] { ("file", "items.xlsx", Encoding.UTF8.GetBytes("not a workbook")) }).Status);
        // UploadItemExcel rejects the file by its .txt name, whatever its content.
        var notExcel = s.Upload("JsApp/UploadItemExcel", new[] { ("file", "items.txt", Encoding.UTF8.GetBytes("IAMS CODE,QTY")) }, ("ID_Model", "1"));
        Assert.Equal((599, "Only Excel files (.xls, .xlsx) can be uploaded."), (notExcel.Status, notExcel.ErrorMsg));
    }

    [Fact]
    public void CsvUpload()
    {
        // The second row holds a quoted field containing a comma.
        var csv = Encoding.UTF8.GetBytes("Code,Name\nA1,\"x, y\"\nB2,z\n");
        // The procedure's rows come back under the "_" key. The quoted value stays one field, and
        // its quotes are kept.
        var rows = s.Upload("JsApp/UploadCSV", new[] { ("file", "rows.csv", csv) }, ("Procedure", s.CsvProcedure("Preview")), ("Params", "null")).Json["_"].AsArray();
        Assert.Equal(new[] { "A1", "B2" }, rows.Select(r => (string)r["Code"]));
        Assert.Equal("\"x, y\"", (string)rows[0]["Name"]);
        // A row with too few fields gets null for the missing column. The trailing blank line
        // yields no row, so "A1,x", "B2" and "" become two rows.
        var ragged = s.Upload("JsApp/UploadCSV", new[] { ("file", "rows.csv", Encoding.UTF8.GetBytes("Code,Name\nA1,x\nB2\n\n")) },
            ("Procedure", s.CsvProcedure("Preview")), ("Params", "null")).Json["_"].AsArray();
        Assert.Equal(new[] { ("A1", "x"), ("B2", null) }, ragged.Select(r => ((string)r["Code"], (string)r["Name"])));
    }

    [Fact]
    public void Users()
    {
        var png = Site.Png(4, 2);
        // A random username keeps the created users distinct across runs.
        string name = $"tests{Guid.NewGuid():N}", file = "photo.png";
        // ID -1 creates a new user. $filesDetails ties the uploaded file name to the ImageFile
        // property.
        JsonNode Save(string user, byte[] picture) => s.Upload("JsApp/SaveUser", new[] { ("ImageFile", file, picture) },
            ("CurrentObject", $"{{\"ID\":-1,\"Username\":\"{user}\",\"Password\":\"pw1\",\"Name\":\"Test User\",\"ID_Employee\":2,\"ID_UserGroup\":2}}"),
            ("_DeletedItems", "{}"), ("$filesDetails", $"[{{\"fileName\":\"{file}\",\"propertyName\":\"ImageFile\"}}]")).Json;
        var saved = Save(name, png);
        Assert.Equal("Ben Cruz", (string)saved["Employee"]);
        // The picture is stored under a 36-character hex-and-dash name with the .png extension
        // kept, and the path starts with "~/".
        Assert.Matches(@"^~/App_Content/Image/User/[0-9a-f-]{36}\.png$", (string)saved["ImageFile"]);
        // A second save of the same file name still gets a different stored name.
        Assert.NotEqual((string)saved["ImageFile"], (string)Save(name + "b", Site.Png(2, 2))["ImageFile"]);
        // Substring(2) drops the "~/" so the stored picture can be fetched and compared byte for
        // byte.
        Assert.Equal(png, s.Get(((string)saved["ImageFile"]).Substring(2)).Bytes);
        Assert.Equal(1, (int)Site.SignIn(Site.Client(), name, "pw1")["Status"]);
        // Saving with no file and no $filesDetails keeps the existing ImageFile, while Name
        // changes.
        var renamed = s.Upload("JsApp/SaveUser", Array.Empty<(string, string, byte[])>(),
            ("CurrentObject", $"{{\"ID\":{(int)saved["ID"]},\"Username\":\"{name}\",\"Name\":\"Renamed\",\"ID_Employee\":2,\"ID_UserGroup\":2}}"), ("_DeletedItems", "{}")).Json;
        Assert.Equal("Renamed", (string)renamed["Name"]);
        Assert.Equal((string)saved["ImageFile"], (string)renamed["ImageFile"]);

        var picture = Site.Png(40, 20);
        // A successful profile-picture save answers Data -1.
        Assert.Equal(-1, (int)s.Upload("JsApp/SaveProfilePicture", new[] { ("file", "me.png", picture) }, ("ID_Employee", "5")).Json["Data"]);
        var employee = s.Post("JsApp/pGetCurrentObject", ("SQL", s.DetailViewSource(1)), ("Params", "{\"ID\":5}")).Json;
        // The original picture is kept unscaled. Its stored path is "App_Content/Files/Employee/"
        // plus the Thumbnail name, and the thumbnail itself lives under Image/Thumbnails.
        string image = (string)employee["ImageFile"], thumb = (string)employee["Thumbnail"];
        Assert.Equal("App_Content/Files/Employee/" + thumb, image);
        Assert.Equal(picture, s.Get(image).Bytes);
        var t = s.Get("App_Content/Image/Thumbnails/" + thumb).Bytes;
        // These four bytes open the PNG signature.
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, t.Take(4));
        // In a PNG the IHDR width and height are big-endian 4-byte values at offsets 16 and 20.
        // The 40 x 20 upload therefore came back resized to a square thumbnail.
        Assert.Equal(new byte[] { 0, 0, 0, 120, 0, 0, 0, 120 }, t.Skip(16).Take(8)); // 120 x 120
        // A .pdf name is refused, and so is a .png name whose bytes are not an image.
        Assert.Equal(599, s.Upload("JsApp/SaveProfilePicture", new[] { ("file", "cv.pdf", Encoding.UTF8.GetBytes("%PDF-1.4")) }, ("ID_Employee", "5")).Status);
        Assert.Equal(599, s.Upload("JsApp/SaveProfilePicture", new[] { ("file", "me.png", Encoding.UTF8.GetBytes("not a picture")) }, ("ID_Employee", "5")).Status);
    }

    [Fact]
    public void Attachments()
    {
        // Attachments are found by model, record and property name. The answer is the file itself.
        Answer Get(string property, int model, int id) =>
            s.Post("JsApp/GetAttachments", ("PropertyName", property), ("ID_Model", $"{model}"), ("ID_CurrentObject", $"{id}"));
        var contract = Get("Contract", 1, 1);
        Assert.Equal("contract.txt", contract.FileName);
        Assert.Equal("Employee 1 contract", contract.Body.Trim());
        Assert.Equal("receipt.txt", Get("Receipt", 2, 1).FileName);
        // After detail 3 is deleted, the receipt lookup for voucher 1 returns no file name and
        // empty bytes.
        Assert.Equal(200, s.Post("JsApp/DeleteFileAttachments", ("ID_FileAttachment_Detail", "3")).Status);
        var gone = Get("Receipt", 2, 1);
        Assert.Null(gone.FileName);
        Assert.Empty(gone.Bytes);
    }

    [Fact]
    public void PaymentVoucherTextFile()
    {
        var file = s.Get("JsApp/GetTextFile?ID_PaymentVoucher=2");
        // The file name is the document number plus 14 digits. The body starts with pipe-separated
        // document number, payee and amount.
        Assert.Matches(@"^PV-0002_\d{14}\.txt$", file.FileName);
        Assert.StartsWith("PV-0002|City Power|3250.5", file.Body);
    }

    [Fact]
    public void DeleteRecords()
    {
        // Items is a comma list of record IDs, and a successful delete answers "{}".
        Assert.Equal("{}", s.Post("JsApp/DeleteModelObject", ("ID_Model", "1"), ("items", "3,6")).Text);
        // The raw filter text "ID IN (3,6)" is applied to the list SQL and finds neither record.
        var left = s.Post("ListView/GetDataSet", ("DataSource", s.ListViewSource(1)), ("pageSize", "10"), ("skip", "0"), ("IsExport", "false"),
            ("filter", "ID IN (3,6)"), ("IsOwner", "false")).Grid;
        Assert.Empty(left.Rows);
        // Employee 3's dependents are gone as well.
        var children = s.Post("JsApp/GetSQLDataSet", ("SQL", s.ListViewSource(3)), ("IsExport", "false"), ("params", "{\"ID_Employee\":3}")).Grid;
        Assert.Empty(children.Rows);
        // Each deletion writes an audit row of type 3 naming the user and record.
        var audit = s.Query("SELECT Description FROM tAuditTrail WHERE ID_AuditType = 3 AND ID_Model = 1 AND ID_CurrentObject = 6");
        Assert.Contains(audit, r => r[0] == "Administrator has deleted Employee record (6).");
    }

    [Fact]
    public void GridLayouts()
    {
        // The state is shaped like the grid's saved layout. Payee carries every column setting,
        // while Date only turns visibility off.
        var state = "{\"columns\":[{\"dataField\":\"Payee\",\"visibleIndex\":9,\"visible\":true,\"width\":250,\"fixed\":true,\"fixedPosition\":\"left\",\"groupIndex\":0}," +
                    "{\"dataField\":\"Date\",\"visibleIndex\":3,\"visible\":false}]}";
        Assert.Equal("OK", s.Post("JsApp/SaveListViewFormat", ("State", state), ("ID_ListView", "2")).Text);
        var columns = s.Post("JsApp/GetModelView", ("ID", "2"), ("ID_ViewType", "1")).Json["ModeListViewDetails"].AsArray();
        var payee = columns.Single(c => (string)c["Name"] == "Payee");
        // visibleIndex 9 is stored as SeqNo 9, but groupIndex 0 is stored as GroupIndex 1.
        Assert.Equal((250, 9, true, true, "left", 1), ((int)payee["Width"], (int)payee["SeqNo"], (bool)payee["IsVisible"], (bool)payee["Fixed"],
            (string)payee["FixedPosition"], (int)payee["GroupIndex"]));
        var date = columns.Single(c => (string)c["Name"] == "Date");
        // Date keeps its width of 120 because the state gave none, and it gets no GroupIndex.
        Assert.Equal((120, false), ((int)date["Width"], (bool)date["IsVisible"]));
        Assert.Null(date["GroupIndex"]);

        // LoadGridViewState finds a layout by view name and returns its columns with caption and
        // fixed settings.
        var saved = s.Post("JsApp/LoadGridViewState", ("ID_View", "Employee_ListView")).Json["columns"].AsArray();
        Assert.Equal(new[] { "Code", "Name" }, saved.Select(c => (string)c["dataField"]));
        Assert.Equal("Employee Name", (string)saved[1]["caption"]);
        Assert.True((bool)saved[0]["fixed"]);
    }

    /// <summary>A layout with the company query first and a stored-procedure query after it.</summary>
    internal const string ProcLayout = "<XtraReport Name=\"TestsVoucher\" DataMember=\"dsMain\"><SqlDataSource>" +
        "<Query Type=\"CustomSqlQuery\" Name=\"DsCompany\"><Sql>SELECT TOP 1 * FROM tCompany</Sql></Query>" +
        "<Query Type=\"StoredProcQuery\" Name=\"dsMain\" StoredProcName=\"pGetPaymentVoucher\"><Parameter Name=\"@ID\" Type=\"System.Int32\" Value=\"1\" />" +
        "<Parameter Name=\"@ID_Session\" Type=\"System.Int32\" Value=\"0\" /></Query>" +
        "<Query Type=\"CustomSqlQuery\" Name=\"dsPayees\"><Sql>SELECT DISTINCT Payee FROM tPaymentVoucher</Sql></Query></SqlDataSource></XtraReport>";

    [Fact]
    public void ReportFiles()
    {
        // Report 3 downloads as its .repx layout with the query SQL inside.
        var file = s.Post("JsApp/DownloadReportFile", ("ID", "3"));
        Assert.Equal("Company List.repx", file.FileName);
        Assert.Contains("SELECT ID, Name, Address FROM tCompany", file.Body);

        // Uploading ProcLayout answers an empty body.
        Assert.Equal("", s.Upload("JsApp/UploadReportFile", new[] { ("file", "TestsVoucher.repx", Encoding.UTF8.GetBytes(ProcLayout)) },
            ("ReportName", "Tests Voucher")).Text);
        // Last is used because the title can match more than one row. Column 1 holds the
        // ReportFile value.
        var report = s.Query("SELECT ID, ReportFile FROM _tReport WHERE Title = 'Tests Voucher'").Last();
        Assert.Equal("TestsVoucher", report[1]);
        // The parameters come from the stored-procedure query, with "@" removed. Both Int32
        // parameters share the same ID_PropertyType.
        var parameters = s.Post("JsApp/GetModelView", ("ID", report[0]), ("ID_ViewType", "3")).Json["Parameters"].AsArray();
        Assert.Equal(new[] { ("ID", 2), ("ID_Session", 2) }, parameters.Select(p => ((string)p["Name"], (int)p["ID_PropertyType"])));
        // ReportParams {"ID":2} overrides the layout's default Value 1, so the one row shown is
        // voucher PV-0002.
        var shown = Site.ViewerRows(s.Get($"Viewer?ID={report[0]}&ReportParams={Uri.EscapeDataString("{\"ID\":2}")}").Body);
        Assert.Equal("PV-0002", Assert.Single(shown)[1]);
    }

    [Fact]
    public void ReportDesigner()
    {
        Assert.Contains("dsMain.Code", s.Get("ReportDesigner/Index?ID_Report=1").Body);
        // ListViewSource(1) is pasted into a JSON string unescaped, so it must hold no quotes or
        // backslashes.
        var design = "{\"Name\":\"Tests Employees\",\"SQL\":\"" + s.ListViewSource(1) + "\",\"ID_PageSize\":1,\"ID_Orientation\":\"1\",\"Columns\":[" +
            "{\"Name\":\"Code\",\"Caption\":\"Code\",\"SeqNo\":1,\"IsActive\":true},{\"Name\":\"Name\",\"Caption\":\"Employee\",\"SeqNo\":2,\"IsActive\":true}," +
            "{\"Name\":\"Salary\",\"Caption\":\"Salary\",\"SeqNo\":3,\"IsActive\":true,\"ShowTotal\":true}]}";
        var generated = s.Post("ReportDesigner/GenerateLayoutReport", ("CurrentObject", design));
        Assert.Equal(200, generated.Status);
        // Singleline lets the match span the whole layout, and HtmlDecode turns the textarea's
        // escaped XML back into markup.
        var layout = System.Net.WebUtility.HtmlDecode(Regex.Match(generated.Body, "<textarea id=\"layout\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline).Groups[1].Value);
        Assert.Contains("dsMain.Name", layout);
        Assert.Contains("Tests Employees", layout);
        // The layout goes back Base64-encoded with the SQL to run, and the answer names the new
        // report's ID.
        var saved = s.Post("ReportDesigner/ReportDesignerSaveLayout", ("designer", B64(layout)), ("ReportName", "Tests Employees"),
            ("SQL", "SELECT ID, Code, Name, Salary FROM tEmployee"));
        var id = int.Parse(Regex.Match(saved.Body, @"Report ID: (\d+)").Groups[1].Value);
        // New reports get IDs above 3, the highest one the other report tests read.
        Assert.True(id > 3);
        Assert.Contains(Site.ViewerRows(s.Get($"Viewer?ID={id}").Body), r => r.Contains("E-002"));
    }

    [Fact]
    public void ReportViewer()
    {
        var viewer = s.Get("Viewer?ID=1").Body;
        Assert.Contains("<title>Employee List</title>", viewer);
        Assert.Contains(Site.ViewerRows(viewer), r => r[1] == "E-001");
        // Report 1's controller script names DateHired as its default date filter.
        Assert.Contains("_.DefaultDateFilter = \"DateHired\";", s.Get("ReportView/GetReportController?ID_Report=1").Body);
        // GeSQLSchema, spelled as the route has it, returns the column names of the given SQL.
        var schema = s.Post("ReportView/GeSQLSchema", ("SQL", s.ColumnSql(1, "ID_Company"))).Json.AsArray();
        Assert.Equal(new[] { "ID", "Name" }, schema.Select(c => (string)c["ColumnName"]));
        // The comma in "1,234" is removed before the value is rendered as data-current-object.
        var template = s.Get("ReportView/Template?ID=1&ID_CurrentObject=1,234").Body;
        Assert.Contains("data-current-object=\"1234\"", template);
        Assert.Contains("js-report-date-filter", template);
        Assert.Contains(Site.ViewerRows(s.Get("ReportView/ReportPartialTemplate?ID_Report=3").Body), r => r[1] == "Old Ventures");

        // A document approval page is found by key and shows the voucher's fields and its one
        // report row.
        var approval = s.Get("ReportView/DocApproval?key=KEY1").Body;
        Assert.Contains("<title>PV-0001 (Alice Santos)</title>", approval);
        Assert.Contains("<dt>Status</dt><dd>Filed</dd>", approval);
        Assert.Equal("PV-0001", Assert.Single(Site.ViewerRows(approval))[1]);
        // Running the page's approval SQL moves KEY1 from Filed to Approved. The Filed check
        // therefore has to come before this call.
        var sql = Regex.Match(approval, "data-approval-sql=\"([^\"]+)\"").Groups[1].Value;
        Assert.Equal(200, s.Post("JsApp/GetSQLDataSet", ("SQL", sql), ("IsExport", "true")).Status);
        Assert.Contains("<dt>Status</dt><dd>Approved</dd>", s.Get("ReportView/DocApproval?key=KEY1").Body);
        Assert.Contains("<dt>Approved</dt><dd>Yes</dd>", s.Get("ReportView/DocApproval?key=KEY2").Body);
        // An unknown key answers 404.
        Assert.Equal(404, s.Get("ReportView/DocApproval?key=NOSUCHKEY").Status);
    }

    [Fact]
    public void Dashboards()
    {
        var board = s.Get("Analytics/Index?DashboardFileName=Sales").Body;
        Assert.Contains("<h2>Sales</h2>", board);
        // The dashboard page shows its data connection text and cube name.
        Assert.Contains("data source=127.0.0.1;initial catalog=DrateRo;timeout=1200;Cube Name=Sales;", board);
        Assert.Contains("<h3>Top Products</h3>", board);
        Assert.Contains("action=\"/Analytics/Index\"", s.Get("Analytics/JsDashboard").Body);
        Assert.Contains("Dashboard designer", s.Get("Analytics/Designer").Body);
        Assert.Contains("src=\"/Analytics/JsDashboard\"", s.Get("Analytics/Wrapper?ViewName=JsDashboard").Body);
        Assert.Contains("<h3>Total Sales</h3>", s.Get("Analytics/DashboardViewerPartial?DashboardFileName=Sales").Body);
        // Export returns the dashboard definition as an XML download.
        var export = s.Get("Analytics/DashboardViewerPartialExport?DashboardFileName=Sales");
        Assert.Equal("DashboardViewer.xml", export.FileName);
        Assert.Contains("<Dashboard Title=\"Sales\">", export.Body);
    }

    [Fact]
    public void StoreApi()
    {
        // GETs a path and parses the body as a JSON array.
        JsonArray List(string path) => JsonNode.Parse(s.Get(path).Body).AsArray();
        string[] Codes(JsonArray a) => a.Select(i => (string)i["Code"]).ToArray();
        Assert.Equal(new[] { "ITM-001", "ITM-002", "ITM-003", "ITM-004", "ITM-005" }, Codes(List("api/Data/GetProducts")));
        Assert.Equal(6, List("api/Data/GetProductMasterList").Count);
        // This path has no "api/Data/" prefix, unlike the other store routes.
        Assert.Equal(40, (int)List("GetInventoryOnHand").Single(i => (string)i["Code"] == "ITM-001")["QtyOnHand"]);
        // Api sends a JSON body even on GET, and the lookup by code returns one object.
        Assert.Equal(25, (int)JsonNode.Parse(s.Api("api/Data/GetInventoryOnHandByCode", "{\"Code\":\"ITM-003\"}", HttpMethod.Get).Body)["QtyOnHand"]);
        Assert.Equal(new[] { "CAT-01", "CAT-02" }, Codes(List("api/Data/GetItemCategory")));
        // The master list holds six items, yet the gallery leaves out ITM-006.
        Assert.DoesNotContain("ITM-006", Codes(List("api/Data/GetItemMasterListGallery")));
        Assert.Equal(new[] { "ITM-005", "ITM-004" }, Codes(List("api/Data/GetItemMasterListProductComponent")));
        Assert.Equal(new[] { "ITM-002" }, Codes(JsonNode.Parse(s.Api("api/Data/GetInActiveProductByCustomer", "{\"CustomerCode\":\"CUST-001\"}").Body).AsArray()));
        // The prices for CUST-001 are the ones the cart total below is built from.
        var srp = JsonNode.Parse(s.Api("api/Data/GetProductSRPbyCustomer", "{\"CustomerCode\":\"CUST-001\"}").Body);
        Assert.Equal(new[] { ("ITM-001", 2300m), ("ITM-003", 7500m), ("ITM-004", 950m), ("ITM-005", 300m) },
            srp["Products"].AsArray().Select(p => ((string)p["Code"], (decimal)p["SRP"])));

        // Two of ITM-001 at 2300 plus one of ITM-004 at 950 give 5550. A new cart starts as
        // Pending.
        var cart = JsonNode.Parse(s.Api("api/Data/AddToCart", "{\"CustomerCode\":\"CUST-001\",\"Items\":[{\"Code\":\"ITM-001\",\"Quantity\":2},{\"Code\":\"ITM-004\",\"Quantity\":1}]}").Body);
        Assert.Equal(("Pending", 5550m, 2), ((string)cart["Status"], (decimal)cart["TotalAmount"], cart["Items"].AsArray().Count));
        var order = $"{{\"ID_CartOrder\":{(int)cart["ID_CartOrder"]}}}";
        var ordered = JsonNode.Parse(s.Api("api/Data/CartCheckOut", order).Body);
        // Checking out marks the cart Ordered and names the sales order "SO-" plus the cart ID.
        Assert.Equal(("Ordered", $"SO-{(int)cart["ID_CartOrder"]}"), ((string)ordered["Status"], (string)ordered["SalesOrderNo"]));
        Assert.Equal("Ordered", (string)JsonNode.Parse(s.Api("api/Data/GetCartOrderStatus", order).Body)["Status"]);
        // Cancelling works on cart 1, not on the cart created above.
        Assert.Equal("Cancelled", (string)JsonNode.Parse(s.Api("api/Data/CartCancel", "{\"ID_CartOrder\":1}").Body)["Status"]);
        Assert.Equal(200, s.Api("api/Data/GetUpdateSpecificItem", "{}").Status);
    }

    [Fact]
    public void DemoPage()
    {
        // A fresh client with no session still gets 200 here, unlike the guarded paths.
        var page = Site.Send(Site.Client(), HttpMethod.Get, "Demo/Index");
        Assert.Equal(200, page.Status);
        Assert.Contains("This page needs no sign-in.", page.Body);
    }
}
