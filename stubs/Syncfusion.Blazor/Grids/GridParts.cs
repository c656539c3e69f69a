// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.RenderTree;
using Syncfusion.Blazor.Data;

namespace Syncfusion.Blazor.Grids;

/// <summary>What the grid's child components (columns, settings, events) talk to.</summary>
internal interface IGridHost : IDataManagerHost
{
    /// <summary>Adds (or removes) a column, settings, templates or events component.</summary>
    void Register(object part, bool add);
    /// <summary>Tells the grid that a part's settings changed, so it renders again.</summary>
    void PartChanged();
    /// <summary>Gives the columns in their declared order (keys from <see cref="GridColumns.Key"/>).</summary>
    void DeclareColumns(List<string> keys);
}

/// <summary>Shared code of the grid's child components: registration and change detection.</summary>
internal static class GridPart
{
    /// <summary>Registers <paramref name="part"/> on first use and asks for a new render when its signature changes.</summary>
    internal static void Update(IGridHost host, object part, ref string signature, string current)
    {
        if (host == null) return;
        if (signature == null) host.Register(part, true);
        else if (signature != current) host.PartChanged();
        signature = current;
    }
}

/// <summary>Holds the grid's <see cref="GridColumn"/> components.</summary>
public class GridColumns : ComponentBase
{
    [CascadingParameter] internal IGridHost Host { get; set; }
    /// <summary>The columns.</summary>
    [Parameter] public RenderFragment ChildContent { get; set; }
    /// <summary>Attributes that match no parameter.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> HtmlAttributes { get; set; }

    /// <summary>What tells a declared column from the others: its field and header text.</summary>
    internal static string Key(object field, object headerText) => $"{field}|{headerText}";

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddContent(0, ChildContent);
        // The columns in the order this render declares them, so that the grid puts a column that
        // appears in a later render at its place rather than after the others.
#pragma warning disable BL0006
        var frames = builder.GetFrames();
        var keys = new List<string>();
        for (int i = 0; i < frames.Count; i++)
        {
            if (frames.Array[i].FrameType != RenderTreeFrameType.Component || frames.Array[i].ComponentType != typeof(GridColumn)) continue;
            var attributes = frames.Array.Skip(i + 1).Take(frames.Array[i].ComponentSubtreeLength - 1).Where(f => f.FrameType == RenderTreeFrameType.Attribute).ToList();
            keys.Add(Key(attributes.LastOrDefault(f => f.AttributeName == "Field").AttributeValue, attributes.LastOrDefault(f => f.AttributeName == "HeaderText").AttributeValue));
        }
#pragma warning restore BL0006
        Host?.DeclareColumns(keys);
    }
}

/// <summary>A grid column; also usable as a plain object (export column lists).</summary>
public class GridColumn : ComponentBase, IDisposable
{
    [CascadingParameter] internal IGridHost Host { get; set; }
    internal List<GridCommandColumn> Commands { get; } = new();
    private string m_signature;

    /// <summary>Whether the column's cells can be edited.</summary>
    [Parameter] public bool AllowEditing { get; set; } = true;
    /// <summary>Child content (command buttons).</summary>
    [Parameter] public RenderFragment ChildContent { get; set; }
    /// <summary>Value given to the field of a new row.</summary>
    [Parameter] public object DefaultValue { get; set; }
    /// <summary>Shows a boolean value as a check box.</summary>
    [Parameter] public bool DisplayAsCheckBox { get; set; }
    /// <summary>Editor shown while a cell is edited; the context is the row.</summary>
    [Parameter] public RenderFragment<object> EditTemplate { get; set; }
    /// <summary>Field (property path) shown.</summary>
    [Parameter] public string Field { get; set; }
    /// <summary>Format string (N2, C2, dd/MM/yyyy...) applied with the current culture.</summary>
    [Parameter] public string Format { get; set; }
    /// <summary>Header text.</summary>
    [Parameter] public string HeaderText { get; set; }
    /// <summary>Alignment of the header text.</summary>
    [Parameter] public TextAlign HeaderTextAlign { get; set; }
    /// <summary>Marks the column holding the row key.</summary>
    [Parameter] public bool IsPrimaryKey { get; set; }
    /// <summary>Maximum width (CSS; a bare number is pixels).</summary>
    [Parameter] public string MaxWidth { get; set; }
    /// <summary>Minimum width (CSS; a bare number is pixels).</summary>
    [Parameter] public string MinWidth { get; set; }
    /// <summary>Cell content; the context is the row.</summary>
    [Parameter] public RenderFragment<object> Template { get; set; }
    /// <summary>Alignment of the cells.</summary>
    [Parameter] public TextAlign TextAlign { get; set; }
    /// <summary>Data type of the column.</summary>
    [Parameter] public ColumnType Type { get; set; }
    /// <summary>Whether the column is shown.</summary>
    [Parameter] public bool Visible { get; set; } = true;
    /// <summary>Width (CSS; a bare number is pixels; "auto").</summary>
    [Parameter] public string Width { get; set; }
    /// <summary>Attributes that match no parameter.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> HtmlAttributes { get; set; }

