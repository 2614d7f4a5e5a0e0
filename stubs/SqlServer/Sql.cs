// SQL Server stand-in: T-SQL text to PostgreSQL text, rewritten at the token level (string literals stay
// as written), and the result column names SQL Server would give.
using System.Text;

namespace SqlServer;

enum K { Space, Word, QName, Str, Num, Op, Raw }

abstract class Node { }

class Tok : Node
{
    public K Kind;
    public string Text;   // as written; for QName the name without brackets or quotes
    public Tok(K kind, string text) { Kind = kind; Text = text; }
    public bool Is(string word) => Kind == K.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    public bool IsOp(string op) => Kind == K.Op && Text == op;
}

class Grp : Node   // a parenthesised group
{
    public List<Node> Items;
    public Grp(List<Node> items) { Items = items; }
}

static class Lexer
{
    static bool WordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$';

    public static List<Tok> Lex(string s)
    {
        var r = new List<Tok>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            int st = i;
            if (char.IsWhiteSpace(c))
            {
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                r.Add(new Tok(K.Space, s[st..i]));
            }
            else if (c == '-' && i + 1 < s.Length && s[i + 1] == '-')
            {
                while (i < s.Length && s[i] != '\n') i++;
                r.Add(new Tok(K.Space, " "));
            }
            else if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
            {
                int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = e < 0 ? s.Length : e + 2;
                r.Add(new Tok(K.Space, " "));
            }
            else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\''))
            {
                if (c != '\'') { i++; st = i; }
                i++;
                while (i < s.Length)
                {
                    if (s[i] == '\'' && i + 1 < s.Length && s[i + 1] == '\'') i += 2;
                    else if (s[i] == '\'') { i++; break; }
                    else i++;
                }
                r.Add(new Tok(K.Str, s[st..i]));
            }
            else if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"';
                var sb = new StringBuilder();
                i++;
                while (i < s.Length)
                {
                    if (s[i] == close && i + 1 < s.Length && s[i + 1] == close) { sb.Append(close); i += 2; }
                    else if (s[i] == close) { i++; break; }
                    else sb.Append(s[i++]);
                }
                r.Add(new Tok(K.QName, sb.ToString()));
            }
            else if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
            {
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                if (i < s.Length && (s[i] == 'e' || s[i] == 'E') && i + 1 < s.Length &&
                    (char.IsDigit(s[i + 1]) || ((s[i + 1] == '+' || s[i + 1] == '-') && i + 2 < s.Length && char.IsDigit(s[i + 2]))))
                {
                    i += 2;
                    while (i < s.Length && char.IsDigit(s[i])) i++;
                }
                r.Add(new Tok(K.Num, s[st..i]));
                // T-SQL reads 1ORDER as 1 ORDER; PostgreSQL wants the blank.
                if (i < s.Length && WordChar(s[i])) r.Add(new Tok(K.Space, " "));
            }
            else if (WordChar(c))
            {
                while (i < s.Length && WordChar(s[i])) i++;
                r.Add(new Tok(K.Word, s[st..i]));
            }
            else
            {
                string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                i += two is "<=" or ">=" or "<>" or "!=" or "||" or "::" or "!<" or "!>" ? 2 : 1;
                r.Add(new Tok(K.Op, s[st..i]));
            }
        }
        return r;
    }

    // Nests the tokens by parentheses.
    public static List<Node> Tree(List<Tok> toks)
    {
        var stack = new Stack<List<Node>>();
        var cur = new List<Node>();
        foreach (var t in toks)
        {
            if (t.IsOp("(")) { stack.Push(cur); cur = new List<Node>(); }
            else if (t.IsOp(")") && stack.Count > 0) { var g = new Grp(cur); cur = stack.Pop(); cur.Add(g); }
            else cur.Add(t);
        }
        while (stack.Count > 0) { var g = new Grp(cur); cur = stack.Pop(); cur.Add(g); }
        return cur;
    }

    public static string Emit(IEnumerable<Node> nodes)
    {
        var sb = new StringBuilder();
        Emit(nodes, sb);
        return sb.ToString();
    }

    static void Emit(IEnumerable<Node> nodes, StringBuilder sb)
    {
        foreach (var n in nodes)
        {
            if (n is Grp g) { sb.Append('('); Emit(g.Items, sb); sb.Append(')'); }
            else if (n is Tok t && t.Kind == K.QName) sb.Append(Quote(t.Text));
            else sb.Append(((Tok)n).Text);
        }
    }

    // PostgreSQL stores unquoted names in lower case, so a quoted name is written in lower case too.
    public static string Quote(string name) => "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\"";

    // Significant nodes written with a blank between them.
    public static string Spaced(IEnumerable<Node> nodes)
    {
        var sb = new StringBuilder();
        Node prev = null;
        foreach (var n in nodes)
        {
            bool dot(Node x) => x is Tok t && t.IsOp(".");
            if (prev != null && !dot(prev) && !dot(n) && !(n is Grp && prev is Tok p && p.Kind == K.Word)) sb.Append(' ');
            sb.Append(Emit(new[] { n }));
            prev = n;
        }
        return sb.ToString();
    }

    public static List<Node> Sig(List<Node> nodes) => nodes.Where(n => !(n is Tok t && t.Kind == K.Space)).ToList();

    public static int NextSig(List<Node> nodes, int i)
    {
        for (int j = i + 1; j < nodes.Count; j++)
            if (!(nodes[j] is Tok t && t.Kind == K.Space)) return j;
        return -1;
    }

    // Splits a list at top-level separators matched by sep.
    public static List<List<Node>> Split(List<Node> nodes, Func<Node, bool> sep)
    {
        var r = new List<List<Node>> { new List<Node>() };
        foreach (var n in nodes)
            if (sep(n)) r.Add(new List<Node>()); else r[^1].Add(n);
        return r;
    }

    public static List<List<Node>> Args(Grp g) => Split(g.Items, n => n is Tok t && t.IsOp(","));

    /// <summary>
    /// Statements are split only at semicolons; SQL Server needs none between statements, so two
    /// statements written without one reach PostgreSQL as a single text.
    /// </summary>
    public static List<List<Node>> Statements(string sql) =>
        Split(Tree(Lex(sql)), n => n is Tok t && t.IsOp(";")).Where(s => Sig(s).Count > 0).ToList();
}

