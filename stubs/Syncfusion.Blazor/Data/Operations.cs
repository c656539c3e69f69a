// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).

namespace Syncfusion.Blazor.Data;

/// <summary>Search, filter and sort over queryables of dynamic rows (ExpandoObject, dictionaries) or plain objects.</summary>
public static class DynamicObjectOperation
{
    /// <summary>Keeps the rows where one of each search's fields contains its key.</summary>
    public static IQueryable PerformSearching(IQueryable dataSource, List<SearchFilter> searchFilter, string key = null)
    {
        IEnumerable<object> rows = dataSource.Cast<object>();
        foreach (var s in searchFilter ?? new())
        {
            if (string.IsNullOrEmpty(s.Key)) continue;
            var search = s;
            rows = rows.Where(r => (search.Fields?.Count > 0 ? search.Fields : FieldsOf(r))
                .Any(f => WhereFilter.Compare(ValueAccessor.Get(r, f), search.Operator ?? "contains", search.Key, search.IgnoreCase, false)));
        }
        return rows.ToList().AsQueryable();
    }

    /// <summary>Keeps the rows matching the predicates, combined with <paramref name="condition"/> ("or", otherwise AND).</summary>
    public static IQueryable PerformFiltering(IQueryable dataSource, List<WhereFilter> whereFilter, string condition)
    {
        var filters = whereFilter ?? new();
        bool any = string.Equals(condition, "or", StringComparison.OrdinalIgnoreCase);
        return dataSource.Cast<object>().Where(r => filters.Count == 0 || (any ? filters.Any(f => f.Matches(r)) : filters.All(f => f.Matches(r))))
            .ToList().AsQueryable();
    }

    /// <summary>Orders the rows by the sort descriptions, first one first.</summary>
    public static IQueryable PerformSorting(IQueryable dataSource, List<Sort> sortedColumns)
    {
        IEnumerable<object> rows = dataSource.Cast<object>();
        IOrderedEnumerable<object> ordered = null;
        foreach (var s in sortedColumns ?? new())
        {
            var cmp = Comparer<object>.Create((a, b) => WhereFilter.CompareValues(a, b) ?? 0);
            bool desc = string.Equals(s.Direction, "descending", StringComparison.OrdinalIgnoreCase);
            string name = s.Name;
            ordered = ordered == null
                ? (desc ? rows.OrderByDescending(r => ValueAccessor.Get(r, name), cmp) : rows.OrderBy(r => ValueAccessor.Get(r, name), cmp))
                : (desc ? ordered.ThenByDescending(r => ValueAccessor.Get(r, name), cmp) : ordered.ThenBy(r => ValueAccessor.Get(r, name), cmp));
        }
        return (ordered ?? rows).ToList().AsQueryable();
    }

    private static IEnumerable<string> FieldsOf(object row) => row is IDictionary<string, object> d ? d.Keys : row.GetType().GetProperties().Select(p => p.Name);
}

/// <summary>Paging helpers over typed queryables.</summary>
public static class QueryableOperation
{
    /// <summary>Skips the first <paramref name="skip"/> rows.</summary>
    public static IQueryable<T> PerformSkip<T>(IQueryable<T> dataSource, int skip) => dataSource.Skip(skip);

    /// <summary>Keeps the first <paramref name="take"/> rows.</summary>
    public static IQueryable<T> PerformTake<T>(IQueryable<T> dataSource, int take) => dataSource.Take(take);
}
