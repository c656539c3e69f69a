// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using System.Collections;
using System.Globalization;
using System.Text;

namespace Syncfusion.Blazor.Data;

/// <summary>A chainable description of filters and a row limit applied to a data source.</summary>
public class Query
{
    internal List<WhereFilter> Filters { get; } = new();
    internal int? TakeCount { get; private set; }

    /// <summary>Keeps the rows matching <paramref name="predicate"/> (combined with AND with the other filters).</summary>
    public Query Where(WhereFilter predicate)
    {
        if (predicate != null) Filters.Add(predicate);
        return this;
    }

    /// <summary>Keeps the rows whose <paramref name="fieldName"/> satisfies <paramref name="operator"/>
    /// (equal, notequal, contains, startswith, endswith, greaterthan, lessthan, ...) against <paramref name="value"/>.</summary>
    public Query Where(string fieldName, string @operator, object value, bool ignoreCase = false, bool ignoreAccent = false)
        => Where(new WhereFilter { Field = fieldName, Operator = @operator, value = value, IgnoreCase = ignoreCase, IgnoreAccent = ignoreAccent });

    /// <summary>Keeps only the first <paramref name="count"/> rows.</summary>
    public Query Take(int count)
    {
        TakeCount = count;
        return this;
    }

    /// <summary>Applies the filters and the row limit to <paramref name="rows"/>.</summary>
    internal IEnumerable<T> Apply<T>(IEnumerable<T> rows)
    {
        var result = rows.Where(r => Filters.All(f => f.Matches(r)));
        return TakeCount.HasValue ? result.Take(TakeCount.Value) : result;
    }
}

/// <summary>One filter condition, or an AND/OR group of conditions.</summary>
public class WhereFilter
{
    /// <summary>Field (property path) compared.</summary>
    public string Field { get; set; }
    /// <summary>Operator: equal, notequal, contains, doesnotcontain, startswith, endswith, greaterthan,
    /// greaterthanorequal, lessthan, lessthanorequal; for a group, "and" or "or".</summary>
    public string Operator { get; set; }
    /// <summary>Value compared with the field.</summary>
    public object value { get; set; }
    /// <summary>Compares strings without regard to case.</summary>
    public bool IgnoreCase { get; set; }
    /// <summary>Compares strings without regard to accents.</summary>
    public bool IgnoreAccent { get; set; }

    internal bool IsComplex { get; set; }
    internal string Condition { get; set; }
    internal List<WhereFilter> Predicates { get; set; }

    /// <summary>Groups the conditions so that a row matches when any of them matches.</summary>
    public static WhereFilter Or(List<WhereFilter> predicates)
        => new() { IsComplex = true, Condition = "or", Operator = "or", Predicates = predicates ?? new() };

    /// <summary>Tells whether <paramref name="row"/> satisfies this condition.</summary>
    internal bool Matches(object row)
    {
        if (IsComplex)
        {
            if (Predicates.Count == 0) return true;
            return Condition == "or" ? Predicates.Any(p => p.Matches(row)) : Predicates.All(p => p.Matches(row));
        }
        return Compare(ValueAccessor.Get(row, Field), Operator, value, IgnoreCase, IgnoreAccent);
    }

    /// <summary>Evaluates <c>left op right</c> with numeric, date or string comparison as the values allow.</summary>
    internal static bool Compare(object left, string op, object right, bool ignoreCase, bool ignoreAccent)
    {
        op = (op ?? "equal").ToLowerInvariant();
        if (op is "contains" or "doesnotcontain" or "startswith" or "endswith" or "like")
        {
            string l = Normalize(left, ignoreCase, ignoreAccent), r = Normalize(right, ignoreCase, ignoreAccent);
            return op switch
            {
                "contains" or "like" => l.Contains(r, StringComparison.Ordinal),
                "doesnotcontain" => !l.Contains(r, StringComparison.Ordinal),
                "startswith" => l.StartsWith(r, StringComparison.Ordinal),
                _ => l.EndsWith(r, StringComparison.Ordinal),
            };
        }
        int? c = CompareValues(left, right, ignoreCase, ignoreAccent);
        return op switch
        {
            "equal" or "eq" => c == 0,
            "notequal" or "ne" => c != 0,
            "greaterthan" or "gt" => c > 0,
            "greaterthanorequal" or "ge" => c >= 0,
            "lessthan" or "lt" => c < 0,
            "lessthanorequal" or "le" => c <= 0,
            _ => throw new NotSupportedException($"Filter operator '{op}' is not supported."),
        };
    }

    /// <summary>Compares two values (null first); returns null when they cannot be ordered.</summary>
    internal static int? CompareValues(object a, object b, bool ignoreCase = false, bool ignoreAccent = false)
    {
        if (a == null || b == null) return a == null && b == null ? 0 : a == null ? -1 : 1;
        if (IsNumber(a) && IsNumber(b)) return Convert.ToDecimal(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture));
        if (a is DateTime da && b is DateTime db) return da.CompareTo(db);
        if (a is string || b is string || ignoreCase || ignoreAccent)
            return string.CompareOrdinal(Normalize(a, ignoreCase, ignoreAccent), Normalize(b, ignoreCase, ignoreAccent));
        if (a.GetType() == b.GetType() && a is IComparable ca) return ca.CompareTo(b);
        return a.Equals(b) ? 0 : string.CompareOrdinal(a.ToString(), b.ToString());
    }

    private static bool IsNumber(object o) => o is sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal;

    private static string Normalize(object o, bool ignoreCase, bool ignoreAccent)
    {
        string s = o switch { null => "", IFormattable f => f.ToString(null, CultureInfo.CurrentCulture), _ => o.ToString() ?? "" };
        if (ignoreCase) s = s.ToLowerInvariant();
        if (ignoreAccent)
            s = new string(s.Normalize(NormalizationForm.FormD).Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark).ToArray());
        return s;
    }
}

