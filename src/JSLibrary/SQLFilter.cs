using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace JSLibrary
{
    /// <summary>
    /// Reads the filters, sorting and summaries that the browser sends as SQL text and writes them back with
    /// every column in brackets and every literal as a parameter ("@Filter" + n, added to Parameters).
    /// #placeholders and @parameters pass through for the caller to replace. Anything else, such as another
    /// statement, a subquery, a function or a comment, is refused with an ArgumentException.
    ///   condition := term {OR term};  term := factor {AND factor};  factor := NOT factor | ( condition ) | predicate
    ///   predicate := operand (compare operand | [NOT] LIKE operand | [NOT] IN ( operand {, operand} )
    ///                | [NOT] BETWEEN operand AND operand | IS [NOT] NULL)
    ///   operand := column | number | 'text' | NULL | #placeholder | @parameter
    /// </summary>
    public class SQLFilter
    {
        const string Part = @"(?:\[(?:[^\]]|\]\])+\]|[A-Za-z_][\w$]*)";
        static readonly Regex Token = new Regex(@"\G\s*(?:(?<s>N?'(?:[^']|'')*')|(?<n>-?\d+(?:\.\d+)?)|(?<c>" + Part + @"(?:\." + Part + @")*)|(?<p>[#@]\w+)|(?<o><>|!=|<=|>=|[=<>(),]))");
        static readonly Regex ColumnPart = new Regex(Part);

        readonly List<Match> tokens = new List<Match>();
        readonly IDictionary<string, object> parameters;
        readonly StringBuilder sql = new StringBuilder();
        int at;

        SQLFilter(string Text, IDictionary<string, object> Parameters)
        {
            parameters = Parameters;
            int end = 0;
            for (Match m = Token.Match(Text ?? ""); m.Success && m.Length > 0; m = Token.Match(Text, end))
            {
                tokens.Add(m);
                end = m.Index + m.Length;
            }
            if ((Text ?? "").Substring(end).Trim().Length > 0) throw Invalid(Text.Substring(end).Trim());
        }

        /// <summary>A WHERE condition.</summary>
        public static string Where(string Filter, IDictionary<string, object> Parameters)
        {
            var f = new SQLFilter(Filter, Parameters);
            f.Condition();
            return f.End();
        }

        /// <summary>An ORDER BY list: column [ASC|DESC] {, column [ASC|DESC]}.</summary>
        public static string OrderBy(string Sorting)
        {
            var f = new SQLFilter(Sorting, null);
            do
            {
                f.Column();
                if (f.Is("ASC") || f.Is("DESC")) f.Emit(f.Next().Value.Trim().ToUpperInvariant());
            } while (f.Take(","));
            return f.End();
        }

        /// <summary>One column name, in brackets.</summary>
        public static string Column(string Name)
        {
            var f = new SQLFilter(Name, null);
            f.Column();
            return f.End();
        }

        /// <summary>A summary: SUM, AVG, COUNT, MIN or MAX of one column.</summary>
        public static string Aggregate(string Operator)
        {
            var f = new SQLFilter(Operator, null);
            if (!(f.Is("SUM") || f.Is("AVG") || f.Is("COUNT") || f.Is("MIN") || f.Is("MAX"))) throw f.Invalid();
            string name = f.Next().Value.Trim().ToUpperInvariant();
            f.Expect("(");
            f.Column();
            f.Expect(")");
            return name + f.End();
        }

        /// <summary>Adds Value to Parameters under a new name and gives that name.</summary>
        public static string Parameter(object Value, IDictionary<string, object> Parameters)
        {
            string name = "@Filter" + Parameters.Count;
            Parameters.Add(name, Value);
            return name;
        }

        void Condition()
        {
            do
            {
                do
                {
                    while (Take("NOT")) { }
                    if (Take("("))
                    {
                        Condition();
                        Expect(")");
                    }
                    else Predicate();
                } while (Take("AND"));
            } while (Take("OR"));
        }

        void Predicate()
        {
            Operand();
            if (Take("IS"))
            {
                Take("NOT");
                Expect("NULL");
                return;
            }
            bool not = Take("NOT");
            if (Take("LIKE")) Operand();
            else if (Take("IN"))
            {
                Expect("(");
                do Operand(); while (Take(","));
                Expect(")");
            }
            else if (Take("BETWEEN"))
            {
                Operand();
                Expect("AND");
                Operand();
            }
            else if (!not && At("o") && "=<>!".Contains(Peek().Value.Trim().Substring(0, 1))) { Emit(Next().Value.Trim()); Operand(); }
            else throw Invalid();
        }

        void Operand()
        {
            if (Take("NULL")) return;
            if (At("c")) { Column(); return; }
            Match m = Next();
            string text = m.Value.Trim();
            if (m.Groups["p"].Success) Emit(text);
            else if (m.Groups["s"].Success) Emit(Parameter(text.Substring(text.IndexOf('\'') + 1, text.Length - text.IndexOf('\'') - 2).Replace("''", "'"), parameters));
            else if (m.Groups["n"].Success)
            {
                int i; long l;
                Emit(Parameter(int.TryParse(text, out i) ? i : long.TryParse(text, out l) ? l : (object)decimal.Parse(text, CultureInfo.InvariantCulture), parameters));
            }
            else throw Invalid(text);
        }

        void Column()
        {
            if (!At("c")) throw Invalid();
            var parts = new List<string>();
            foreach (Match p in ColumnPart.Matches(Next().Value.Trim()))
                parts.Add(p.Value.StartsWith("[") ? p.Value : "[" + p.Value + "]");
            Emit(string.Join(".", parts));
        }

        bool At(string kind) => at < tokens.Count && tokens[at].Groups[kind].Success;
        Match Peek() => at < tokens.Count ? tokens[at] : null;
        Match Next() { if (at == tokens.Count) throw Invalid(); return tokens[at++]; }
        bool Is(string word) => at < tokens.Count && string.Equals(tokens[at].Value.Trim(), word, StringComparison.OrdinalIgnoreCase) && !tokens[at].Value.Trim().StartsWith("[");

        bool Take(string word)
        {
            if (!Is(word)) return false;
            at++;
            Emit(word);
            return true;
        }

        void Expect(string word)
        {
            if (!Take(word)) throw Invalid();
        }

        void Emit(string text) => sql.Append(sql.Length == 0 || text == "," || text == ")" || sql[sql.Length - 1] == '(' ? "" : " ").Append(text);

        string End()
        {
            if (at < tokens.Count) throw Invalid();
            return sql.ToString();
        }

        ArgumentException Invalid(string near = null) =>
            new ArgumentException("The filter is not valid near '" + (near ?? (at < tokens.Count ? tokens[at].Value.Trim() : "the end")) + "'.");
    }
}
