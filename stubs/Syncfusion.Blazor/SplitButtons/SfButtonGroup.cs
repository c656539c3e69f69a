// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Internal;

namespace Syncfusion.Blazor.SplitButtons;

/// <summary>A row of joined buttons.</summary>
public class SfButtonGroup : StandInComponentBase
{
    /// <summary>The <see cref="ButtonGroupButton"/>s.</summary>
    [Parameter] public RenderFragment ChildContent { get; set; }
    /// <summary>Extra CSS classes (e.g. <c>e-flat</c>).</summary>
    [Parameter] public string CssClass { get; set; }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "role", "group");
        AddRootAttributes(b, 2, JoinClasses("e-btn-group", CssClass));
        b.AddContent(4, ChildContent);
        b.CloseElement();
    }
}

/// <summary>A button of an <see cref="SfButtonGroup"/>; unmatched attributes (<c>onclick</c>...) go on the button.</summary>
public class ButtonGroupButton : StandInComponentBase
{
    /// <summary>Button content.</summary>
    [Parameter] public RenderFragment ChildContent { get; set; }
    /// <summary>Text content, used when there is no child content.</summary>
    [Parameter] public string Content { get; set; }
    /// <summary>Disables the button.</summary>
    [Parameter] public bool Disabled { get; set; }
    /// <summary>Raised on click.</summary>
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "disabled", Disabled);
        if (OnClick.HasDelegate) b.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => OnClick.InvokeAsync(e)));
        AddRootAttributes(b, 4, "e-control e-btn");
        if (ChildContent != null) b.AddContent(6, ChildContent); else b.AddContent(7, Content);
        b.CloseElement();
    }
}
