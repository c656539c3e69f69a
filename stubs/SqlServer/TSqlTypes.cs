// Stand-in for SQL Server (not available on this machine): SQL Server types of the T-SQL engine
// (catalogue of declared column types, type inference of expressions, value conversion).
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>A SQL Server type as the engine reports it (Known=false: not determined).</summary>
public readonly record struct TType(SqlType Type, byte P = 0, byte S = 0, bool Known = true)
{
    public static readonly TType Unknown = new(SqlType.Int, 0, 0, false);
    public static readonly TType Int = new(SqlType.Int), BigInt = new(SqlType.BigInt), Bit = new(SqlType.Bit),
        Str = new(SqlType.NVarChar), DateTime = new(SqlType.DateTime), Float = new(SqlType.Float);
    public bool IsText => Known && Type == SqlType.NVarChar;
    public bool IsDate => Known && Type is SqlType.DateTime or SqlType.DateTime2 or SqlType.Date;
    public bool IsNumeric => Known && Type is SqlType.Int or SqlType.BigInt or SqlType.SmallInt or SqlType.TinyInt or SqlType.Bit or SqlType.Decimal or SqlType.Float;
    /// <summary>
    /// Precision is clamped to 1..38 and scale to 0..38, so out-of-range arguments are accepted
    /// here, while SQL Server rejects a precision outside 1 to 38 or a scale larger than the
    /// precision with an error.
    /// </summary>
    public static TType Dec(int p, int s) => new(SqlType.Decimal, (byte)Math.Clamp(p, 1, 38), (byte)Math.Clamp(s, 0, 38));

    /// <summary>Parses a T-SQL type name such as "decimal(18,2)", "nvarchar(max)", "money".</summary>
    public static TType Parse(string name)
    {
        string n = name.Trim().ToLowerInvariant();
        string head = n.Split('(')[0].Trim();
        int[] args = n.Contains('(') ? n[(n.IndexOf('(') + 1)..n.LastIndexOf(')')].Split(',').Select(a => int.TryParse(a.Trim(), out var v) ? v : -1).ToArray() : [];
        return head switch
        {
            "int" or "integer" => Int,
            "bigint" => BigInt,
            "smallint" => new(SqlType.SmallInt),
            "tinyint" => new(SqlType.TinyInt),
            "bit" => Bit,
            "decimal" or "numeric" or "dec" => Dec(args.Length > 0 ? args[0] : 18, args.Length > 1 ? args[1] : 0),
            "money" => Dec(19, 4),
            "smallmoney" => Dec(10, 4),
            "float" or "real" or "double" => Float,
            "datetime" or "smalldatetime" => DateTime,
            "datetime2" or "datetimeoffset" => new(SqlType.DateTime2),
            "date" => new(SqlType.Date),
            "binary" or "varbinary" or "image" or "timestamp" or "rowversion" => new(SqlType.VarBinary),
            "uniqueidentifier" => new(SqlType.UniqueIdentifier),
            _ => Str // char, varchar, nchar, nvarchar, text, ntext, xml, sysname, time
        };
    }

    /// <summary>SQLite column affinity (plus collation) used for a T-SQL type in generated tables.</summary>
    public static string Affinity(string tsqlType)
    {
        var t = Parse(tsqlType);
        return t.Type switch
        {
            SqlType.Int or SqlType.BigInt or SqlType.SmallInt or SqlType.TinyInt or SqlType.Bit => "INTEGER",
            SqlType.Decimal or SqlType.Float => "REAL",
            SqlType.VarBinary => "BLOB",
            SqlType.DateTime or SqlType.DateTime2 or SqlType.Date => "TEXT",
            _ => "TEXT COLLATE TSQLCI"
        };
    }

    static int Rank(TType t) => !t.Known ? -1 : t.Type switch
    {
        SqlType.NVarChar => 0, SqlType.VarBinary => 0, SqlType.UniqueIdentifier => 1, SqlType.Bit => 2, SqlType.TinyInt => 3,
        SqlType.SmallInt => 4, SqlType.Int => 5, SqlType.BigInt => 6, SqlType.Decimal => 7, SqlType.Float => 8,
        SqlType.Date => 9, SqlType.DateTime => 10, _ => 11
    };

    /// <summary>Result type of mixing two types (CASE branches, arithmetic) by T-SQL precedence.</summary>
    public static TType Max(TType a, TType b)
    {
        if (!a.Known) return b;
        if (!b.Known) return a;
        // Two decimals always give precision 38 with the larger scale here, while SQL Server
        // derives the precision of a CASE result from both operands: decimal(5,2) and decimal(7,1)
        // give decimal(8,2).
        if (a.Type == SqlType.Decimal && b.Type == SqlType.Decimal) return Dec(38, Math.Max(a.S, b.S));
        return Rank(a) >= Rank(b) ? a : b;
    }

    /// <summary>Type of a .NET parameter value as SqlClient sends it.</summary>
    public static TType Of(object? v) => v switch
    {
        null or DBNull => Unknown,
        int => Int, long => BigInt, short => new(SqlType.SmallInt), byte => new(SqlType.TinyInt), bool => Bit,
        decimal d => Dec(38, d.Scale), double or float => Float,
        System.DateTime => DateTime, DateTimeOffset => new(SqlType.DateTime2), Guid => new(SqlType.UniqueIdentifier),
        byte[] => new(SqlType.VarBinary), _ => Str
    };

    /// <summary>Type of a column whose expression could not be typed, from its SQLite values.</summary>
    public static TType FromValues(IEnumerable<object?> values)
    {
        TType t = Unknown;
        foreach (var v in values)
        {
            TType vt = v switch
            {
                long l => l is >= int.MinValue and <= int.MaxValue ? Int : BigInt,
                double => Float, byte[] => new(SqlType.VarBinary), string => Str, _ => Unknown
            };
            if (vt.Known && t.Known && (t.Type == SqlType.NVarChar) != (vt.Type == SqlType.NVarChar)) return Str;
            t = Max(t, vt);
        }
        return t.Known ? t : Int;
    }
}

