// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using System.Collections;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids.Internal;

namespace Syncfusion.Blazor.Grids;

/// <summary>A data grid rendered as an HTML table: columns with formats and templates, sorting, search,
/// paging, row/cell selection, cell (batch) and row (normal) editing, detail rows, context menu, command
/// buttons and Excel/PDF export. Columns, settings and events come from child components.</summary>
public partial class SfGrid<TValue> : ComponentBase, IGridHost
{
    [Inject] private IJSRuntime JS { get; set; }

    /// <summary>Allows <see cref="ExportToExcelAsync"/>.</summary>
    [Parameter] public bool AllowExcelExport { get; set; }
    /// <summary>Shows a filter icon on the headers; it opens a filter bar (one "contains" text box per column).</summary>
    [Parameter] public bool AllowFiltering { get; set; }
    /// <summary>Grouping flag (not rendered by the stand-in).</summary>
    [Parameter] public bool AllowGrouping { get; set; }
    /// <summary>Enables the grid's own keyboard navigation.</summary>
    [Parameter] public bool AllowKeyboard { get; set; } = true;
    /// <summary>Multi-column sorting flag (the stand-in sorts on one column).</summary>
    [Parameter] public bool AllowMultiSorting { get; set; }
    /// <summary>Shows the rows page by page (page size from <see cref="GridPageSettings"/>).</summary>
    [Parameter] public bool AllowPaging { get; set; }
    /// <summary>Allows <see cref="ExportToPdfAsync"/>.</summary>
    [Parameter] public bool AllowPdfExport { get; set; }
    /// <summary>Column reordering flag (by code: <see cref="ReorderColumnByTargetIndexAsync"/>).</summary>
    [Parameter] public bool AllowReordering { get; set; }
    /// <summary>Column resizing flag (not rendered by the stand-in).</summary>
    [Parameter] public bool AllowResizing { get; set; }
    /// <summary>Allows selecting rows and cells.</summary>
    [Parameter] public bool AllowSelection { get; set; } = true;
    /// <summary>Clicking a header sorts on its column (ascending, descending, none).</summary>
    [Parameter] public bool AllowSorting { get; set; }
    /// <summary>Lets cell text wrap; otherwise cells stay on one line.</summary>
    [Parameter] public bool AllowTextWrap { get; set; }
    /// <summary>Columns, settings, events, toolbar and data manager.</summary>
    [Parameter] public RenderFragment ChildContent { get; set; }
    /// <summary>Items of the right-click menu shown on the content (the rows and the space below them).</summary>
    [Parameter] public List<ContextMenuItemModel> ContextMenuItems { get; set; }
    /// <summary>The rows.</summary>
    [Parameter] public IEnumerable<TValue> DataSource { get; set; }
    /// <summary>Adaptive layout flag (no effect in the stand-in).</summary>
    [Parameter] public bool EnableAdaptiveUI { get; set; }
    /// <summary>Marks every other row with <c>e-altrow</c>.</summary>
    [Parameter] public bool EnableAlternateRowHighlight { get; set; }
    /// <summary>Marks every other row with <c>e-altrow</c>.</summary>
    [Parameter] public bool EnableAltRow { get; set; }
    /// <summary>Highlights the row under the mouse (class <c>e-gridhover</c>).</summary>
    [Parameter] public bool EnableHover { get; set; } = true;
    /// <summary>Infinite scrolling flag (the stand-in reads all rows).</summary>
    [Parameter] public bool EnableInfiniteScrolling { get; set; }
    /// <summary>Persistence flag (no effect in the stand-in).</summary>
    [Parameter] public bool EnablePersistence { get; set; }
    /// <summary>Keeps the header visible while the rows scroll.</summary>
    [Parameter] public bool EnableStickyHeader { get; set; }
    /// <summary>Virtualization flag (the stand-in renders all rows).</summary>
    [Parameter] public bool EnableVirtualization { get; set; }
    /// <summary>Frozen columns (not rendered by the stand-in).</summary>
    [Parameter] public int FrozenColumns { get; set; }
    /// <summary>Frozen rows (not rendered by the stand-in).</summary>
    [Parameter] public int FrozenRows { get; set; }
    /// <summary>Which grid lines are drawn (class <c>e-gridlines-*</c>).</summary>
    [Parameter] public GridLine GridLines { get; set; }
    /// <summary>Height (CSS; a bare number is pixels).</summary>
    [Parameter] public string Height { get; set; } = "auto";
    /// <summary>Element id.</summary>
    [Parameter] public string ID { get; set; }
    /// <summary>Filters (and row limit) applied to <see cref="DataSource"/>.</summary>
    [Parameter] public Query Query { get; set; }
    /// <summary>Row height in pixels.</summary>
    [Parameter] public double RowHeight { get; set; }
    /// <summary>Column chooser flag (not rendered by the stand-in).</summary>
    [Parameter] public bool ShowColumnChooser { get; set; }
    /// <summary>Column menu flag (not rendered by the stand-in).</summary>
    [Parameter] public bool ShowColumnMenu { get; set; }
    /// <summary>Width (CSS; a bare number is pixels).</summary>
    [Parameter] public string Width { get; set; } = "auto";
    /// <summary>Attributes that match no parameter: rendered on the root element; key handlers
    /// (<c>onkeydown</c>, <c>KeyDown</c>, <c>OnKeyDown</c>, <c>KeyboardDown</c>...) are attached to it.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> HtmlAttributes { get; set; }

