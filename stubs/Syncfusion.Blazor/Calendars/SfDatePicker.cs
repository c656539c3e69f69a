// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Internal;

namespace Syncfusion.Blazor.Calendars;

/// <summary>A date input (TValue = DateTime or DateTime?) with a month calendar popup. Typed text is read with
/// <see cref="Format"/> (fr-FR), then leniently (d/M/yy, ddMMyyyy...); invalid text reverts to the last value.
/// Unmatched attributes go on the input, except <c>class</c>/<c>style</c> and event attributes (<c>onkeydown</c>...), which
/// go on the wrapper.</summary>
public class SfDatePicker<TValue> : StandInComponentBase, IDatePickerHost
{
    /// <summary>
    /// Text is always shown and read with the fr-FR culture here, whatever the current culture; the
    /// Syncfusion component follows the app's current culture.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    [Inject] private IJSRuntime JS { get; set; }
    private ElementReference m_input;
    private string m_text, m_maskPlaceholder;
    private TValue m_lastValue;
    private bool m_initialised, m_popupOpen;
    private DateTime m_viewMonth;

    internal DatePickerEvents<TValue> Events { get; set; }

    /// <summary>Holds <see cref="DatePickerMaskPlaceholder"/> and <see cref="DatePickerEvents{TValue}"/>.</summary>
    [Parameter] public RenderFragment ChildContent { get; set; }
    /// <summary>The date (two-way).</summary>
    [Parameter] public TValue Value { get; set; }
    /// <summary>Two-way binding callback.</summary>
    [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
    /// <summary>Two-way binding expression.</summary>
    [Parameter] public Expression<Func<TValue>> ValueExpression { get; set; }
    /// <summary>Display and input format, e.g. "dd/MM/yyyy".</summary>
    [Parameter] public string Format { get; set; } = "dd/MM/yyyy";
    /// <summary>Id of the input element.</summary>
    [Parameter] public string ID { get; set; }
    /// <summary>Text shown while empty.</summary>
    [Parameter] public string Placeholder { get; set; }
    /// <summary>Width of the component (CSS).</summary>
    [Parameter] public string Width { get; set; }
    /// <summary>Shows the mask placeholders (<see cref="DatePickerMaskPlaceholder"/>) while empty.</summary>
    [Parameter] public bool EnableMask { get; set; }
    /// <summary>False: the text cannot be typed, only picked in the calendar.</summary>
    [Parameter] public bool AllowEdit { get; set; } = true;
    /// <summary>False: the component is disabled.</summary>
    [Parameter] public bool Enabled { get; set; } = true;
    /// <summary>True: the value cannot be changed.</summary>
    [Parameter] public bool Readonly { get; set; }
    /// <summary>Smallest allowed date.</summary>
    [Parameter] public DateTime Min { get; set; } = new(1900, 1, 1);
    /// <summary>Largest allowed date.</summary>
    [Parameter] public DateTime Max { get; set; } = new(2099, 12, 31);
    /// <summary>True: invalid or out-of-range text reverts to the last valid value; false: a nullable value
    /// becomes null (the text stays), a non-nullable one reverts.</summary>
    [Parameter] public bool StrictMode { get; set; }
    /// <summary>Shows a button that clears the value (nullable TValue).</summary>
    [Parameter] public bool ShowClearButton { get; set; }

    /// <summary>Focuses the input.</summary>
    public async Task FocusAsync() { try { await m_input.FocusAsync(); } catch (Exception) { /* not rendered yet */ } }

    /// <summary>Commits the typed text and removes the focus from the input.</summary>
    public async Task FocusOutAsync()
    {
        m_popupOpen = false;
        await CommitText(m_text, true);
        try { await JS.InvokeVoidAsync("sfBlazor.standIn.blur", m_input); } catch (Exception) { /* script not loaded */ }
        StateHasChanged();
    }

    void IDatePickerHost.SetMaskPlaceholder(string day, string month, string year)
    {
        string text = Format.Replace("yyyy", "\u0001").Replace("yy", "\u0001").Replace("dd", "\u0002").Replace("d", "\u0002").Replace("MM", "\u0003").Replace("M", "\u0003")
            .Replace("HH", "hh").Replace("\u0001", year ?? "yyyy").Replace("\u0002", day ?? "dd").Replace("\u0003", month ?? "MM");
        if (text != m_maskPlaceholder) { m_maskPlaceholder = text; StateHasChanged(); }
    }

    /// <summary>
    /// Only DateTime values are read here, so any other TValue shows as an empty input; the
    /// Syncfusion component also accepts DateTimeOffset values.
    /// </summary>
    private static DateTime? ToDate(TValue v) => v is DateTime d && d != DateTime.MinValue ? d : null;
    private static TValue FromDate(DateTime? d) => d.HasValue ? (TValue)(object)d.Value : default;
    private static bool Nullable => default(TValue) == null;
    private string Display(DateTime? d) => d?.ToString(Format, Fr) ?? "";

    /// <inheritdoc/>
    protected override void OnParametersSet()
    {
        if (!m_initialised || !EqualityComparer<TValue>.Default.Equals(Value, m_lastValue))
        {
            m_initialised = true;
            m_lastValue = Value;
            m_text = Display(ToDate(Value));
        }
    }

    /// <summary>Reads typed text: the format first, then common French forms.</summary>
    private bool TryParse(string text, bool lenient, out DateTime date)
    {
        text = text?.Trim() ?? "";
        if (DateTime.TryParseExact(text, Format, Fr, DateTimeStyles.None, out date)) return true;
        if (!lenient) return false;
        string[] formats = { "d/M/yyyy", "d/M/yy", "d/M/yyyy H:m", "d/M/yy H:m", "d/M/yyyy H:m:s", "ddMMyyyy", "ddMMyy", "d-M-yyyy", "d.M.yyyy", "d-M-yy", "d.M.yy", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss" };
        if (DateTime.TryParseExact(text, formats, Fr, DateTimeStyles.None, out date)) return true;
        var today = DateTime.Today;
        if (DateTime.TryParseExact(text, new[] { "d/M", "ddMM" }, Fr, DateTimeStyles.None, out date)) { date = new DateTime(today.Year, date.Month, date.Day); return true; }
        if (int.TryParse(text, out int day) && day >= 1 && day <= DateTime.DaysInMonth(today.Year, today.Month)) { date = new DateTime(today.Year, today.Month, day); return true; }
        return false;
    }

    private async Task Commit(DateTime? date, bool reformat)
    {
        if (reformat) m_text = Display(date);
        var value = FromDate(date);
        if (EqualityComparer<TValue>.Default.Equals(value, Value)) return;
        Value = value;
        m_lastValue = value;
        await ValueChanged.InvokeAsync(value);
        // Of the event callbacks, only ValueChange is raised here, plus Focus when the input gets
        // the focus; the Syncfusion component also raises Blur, Selected, OnOpen, OnClose and
        // others.
        if (Events != null) await Events.ValueChange.InvokeAsync(new ChangedEventArgs<TValue> { Value = value });
    }

    /// <summary>Commits text; invalid text reverts (final) or is kept for more typing (not final).</summary>
    private async Task CommitText(string text, bool final)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            if (!final) return;
            if (Nullable) await Commit(null, true); else m_text = Display(ToDate(Value));
            return;
        }
        if (TryParse(text, final, out var d) && d.Date >= Min.Date && d.Date <= Max.Date) await Commit(d, final);
        else if (final && !StrictMode && Nullable) await Commit(null, false);
        else if (final) m_text = Display(ToDate(Value));
    }

