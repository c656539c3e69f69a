// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Internal;

namespace Syncfusion.Blazor.Inputs;

/// <summary>A number box (TValue int, long, decimal, double... or their nullable forms). Shows the value with
/// <see cref="Format"/> (fr-FR) when not focused and the plain number while editing; typed text is read with a comma or a
/// dot and updates the bound value as soon as it is a number. <c>class</c>/<c>style</c> go on the wrapper, other
/// unmatched attributes on the input.</summary>
public class SfNumericTextBox<TValue> : StandInComponentBase
{
    /// <summary>
    /// This stub always formats and reads the text with the fixed fr-FR culture, whereas
    /// Syncfusion's SfNumericTextBox follows the application's current culture.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    private static readonly Type Underlying = Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue);
    private ElementReference m_input;
    private string m_text;
    private bool m_focused, m_initialised;
    private TValue m_lastValue;

    /// <summary>The number (two-way).</summary>
    [Parameter] public TValue Value { get; set; }
    /// <summary>Two-way binding callback.</summary>
    [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
    /// <summary>Two-way binding expression.</summary>
    [Parameter] public Expression<Func<TValue>> ValueExpression { get; set; }
    /// <summary>Display format ("N2", "C2", "0"...).</summary>
    [Parameter] public string Format { get; set; } = "n2";
    /// <summary>Number of decimals kept (rounding); null keeps them all.</summary>
    [Parameter] public int? Decimals { get; set; }
    /// <summary>Smallest value (none unless set).</summary>
    [Parameter] public TValue Min { get; set; }
    /// <summary>Largest value (none unless set).</summary>
    [Parameter] public TValue Max { get; set; }
    private bool m_minSet, m_maxSet;

    /// <inheritdoc/>
    public override Task SetParametersAsync(ParameterView parameters)
    {
        m_minSet |= parameters.TryGetValue<TValue>(nameof(Min), out _);
        m_maxSet |= parameters.TryGetValue<TValue>(nameof(Max), out _);
        return base.SetParametersAsync(parameters);
    }
    /// <summary>Shows the up/down buttons.</summary>
    [Parameter] public bool ShowSpinButton { get; set; } = true;
    /// <summary>Id of the input element.</summary>
    [Parameter] public string ID { get; set; }
    /// <summary>Text shown while empty.</summary>
    [Parameter] public string Placeholder { get; set; }
    /// <summary>Width (CSS).</summary>
    [Parameter] public string Width { get; set; }
    /// <summary>Extra CSS classes of the wrapper.</summary>
    [Parameter] public string CssClass { get; set; }
    /// <summary>False: disabled.</summary>
    [Parameter] public bool Enabled { get; set; } = true;
    /// <summary>True: read-only.</summary>
    [Parameter] public bool Readonly { get; set; }

    /// <summary>Focuses the input.</summary>
    public async Task FocusAsync() { try { await m_input.FocusAsync(); } catch (Exception) { /* not rendered yet */ } }

    private static decimal? ToDecimal(TValue v) => v == null ? null : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
    private static TValue FromDecimal(decimal? d)
    {
        if (d == null) return default;
        var n = Underlying == typeof(int) || Underlying == typeof(long) || Underlying == typeof(short) ? Math.Round(d.Value, MidpointRounding.AwayFromZero) : d.Value;
        return (TValue)Convert.ChangeType(n, Underlying, CultureInfo.InvariantCulture);
    }

    private string Display() => Value == null ? "" : m_focused ? ((IFormattable)Value).ToString(null, Fr) : ((IFormattable)Value).ToString(Format, Fr);

    /// <summary>Reads "1 234,56", "1234.56", "12 €"...</summary>
    private static bool TryParse(string text, out decimal? value)
    {
        value = null;
        var t = new string((text ?? "").Where(c => char.IsDigit(c) || c is ',' or '.' or '-').ToArray());
        if (t.Length == 0) return string.IsNullOrWhiteSpace(text);
        if (t.Contains(',') && t.Contains('.')) t = t.Replace(".", "");
        t = t.Replace(',', '.');
        if (!decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)) return false;
        value = d;
        return true;
    }

