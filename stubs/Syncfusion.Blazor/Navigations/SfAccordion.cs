// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Internal;

namespace Syncfusion.Blazor.Navigations;

/// <summary>How many accordion panels may be open at once.</summary>
public enum ExpandMode { Multiple, Single }

/// <summary>An accordion: a list of panels whose headers toggle their content.</summary>
public class SfAccordion : StandInComponentBase
{
    private readonly List<AccordionItem> m_items = new();
    private readonly HashSet<AccordionItem> m_expanded = new();

    /// <summary>The <see cref="AccordionItems"/>.</summary>
    [Parameter] public RenderFragment ChildContent { get; set; }
    /// <summary>Single: opening a panel closes the others.</summary>
    [Parameter] public ExpandMode ExpandMode { get; set; } = ExpandMode.Multiple;

    internal void Register(AccordionItem item) => m_items.Add(item);
    internal void Unregister(AccordionItem item) { m_items.Remove(item); m_expanded.Remove(item); }
    internal bool IsExpanded(AccordionItem item) => m_expanded.Contains(item);

    internal void Toggle(AccordionItem item)
    {
        if (!m_expanded.Remove(item))
        {
            if (ExpandMode == ExpandMode.Single) m_expanded.Clear();
            m_expanded.Add(item);
        }
        foreach (var i in m_items.ToList()) i.Refresh();
    }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        AddRootAttributes(b, 1, "e-control e-accordion");
        b.OpenComponent<CascadingValue<SfAccordion>>(3);
        b.AddComponentParameter(4, "Value", this);
        b.AddComponentParameter(5, "IsFixed", true);
        b.AddComponentParameter(6, "ChildContent", ChildContent);
        b.CloseComponent();
        b.CloseElement();
    }
}

/// <summary>Container of the <see cref="AccordionItem"/>s.</summary>
public class AccordionItems : ComponentBase
{
    /// <summary>The items.</summary>
    [Parameter] public RenderFragment ChildContent { get; set; }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b) => b.AddContent(0, ChildContent);
}

/// <summary>An accordion panel: a clickable header and a content shown when expanded.</summary>
public class AccordionItem : ComponentBase, IDisposable
{
    [CascadingParameter] private SfAccordion Parent { get; set; }
    private bool m_expandedAlone;

    /// <summary>Header content.</summary>
    [Parameter] public RenderFragment HeaderTemplate { get; set; }
    /// <summary>Panel content.</summary>
    [Parameter] public RenderFragment ContentTemplate { get; set; }

    /// <inheritdoc/>
    protected override void OnInitialized() => Parent?.Register(this);

    internal void Refresh() => StateHasChanged();

    /// <summary>
    /// The open state comes only from the accordion's set, or from a local flag when there is no
    /// accordion. Syncfusion's AccordionItem also takes a bindable Expanded parameter, which this
    /// stub does not have.
    /// </summary>
    private bool Expanded => Parent?.IsExpanded(this) ?? m_expandedAlone;

    private void Toggle() { if (Parent != null) Parent.Toggle(this); else m_expandedAlone = !m_expandedAlone; }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        bool open = Expanded;
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", open ? "e-acrdn-item e-select e-expand-state e-selected" : "e-acrdn-item e-select");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "e-acrdn-header");
        b.AddAttribute(4, "role", "button");
        b.AddAttribute(5, "tabindex", "0");
        b.AddAttribute(6, "aria-expanded", open ? "true" : "false");
        b.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        b.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => { if (e.Key is "Enter" or " ") Toggle(); }));
        b.OpenElement(9, "div"); b.AddAttribute(10, "class", "e-acrdn-header-content"); b.AddContent(11, HeaderTemplate); b.CloseElement();
        b.OpenElement(12, "div"); b.AddAttribute(13, "class", "e-toggle-icon"); b.AddContent(14, open ? "▴" : "▾"); b.CloseElement();
        b.CloseElement();
        if (open) { b.OpenElement(15, "div"); b.AddAttribute(16, "class", "e-acrdn-panel"); b.OpenElement(17, "div"); b.AddAttribute(18, "class", "e-acrdn-content"); b.AddContent(19, ContentTemplate); b.CloseElement(); b.CloseElement(); }
        b.CloseElement();
    }

    /// <inheritdoc/>
    public void Dispose() => Parent?.Unregister(this);
}