    /// <inheritdoc/>
    protected override void OnParametersSet() => GridPart.Update(Host, this, ref m_signature,
        $"{AllowEditing}|{DisplayAsCheckBox}|{Field}|{Format}|{HeaderText}|{HeaderTextAlign}|{IsPrimaryKey}|{MaxWidth}|{MinWidth}|{TextAlign}|{Type}|{Visible}|{Width}|{Template != null}|{EditTemplate != null}");

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (ChildContent == null) return;
        builder.OpenComponent<CascadingValue<GridColumn>>(0);
        builder.AddComponentParameter(1, "Value", this);
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", ChildContent);
        builder.CloseComponent();
    }

    /// <inheritdoc/>
    public void Dispose() => Host?.Register(this, false);
}

/// <summary>Holds the command buttons of a column.</summary>
public class GridCommandColumns : ComponentBase
{
    /// <summary>The <see cref="GridCommandColumn"/> buttons.</summary>
    [Parameter] public RenderFragment ChildContent { get; set; }
    /// <summary>Attributes that match no parameter.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> HtmlAttributes { get; set; }
    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddContent(0, ChildContent);
}

/// <summary>A command button (edit, delete, save, cancel) shown in each row of its column.</summary>
public class GridCommandColumn : ComponentBase, IDisposable
{
    [CascadingParameter] internal GridColumn Column { get; set; }
    [CascadingParameter] internal IGridHost Host { get; set; }
    private string m_signature;

    /// <summary>Built-in action of the button.</summary>
    [Parameter] public CommandButtonType Type { get; set; }
    /// <summary>Look of the button.</summary>
    [Parameter] public CommandButtonOptions ButtonOption { get; set; }
    /// <summary>Attributes that match no parameter.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> HtmlAttributes { get; set; }

    /// <inheritdoc/>
    protected override void OnParametersSet()
    {
        if (m_signature == null && Column != null && !Column.Commands.Contains(this)) Column.Commands.Add(this);
        string sig = $"{Type}|{ButtonOption?.IconCss}|{ButtonOption?.CssClass}";
        if (sig != m_signature) Host?.PartChanged();
        m_signature = sig;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        Column?.Commands.Remove(this);
        Host?.PartChanged();
    }
}

/// <summary>Connects the grid's events to the page's handlers.</summary>
public class GridEvents<TValue> : ComponentBase, IDisposable
{
    [CascadingParameter] internal IGridHost Host { get; set; }
    private string m_signature;

