// Stand-in for Microsoft SQL Server: the T-SQL lexer and statement parser of the engine (Engine*.cs).
using System.Text;

namespace SqlServerStandIn
{
    enum TK { Word, Name, Str, Num, Var, Sym }

    /// <summary>A token: T is the text (for Str the unquoted value, for Name the name inside [ ] or " ").</summary>
    sealed class Tok
    {
        public TK K; public string T;
        public Tok(TK k, string t) { K = k; T = t; }
        public string U => T.ToUpperInvariant();
        public bool Is(string w) => K == TK.Word && T.Equals(w, StringComparison.OrdinalIgnoreCase);
        public bool Sym(string s) => K == TK.Sym && T == s;
        public bool Ident => K == TK.Word || K == TK.Name;
        public override string ToString() => K switch { TK.Str => "'" + T.Replace("'", "''") + "'", TK.Name => "[" + T + "]", _ => T };
    }

    abstract class St { }
    sealed class SqlSt : St { public List<Tok> T = new(); }                 // run on SQLite as it is (translated)
    sealed class AssignSt : St { public List<string> Vars = new(); public List<Tok> T = new(); } // SELECT @a = x ... / SET @a = x, run as SELECT x ...
    sealed class DeclareSt : St { public List<(string Name, string Type, List<Tok>? Init)> Vars = new(); }
    sealed class OptSt : St { public List<Tok> T = new(); }                 // SET option ON|OFF, USE, PRINT
    sealed class IfSt : St { public List<Tok> Cond = new(); public St? Then, Else; public bool Loop; }
    sealed class BlockSt : St { public List<St> Body = new(); }
    sealed class ExecSt : St { public string Proc = ""; public List<(string? Name, List<Tok> Val)> Args = new(); }
    sealed class ThrowSt : St { public List<List<Tok>> Args = new(); }
    sealed class ReturnSt : St { public List<Tok> T = new(); }
    sealed class CreateSt : St { public List<Tok> T = new(); }

    sealed class Param { public string Name = "", Type = ""; public List<Tok>? Def; }
    /// <summary>A procedure or scalar function kept parsed.</summary>
    sealed class Routine { public string Name = ""; public string? Ret; public List<Param> Ps = new(); public List<St> Body = new(); public int Id; }

    sealed class Parser
    {
        static readonly HashSet<string> Starts = new(StringComparer.OrdinalIgnoreCase) { "SELECT", "INSERT", "UPDATE", "DELETE", "SET", "DECLARE", "IF", "ELSE", "WHILE", "BEGIN", "END", "EXEC", "EXECUTE", "RETURN", "THROW", "PRINT", "CREATE", "DROP", "USE" };
        readonly List<Tok> t;
        public int P;
        public Parser(List<Tok> toks) { t = toks; }
        Tok? At(int i = 0) => P + i < t.Count ? t[P + i] : null;
        bool AtIs(string w) => At()?.Is(w) == true;
        bool AtSym(string s) => At()?.Sym(s) == true;
        static bool IsStart(Tok k) => k.K == TK.Word && Starts.Contains(k.T);
        SqlError Syntax() => new SqlError(102, $"Incorrect syntax near '{(At() ?? t.LastOrDefault())?.T}'.");

