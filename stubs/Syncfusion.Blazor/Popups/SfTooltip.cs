// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Internal;

namespace Syncfusion.Blazor.Popups;

/// <summary>Where a tooltip opens relative to its target.</summary>
public enum Position { TopLeft, TopCenter, TopRight, BottomLeft, BottomCenter, BottomRight, LeftTop, LeftCenter, LeftBottom, RightTop, RightCenter, RightBottom }

/// <summary>A tooltip: shows <see cref="ContentTemplate"/> next to its target on hover or focus. The target is
/// the child content, or the elements matching <see cref="Target"/> inside the tooltip's parent element.</summary>
public class SfTooltip : StandInComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; }
    private ElementReference m_host, m_popup;
    private bool m_attached;

    /// <summary>The element(s) the tooltip belongs to.</summary>
    [Parameter] public RenderFragment ChildContent { get; set; }
    /// <summary>The tooltip's content.</summary>
    [Parameter] public RenderFragment ContentTemplate { get; set; }
    /// <summary>Where the tooltip opens.</summary>
    [Parameter] public Position Position { get; set; } = Position.TopCenter;
    /// <summary>"Auto" (hover and focus), "Hover", "Focus" or "Click".</summary>
    [Parameter] public string OpensOn { get; set; } = "Auto";
    /// <summary>CSS selector of the target elements, looked up in the tooltip's parent element.</summary>
    [Parameter] public string Target { get; set; }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, ChildContent == null ? "span" : "div");
        AddRootAttributes(b, 1, ChildContent == null ? "e-tooltip e-tooltip-anchor" : "e-tooltip");
        b.AddElementReferenceCapture(3, el => m_host = el);
        b.AddContent(4, ChildContent);
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", $"e-tooltip-wrap e-popup e-tooltip-{Position}");
        b.AddAttribute(7, "role", "tooltip");
        b.AddAttribute(8, "hidden", true);
        b.AddElementReferenceCapture(9, el => m_popup = el);
        b.OpenElement(10, "div"); b.AddAttribute(11, "class", "e-tip-content"); b.AddContent(12, ContentTemplate); b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <inheritdoc/>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (m_attached) return;
        m_attached = true;
        try { await JS.InvokeVoidAsync("sfBlazor.standIn.tooltip", m_host, m_popup, Target, OpensOn, Position.ToString(), ChildContent == null); }
        catch (Exception) { /* script not loaded */ }
    }

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        if (!m_attached) return;
        try { await JS.InvokeVoidAsync("sfBlazor.standIn.tooltipDispose", m_host); } catch (Exception) { /* circuit gone */ }
    }
}
