// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syncfusion.Blazor.Internal;

/// <summary>Base of the stand-in components: captures the unmatched (HTML-like) attributes and
/// renders them on the root element, merging <c>class</c> with the component's own classes.</summary>
public abstract class StandInComponentBase : ComponentBase
{
    /// <summary>Attributes that match no parameter (<c>id</c>, <c>class</c>, <c>type</c>, <c>onclick</c>...).</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> HtmlAttributes { get; set; }

    /// <summary>Joins the non-empty CSS class names with spaces.</summary>
    protected static string JoinClasses(params string[] classes) => string.Join(" ", classes.Where(c => !string.IsNullOrWhiteSpace(c)));

    /// <summary>Gets an unmatched attribute, or null.</summary>
    protected object Attr(string name) => HtmlAttributes != null && HtmlAttributes.TryGetValue(name, out var v) ? v : null;

    /// <summary>Renders <c>class</c> (own classes + the caller's <c>class</c>) and then every other unmatched
    /// attribute except <paramref name="skip"/>; unmatched attributes come last so they override defaults.</summary>
#pragma warning disable ASP0006 // the caller passes its own literal sequence number
    protected void AddRootAttributes(RenderTreeBuilder b, int seq, string ownClasses, params string[] skip)
    {
        b.AddAttribute(seq, "class", JoinClasses(ownClasses, Attr("class")?.ToString()));
        if (HtmlAttributes == null) return;
        b.AddMultipleAttributes(seq + 1, HtmlAttributes.Where(kv => kv.Key != "class" && !skip.Contains(kv.Key)));
    }
#pragma warning restore ASP0006
}
