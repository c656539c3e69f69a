// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Syncfusion.Blazor.Popups;

namespace Syncfusion.Blazor;

/// <summary>Registration of the stand-in's services.</summary>
public static class SyncfusionServiceCollectionExtensions
{
    /// <summary>Registers the services the components need (<see cref="SfDialogService"/>, scoped).</summary>
    public static IServiceCollection AddSyncfusionBlazor(this IServiceCollection services)
    {
        services.TryAddScoped<SfDialogService>();
        return services;
    }
}
