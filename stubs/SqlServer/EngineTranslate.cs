// Stand-in for Microsoft SQL Server: translation of T-SQL statements to SQLite's dialect (part of the engine).
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    sealed partial class Session
    {
        static readonly Regex DateSlash = new(@"^\d{4}/\d{1,2}/\d{1,2}( |$)");

        /// <summary>T-SQL tokens → SQLite text; the variables used go into prm as parameters.</summary>
        string Tr(List<Tok> t, Ctx c, Dictionary<string, object?> prm) => Tx(t, 0, t.Count, c, prm);

        string Tx(List<Tok> t, int from, int to, Ctx c, Dictionary<string, object?> prm)
        {
            var o = new StringBuilder(); var lim = new Stack<string?>(); lim.Push(null); // TOP n of each query level
            for (int i = from; i < to; i++)
            {
                var k = t[i]; var nx = i + 1 < to ? t[i + 1] : null;
                string s = k.ToString();
                if (k.Sym("(")) lim.Push(null);
                else if (k.Sym(")") && lim.Count > 1 && lim.Pop() is string l) o.Append("LIMIT ").Append(l).Append(' ');
                else if (k.Ident && k.T.Equals("dbo", StringComparison.OrdinalIgnoreCase) && nx?.Sym(".") == true) { i++; continue; }
                else if (k.K == TK.Str && DateSlash.IsMatch(k.T) && DateTime.TryParse(k.T, CultureInfo.InvariantCulture, out var dt))
                    s = "'" + dt.ToString(k.T.Contains(' ') ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";
                else if (k.K == TK.Var) s = VarSql(k.T, c, prm);
                else if (k.K == TK.Word)
                    switch (k.U)
                    {
                        case "SELECT":
                            if (nx?.Is("DISTINCT") == true) { s += " DISTINCT"; nx = ++i + 1 < to ? t[i + 1] : null; }
                            if (nx?.Is("TOP") == true)
                            {
                                int e = t[i + 2].Sym("(") ? Parser.Close(t, i + 2) : i + 2;
                                var n = Tx(t, i + 2, e + 1, c, prm); i = e;
                                lim.Pop(); lim.Push(n);
                            }
                            break;
                        case "OFFSET":
                            int r = Find(t, i + 1, to);
                            if (r < 0) break;
                            string a = Tx(t, i + 1, r, c, prm), b = "-1";
                            i = r;
                            if (i + 2 < to && t[i + 1].Is("FETCH")) { r = Find(t, i + 3, to); b = Tx(t, i + 3, r, c, prm); i = r + 1; }
                            s = $"LIMIT {b} OFFSET {a}"; lim.Pop(); lim.Push(null);
                            break;
                        case "ISNULL": s = "IFNULL"; break;
                        // GETDATE() becomes SQLite's datetime('now','localtime'), which is text in
                        // whole seconds, whereas SQL Server's GETDATE returns a datetime with
                        // fractions of a second.
                        case "GETDATE" when nx?.Sym("(") == true: s = "(datetime('now','localtime'))"; i += 2; break;
                        // SCOPE_IDENTITY() becomes last_insert_rowid(), which gives 0 when nothing
                        // has been inserted on the connection and is not limited to the current
                        // scope, unlike SQL Server, which returns NULL in that case.
                        case "SCOPE_IDENTITY" when nx?.Sym("(") == true: s = "last_insert_rowid()"; i += 2; break;
                        case "CAST" when nx?.Sym("(") == true: { int e = Parser.Close(t, i + 1); s = Cast(t, i, e, c, prm); i = e; break; }
                        case "INSERT" when i == from && nx?.Is("INTO") == false: s = "INSERT INTO"; break;
                        case "DELETE" when i == from && nx?.Is("FROM") == false: s = "DELETE FROM"; break;
                    }
                o.Append(s).Append(' ');
            }
            if (lim.Pop() is string l0) o.Append("LIMIT ").Append(l0);
            return o.ToString();
        }

        /// <summary>The index of ROWS/ROW ending an OFFSET or FETCH count, -1 if none.</summary>
        static int Find(List<Tok> t, int i, int to)
        {
            for (int d = 0; i < to && d >= 0; i++)
                if (t[i].Sym("(")) d++; else if (t[i].Sym(")")) d--;
                else if (d == 0 && (t[i].Is("ROWS") || t[i].Is("ROW"))) return i;
            return -1;
        }

        string VarSql(string name, Ctx c, Dictionary<string, object?> prm)
        {
            if (name.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase)) return "last_insert_rowid()";
            if (!c.V.TryGetValue(name, out var v)) throw new SqlError(137, $"Must declare the scalar variable \"{name}\".");
            if (v.Val is Tvp tv) return "[" + tv.Table + "]";
            var pn = "@v_" + name.Substring(1).ToLowerInvariant();
            prm[pn] = v.Val;
            return pn;
        }

        /// <summary>CAST(x AS type) between i and e (its ')').</summary>
        string Cast(List<Tok> t, int i, int e, Ctx c, Dictionary<string, object?> prm)
        {
            int xb = e;
            for (int j = i + 2, d = 0; j < e; j++) { if (t[j].Sym("(")) d++; else if (t[j].Sym(")")) d--; else if (d == 0 && t[j].Is("AS")) xb = j; }
            int ty = xb + 1;
            var x = Tx(t, i + 2, xb, c, prm); var tn = t[ty].U;
            var scale = ty + 4 < e && t[ty + 1].Sym("(") && t[ty + 3].Sym(",") ? t[ty + 4].T : null;
            var clr = Engine.ClrOf(tn);
            // CAST to DATE yields the text from SQLite's date(), not a date value as in SQL
            // Server.
            if (tn == "DATE") return $"date({x})";
            if (clr == typeof(DateTime)) return $"datetime({x})";
            if (clr == typeof(string)) return $"CAST({x} AS TEXT)";
            if (clr == typeof(int) || clr == typeof(long) || clr == typeof(bool)) return $"CAST({x} AS INTEGER)";
            // Decimal casts go through SQLite's REAL, a binary floating-point value, so results
            // can differ in the last digits from SQL Server's exact decimal arithmetic.
            if (clr == typeof(decimal)) return scale != null ? $"ROUND(CAST({x} AS REAL),{scale})" : $"CAST({x} AS REAL)";
            if (clr == typeof(double)) return $"CAST({x} AS REAL)";
            return x;
        }

        /// <summary>Column types that a SELECT states itself: CAST items and variables of a declared type.</summary>
        static List<(Type? Type, string? Alias)>? Forced(List<Tok> t, Ctx c)
        {
            if (t.Count < 2 || !t[0].Is("SELECT")) return null;
            int i = 1; if (t[i].Is("DISTINCT")) i++;
            if (i < t.Count && t[i].Is("TOP")) i = t[i + 1].Sym("(") ? Parser.Close(t, i + 1) + 1 : i + 2;
            var f = new List<(Type?, string?)>(); int b = i, d = 0;
            for (; i <= t.Count; i++)
            {
                if (i == t.Count || d == 0 && (t[i].Sym(",") || t[i].K == TK.Word && t[i].U is "FROM" or "WHERE" or "ORDER" or "GROUP" or "INTO"))
                {
                    var it = t.GetRange(b, i - b); b = i + 1;
                    if (it.Count == 0 || it[^1].Sym("*")) break;
                    Type? ty = null; int e = 0;
                    if (it[0].Is("CAST") && it.Count > 1 && it[1].Sym("("))
                    {
                        e = Parser.Close(it, 1);
                        if (it.Count - e <= 3) ty = Engine.ClrOf(it[it.FindLastIndex(e, e - 1, x => x.Is("AS")) + 1].T);
                    }
                    else if (it[0].Is("GETDATE")) ty = typeof(DateTime);
                    else if (it[0].K == TK.Var && it.Count <= 3 && c.V.TryGetValue(it[0].T, out var v)) ty = Engine.ClrOf(v.Type);
                    f.Add((ty, it.Count > e + 1 && it[^1].K is TK.Word or TK.Name or TK.Str ? it[^1].T : null));
                    if (i == t.Count || !t[i].Sym(",")) break;
                    continue;
                }
                if (t[i].Sym("(")) d++; else if (t[i].Sym(")")) d--;
            }
            return f;
        }
    }
}