// Rewrites one statement for PostgreSQL.
class Rewriter
{
    // sp_executesql parameters by name (upper case); those used get $1, $2, ... in order of use.
    readonly Dictionary<string, object> parameters;
    public readonly List<object> Used = new List<object>();
    readonly Dictionary<string, int> numbers = new Dictionary<string, int>();

    public Rewriter(Dictionary<string, object> parameters) { this.parameters = parameters; }

    static readonly HashSet<string> NotAlias = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "WHERE", "ON", "INNER", "LEFT", "RIGHT", "FULL", "JOIN", "CROSS", "OUTER", "ORDER", "GROUP", "HAVING",
        "UNION", "EXCEPT", "INTERSECT", "WITH", "OPTION", "FOR", "AND", "OR", "SELECT", "FROM", "END", "THEN",
        "ELSE", "WHEN", "IS", "NOT", "NULL", "IN", "BETWEEN", "LIKE", "ASC", "DESC", "INTO", "VALUES", "SET",
        "OFFSET", "FETCH", "AS", "CASE", "APPLY", "USING", "WINDOW", "LIMIT"
    };

    static readonly Dictionary<string, string> DateParts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["year"] = "year", ["yy"] = "year", ["yyyy"] = "year", ["quarter"] = "quarter", ["qq"] = "quarter", ["q"] = "quarter",
        ["month"] = "month", ["mm"] = "month", ["m"] = "month", ["dayofyear"] = "dayofyear", ["dy"] = "dayofyear", ["y"] = "dayofyear",
        ["day"] = "day", ["dd"] = "day", ["d"] = "day", ["week"] = "week", ["wk"] = "week", ["ww"] = "week",
        ["weekday"] = "weekday", ["dw"] = "weekday", ["w"] = "weekday", ["hour"] = "hour", ["hh"] = "hour",
        ["minute"] = "minute", ["mi"] = "minute", ["n"] = "minute", ["second"] = "second", ["ss"] = "second", ["s"] = "second",
        ["millisecond"] = "millisecond", ["ms"] = "millisecond"
    };

    static Tok Raw(string s) => new Tok(K.Raw, s);

    public string Statement(List<Node> stmt) => Lexer.Emit(Rewrite(stmt));

    static Tok LastSig(List<Node> o)
    {
        for (int k = o.Count - 1; k >= 0; k--)
            if (!(o[k] is Tok t && t.Kind == K.Space)) return o[k] as Tok;
        return null;
    }

    string Expr(List<Node> nodes) => Lexer.Emit(Rewrite(nodes)).Trim();

    List<Node> Rewrite(List<Node> items)
    {
        var o = new List<Node>();
        string limit = null;
        bool order = false;   // in an ORDER BY list
        for (int i = 0; i < items.Count; i++)
        {
            var n = items[i];
            if (order && n is Tok e && (e.IsOp(",") || e.Kind == K.Word && OrderEnd.Contains(e.Text)))
            {
                o.Add(Nulls(o));
                order = e.IsOp(",");
            }
            if (n is Grp g)
            {
                var s = Lexer.Sig(g.Items);
                // The NOLOCK hint is dropped, so the query sees only committed rows in PostgreSQL,
                // where SQL Server would also read uncommitted changes.
                if (s.Count == 1 && s[0] is Tok h && h.Is("NOLOCK"))
                {
                    if (LastSig(o) is Tok w && w.Is("WITH")) o.RemoveAt(o.LastIndexOf(w));
                    continue;
                }
                o.Add(Group(g));
                continue;
            }
            var t = (Tok)n;
            int j = Lexer.NextSig(items, i);
            var next = j >= 0 ? items[j] : null;
            // 'name' as an alias.
            if (t.Kind == K.Str && LastSig(o) is Tok a && a.Is("AS"))
            {
                o.Add(Raw(Lexer.Quote(t.Text[1..^1].Replace("''", "'"))));
                continue;
            }
            // T-SQL takes "< >", "> =", "! =" ... as one operator.
            if (t.Kind == K.Op && next is Tok op2 && op2.Kind == K.Op && (t.Text + op2.Text) is "<>" or "<=" or ">=" or "!=" or "!<" or "!>")
            {
                o.Add(Raw(t.Text + op2.Text));
                i = j;
                continue;
            }
            if (t.Kind != K.Word) { o.Add(t); continue; }
            string u = t.Text.ToUpperInvariant();
            if (u.StartsWith("@") && parameters != null && parameters.ContainsKey(u))
            {
                if (!numbers.TryGetValue(u, out int num))
                {
                    Used.Add(parameters[u]);
                    numbers[u] = num = Used.Count;
                }
                o.Add(Raw("$" + num));
                continue;
            }
            // Only the schema dbo and the database master are removed as prefixes; other database
            // and schema names are passed on as written.
            if ((u == "DBO" || u == "MASTER") && next is Tok dot && dot.IsOp("."))
            {
                i = j;
                continue;
            }
            if (next is Grp call)
            {
                var rep = Call(u, call);
                if (rep != null) { o.Add(Raw(rep)); i = j; continue; }
            }
            if (u == "TOP" && LastSig(o) is Tok sel && (sel.Is("SELECT") || sel.Is("DISTINCT") || sel.Is("ALL")) && next != null)
            {
                limit = next is Grp lg ? Expr(lg.Items) : ((Tok)next).Text;
                i = j;
                continue;
            }
            if ((u == "CROSS" || u == "OUTER") && next is Tok ap && ap.Is("APPLY"))
            {
                i = Apply(items, j, u == "OUTER", o);
                continue;
            }
            // FETCH NEXT 0 ROWS is an error on SQL Server (PostgreSQL gives no rows).
            if (u == "FETCH" && next is Tok fn && (fn.Is("NEXT") || fn.Is("FIRST")) && Lexer.NextSig(items, j) is int c && c >= 0
                && items[c] is Tok cnt && cnt.Kind == K.Num && cnt.Text.Trim('0') == "")
                throw new InvalidOperationException("The number of rows provided for a FETCH clause must be greater then zero.");
            // LIKE always ignores case here; on SQL Server that depends on the collation of the
            // compared text.
            if (u == "LIKE") { o.Add(Raw("ILIKE")); continue; }
            if (u == "BY" && LastSig(o) is Tok ob && ob.Is("ORDER")) order = true;
            o.Add(t);
        }
        if (order) o.Add(Nulls(o));
        if (limit != null) o.Add(Raw(" LIMIT " + limit));
        return o;
    }

    // SQL Server sorts NULL below every value, PostgreSQL above.
    static readonly HashSet<string> OrderEnd = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { "OFFSET", "FOR", "OPTION", "ROWS", "RANGE", "UNION", "EXCEPT", "INTERSECT" };

    static Tok Nulls(List<Node> o) => Raw(LastSig(o) is Tok d && d.Is("DESC") ? " NULLS LAST " : " NULLS FIRST ");

    Grp Group(Grp g)
    {
        var inner = Rewrite(g.Items);
        return new Grp(ForXml(inner) ?? inner);
    }

    // CROSS APPLY x alias -> CROSS JOIN LATERAL x alias; OUTER APPLY x alias -> LEFT JOIN LATERAL x alias ON true.
    // x is a sub-query or a function call. Returns the index of the last node used.
    int Apply(List<Node> items, int applyAt, bool outer, List<Node> o)
    {
        int k = Lexer.NextSig(items, applyAt);
        while (k >= 0 && !(items[k] is Grp)) k = Lexer.NextSig(items, k);
        if (k < 0) { o.Add(Raw(outer ? "LEFT JOIN LATERAL" : "CROSS JOIN LATERAL")); return applyAt; }
        int end = k;
        int m = Lexer.NextSig(items, k);
        if (m >= 0 && items[m] is Tok w && w.Kind is K.Word or K.QName)
        {
            if (w.Is("AS")) { int a = Lexer.NextSig(items, m); if (a >= 0) end = a; }
            else if (w.Kind == K.QName || !NotAlias.Contains(w.Text)) end = m;
        }
        o.Add(Raw(outer ? "LEFT JOIN LATERAL" : "CROSS JOIN LATERAL"));
        o.AddRange(Rewrite(items.GetRange(applyAt + 1, end - applyAt)));
        if (outer) o.Add(Raw(" ON true"));
        return end;
    }

    // Function-like T-SQL constructs; null when the call stays as written.
    string Call(string name, Grp call)
    {
        var args = Lexer.Args(call);
        switch (name)
        {
            case "CONVERT" when args.Count >= 2:
                return Convert(Lexer.Sig(args[0]), Expr(args[1]), args.Count > 2 ? Expr(args[2]) : null);
            case "CAST":
                {
                    int asAt = call.Items.FindLastIndex(n => n is Tok t && t.Is("AS"));
                    if (asAt < 0) return null;
                    // Only what PostgreSQL does otherwise: it rounds to an integer and formats dates its own way.
                    var type = Lexer.Sig(call.Items.GetRange(asAt + 1, call.Items.Count - asAt - 1));
                    if (type.Count == 0 || type[0] is not Tok tn || !(tn.Is("INT") || tn.Is("INTEGER") || tn.Is("VARCHAR") ||
                        tn.Is("NVARCHAR") || tn.Is("CHAR") || tn.Is("NCHAR"))) return null;
                    return Convert(type, Expr(call.Items.GetRange(0, asAt)), null);
                }
            case "DATEADD" or "DATEDIFF" or "DATEPART" or "DATENAME" when args.Count >= 2:
                {
                    var part = Lexer.Sig(args[0]);
                    if (part.Count != 1 || part[0] is not Tok pt || !DateParts.TryGetValue(pt.Text.Trim('\''), out var p)) return null;
                    var rest = args.Skip(1).Select(a => Expr(a)).ToList();
                    if (name == "DATEADD") rest[1] = Dt(rest[1]);
                    else if (name == "DATEDIFF") { rest[0] = Dt(rest[0]); rest[1] = Dt(rest[1]); }
                    else rest[0] = Dt(rest[0]);
                    return name.ToLowerInvariant() + "('" + p + "', " + string.Join(", ", rest) + ")";
                }
            case "ISNULL" when args.Count == 2:
                {
                    // A number as the replacement takes the type of the first argument, as in SQL Server.
                    var s = Lexer.Sig(args[1]);
                    bool number = (s.Count == 1 && s[0] is Tok n && n.Kind == K.Num) ||
                        (s.Count == 2 && s[0] is Tok m && m.IsOp("-") && s[1] is Tok n2 && n2.Kind == K.Num);
                    if (!number) return null;
                    return "isnull(" + Expr(args[0]) + ", '" + Lexer.Emit(s).Replace(" ", "") + "')";
                }
        }
        return null;
    }

    static string Dt(string e) => "tsql_dt(" + e + ")";

    // CONVERT(type, expr[, style]) and CAST(expr AS type).
    static string Convert(List<Node> type, string expr, string style)
    {
        if (type.Count == 0 || type[0] is not Tok tt || tt.Kind != K.Word) return null;
        string name = tt.Text.ToUpperInvariant();
        string len = type.Count > 1 && type[1] is Grp g ? Lexer.Emit(g.Items).Trim() : null;
        string st = style ?? "0";
        switch (name)
        {
            case "VARCHAR" or "NVARCHAR" or "CHAR" or "NCHAR":
                if (len != null && len.Equals("MAX", StringComparison.OrdinalIgnoreCase)) return "tsql_str(" + expr + ", " + st + ")";
                return "left(tsql_str(" + expr + ", " + st + "), " + (len ?? "30") + ")";
            case "DATETIME" or "SMALLDATETIME" or "DATETIME2":
                return "tsql_datetime(" + expr + ", " + st + ")";
            case "DATE":
                return "CAST(tsql_datetime(" + expr + ", " + st + ") AS date)";
            case "INT" or "INTEGER":
                return "tsql_int(" + expr + ")";
            case "BIGINT" or "SMALLINT" or "TINYINT":
                return "CAST(trunc(CAST(" + expr + " AS numeric)) AS " + (name == "TINYINT" ? "smallint" : name.ToLowerInvariant()) + ")";
            case "FLOAT" or "REAL":
                return "CAST(" + expr + " AS double precision)";
            case "MONEY":
                return "CAST(" + expr + " AS numeric(19,4))";
            default:
                return "CAST(" + expr + " AS " + Lexer.Spaced(type) + ")";
        }
    }

    // (SELECT [DISTINCT] x FROM ... [ORDER BY ...] FOR XML PATH('')) -> (SELECT string_agg(x, '') FROM ...),
    // the text escaped as FOR XML does. Null when the group is something else.
    static List<Node> ForXml(List<Node> inner)
    {
        var s = Lexer.Sig(inner);
        if (s.Count < 5 || !(s[0] is Tok sel && sel.Is("SELECT"))) return null;
        int f = s.FindIndex(n => n is Tok t && t.Is("FOR"));
        // The argument of PATH is not read and rows are joined without any element around them,
        // which SQL Server does only for PATH(''); with another name it wraps each row in that
        // element, and with none in row.
        if (f < 0 || f + 3 >= s.Count || !(s[f + 1] is Tok x && x.Is("XML")) || !(s[f + 2] is Tok p && p.Is("PATH"))) return null;
        int i = 1;
        bool distinct = s[1] is Tok d && d.Is("DISTINCT");
        if (distinct) i++;
        int from = s.FindIndex(i, n => n is Tok t && t.Is("FROM"));
        if (from < 0) from = f;
        int order = s.FindIndex(i, n => n is Tok t && t.Is("ORDER"));
        if (order < 0 || order > f) order = f;
        var items = Lexer.Split(s.GetRange(i, from - i), n => n is Tok t && t.IsOp(","))
            .Select(it => Lexer.Spaced(it)).ToList();
        string value = "tsql_xml(CAST(" + (items.Count == 1 ? items[0] : "concat(" + string.Join(", ", items) + ")") + " AS text))";
        string orderBy = distinct ? " ORDER BY " + value
            : order < f ? " " + Lexer.Spaced(s.GetRange(order, f - order)) : "";
        var r = new List<Node>
        {
            Raw("SELECT string_agg(" + (distinct ? "DISTINCT " : "") + value + ", ''" + orderBy + ") "),
            Raw(Lexer.Spaced(s.GetRange(from, order - from)))
        };
        return r;
    }
}

