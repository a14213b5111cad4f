// Stand-in for Microsoft SQL Server: the T-SQL engine. Loads db/*.sql into a fresh SQLite database (WAL, one
// connection per session), keeps table types, procedures and functions parsed and runs them itself, answers
// sys.procedures/parameters/types/table_types/columns from what db/ declared.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    sealed class SqlError : Exception
    {
        public EngineError E;
        public SqlError(int n, string m, byte cls = 16, byte st = 1) : base(m) { E = new EngineError { Number = n, Message = m, Class = cls, State = st }; }
    }
    sealed class Ret : Exception { public object? Val; }
    sealed class Var { public string Type = ""; public object? Val; }
    sealed class Ctx { public Dictionary<string, Var> V = new(StringComparer.OrdinalIgnoreCase); public List<string> Tmp = new(); }
    sealed record Tvp(string Table);
    sealed class TType { public string Name = ""; public List<(string Name, string Type)> Cols = new(); public int Id, ObjectId; }
    /// <summary>Rows as SQLite gives them (long, double, string, byte[], null), with names and declared types.</summary>
    sealed class Raw { public string[] Names = [], Decl = []; public List<object?[]> Rows = new(); public int N; }

    public static partial class Engine
    {
        internal static string DbFile = "";
        static PosixSignalRegistration[] signals = [];
        internal static readonly Dictionary<string, Routine> Procs = new(StringComparer.OrdinalIgnoreCase), Funcs = new(StringComparer.OrdinalIgnoreCase);
        internal static readonly Dictionary<string, TType> Types = new(StringComparer.OrdinalIgnoreCase);
        internal static readonly Dictionary<string, Dictionary<string, Type>> ViewCols = new(StringComparer.OrdinalIgnoreCase);
        internal static readonly List<(string Table, object?[] Row)> Catalog = new();
        internal const string CatalogDdl = "ATTACH ':memory:' AS sys;" +
            "CREATE TABLE sys.procedures(object_id INT, name NVARCHAR COLLATE NOCASE);" +
            "CREATE TABLE sys.parameters(object_id INT, name NVARCHAR COLLATE NOCASE, parameter_id INT, system_type_id INT, user_type_id INT, has_default_value BIT, max_length INT);" +
            "CREATE TABLE sys.types(name NVARCHAR COLLATE NOCASE, system_type_id INT, user_type_id INT, is_table_type BIT);" +
            "CREATE TABLE sys.table_types(name NVARCHAR COLLATE NOCASE, user_type_id INT, type_table_object_id INT, system_type_id INT);" +
            "CREATE TABLE sys.columns(object_id INT, name NVARCHAR COLLATE NOCASE, column_id INT, system_type_id INT, user_type_id INT, max_length INT);";
        // system_type_id and max_length (0: from the declared length) of the built-in types
        static readonly Dictionary<string, (int Id, int Len)> SysTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            ["int"] = (56, 4), ["bigint"] = (127, 8), ["smallint"] = (52, 2), ["tinyint"] = (48, 1), ["bit"] = (104, 1), ["decimal"] = (106, 9),
            ["numeric"] = (108, 9), ["money"] = (60, 8), ["float"] = (62, 8), ["real"] = (59, 4), ["datetime"] = (61, 8), ["date"] = (40, 3),
            ["time"] = (41, 5), ["datetime2"] = (42, 8), ["varchar"] = (167, 0), ["nvarchar"] = (231, 0), ["char"] = (175, 0), ["nchar"] = (239, 0),
            ["varbinary"] = (165, 0), ["uniqueidentifier"] = (36, 16)
        };

        static Engine() { foreach (var (n, t) in SysTypes) Catalog.Add(("types", new object?[] { n, t.Id, t.Id, false })); }

        public static void Load(string dbFolder)
        {
            DbFile = Path.Combine(Path.GetTempPath(), $"sqlserver-standin-{Environment.ProcessId}.db");
            string[] ext = { "", "-wal", "-shm" };
            foreach (var x in ext) File.Delete(DbFile + x);
            Action clean = () => { foreach (var x in ext) try { File.Delete(DbFile + x); } catch { } };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => clean();
            signals = new[] { PosixSignal.SIGTERM, PosixSignal.SIGINT }.Select(g => PosixSignalRegistration.Create(g, _ => clean())).ToArray();
            using var s = new Session();
            foreach (var file in Directory.GetFiles(dbFolder, "*.sql").OrderBy(Path.GetFileName, StringComparer.Ordinal))
                foreach (var batch in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    foreach (var e in s.ExecuteBatch(batch).Items.OfType<EngineError>())
                        Console.Error.WriteLine($"{Path.GetFileName(file)}: error {e.Number}: {e.Message}");
        }

        public static IEngineSession OpenSession() => new Session();

        internal static string BaseType(string type) { int i = type.IndexOf('('); return (i < 0 ? type : type[..i]).Trim().ToUpperInvariant(); }

        /// <summary>The CLR type of a T-SQL type name (or of a SQLite declared type, which keeps the T-SQL name).</summary>
        internal static Type? ClrOf(string type) => BaseType(type) switch
        {
            "INT" or "SMALLINT" or "TINYINT" or "INTEGER" => typeof(int),
            "BIGINT" => typeof(long),
            "BIT" => typeof(bool),
            "DECIMAL" or "NUMERIC" or "MONEY" or "SMALLMONEY" => typeof(decimal),
            "FLOAT" or "REAL" => typeof(double),
            "DATE" or "DATETIME" or "DATETIME2" or "SMALLDATETIME" => typeof(DateTime),
            "VARCHAR" or "NVARCHAR" or "CHAR" or "NCHAR" or "TEXT" or "NTEXT" or "UNIQUEIDENTIFIER" or "TIME" => typeof(string),
            "VARBINARY" or "BINARY" or "IMAGE" or "BLOB" => typeof(byte[]),
            _ => null
        };

        /// <summary>system_type_id, user_type_id, max_length of a declared type.</summary>
        internal static (int Sys, int User, int Max) TypeInfo(string type)
        {
            if (Types.TryGetValue(type, out var tt)) return (243, tt.Id, -1);
            var a = Regex.Match(type, @"\(\s*(\w+)").Groups[1].Value;
            var (id, len) = SysTypes.TryGetValue(BaseType(type), out var x) ? x : (231, 0);
            int n = a == "" ? 1 : a.Equals("MAX", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(a);
            return (id, id, len > 0 ? len : n > 0 && id is 231 or 239 ? 2 * n : n);
        }

        /// <summary>The column type SQLite is given: the T-SQL name (its declared type), without (MAX).</summary>
        internal static string SqlType(string type) => Regex.Replace(type, @"\(\s*MAX\s*\)", "", RegexOptions.IgnoreCase) + (ClrOf(type) == typeof(string) ? " COLLATE NOCASE" : "");

        /// <summary>Dates as ISO text; a midnight without its time, as db/ writes date literals.</summary>
        internal static string DateStr(DateTime d) =>
            d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : d.Millisecond != 0 ? "yyyy-MM-dd HH:mm:ss.fff" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        /// <summary>A client value as SQLite keeps it.</summary>
        internal static object? Norm(object? v) => v switch
        {
            null or DBNull => null,
            bool b => b ? 1L : 0L,
            int or long or short or byte => Convert.ToInt64(v),
            decimal or double or float => Convert.ToDouble(v),
            DateTime d => DateStr(d),
            _ => v
        };

        /// <summary>A value assigned to a variable or parameter of a declared type, as SQLite keeps it.</summary>
        internal static object? Coerce(object? v, string type)
        {
            v = Norm(v);
            if (v == null || v is Tvp || v is TableValue) return v;
            var ci = CultureInfo.InvariantCulture; var t = ClrOf(type);
            if (t == typeof(int) || t == typeof(long)) return v is string s ? (long)decimal.Parse(s, NumberStyles.Any, ci) : v is double d ? (long)d : Convert.ToInt64(v, ci);
            if (t == typeof(bool)) return (v is string s2 ? s2.Trim() == "1" || s2.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToDouble(v, ci) != 0) ? 1L : 0L;
            if (t == typeof(decimal) || t == typeof(double)) return Convert.ToDouble(v, ci);
            if (t == typeof(DateTime)) return v is string s3 && DateTime.Parse(s3, ci) is var dt ? DateStr(BaseType(type) == "DATE" ? dt.Date : dt) : v;
            if (t == typeof(string)) return v is byte[] ? v : Convert.ToString(v, ci);
            return v;
        }

        /// <summary>A SQLite value as the result column's CLR type.</summary>
        internal static object? To(object? v, Type t)
        {
            var ci = CultureInfo.InvariantCulture;
            if (v == null) return null;
            if (t == typeof(string)) return v is byte[] b ? Encoding.UTF8.GetString(b) : Convert.ToString(v, ci);
            if (t == typeof(bool)) return v is string s ? s.Trim() == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToDouble(v, ci) != 0;
            if (t == typeof(DateTime)) return v is string s2 ? DateTime.Parse(s2, ci) : throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
            if (t == typeof(byte[])) return v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, ci)!);
            if ((t == typeof(int) || t == typeof(long)) && v is double d) v = Math.Truncate(d);
            return Convert.ChangeType(v, t, ci);
        }
    }

    sealed partial class Session : IEngineSession
    {
        readonly SqliteConnection C;
        bool noCount, fmtOnly; int tvpSeq;
        List<object> items = new();
        public string Database => "DrateRo";

        public Session()
        {
            C = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Engine.DbFile, Pooling = false, DefaultTimeout = 60 }.ToString());
            C.Open();
            Exec("PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=60000;" + Engine.CatalogDdl);
            foreach (var (t, row) in Engine.Catalog) Insert(t, row);
            C.CreateFunction("LEN", (string? s) => s?.TrimEnd().Length);
            foreach (var f in Engine.Funcs.Values) Udf(f);
        }

        public void Dispose() => C.Dispose();

        void Udf(Routine f) => C.CreateFunction(f.Name, (object?[] a) => CallFunc(f, a));

        void Insert(string table, object?[] row) => Exec($"INSERT INTO sys.{table} VALUES ({string.Join(",", row.Select((_, i) => "@" + i))})", row.Select((v, i) => ("@" + i, v)).ToDictionary());

        void AddCatalog(string table, params object?[] row) { Engine.Catalog.Add((table, row)); Insert(table, row); }

        // ---- the seam
        public ExecResult ExecuteBatch(string sql) => Go(() => RunBatch(sql, new Ctx()));

        public ExecResult ExecuteSql(string sql, IList<RpcParameter> parameters) => Go(() =>
        {
            var c = new Ctx();
            foreach (var p in parameters)
            {
                var tt = p.Value is TableValue tv ? Engine.Types.GetValueOrDefault(tv.TypeName) ?? throw new SqlError(2715, $"Column, parameter, or variable: Cannot find data type {tv.TypeName}.") : null;
                c.V["@" + p.Name.TrimStart('@')] = new Var { Type = tt?.Name ?? TypeOf(p.Value), Val = tt != null ? MakeTvp(tt, (TableValue)p.Value!, c) : Engine.Norm(p.Value) };
            }
            return RunBatch(sql, c);
        });

        public ExecResult ExecuteProcedure(string name, IList<RpcParameter> parameters) => Go(() =>
        {
            CallProc(name.Split('.').Last().Trim('[', ']'), parameters.Select(p => (p.Name == "" ? null : "@" + p.Name.TrimStart('@'), p.Value)).ToList(), out int status);
            return status;
        });

        public bool InTransaction => SQLitePCL.raw.sqlite3_get_autocommit(C.Handle) == 0;
        public void BeginTransaction() => Exec("BEGIN IMMEDIATE");
        public void CommitTransaction() { if (InTransaction) Exec("COMMIT"); }
        public void RollbackTransaction() { if (InTransaction) Exec("ROLLBACK"); }
        public void Reset() { RollbackTransaction(); noCount = fmtOnly = false; }

        static string TypeOf(object? v) => v switch { string => "NVARCHAR", int or short or byte => "INT", long => "BIGINT", bool => "BIT", decimal => "DECIMAL", double or float => "FLOAT", DateTime => "DATETIME", byte[] => "VARBINARY", _ => "" };

        ExecResult Go(Func<int?> f)
        {
            items = new List<object>(); var r = new ExecResult { Items = items };
            try { r.ReturnStatus = f(); }
            catch (Exception e)
            {
                fmtOnly = false;
                items.Add(e is SqlError s ? s.E : e is FormatException or InvalidCastException or OverflowException ? new EngineError { Number = 245, Message = "Conversion failed: " + e.Message }
                    : e is ArgumentOutOfRangeException or IndexOutOfRangeException ? new EngineError { Number = 102, Message = "Incorrect syntax near the end of the input." }
                    : new EngineError { Number = 50000, Message = e.Message });
            }
            return r;
        }

        int? RunBatch(string sql, Ctx c)
        {
            var sts = new Parser(Parser.Lex(sql)).All();
            try { foreach (var s in sts) Run(s, c); }
            catch (Ret) { }
            finally { Drop(c); }
            return null;
        }

        void Drop(Ctx c) { foreach (var x in c.Tmp) try { Exec($"DROP TABLE temp.[{x}]"); } catch (SqliteException) { } }

        // ---- SQLite access
        SqliteCommand Cmd(string sql, Dictionary<string, object?>? prm)
        {
            var k = C.CreateCommand(); k.CommandText = sql;
            if (prm != null) foreach (var (n, v) in prm) k.Parameters.AddWithValue(n, v ?? DBNull.Value);
            return k;
        }

        void Exec(string sql, Dictionary<string, object?>? prm = null) { using var k = Cmd(sql, prm); k.ExecuteNonQuery(); }

        /// <summary>Runs one statement: its rows, or the count of rows it changed; SQLite errors as SQL Server's.</summary>
        Raw Q(string sql, Dictionary<string, object?> prm)
        {
            try
            {
                using var k = Cmd(sql, prm); using var r = k.ExecuteReader();
                var w = new Raw { N = r.RecordsAffected, Names = new string[r.FieldCount], Decl = new string[r.FieldCount] };
                for (int i = 0; i < r.FieldCount; i++) { w.Names[i] = r.GetName(i); w.Decl[i] = r.GetDataTypeName(i).ToUpperInvariant(); }
                while (r.Read()) { var row = new object?[r.FieldCount]; for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i); w.Rows.Add(row); }
                return w;
            }
            catch (SqliteException x) { throw Map(x, sql, prm); }
        }

        object? Eval(List<Tok> e, Ctx c)
        {
            var prm = new Dictionary<string, object?>(); var r = Q("SELECT " + Tr(e, c, prm), prm);
            return r.Rows.Count > 0 ? r.Rows[0][0] : null;
        }

        bool Truth(List<Tok> e, Ctx c)
        {
            var prm = new Dictionary<string, object?>();
            return Q("SELECT CASE WHEN " + Tr(e, c, prm) + " THEN 1 ELSE 0 END", prm).Rows[0][0] is 1L;
        }

        /// <summary>Result columns typed from the declared column types, else from the values.</summary>
        ResultSet Typed(Raw r, List<Type?>? forced, Dictionary<string, Type>? views = null)
        {
            var rs = new ResultSet();
            for (int i = 0; i < r.Names.Length; i++)
            {
                var d = r.Decl[i];
                var ty = forced != null && i < forced.Count ? forced[i] : null;
                ty ??= d is "INTEGER" or "REAL" or "TEXT" or "BLOB" or "" ? views?.GetValueOrDefault(r.Names[i]) : Engine.ClrOf(d);
                if (ty == null)
                {
                    var vs = r.Rows.Select(x => x[i]).Where(x => x != null).ToList();
                    ty = vs.Count == 0 ? (d == "INTEGER" ? typeof(int) : typeof(string))
                        : vs.All(x => x is long) ? (vs.All(x => (long)x! == (int)(long)x!) ? typeof(int) : typeof(long))
                        : vs.All(x => x is long or double) ? typeof(double) : vs.All(x => x is byte[]) ? typeof(byte[]) : typeof(string);
                }
                rs.Columns.Add(new ResultColumn { Name = r.Names[i], ClrType = ty });
            }
            if (!fmtOnly) foreach (var row in r.Rows) rs.Rows.Add(row.Select((v, i) => Engine.To(v, rs.Columns[i].ClrType)).ToArray());
            return rs;
        }

        SqlError Map(SqliteException x, string sql, Dictionary<string, object?> prm)
        {
            var m = Regex.Match(x.Message, @"^SQLite Error \d+: '(.*)'\.?$", RegexOptions.Singleline) is { Success: true } g0 ? g0.Groups[1].Value : x.Message;
            Match g;
            if ((g = Regex.Match(m, @"no such table: (?:\w+\.)?(.+)")).Success) return new SqlError(208, $"Invalid object name '{g.Groups[1].Value}'.");
            if ((g = Regex.Match(m, @"no such column: (?:.+\.)?(.+)")).Success) return new SqlError(207, $"Invalid column name '{g.Groups[1].Value}'.");
            if ((g = Regex.Match(m, @"near ""(.*)"": syntax error")).Success) return new SqlError(102, $"Incorrect syntax near '{g.Groups[1].Value}'.");
            if ((g = Regex.Match(m, @"no such function: (.+)")).Success) return new SqlError(195, $"'{g.Groups[1].Value}' is not a recognized built-in function name.");
            if ((g = Regex.Match(m, @"UNIQUE constraint failed: (\w+)\.")).Success) return new SqlError(2627, $"Violation of PRIMARY KEY constraint 'PK_{g.Groups[1].Value}'. Cannot insert duplicate key in object 'dbo.{g.Groups[1].Value}'.", 14);
            if ((g = Regex.Match(m, @"NOT NULL constraint failed: (\w+)\.(\w+)")).Success) return new SqlError(515, $"Cannot insert the value NULL into column '{g.Groups[2].Value}', table 'DrateRo.dbo.{g.Groups[1].Value}'; column does not allow nulls. INSERT fails.");
            if (m.Contains("FOREIGN KEY constraint failed")) return ForeignKey(sql, prm);
            if (m.Contains("incomplete input")) return new SqlError(102, "Incorrect syntax near the end of the input.");
            return new SqlError(50000, m);
        }

        /// <summary>Error 547: runs the statement again with deferred foreign keys to find the conflicting reference.</summary>
        SqlError ForeignKey(string sql, Dictionary<string, object?> prm)
        {
            var verb = sql.TrimStart().Split(' ')[0].ToUpperInvariant();
            string tab = "", par = "", col = "", to = "ID";
            Exec("SAVEPOINT fk547; PRAGMA defer_foreign_keys=ON");
            try
            {
                Exec(sql, prm);
                using var k = Cmd("PRAGMA foreign_key_check", null); using var r = k.ExecuteReader();
                if (r.Read())
                {
                    tab = r.GetString(0); par = r.GetString(2); long id = r.GetInt64(3); r.Close();
                    using var l = Cmd($"PRAGMA foreign_key_list([{tab}])", null); using var fr = l.ExecuteReader();
                    while (fr.Read()) if (fr.GetInt64(0) == id) { col = fr.GetString(3); if (!fr.IsDBNull(4)) to = fr.GetString(4); }
                }
            }
            finally { Exec("ROLLBACK TO fk547; RELEASE fk547; PRAGMA defer_foreign_keys=OFF"); }
            return verb == "DELETE"
                ? new SqlError(547, $"The DELETE statement conflicted with the REFERENCE constraint \"FK_{tab}_{col}\". The conflict occurred in database \"DrateRo\", table \"dbo.{tab}\", column '{col}'.")
                : new SqlError(547, $"The {verb} statement conflicted with the FOREIGN KEY constraint \"FK_{tab}_{col}\". The conflict occurred in database \"DrateRo\", table \"dbo.{par}\", column '{to}'.");
        }
    }
}
