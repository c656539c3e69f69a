// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
namespace Syncfusion.Blazor.Grids;

/// <summary>Horizontal alignment of a cell's content.</summary>
public enum TextAlign { Left, Right, Center }
/// <summary>Data type of a column.</summary>
public enum ColumnType { String, Number, Integer, Double, Decimal, Date, DateTime, Text }
/// <summary>Filter UI of a grid.</summary>
public enum FilterType { Excel, Menu }
/// <summary>What a click selects: rows, cells or both.</summary>
public enum SelectionMode { Row, Cell, Both }
/// <summary>One or several selected rows/cells.</summary>
public enum SelectionType { Single, Multiple }
/// <summary>Which grid lines are drawn.</summary>
public enum GridLine { Default, Both }
/// <summary>Editing style: one cell at a time (Batch) or a whole row (Normal).</summary>
public enum EditMode { Normal, Batch }
/// <summary>Where a new row is added.</summary>
public enum NewRowPosition { Top, Bottom }
/// <summary>Built-in command buttons of a command column.</summary>
public enum CommandButtonType { Edit, Delete, Save, Cancel }
/// <summary>Rows exported: the current page or all pages.</summary>
public enum ExportType { CurrentPage, AllPages }
/// <summary>How detail rows are written in an Excel export.</summary>
public enum ExcelDetailRowMode { Expand, Collapse, None, ExportAllDetailRows }
/// <summary>Page orientation of a PDF export.</summary>
public enum PageOrientation { Portrait, Landscape }
/// <summary>Kind of a PDF header/footer content.</summary>
public enum ContentType { Text }
/// <summary>Kinds of a "like" filter (only named by the site, in an alias).</summary>
public enum LikeType { }
