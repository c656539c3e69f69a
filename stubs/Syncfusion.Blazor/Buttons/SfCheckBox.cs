// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Syncfusion.Blazor.Internal;

namespace Syncfusion.Blazor.Buttons;

/// <summary>A check box with a label (TChecked = bool or bool?). Unmatched attributes (<c>id</c>, <c>onchange</c>...)
/// go on the wrapper, which the input's change event reaches after the component updated its value.</summary>
public class SfCheckBox<TChecked> : StandInComponentBase
{
    /// <summary>The state (two-way).</summary>
    [Parameter] public TChecked Checked { get; set; }
    /// <summary>Two-way binding callback.</summary>
    [Parameter] public EventCallback<TChecked> CheckedChanged { get; set; }
    /// <summary>Two-way binding expression.</summary>
    [Parameter] public Expression<Func<TChecked>> CheckedExpression { get; set; }
    /// <summary>Text beside the box.</summary>
    [Parameter] public string Label { get; set; }
    /// <summary>Disables the box.</summary>
    [Parameter] public bool Disabled { get; set; }

    private bool IsChecked => Checked is bool b && b;

    private async Task OnChange(ChangeEventArgs e)
    {
        bool value = e.Value is bool b ? b : string.Equals(e.Value?.ToString(), "true", StringComparison.OrdinalIgnoreCase) || e.Value?.ToString() == "on";
        Checked = (TChecked)(object)value;
        await CheckedChanged.InvokeAsync(Checked);
    }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        AddRootAttributes(b, 1, JoinClasses("e-checkbox-wrapper", Disabled ? "e-checkbox-disabled" : null));
        b.OpenElement(3, "label");
        b.OpenElement(4, "input");
        b.AddAttribute(5, "type", "checkbox");
        b.AddAttribute(6, "class", "e-control e-checkbox");
        b.AddAttribute(7, "checked", IsChecked);
        b.AddAttribute(8, "disabled", Disabled);
        b.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
        b.CloseElement();
        b.OpenElement(10, "span"); b.AddAttribute(11, "class", IsChecked ? "e-frame e-icons e-check" : "e-frame e-icons"); b.CloseElement();
        if (Label != null) { b.OpenElement(12, "span"); b.AddAttribute(13, "class", "e-label"); b.AddContent(14, Label); b.CloseElement(); }
        b.CloseElement();
        b.CloseElement();
    }
}
