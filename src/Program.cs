using Blazored.LocalStorage;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components;
using BraleZo.Siteweb.Components.Account;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server.Circuits;
using MudBlazor.Services;
using Syncfusion.Blazor;
using System.Globalization;

// Amounts read as on the French Windows the site was written for ("N": two decimals), with a
// no-break space between thousands, which the PDF fonts draw (they drop U+202F).
var culture = (CultureInfo)CultureInfo.GetCultureInfo("fr-FR").Clone();
culture.NumberFormat.NumberDecimalDigits = culture.NumberFormat.CurrencyDecimalDigits = 2;
culture.NumberFormat.NumberGroupSeparator = culture.NumberFormat.CurrencyGroupSeparator = "\u00A0";
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = culture;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession();
builder.Services.AddSiteweb();

var app = builder.Build();

// A full load of an unknown address shows the site's not-found page, as navigation inside the app does.
app.UseStatusCodePagesWithReExecute("/not-found", createScopeForStatusCodePages: true);
app.UseStaticFiles();
app.UseSession();
app.UseAuthentication();
app.UseAuthorization();
app.UseAntiforgery();

// The menu's logout form posts here: the cookie and the session are cleared.
app.MapPost("/api/account/logout_user", async (HttpContext context) =>
{
    await context.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
    context.Session.Clear();
    return Results.Redirect("/Account/Login");
});

app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();

/// <summary>Entry point, visible to the tests' host factory.</summary>
public partial class Program { }

/// <summary>
/// The site's own services, sign-in and authorization; the tests' component host registers them
/// the same way.
/// </summary>
public static class SitewebServices
{
    public static IServiceCollection AddSiteweb(this IServiceCollection services)
    {
        services.AddMudServices();
        services.AddBlazoredLocalStorage();
        services.AddSyncfusionBlazor();
        services.AddHttpContextAccessor();
        services.AddScoped(sp => new HttpClient());

        // Cookie sign-in of the login page, and the authorization policies the menu names.
        services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(options =>
            {
                options.LoginPath = "/Account/Login";
                // A refused page leads to the login page, as Routes does for navigation inside the app.
                options.AccessDeniedPath = "/Account/Login";
                options.ReturnUrlParameter = "returnUrl";
            });
        services.AddAuthorization(options =>
        {
            options.AddPolicy("AccesCaisses", policy => policy.AddRequirements(new AccesRequirement(nameof(Util_acces.ua_caisse))));
            options.AddPolicy("AccesStats", policy => policy.AddRequirements(new AccesRequirement(nameof(Util_acces.ua_caisse_stat))));
            options.AddPolicy("AccesCompta", policy => policy.RequireRole("ADMIN", "BRALEZO", "GERANT", "RESPONSABLE", "EMPLOYE_AUX_ECRITURES"));
            options.AddPolicy("AdminOrBraleZoPolicy", policy => policy.RequireRole("ADMIN", "BRALEZO"));
        });
        services.AddCascadingAuthenticationState();
        services.AddScoped<IAuthorizationHandler, AccesRequirementHandler>();

        services.AddScoped<CircuitStateService>();
        services.AddScoped<CircuitHandler>(sp => sp.GetRequiredService<CircuitStateService>());
        services.AddScoped<CustomAuthenticationStateProvider>();
        services.AddScoped<AuthenticationStateProvider>(sp => sp.GetRequiredService<CustomAuthenticationStateProvider>());
        services.AddScoped<IdentityRedirectManager>();
        services.AddScoped<UtilisateurService>();
        services.AddScoped<IDataService, DataService>();
        services.AddScoped<ParametresService>();
        services.AddScoped<SocieteService>();
        services.AddScoped<AuthService>();
        services.AddScoped<IUtilService, UtilService>();
        services.AddScoped<IThemeService, ThemeService>();
        services.AddScoped<IFileDownloadService, FileDownloadService>();
        services.AddScoped<IMessageService, MessageService>();
        services.AddScoped<IEmailService, EmailService>();
        services.AddScoped<IUpdateService, UpdateService>();
        services.AddScoped<PDFService>();
        services.AddScoped<ODSService>();
        services.AddScoped<CSVService>();
        services.AddScoped<ExcelService>();

        return services;
    }
}