/// <summary>Declared SQL Server types of each table's columns, kept in table __tsql_columns of the database.</summary>
public sealed class Catalogue
{
    static readonly ConcurrentDictionary<string, Catalogue> Cache = new();
    readonly Dictionary<string, List<(string Col, string Type)>> tables = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, List<(string Table, string Type)>> columns = new(StringComparer.OrdinalIgnoreCase);

    public static Catalogue For(string file) => Cache.GetOrAdd(Path.GetFullPath(file), _ => new Catalogue());
    public static void Forget(string file) => Cache.TryRemove(Path.GetFullPath(file), out _);

    public bool Loaded { get; private set; }

    public void Load(SqliteConnection con)
    {
        lock (this)
        {
            Loaded = true;
            tables.Clear(); columns.Clear();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT tbl, col, type FROM __tsql_columns ORDER BY tbl, ord";
            try
            {
                using var r = cmd.ExecuteReader();
                while (r.Read()) AddColumn(r.GetString(0), r.GetString(1), r.GetString(2));
            }
            catch (SqliteException) { /* not a stand-in database yet */ }
        }
    }

    void AddColumn(string table, string col, string type)
    {
        if (!tables.TryGetValue(table, out var l)) tables[table] = l = new();
        l.Add((col, type));
        if (!columns.TryGetValue(col, out var c)) columns[col] = c = new();
        c.Add((table, type));
    }

    public void Set(string table, List<(string Col, string Type)> cols)
    {
        lock (this)
        {
            Drop(table);
            foreach (var (c, t) in cols) AddColumn(table, c, t);
        }
    }

    public void Drop(string table)
    {
        lock (this)
        {
            if (!tables.Remove(table, out var l)) return;
            foreach (var (c, _) in l) columns[c].RemoveAll(x => x.Table.Equals(table, StringComparison.OrdinalIgnoreCase));
        }
    }

    public bool HasTable(string table) { lock (this) return tables.ContainsKey(table); }
    public List<(string Col, string Type)>? Columns(string table) { lock (this) return tables.TryGetValue(table, out var l) ? l.ToList() : null; }

    public TType ColumnType(string table, string col)
    {
        lock (this)
            return tables.TryGetValue(table, out var l) && l.FirstOrDefault(x => x.Col.Equals(col, StringComparison.OrdinalIgnoreCase)) is { Col: not null } f
                ? TType.Parse(f.Type) : TType.Unknown;
    }

    /// <summary>Type of a column known only by name: first among the tables the statement names, else any table.</summary>
    public TType ColumnType(string col, ICollection<string> preferred)
    {
        lock (this)
        {
            if (!columns.TryGetValue(col, out var l) || l.Count == 0) return TType.Unknown;
            foreach (var (t, ty) in l) if (preferred.Contains(t)) return TType.Parse(ty);
            return TType.Parse(l[0].Type);
        }
    }
}

/// <summary>Conversions between SQLite storage values and the .NET values of SQL Server types.</summary>
public static class TSqlValues
{
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
    static readonly string[] DateFormats =
    [
        "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss",
        "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyy/MM/dd", "yyyy/MM/dd HH:mm:ss", "yyyy/MM/dd HH:mm:ss.FFF",
        "dd/MM/yyyy", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "d/M/yyyy", "dd-MM-yyyy", "dd.MM.yyyy"
    ];

