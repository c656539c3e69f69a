// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.DropDowns;

namespace Syncfusion.Blazor.Internal;

/// <summary>What a drop-down exposes to its non-generic field settings.</summary>
internal interface IDropDownHost { void SetFields(string text, string value); }

/// <summary>Shared work of the combo box and the drop-down list: value/item mapping, popup list, keyboard.
/// <c>id</c> goes on the input, other unmatched attributes on the wrapper (key events bubble to it after the
/// component's own handling).</summary>
public abstract class DropDownBase<TValue, TItem> : StandInComponentBase, IDropDownHost
{
    [Inject] private IJSRuntime JS { get; set; }
    private ElementReference m_input;
    private string m_textField, m_valueField, m_text, m_filter;
    private bool m_open, m_initialised;
    private int m_active = -1;
    private TValue m_lastValue;

    internal EventCallback<SelectEventArgs<TItem>> OnValueSelect { get; set; }

    /// <summary>The items.</summary>
    [Parameter] public IEnumerable<TItem> DataSource { get; set; }
    /// <summary>Holds the field settings and the events.</summary>
    [Parameter] public RenderFragment ChildContent { get; set; }
    /// <summary>The selected value (two-way).</summary>
    [Parameter] public TValue Value { get; set; }
    /// <summary>Two-way binding callback.</summary>
    [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
    /// <summary>Two-way binding expression.</summary>
    [Parameter] public Expression<Func<TValue>> ValueExpression { get; set; }
    /// <summary>Text shown while empty.</summary>
    [Parameter] public string Placeholder { get; set; }
    /// <summary>Width (CSS).</summary>
    [Parameter] public string Width { get; set; }
    /// <summary>Maximum height of the popup list (CSS).</summary>
    [Parameter] public string PopupHeight { get; set; } = "300px";
    /// <summary>Id of the input element.</summary>
    [Parameter] public string ID { get; set; }
    /// <summary>False: disabled (settable from code).</summary>
    [Parameter] public bool Enabled { get; set; } = true;
    /// <summary>Accepted for large lists; the list is rendered whole (the Query's Take still limits it).</summary>
    [Parameter] public bool EnableVirtualization { get; set; }
    /// <summary>Extra query applied to the (filtered) items, e.g. <c>new Query().Take(20)</c>.</summary>
    [Parameter] public Query Query { get; set; }

    /// <summary>True for the combo box (the user types), false for the drop-down list.</summary>
    protected abstract bool Editable { get; }
    /// <summary>True: typed text filters with "contains"; false: "starts with".</summary>
    protected abstract bool FilterContains { get; }

    void IDropDownHost.SetFields(string text, string value)
    {
        if (text == m_textField && value == m_valueField) return;
        m_textField = text; m_valueField = value;
        m_text = TextOf(FindItem(Value));
        StateHasChanged();
    }

    /// <summary>Focuses the input.</summary>
    public async Task FocusAsync() { try { await m_input.FocusAsync(); } catch (Exception) { /* not rendered yet */ } }

    /// <summary>Commits the typed text, closes the popup and removes the focus.</summary>
    public async Task FocusOutAsync()
    {
        await CommitText();
        try { await JS.InvokeVoidAsync("sfBlazor.standIn.blur", m_input); } catch (Exception) { /* script not loaded */ }
        StateHasChanged();
    }

    /// <summary>Opens the popup list.</summary>
    public Task ShowPopupAsync() { Open(); StateHasChanged(); return Task.CompletedTask; }

    /// <summary>Closes the popup list.</summary>
    public Task HidePopupAsync() { m_open = false; StateHasChanged(); return Task.CompletedTask; }

    /// <summary>The item whose value is <paramref name="value"/>, or default.</summary>
    public TItem GetDataByValue(TValue value) => FindItem(value);

    private static object Prop(object item, string name)
    {
        if (item == null || string.IsNullOrEmpty(name)) return null;
        if (item is IDictionary<string, object> d) return d.TryGetValue(name, out var v) ? v : null;
        var p = item.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (p != null) return p.GetValue(item);
        return item.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(item);
    }

    private static bool ItemIsValue => typeof(TValue).IsAssignableFrom(typeof(TItem));

    private TValue ValueOf(TItem item)
    {
        if (item == null) return default;
        if (ItemIsValue) return (TValue)(object)item;
        var v = Prop(item, m_valueField);
        if (v == null) return default;
        if (v is TValue t) return t;
        var target = Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue);
        return (TValue)Convert.ChangeType(v, target, System.Globalization.CultureInfo.InvariantCulture);
    }

