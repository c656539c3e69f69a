// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Internal;

namespace Syncfusion.Blazor.Buttons;

/// <summary>A button: renders a <c>&lt;button&gt;</c> with every unmatched attribute (<c>type="submit"</c>, <c>id</c>, <c>onclick</c>...).</summary>
public class SfButton : StandInComponentBase
{
    /// <summary>Button content.</summary>
    [Parameter] public RenderFragment ChildContent { get; set; }
    /// <summary>Text content, used when there is no child content.</summary>
    [Parameter] public string Content { get; set; }
    /// <summary>Extra CSS classes.</summary>
    [Parameter] public string CssClass { get; set; }
    /// <summary>Disables the button.</summary>
    [Parameter] public bool Disabled { get; set; }
    /// <summary>CSS classes of an icon shown before the content.</summary>
    [Parameter] public string IconCss { get; set; }
    /// <summary>Styles the button as the primary one.</summary>
    [Parameter] public bool IsPrimary { get; set; }
    /// <summary>Raised on click (an unmatched <c>onclick</c> attribute takes precedence).</summary>
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "button");
        if (OnClick.HasDelegate) b.AddAttribute(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => OnClick.InvokeAsync(e)));
        b.AddAttribute(2, "disabled", Disabled);
        AddRootAttributes(b, 3, JoinClasses("e-control e-btn", IsPrimary ? "e-primary" : null, CssClass));
        if (!string.IsNullOrEmpty(IconCss)) { b.OpenElement(5, "span"); b.AddAttribute(6, "class", "e-btn-icon " + IconCss); b.CloseElement(); }
        if (ChildContent != null) b.AddContent(7, ChildContent); else b.AddContent(8, Content);
        b.CloseElement();
    }
}