        public static List<Tok> Lex(string s)
        {
            var l = new List<Tok>(); int i = 0, n = s.Length;
            while (i < n)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? n : e + 2; continue; }
                if (c == '\'' || (c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'')
                {
                    i += c == '\'' ? 1 : 2; var sb = new StringBuilder();
                    for (; i < n; i++)
                        if (s[i] != '\'') sb.Append(s[i]);
                        else if (i + 1 < n && s[i + 1] == '\'') sb.Append(s[++i]);
                        else break;
                    i++; l.Add(new Tok(TK.Str, sb.ToString())); continue;
                }
                if (c == '[' || c == '"')
                {
                    // A ]] inside brackets, which SQL Server reads as one ], ends the name here.
                    int e = s.IndexOf(c == '[' ? ']' : '"', i + 1); if (e < 0) e = n;
                    l.Add(new Tok(TK.Name, s[(i + 1)..e])); i = e + 1; continue;
                }
                int b = i;
                // Only digits and dots are read, so 1e3 or a binary literal such as 0x1F does not
                // lex as one number as it does in SQL Server.
                if (char.IsDigit(c) || c == '.' && i + 1 < n && char.IsDigit(s[i + 1]))
                {
                    while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    l.Add(new Tok(TK.Num, s[b..i])); continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    for (i++; i < n && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '@' or '#' or '$'); i++) { }
                    l.Add(new Tok(c == '@' ? TK.Var : TK.Word, s[b..i])); continue;
                }
                var two = i + 1 < n ? s.Substring(i, 2) : "";
                if (two is "<>" or "!=" or ">=" or "<=") { l.Add(new Tok(TK.Sym, two)); i += 2; continue; }
                l.Add(new Tok(TK.Sym, c.ToString())); i++;
            }
            return l;
        }

        /// <summary>The index of the ')' that closes the '(' at i.</summary>
        public static int Close(List<Tok> t, int i)
        {
            for (int d = 0; i < t.Count; i++)
                if (t[i].Sym("(")) d++;
                else if (t[i].Sym(")") && --d == 0) return i;
            throw new SqlError(102, "Incorrect syntax near ')'.");
        }

        /// <summary>Splits on the commas outside parentheses.</summary>
        public static List<List<Tok>> Split(List<Tok> t)
        {
            var r = new List<List<Tok>>(); if (t.Count == 0) return r;
            var cur = new List<Tok>(); int d = 0;
            foreach (var k in t)
            {
                if (k.Sym("(")) d++; else if (k.Sym(")")) d--;
                if (d == 0 && k.Sym(",")) { r.Add(cur); cur = new(); } else cur.Add(k);
            }
            r.Add(cur); return r;
        }

        /// <summary>All statements of a batch; a batch may start with a procedure name and no EXEC.</summary>
        public List<St> All()
        {
            var l = new List<St>();
            if (At() is { Ident: true } k && !IsStart(k)) l.Add(Exec());
            while (Next() is St s) l.Add(s);
            return l;
        }

        St? Next() { while (AtSym(";")) P++; return At() == null ? null : Stmt(); }

        St Stmt()
        {
            var k = t[P]; var u = k.K == TK.Word ? k.U : "";
            switch (u)
            {
                case "BEGIN":
                    P++;
                    var b = new BlockSt();
                    while (true)
                    {
                        while (AtSym(";")) P++;
                        if (At() == null) throw Syntax();
                        if (AtIs("END")) { P++; return b; }
                        b.Body.Add(Stmt());
                    }
                case "IF": case "WHILE":
                    P++;
                    var f = new IfSt { Loop = u == "WHILE", Cond = Read() };
                    f.Then = Next() ?? throw Syntax();
                    int q = P; while (AtSym(";")) P++;
                    if (u == "IF" && AtIs("ELSE")) { P++; f.Else = Next() ?? throw Syntax(); } else P = q;
                    return f;
                case "DECLARE":
                    P++; var d = new DeclareSt();
                    do
                    {
                        if (AtSym(",")) P++;
                        var n = t[P++].T; if (AtIs("AS")) P++;
                        var ty = Type(); List<Tok>? init = null;
                        if (AtSym("=")) { P++; init = Read(true); }
                        d.Vars.Add((n, ty, init));
                    } while (AtSym(","));
                    return d;
                case "SET":
                    P++;
                    if (At()?.K == TK.Var && At(1)?.Sym("=") == true)
                    {
                        var a = new AssignSt(); a.Vars.Add(t[P].T); P += 2;
                        a.T.Add(new Tok(TK.Word, "SELECT")); a.T.AddRange(Read()); return a;
                    }
                    return new OptSt { T = Read() };
                case "SELECT":
                    int j = P + 1;
                    if (j < t.Count && t[j].Is("TOP")) j = j + 1 < t.Count && t[j + 1].Sym("(") ? Close(t, j + 1) + 1 : j + 2;
                    if (j + 1 < t.Count && t[j].K == TK.Var && !t[j].T.StartsWith("@@") && t[j + 1].Sym("="))
                    {
                        var a = new AssignSt(); a.T.AddRange(t.GetRange(P, j - P)); P = j;
                        while (true)
                        {
                            a.Vars.Add(t[P].T); P += 2; a.T.AddRange(Read(true, true));
                            if (!(AtSym(",") && At(1)?.K == TK.Var && At(2)?.Sym("=") == true)) break;
                            a.T.Add(t[P++]);
                        }
                        a.T.AddRange(Read(kind: "SELECT"));
                        return a;
                    }
                    return Sql();
                case "INSERT": case "UPDATE": case "DELETE": case "DROP":
                    return Sql();
                case "EXEC": case "EXECUTE": P++; return Exec();
                case "RETURN": P++; return new ReturnSt { T = Read() };
                case "THROW": P++; return new ThrowSt { Args = Split(Read()) };
                case "PRINT": case "USE": P++; return new OptSt { T = Read() };
                case "CREATE":
                    var c = new CreateSt(); var kind = t[P + 1];
                    if (kind.Is("PROC") || kind.Is("PROCEDURE") || kind.Is("FUNCTION") || kind.Is("VIEW"))
                    { c.T = t.GetRange(P, t.Count - P); P = t.Count; }
                    else { P++; c.T = new List<Tok> { k }; c.T.AddRange(Read()); }
                    return c;
                // Any other leading word raises error 102 here, for instance MERGE, TRUNCATE, WITH
                // or the TRY of BEGIN TRY, though SQL Server accepts those statements.
                default: throw Syntax();
            }
        }

        St Sql() { var k = t[P++]; var s = new SqlSt(); s.T.Add(k); s.T.AddRange(Read(kind: k.U)); return s; }

        ExecSt Exec()
        {
            var e = new ExecSt();
            if (At()?.K == TK.Var && At(1)?.Sym("=") == true) P += 2; // EXEC @rc = p: the return code is dropped
            e.Proc = QName();
            foreach (var a in Split(Read()))
                if (a.Count > 2 && a[0].K == TK.Var && a[1].Sym("=")) e.Args.Add((a[0].T, a.GetRange(2, a.Count - 2)));
                else e.Args.Add((null, a));
            return e;
        }

        /// <summary>A name that may carry schema prefixes: answers its last part.</summary>
        public string QName()
        {
            if (At() == null) throw Syntax();
            string n = t[P++].T;
            // Server, database and schema parts are dropped, so dbo.T and other.T name the same
            // object here, unlike in SQL Server.
            while (AtSym(".")) { P++; n = t[P++].T; }
            return n;
        }

        /// <summary>A type: INT, DECIMAL(18,2), NVARCHAR(MAX), dbo.UserType...</summary>
        public string Type()
        {
            var n = QName();
            if (AtSym("(")) { int e = Close(t, P); n += "(" + string.Concat(t.GetRange(P + 1, e - P - 1).Select(x => x.T)) + ")"; P = e + 1; }
            return n;
        }

        /// <summary>Tokens up to the end of the statement (';' or a keyword that starts the next one);
        /// comma: stop at a comma; clause: stop at FROM/WHERE/... (the expression of SELECT @v = expr).</summary>
        List<Tok> Read(bool comma = false, bool clause = false, string kind = "")
        {
            var r = new List<Tok>(); int depth = 0, cs = 0; bool sel = false, set = false;
            for (; P < t.Count; P++)
            {
                var k = t[P];
                if (k.Sym("(")) depth++;
                else if (k.Sym(")")) { if (depth == 0) break; depth--; }
                else if (depth == 0)
                {
                    if (k.Sym(";") || comma && k.Sym(",")) break;
                    if (k.Is("CASE")) cs++;
                    else if (k.Is("END") && cs > 0) cs--;
                    else if (cs == 0 && clause && k.K == TK.Word && k.U is "FROM" or "WHERE" or "GROUP" or "ORDER" or "HAVING") break;
                    else if (cs == 0 && IsStart(k))
                    {
                        bool go = k.Is("SELECT") && kind == "INSERT" && !sel && !r.Any(x => x.Is("VALUES"))
                               || k.Is("SET") && kind == "UPDATE" && !set;
                        if (!go) break;
                        if (k.Is("SET")) set = true; else sel = true;
                    }
                }
                r.Add(k);
            }
            return r;
        }

        /// <summary>CREATE PROC|FUNCTION name [(] @p TYPE [= default] [READONLY], ... [)] [RETURNS type] AS body</summary>
        public Routine Routine()
        {
            P = 2;
            var r = new Routine { Name = QName() };
            if (AtSym("(")) P++;
            while (At()?.K == TK.Var)
            {
                var a = new Param { Name = t[P++].T };
                if (AtIs("AS")) P++;
                a.Type = Type();
                if (AtSym("=")) { P++; a.Def = new(); while (At() is { } k && !(k.Sym(",") || k.Sym(")") || k.Is("READONLY") || k.Is("AS"))) { a.Def.Add(k); P++; } }
                // An OUTPUT or OUT marker is not skipped, so the loop stops at it. That parameter
                // is kept, but every later one is lost in the skip to AS, whereas SQL Server
                // accepts such parameters.
                if (AtIs("READONLY")) P++;
                r.Ps.Add(a);
                if (AtSym(",")) P++;
            }
            if (AtSym(")")) P++;
            if (AtIs("RETURNS")) { P++; r.Ret = Type(); }
            while (At() != null && !AtIs("AS")) P++;
            P++;
            while (Next() is St s) r.Body.Add(s);
            return r;
        }
    }
}