/// <summary>What a custom adaptor returns when the grid asks for counts.</summary>
public class DataResult
{
    /// <summary>The rows.</summary>
    public IEnumerable Result { get; set; }
    /// <summary>The total number of rows matching the request, before paging.</summary>
    public int Count { get; set; }
}

/// <summary>A search request: rows whose <see cref="Fields"/> contain <see cref="Key"/>.</summary>
public class SearchFilter
{
    /// <summary>Fields searched.</summary>
    public List<string> Fields { get; set; }
    /// <summary>Text searched for.</summary>
    public string Key { get; set; }
    /// <summary>Operator (contains by default).</summary>
    public string Operator { get; set; } = "contains";
    /// <summary>Compares without regard to case.</summary>
    public bool IgnoreCase { get; set; } = true;
}

/// <summary>A sort description.</summary>
public class Sort
{
    /// <summary>Field sorted on.</summary>
    public string Name { get; set; }
    /// <summary>"ascending" or "descending".</summary>
    public string Direction { get; set; }
}

/// <summary>Reads and writes a row's field by property path, on plain objects and on dictionaries (ExpandoObject).</summary>
internal static class ValueAccessor
{
    /// <summary>Gets the value at <paramref name="path"/> (dots separate nested members), or null.</summary>
    internal static object Get(object row, string path)
    {
        if (row == null || string.IsNullOrEmpty(path)) return null;
        object current = row;
        foreach (var part in path.Split('.'))
        {
            if (current == null) return null;
            if (current is IDictionary<string, object> d) { current = d.TryGetValue(part, out var v) ? v : null; continue; }
            var t = current.GetType();
            var p = t.GetProperty(part);
            if (p != null) { current = p.GetValue(current); continue; }
            var f = t.GetField(part);
            if (f == null) return null;
            current = f.GetValue(current);
        }
        return current;
    }

    /// <summary>Gets the declared type of the member at <paramref name="path"/>, or the run-time type of its value.</summary>
    internal static System.Type GetMemberType(object row, string path)
    {
        if (row == null || string.IsNullOrEmpty(path)) return typeof(object);
        int dot = path.LastIndexOf('.');
        object owner = dot < 0 ? row : Get(row, path[..dot]);
        string name = dot < 0 ? path : path[(dot + 1)..];
        if (owner is IDictionary<string, object> d) return d.TryGetValue(name, out var v) && v != null ? v.GetType() : typeof(object);
        if (owner == null) return typeof(object);
        return owner.GetType().GetProperty(name)?.PropertyType ?? owner.GetType().GetField(name)?.FieldType ?? typeof(object);
    }

    /// <summary>Sets the member at <paramref name="path"/>, converting <paramref name="value"/> to the member's type.</summary>
    internal static void Set(object row, string path, object value)
    {
        if (row == null || string.IsNullOrEmpty(path)) return;
        int dot = path.LastIndexOf('.');
        object owner = dot < 0 ? row : Get(row, path[..dot]);
        string name = dot < 0 ? path : path[(dot + 1)..];
        if (owner is IDictionary<string, object> d) { d[name] = value; return; }
        if (owner == null) return;
        var p = owner.GetType().GetProperty(name);
        if (p != null && p.CanWrite) { p.SetValue(owner, ConvertTo(value, p.PropertyType)); return; }
        var f = owner.GetType().GetField(name);
        f?.SetValue(owner, ConvertTo(value, f.FieldType));
    }

    /// <summary>Converts <paramref name="value"/> (a typed value or text in the current culture) to <paramref name="type"/>.</summary>
    internal static object ConvertTo(object value, System.Type type)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        bool nullable = !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
        if (value == null || (value is string s0 && s0.Length == 0 && target != typeof(string)))
            return nullable ? null : Activator.CreateInstance(type);
        if (target.IsInstanceOfType(value)) return value;
        var culture = CultureInfo.CurrentCulture;
        if (value is string s)
        {
            s = s.Trim();
            if (target == typeof(DateTime)) return DateTime.Parse(s, culture);
            if (target == typeof(bool)) return s is "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("on", StringComparison.OrdinalIgnoreCase);
            if (target.IsEnum) return Enum.Parse(target, s, true);
            if (target == typeof(decimal) || target == typeof(double) || target == typeof(float))
                s = s.Replace(" ", "").Replace("\u00a0", "").Replace("\u202f", "").Replace(culture.NumberFormat.CurrencySymbol, "");
            if (target == typeof(decimal) && s.Contains('.') && culture.NumberFormat.NumberDecimalSeparator == ",") s = s.Replace('.', ',');
            return Convert.ChangeType(s, target, culture);
        }
        if (target == typeof(string)) return value is IFormattable fm ? fm.ToString(null, culture) : value.ToString();
        if (target.IsEnum) return Enum.ToObject(target, value);
        return Convert.ChangeType(value, target, culture);
    }
}
