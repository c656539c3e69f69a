// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
namespace Syncfusion.Blazor.Grids;

/// <summary>An item of the grid's right-click menu.</summary>
public class ContextMenuItemModel
{
    /// <summary>Text shown.</summary>
    public string Text { get; set; }
    /// <summary>CSS selector of the area where the item is offered (".e-content": the rows and the space below them).</summary>
    public string Target { get; set; }
    /// <summary>Identifier given back in the click event.</summary>
    public string Id { get; set; }
}

/// <summary>Look of a command button.</summary>
public class CommandButtonOptions
{
    /// <summary>Icon CSS classes.</summary>
    public string IconCss { get; set; }
    /// <summary>Button CSS classes.</summary>
    public string CssClass { get; set; }
}

/// <summary>Context given to the empty-record template.</summary>
public class EmptyRecordTemplateContext { }

/// <summary>Options of an Excel export.</summary>
public class ExcelExportProperties
{
    /// <summary>Name of the downloaded file.</summary>
    public string FileName { get; set; }
    /// <summary>Current page or all pages.</summary>
    public ExportType ExportType { get; set; }
    /// <summary>How detail rows (ExcelDetailTemplateExporting) are written.</summary>
    public ExcelDetailRowMode ExcelDetailRowMode { get; set; }
    /// <summary>Columns written instead of the grid's visible columns.</summary>
    public List<GridColumn> Columns { get; set; }
}

/// <summary>Options of a PDF export.</summary>
public class PdfExportProperties
{
    /// <summary>Page orientation.</summary>
    public PageOrientation PageOrientation { get; set; }
    /// <summary>Name of the downloaded file.</summary>
    public string FileName { get; set; }
    /// <summary>Page header drawn on every page.</summary>
    public PdfHeader Header { get; set; }
    /// <summary>Repeats the column header row on every page.</summary>
    public bool IsRepeatHeader { get; set; }
    /// <summary>Lets wide tables overflow; the stand-in always fits the columns to the page width.</summary>
    public bool AllowHorizontalOverflow { get; set; }
}

/// <summary>Page header of a PDF export.</summary>
public class PdfHeader
{
    /// <summary>Distance from the top edge of the page, in points.</summary>
    public double FromTop { get; set; }
    /// <summary>Height reserved for the header, in points.</summary>
    public double Height { get; set; }
    /// <summary>Contents drawn in the header.</summary>
    public List<PdfHeaderFooterContent> Contents { get; set; }
}

/// <summary>One content of a PDF header.</summary>
public class PdfHeaderFooterContent
{
    /// <summary>Kind of content (text).</summary>
    public ContentType Type { get; set; }
    /// <summary>Text drawn.</summary>
    public string Value { get; set; }
    /// <summary>Position inside the header.</summary>
    public PdfPosition Position { get; set; }
    /// <summary>Font and colour.</summary>
    public PdfContentStyle Style { get; set; }
}

/// <summary>Position inside a PDF header, in points.</summary>
public class PdfPosition
{
    /// <summary>Horizontal offset from the left margin.</summary>
    public double X { get; set; }
    /// <summary>Vertical offset from the header top.</summary>
    public double Y { get; set; }
}

/// <summary>Style of a PDF header content.</summary>
public class PdfContentStyle
{
    /// <summary>Text colour, "#RRGGBB".</summary>
    public string TextBrushColor { get; set; }
    /// <summary>Font size in points.</summary>
    public double FontSize { get; set; }
}

/// <summary>A row written under a parent row in an Excel export.</summary>
public class ExcelDetailTemplateRow
{
    /// <summary>Cells of the row.</summary>
    public List<ExcelDetailTemplateCell> Cells { get; set; }
}

/// <summary>A cell of an <see cref="ExcelDetailTemplateRow"/>.</summary>
public class ExcelDetailTemplateCell
{
    /// <summary>Value written.</summary>
    public object CellValue { get; set; }
    /// <summary>Zero-based column position inside the detail rows.</summary>
    public int Index { get; set; }
}
