using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>One answer of the site: status, body text and headers.</summary>
public record Answer(int Status, string Body, byte[] Bytes, HttpResponseMessage Message)
{
    /// <summary>The JSON text inside the JSON string most actions answer.</summary>
    public JsonNode Json => JsonNode.Parse(Text);
    public string Text => Status == 200 ? JsonSerializer.Deserialize<string>(Body) : throw new Xunit.Sdk.XunitException($"HTTP {Status}: {Body}");
    /// <summary>A grid answer "rows£summary": the rows and the summary ("-" gives null).</summary>
    public (JsonArray Rows, JsonArray Summary) Grid
    {
        get { var p = Text.Split('£'); return (JsonNode.Parse(p[0]).AsArray(), p[1] == "-" ? null : JsonNode.Parse(p[1]).AsArray()); }
    }
    public string ErrorMsg => (string)JsonNode.Parse(Body)["errormsg"];
    public string FileName => Message.Content.Headers.ContentDisposition?.FileName?.Trim('"');
}

/// <summary>The started site (scripts/start.sh) and one client signed in as admin, shared by every test.</summary>
public sealed class Site
{
    public const string Base = "http://127.0.0.1:8080/";
    public HttpClient Http { get; } = Client();
    public JsonNode User { get; }
    int queryReport = -1;

    public Site()
    {
        for (int i = 0; i < 60; i++) // the site may still be starting
        {
            try { User = SignIn(Http, "admin", "admin"); break; }
            catch (HttpRequestException) { Thread.Sleep(2000); }
        }
        Assert.Equal(1, (int)User["Status"]);
    }

    /// <summary>A client of its own (cookies, no redirects followed, deflate accepted like a browser).</summary>
    public static HttpClient Client() => new(new HttpClientHandler
    {
        CookieContainer = new CookieContainer(), AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.All
    }) { BaseAddress = new Uri(Base), Timeout = TimeSpan.FromMinutes(5) };

    public static JsonNode SignIn(HttpClient c, string user, string password) =>
        Send(c, HttpMethod.Post, "Login/SignIn", Form(("Username", user), ("Password", password))).Json;

