// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using Microsoft.AspNetCore.Components;

namespace Syncfusion.Blazor.Data;

/// <summary>A component that gives its parent (a grid) an adaptor to read rows from.</summary>
internal interface IDataManagerHost
{
    /// <summary>Uses <paramref name="adaptor"/> as the row source (null: back to the DataSource parameter).</summary>
    void SetAdaptor(DataAdaptor adaptor);
}

/// <summary>Placed inside a grid: makes the grid read its rows through a <see cref="DataAdaptor"/> instance
/// created from <see cref="AdaptorInstance"/>.</summary>
public class SfDataManager : ComponentBase, IDisposable
{
    [CascadingParameter] internal IDataManagerHost Host { get; set; }

    /// <summary>Type of the adaptor (a <see cref="DataAdaptor"/> subclass with a parameterless constructor).</summary>
    [Parameter] public System.Type AdaptorInstance { get; set; }
    /// <summary>Kind of adaptor.</summary>
    [Parameter] public Adaptors Adaptor { get; set; }
    /// <summary>Attributes that match no parameter.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> HtmlAttributes { get; set; }

    private System.Type m_type;

    /// <inheritdoc/>
    protected override void OnParametersSet()
    {
        if (AdaptorInstance == m_type) return;
        m_type = AdaptorInstance;
        Host?.SetAdaptor(m_type == null ? null : (DataAdaptor)Activator.CreateInstance(m_type));
    }

    /// <inheritdoc/>
    public void Dispose() => Host?.SetAdaptor(null);
}
