// Stand-in for SQL Server (not available on this machine): T-SQL functions, collation and LIKE
// registered on each SQLite connection of the T-SQL engine.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// Registers a case-insensitive collation, LIKE, a SUM aggregate and T-SQL-style scalar functions
/// (tsql_*) on a SQLite connection, so that SQL run on it can call them by name. Shared helpers
/// convert values to text (Str), read dates (Date, where numbers count days from 1900-01-01) and
/// write them in one fixed format (Fmt). Failures are thrown as exceptions built by Fail, whose
/// message carries the error number in double brackets. LIKE patterns are compiled to regexes once
/// and cached per pattern and escape character in a concurrent dictionary shared by all
/// connections.
/// </summary>
public static class TSqlFunctions
{
    static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    static readonly ConcurrentDictionary<(string, char?), Regex> LikeCache = new();

    /// <summary>An error raised inside a function; the engine turns "[[n]]" back into the error number.</summary>
    public static Exception Fail(int n, string msg) => new TSqlException(n, $"[[{n}]]{msg}");

    /// <summary>Collation CI_AS: case-insensitive, accent-sensitive, trailing spaces ignored.</summary>
    public static int Compare(string? a, string? b) =>
        string.Compare((a ?? "").TrimEnd(' '), (b ?? "").TrimEnd(' '), CultureInfo.InvariantCulture, CompareOptions.IgnoreCase | CompareOptions.IgnoreWidth | CompareOptions.IgnoreKanaType);

    static object? N(object? o) => o is DBNull ? null : o;
    static object? A(object?[] a, int i) => i < a.Length ? N(a[i]) : null;