    /// <summary>Before the selected cell is deselected.</summary>
    [Parameter] public EventCallback<CellDeselectEventArgs<TValue>> CellDeselecting { get; set; }
    /// <summary>After an edited cell value has been written.</summary>
    [Parameter] public EventCallback<CellSavedArgs<TValue>> CellSaved { get; set; }
    /// <summary>After a cell has been selected.</summary>
    [Parameter] public EventCallback<CellSelectEventArgs<TValue>> CellSelected { get; set; }
    /// <summary>When a command button is clicked.</summary>
    [Parameter] public EventCallback<CommandClickEventArgs<TValue>> CommandClicked { get; set; }
    /// <summary>When a context-menu item is clicked.</summary>
    [Parameter] public EventCallback<ContextMenuClickEventArgs<TValue>> ContextMenuItemClicked { get; set; }
    /// <summary>After the rows have been bound and rendered.</summary>
    [Parameter] public EventCallback<object> DataBound { get; set; }
    /// <summary>For each parent row of an Excel export, to supply its detail rows.</summary>
    [Parameter] public Action<ExcelDetailTemplateEventArgs<TValue>> ExcelDetailTemplateExporting { get; set; }
    /// <summary>Before a grid action (sort, search, paging, refresh, row edit).</summary>
    [Parameter] public EventCallback<ActionEventArgs<TValue>> OnActionBegin { get; set; }
    /// <summary>Before a row enters normal editing.</summary>
    [Parameter] public EventCallback<BeginEditArgs<TValue>> OnBeginEdit { get; set; }
    /// <summary>Before a cell editor opens.</summary>
    [Parameter] public EventCallback<CellEditArgs<TValue>> OnCellEdit { get; set; }
    /// <summary>Before an edited cell value is written.</summary>
    [Parameter] public EventCallback<CellSaveArgs<TValue>> OnCellSave { get; set; }
    /// <summary>When a row is clicked.</summary>
    [Parameter] public EventCallback<RecordClickEventArgs<TValue>> OnRecordClick { get; set; }
    /// <summary>When a row is double-clicked.</summary>
    [Parameter] public EventCallback<RecordDoubleClickEventArgs<TValue>> OnRecordDoubleClick { get; set; }
    /// <summary>For each cell after data binding.</summary>
    [Parameter] public EventCallback<QueryCellInfoEventArgs<TValue>> QueryCellInfo { get; set; }
    /// <summary>For each row after data binding.</summary>
    [Parameter] public EventCallback<RowDataBoundEventArgs<TValue>> RowDataBound { get; set; }
    /// <summary>Before a row is selected.</summary>
    [Parameter] public EventCallback<RowSelectingEventArgs<TValue>> RowSelecting { get; set; }
    /// <summary>Attributes that match no parameter.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> HtmlAttributes { get; set; }

    /// <inheritdoc/>
    protected override void OnParametersSet() => GridPart.Update(Host, this, ref m_signature, $"{RowDataBound.HasDelegate}|{QueryCellInfo.HasDelegate}");
    /// <inheritdoc/>
    public void Dispose() => Host?.Register(this, false);
}

/// <summary>Editing options of the grid.</summary>
public class GridEditSettings : ComponentBase, IDisposable
{
    [CascadingParameter] internal IGridHost Host { get; set; }
    private string m_signature;
    /// <summary>Allows adding rows.</summary>
    [Parameter] public bool AllowAdding { get; set; }
    /// <summary>Allows deleting rows.</summary>
    [Parameter] public bool AllowDeleting { get; set; }
    /// <summary>Allows editing cells.</summary>
    [Parameter] public bool AllowEditing { get; set; }
    /// <summary>Lets Tab move the editor on to the next row.</summary>
    [Parameter] public bool AllowNextRowEdit { get; set; }
    /// <summary>Batch (cell by cell) or Normal (row) editing.</summary>
    [Parameter] public EditMode Mode { get; set; }
    /// <summary>Where new rows are added.</summary>
    [Parameter] public NewRowPosition NewRowPosition { get; set; }
    /// <summary>Asks before saving a batch (not shown by the stand-in: cells are written as they are saved).</summary>
    [Parameter] public bool ShowConfirmDialog { get; set; } = true;
    /// <summary>Asks before deleting (not shown by the stand-in).</summary>
    [Parameter] public bool ShowDeleteConfirmDialog { get; set; }
    /// <summary>Attributes that match no parameter.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> HtmlAttributes { get; set; }
    /// <inheritdoc/>
    protected override void OnParametersSet() => GridPart.Update(Host, this, ref m_signature, $"{AllowAdding}|{AllowDeleting}|{AllowEditing}|{AllowNextRowEdit}|{Mode}|{NewRowPosition}");
    /// <inheritdoc/>
    public void Dispose() => Host?.Register(this, false);
}

/// <summary>Filter options of the grid.</summary>
public class GridFilterSettings : ComponentBase, IDisposable
{
    [CascadingParameter] internal IGridHost Host { get; set; }
    private string m_signature;
    /// <summary>Filter UI kind.</summary>
    [Parameter] public FilterType Type { get; set; }
    /// <summary>Attributes that match no parameter.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> HtmlAttributes { get; set; }
    /// <inheritdoc/>
    protected override void OnParametersSet() => GridPart.Update(Host, this, ref m_signature, Type.ToString());
    /// <inheritdoc/>
    public void Dispose() => Host?.Register(this, false);
}

