// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using Syncfusion.Blazor.Grids.Internal;

namespace Syncfusion.Blazor.Grids;

/// <summary>Raised before a grid action (sort, search, paging, refresh, edit).</summary>
public class ActionEventArgs<T> { }

/// <summary>Raised before a row enters normal (row) editing.</summary>
public class BeginEditArgs<T> { }

/// <summary>Raised before the selected cell is deselected.</summary>
public class CellDeselectEventArgs<T>
{
    /// <summary>Column index (in the full column list) of the cell being deselected.</summary>
    public int CellIndex { get; set; }
    /// <summary>Row of the cell.</summary>
    public T Data { get; set; }
}

/// <summary>Raised before a cell editor opens; set <see cref="Cancel"/> to keep the cell closed.</summary>
public class CellEditArgs<T>
{
    /// <summary>Prevents the editor from opening.</summary>
    public bool Cancel { get; set; }
    /// <summary>Field of the cell.</summary>
    public string ColumnName { get; set; }
    /// <summary>Row edited.</summary>
    public T Data { get; set; }
    /// <summary>Row edited (same object as <see cref="Data"/>).</summary>
    public T RowData { get; set; }
    /// <summary>Current value of the cell.</summary>
    public object Value { get; set; }
    /// <summary>Current value of the cell.</summary>
    public object CellValue { get; set; }
    /// <summary>Column of the cell.</summary>
    public GridColumn Column { get; set; }
}

/// <summary>Raised before an edited cell value is written; set <see cref="Cancel"/> to drop it.</summary>
public class CellSaveArgs<T>
{
    /// <summary>Drops the new value.</summary>
    public bool Cancel { get; set; }
    /// <summary>Field of the cell.</summary>
    public string ColumnName { get; set; }
    /// <summary>Row edited.</summary>
    public T RowData { get; set; }
    /// <summary>New value (may be replaced by the handler).</summary>
    public object Value { get; set; }
}

/// <summary>Raised after an edited cell value has been written into the row.</summary>
public class CellSavedArgs<T>
{
    /// <summary>Field of the cell.</summary>
    public string ColumnName { get; set; }
    /// <summary>Row edited, holding the new value.</summary>
    public T Data { get; set; }
    /// <summary>Row edited (same object as <see cref="Data"/>).</summary>
    public T RowData { get; set; }
    /// <summary>Value written.</summary>
    public object Value { get; set; }
}

/// <summary>Raised when a cell is selected.</summary>
public class CellSelectEventArgs<T>
{
    /// <summary>Row of the selected cell.</summary>
    public T Data { get; set; }
}

/// <summary>Raised when a command button is clicked; set <see cref="Cancel"/> to skip its built-in action.</summary>
public class CommandClickEventArgs<T>
{
    /// <summary>Skips the built-in action (edit, delete, save, cancel).</summary>
    public bool Cancel { get; set; }
    /// <summary>The command button clicked.</summary>
    public GridCommandColumn CommandColumn { get; set; }
    /// <summary>Row of the button.</summary>
    public T RowData { get; set; }
}

/// <summary>Raised when an item of the right-click menu is clicked.</summary>
public class ContextMenuClickEventArgs<T>
{
    /// <summary>The item clicked.</summary>
    public ContextMenuItemModel Item { get; set; }
    /// <summary>The row right-clicked.</summary>
    public ContextMenuRowInfo<T> RowInfo { get; set; }
}

/// <summary>Raised for each parent row of an Excel export: fill <see cref="RowInfo"/> with the detail rows.</summary>
public class ExcelDetailTemplateEventArgs<T>
{
    /// <summary>The parent row.</summary>
    public ExcelDetailParentRow<T> ParentRow { get; set; }
    /// <summary>Detail header rows and rows to write under the parent row.</summary>
    public ExcelDetailRowInfo RowInfo { get; set; }
}

/// <summary>Raised for each rendered cell after data binding: add CSS classes through <see cref="Cell"/>.</summary>
public class QueryCellInfoEventArgs<T>
{
    /// <summary>Row of the cell.</summary>
    public T Data { get; set; }
    /// <summary>Column of the cell.</summary>
    public GridColumn Column { get; set; }
    /// <summary>The cell element.</summary>
    public GridElementClasses Cell { get; set; }
}

/// <summary>Raised when a row is clicked.</summary>
public class RecordClickEventArgs<T>
{
    /// <summary>Row clicked.</summary>
    public T RowData { get; set; }
}

/// <summary>Raised when a row is double-clicked.</summary>
public class RecordDoubleClickEventArgs<T>
{
    /// <summary>Row double-clicked.</summary>
    public T RowData { get; set; }
    /// <summary>Index of the row in the current view.</summary>
    public int RowIndex { get; set; }
    /// <summary>The click part of the double-click.</summary>
    public RecordClickEventArgs<T> RecordClickEventArgs { get; set; }
}

/// <summary>Raised for each row after data binding: add CSS classes through <see cref="Row"/>.</summary>
public class RowDataBoundEventArgs<T>
{
    /// <summary>The row's data.</summary>
    public T Data { get; set; }
    /// <summary>The row element.</summary>
    public GridElementClasses Row { get; set; }
}

/// <summary>Raised before a row is selected; set <see cref="Cancel"/> to keep the selection as it is.</summary>
public class RowSelectingEventArgs<T>
{
    /// <summary>Row about to be selected.</summary>
    public T Data { get; set; }
    /// <summary>Prevents the selection.</summary>
    public bool Cancel { get; set; }
}
