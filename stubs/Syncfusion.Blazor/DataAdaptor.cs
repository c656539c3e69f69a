// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using Syncfusion.Blazor.Data;

namespace Syncfusion.Blazor;

/// <summary>Kind of adaptor a data manager uses to reach its data.</summary>
public enum Adaptors
{
    /// <summary>Rows come from a user class deriving from <see cref="DataAdaptor"/>.</summary>
    CustomAdaptor
}

/// <summary>Base of the custom adaptors: the grid calls <see cref="Read"/> each time it binds its rows.</summary>
public abstract class DataAdaptor
{
    /// <summary>Returns the rows for the request: an <see cref="System.Collections.IEnumerable"/>, or a
    /// <see cref="DataResult"/> holding the rows and the total count when <see cref="DataManagerRequest.RequiresCounts"/> is set.</summary>
    public virtual object Read(DataManagerRequest dm, string key = null) => null;
}

/// <summary>What the grid asks an adaptor for: search, filters, sort order and paging.</summary>
public class DataManagerRequest
{
    /// <summary>Search requests (text looked for in several fields), or null.</summary>
    public List<SearchFilter> Search { get; set; }
    /// <summary>Filter predicates, or null.</summary>
    public List<WhereFilter> Where { get; set; }
    /// <summary>Sort descriptions, first key first, or null.</summary>
    public List<Sort> Sorted { get; set; }
    /// <summary>Number of rows to skip (0 = none).</summary>
    public int Skip { get; set; }
    /// <summary>Number of rows to return (0 = all).</summary>
    public int Take { get; set; }
    /// <summary>True when the grid wants a <see cref="DataResult"/> with the total count.</summary>
    public bool RequiresCounts { get; set; }
}