    /// <summary>Index of the selected row (-1: none). As a parameter, a new value selects that row.</summary>
#pragma warning disable BL0007 // read back as the current selection
    [Parameter]
    public int SelectedRowIndex
    {
        get => m_selRows.Count > 0 ? m_selRows[^1] : -1;
        set { if (value != m_lastSelectedParam) { m_lastSelectedParam = value; m_pendingSelect = value; } }
    }
#pragma warning restore BL0007

    private readonly List<GridColumn> m_columns = new();
    private List<string> m_declaredColumns = new();
    private GridEvents<TValue> m_events;
    private GridEditSettings m_edit;
    private GridSelectionSettings m_sel;
    private GridKeySettings m_keys;
    private GridPageSettings m_pageSettings;
    private GridTemplates m_templates;
    private DataAdaptor m_adaptor;
    private List<TValue> m_all = new(), m_view = new();
    private List<GridElementClasses> m_rowClasses = new();
    private Dictionary<(int, int), GridElementClasses> m_cellClasses = new();
    private readonly List<int> m_selRows = new();
    private readonly List<(int RowIndex, int CellIndex)> m_selCells = new();
    private readonly HashSet<int> m_expanded = new();
    private int m_lastSelectedParam = -1, m_pendingSelect = -1, m_pageIndex = 1;
    private int m_editRow = -1, m_editCol = -1, m_rowEdit = -1, m_menuRow = -1;
    private string m_editText, m_sortField, m_search;
    private bool m_sortDesc, m_attached, m_rendered, m_needEvents, m_raiseDataBound, m_focusEditor, m_scrollToSelection, m_menuOpen;
    private double m_menuX, m_menuY;
    private Dictionary<string, string> m_rowEditValues = new();
    private readonly Dictionary<string, string> m_columnFilters = new();
    private bool m_showFilterBar;
    private object m_lastSource, m_lastQuery;
    private int m_lastCount = -1;

    /// <summary>Row count of a collection data source (-1 otherwise): a change rebinds even when the same list instance is passed.</summary>
    private int SourceCount => DataSource switch { ICollection<TValue> c => c.Count, IReadOnlyCollection<TValue> r => r.Count, _ => -1 };
    private ElementReference m_editorRef, m_contentRef;

    /// <summary>True while a cell editor (batch) or a row (normal editing) is open.</summary>
    public bool IsEdit => m_editRow >= 0 || m_rowEdit >= 0;
    /// <summary>The selected rows.</summary>
    public List<TValue> SelectedRecords => m_selRows.Where(i => i < m_view.Count).Select(i => m_view[i]).ToList();
    /// <summary>Number of rows after filtering and search, over all pages.</summary>
    public int TotalItemCount => m_all.Count;
    /// <summary>The rows currently shown (current page).</summary>
    public List<TValue> CurrentViewData => m_view.ToList();