    /// <summary>Event attributes (<c>onkeydown</c>...) go on the wrapper: the input's own handling (Enter commits
    /// the text) runs first, then the caller's handler as the event bubbles.</summary>
    private static bool IsEventAttribute(string name) => name.StartsWith("on", StringComparison.OrdinalIgnoreCase);

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") { m_popupOpen = false; await CommitText(m_text, true); }
        else if (e.Key == "Escape") m_popupOpen = false;
        else if (e.Key == "ArrowDown" && e.AltKey && !m_popupOpen) TogglePopup();
    }

    private async Task OnInput(ChangeEventArgs e) { m_text = e.Value?.ToString(); await CommitText(m_text, false); }

    private async Task PickDay(DateTime day)
    {
        var current = ToDate(Value);
        var d = current.HasValue ? day.Date + current.Value.TimeOfDay : day.Date;
        m_popupOpen = false;
        await Commit(d, true);
        await FocusAsync();
    }

    private void TogglePopup()
    {
        if (!Enabled || Readonly) return;
        m_popupOpen = !m_popupOpen;
        var d = ToDate(Value) ?? DateTime.Today;
        m_viewMonth = new DateTime(d.Year, d.Month, 1);
    }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "span");
        b.AddAttribute(1, "class", JoinClasses("e-input-group e-control-wrapper e-date-wrapper", !Enabled ? "e-disabled" : null, Attr("class")?.ToString()));
        b.AddAttribute(2, "style", JoinClasses(Width != null ? $"width:{Width};" : null, Attr("style")?.ToString()));
        if (HtmlAttributes != null) b.AddMultipleAttributes(3, HtmlAttributes.Where(kv => IsEventAttribute(kv.Key)));
        b.OpenElement(4, "input");
        b.AddAttribute(5, "type", "text");
        b.AddAttribute(6, "id", ID);
        b.AddAttribute(7, "class", "e-control e-datepicker e-input");
        b.AddAttribute(8, "autocomplete", "off");
        b.AddAttribute(9, "placeholder", EnableMask && m_maskPlaceholder != null ? m_maskPlaceholder : Placeholder);
        b.AddAttribute(10, "value", m_text);
        b.AddAttribute(11, "disabled", !Enabled);
        b.AddAttribute(12, "readonly", Readonly || !AllowEdit);
        b.AddAttribute(13, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
        b.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => CommitText(e.Value?.ToString(), true)));
        b.AddAttribute(15, "onblur", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(this, () => CommitText(m_text, true)));
        b.AddAttribute(16, "onfocus", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(this, () => Events?.Focus.InvokeAsync(new FocusEventArgs()) ?? Task.CompletedTask));
        b.AddAttribute(17, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        if (HtmlAttributes != null) b.AddMultipleAttributes(18, HtmlAttributes.Where(kv => kv.Key is not ("class" or "style") && !IsEventAttribute(kv.Key)));
        b.AddElementReferenceCapture(19, el => m_input = el);
        b.CloseElement();
        if (ShowClearButton && Nullable && Enabled && !Readonly && ToDate(Value) != null)
        {
            b.OpenElement(20, "span");
            b.AddAttribute(21, "class", "e-clear-icon");
            // The clear button, calendar icon and today button use fixed French labels here; the
            // Syncfusion component takes these texts from its localization resources.
            b.AddAttribute(22, "title", "Effacer");
            b.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Commit(null, true)));
            b.AddContent(24, "×");
            b.CloseElement();
        }
        b.OpenElement(25, "span");
        b.AddAttribute(26, "class", "e-input-group-icon e-date-icon e-icons");
        b.AddAttribute(27, "role", "button");
        b.AddAttribute(28, "aria-label", "Calendrier");
        b.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePopup));
        b.CloseElement();
        if (m_popupOpen) { b.OpenRegion(30); RenderCalendar(b); b.CloseRegion(); }
        b.AddContent(31, ChildContent == null ? null : (RenderFragment)(c =>
        {
            c.OpenComponent<CascadingValue<SfDatePicker<TValue>>>(0);
            c.AddComponentParameter(1, "Value", this);
            c.AddComponentParameter(2, "IsFixed", true);
            c.AddComponentParameter(3, "ChildContent", ChildContent);
            c.CloseComponent();
        }));
        b.CloseElement();
    }

    private void RenderCalendar(RenderTreeBuilder b)
    {
        var selected = ToDate(Value)?.Date;
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "e-datepicker e-popup-wrapper e-popup e-popup-open");
        b.OpenElement(2, "div"); b.AddAttribute(3, "class", "e-calendar e-header");
        b.OpenElement(4, "button"); b.AddAttribute(5, "type", "button"); b.AddAttribute(6, "class", "e-prev");
        b.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => m_viewMonth = m_viewMonth.AddMonths(-1))); b.AddContent(8, "‹"); b.CloseElement();
        // The title is plain text here, so the popup only moves month by month; in the Syncfusion
        // calendar a click on the title goes up to the year and decade views.
        b.OpenElement(9, "span"); b.AddAttribute(10, "class", "e-title"); b.AddContent(11, Fr.TextInfo.ToTitleCase(m_viewMonth.ToString("MMMM yyyy", Fr))); b.CloseElement();
        b.OpenElement(12, "button"); b.AddAttribute(13, "type", "button"); b.AddAttribute(14, "class", "e-next");
        b.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => m_viewMonth = m_viewMonth.AddMonths(1))); b.AddContent(16, "›"); b.CloseElement();
        b.CloseElement();
        b.OpenElement(17, "table"); b.AddAttribute(18, "class", "e-calendar-content");
        b.OpenElement(19, "tr");
        for (int i = 0; i < 7; i++) { b.OpenElement(20, "th"); b.AddContent(21, Fr.DateTimeFormat.ShortestDayNames[(i + 1) % 7]); b.CloseElement(); }
        b.CloseElement();
        // Weeks always start on Monday here; the Syncfusion calendar takes the first day of the
        // week from the culture or from its FirstDayOfWeek parameter.
        var start = m_viewMonth.AddDays(-(((int)m_viewMonth.DayOfWeek + 6) % 7));
        for (int w = 0; w < 6; w++)
        {
            b.OpenElement(22, "tr");
            for (int i = 0; i < 7; i++)
            {
                var day = start.AddDays(w * 7 + i);
                bool ok = day >= Min.Date && day <= Max.Date;
                b.OpenElement(23, "td");
                b.AddAttribute(24, "class", JoinClasses("e-cell", day.Month != m_viewMonth.Month ? "e-other-month" : null, day == selected ? "e-selected" : null,
                    day == DateTime.Today ? "e-today" : null, ok ? null : "e-disabled"));
                if (ok) b.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickDay(day)));
                b.AddContent(26, day.Day);
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
        b.OpenElement(27, "button"); b.AddAttribute(28, "type", "button"); b.AddAttribute(29, "class", "e-btn e-flat e-today");
        b.AddAttribute(30, "disabled", DateTime.Today < Min.Date || DateTime.Today > Max.Date);
        b.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickDay(DateTime.Today))); b.AddContent(32, "Aujourd'hui"); b.CloseElement();
        b.CloseElement();
    }
}