// Result column names as SQL Server gives them: an alias or a column as the query spells it, a * column as
// the table or the sub-query defines it, no name for an expression.
static class Names
{
    static readonly HashSet<string> EndOfList = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { "FROM", "WHERE", "GROUP", "HAVING", "ORDER", "UNION", "EXCEPT", "INTERSECT", "INTO", "FOR", "OPTION" };

    static readonly HashSet<string> NoAlias = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { "END", "NULL", "AND", "OR", "NOT", "IS", "THEN", "ELSE", "ASC", "DESC" };

    // The select-list items (node lists) of the SELECT at index at of list.
    static List<List<Node>> Items(List<Node> list, int at)
    {
        int i = Lexer.NextSig(list, at);
        while (i >= 0 && list[i] is Tok t && (t.Is("DISTINCT") || t.Is("ALL"))) i = Lexer.NextSig(list, i);
        if (i >= 0 && list[i] is Tok top && top.Is("TOP"))
        {
            i = Lexer.NextSig(list, Lexer.NextSig(list, i));
            while (i >= 0 && list[i] is Tok tt && (tt.Is("PERCENT") || tt.Is("WITH") || tt.Is("TIES"))) i = Lexer.NextSig(list, i);
        }
        if (i < 0) return new List<List<Node>>();
        int e = i;
        while (e < list.Count && !(list[e] is Tok w && w.Kind == K.Word && EndOfList.Contains(w.Text))) e++;
        return Lexer.Split(list.GetRange(i, e - i), n => n is Tok c && c.IsOp(",")).Select(Lexer.Sig).ToList();
    }