    private SelectionMode SelMode => m_sel?.Mode ?? SelectionMode.Row;
    private bool MultiSelect => m_sel?.Type == SelectionType.Multiple;
    private bool BatchEditing => m_edit is { AllowEditing: true } && m_edit.Mode == EditMode.Batch;
    private GridColumn PrimaryKey => m_columns.FirstOrDefault(c => c.IsPrimaryKey);
    private List<(GridColumn Col, int Index)> VisibleColumns => m_columns.Select((c, i) => (c, i)).Where(x => x.c.Visible).ToList();

    #region lifecycle and registration

    /// <inheritdoc/>
    public override Task SetParametersAsync(ParameterView parameters)
    {
        var values = parameters.ToDictionary().ToDictionary(kv => kv.Key, kv => kv.Value);
        bool changed = false;
        foreach (var name in new[] { "Height", "Width" })
            if (values.TryGetValue(name, out var v) && v is not null and not string) { values[name] = Convert.ToString(v, CultureInfo.InvariantCulture); changed = true; }
        if (values.TryGetValue("RowHeight", out var rh) && rh is not null and not double) { values["RowHeight"] = Convert.ToDouble(rh, CultureInfo.InvariantCulture); changed = true; }
        foreach (var name in new[] { "FrozenRows", "FrozenColumns", "SelectedRowIndex" })
            if (values.TryGetValue(name, out var v) && v is not null and not int) { values[name] = Convert.ToInt32(v, CultureInfo.InvariantCulture); changed = true; }
        return base.SetParametersAsync(changed ? ParameterView.FromDictionary(values) : parameters);
    }

    /// <inheritdoc/>
    protected override void OnInitialized() => m_attached = true;

    /// <inheritdoc/>
    protected override async Task OnParametersSetAsync()
    {
        int count = SourceCount;
        if (!ReferenceEquals(DataSource, m_lastSource) || !ReferenceEquals(Query, m_lastQuery) || count != m_lastCount)
        {
            m_lastSource = DataSource;
            m_lastQuery = Query;
            ComputeView();
            if (m_rendered) await RaiseRowEventsAsync();
        }
        await ApplyPendingSelectionAsync();
    }