/// <summary>Selection options of the grid.</summary>
public class GridSelectionSettings : ComponentBase, IDisposable
{
    [CascadingParameter] internal IGridHost Host { get; set; }
    private string m_signature;
    /// <summary>Row, cell or both.</summary>
    [Parameter] public SelectionMode Mode { get; set; }
    /// <summary>Single or multiple selection.</summary>
    [Parameter] public SelectionType Type { get; set; }
    /// <summary>With multiple selection, a plain click toggles a row without clearing the others.</summary>
    [Parameter] public bool EnableSimpleMultiRowSelection { get; set; }
    /// <summary>Clicking a selected row deselects it.</summary>
    [Parameter] public bool EnableToggle { get; set; } = true;
    /// <summary>Attributes that match no parameter.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> HtmlAttributes { get; set; }
    /// <inheritdoc/>
    protected override void OnParametersSet() => GridPart.Update(Host, this, ref m_signature, $"{Mode}|{Type}|{EnableSimpleMultiRowSelection}|{EnableToggle}");
    /// <inheritdoc/>
    public void Dispose() => Host?.Register(this, false);
}

/// <summary>Keys of the grid's own keyboard navigation; an empty string disables that move.</summary>
public class GridKeySettings : ComponentBase, IDisposable
{
    [CascadingParameter] internal IGridHost Host { get; set; }
    private string m_signature;
    /// <summary>Key moving the selection down ("ArrowDown"; "" disables).</summary>
    [Parameter] public string MoveDownCell { get; set; } = "ArrowDown";
    /// <summary>Key moving the selection up ("ArrowUp"; "" disables).</summary>
    [Parameter] public string MoveUpCell { get; set; } = "ArrowUp";
    /// <summary>Attributes that match no parameter.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> HtmlAttributes { get; set; }
    /// <inheritdoc/>
    protected override void OnParametersSet() => GridPart.Update(Host, this, ref m_signature, $"{MoveDownCell}|{MoveUpCell}");
    /// <inheritdoc/>
    public void Dispose() => Host?.Register(this, false);
}

/// <summary>Paging options of the grid.</summary>
public class GridPageSettings : ComponentBase, IDisposable
{
    [CascadingParameter] internal IGridHost Host { get; set; }
    private string m_signature;
    /// <summary>Rows per page.</summary>
    [Parameter] public int PageSize { get; set; } = 12;
    /// <summary>Attributes that match no parameter.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> HtmlAttributes { get; set; }
    /// <inheritdoc/>
    protected override void OnParametersSet() => GridPart.Update(Host, this, ref m_signature, PageSize.ToString());
    /// <inheritdoc/>
    public void Dispose() => Host?.Register(this, false);
}

/// <summary>Infinite scrolling options (the stand-in reads all rows at once).</summary>
public class GridInfiniteScrollSettings : ComponentBase
{
    /// <summary>Keeps loaded blocks in memory.</summary>
    [Parameter] public bool EnableCache { get; set; }
    /// <summary>Attributes that match no parameter.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> HtmlAttributes { get; set; }
}

/// <summary>Templates of the grid: detail rows and the empty-grid message.</summary>
public class GridTemplates : ComponentBase, IDisposable
{
    [CascadingParameter] internal IGridHost Host { get; set; }
    private string m_signature;
    /// <summary>Content of a row's expandable detail row; the context is the row.</summary>
    [Parameter] public RenderFragment<object> DetailTemplate { get; set; }
    /// <summary>Shown when the grid has no rows.</summary>
    [Parameter] public RenderFragment<EmptyRecordTemplateContext> EmptyRecordTemplate { get; set; }
    /// <summary>Attributes that match no parameter.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> HtmlAttributes { get; set; }
    /// <inheritdoc/>
    protected override void OnParametersSet() => GridPart.Update(Host, this, ref m_signature, $"{DetailTemplate != null}|{EmptyRecordTemplate != null}");
    /// <inheritdoc/>
    public void Dispose() => Host?.Register(this, false);
}