    static string NameOf(Tok t) => t.Kind == K.Str ? t.Text[1..^1].Replace("''", "'") : t.Text;

    // "*" for a star, "" for an expression without alias, else the name.
    static string ItemName(List<Node> s, out bool aliased)
    {
        aliased = true;
        int n = s.Count;
        if (n == 0) return "";
        if (s[n - 1] is Tok star && star.IsOp("*")) return "*";
        if (n >= 2 && s[n - 2] is Tok a && a.Is("AS") && s[n - 1] is Tok al) return NameOf(al);
        if (n >= 2 && s[n - 1] is Tok last && (last.Kind == K.QName || (last.Kind == K.Word && !NoAlias.Contains(last.Text))))
        {
            var prev = s[n - 2];
            if (prev is Grp || (prev is Tok p && (p.Kind is K.Str or K.Num or K.QName || (p.Kind == K.Word && !NoAlias.Contains(p.Text) && !p.Text.StartsWith("@")) || p.Is("END") || p.Is("NULL"))))
                return last.Text;
        }
        aliased = false;
        for (int k = 0; k < n; k++)
        {
            bool ok = k % 2 == 0
                ? s[k] is Tok w && (w.Kind == K.QName || (w.Kind == K.Word && !NoAlias.Contains(w.Text) && !w.Text.StartsWith("@")))
                : s[k] is Tok d && d.IsOp(".");
            if (!ok) return "";
        }
        return n % 2 == 1 ? ((Tok)s[n - 1]).Text : "";
    }