    public static void Register(SqliteConnection c)
    {
        c.CreateCollation("TSQLCI", Compare);
        c.CreateFunction("like", (string? p, string? v) => Like(p, v, null), true);
        c.CreateFunction("like", (string? p, string? v, string? e) => Like(p, v, string.IsNullOrEmpty(e) ? null : e[0]), true);
        c.CreateFunction("upper", (string? s) => s?.ToUpperInvariant(), true);
        c.CreateFunction("lower", (string? s) => s?.ToLowerInvariant(), true);
        // Unlike SQL Server, an integer total beyond the long range comes back as a double instead
        // of raising an arithmetic overflow error.
        c.CreateAggregate("sum", (Kind: 0, Sum: 0m), ((int Kind, decimal Sum) acc, object? v) =>
        {
            v = N(v);
            if (v == null) return acc;
            int k = v is long ? 1 : 2;
            return (Math.Max(acc.Kind, k), acc.Sum + TSqlValues.ToDecimal(v is byte[] ? 0L : v));
        }, acc => acc.Kind == 0 ? null : acc.Kind == 1 && acc.Sum is >= long.MinValue and <= long.MaxValue ? (object)(long)acc.Sum : (double)acc.Sum, true);
        c.CreateFunction("tsql_convert", (object?[] a) => Convert(System.Convert.ToString(a[0])!, A(a, 1), A(a, 2) is { } st ? (int?)TSqlValues.ToLong(st) : null));
        c.CreateFunction("tsql_dt", (object? v) => TSqlValues.NormDate(N(v)), true);
        c.CreateFunction("tsql_getdate", () => DateTime.Now.ToString(TSqlValues.DateFormat, CultureInfo.InvariantCulture));
        c.CreateFunction("tsql_getutcdate", () => DateTime.UtcNow.ToString(TSqlValues.DateFormat, CultureInfo.InvariantCulture));
        c.CreateFunction("tsql_datepart", (string part, object? v) => Date(N(v)) is { } d ? DatePart(part, d) : (object?)null, true);
        c.CreateFunction("tsql_datename", (string part, object? v) => Date(N(v)) is { } d ? part.ToLowerInvariant() switch
        {
            "month" or "mm" or "m" => Fr.DateTimeFormat.GetMonthName(d.Month), "weekday" or "dw" => Fr.DateTimeFormat.GetDayName(d.DayOfWeek),
            var p => DatePart(p, d).ToString(CultureInfo.InvariantCulture)
        } : null, true);
        c.CreateFunction("tsql_dateadd", (string part, object? n, object? v) => Date(N(v)) is { } d && N(n) != null ? Fmt(DateAdd(part, TSqlValues.ToDouble(n!), d)) : null, true);
        c.CreateFunction("tsql_datediff", (string part, object? a, object? b) => Date(N(a)) is { } x && Date(N(b)) is { } y ? DateDiff(part, x, y) : (object?)null, true);
        c.CreateFunction("tsql_eomonth", (object? v) => Date(N(v)) is { } d ? Fmt(new DateTime(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month))) : null, true);
        c.CreateFunction("tsql_isdate", (object? v) => N(v) is string s && TSqlValues.TryParseDate(s, out _) ? 1L : 0L, true);
        c.CreateFunction("tsql_isnumeric", (object? v) => N(v) switch
        {
            null => 0L, long or double => 1L,
            string s => s.Trim().Length > 0 && double.TryParse(s.Trim(), NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowCurrencySymbol, CultureInfo.InvariantCulture, out _) ? 1L : 0L,
            _ => 0L
        }, true);
        c.CreateFunction("tsql_len", (object? v) => N(v) is { } x ? (long?)Str(x).TrimEnd(' ').Length : null, true);
        c.CreateFunction("tsql_left", (object? v, long n) => N(v) is { } x ? Str(x)[..(int)Math.Clamp(n, 0, Str(x).Length)] : null, true);
        c.CreateFunction("tsql_right", (object? v, long n) => N(v) is { } x ? Str(x)[^(int)Math.Clamp(n, 0, Str(x).Length)..] : null, true);
        c.CreateFunction("tsql_charindex", (object?[] a) =>
        {
            if (A(a, 0) is not { } f || A(a, 1) is not { } s) return (long?)null;
            int start = A(a, 2) is { } st ? (int)Math.Max(1, TSqlValues.ToLong(st)) - 1 : 0;
            string str = Str(s);
            return start > str.Length ? 0 : str.IndexOf(Str(f), start, StringComparison.OrdinalIgnoreCase) + 1;
        }, true);
        c.CreateFunction("tsql_str", (object?[] a) =>
        {
            if (A(a, 0) is not { } v) return null;
            int len = A(a, 1) is { } l ? (int)TSqlValues.ToLong(l) : 10, dec = A(a, 2) is { } d ? (int)TSqlValues.ToLong(d) : 0;
            string s = Math.Round(TSqlValues.ToDecimal(v), dec, MidpointRounding.AwayFromZero).ToString("F" + dec, CultureInfo.InvariantCulture);
            return s.Length > len ? new string('*', len) : s.PadLeft(len);
        }, true);
        c.CreateFunction("tsql_format", (object?[] a) =>
        {
            if (A(a, 0) is not { } v || A(a, 1) is not string f) return null;
            var cul = A(a, 2) is string cn ? CultureInfo.GetCultureInfo(cn) : Fr;
            return v switch
            {
                string s when TSqlValues.TryParseDate(s, out var d) => d.ToString(f, cul),
                long l => l.ToString(f, cul),
                double db => ((decimal)db).ToString(f, cul),
                _ => Str(v)
            };
        }, true);
        c.CreateFunction("tsql_newid", () => Guid.NewGuid().ToString().ToUpperInvariant());
        c.CreateFunction("tsql_space", (long n) => new string(' ', (int)Math.Max(0, n)), true);
        c.CreateFunction("tsql_replicate", (object? s, long n) => N(s) is { } x ? string.Concat(Enumerable.Repeat(Str(x), (int)Math.Max(0, n))) : null, true);
        c.CreateFunction("tsql_reverse", (object? s) => N(s) is { } x ? new string(Str(x).Reverse().ToArray()) : null, true);
        c.CreateFunction("tsql_concat", (object?[] a) => string.Concat(a.Select(x => N(x) is { } v ? Str(v) : "")), true);
        c.CreateFunction("tsql_ceiling", (object? v) => N(v) switch { long l => l, double d => Math.Ceiling(d), string s => Math.Ceiling(TSqlValues.ToDouble(s)), _ => (object?)null }, true);
        c.CreateFunction("tsql_floor", (object? v) => N(v) switch { long l => l, double d => Math.Floor(d), string s => Math.Floor(TSqlValues.ToDouble(s)), _ => (object?)null }, true);
        c.CreateFunction("tsql_round", (object?[] a) =>
        {
            if (A(a, 0) is not { } v) return null;
            int n = A(a, 1) is { } nn ? (int)TSqlValues.ToLong(nn) : 0;
            bool trunc = A(a, 2) is { } f && TSqlValues.ToLong(f) != 0;
            decimal d = TSqlValues.ToDecimal(v is string ? TSqlValues.ToDouble(v) : v), p = (decimal)Math.Pow(10, Math.Abs(n));
            decimal r = n >= 0 ? (trunc ? Math.Truncate(d * p) / p : Math.Round(d, Math.Min(n, 28), MidpointRounding.AwayFromZero))
                               : (trunc ? Math.Truncate(d / p) : Math.Round(d / p, MidpointRounding.AwayFromZero)) * p;
            return v is long ? (object)(long)r : (double)r;
        }, true);
        c.CreateFunction("tsql_power", (object? a, object? b) => N(a) != null && N(b) != null ? Math.Pow(TSqlValues.ToDouble(a!), TSqlValues.ToDouble(b!)) : (double?)null, true);
        c.CreateFunction("tsql_sqrt", (object? a) => N(a) != null ? Math.Sqrt(TSqlValues.ToDouble(a!)) : (double?)null, true);
        // Always gives this fixed name, whereas SQL Server's DB_NAME() gives the name of the
        // current database.
        c.CreateFunction("tsql_dbname", () => "BraleZo", true);
        // Always gives dbo, whereas SQL Server's USER_NAME() gives the name of the current user.
        c.CreateFunction("tsql_username", () => "dbo", true);
    }

    static string Str(object v) => v is string s ? s : v is byte[] b ? Encoding.UTF8.GetString(b) : TSqlValues.Text(v);
    static string Fmt(DateTime d) => d.ToString(TSqlValues.DateFormat, CultureInfo.InvariantCulture);

    static DateTime? Date(object? v) => v switch
    {
        null => null,
        string s => TSqlValues.TryParseDate(s, out var d) ? d : throw Fail(241, "Conversion failed when converting date and/or time from character string."),
        long l => new DateTime(1900, 1, 1).AddDays(l),
        double db => new DateTime(1900, 1, 1).AddDays(db),
        _ => null
    };

    static long DatePart(string part, DateTime d) => part.ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => d.Year, "quarter" or "qq" or "q" => (d.Month + 2) / 3, "month" or "mm" or "m" => d.Month,
        "dayofyear" or "dy" or "y" => d.DayOfYear, "day" or "dd" or "d" => d.Day,
        "week" or "wk" or "ww" => (d.DayOfYear - 1 + ((int)new DateTime(d.Year, 1, 1).DayOfWeek + 6) % 7) / 7 + 1,
        "weekday" or "dw" => ((int)d.DayOfWeek + 6) % 7 + 1, // DATEFIRST 1 (French)
        "hour" or "hh" => d.Hour, "minute" or "mi" or "n" => d.Minute, "second" or "ss" or "s" => d.Second,
        "millisecond" or "ms" => d.Millisecond, "iso_week" or "isowk" or "isoww" => ISOWeek.GetWeekOfYear(d),
        _ => throw Fail(155, $"'{part}' is not a recognized datepart option.")
    };

    static DateTime DateAdd(string part, double n, DateTime d) => part.ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => d.AddYears((int)n), "quarter" or "qq" or "q" => d.AddMonths(3 * (int)n), "month" or "mm" or "m" => d.AddMonths((int)n),
        "day" or "dd" or "d" or "dayofyear" or "dy" or "y" or "weekday" or "dw" => d.AddDays((int)n), "week" or "wk" or "ww" => d.AddDays(7 * (int)n),
        "hour" or "hh" => d.AddHours((int)n), "minute" or "mi" or "n" => d.AddMinutes((int)n), "second" or "ss" or "s" => d.AddSeconds((int)n),
        "millisecond" or "ms" => d.AddMilliseconds((int)n), _ => throw Fail(155, $"'{part}' is not a recognized dateadd option.")
    };

    static long DateDiff(string part, DateTime a, DateTime b) => part.ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => b.Year - a.Year, "quarter" or "qq" or "q" => (b.Year - a.Year) * 4 + (b.Month - 1) / 3 - (a.Month - 1) / 3,
        "month" or "mm" or "m" => (b.Year - a.Year) * 12 + b.Month - a.Month,
        "day" or "dd" or "d" or "dayofyear" or "dy" or "y" => (long)(b.Date - a.Date).TotalDays,
        "week" or "wk" or "ww" => (long)Math.Floor((b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).TotalDays / 7),
        "hour" or "hh" => (long)(Trunc(b, TimeSpan.TicksPerHour) - Trunc(a, TimeSpan.TicksPerHour)).TotalHours,
        "minute" or "mi" or "n" => (long)(Trunc(b, TimeSpan.TicksPerMinute) - Trunc(a, TimeSpan.TicksPerMinute)).TotalMinutes,
        "second" or "ss" or "s" => (long)(Trunc(b, TimeSpan.TicksPerSecond) - Trunc(a, TimeSpan.TicksPerSecond)).TotalSeconds,
        "millisecond" or "ms" => (long)(b - a).TotalMilliseconds, _ => throw Fail(155, $"'{part}' is not a recognized datediff option.")
    };
    static DateTime Trunc(DateTime d, long ticks) => new(d.Ticks - d.Ticks % ticks);

    static readonly Dictionary<int, string> Styles = new()
    {
        [1] = "MM/dd/yy", [2] = "yy.MM.dd", [3] = "dd/MM/yy", [4] = "dd.MM.yy", [5] = "dd-MM-yy", [10] = "MM-dd-yy", [11] = "yy/MM/dd", [12] = "yyMMdd",
        [101] = "MM/dd/yyyy", [102] = "yyyy.MM.dd", [103] = "dd/MM/yyyy", [104] = "dd.MM.yyyy", [105] = "dd-MM-yyyy", [106] = "dd MMM yyyy", [108] = "HH:mm:ss",
        [110] = "MM-dd-yyyy", [111] = "yyyy/MM/dd", [112] = "yyyyMMdd", [120] = "yyyy-MM-dd HH:mm:ss", [20] = "yyyy-MM-dd HH:mm:ss", [121] = "yyyy-MM-dd HH:mm:ss.fff",
        [21] = "yyyy-MM-dd HH:mm:ss.fff", [23] = "yyyy-MM-dd", [126] = "yyyy-MM-ddTHH:mm:ss.fff", [127] = "yyyy-MM-ddTHH:mm:ss.fff",
    };
    static readonly Regex StoredDate = new(@"^\d{4}-\d{2}-\d{2}( \d{2}:\d{2}:\d{2}(\.\d+)?)?$", RegexOptions.Compiled);

    /// <summary>CAST / CONVERT to a T-SQL type, with CONVERT's date styles.</summary>
    public static object? Convert(string type, object? v, int? style)
    {
        if (v == null) return null;
        var t = TType.Parse(type);
        string head = type.Split('(')[0].Trim().ToLowerInvariant();
        switch (t.Type)
        {
            case SqlType.Int: case SqlType.BigInt: case SqlType.SmallInt: case SqlType.TinyInt:
                try { return v is string s1 && s1.Trim().Length == 0 ? 0L : TSqlValues.ToLong(v is string s2 && s2.Contains('.') ? throw new FormatException() : v); }
                catch (Exception e) when (e is FormatException or OverflowException) { throw Fail(245, $"Conversion failed when converting the varchar value '{v}' to data type {head}."); }
            case SqlType.Bit: return v is string sb ? (sb.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) || (double.TryParse(sb, NumberStyles.Float, CultureInfo.InvariantCulture, out var bv) && bv != 0) ? 1L : 0L) : TSqlValues.ToDouble(v) != 0 ? 1L : 0L;
            case SqlType.Decimal:
                // Gives a double rounded to the scale, not an exact decimal as SQL Server does,
                // and the precision is never checked, so a value too large for it raises no
                // arithmetic overflow error as it would in SQL Server.
                try { return (double)Math.Round(TSqlValues.ToDecimal(v), t.S, MidpointRounding.AwayFromZero); }
                catch (FormatException) { throw Fail(8114, $"Error converting data type varchar to {head}."); }
            case SqlType.Float:
                try { return TSqlValues.ToDouble(v); } catch (FormatException) { throw Fail(8114, "Error converting data type varchar to float."); }
            case SqlType.DateTime: case SqlType.DateTime2: case SqlType.Date:
            {
                DateTime d;
                if (v is string s)
                {
                    if (!(style is { } st && Styles.TryGetValue(st, out var f) && DateTime.TryParseExact(s.Trim(), f, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) && !TSqlValues.TryParseDate(s, out d))
                        throw Fail(241, "Conversion failed when converting date and/or time from character string.");
                }
                else d = new DateTime(1900, 1, 1).AddDays(TSqlValues.ToDouble(v));
                return Fmt(t.Type == SqlType.Date ? d.Date : d);
            }
            case SqlType.VarBinary: return v is byte[] ? v : Encoding.UTF8.GetBytes(Str(v));
            case SqlType.UniqueIdentifier: return Guid.TryParse(Str(v), out var g) ? g.ToString().ToUpperInvariant() : throw Fail(8169, "Conversion failed when converting from a character string to uniqueidentifier.");
        }
        string r;
        if (v is string ds && StoredDate.IsMatch(ds) && DateTime.TryParse(ds, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dd))
            r = style is { } st2 && Styles.TryGetValue(st2, out var f2) ? dd.ToString(f2, CultureInfo.InvariantCulture)
                : dd.ToString("MMM ", CultureInfo.InvariantCulture) + dd.Day.ToString().PadLeft(2) + dd.ToString(" yyyy ", CultureInfo.InvariantCulture) + dd.ToString("%h", CultureInfo.InvariantCulture).PadLeft(2) + dd.ToString(":mmtt", CultureInfo.InvariantCulture);
        else r = Str(v);
        var m = Regex.Match(type, @"\(\s*(\d+)\s*\)");
        int len = m.Success ? int.Parse(m.Groups[1].Value) : type.Contains("max", StringComparison.OrdinalIgnoreCase) || head is "text" or "ntext" ? int.MaxValue : 30;
        if (r.Length > len) r = r[..len];
        if (head is "char" or "nchar" && r.Length < len) r = r.PadRight(len);
        return r;
    }

    /// <summary>T-SQL LIKE: % _ [set] [^set], case-insensitive, trailing spaces of the value ignored.</summary>
    static long? Like(string? pattern, string? value, char? escape)
    {
        if (pattern == null || value == null) return null;
        var re = LikeCache.GetOrAdd((pattern, escape), k =>
        {
            var sb = new StringBuilder("^");
            string p = k.Item1;
            for (int i = 0; i < p.Length; i++)
            {
                char ch = p[i];
                if (escape is { } e && ch == e && i + 1 < p.Length) { sb.Append(Regex.Escape(p[++i].ToString())); continue; }
                if (ch == '%') sb.Append(".*");
                else if (ch == '_') sb.Append('.');
                else if (ch == '[' && p.IndexOf(']', i + 1) is var j and > 0)
                {
                    string set = p[(i + 1)..j];
                    bool neg = set.StartsWith('^');
                    if (neg) set = set[1..];
                    sb.Append('[').Append(neg ? "^" : "").Append(set.Replace("\\", "\\\\").Replace("[", "\\[")).Append(']');
                    i = j;
                }
                else sb.Append(Regex.Escape(ch.ToString()));
            }
            return new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        });
        return re.IsMatch(value) || re.IsMatch(value.TrimEnd(' ')) ? 1 : 0;
    }
}