    private string TextOf(TItem item) => item == null ? "" : (Prop(item, m_textField) ?? (object)item)?.ToString() ?? "";

    private TItem FindItem(TValue value)
    {
        if (value == null || DataSource == null) return default;
        return DataSource.FirstOrDefault(i => i != null && EqualityComparer<TValue>.Default.Equals(ValueOf(i), value))
            ?? (ItemIsValue ? DataSource.FirstOrDefault(i => i != null && ValueOf(i) is { } v && Equals(Prop(v, m_valueField), Prop(value, m_valueField)) && m_valueField != null) : default);
    }

    /// <summary>The items listed in the popup: filtered by the typed text, then the Query applied.</summary>
    private List<TItem> Visible()
    {
        IEnumerable<TItem> items = DataSource ?? Enumerable.Empty<TItem>();
        // Any non-empty typed text filters the list here. Syncfusion's combo box filters only when
        // AllowFiltering is set; otherwise it keeps the whole list and suggests the first match.
        if (!string.IsNullOrEmpty(m_filter))
            items = items.Where(i => FilterContains ? TextOf(i).Contains(m_filter, StringComparison.CurrentCultureIgnoreCase)
                                                    : TextOf(i).StartsWith(m_filter, StringComparison.CurrentCultureIgnoreCase));
        if (Query != null) items = Query.Apply(items);
        return items.ToList();
    }

    /// <inheritdoc/>
    protected override void OnParametersSet()
    {
        if (!m_initialised || !EqualityComparer<TValue>.Default.Equals(Value, m_lastValue))
        {
            m_initialised = true;
            m_lastValue = Value;
            m_text = TextOf(FindItem(Value));
            if (m_text == "" && Value != null && ItemIsValue && Value is TItem self) m_text = TextOf(self);
        }
    }

    private void Open()
    {
        if (!Enabled) return;
        m_open = true;
        var list = Visible();
        var current = FindItem(Value);
        m_active = current == null ? (list.Count > 0 && m_filter != null ? 0 : -1) : list.IndexOf(current);
    }

    private async Task Select(TItem item)
    {
        m_open = false; m_filter = null;
        if (OnValueSelect.HasDelegate) await OnValueSelect.InvokeAsync(new SelectEventArgs<TItem> { ItemData = item });
        await SetValue(ValueOf(item));
        m_text = TextOf(item);
    }

    private async Task SetValue(TValue value)
    {
        if (EqualityComparer<TValue>.Default.Equals(value, Value)) return;
        Value = value;
        m_lastValue = value;
        await ValueChanged.InvokeAsync(value);
    }

    /// <summary>On leaving: typed text that names an item selects it; empty text clears; free text is kept for
    /// string values (combo box), otherwise it reverts.</summary>
    private async Task CommitText()
    {
        m_open = false;
        if (m_filter == null) return;
        var text = m_filter.Trim();
        m_filter = null;
        if (text.Length == 0) { await SetValue(default); m_text = ""; return; }
        var item = (DataSource ?? Enumerable.Empty<TItem>()).FirstOrDefault(i => string.Equals(TextOf(i), text, StringComparison.CurrentCultureIgnoreCase));
        if (item != null) { await Select(item); return; }
        if (Editable && typeof(TValue) == typeof(string) && typeof(TItem) == typeof(string)) { await SetValue((TValue)(object)text); m_text = text; return; }
        m_text = TextOf(FindItem(Value));
    }

