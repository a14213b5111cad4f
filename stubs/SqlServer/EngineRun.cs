// Stand-in for Microsoft SQL Server: the interpreter of T-SQL statements, procedures and functions (part of the engine).
namespace SqlServerStandIn
{
    sealed partial class Session
    {
        void Run(St st, Ctx c)
        {
            switch (st)
            {
                case BlockSt b: foreach (var s in b.Body) Run(s, c); break;
                case IfSt f:
                    if (f.Loop) while (Truth(f.Cond, c)) Run(f.Then!, c);
                    else if (Truth(f.Cond, c)) Run(f.Then!, c);
                    else if (f.Else != null) Run(f.Else, c);
                    break;
                case DeclareSt d:
                    foreach (var (n, ty, init) in d.Vars)
                        c.V[n] = new Var { Type = ty, Val = Engine.Types.TryGetValue(ty, out var tt) ? MakeTvp(tt, null, c) : init == null ? null : Engine.Coerce(Eval(init, c), ty) };
                    break;
                case AssignSt a:
                    {
                        var prm = new Dictionary<string, object?>(); var r = Q(Tr(a.T, c, prm), prm);
                        if (r.Rows.Count > 0) for (int i = 0; i < a.Vars.Count; i++) Set(c, a.Vars[i], r.Rows[^1][i]);
                        break;
                    }
                case SqlSt q:
                    {
                        var u = q.T[0].U; bool dml = u is "INSERT" or "UPDATE" or "DELETE";
                        // With FMTONLY ON, a SELECT still runs and adds its rows here. SQL Server
                        // would send only the column metadata of the result and no rows.
                        if (fmtOnly && u != "SELECT") break;
                        var prm = new Dictionary<string, object?>(); var r = Q(Tr(q.T, c, prm), prm);
                        if (r.Names.Length > 0) items.Add(Typed(r, Forced(q.T, c)?.Select(x => x.Type).ToList(), ViewTypes(q.T)));
                        else if (dml && !noCount) items.Add(r.N);
                        break;
                    }
                case OptSt o:
                    if (o.T.Count >= 2 && (o.T[^1].Is("ON") || o.T[^1].Is("OFF")))
                    {
                        if (o.T[0].Is("NOCOUNT")) noCount = o.T[^1].Is("ON");
                        else if (o.T[0].Is("FMTONLY")) fmtOnly = o.T[^1].Is("ON");
                    }
                    break;
                case ExecSt e:
                    {
                        // Arguments are passed in by value only. Nothing is copied back to the
                        // caller's variables, so unlike SQL Server an OUTPUT argument is never
                        // updated.
                        var args = e.Args.Select(a => (a.Name, a.Val.Count == 1 && a.Val[0].K == TK.Var && !a.Val[0].T.StartsWith("@@")
                            ? (c.V.TryGetValue(a.Val[0].T, out var v) ? v.Val : throw new SqlError(137, $"Must declare the scalar variable \"{a.Val[0].T}\"."))
                            : Eval(a.Val, c))).ToList();
                        CallProc(e.Proc, args, out _);
                        break;
                    }
                case ThrowSt th:
                    {
                        var v = th.Args.Select(x => Eval(x, c)).ToList();
                        // THROW with no arguments does nothing here, whereas SQL Server rethrows
                        // the error caught by the enclosing CATCH block. The 50000 lower bound
                        // that SQL Server sets on the error number is not checked either.
                        if (v.Count == 0) break;
                        byte B(int i, byte d) => v.Count > i && v[i] != null ? (byte)Convert.ToInt32(v[i]) : d;
                        throw new SqlError(Convert.ToInt32(v[0]), v.Count > 1 ? Convert.ToString(v[1]) ?? "" : "", 16, B(2, 1));
                    }
                case ReturnSt r: throw new Ret { Val = r.T.Count == 0 ? null : Eval(r.T, c) };
                case CreateSt cr: Create(cr.T, c); break;
            }
        }

        /// <summary>The column types that the views named in a statement state themselves (CAST(.. AS BIT) ...).</summary>
        static Dictionary<string, Type> ViewTypes(List<Tok> t)
        {
            var d = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in t) if (k.Ident && Engine.ViewCols.TryGetValue(k.T, out var v)) foreach (var (n, ty) in v) d.TryAdd(n, ty);
            return d;
        }

