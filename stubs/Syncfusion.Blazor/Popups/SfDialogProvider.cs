// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Syncfusion.Blazor.Popups;

/// <summary>Hosts the dialogs of <see cref="SfDialogService"/>; render it once in the layout.</summary>
public class SfDialogProvider : ComponentBase, IDisposable
{
    [Inject] private SfDialogService Service { get; set; }
    private ElementReference m_focus;
    private object m_focused;

    /// <inheritdoc/>
    protected override void OnInitialized() => Service.Changed += OnChanged;

    private Task OnChanged() => InvokeAsync(StateHasChanged);

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        var pending = Service.Pending;
        for (int i = 0; i < pending.Count; i++)
        {
            var r = pending[i];
            b.OpenRegion(0);
            b.OpenElement(1, "div");
            b.SetKey(r);
            b.AddAttribute(2, "class", "e-dlg-container e-dlg-center-center e-dlg-service");
            b.OpenElement(3, "div"); b.AddAttribute(4, "class", "e-dlg-overlay"); b.CloseElement();
            b.OpenElement(5, "div");
            b.AddAttribute(6, "class", "e-control e-dialog e-popup e-popup-open e-dlg-modal");
            b.AddAttribute(7, "role", "dialog");
            b.AddAttribute(8, "aria-modal", "true");
            b.AddAttribute(9, "tabindex", "-1");
            b.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => e.Key == "Escape" ? Service.Close(r, null) : Task.CompletedTask));
            // header
            b.OpenElement(11, "div"); b.AddAttribute(12, "class", "e-dlg-header-content");
            b.OpenElement(13, "button");
            b.AddAttribute(14, "type", "button");
            b.AddAttribute(15, "class", "e-btn e-flat e-dlg-closeicon-btn");
            b.AddAttribute(16, "title", "Close");
            b.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Service.Close(r, null)));
            b.AddContent(18, "×");
            b.CloseElement();
            b.OpenElement(19, "div"); b.AddAttribute(20, "class", "e-dlg-header"); b.AddContent(21, r.Title); b.CloseElement();
            b.CloseElement();
            // content
            b.OpenElement(22, "div"); b.AddAttribute(23, "class", "e-dlg-content"); b.AddContent(24, r.Content); b.CloseElement();
            // footer
            b.OpenElement(25, "div"); b.AddAttribute(26, "class", "e-footer-content");
            b.OpenElement(27, "button");
            b.AddAttribute(28, "type", "button");
            b.AddAttribute(29, "class", "e-control e-btn e-primary e-dlg-ok");
            b.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Service.Close(r, true)));
            // Always captured: a capture frame that comes and goes breaks the renderer's diff when a
            // dialog stops being the top one. The newest dialog, created last, is the top one.
            b.AddElementReferenceCapture(31, el => m_focus = el);
            b.AddContent(32, r.OkText);
            b.CloseElement();
            if (r.IsConfirm)
            {
                b.OpenElement(33, "button");
                b.AddAttribute(34, "type", "button");
                b.AddAttribute(35, "class", "e-control e-btn e-dlg-cancel");
                b.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Service.Close(r, false)));
                b.AddContent(37, r.CancelText);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseRegion();
        }
    }

    /// <inheritdoc/>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        var pending = Service.Pending;
        var top = pending.Count > 0 ? pending[^1] : null;
        if (top == null || ReferenceEquals(top, m_focused)) return;
        m_focused = top;
        try { await m_focus.FocusAsync(); } catch (Exception) { /* no JS runtime (tests, prerendering) */ }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        Service.Changed -= OnChanged;
        if (!Service.HasProvider) Service.CancelAll();
    }
}