    public static FormUrlEncodedContent Form(params (string, string)[] fields) =>
        new(fields.Where(f => f.Item2 != null).Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));

    public static Answer Send(HttpClient c, HttpMethod method, string path, HttpContent content = null)
    {
        var m = c.SendAsync(new HttpRequestMessage(method, path) { Content = content }).GetAwaiter().GetResult();
        var bytes = m.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        return new Answer((int)m.StatusCode, Encoding.UTF8.GetString(bytes), bytes, m);
    }

    public Answer Get(string path) => Send(Http, HttpMethod.Get, path);
    public Answer Post(string path, params (string, string)[] fields) => Send(Http, HttpMethod.Post, path, Form(fields));

    /// <summary>A multipart form post: the fields, then each file as (field, file name, bytes).</summary>
    public Answer Upload(string path, (string, string, byte[])[] files, params (string, string)[] fields)
    {
        var form = new MultipartFormDataContent();
        foreach (var (k, v) in fields) form.Add(new StringContent(v), k);
        foreach (var (k, name, data) in files)
        {
            var part = new ByteArrayContent(data);
            part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(part, k, name);
        }
        return Send(Http, HttpMethod.Post, path, form);
    }

    /// <summary>A JSON body to the store API.</summary>
    public Answer Api(string path, string json, HttpMethod method = null) =>
        Send(Http, method ?? HttpMethod.Post, path, new StringContent(json, Encoding.UTF8, "application/json"));

    // The encrypted SQL the site hands the front end.
    public string ListViewSource(int id)
    {
        var page = Get($"ListView/Index?ID={id}&ViewName=x").Body;
        var m = Regex.Match(page, "data-datasource=\"([^\"]+)\"");
        Assert.True(m.Success, $"ListView/Index?ID={id} has no data-datasource: {page}");
        return m.Groups[1].Value;
    }
    public string DetailViewSource(int id) => (string)Post("JsApp/GetModelView", ("ID", $"{id}"), ("ID_ViewType", "2")).Json["DataSource"];
    public string ColumnSql(int listView, string field) =>
        Regex.Match(Get($"JsApp/ListView?ID={listView}&ViewName=x").Body, $"dataField:'{field}'[^}}]*SQL:'([^']+)'").Groups[1].Value;

    /// <summary>The encrypted procedure of a button ("Preview": none, "Upload": pEPP_CreateCartOrder) of the CSV upload screen.</summary>
    public string CsvProcedure(string button) =>
        Regex.Match(Get("JsApp/GetView?Url=CartUpload").Body, $"name=\"Procedure\" value=\"([^\"]+)\">{button}<").Groups[1].Value;

    /// <summary>The rows of a SELECT, read the way a developer does: a report saved through the designer, opened in the viewer.</summary>
    public List<string[]> Query(string sql)
    {
        string layout = "<XtraReport Name=\"TestsQuery\" DataMember=\"dsMain\"><SqlDataSource><Query Type=\"CustomSqlQuery\" Name=\"dsMain\"><Sql>"
            + WebUtility.HtmlEncode(sql) + "</Sql></Query></SqlDataSource></XtraReport>";
        var saved = Post("ReportDesigner/ReportDesignerSaveLayout", ("designer", Convert.ToBase64String(Encoding.UTF8.GetBytes(layout))),
            ("ReportName", "TestsQuery"), ("ReportFile", "TestsQuery"), ("SQL", sql), ("ID_Report", queryReport < 0 ? null : $"{queryReport}"));
        Assert.Equal(200, saved.Status);
        queryReport = int.Parse(Regex.Match(saved.Body, @"Report ID: (\d+)").Groups[1].Value);
        return ViewerRows(Get($"Viewer?ID={queryReport}").Body);
    }

    /// <summary>The table rows the report viewer shows.</summary>
    public static List<string[]> ViewerRows(string html) =>
        Regex.Matches(Regex.Match(html, "<tbody>(.*?)</tbody>", RegexOptions.Singleline).Groups[1].Value, "<tr>(.*?)</tr>")
            .Select(r => Regex.Matches(r.Groups[1].Value, "<td>(.*?)</td>").Select(c => WebUtility.HtmlDecode(c.Groups[1].Value)).ToArray()).ToList();

    /// <summary>Polls a query until it has rows (work the site does on a background thread).</summary>
    public List<string[]> Eventually(string sql)
    {
        for (int i = 0; ; i++)
        {
            var rows = Query(sql);
            if (rows.Count > 0 || i == 10) return rows;
            Thread.Sleep(500);
        }
    }

    public static int[] Ids(JsonArray rows) => rows.Select(r => (int)r["ID"]).ToArray();
    public static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    /// <summary>A small PNG made in code.</summary>
    public static byte[] Png(int w, int h)
    {
        using var ms = new MemoryStream();
        void Chunk(string type, byte[] data)
        {
            var t = Encoding.ASCII.GetBytes(type);
            ms.Write(BE(data.Length)); ms.Write(t); ms.Write(data);
            ms.Write(BE((int)Crc(t.Concat(data))));
        }
        ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        Chunk("IHDR", BE(w).Concat(BE(h)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
        var raw = Enumerable.Range(0, h).SelectMany(_ => new byte[] { 0 }.Concat(Enumerable.Repeat(new byte[] { 200, 30, 30 }, w).SelectMany(p => p))).ToArray();
        using (var z = new MemoryStream())
        {
            using (var d = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Optimal, true)) d.Write(raw);
            Chunk("IDAT", z.ToArray());
        }
        Chunk("IEND", Array.Empty<byte>());
        return ms.ToArray();
    }

    static uint Crc(IEnumerable<byte> bytes)
    {
        uint c = 0xFFFFFFFF;
        foreach (var b in bytes) { c ^= b; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; }
        return ~c;
    }

    static byte[] BE(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
}

[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<Site> { }
