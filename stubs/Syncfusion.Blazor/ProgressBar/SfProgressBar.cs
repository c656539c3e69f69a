// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Syncfusion.Blazor.Internal;

namespace Syncfusion.Blazor.ProgressBar;

/// <summary>Shape of a progress bar.</summary>
public enum ProgressType { Linear, Circular }

/// <summary>A linear or circular progress bar drawn in SVG.</summary>
public class SfProgressBar : StandInComponentBase
{
    /// <summary>Linear or circular.</summary>
    [Parameter] public ProgressType Type { get; set; }
    /// <summary>Current value.</summary>
    [Parameter] public double Value { get; set; }
    /// <summary>Value at 0 %.</summary>
    [Parameter] public double Minimum { get; set; }
    /// <summary>Value at 100 %.</summary>
    [Parameter] public double Maximum { get; set; } = 100;
    /// <summary>Thickness of the track.</summary>
    [Parameter] public double TrackThickness { get; set; } = 4;
    /// <summary>Thickness of the progress line.</summary>
    [Parameter] public double ProgressThickness { get; set; } = 4;
    /// <summary>Whether the bar shows.</summary>
    [Parameter] public bool Visible { get; set; } = true;

    private static string F(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Progress between 0 and 1.</summary>
    private double Ratio => Maximum > Minimum ? Math.Clamp((Value - Minimum) / (Maximum - Minimum), 0, 1) : 0;

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (!Visible) return;
        b.OpenElement(0, "div");
        b.AddAttribute(1, "role", "progressbar");
        b.AddAttribute(2, "aria-valuemin", F(Minimum));
        b.AddAttribute(3, "aria-valuemax", F(Maximum));
        b.AddAttribute(4, "aria-valuenow", F(Value));
        AddRootAttributes(b, 5, "e-progressbar e-progress-" + Type.ToString().ToLowerInvariant());
        double th = Math.Max(TrackThickness, ProgressThickness);
        string svg;
        if (Type == ProgressType.Circular)
        {
            // The circle is drawn in a fixed 100 by 100 box in this stub, which has no Width or
            // Height parameter; the Syncfusion component is sized through its own Width and
            // Height.
            double size = 100, r = (size - th) / 2, c = 2 * Math.PI * r;
            svg = $"<svg width=\"{F(size)}\" height=\"{F(size)}\" viewBox=\"0 0 {F(size)} {F(size)}\">"
                + $"<circle class=\"e-progressbar-track\" cx=\"50\" cy=\"50\" r=\"{F(r)}\" fill=\"none\" stroke-width=\"{F(TrackThickness)}\"/>"
                + $"<circle class=\"e-progressbar-value\" cx=\"50\" cy=\"50\" r=\"{F(r)}\" fill=\"none\" stroke-width=\"{F(ProgressThickness)}\" stroke-dasharray=\"{F(c)}\" stroke-dashoffset=\"{F(c * (1 - Ratio))}\" transform=\"rotate(-90 50 50)\"/>"
                + $"<text x=\"50\" y=\"55\" text-anchor=\"middle\" class=\"e-progressbar-label\">{F(Math.Round(Ratio * 100))} %</text></svg>";
        }
        else
            svg = $"<svg width=\"100%\" height=\"{F(th)}\"><rect class=\"e-progressbar-track\" width=\"100%\" height=\"{F(TrackThickness)}\"/>"
                + $"<rect class=\"e-progressbar-value\" width=\"{F(Ratio * 100)}%\" height=\"{F(ProgressThickness)}\"/></svg>";
        b.AddMarkupContent(7, svg);
        b.CloseElement();
    }
}
