// Stand-in for SQL Server (not available on this machine): tokenizer of the T-SQL engine that
// runs the site's SQL on SQLite. See Engine.cs and README.md.
using System.Text;

namespace SqlServerStandIn;

public enum TokKind { Word, Quoted, String, Number, Param, SysVar, Op }

/// <summary>One T-SQL token. Value: identifier without brackets, string literal unescaped.</summary>
public sealed record Tok(TokKind Kind, string Value, bool National = false)
{
    public bool Is(string word) => Kind == TokKind.Word && Value.Equals(word, StringComparison.OrdinalIgnoreCase);
    public bool IsOp(string op) => Kind == TokKind.Op && Value == op;
    public bool IsName => Kind is TokKind.Word or TokKind.Quoted;
    public string Sql => Kind switch
    {
        TokKind.Quoted => "\"" + Value.Replace("\"", "\"\"") + "\"",
        TokKind.String => "'" + Value.Replace("'", "''") + "'",
        _ => Value
    };
    public override string ToString() => Sql;
}

public static class TSqlLexer
{
    public static List<Tok> Lex(string sql)
    {
        var list = new List<Tok>();
        int i = 0, n = sql.Length;
        while (i < n)
        {
            char c = sql[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && sql[i + 1] == '-') { while (i < n && sql[i] != '\n') i++; continue; }
            // Nested block comments are tracked by depth, as in SQL Server. In this stub, though,
            // a block comment that is never closed quietly swallows the rest of the batch, whereas
            // SQL Server rejects the batch with error 113 (missing end comment mark).
            if (c == '/' && i + 1 < n && sql[i + 1] == '*')
            {
                int depth = 0;
                do
                {
                    if (i + 1 < n && sql[i] == '/' && sql[i + 1] == '*') { depth++; i += 2; }
                    else if (i + 1 < n && sql[i] == '*' && sql[i + 1] == '/') { depth--; i += 2; }
                    else i++;
                } while (i < n && depth > 0);
                continue;
            }
            if ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\'') { i++; list.Add(new Tok(TokKind.String, ReadQuoted(sql, ref i, '\'', '\''), true)); continue; }
            if (c == '\'') { list.Add(new Tok(TokKind.String, ReadQuoted(sql, ref i, '\'', '\''))); continue; }
            if (c == '[') { list.Add(new Tok(TokKind.Quoted, ReadQuoted(sql, ref i, '[', ']'))); continue; }
            if (c == '"') { list.Add(new Tok(TokKind.Quoted, ReadQuoted(sql, ref i, '"', '"'))); continue; }
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
            {
                int s = i;
                while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n && (char.IsDigit(sql[i + 1]) || sql[i + 1] is '-' or '+'))
                { i += 2; while (i < n && char.IsDigit(sql[i])) i++; }
                list.Add(new Tok(TokKind.Number, sql[s..i]));
                continue;
            }
            if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
            {
                int s = i; i++;
                if (c == '@' && i < n && sql[i] == '@') i++;
                while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '$' or '#' or '@')) i++;
                string w = sql[s..i];
                list.Add(new Tok(w.StartsWith("@@") ? TokKind.SysVar : w.StartsWith('@') ? TokKind.Param : TokKind.Word, w));
                continue;
            }
            string two = i + 1 < n ? sql.Substring(i, 2) : "";
            if (two is "<>" or "<=" or ">=" or "!=" or "!<" or "!>" or "||" or "+=" or "-=" or "*=" or "/=")
            { list.Add(new Tok(TokKind.Op, two)); i += 2; continue; }
            list.Add(new Tok(TokKind.Op, c.ToString())); i++;
        }
        return list;
    }

    static string ReadQuoted(string sql, ref int i, char open, char close)
    {
        var sb = new StringBuilder();
        i++;
        while (i < sql.Length)
        {
            if (sql[i] == close)
            {
                if (i + 1 < sql.Length && sql[i + 1] == close) { sb.Append(close); i += 2; continue; }
                i++; return sb.ToString();
            }
            sb.Append(sql[i++]);
        }
        throw new TSqlException(105, "Unclosed quotation mark after the character string '" + sb + "'.");
    }

    /// <summary>Index of the parenthesis matching the one at <paramref name="open"/>.</summary>
    public static int Close(List<Tok> t, int open)
    {
        int d = 0;
        for (int i = open; i < t.Count; i++)
        {
            if (t[i].IsOp("(")) d++;
            else if (t[i].IsOp(")") && --d == 0) return i;
        }
        throw new TSqlException(102, "Incorrect syntax near ')'.");
    }

    /// <summary>Splits t[from..to) on commas at depth 0.</summary>
    public static List<(int From, int To)> SplitCommas(List<Tok> t, int from, int to)
    {
        var res = new List<(int, int)>();
        int d = 0, s = from, caseDepth = 0;
        for (int i = from; i < to; i++)
        {
            if (t[i].IsOp("(")) d++;
            else if (t[i].IsOp(")")) d--;
            else if (t[i].Is("CASE")) caseDepth++;
            else if (t[i].Is("END") && caseDepth > 0) caseDepth--;
            else if (d == 0 && t[i].IsOp(",")) { res.Add((s, i)); s = i + 1; }
        }
        if (to > s) res.Add((s, to));
        return res;
    }

    public static string Join(IEnumerable<Tok> toks)
    {
        var sb = new StringBuilder();
        Tok? prev = null;
        foreach (var t in toks)
        {
            if (prev != null && !(t.IsOp(".") || prev.IsOp(".") || t.IsOp(",") || t.IsOp(")") || prev.IsOp("("))) sb.Append(' ');
            sb.Append(t.Sql); prev = t;
        }
        return sb.ToString();
    }
}

/// <summary>An error reported to the client with a SQL Server error number.</summary>
public sealed class TSqlException(int number, string message) : Exception(message)
{
    public int Number { get; } = number;
}
