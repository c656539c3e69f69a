// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Syncfusion.Blazor.Internal;

namespace Syncfusion.Blazor.Spinner;

/// <summary>A busy indicator covering its parent element while <see cref="Visible"/> is true.</summary>
public class SfSpinner : StandInComponentBase
{
    /// <summary>Whether the spinner shows (two-way).</summary>
    [Parameter] public bool Visible { get; set; }
    /// <summary>Two-way binding callback of <see cref="Visible"/>.</summary>
    [Parameter] public EventCallback<bool> VisibleChanged { get; set; }

    /// <summary>Shows the spinner.</summary>
    public Task ShowAsync() => Set(true);
    /// <summary>Hides the spinner.</summary>
    public Task HideAsync() => Set(false);

    private async Task Set(bool v) { Visible = v; await VisibleChanged.InvokeAsync(v); StateHasChanged(); }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (!Visible) return;
        b.OpenElement(0, "div");
        b.AddAttribute(1, "role", "progressbar");
        b.AddAttribute(2, "aria-busy", "true");
        AddRootAttributes(b, 3, "e-spinner-pane e-spin-show");
        b.AddMarkupContent(5, "<div class=\"e-spinner-inner\"><div class=\"e-spin-bootstrap5\"></div></div>");
        b.CloseElement();
    }
}