    private void OnInput(ChangeEventArgs e)
    {
        m_text = m_filter = e.Value?.ToString() ?? "";
        Open();
        m_active = Visible().Count > 0 ? 0 : -1;
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        if (!Enabled) return;
        var list = m_open ? Visible() : null;
        switch (e.Key)
        {
            case "ArrowDown" when !m_open: Open(); break;
            case "ArrowDown": m_active = Math.Min(m_active + 1, list.Count - 1); break;
            case "ArrowUp" when m_open: m_active = Math.Max(m_active - 1, 0); break;
            case "Enter" when m_open && m_active >= 0 && m_active < list.Count: await Select(list[m_active]); break;
            case "Enter": await CommitText(); break;
            case "Escape": m_open = false; m_filter = null; m_text = TextOf(FindItem(Value)); break;
            case "Tab": await CommitText(); break;
            default:
                if (!Editable && e.Key.Length == 1 && DataSource != null)
                {
                    var all = DataSource.ToList();
                    int start = all.IndexOf(FindItem(Value));
                    var next = all.Skip(start + 1).Concat(all.Take(start + 1)).FirstOrDefault(i => TextOf(i).StartsWith(e.Key, StringComparison.CurrentCultureIgnoreCase));
                    if (next != null) await Select(next);
                }
                break;
        }
    }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "span");
        b.AddAttribute(1, "class", JoinClasses("e-input-group e-control-wrapper e-ddl", Editable ? "e-combobox" : "e-dropdownlist", m_open ? "e-input-focus" : null, !Enabled ? "e-disabled" : null, Attr("class")?.ToString()));
        b.AddAttribute(2, "style", JoinClasses("position:relative;display:inline-flex;", Width != null ? $"width:{Width};" : null, Attr("style")?.ToString()));
        if (HtmlAttributes != null) b.AddMultipleAttributes(3, HtmlAttributes.Where(kv => kv.Key is not ("class" or "style" or "id")));
        b.OpenElement(4, "input");
        b.AddAttribute(5, "type", "text");
        b.AddAttribute(6, "id", Attr("id")?.ToString() ?? ID);
        b.AddAttribute(7, "class", "e-control e-input e-dropdownbase");
        b.AddAttribute(8, "role", "combobox");
        b.AddAttribute(9, "autocomplete", "off");
        b.AddAttribute(10, "aria-expanded", m_open ? "true" : "false");
        b.AddAttribute(11, "placeholder", Placeholder);
        b.AddAttribute(12, "value", m_text);
        b.AddAttribute(13, "disabled", !Enabled);
        b.AddAttribute(14, "readonly", !Editable);
        b.AddAttribute(15, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
        b.AddAttribute(16, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        b.AddAttribute(17, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, CommitText));
        if (!Editable) b.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { if (m_open) m_open = false; else Open(); }));
        b.AddElementReferenceCapture(19, el => m_input = el);
        b.CloseElement();
        b.OpenElement(20, "span");
        b.AddAttribute(21, "class", "e-input-group-icon e-ddl-icon e-search-icon");
        b.AddAttribute(22, "role", "button");
        b.AddEventPreventDefaultAttribute(23, "onmousedown", true);
        b.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => { if (m_open) m_open = false; else { m_filter = null; Open(); } await FocusAsync(); }));
        b.AddContent(25, "▾");
        b.CloseElement();
        if (m_open)
        {
            var list = Visible();
            b.OpenElement(26, "div");
            b.AddAttribute(27, "class", "e-ddl e-popup e-popup-open");
            b.AddAttribute(28, "style", $"max-height:{PopupHeight};");
            b.OpenElement(29, "ul");
            b.AddAttribute(30, "class", "e-list-parent e-ul");
            b.AddAttribute(31, "role", "listbox");
            var selected = FindItem(Value);
            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i];
                b.OpenElement(32, "li");
                b.AddAttribute(33, "class", JoinClasses("e-list-item", i == m_active ? "e-item-focus" : null, item != null && item.Equals(selected) ? "e-active" : null));
                b.AddAttribute(34, "role", "option");
                b.AddEventPreventDefaultAttribute(35, "onmousedown", true);
                b.AddAttribute(36, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(item)));
                b.AddContent(37, TextOf(item));
                b.CloseElement();
            }
            // The empty-list text is fixed to French here. Syncfusion takes it from its locale
            // resources, which give "No records found" in English.
            if (list.Count == 0) { b.OpenElement(38, "li"); b.AddAttribute(39, "class", "e-list-item e-nodata"); b.AddContent(40, "Aucun élément"); b.CloseElement(); }
            b.CloseElement();
            b.CloseElement();
        }
        b.OpenComponent<CascadingValue<DropDownBase<TValue, TItem>>>(41);
        b.AddComponentParameter(42, "Value", this);
        b.AddComponentParameter(43, "IsFixed", true);
        b.AddComponentParameter(44, "ChildContent", ChildContent);
        b.CloseComponent();
        b.CloseElement();
    }
}
