// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using Syncfusion.Blazor.Grids;

namespace Syncfusion.Blazor.Grids.Internal;

/// <summary>CSS classes added to a grid row or cell by the RowDataBound / QueryCellInfo handlers.</summary>
public class GridElementClasses
{
    internal List<string> Classes { get; } = new();

    /// <summary>Adds CSS classes to the element.</summary>
    public void AddClass(params string[] classNames)
    {
        foreach (var c in classNames ?? Array.Empty<string>())
            if (!string.IsNullOrWhiteSpace(c) && !Classes.Contains(c)) Classes.Add(c);
    }
}

/// <summary>The row a context-menu item was clicked on.</summary>
public class ContextMenuRowInfo<T>
{
    /// <summary>The row's data.</summary>
    public T RowData { get; set; }
}

/// <summary>The parent row of an Excel detail export.</summary>
public class ExcelDetailParentRow<T>
{
    /// <summary>The parent row's data.</summary>
    public T Data { get; set; }
}

/// <summary>Detail rows written under a parent row in an Excel export.</summary>
public class ExcelDetailRowInfo
{
    /// <summary>Header rows of the detail block.</summary>
    public List<ExcelDetailTemplateRow> Headers { get; set; }
    /// <summary>Rows of the detail block.</summary>
    public List<ExcelDetailTemplateRow> Rows { get; set; }
}
