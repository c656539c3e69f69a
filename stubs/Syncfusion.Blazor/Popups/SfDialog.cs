// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Internal;

namespace Syncfusion.Blazor.Popups;

/// <summary>A dialog shown while <see cref="Visible"/> is true; its child content holds
/// <see cref="DialogTemplates"/> (header and content) and <see cref="DialogButtons"/> (footer).</summary>
public class SfDialog : StandInComponentBase
{
    [Inject] private IJSRuntime JS { get; set; }
    private ElementReference m_element;
    private bool m_dragInitialised;

    /// <summary>Holds <see cref="DialogTemplates"/> and <see cref="DialogButtons"/>.</summary>
    [Parameter] public RenderFragment ChildContent { get; set; }
    /// <summary>Lets the user move the dialog by its header.</summary>
    [Parameter] public bool AllowDragging { get; set; }
    /// <summary>Shows an overlay that blocks the page behind.</summary>
    [Parameter] public bool IsModal { get; set; }
    /// <summary>Shows a close button in the header.</summary>
    [Parameter] public bool ShowCloseIcon { get; set; }
    /// <summary>Whether the dialog is shown (two-way).</summary>
    [Parameter] public bool Visible { get; set; } = true;
    /// <summary>Raised when the dialog closes itself (close icon, Escape).</summary>
    [Parameter] public EventCallback<bool> VisibleChanged { get; set; }
    /// <summary>Dialog width (CSS).</summary>
    [Parameter] public string Width { get; set; } = "100%";
    /// <summary>Dialog height (CSS).</summary>
    [Parameter] public string Height { get; set; } = "auto";

    /// <summary>Shows the dialog.</summary>
    public Task ShowAsync() => SetVisible(true);
    /// <summary>Hides the dialog.</summary>
    public Task HideAsync() => SetVisible(false);

    private async Task SetVisible(bool visible)
    {
        if (Visible == visible) return;
        Visible = visible;
        m_dragInitialised = false;
        await VisibleChanged.InvokeAsync(visible);
        StateHasChanged();
    }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (!Visible) return;
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", IsModal ? "e-dlg-container e-dlg-center-center" : "e-dlg-container e-dlg-modeless");
        if (IsModal) { b.OpenElement(2, "div"); b.AddAttribute(3, "class", "e-dlg-overlay"); b.CloseElement(); }
        b.OpenElement(4, "div");
        b.AddAttribute(5, "role", "dialog");
        b.AddAttribute(6, "tabindex", "-1");
        b.AddAttribute(7, "style", $"width:{Width};height:{Height}");
        b.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => e.Key == "Escape" ? SetVisible(false) : Task.CompletedTask));
        AddRootAttributes(b, 9, JoinClasses("e-control e-dialog e-popup e-popup-open", IsModal ? "e-dlg-modal" : null, AllowDragging ? "e-draggable" : null));
        b.AddElementReferenceCapture(11, el => m_element = el);
        if (ShowCloseIcon)
        {
            b.OpenElement(12, "button");
            b.AddAttribute(13, "type", "button");
            b.AddAttribute(14, "class", "e-btn e-flat e-dlg-closeicon-btn");
            b.AddAttribute(15, "title", "Close");
            b.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetVisible(false)));
            b.AddContent(17, "×");
            b.CloseElement();
        }
        b.AddContent(18, ChildContent);
        b.CloseElement();
        b.CloseElement();
    }

    /// <inheritdoc/>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!Visible || !AllowDragging || m_dragInitialised) return;
        m_dragInitialised = true;
        try { await JS.InvokeVoidAsync("sfBlazor.standIn.dialogDrag", m_element); } catch (Exception) { /* script not loaded */ }
    }
}

/// <summary>Header, content and footer templates of an <see cref="SfDialog"/>, rendered in place.</summary>
public class DialogTemplates : ComponentBase
{
    /// <summary>Header (title) template.</summary>
    [Parameter] public RenderFragment Header { get; set; }
    /// <summary>Body template.</summary>
    [Parameter] public RenderFragment Content { get; set; }
    /// <summary>Footer template.</summary>
    [Parameter] public RenderFragment FooterTemplate { get; set; }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (Header != null)
        {
            b.OpenElement(0, "div"); b.AddAttribute(1, "class", "e-dlg-header-content");
            b.OpenElement(2, "div"); b.AddAttribute(3, "class", "e-dlg-header"); b.AddContent(4, Header); b.CloseElement();
            b.CloseElement();
        }
        b.OpenElement(5, "div"); b.AddAttribute(6, "class", "e-dlg-content"); b.AddContent(7, Content); b.CloseElement();
        if (FooterTemplate != null) { b.OpenElement(8, "div"); b.AddAttribute(9, "class", "e-footer-content"); b.AddContent(10, FooterTemplate); b.CloseElement(); }
    }
}

/// <summary>Footer button area of an <see cref="SfDialog"/>; renders nothing when empty.</summary>
public class DialogButtons : ComponentBase
{
    /// <summary>The buttons.</summary>
    [Parameter] public RenderFragment ChildContent { get; set; }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (ChildContent == null) return;
        b.OpenElement(0, "div"); b.AddAttribute(1, "class", "e-footer-content"); b.AddContent(2, ChildContent); b.CloseElement();
    }
}