    /// <summary>Reads a date as SQL Server would convert a string (session DATEFORMAT dmy: 'yyyy/dd/MM' when ambiguous
    /// with the day first is impossible, i.e. '2024/31/12' is 31 December).</summary>
    public static bool TryParseDate(string s, out DateTime d)
    {
        s = s.Trim();
        if (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d)) return true;
        var m = System.Text.RegularExpressions.Regex.Match(s, @"^(\d{4})/(\d{1,2})/(\d{1,2})(.*)$");
        if (m.Success && int.Parse(m.Groups[2].Value) > 12 && DateTime.TryParse(m.Groups[1].Value + "-" + m.Groups[3].Value + "-" + m.Groups[2].Value + m.Groups[4].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return true;
        return DateTime.TryParse(s, CultureInfo.GetCultureInfo("fr-FR"), DateTimeStyles.AllowWhiteSpaces, out d);
    }

    /// <summary>Normalises a date string (or DateTime) to the stored format; other values unchanged.</summary>
    public static object? NormDate(object? v) => v switch
    {
        string s when TryParseDate(s, out var d) => d.ToString(DateFormat, CultureInfo.InvariantCulture),
        DateTime d => d.ToString(DateFormat, CultureInfo.InvariantCulture),
        _ => v
    };

    /// <summary>Value bound to SQLite for a .NET parameter value.</summary>
    public static object? ToSqlite(object? v) => v switch
    {
        null or DBNull => null,
        bool b => b ? 1L : 0L,
        int or long or short or byte or sbyte or ushort or uint => Convert.ToInt64(v),
        decimal d => (double)d,
        float f => (double)f,
        DateTime d => d.ToString(DateFormat, CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", CultureInfo.InvariantCulture),
        TimeSpan ts => ts.ToString("c"),
        Guid g => g.ToString().ToUpperInvariant(),
        char c => c.ToString(),
        Enum e => Convert.ToInt64(e),
        _ => v
    };

    /// <summary>Converts a SQLite value (long, double, string, byte[] or null) to the .NET value of type t.</summary>
    public static object? FromSqlite(object? v, TType t)
    {
        if (v == null) return null;
        try
        {
            switch (t.Type)
            {
                case SqlType.Int: return checked((int)ToLong(v));
                case SqlType.BigInt: return ToLong(v);
                case SqlType.SmallInt: return checked((short)ToLong(v));
                case SqlType.TinyInt: return checked((byte)ToLong(v));
                // Any string other than "1", "true" or "True" gives false here, while SQL Server
                // raises a conversion error for text such as 'abc'.
                case SqlType.Bit: return v is string s ? s.Trim() is "1" or "true" or "True" : ToDouble(v) != 0;
                // The value is rounded to the scale, but the precision is never checked, so a
                // value too large for decimal(p,s) is still returned, where SQL Server raises an
                // arithmetic overflow error.
                case SqlType.Decimal: return Math.Round(ToDecimal(v), t.S, MidpointRounding.AwayFromZero);
                case SqlType.Float: return ToDouble(v);
                case SqlType.DateTime: case SqlType.DateTime2: case SqlType.Date:
                    DateTime d = v switch
                    {
                        string s2 when TryParseDate(s2, out var dd) => dd,
                        long l => new DateTime(1900, 1, 1).AddDays(l),
                        double db => new DateTime(1900, 1, 1).AddDays(db),
                        _ => throw new TSqlException(241, "Conversion failed when converting date and/or time from character string.")
                    };
                    return t.Type == SqlType.Date ? d.Date : d;
                case SqlType.VarBinary: return v is byte[] b ? b : System.Text.Encoding.UTF8.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)!);
                case SqlType.UniqueIdentifier: return v is byte[] g && g.Length == 16 ? new Guid(g) : Guid.Parse(Convert.ToString(v, CultureInfo.InvariantCulture)!);
                default: return v is byte[] bs ? System.Text.Encoding.UTF8.GetString(bs) : Text(v);
            }
        }
        catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException)
        {
            throw new TSqlException(245, $"Conversion failed when converting the value '{v}' to data type {t.Type.ToString().ToLowerInvariant()}.");
        }
    }

    public static string Text(object v) => v switch
    {
        double d => d == Math.Floor(d) && Math.Abs(d) < 1e15 ? d.ToString("0.0###############", CultureInfo.InvariantCulture) is var s && s.EndsWith(".0") ? s[..^2] : d.ToString("R", CultureInfo.InvariantCulture) : ((decimal)d).ToString(CultureInfo.InvariantCulture),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? ""
    };

    public static long ToLong(object v) => v switch
    {
        long l => l, double d => (long)Math.Truncate(d),
        string s => long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l2) ? l2 : (long)decimal.Parse(s.Trim(), CultureInfo.InvariantCulture),
        _ => Convert.ToInt64(v, CultureInfo.InvariantCulture)
    };

    public static double ToDouble(object v) => v switch
    {
        long l => l, double d => d, string s => double.Parse(s.Trim().Replace(',', '.'), CultureInfo.InvariantCulture), _ => Convert.ToDouble(v, CultureInfo.InvariantCulture)
    };

    public static decimal ToDecimal(object v) => v switch
    {
        long l => l, double d => (decimal)d, string s => decimal.Parse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture),
        _ => Convert.ToDecimal(v, CultureInfo.InvariantCulture)
    };
}
