// Stand-in for SQL Server (not available on this machine): rewrites one T-SQL statement into
// SQLite SQL, and infers the SQL Server type of its result columns.
using System.Globalization;

namespace SqlServerStandIn;

/// <summary>One select-list item: its token span, alias, and whether it is a star.</summary>
public sealed record SelectItem(int From, int To, string? Alias, bool Star, bool Assign);

public sealed class TSqlRewriter
{
    readonly List<Tok> t;
    readonly Catalogue cat;
    readonly IReadOnlyDictionary<string, object?> vars;
    readonly HashSet<string> tables = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<int, List<Tok>> before = new(), closeBefore = new();
    int inferDepth;

    /// <summary>
    /// In this stub ISNULL becomes SQLite's ifnull, which returns the replacement as it is, unlike
    /// SQL Server, which converts it to the first argument's type. DATALENGTH becomes length, which
    /// counts the characters of text, unlike SQL Server's DATALENGTH, which counts bytes (two per
    /// character for nvarchar).
    /// </summary>
    static readonly Dictionary<string, string> Renames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GETDATE"] = "tsql_getdate", ["SYSDATETIME"] = "tsql_getdate", ["GETUTCDATE"] = "tsql_getutcdate", ["SYSUTCDATETIME"] = "tsql_getutcdate",
        ["ISNUMERIC"] = "tsql_isnumeric", ["ISDATE"] = "tsql_isdate", ["LEN"] = "tsql_len", ["DATALENGTH"] = "length", ["LEFT"] = "tsql_left", ["RIGHT"] = "tsql_right",
        ["CHARINDEX"] = "tsql_charindex", ["ISNULL"] = "ifnull", ["SCOPE_IDENTITY"] = "last_insert_rowid", ["STR"] = "tsql_str",
        ["FORMAT"] = "tsql_format", ["NEWID"] = "tsql_newid", ["SPACE"] = "tsql_space", ["REPLICATE"] = "tsql_replicate",
        ["CONCAT"] = "tsql_concat", ["CEILING"] = "tsql_ceiling", ["FLOOR"] = "tsql_floor", ["ROUND"] = "tsql_round", ["POWER"] = "tsql_power",
        ["SQRT"] = "tsql_sqrt", ["DB_NAME"] = "tsql_dbname", ["EOMONTH"] = "tsql_eomonth", ["REVERSE"] = "tsql_reverse", ["USER_NAME"] = "tsql_username", ["SUSER_SNAME"] = "tsql_username",
    };
    static readonly HashSet<string> DateFns = new(StringComparer.OrdinalIgnoreCase) { "DATEPART", "DATEADD", "DATEDIFF", "DATENAME" };
    static readonly HashSet<string> Hints = new(StringComparer.OrdinalIgnoreCase) { "NOLOCK", "READUNCOMMITTED", "ROWLOCK", "UPDLOCK", "HOLDLOCK", "TABLOCK", "TABLOCKX", "PAGLOCK", "READPAST", "XLOCK", "NOWAIT", "READCOMMITTED", "SERIALIZABLE", "REPEATABLEREAD" };
    static readonly HashSet<string> Cmp = ["=", "<", ">", "<=", ">=", "<>", "!="];
    static readonly HashSet<string> ClauseEnd = new(StringComparer.OrdinalIgnoreCase) { "FROM", "INTO", "WHERE", "GROUP", "HAVING", "ORDER", "UNION", "EXCEPT", "INTERSECT", "OPTION", "FOR" };

    public TSqlRewriter(List<Tok> toks, Catalogue catalogue, IReadOnlyDictionary<string, object?> variables)
    {
        t = toks; cat = catalogue; vars = variables;
        for (int i = 0; i + 1 < t.Count; i++)
            if ((t[i].Is("FROM") || t[i].Is("JOIN") || t[i].Is("UPDATE") || t[i].Is("INTO") || t[i].Is("TABLE")) && t[i + 1].IsName)
            {
                int j = i + 1;
                while (j + 2 < t.Count && t[j + 1].IsOp(".") && t[j + 2].IsName) j += 2;
                tables.Add(t[j].Value);
            }
    }

    public IReadOnlyCollection<string> Tables => tables;

    // ---------------------------------------------------------------- rewriting

    /// <summary>The statement as SQLite SQL.</summary>
    public string Rewrite()
    {
        PlanDateWraps();
        return TSqlLexer.Join(RewriteSpan(0, t.Count));
    }

    void Add(Dictionary<int, List<Tok>> d, int at, params Tok[] toks)
    {
        if (!d.TryGetValue(at, out var l)) d[at] = l = new();
        l.AddRange(toks);
    }
    static Tok Raw(string s) => new(TokKind.Op, s);

    /// <summary>Date columns get their values normalised (string dates to the stored format) in INSERT and UPDATE SET.</summary>
    void PlanDateWraps()
    {
        if (t.Count > 3 && t[0].Is("INSERT"))
        {
            int i = 1;
            if (t[i].Is("INTO")) i++;
            string table = t[i].Value;
            while (i + 2 < t.Count && t[i + 1].IsOp(".")) { i += 2; table = t[i].Value; }
            i++;
            List<string> cols;
            if (i < t.Count && t[i].IsOp("("))
            {
                int c = TSqlLexer.Close(t, i);
                cols = TSqlLexer.SplitCommas(t, i + 1, c).Select(s => t[s.To - 1].Value).ToList();
                i = c + 1;
            }
            else cols = cat.Columns(table)?.Select(c => c.Col).ToList() ?? [];
            if (i < t.Count && t[i].Is("VALUES"))
            {
                i++;
                while (i < t.Count && t[i].IsOp("("))
                {
                    int c = TSqlLexer.Close(t, i);
                    var vals = TSqlLexer.SplitCommas(t, i + 1, c);
                    for (int k = 0; k < vals.Count && k < cols.Count; k++)
                        if (cat.ColumnType(table, cols[k]).IsDate) Wrap(vals[k].From, vals[k].To);
                    i = c + 1;
                    if (i < t.Count && t[i].IsOp(",")) i++; else break;
                }
            }
        }
        if (t.Count > 3 && t[0].Is("UPDATE"))
        {
            int set = t.FindIndex(x => x.Is("SET"));
            if (set < 0) return;
            int end = set + 1, d = 0;
            for (; end < t.Count; end++)
            {
                if (t[end].IsOp("(")) d++; else if (t[end].IsOp(")")) d--;
                else if (d == 0 && (t[end].Is("FROM") || t[end].Is("WHERE") || t[end].Is("OUTPUT"))) break;
            }
            foreach (var (f, to) in TSqlLexer.SplitCommas(t, set + 1, end))
            {
                int eq = f; while (eq < to && !t[eq].IsOp("=")) eq++;
                if (eq > f && eq < to && ColType(t[eq - 1].Value).IsDate) Wrap(eq + 1, to);
            }
        }
    }

    void Wrap(int from, int to) { Add(before, from, Raw("tsql_dt("));  Add(closeBefore, to, Raw(")")); }

    TType ColType(string name) => cat.ColumnType(name, tables);

    bool IsDateCol(int i) => t[i].IsName && !(i + 1 < t.Count && (t[i + 1].IsOp("(") || t[i + 1].IsOp("."))) && ColType(t[i].Value).IsDate;
    bool IsValue(int i) => i < t.Count && (t[i].Kind is TokKind.Param or TokKind.String) && !(i + 1 < t.Count && (t[i + 1].IsOp("+") || t[i + 1].IsOp("(")));

    List<Tok> RewriteSpan(int from, int to)
    {
        var o = new List<Tok>();
        for (int i = from; i < to; i++)
        {
            if (closeBefore.TryGetValue(i, out var cb)) o.AddRange(cb);
            if (before.TryGetValue(i, out var bb)) o.AddRange(bb);
            var k = t[i];
            bool call = i + 1 < to && t[i + 1].IsOp("(");
            // schema prefixes and system objects
            if (k.IsName && k.Value.Equals("dbo", StringComparison.OrdinalIgnoreCase) && i + 1 < to && t[i + 1].IsOp(".")) { i++; continue; }
            if (k.Is("sys") && i + 2 < to && t[i + 1].IsOp(".") && t[i + 2].Is("database_files"))
            {
                // SQL Server lists the database's real files, with sizes in 8-KB pages. Here there
                // are always two rows: a data row whose size is SQLite's page count times page
                // size in 8192-byte units, and a log row fixed at size 128.
                o.Add(Raw("(SELECT 1 AS file_id, 'ROWS' AS type_desc, 'data' AS name, (SELECT page_count * page_size / 8192 FROM pragma_page_count(), pragma_page_size()) AS size " +
                          "UNION ALL SELECT 2, 'LOG', 'log', 128)"));
                if (!(i + 3 < to && (t[i + 3].Is("AS") || (t[i + 3].Kind == TokKind.Word && !IsKeyword(t[i + 3].Value))))) o.Add(Raw("database_files"));
                i += 2; continue;
            }
            // Table hints inside WITH (...) are dropped, so NOLOCK, UPDLOCK, HOLDLOCK and the rest
            // change nothing here. In SQL Server they set the table's locking and isolation for
            // the statement.
            if (k.Is("WITH") && i + 2 < to && t[i + 1].IsOp("(") && t[i + 2].Kind == TokKind.Word && Hints.Contains(t[i + 2].Value)) { i = TSqlLexer.Close(t, i + 1); continue; }
            if (k.Is("LIMIT")) throw new TSqlException(102, "Incorrect syntax near 'LIMIT'.");
            if (k.Is("SELECT")) { o.Add(k); i = SelectHead(i, to, o); continue; }
            // OFFSET is turned into SQLite's LIMIT/OFFSET whether or not the query has an ORDER
            // BY. SQL Server rejects OFFSET without one.
            if (k.Is("OFFSET") && i + 2 < to)
            {
                int r = i + 1; while (r < to && !(t[r].Is("ROWS") || t[r].Is("ROW"))) r++;
                var off = RewriteSpan(i + 1, r);
                int f = r + 1;
                if (f < to && t[f].Is("FETCH"))
                {
                    int r2 = f + 2; while (r2 < to && !(t[r2].Is("ROWS") || t[r2].Is("ROW"))) r2++;
                    o.Add(Raw("LIMIT")); o.AddRange(RewriteSpan(f + 2, r2)); o.Add(Raw("OFFSET")); o.AddRange(off);
                    i = r2 + 1; // ONLY
                }
                else { o.Add(Raw("LIMIT -1 OFFSET")); o.AddRange(off); i = r; }
                continue;
            }
            if (k.Is("COLLATE") && i + 1 < to)
            {
                // A collation becomes BINARY when its name contains _CS or BIN, and TSQLCI
                // otherwise. Collations that differ only in accent, kana or width sensitivity
                // therefore compare alike here, unlike in SQL Server.
                o.Add(k); o.Add(Raw(t[i + 1].Value.Contains("_CS", StringComparison.OrdinalIgnoreCase) || t[i + 1].Value.Contains("BIN", StringComparison.OrdinalIgnoreCase) ? "BINARY" : "TSQLCI"));
                i++; continue;
            }
            if (k.Is("CURRENT_TIMESTAMP")) { o.Add(Raw("tsql_getdate()")); continue; }
            if (k.Kind == TokKind.SysVar)
            {
                // @@ROWCOUNT becomes changes(), which counts only rows changed by the last INSERT,
                // UPDATE or DELETE. SQL Server also counts the rows a SELECT returns. @@ERROR is
                // always 0 and @@SPID always 51 here, whatever ran before.
                o.Add(Raw(k.Value.ToUpperInvariant() switch
                {
                    "@@IDENTITY" => "last_insert_rowid()", "@@ROWCOUNT" => "changes()", "@@VERSION" => "'Microsoft SQL Server 2022 (stand-in on SQLite)'",
                    "@@SPID" => "51", "@@ERROR" => "0", "@@TRANCOUNT" => vars.TryGetValue("@@TRANCOUNT", out var tc) ? Convert.ToString(tc) ?? "0" : "0",
                    "@@SERVERNAME" => "'localhost'", _ => "NULL"
                }));
                continue;
            }
            if (k.Kind == TokKind.Word && call)
            {
                int c = TSqlLexer.Close(t, i + 1);
                if (k.Is("CAST"))
                {
                    int a = c - 1; while (a > i && !(t[a].Is("AS"))) a--;
                    o.Add(Raw("tsql_convert('" + TSqlLexer.Join(t.GetRange(a + 1, c - a - 1)) + "',"));
                    o.AddRange(RewriteSpan(i + 2, a)); o.Add(Raw(")"));
                    i = c; continue;
                }
                if (k.Is("CONVERT") || k.Is("TRY_CONVERT"))
                {
                    var args = TSqlLexer.SplitCommas(t, i + 2, c);
                    o.Add(Raw("tsql_convert('" + TSqlLexer.Join(t.GetRange(args[0].From, args[0].To - args[0].From)) + "',"));
                    for (int a = 1; a < args.Count; a++) { if (a > 1) o.Add(Raw(",")); o.AddRange(RewriteSpan(args[a].From, args[a].To)); }
                    o.Add(Raw(")"));
                    i = c; continue;
                }
                if (DateFns.Contains(k.Value) || k.Is("YEAR") || k.Is("MONTH") || k.Is("DAY"))
                {
                    var args = TSqlLexer.SplitCommas(t, i + 2, c);
                    bool part = DateFns.Contains(k.Value);
                    o.Add(Raw((part ? "tsql_" + k.Value.ToLowerInvariant() : "tsql_datepart") + "('" + (part ? t[args[0].From].Value : k.Value).ToLowerInvariant() + "'"));
                    for (int a = part ? 1 : 0; a < args.Count; a++) { o.Add(Raw(",")); o.AddRange(RewriteSpan(args[a].From, args[a].To)); }
                    o.Add(Raw(")"));
                    i = c; continue;
                }
                if (Renames.TryGetValue(k.Value, out var rn)) { o.Add(Raw(rn)); continue; }
            }
            // string concatenation
            if (k.IsOp("+") && i > from && IsOperandEnd(t[i - 1]) && IsConcat(i)) { o.Add(Raw("||")); continue; }
            // date comparisons with string or parameter values
            if (IsDateCol(i) && i + 2 < to && !before.ContainsKey(i + 2))
            {
                if (t[i + 1].Kind == TokKind.Op && Cmp.Contains(t[i + 1].Value) && IsValue(i + 2))
                { o.Add(k); o.Add(t[i + 1]); o.Add(Raw("tsql_dt(")); o.Add(Lit(t[i + 2])); o.Add(Raw(")")); i += 2; continue; }
                if (t[i + 1].Is("BETWEEN") && i + 4 < to && IsValue(i + 2) && t[i + 3].Is("AND") && IsValue(i + 4))
                {
                    o.Add(k); o.Add(t[i + 1]); o.Add(Raw("tsql_dt(")); o.Add(Lit(t[i + 2])); o.Add(Raw(") AND tsql_dt(")); o.Add(Lit(t[i + 4])); o.Add(Raw(")"));
                    i += 4; continue;
                }
            }
            if (IsValue(i) && i + 2 < to && t[i + 1].Kind == TokKind.Op && Cmp.Contains(t[i + 1].Value) && IsDateCol(i + 2) && !(i > 0 && t[i - 1].IsOp(".")))
            { o.Add(Raw("tsql_dt(")); o.Add(Lit(k)); o.Add(Raw(")")); continue; }
            o.Add(Lit(k));
        }
        if (closeBefore.TryGetValue(to, out var ce)) o.AddRange(ce);
        if (before.TryGetValue(to, out var be)) o.AddRange(be);
        return o;
    }

    static Tok Lit(Tok k) => k.Kind == TokKind.String && k.National ? k with { National = false } : k;

    static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "WHERE", "GROUP", "ORDER", "HAVING", "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER", "ON", "UNION", "EXCEPT", "INTERSECT",
        "SET", "VALUES", "FROM", "SELECT", "AND", "OR", "NOT", "AS", "WITH", "INTO", "OPTION", "FOR", "END", "THEN", "ELSE", "WHEN", "IS", "IN",
        "LIKE", "BETWEEN", "ASC", "DESC", "BY", "CASE", "NULL", "EXISTS", "DISTINCT", "TOP", "OUTPUT", "LIMIT", "OFFSET", "FETCH", "ALL", "ANY", "SOME", "ESCAPE", "COLLATE"
    };
    public static bool IsKeyword(string w) => Keywords.Contains(w);

    /// <summary>After SELECT at i: drops TOP n (queued as LIMIT at the end of this query), returns the last index consumed.</summary>
    int SelectHead(int i, int to, List<Tok> o)
    {
        int j = i + 1;
        if (j < to && (t[j].Is("DISTINCT") || t[j].Is("ALL"))) { o.Add(t[j]); j++; }
        if (j < to && t[j].Is("TOP"))
        {
            List<Tok> n;
            int end;
            if (t[j + 1].IsOp("(")) { int c = TSqlLexer.Close(t, j + 1); n = RewriteSpan(j + 2, c); end = c + 1; }
            else { n = [Lit(t[j + 1])]; end = j + 2; }
            // PERCENT is skipped, so TOP 10 PERCENT keeps at most 10 rows here. SQL Server returns
            // ten percent of the rows instead.
            if (end < to && t[end].Is("PERCENT")) end++;
            // WITH TIES is dropped, so rows that tie with the last kept row in the ORDER BY are
            // cut off. SQL Server returns them as well.
            if (end + 1 < to && t[end].Is("WITH") && t[end + 1].Is("TIES")) end += 2;
            int d = 0, q = end;
            for (; q < to; q++)
            {
                if (t[q].IsOp("(")) d++;
                else if (t[q].IsOp(")")) { if (d == 0) break; d--; }
                else if (d == 0 && (t[q].Is("UNION") || t[q].Is("EXCEPT") || t[q].Is("INTERSECT") || t[q].IsOp(";"))) break;
            }
            if (q < to && !t[q].IsOp(")") && !t[q].IsOp(";"))
            {
                // TOP on the first query of a UNION: SQLite wants the LIMIT in a subquery
                o.Insert(o.Count - (j > i + 1 && (t[i + 1].Is("DISTINCT") || t[i + 1].Is("ALL")) ? 1 : 0), Raw("* FROM (SELECT"));
                Add(before, q, [Raw("LIMIT"), .. n, Raw(")")]);
            }
            else Add(before, q, [Raw("LIMIT"), .. n]);
            return end - 1;
        }
        return j - 1;
    }

    static bool IsOperandEnd(Tok p) => p.Kind is TokKind.String or TokKind.Number or TokKind.Param or TokKind.Quoted or TokKind.SysVar || p.IsOp(")") ||
                                       (p.Kind == TokKind.Word && (!IsKeyword(p.Value) || p.Is("END") || p.Is("NULL")));

    /// <summary>Whether the binary '+' at i concatenates strings (an operand is text and none is numeric).</summary>
    bool IsConcat(int i)
    {
        var (lf, lt) = PrimaryBack(i - 1);
        int rt = PrimaryForward(i + 1);
        if (rt <= i + 1) return false;
        var l = Infer(lf, lt + 1); var r = Infer(i + 1, rt);
        if (l.IsText && r.IsText) return true;
        if ((l.IsText && !r.Known) || (r.IsText && !l.Known)) return true;
        if (l.IsText && r.IsNumeric || r.IsText && l.IsNumeric) return false;
        return false;
    }

    (int From, int To) PrimaryBack(int e)
    {
        int s = e;
        if (t[e].IsOp(")"))
        {
            int d = 0;
            for (s = e; s >= 0; s--) { if (t[s].IsOp(")")) d++; else if (t[s].IsOp("(") && --d == 0) break; }
            if (s > 0 && t[s - 1].Kind == TokKind.Word && !IsKeyword(t[s - 1].Value)) s--;
        }
        else if (t[e].Is("END"))
        {
            int d = 0;
            for (s = e; s >= 0; s--) { if (t[s].Is("END")) d++; else if (t[s].Is("CASE") && --d == 0) break; }
        }
        while (s >= 2 && t[s - 1].IsOp(".") && t[s - 2].IsName) s -= 2;
        return (Math.Max(s, 0), e);
    }

    int PrimaryForward(int s)
    {
        int i = s;
        if (i >= t.Count) return i;
        if (t[i].IsOp("-") || t[i].IsOp("+")) i++;
        if (i >= t.Count) return i;
        if (t[i].IsOp("(")) return TSqlLexer.Close(t, i) + 1;
        if (t[i].Is("CASE"))
        {
            int d = 0;
            for (; i < t.Count; i++) { if (t[i].Is("CASE")) d++; else if (t[i].Is("END") && --d == 0) return i + 1; }
            return i;
        }
        while (i + 2 < t.Count && t[i].IsName && t[i + 1].IsOp(".")) i += 2;
        if (i + 1 < t.Count && t[i].Kind == TokKind.Word && t[i + 1].IsOp("(")) return TSqlLexer.Close(t, i + 1) + 1;
        return i + 1;
    }

    // ---------------------------------------------------------------- select list and types

    /// <summary>Index of the SELECT keyword of the statement's main query (after CTEs), or -1.</summary>
    public int MainSelect()
    {
        int i = 0;
        if (t.Count > 0 && t[0].Is("WITH"))
        {
            i = 1;
            while (i < t.Count)
            {
                while (i < t.Count && !t[i].Is("AS")) { if (t[i].IsOp("(")) i = TSqlLexer.Close(t, i); i++; }
                i++;
                if (i < t.Count && t[i].IsOp("(")) i = TSqlLexer.Close(t, i) + 1;
                if (i < t.Count && t[i].IsOp(",")) { i++; continue; }
                break;
            }
        }
        return i < t.Count && t[i].Is("SELECT") ? i : -1;
    }

    /// <summary>Select-list items after the SELECT at s (or the OUTPUT at s).</summary>
    public List<SelectItem> Items(int s)
    {
        int j = s + 1;
        if (j < t.Count && (t[j].Is("DISTINCT") || t[j].Is("ALL"))) j++;
        if (j < t.Count && t[j].Is("TOP"))
        {
            j = t[j + 1].IsOp("(") ? TSqlLexer.Close(t, j + 1) + 1 : j + 2;
            if (j < t.Count && t[j].Is("PERCENT")) j++;
            if (j + 1 < t.Count && t[j].Is("WITH") && t[j + 1].Is("TIES")) j += 2;
        }
        int end = j, d = 0, cd = 0;
        for (; end < t.Count; end++)
        {
            if (t[end].IsOp("(")) d++; else if (t[end].IsOp(")")) { if (d == 0) break; d--; }
            else if (d == 0 && t[end].Is("CASE")) cd++;
            else if (d == 0 && t[end].Is("END") && cd > 0) cd--;
            else if (d == 0 && cd == 0 && (t[end].IsOp(";") || (t[end].Kind == TokKind.Word && (ClauseEnd.Contains(t[end].Value) || t[end].Is("VALUES") || t[end].Is("WHERE"))))) break;
        }
        var res = new List<SelectItem>();
        foreach (var (f, to) in TSqlLexer.SplitCommas(t, j, end))
        {
            if (to - f == 1 && t[f].IsOp("*") || to - f >= 3 && t[to - 1].IsOp("*") && t[to - 2].IsOp(".")) { res.Add(new(f, to, null, true, false)); continue; }
            if (to - f >= 3 && (t[f].IsName || t[f].Kind == TokKind.Param) && t[f + 1].IsOp("=")) { res.Add(new(f + 2, to, t[f].Value, false, t[f].Kind == TokKind.Param)); continue; }
            if (to - f >= 3 && t[to - 2].Is("AS")) { res.Add(new(f, to - 2, t[to - 1].Value, false, false)); continue; }
            if (to - f >= 2 && (t[to - 1].Kind == TokKind.Quoted || t[to - 1].Kind == TokKind.Word && !IsKeyword(t[to - 1].Value)) && !t[to - 2].IsOp(".") && IsOperandEnd(t[to - 2]))
            { res.Add(new(f, to - 1, t[to - 1].Value, false, false)); continue; }
            res.Add(new(f, to, null, false, false));
        }
        return res;
    }

    /// <summary>Name SQL Server gives an item: alias, column name for a column reference, else empty.</summary>
    public string ItemName(SelectItem it)
    {
        if (it.Alias != null) return it.Alias;
        int e = it.To - 1;
        bool column = t[e].IsName && (e == it.From || (t[e - 1].IsOp(".") && Enumerable.Range(it.From, e - it.From).All(k => t[k].IsName || t[k].IsOp("."))));
        return column ? t[e].Value : "";
    }

    public TType InferItem(SelectItem it) => Infer(it.From, it.To);

    /// <summary>SQL Server type of the expression t[from..to).</summary>
    public TType Infer(int from, int to)
    {
        if (from >= to || ++inferDepth > 40) { inferDepth = Math.Max(0, inferDepth - 1); return TType.Unknown; }
        try { return InferCore(from, to); } finally { inferDepth--; }
    }

    TType InferCore(int from, int to)
    {
        while (t[from].IsOp("(") && TSqlLexer.Close(t, from) == to - 1)
        {
            if (t[from + 1].Is("SELECT"))
            {
                var its = Items(from + 1);
                return its.Count > 0 ? InferItem(its[0]) : TType.Unknown;
            }
            from++; to--;
        }
        // binary operators at depth 0
        var operands = new List<(int, int)>();
        var ops = new List<string>();
        int d = 0, cd = 0, s = from;
        for (int i = from; i < to; i++)
        {
            var k = t[i];
            if (k.IsOp("(")) d++; else if (k.IsOp(")")) d--;
            else if (d == 0 && k.Is("CASE")) cd++;
            else if (d == 0 && k.Is("END")) cd--;
            else if (d == 0 && cd == 0 && i > s && k.Kind == TokKind.Op && k.Value is "+" or "-" or "*" or "/" or "%" or "||" && IsOperandEnd(t[i - 1]))
            { operands.Add((s, i)); ops.Add(k.Value); s = i + 1; }
            else if (d == 0 && cd == 0 && (k.Kind == TokKind.Op && Cmp.Contains(k.Value) || k.Is("AND") || k.Is("OR") || k.Is("LIKE") || k.Is("IS") || k.Is("IN") || k.Is("BETWEEN")))
                return TType.Unknown;
        }
        if (ops.Count > 0)
        {
            operands.Add((s, to));
            var types = operands.Select(o => Infer(o.Item1, o.Item2)).ToList();
            if (ops.Contains("||") || ops.All(o => o == "+") && types.Any(x => x.IsText) && !types.Any(x => x.IsNumeric && !x.IsText)) return TType.Str;
            TType r = TType.Unknown;
            foreach (var x in types) r = TType.Max(r, x.IsText ? TType.Unknown : x);
            if (r.Known && r.Type is SqlType.Bit or SqlType.TinyInt or SqlType.SmallInt) r = TType.Int;
            // SQL Server derives the precision and scale of a decimal quotient from both operands'
            // precision and scale. Here it is always precision 38, with a scale that is the larger
            // of 6 and the widest operand scale.
            if (r.Known && r.Type == SqlType.Decimal && ops.Contains("/")) r = TType.Dec(38, Math.Max(6, (int)r.S));
            return r;
        }
        var f = t[from];
        if (f.IsOp("-") || f.IsOp("+")) return Infer(from + 1, to);
        if (f.Is("CASE"))
        {
            TType r = TType.Unknown; d = 0; cd = 0;
            int st = -1;
            for (int i = from + 1; i < to; i++)
            {
                var k = t[i];
                if (k.IsOp("(")) d++; else if (k.IsOp(")")) d--;
                else if (d == 0 && k.Is("CASE")) cd++;
                else if (d == 0 && k.Is("END") && cd > 0) cd--;
                else if (d == 0 && cd == 0 && (k.Is("THEN") || k.Is("ELSE"))) { if (st >= 0) r = TType.Max(r, Infer(st, i)); st = i + 1; }
                else if (d == 0 && cd == 0 && (k.Is("WHEN") || k.Is("END"))) { if (st >= 0) r = TType.Max(r, Infer(st, i)); st = -1; }
            }
            return r;
        }
        if (to - from == 1)
        {
            switch (f.Kind)
            {
                case TokKind.Number:
                    if (f.Value.Contains('e') || f.Value.Contains('E')) return TType.Float;
                    if (f.Value.Contains('.')) { int sc = f.Value.Length - f.Value.IndexOf('.') - 1; return TType.Dec(Math.Max(f.Value.Length - 1, sc), sc); }
                    return long.TryParse(f.Value, out var l) && l > int.MaxValue ? TType.Dec(f.Value.Length, 0) : TType.Int;
                case TokKind.String: return TType.Str;
                case TokKind.Param: return vars.TryGetValue(f.Value, out var v) ? TType.Of(v) : TType.Unknown;
                case TokKind.SysVar: return f.Value.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase) ? TType.Dec(38, 0) : f.Value.Equals("@@VERSION", StringComparison.OrdinalIgnoreCase) || f.Value.Equals("@@SERVERNAME", StringComparison.OrdinalIgnoreCase) ? TType.Str : TType.Int;
            }
            if (f.Is("NULL")) return TType.Unknown;
            if (f.Is("CURRENT_TIMESTAMP")) return TType.DateTime;
        }
        if (f.IsName && to - from >= 3 && t[to - 2].IsOp(".") && Enumerable.Range(from, to - from).All(k => t[k].IsName || t[k].IsOp(".")))
            return ColumnOrAlias(t[to - 1].Value, t[to - 3].Value);
        if (f.IsName && to - from == 1) return ColumnOrAlias(f.Value, null);
        if (f.Kind == TokKind.Word && from + 1 < to && t[from + 1].IsOp("(") && TSqlLexer.Close(t, from + 1) == to - 1)
            return Function(f.Value.ToUpperInvariant(), from + 2, to - 1);
        return TType.Unknown;
    }

    TType ColumnOrAlias(string col, string? qualifier)
    {
        if (qualifier != null && cat.HasTable(qualifier)) { var q = cat.ColumnType(qualifier, col); if (q.Known) return q; }
        if (qualifier != null)
        {
            // alias of a table: "FROM table alias" / "table AS alias"
            for (int i = 1; i < t.Count; i++)
                if (t[i].IsName && t[i].Value.Equals(qualifier, StringComparison.OrdinalIgnoreCase))
                {
                    int p = t[i - 1].Is("AS") ? i - 2 : i - 1;
                    if (p >= 0 && t[p].IsName && cat.HasTable(t[p].Value)) { var q = cat.ColumnType(t[p].Value, col); if (q.Known) return q; }
                }
        }
        var ty = ColType(col);
        if (ty.Known) return ty;
        // column of a derived table or CTE: the expression aliased with that name
        for (int i = 1; i + 1 < t.Count; i++)
            if (t[i].Is("AS") && t[i + 1].Value.Equals(col, StringComparison.OrdinalIgnoreCase) && t[i + 1].Kind is TokKind.Word or TokKind.Quoted or TokKind.String)
            {
                int d = 0, s = i - 1, cd = 0;
                for (; s >= 0; s--)
                {
                    if (t[s].IsOp(")")) d++;
                    else if (t[s].IsOp("(")) { if (d == 0) break; d--; }
                    else if (d == 0 && t[s].Is("END")) cd++;
                    else if (d == 0 && t[s].Is("CASE") && cd > 0) cd--;
                    else if (d == 0 && cd == 0 && (t[s].IsOp(",") || t[s].Is("SELECT") || t[s].Is("DISTINCT"))) break;
                }
                if (s + 1 < i) return Infer(s + 1, i);
            }
        return TType.Unknown;
    }

    TType Function(string name, int from, int to)
    {
        var args = TSqlLexer.SplitCommas(t, from, to);
        TType Arg(int n) => n < args.Count ? Infer(args[n].From, args[n].To) : TType.Unknown;
        switch (name)
        {
            case "COUNT": return TType.Int;
            case "COUNT_BIG": case "ROW_NUMBER": case "RANK": case "DENSE_RANK": return TType.BigInt;
            case "SUM":
            case "AVG":
            {
                int a0 = args.Count > 0 && t[args[0].From].Is("DISTINCT") ? args[0].From + 1 : args.Count > 0 ? args[0].From : from;
                var a = args.Count > 0 ? Infer(a0, args[0].To) : TType.Unknown;
                if (!a.Known) return a;
                return a.Type switch
                {
                    SqlType.Decimal => TType.Dec(38, name == "AVG" ? Math.Max(6, (int)a.S) : a.S),
                    SqlType.Bit or SqlType.TinyInt or SqlType.SmallInt => TType.Int,
                    _ => a
                };
            }
            case "MIN": case "MAX": case "ABS": case "CEILING": case "FLOOR": case "ROUND": case "ISNULL":
            {
                var a = Arg(0);
                return a.Known || name != "ISNULL" ? a : Arg(1);
            }
            case "COALESCE": case "IIF": case "NULLIF":
            {
                TType r = TType.Unknown;
                for (int i = name == "IIF" ? 1 : 0; i < args.Count; i++) r = TType.Max(r, Arg(i));
                return r;
            }
            case "CAST": case "TRY_CAST":
            {
                int a = to - 1; while (a > from && !t[a].Is("AS")) a--;
                return TType.Parse(TSqlLexer.Join(t.GetRange(a + 1, to - a - 1)));
            }
            case "CONVERT": case "TRY_CONVERT": return TType.Parse(TSqlLexer.Join(t.GetRange(args[0].From, args[0].To - args[0].From)));
            // EOMONTH is typed like GETDATE here, while SQL Server gives its result the date type.
            case "GETDATE": case "SYSDATETIME": case "GETUTCDATE": case "SYSUTCDATETIME": case "EOMONTH": return TType.DateTime;
            case "DATEADD": { var a = Arg(2); return a.IsDate ? a : TType.DateTime; }
            case "DATEPART": case "YEAR": case "MONTH": case "DAY": case "DATEDIFF": case "LEN": case "CHARINDEX": case "ISNUMERIC": case "ISDATE": case "DATALENGTH": case "PATINDEX": case "SIGN": return TType.Int;
            case "SCOPE_IDENTITY": case "IDENT_CURRENT": return TType.Dec(38, 0);
            case "NEWID": return new TType(SqlType.UniqueIdentifier);
            // POWER is always typed as float here. SQL Server gives its result the type of its
            // first argument, so POWER(2, 3) is an int.
            case "POWER": case "SQRT": case "EXP": case "LOG": case "RAND": case "PI": return TType.Float;
            case "SUBSTRING": case "LEFT": case "RIGHT": case "UPPER": case "LOWER": case "LTRIM": case "RTRIM": case "TRIM": case "REPLACE": case "STR": case "FORMAT":
            case "CONCAT": case "SPACE": case "REPLICATE": case "REVERSE": case "STUFF": case "DATENAME": case "DB_NAME": case "USER_NAME": case "SUSER_SNAME": case "CHAR": case "NCHAR":
                return TType.Str;
            case "EXISTS": return TType.Unknown;
        }
        return TType.Unknown;
    }
}
