// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Data;

namespace Syncfusion.Blazor.Grids;

public partial class SfGrid<TValue>
{
    private static readonly string[] s_keyDownNames = { "onkeydown", "OnKeyDown", "KeyDown", "KeyboardDown" };
    private static readonly string[] s_keyPressNames = { "onkeypress", "OnKeyPress", "KeyPress" };
    private static readonly string[] s_keyUpNames = { "onkeyup", "OnKeyup", "OnKeyUp", "KeyUp", "KeyboardUp" };
    private int m_editToken;
    private System.Runtime.CompilerServices.StrongBox<bool> m_templateKeys = new();

    /// <summary>The unmatched attributes to render on the root element: key handlers under their DOM
    /// names (string values of the non-DOM names are dropped), without class/style/id (merged separately).</summary>
    private IEnumerable<KeyValuePair<string, object>> RootAttributes()
    {
        if (HtmlAttributes == null) yield break;
        foreach (var kv in HtmlAttributes)
        {
            if (kv.Key is "class" or "style" or "id") continue;
            string dom = s_keyDownNames.Contains(kv.Key) ? "onkeydown" : s_keyPressNames.Contains(kv.Key) ? "onkeypress" : s_keyUpNames.Contains(kv.Key) ? "onkeyup" : kv.Key;
            if (dom != kv.Key && kv.Value is string) continue;
            yield return new(dom, kv.Value);
        }
    }

