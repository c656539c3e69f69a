// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Syncfusion.Blazor.Internal;

namespace Syncfusion.Blazor.Navigations;

/// <summary>Kind of toolbar item.</summary>
public enum ItemType { Button, Separator, Input, Spacer }

/// <summary>A toolbar; its child content holds <see cref="ToolbarItems"/>.</summary>
public class SfToolbar : StandInComponentBase
{
    /// <summary>The <see cref="ToolbarItems"/>.</summary>
    [Parameter] public RenderFragment ChildContent { get; set; }
    /// <summary>Toolbar width (CSS).</summary>
    [Parameter] public string Width { get; set; }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "role", "toolbar");
        if (Width != null) b.AddAttribute(2, "style", "width:" + Width);
        AddRootAttributes(b, 3, "e-control e-toolbar");
        b.OpenElement(5, "div"); b.AddAttribute(6, "class", "e-toolbar-items"); b.AddContent(7, ChildContent); b.CloseElement();
        b.CloseElement();
    }
}

/// <summary>Container of the <see cref="ToolbarItem"/>s.</summary>
public class ToolbarItems : ComponentBase
{
    /// <summary>The items.</summary>
    [Parameter] public RenderFragment ChildContent { get; set; }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b) => b.AddContent(0, ChildContent);
}

/// <summary>A toolbar item: a template, a text button, a separator or a spacer.</summary>
public class ToolbarItem : StandInComponentBase
{
    /// <summary>Kind of item.</summary>
    [Parameter] public ItemType Type { get; set; } = ItemType.Button;
    /// <summary>Custom content (used by <see cref="ItemType.Input"/> items).</summary>
    [Parameter] public RenderFragment Template { get; set; }
    /// <summary>Button text.</summary>
    [Parameter] public string Text { get; set; }
    /// <summary>CSS classes of the button's icon.</summary>
    [Parameter] public string PrefixIcon { get; set; }
    /// <summary>Tooltip (title) of the item.</summary>
    [Parameter] public string TooltipText { get; set; }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        if (TooltipText != null) b.AddAttribute(1, "title", TooltipText);
        AddRootAttributes(b, 2, Type switch { ItemType.Spacer => "e-toolbar-item e-spacer", ItemType.Separator => "e-toolbar-item e-separator", _ => "e-toolbar-item" });
        if (Template != null) b.AddContent(4, Template);
        else if (Type == ItemType.Button || Text != null || PrefixIcon != null)
        {
            b.OpenElement(5, "button");
            b.AddAttribute(6, "type", "button");
            b.AddAttribute(7, "class", "e-tbar-btn e-btn e-flat");
            if (PrefixIcon != null) { b.OpenElement(8, "span"); b.AddAttribute(9, "class", "e-btn-icon e-icons " + PrefixIcon); b.CloseElement(); }
            if (Text != null) { b.OpenElement(10, "span"); b.AddAttribute(11, "class", "e-tbar-btn-text"); b.AddContent(12, Text); b.CloseElement(); }
            b.CloseElement();
        }
        b.CloseElement();
    }
}