        static void Set(Ctx c, string name, object? val)
        {
            if (!c.V.TryGetValue(name, out var v)) throw new SqlError(137, $"Must declare the scalar variable \"{name}\".");
            v.Val = Engine.Coerce(val, v.Type);
        }

        /// <summary>Runs a procedure: arguments positional then named, defaults, table-valued parameters as temp tables.</summary>
        void CallProc(string name, List<(string? Name, object? Val)> args, out int status)
        {
            if (!Engine.Procs.TryGetValue(name, out var p)) throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
            var c = new Ctx(); var given = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase); int pos = 0;
            foreach (var (n, v) in args)
                if (n == null) given[pos < p.Ps.Count ? p.Ps[pos++].Name : throw new SqlError(8144, $"Procedure or function {p.Name} has too many arguments specified.")] = v;
                else if (p.Ps.Any(x => x.Name.Equals(n, StringComparison.OrdinalIgnoreCase))) given[n] = v;
                else throw new SqlError(8145, $"{n} is not a parameter for procedure {p.Name}.");
            bool nc = noCount; status = 0;
            try
            {
                foreach (var a in p.Ps)
                {
                    var tt = Engine.Types.GetValueOrDefault(a.Type);
                    if (!given.TryGetValue(a.Name, out var v))
                        v = a.Def != null ? Eval(a.Def, c) : tt == null ? throw new SqlError(201, $"Procedure or function '{p.Name}' expects parameter '{a.Name}', which was not supplied.") : null;
                    if (tt != null && v is not Tvp) v = MakeTvp(tt, v as TableValue, c);
                    c.V[a.Name] = new Var { Type = a.Type, Val = Engine.Coerce(v, a.Type) };
                }
                foreach (var s in p.Body) Run(s, c);
            }
            catch (Ret r) { status = r.Val == null ? 0 : Convert.ToInt32(r.Val); }
            catch (SqlError e) { if (e.E.ProcName == "") e.E.ProcName = p.Name; throw; }
            finally { noCount = nc; Drop(c); }
        }

        object? CallFunc(Routine f, object?[] a)
        {
            var c = new Ctx();
            // Missing arguments take their default or null, and extra ones are ignored. SQL Server
            // requires every parameter of a scalar function to be given, with DEFAULT for a
            // defaulted one.
            for (int i = 0; i < f.Ps.Count; i++)
                c.V[f.Ps[i].Name] = new Var { Type = f.Ps[i].Type, Val = Engine.Coerce(i < a.Length ? a[i] : f.Ps[i].Def != null ? Eval(f.Ps[i].Def!, c) : null, f.Ps[i].Type) };
            try { foreach (var s in f.Body) Run(s, c); }
            catch (Ret r) { return Engine.Coerce(r.Val, f.Ret ?? ""); }
            return null;
        }

        /// <summary>A table-valued parameter (or table-type variable) loaded into a temp table.</summary>
        Tvp MakeTvp(TType tt, TableValue? v, Ctx c)
        {
            var name = "_tvp" + ++tvpSeq;
            Exec($"CREATE TEMP TABLE [{name}] ({string.Join(", ", tt.Cols.Select(x => $"[{x.Name}] {Engine.SqlType(x.Type)}"))})");
            c.Tmp.Add(name);
            if (v != null)
            {
                var map = tt.Cols.Select((x, i) => v.ColumnNames.FindIndex(n => n.Equals(x.Name, StringComparison.OrdinalIgnoreCase)) is int j && j >= 0 ? j : i).ToArray();
                var sql = $"INSERT INTO temp.[{name}] VALUES ({string.Join(",", tt.Cols.Select((_, i) => "@" + i))})";
                foreach (var row in v.Rows)
                    Exec(sql, tt.Cols.Select((x, i) => ("@" + i, Engine.Coerce(map[i] < row.Length ? row[map[i]] : null, x.Type))).ToDictionary());
            }
            return new Tvp(name);
        }

        /// <summary>CREATE TABLE/VIEW (translated into SQLite), TYPE/PROCEDURE/FUNCTION (kept parsed), others as they come.</summary>
        void Create(List<Tok> t, Ctx c)
        {
            var kind = t[1].U; var prm = new Dictionary<string, object?>();
            var ps = new Parser(t) { P = 2 };
            switch (kind)
            {
                case "PROC": case "PROCEDURE":
                    {
                        var r = ps.Routine(); r.Id = Engine.Procs.TryGetValue(r.Name, out var old) ? old.Id : 1000 + Engine.Procs.Count;
                        Engine.Procs[r.Name] = r;
                        AddCatalog("procedures", r.Id, r.Name);
                        for (int k = 0; k < r.Ps.Count; k++)
                        {
                            var (sys, user, max) = Engine.TypeInfo(r.Ps[k].Type);
                            AddCatalog("parameters", r.Id, r.Ps[k].Name, k + 1, sys, user, r.Ps[k].Def != null, max);
                        }
                        return;
                    }
                case "FUNCTION":
                    {
                        var r = ps.Routine(); Engine.Funcs[r.Name] = r; Udf(r);
                        return;
                    }
                case "TYPE":
                    {
                        var tt = new TType { Name = ps.QName(), Id = 257 + Engine.Types.Count, ObjectId = 5000 + Engine.Types.Count };
                        int o = t.FindIndex(ps.P, x => x.Sym("("));
                        foreach (var it in Parser.Split(t.GetRange(o + 1, Parser.Close(t, o) - o - 1)))
                            if (it.Count > 1 && !(it[0].K == TK.Word && it[0].U is "PRIMARY" or "CONSTRAINT" or "INDEX" or "UNIQUE"))
                                tt.Cols.Add((it[0].T, new Parser(it) { P = 1 }.Type()));
                        Engine.Types[tt.Name] = tt;
                        AddCatalog("types", tt.Name, 243, tt.Id, true);
                        AddCatalog("table_types", tt.Name, tt.Id, tt.ObjectId, 243);
                        for (int k = 0; k < tt.Cols.Count; k++)
                        {
                            var (sys, user, max) = Engine.TypeInfo(tt.Cols[k].Type);
                            AddCatalog("columns", tt.ObjectId, tt.Cols[k].Name, k + 1, sys, user, max);
                        }
                        return;
                    }
                case "TABLE":
                    {
                        var name = ps.QName(); int o = ps.P, e = Parser.Close(t, o);
                        var cols = Parser.Split(t.GetRange(o + 1, e - o - 1)).Select(it =>
                        {
                            if (it[0].K == TK.Word && it[0].U is "CONSTRAINT" or "PRIMARY" or "FOREIGN" or "UNIQUE" or "CHECK") return Tr(it, c, prm);
                            var ip = new Parser(it) { P = 1 }; var ty = ip.Type(); var rest = it.GetRange(ip.P, it.Count - ip.P);
                            int idn = rest.FindIndex(x => x.Is("IDENTITY")), pk = rest.FindIndex(x => x.Is("PRIMARY"));
                            if (idn >= 0)
                            {
                                // IDENTITY(seed, increment) becomes SQLite AUTOINCREMENT, so its
                                // seed and increment are dropped. The column is also made the
                                // primary key even when it was not declared as one, while SQL
                                // Server honours both as written.
                                rest.RemoveRange(idn, idn + 1 < rest.Count && rest[idn + 1].Sym("(") ? Parser.Close(rest, idn + 1) - idn + 1 : 1);
                                rest.RemoveAll(x => x.Is("PRIMARY") || x.Is("KEY"));
                                return $"[{it[0].T}] INTEGER PRIMARY KEY AUTOINCREMENT {Tr(rest, c, prm)}";
                            }
                            return $"[{it[0].T}] {(pk >= 0 && Engine.ClrOf(ty) == typeof(int) ? "INTEGER" : Engine.SqlType(ty))} {Tr(rest, c, prm)}";
                        });
                        Q($"CREATE TABLE [{name}] ({string.Join(", ", cols)})", prm);
                        return;
                    }
                case "VIEW":
                    {
                        var name = ps.QName(); int a = t.FindIndex(ps.P, x => x.Is("AS"));
                        var body = t.GetRange(a + 1, t.Count - a - 1);
                        Q($"CREATE VIEW [{name}] AS {Tr(body, c, prm)}", prm);
                        var types = ViewTypes(body);
                        foreach (var (ft, alias) in Forced(body, c) ?? new()) if (ft != null && alias != null) types[alias] = ft;
                        Engine.ViewCols[name] = types;
                        return;
                    }
                default:
                    {
                        Q(Tr(t, c, prm), prm);
                        return;
                    }
            }
        }
    }
}