    private object Attr(string name) => HtmlAttributes != null && HtmlAttributes.TryGetValue(name, out var v) ? v : null;

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        var cols = VisibleColumns;
        bool detail = m_templates?.DetailTemplate != null;
        bool sticky = EnableStickyHeader || (Height != null && Height != "auto");
        // Whether the open cell's template handles keydown, for the keys pressed in what this render shows.
        var templateKeys = m_templateKeys = new();
        b.OpenElement(0, "div");
        b.AddMultipleAttributes(1, RootAttributes());
        b.AddAttribute(2, "id", (object)(ID ?? Attr("id")?.ToString()));
        b.AddAttribute(3, "class", string.Join(" ", new[] { "e-control e-grid e-lib", EnableHover ? "e-gridhover" : null, "e-gridlines-" + GridLines.ToString().ToLowerInvariant(),
            AllowTextWrap ? "e-wrap" : null, AllowSelection ? null : "e-noselect", Attr("class")?.ToString() }.Where(c => !string.IsNullOrEmpty(c))));
        b.AddAttribute(4, "style", $"display:flex;flex-direction:column;width:{CssSize(Width) ?? "auto"};height:{CssSize(Height) ?? "auto"};{Attr("style")}");
        b.OpenComponent<CascadingValue<IGridHost>>(5);
        b.AddComponentParameter(6, "Value", this);
        b.AddComponentParameter(7, "IsFixed", true);
        b.AddComponentParameter(8, "ChildContent", ChildContent);
        b.CloseComponent();

        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "e-gridcontent e-content");
        b.AddAttribute(12, "style", "flex:1 1 auto;overflow:auto;min-height:0;position:relative;outline:none");
        b.AddAttribute(13, "tabindex", "0");
        b.AddAttribute(14, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnContentKeyDownAsync(e, templateKeys.Value)));
        if (ContextMenuItems?.Count > 0)
        {
            // The menu's target is the content: a right-click below the rows opens it with no row.
            b.AddAttribute(38, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OpenContextMenu(-1, e)));
            b.AddEventPreventDefaultAttribute(39, "oncontextmenu", true);
        }
        b.AddElementReferenceCapture(15, r => m_contentRef = r);
        b.OpenElement(16, "table");
        b.AddAttribute(17, "class", "e-table");
        b.AddAttribute(18, "role", "grid");
        b.AddAttribute(19, "style", "width:100%;border-collapse:collapse" + (AllowTextWrap ? "" : ";white-space:nowrap"));
        if (cols.Count > 0)
        {
            b.OpenElement(20, "thead");
            b.AddAttribute(21, "class", "e-gridheader");
            b.OpenElement(22, "tr");
            b.AddAttribute(23, "class", "e-columnheader");
            if (detail)
            {
                b.OpenElement(24, "th");
                b.AddAttribute(25, "class", "e-headercell e-detailheadercell");
                b.AddAttribute(26, "style", "width:30px" + (sticky ? ";position:sticky;top:0;z-index:2;background:var(--e-grid-header-bg,#f8f9fa)" : ""));
                b.CloseElement();
            }
            foreach (var (col, ci) in cols)
            {
                b.OpenRegion(27);
                RenderHeaderCell(b, col, sticky);
                b.CloseRegion();
            }
            b.CloseElement();
            if (AllowFiltering && m_showFilterBar) { b.OpenRegion(28); RenderFilterBar(b, cols, detail, sticky); b.CloseRegion(); }
            b.CloseElement();

            b.OpenElement(30, "tbody");
            for (int i = 0; i < m_view.Count; i++)
            {
                b.OpenRegion(31);
                RenderRow(b, i, cols, detail);
                b.CloseRegion();
            }
            if (m_view.Count == 0)
            {
                b.OpenElement(32, "tr");
                b.AddAttribute(33, "class", "e-emptyrow");
                b.OpenElement(34, "td");
                b.AddAttribute(35, "colspan", cols.Count + (detail ? 1 : 0));
                if (m_templates?.EmptyRecordTemplate != null) b.AddContent(36, m_templates.EmptyRecordTemplate(new EmptyRecordTemplateContext()));
                else b.AddContent(37, "Aucun enregistrement à afficher");
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        if (AllowPaging) { b.OpenRegion(40); RenderPager(b); b.CloseRegion(); }
        if (m_menuOpen && ContextMenuItems?.Count > 0) { b.OpenRegion(41); RenderContextMenu(b); b.CloseRegion(); }
        b.CloseElement();
    }

    private void RenderHeaderCell(RenderTreeBuilder b, GridColumn col, bool sticky)
    {
        bool sorted = m_sortField != null && m_sortField == col.Field;
        b.OpenElement(0, "th");
        b.AddAttribute(1, "class", "e-headercell" + (sorted ? " e-sorted" : ""));
        b.AddAttribute(2, "style", $"text-align:{Align(col.HeaderTextAlign)}"
            + (CssSize(col.Width) is string w && w != "auto" ? $";width:{w}" : "")
            + (CssSize(col.MinWidth) is string mi ? $";min-width:{mi}" : "") + (CssSize(col.MaxWidth) is string ma ? $";max-width:{ma}" : "")
            + (sticky ? ";position:sticky;top:0;z-index:1;background:var(--e-grid-header-bg,#f8f9fa)" : "") + (AllowSorting && !string.IsNullOrEmpty(col.Field) ? ";cursor:pointer" : ""));
        if (AllowSorting && !string.IsNullOrEmpty(col.Field)) b.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortByAsync(col.Field)));
        b.OpenElement(4, "span");
        b.AddAttribute(5, "class", "e-headertext");
        b.AddContent(6, col.HeaderText ?? col.Field);
        b.CloseElement();
        if (AllowFiltering && !string.IsNullOrEmpty(col.Field))
        {
            b.OpenElement(10, "span");
            b.AddAttribute(11, "class", "e-filtermenudiv e-icons" + (!string.IsNullOrEmpty(m_columnFilters.GetValueOrDefault(col.Field)) ? " e-filtered" : ""));
            b.AddAttribute(12, "title", "Filtrer");
            b.AddAttribute(13, "style", "cursor:pointer;float:right;padding:0 2px");
            b.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => m_showFilterBar = !m_showFilterBar));
            b.AddEventStopPropagationAttribute(15, "onclick", true);
            b.AddContent(16, "▾");
            b.CloseElement();
        }
        if (sorted)
        {
            b.OpenElement(7, "span");
            b.AddAttribute(8, "class", "e-sortfilterdiv " + (m_sortDesc ? "e-descending" : "e-ascending"));
            b.AddContent(9, m_sortDesc ? " ▼" : " ▲");
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderFilterBar(RenderTreeBuilder b, List<(GridColumn Col, int Index)> cols, bool detail, bool sticky)
    {
        b.OpenElement(0, "tr");
        b.AddAttribute(1, "class", "e-filterbar");
        if (detail) { b.OpenElement(2, "th"); b.AddAttribute(3, "class", "e-filterbarcell"); b.CloseElement(); }
        foreach (var (col, _) in cols)
        {
            b.OpenRegion(4);
            b.OpenElement(0, "th");
            b.AddAttribute(1, "class", "e-filterbarcell");
            if (sticky) b.AddAttribute(2, "style", "position:sticky;top:1.8em;z-index:1;background:var(--e-grid-header-bg,#f8f9fa)");
            if (!string.IsNullOrEmpty(col.Field))
            {
                string field = col.Field;
                b.OpenElement(3, "input");
                b.AddAttribute(4, "class", "e-input e-filtertext");
                b.AddAttribute(5, "style", "width:100%;box-sizing:border-box");
                b.AddAttribute(6, "value", m_columnFilters.GetValueOrDefault(field));
                // The column is filtered on every keystroke, unlike Syncfusion's filter bar, which
                // by default (FilterBarMode.OnEnter) filters only when Enter is pressed.
                b.AddAttribute(7, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => FilterColumnAsync(field, e.Value?.ToString())));
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseRegion();
        }
        b.CloseElement();
    }

    private async Task FilterColumnAsync(string field, string text)
    {
        m_columnFilters[field] = text;
        await RaiseActionBeginAsync();
        m_pageIndex = 1;
        await RebindAsync();
    }

    private void RenderRow(RenderTreeBuilder b, int i, List<(GridColumn Col, int Index)> cols, bool detail)
    {
        var row = m_view[i];
        bool selected = m_selRows.Contains(i) && SelMode != SelectionMode.Cell;
        var classes = i < m_rowClasses.Count ? m_rowClasses[i].Classes : null;
        b.OpenElement(0, "tr");
        b.AddAttribute(1, "class", "e-row" + ((EnableAltRow || EnableAlternateRowHighlight) && i % 2 == 1 ? " e-altrow" : "") + (classes?.Count > 0 ? " " + string.Join(" ", classes) : ""));
        b.AddAttribute(2, "aria-rowindex", (i + 1).ToString(CultureInfo.InvariantCulture));
        b.AddAttribute(3, "aria-selected", selected ? "true" : "false");
        if (ContextMenuItems?.Count > 0)
        {
            b.AddAttribute(4, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OpenContextMenu(i, e)));
            b.AddEventPreventDefaultAttribute(5, "oncontextmenu", true);
            b.AddEventStopPropagationAttribute(20, "oncontextmenu", true);
        }
        if (detail)
        {
            bool open = m_expanded.Contains(i);
            b.OpenElement(6, "td");
            b.AddAttribute(7, "class", open ? "e-detailrowexpand" : "e-detailrowcollapse");
            b.AddAttribute(8, "style", "cursor:pointer;text-align:center");
            b.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleDetail(i)));
            b.AddContent(10, open ? "▾" : "▸");
            b.CloseElement();
        }
        foreach (var (col, ci) in cols)
        {
            b.OpenRegion(11);
            RenderCell(b, row, i, col, ci, selected);
            b.CloseRegion();
        }
        b.CloseElement();
        if (detail && m_expanded.Contains(i))
        {
            b.OpenElement(12, "tr");
            b.AddAttribute(13, "class", "e-detailrow");
            b.OpenElement(14, "td");
            b.AddAttribute(15, "class", "e-detailindentcell");
            b.CloseElement();
            b.OpenElement(16, "td");
            b.AddAttribute(17, "class", "e-detailcell");
            b.AddAttribute(18, "colspan", cols.Count);
            b.AddContent(19, m_templates.DetailTemplate(row));
            b.CloseElement();
            b.CloseElement();
        }
    }

    private void RenderCell(RenderTreeBuilder b, TValue row, int i, GridColumn col, int ci, bool rowSelected)
    {
        bool editing = m_editRow == i && m_editCol == ci;
        bool rowEditing = m_rowEdit == i && IsCellEditable(col) && !col.IsPrimaryKey;
        bool cellSelected = SelMode != SelectionMode.Row && m_selCells.Contains((i, ci));
        string css = "e-rowcell" + (rowSelected ? " e-selectionbackground e-active" : "") + (cellSelected ? " e-cellselectionbackground" : "")
            + (editing ? " e-editedbatchcell" : "") + (m_cellClasses.TryGetValue((i, ci), out var extra) ? " " + string.Join(" ", extra.Classes) : "");
        b.OpenElement(0, "td");
        b.AddAttribute(1, "class", css);
        b.AddAttribute(2, "aria-colindex", (ci + 1).ToString(CultureInfo.InvariantCulture));
        b.AddAttribute(3, "style", $"text-align:{Align(col.TextAlign)}" + (RowHeight > 0 ? $";height:{RowHeight.ToString(CultureInfo.InvariantCulture)}px" : "")
            + (AllowTextWrap ? "" : ";overflow:hidden;text-overflow:ellipsis"));
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => OnCellClickAsync(i, ci, e)));
        b.AddAttribute(5, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCellDoubleClickAsync(i, ci)));
        if (editing && col.EditTemplate != null)
        {
#pragma warning disable BL0006
            int debut = b.GetFrames().Count;
            b.AddContent(6, col.EditTemplate(row));
            // A template whose own elements handle keydown takes Enter itself: the grid leaves it to them.
            var frames = b.GetFrames();
            m_templateKeys.Value = frames.Array.Skip(debut).Take(frames.Count - debut).Any(f => f.FrameType == RenderTreeFrameType.Attribute && f.AttributeName == "onkeydown");
#pragma warning restore BL0006
        }
        else if (editing || rowEditing)
        {
            bool isBool = ValueAccessor.GetMemberType(row, col.Field) is var t && (Nullable.GetUnderlyingType(t) ?? t) == typeof(bool);
            string text = editing ? m_editText : m_rowEditValues.GetValueOrDefault(col.Field);
            int token = m_editToken;
            b.OpenElement(7, "input");
            b.AddAttribute(8, "class", "e-input e-field");
            b.AddAttribute(9, "id", col.Field);
            b.AddAttribute(10, "name", col.Field);
            b.AddAttribute(11, "style", $"width:100%;box-sizing:border-box;text-align:{Align(col.TextAlign)}");
            if (isBool)
            {
                b.AddAttribute(12, "type", "checkbox");
                b.AddAttribute(13, "checked", string.Equals(text, bool.TrueString, StringComparison.OrdinalIgnoreCase));
                b.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetEditorText(editing, col.Field, (e.Value is bool v && v).ToString())));
            }
            else
            {
                b.AddAttribute(15, "value", text);
                b.AddAttribute(16, "onfocus", "this.select()");
                b.AddAttribute(17, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetEditorText(editing, col.Field, e.Value?.ToString())));
                // The typed text stays the element's value: a render between two keystrokes does not send an older one back.
                b.SetUpdatesAttributeName("value");
            }
            if (editing)
            {
                b.AddAttribute(18, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => SaveOnBlurAsync(token)));
                b.AddElementReferenceCapture(19, r => m_editorRef = r);
            }
            b.CloseElement();
        }
        else if (col.Commands.Count > 0)
        {
            foreach (var cmd in col.Commands)
            {
                bool forEdit = cmd.Type is CommandButtonType.Save or CommandButtonType.Cancel;
                if (forEdit != (m_rowEdit == i)) continue;
                b.OpenRegion(20);
                b.OpenElement(0, "button");
                b.AddAttribute(1, "type", "button");
                b.AddAttribute(2, "class", "e-btn e-unboxed e-icon-btn " + cmd.ButtonOption?.CssClass);
                b.AddAttribute(3, "title", CommandLabel(cmd.Type));
                b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCommandAsync(i, cmd)));
                b.AddEventStopPropagationAttribute(5, "onclick", true);
                b.OpenElement(6, "span");
                b.AddAttribute(7, "class", "e-btn-icon " + cmd.ButtonOption?.IconCss);
                b.CloseElement();
                b.AddContent(8, CommandLabel(cmd.Type));
                b.CloseElement();
                b.CloseRegion();
            }
        }
        else if (col.Template != null) b.AddContent(21, col.Template(row));
        else if (col.DisplayAsCheckBox)
        {
            b.OpenElement(22, "input");
            b.AddAttribute(23, "type", "checkbox");
            b.AddAttribute(24, "disabled", true);
            b.AddAttribute(25, "checked", ValueAccessor.Get(row, col.Field) is true);
            b.CloseElement();
        }
        else b.AddContent(26, FormatValue(col, row));
        b.CloseElement();
    }

    /// <summary>
    /// The button titles and texts are fixed in French here, whereas Syncfusion takes them from its
    /// localizable resources.
    /// </summary>
    private static string CommandLabel(CommandButtonType type) => type switch
    {
        CommandButtonType.Edit => "Modifier",
        CommandButtonType.Delete => "Supprimer",
        CommandButtonType.Save => "Enregistrer",
        CommandButtonType.Cancel => "Annuler",
        _ => "",
    };

    private void RenderPager(RenderTreeBuilder b)
    {
        int pages = Math.Max(1, (m_all.Count + RowsPerPage - 1) / RowsPerPage);
        // The stub always shows a window of up to ten page numbers, unlike Syncfusion, whose count
        // comes from the pager settings; for example, on page 7 of 20, first = max(1, min(3, 11))
        // = 3, so pages 3 to 12 are shown.
        int first = Math.Max(1, Math.Min(m_pageIndex - 4, pages - 9));
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "e-gridpager e-pager");
        PagerButton(b, 2, "«", 1, m_pageIndex > 1);
        PagerButton(b, 3, "‹", m_pageIndex - 1, m_pageIndex > 1);
        for (int p = first; p <= Math.Min(pages, first + 9); p++) PagerButton(b, 4, p.ToString(CultureInfo.CurrentCulture), p, p != m_pageIndex);
        PagerButton(b, 5, "›", m_pageIndex + 1, m_pageIndex < pages);
        PagerButton(b, 6, "»", pages, m_pageIndex < pages);
        b.OpenElement(7, "span");
        b.AddAttribute(8, "class", "e-pagecountmsg");
        // The page-count message is fixed in French here, whereas Syncfusion shows a localizable
        // "{0} of {1} pages ({2} items)".
        b.AddContent(9, $"{m_pageIndex} sur {pages} pages ({m_all.Count} éléments)");
        b.CloseElement();
        b.CloseElement();
    }

