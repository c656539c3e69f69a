// Stand-in for SQL Server (not available on this machine): splits a T-SQL batch into statements
// (IF ... ELSE, BEGIN ... END blocks, statements without semicolons) for the T-SQL engine.
namespace SqlServerStandIn;

/// <summary>
/// Groups a token list into statement nodes. An IF node holds its condition tokens, a then-branch
/// and an optional ELSE. BEGIN...END and BEGIN TRY...END TRY become blocks. Any other statement
/// ends at a semicolon, at an END outside a CASE, or at the next word that starts a statement.
/// BEGIN, COMMIT, ROLLBACK and SAVE TRAN stay simple statements. CREATE or ALTER of a trigger,
/// procedure, function or view keeps the whole list as one statement.
/// </summary>
public abstract record StmtNode;
public sealed record SimpleStmt(List<Tok> Toks) : StmtNode;
public sealed record IfStmt(List<Tok> Cond, StmtNode Then, StmtNode? Else) : StmtNode;
public sealed record BlockStmt(List<StmtNode> Body) : StmtNode;

public static class TSqlParser
{
    static readonly HashSet<string> Starts = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "IF", "ELSE", "BEGIN", "END", "DECLARE", "SET", "CREATE", "ALTER", "DROP",
        "TRUNCATE", "EXEC", "EXECUTE", "PRINT", "RETURN", "MERGE", "COMMIT", "ROLLBACK", "SAVE", "USE", "GO", "WHILE", "RAISERROR", "THROW", "WITH", "DISABLE", "ENABLE"
    };

    /// <summary>Splits a script on lines holding only GO.</summary>
    public static List<string> SplitGo(string script) =>
        System.Text.RegularExpressions.Regex.Split(script, @"^\s*GO\s*(?:\d+\s*)?;?\s*$", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            .Where(s => s.Trim().Length > 0).ToList();

    public static List<StmtNode> Parse(List<Tok> t)
    {
        var res = new List<StmtNode>();
        int i = 0;
        // Module definitions take the whole batch, as on SQL Server.
        int k = t.Count > 0 && t[0].Is("CREATE") ? 1 : t.Count > 1 && t[0].Is("ALTER") ? 1 : -1;
        if (k > 0 && k < t.Count && t[k].Is("OR")) k += 2;
        if (k > 0 && k < t.Count && (t[k].Is("TRIGGER") || t[k].Is("PROCEDURE") || t[k].Is("PROC") || t[k].Is("FUNCTION") || t[k].Is("VIEW")))
            return [new SimpleStmt(t)];
        while (i < t.Count)
        {
            if (t[i].IsOp(";")) { i++; continue; }
            res.Add(ParseOne(t, ref i));
        }
        return res;
    }

    static StmtNode ParseOne(List<Tok> t, ref int i)
    {
        while (i < t.Count && t[i].IsOp(";")) i++;
        if (i >= t.Count) return new BlockStmt([]);
        var first = t[i];
        if (first.Is("IF"))
        {
            int s = ++i, depth = 0;
            while (i < t.Count && !(depth == 0 && t[i].Kind == TokKind.Word && Starts.Contains(t[i].Value) && !t[i].Is("WITH")))
            {
                if (t[i].IsOp("(")) depth++; else if (t[i].IsOp(")")) depth--;
                i++;
            }
            var cond = t.GetRange(s, i - s);
            var then = ParseOne(t, ref i);
            while (i < t.Count && t[i].IsOp(";")) i++;
            StmtNode? els = null;
            if (i < t.Count && t[i].Is("ELSE")) { i++; els = ParseOne(t, ref i); }
            return new IfStmt(cond, then, els);
        }
        if (first.Is("BEGIN") && !(i + 1 < t.Count && (t[i + 1].Is("TRAN") || t[i + 1].Is("TRANSACTION") || t[i + 1].Is("DISTRIBUTED"))))
        {
            i++;
            if (i < t.Count && t[i].Is("TRY")) i++;
            var body = new List<StmtNode>();
            while (i < t.Count && !t[i].Is("END"))
            {
                if (t[i].IsOp(";")) { i++; continue; }
                body.Add(ParseOne(t, ref i));
            }
            i++; // END
            if (i < t.Count && t[i].Is("TRY")) i++;
            return new BlockStmt(body);
        }
        return new SimpleStmt(Simple(t, ref i));
    }

    static List<Tok> Simple(List<Tok> t, ref int i)
    {
        int s = i;
        string kind = t[i].Value.ToUpperInvariant();
        bool sawSet = false, sawMain = kind != "WITH", sawSelect = false;
        int depth = 0, caseDepth = 0;
        if (kind is "BEGIN" or "COMMIT" or "ROLLBACK" or "SAVE")
        {
            i++;
            if (i < t.Count && (t[i].Is("TRAN") || t[i].Is("TRANSACTION") || t[i].Is("WORK") || t[i].Is("DISTRIBUTED"))) i++;
            if (i < t.Count && t[i].Is("TRANSACTION")) i++;
            if (i < t.Count && (t[i].Kind == TokKind.Param || (t[i].Kind == TokKind.Word && !Starts.Contains(t[i].Value)))) i++;
            return t.GetRange(s, i - s);
        }
        i++;
        for (; i < t.Count; i++)
        {
            var k = t[i];
            if (k.IsOp("(")) { depth++; continue; }
            if (k.IsOp(")")) { depth--; continue; }
            if (depth > 0) continue;
            if (k.IsOp(";")) break;
            if (k.Kind != TokKind.Word) continue;
            if (k.Is("CASE")) { caseDepth++; continue; }
            if (k.Is("END")) { if (caseDepth > 0) { caseDepth--; continue; } break; }
            if (caseDepth > 0 || !Starts.Contains(k.Value)) continue;
            var prev = t[i - 1];
            string w = k.Value.ToUpperInvariant();
            if (kind is "CREATE" or "ALTER" && w is not ("IF" or "BEGIN" or "DECLARE" or "PRINT" or "GO" or "CREATE" or "ALTER" or "USE" or "EXEC" or "EXECUTE")) continue;
            if (prev.Is("ON") || prev.Is("FOR") || prev.Is("AFTER") || prev.Is("OF")) continue;
            if (w == "WITH") { if (i + 2 < t.Count && t[i + 1].IsName && (t[i + 2].Is("AS") || t[i + 2].IsOp("("))) break; continue; }
            if (w == "SELECT")
            {
                if (prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT")) continue;
                if (kind == "INSERT" && !sawSelect) { sawSelect = true; continue; }
                if (!sawMain) { sawMain = true; continue; }
                break;
            }
            if (w == "SET" && kind == "UPDATE" && !sawSet) { sawSet = true; continue; }
            if (w is "INSERT" or "UPDATE" or "DELETE" or "MERGE" && !sawMain) { sawMain = true; if (w == "UPDATE") kind = "UPDATE"; if (w == "INSERT") kind = "INSERT"; continue; }
            if (w == "ELSE" && caseDepth > 0) continue;
            break;
        }
        var res = t.GetRange(s, i - s);
        return res;
    }
}
