// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Syncfusion.Blazor.Internal;

namespace Syncfusion.Blazor.Inputs;

/// <summary>Arguments of <see cref="SfTextBox.Input"/>: the text after each keystroke.</summary>
public class InputEventArgs
{
    /// <summary>The current text.</summary>
    public string Value { get; set; }
}

/// <summary>A text box (<c>&lt;input&gt;</c>, or <c>&lt;textarea&gt;</c> when <see cref="Multiline"/>); the bound value
/// changes on the input's change, <see cref="Input"/> follows each keystroke. <c>class</c>/<c>style</c> go on the wrapper,
/// other unmatched attributes on the input.</summary>
public class SfTextBox : StandInComponentBase
{
    private ElementReference m_input;

    /// <summary>The text (two-way).</summary>
    [Parameter] public string Value { get; set; }
    /// <summary>Two-way binding callback.</summary>
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    /// <summary>Two-way binding expression.</summary>
    [Parameter] public Expression<Func<string>> ValueExpression { get; set; }
    /// <summary>Raised after each keystroke.</summary>
    [Parameter] public EventCallback<InputEventArgs> Input { get; set; }
    /// <summary>Text shown while empty.</summary>
    [Parameter] public string Placeholder { get; set; }
    /// <summary>Extra CSS classes of the wrapper.</summary>
    [Parameter] public string CssClass { get; set; }
    /// <summary>Width (CSS).</summary>
    [Parameter] public string Width { get; set; }
    /// <summary>Renders a text area.</summary>
    [Parameter] public bool Multiline { get; set; }
    /// <summary>Id of the input element.</summary>
    [Parameter] public string ID { get; set; }
    /// <summary>False: disabled.</summary>
    [Parameter] public bool Enabled { get; set; } = true;
    /// <summary>True: read-only.</summary>
    [Parameter] public bool Readonly { get; set; }

    /// <summary>Focuses the input.</summary>
    public async Task FocusAsync() { try { await m_input.FocusAsync(); } catch (Exception) { /* not rendered yet */ } }

    private async Task OnChange(ChangeEventArgs e)
    {
        Value = e.Value?.ToString();
        await ValueChanged.InvokeAsync(Value);
    }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "span");
        b.AddAttribute(1, "class", JoinClasses("e-input-group e-control-wrapper", Multiline ? "e-multi-line-input" : null, !Enabled ? "e-disabled" : null, CssClass, Attr("class")?.ToString()));
        b.AddAttribute(2, "style", JoinClasses(Width != null ? $"width:{Width};" : null, Attr("style")?.ToString()));
        b.OpenElement(3, Multiline ? "textarea" : "input");
        if (!Multiline) b.AddAttribute(4, "type", "text");
        b.AddAttribute(5, "id", ID);
        b.AddAttribute(6, "class", "e-control e-textbox e-input");
        b.AddAttribute(7, "placeholder", Placeholder);
        b.AddAttribute(8, "value", Value);
        b.AddAttribute(9, "disabled", !Enabled);
        b.AddAttribute(10, "readonly", Readonly);
        b.AddAttribute(11, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(12, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Input.InvokeAsync(new InputEventArgs { Value = e.Value?.ToString() })));
        if (HtmlAttributes != null) b.AddMultipleAttributes(13, HtmlAttributes.Where(kv => kv.Key is not ("class" or "style")));
        b.AddElementReferenceCapture(14, el => m_input = el);
        b.CloseElement();
        b.CloseElement();
    }
}