#pragma warning disable ASP0006 // one region per button, numbered by the caller
    private void PagerButton(RenderTreeBuilder b, int seq, string text, int page, bool enabled)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", "e-link e-numericitem" + (page == m_pageIndex && !enabled ? " e-currentitem e-active" : ""));
        b.AddAttribute(3, "disabled", !enabled);
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(page)));
        b.AddContent(5, text);
        b.CloseElement();
        b.CloseRegion();
    }
#pragma warning restore ASP0006

    private void RenderContextMenu(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "e-contextmenu-backdrop");
        b.AddAttribute(2, "style", "position:fixed;inset:0;z-index:1000");
        b.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => m_menuOpen = false));
        b.AddAttribute(4, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, () => m_menuOpen = false));
        b.AddEventPreventDefaultAttribute(5, "oncontextmenu", true);
        b.CloseElement();
        b.OpenElement(6, "ul");
        b.AddAttribute(7, "class", "e-contextmenu e-menu-parent");
        b.AddAttribute(8, "role", "menu");
        b.AddAttribute(9, "style", FormattableString.Invariant($"position:fixed;left:{m_menuX}px;top:{m_menuY}px;z-index:1001;list-style:none;margin:0;padding:4px 0;background:#fff;border:1px solid #ccc;box-shadow:0 2px 6px rgba(0,0,0,.2)"));
        foreach (var item in ContextMenuItems)
        {
            b.OpenRegion(10);
            b.OpenElement(0, "li");
            b.AddAttribute(1, "class", "e-menu-item");
            b.AddAttribute(2, "id", item.Id);
            b.AddAttribute(3, "role", "menuitem");
            b.AddAttribute(4, "style", "padding:4px 16px;cursor:pointer");
            b.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnContextMenuItemAsync(item)));
            b.AddContent(6, item.Text);
            b.CloseElement();
            b.CloseRegion();
        }
        b.CloseElement();
    }
}