    static int FirstSelect(List<Node> list) => list.FindIndex(n => n is Tok t && t.Is("SELECT"));

    // Names of the outer select list, and the spellings of names defined in inner select lists.
    public static List<string> Outer(List<Node> stmt, Dictionary<string, string> spell)
    {
        Inner(stmt, spell, true);
        var list = stmt;
        while (FirstSelect(list) < 0 && Lexer.Sig(list).FirstOrDefault() is Grp g) list = g.Items;
        int at = FirstSelect(list);
        if (at < 0) return new List<string>();
        return Items(list, at).Select(it => ItemName(it, out _)).ToList();
    }

    static void Inner(List<Node> list, Dictionary<string, string> spell, bool outer)
    {
        int first = outer ? FirstSelect(list) : -1;
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] is Grp g) Inner(g.Items, spell, false);
            else if (i != first && list[i] is Tok t && t.Is("SELECT"))
                foreach (var it in Items(list, i))
                {
                    string name = ItemName(it, out bool aliased);
                    if (name is "" or "*") continue;
                    if (aliased || !spell.ContainsKey(name.ToLowerInvariant())) spell[name.ToLowerInvariant()] = name;
                }
        }
    }

    // Names for the result columns PostgreSQL named pg.
    public static string[] Assign(List<string> items, string[] pg, Dictionary<string, string> spell)
    {
        string Restore(string n) => n == "?column?" ? "" : spell.TryGetValue(n.ToLowerInvariant(), out var s) ? s : n.ToUpperInvariant();
        var r = pg.Select(Restore).ToArray();
        int first = items.IndexOf("*"), last = items.LastIndexOf("*");
        if (first < 0)
        {
            if (items.Count == pg.Length) return items.ToArray();
            return r;
        }
        int back = items.Count - 1 - last;
        if (first + back > pg.Length) return r;
        for (int k = 0; k < first; k++) r[k] = items[k];
        for (int k = 0; k < back; k++) r[pg.Length - back + k] = items[last + 1 + k];
        return r;
    }
}