    /// <inheritdoc/>
    protected override void OnParametersSet()
    {
        if (!m_initialised || !EqualityComparer<TValue>.Default.Equals(Value, m_lastValue))
        {
            m_initialised = true;
            m_lastValue = Value;
            m_text = Display();
        }
    }

    private async Task Commit(decimal? d, bool final)
    {
        if (d == null && default(TValue) != null) { if (final) m_text = Display(); return; }
        if (d != null && final)
        {
            if (Decimals.HasValue) d = Math.Round(d.Value, Decimals.Value, MidpointRounding.AwayFromZero);
            if (m_minSet && ToDecimal(Min) is decimal min && d < min) d = min;
            if (m_maxSet && ToDecimal(Max) is decimal max && d > max) d = max;
        }
        var v = FromDecimal(d);
        if (!EqualityComparer<TValue>.Default.Equals(v, Value))
        {
            Value = v;
            m_lastValue = v;
            await ValueChanged.InvokeAsync(v);
        }
        if (final) m_text = Display();
    }

    private async Task OnInput(ChangeEventArgs e)
    {
        m_text = e.Value?.ToString();
        if (TryParse(m_text, out var d)) await Commit(d, false);
    }

    private async Task OnBlur()
    {
        m_focused = false;
        if (TryParse(m_text, out var d)) await Commit(d, true); else m_text = Display();
    }

    private void OnFocus() { m_focused = true; m_text = Display(); }

    /// <summary>
    /// In this stub the spin buttons always move the value by exactly 1, because there is no Step
    /// parameter; Syncfusion's SfNumericTextBox has a Step parameter, 1 by default, that sets how
    /// far each click moves the value.
    /// </summary>
    private Task Spin(int step) => Enabled && !Readonly ? Commit((ToDecimal(Value) ?? 0) + step, true) : Task.CompletedTask;

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "span");
        b.AddAttribute(1, "class", JoinClasses("e-input-group e-control-wrapper e-numeric", !Enabled ? "e-disabled" : null, CssClass, Attr("class")?.ToString()));
        b.AddAttribute(2, "style", JoinClasses(Width != null ? $"width:{Width};" : null, Attr("style")?.ToString()));
        b.OpenElement(3, "input");
        b.AddAttribute(4, "type", "text");
        b.AddAttribute(5, "inputmode", "decimal");
        b.AddAttribute(6, "id", ID);
        b.AddAttribute(7, "class", "e-control e-numerictextbox e-input");
        b.AddAttribute(8, "placeholder", Placeholder);
        b.AddAttribute(9, "value", m_text);
        b.AddAttribute(10, "disabled", !Enabled);
        b.AddAttribute(11, "readonly", Readonly);
        b.AddAttribute(12, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
        b.AddAttribute(13, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, OnFocus));
        b.AddAttribute(14, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnBlur));
        if (HtmlAttributes != null) b.AddMultipleAttributes(15, HtmlAttributes.Where(kv => kv.Key is not ("class" or "style")));
        b.AddElementReferenceCapture(16, el => m_input = el);
        b.CloseElement();
        if (ShowSpinButton)
        {
            b.OpenElement(17, "span"); b.AddAttribute(18, "class", "e-input-group-icon e-spin-down"); b.AddAttribute(19, "title", "Diminuer");
            b.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Spin(-1))); b.AddContent(21, "−"); b.CloseElement();
            b.OpenElement(22, "span"); b.AddAttribute(23, "class", "e-input-group-icon e-spin-up"); b.AddAttribute(24, "title", "Augmenter");
            b.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Spin(1))); b.AddContent(26, "+"); b.CloseElement();
        }
        b.CloseElement();
    }
}