    /// <inheritdoc/>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender) m_rendered = true;
        if (m_needEvents)
        {
            await RaiseRowEventsAsync();
            await ApplyPendingSelectionAsync();
            StateHasChanged();
            return;
        }
        if (m_focusEditor)
        {
            m_focusEditor = false;
            // A column's edit template has no editor of the grid's own: the field in the edited cell takes the focus.
            try { if (m_editCol >= 0 && m_columns[m_editCol].EditTemplate != null) await JS.InvokeVoidAsync("sfBlazorGrid.focusEditor", m_contentRef); else await m_editorRef.FocusAsync(); }
            catch (Exception) { /* editor gone or template without input */ }
        }
        if (m_scrollToSelection && SelectedRowIndex >= 0)
        {
            m_scrollToSelection = false;
            try { await JS.InvokeVoidAsync("sfBlazorGrid.scrollRowIntoView", m_contentRef, SelectedRowIndex); } catch (Exception) { /* helper script absent */ }
        }
        if (m_raiseDataBound)
        {
            m_raiseDataBound = false;
            if (m_events?.DataBound.HasDelegate == true) await m_events.DataBound.InvokeAsync(null);
        }
    }

    void IGridHost.Register(object part, bool add)
    {
        switch (part)
        {
            case GridColumn c when add: if (!m_columns.Contains(c)) m_columns.Insert(InsertIndex(c), c); break;
            case GridColumn c: m_columns.Remove(c); break;
            case GridEvents<TValue> e: m_events = add ? e : m_events == e ? null : m_events; break;
            case GridEditSettings e: m_edit = add ? e : m_edit == e ? null : m_edit; break;
            case GridSelectionSettings s: m_sel = add ? s : m_sel == s ? null : m_sel; break;
            case GridKeySettings k: m_keys = add ? k : m_keys == k ? null : m_keys; break;
            case GridPageSettings p: m_pageSettings = add ? p : m_pageSettings == p ? null : m_pageSettings; break;
            case GridTemplates t: m_templates = add ? t : m_templates == t ? null : m_templates; break;
            case GridFilterSettings: break;
        }
        if (part is GridColumn || part is GridPageSettings) { if (part is GridPageSettings) ComputeView(); m_needEvents = true; }
        Render();
    }

    void IGridHost.DeclareColumns(List<string> keys) => m_declaredColumns = keys;

    /// <summary>A column's place among the declared ones (-1 when not declared in <see cref="GridColumns"/>).</summary>
    private int DeclaredIndex(GridColumn c) => m_declaredColumns.IndexOf(GridColumns.Key(c.Field, c.HeaderText));

    /// <summary>
    /// Where a new column goes: before the first column declared after it, so that one appearing in a
    /// later render takes its declared place (the others keep the order code gave them); else at the end.
    /// </summary>
    private int InsertIndex(GridColumn c)
    {
        int declared = DeclaredIndex(c), index = declared < 0 ? -1 : m_columns.FindIndex(x => DeclaredIndex(x) > declared);
        return index < 0 ? m_columns.Count : index;
    }

    void IGridHost.PartChanged()
    {
        if (AllowPaging) ComputeView();
        m_needEvents = true;
        Render();
    }

    void IDataManagerHost.SetAdaptor(DataAdaptor adaptor)
    {
        m_adaptor = adaptor;
        ComputeView();
        Render();
    }

    private void Render() { if (m_attached) StateHasChanged(); }

    private Task Run(Func<Task> action) => m_attached ? InvokeAsync(action) : action();

    #endregion

    #region data binding

    /// <summary>Reads the rows (DataSource + Query, or the adaptor), applies search, sort and paging.</summary>
    private void ComputeView()
    {
        IEnumerable<TValue> rows;
        if (m_adaptor != null)
        {
            var dm = new DataManagerRequest
            {
                RequiresCounts = true,
                Where = ColumnFilters().Concat(Query?.Filters ?? new()).ToList() is { Count: > 0 } where ? where : null,
                Search = string.IsNullOrEmpty(m_search) ? null : new List<SearchFilter> { new() { Key = m_search, Fields = m_columns.Where(c => !string.IsNullOrEmpty(c.Field)).Select(c => c.Field).ToList() } },
                Sorted = m_sortField == null ? null : new List<Sort> { new() { Name = m_sortField, Direction = m_sortDesc ? "descending" : "ascending" } },
            };
            object result = m_adaptor.Read(dm);
            IEnumerable list = result is DataResult dr ? dr.Result : result as IEnumerable;
            rows = list?.Cast<object>().OfType<TValue>().ToList() ?? new List<TValue>();
        }
        else
        {
            rows = DataSource ?? Enumerable.Empty<TValue>();
            if (Query != null) rows = Query.Apply(rows);
            foreach (var f in ColumnFilters()) rows = rows.Where(r => f.Matches(r) || FormatValue(m_columns.First(c => c.Field == f.Field), r).Contains((string)f.value, StringComparison.CurrentCultureIgnoreCase));
            if (!string.IsNullOrEmpty(m_search))
            {
                var fields = m_columns.Where(c => !string.IsNullOrEmpty(c.Field)).ToList();
                rows = rows.Where(r => fields.Any(c => FormatValue(c, r).Contains(m_search, StringComparison.CurrentCultureIgnoreCase)
                    || (ValueAccessor.Get(r, c.Field)?.ToString() ?? "").Contains(m_search, StringComparison.CurrentCultureIgnoreCase)));
            }
            if (m_sortField != null)
            {
                var cmp = Comparer<object>.Create((a, b) => WhereFilter.CompareValues(a, b) ?? 0);
                rows = m_sortDesc ? rows.OrderByDescending(r => ValueAccessor.Get(r, m_sortField), cmp) : rows.OrderBy(r => ValueAccessor.Get(r, m_sortField), cmp);
            }
        }
        m_all = rows.ToList();
        m_lastCount = SourceCount;
        if (AllowPaging)
        {
            int size = RowsPerPage;
            m_pageIndex = Math.Clamp(m_pageIndex, 1, Math.Max(1, (m_all.Count + size - 1) / size));
            m_view = m_all.Skip((m_pageIndex - 1) * size).Take(size).ToList();
        }
        else m_view = m_all;
        m_selRows.RemoveAll(i => i >= m_view.Count);
        m_selCells.RemoveAll(c => c.RowIndex >= m_view.Count);
        m_expanded.RemoveWhere(i => i >= m_view.Count);
        if (m_editRow >= m_view.Count) m_editRow = m_editCol = -1;
        if (m_rowEdit >= m_view.Count) m_rowEdit = -1;
        m_rowClasses = m_view.Select(_ => new GridElementClasses()).ToList();
        m_cellClasses = new();
        m_needEvents = true;
    }

    /// <summary>The filter-bar texts as "contains" filters on their columns.</summary>
    private List<WhereFilter> ColumnFilters() => m_columnFilters.Where(kv => !string.IsNullOrEmpty(kv.Value) && m_columns.Any(c => c.Field == kv.Key))
        .Select(kv => new WhereFilter { Field = kv.Key, Operator = "contains", value = kv.Value, IgnoreCase = true }).ToList();

    private int RowsPerPage => Math.Max(1, m_pageSettings?.PageSize ?? 12);

    /// <summary>Raises RowDataBound and QueryCellInfo for every row and visible cell, collecting the CSS classes they add.</summary>
    private async Task RaiseRowEventsAsync()
    {
        m_needEvents = false;
        m_raiseDataBound = true;
        var rowClasses = m_view.Select(_ => new GridElementClasses()).ToList();
        var cellClasses = new Dictionary<(int, int), GridElementClasses>();
        var view = m_view;
        if (m_events != null && (m_events.RowDataBound.HasDelegate || m_events.QueryCellInfo.HasDelegate))
        {
            var cols = VisibleColumns;
            for (int i = 0; i < view.Count; i++)
            {
                if (m_events.RowDataBound.HasDelegate)
                    await m_events.RowDataBound.InvokeAsync(new RowDataBoundEventArgs<TValue> { Data = view[i], Row = rowClasses[i] });
                if (!m_events.QueryCellInfo.HasDelegate) continue;
                foreach (var (col, ci) in cols)
                {
                    var cell = new GridElementClasses();
                    await m_events.QueryCellInfo.InvokeAsync(new QueryCellInfoEventArgs<TValue> { Data = view[i], Column = col, Cell = cell });
                    if (cell.Classes.Count > 0) cellClasses[(i, ci)] = cell;
                }
            }
        }
        if (!ReferenceEquals(view, m_view)) return;
        m_rowClasses = rowClasses;
        m_cellClasses = cellClasses;
    }

    private async Task RebindAsync()
    {
        ComputeView();
        if (m_rendered) await RaiseRowEventsAsync();
        Render();
    }

    private async Task ApplyPendingSelectionAsync()
    {
        if (m_pendingSelect < 0 || m_pendingSelect >= m_view.Count) return;
        int index = m_pendingSelect;
        m_pendingSelect = -1;
        await SelectRowCoreAsync(index, false, false);
    }

    private Task RaiseActionBeginAsync() => m_events?.OnActionBegin.HasDelegate == true ? m_events.OnActionBegin.InvokeAsync(new ActionEventArgs<TValue>()) : Task.CompletedTask;

    #endregion

    #region values and formats

    /// <summary>Formats a cell value with the column's format and the current culture.</summary>
    internal static string FormatValue(GridColumn col, object row) => FormatObject(ValueAccessor.Get(row, col.Field), col.Format);

    internal static string FormatObject(object value, string format)
    {
        if (value == null) return "";
        if (value is IFormattable f)
        {
            try { return f.ToString(string.IsNullOrEmpty(format) ? null : format, CultureInfo.CurrentCulture); }
            catch (FormatException) { return f.ToString(null, CultureInfo.CurrentCulture); }
        }
        return value.ToString();
    }

    /// <summary>Text put in a cell editor: numbers without group separators, dates in the column's date format.</summary>
    private static string EditText(GridColumn col, object value) => value switch
    {
        null => "",
        DateTime d => d.ToString(!string.IsNullOrEmpty(col.Format) && col.Format.Contains('y') ? col.Format : d.TimeOfDay == TimeSpan.Zero ? "dd/MM/yyyy" : "dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture),
        IFormattable f => f.ToString(null, CultureInfo.CurrentCulture),
        _ => value.ToString(),
    };

    private static string CssSize(string size) => string.IsNullOrWhiteSpace(size) ? null : double.TryParse(size, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? size + "px" : size;

    private static string Align(TextAlign a) => a switch { TextAlign.Right => "right", TextAlign.Center => "center", _ => "left" };

    private bool IsCellEditable(GridColumn col) => col.AllowEditing && !string.IsNullOrEmpty(col.Field) && col.Commands.Count == 0;

    #endregion
}
