/*
 * Wraps the router in CascadingAuthenticationState so the current authentication state reaches
 * every routed page. When a URL matches, the page renders through AuthorizeRouteView with
 * MainLayout as the default layout, and focus then moves to its first h1. A user who fails
 * authorization gets no content and is sent to the login address with a full page load. A URL with
 * no match gets a "Not found" title and the RedirectToNotFound component inside MainLayout.
 */
#pragma warning disable 1591

using System;
using System.Net.Http;
using System.Reflection;
using Blazored.LocalStorage;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;

namespace BraleZo.Siteweb.Components
{
    public class Routes : ComponentBase
    {
        [Inject] private CircuitStateService CircuitStateService { get; set; }
        [Inject] private IUpdateService UpdateService { get; set; }
        [Inject] private IMessageService MessageService { get; set; }
        [Inject] private PDFService PDFService { get; set; }
        [Inject] private ODSService ODSService { get; set; }
        [Inject] private CSVService CSVService { get; set; }
        [Inject] private ExcelService ExcelService { get; set; }
        [Inject] private IEmailService EmailService { get; set; }
        [Inject] private IFileDownloadService FileDownloadService { get; set; }
        [Inject] private IJSRuntime JSRuntime { get; set; }
        [Inject] private ProtectedSessionStorage ProtectedSessionStore { get; set; }
        [Inject] private MudBlazor.ISnackbar Snackbar { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; }
        [Inject] private IDataService DataService { get; set; }
        [Inject] private IThemeService ThemeService { get; set; }
        [Inject] private AuthService AuthService { get; set; }
        [Inject] private UtilisateurService UtilisateurService { get; set; }
        [Inject] private ParametresService ParametresService { get; set; }
        [Inject] private IUtilService UtilService { get; set; }
        [Inject] private MudBlazor.IDialogService DialogService { get; set; }
        [Inject] private ILocalStorageService LocalStorage { get; set; }
        [Inject] private HttpClient HttpClient { get; set; }
        [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject] private Syncfusion.Blazor.Popups.SfDialogService DialogSfService { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CascadingAuthenticationState>(0);
            // Everything under CascadingAuthenticationState can receive the authentication state
            // as a cascading Task, which AuthorizeRouteView needs to decide access.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(routerBuilder =>
            {
                routerBuilder.OpenComponent<Router>(2);
                // Only components in this assembly that declare a route are matched.
                routerBuilder.AddComponentParameter(3, "AppAssembly", typeof(Program).Assembly);
                // This fragment is invoked with the matched RouteData, and both the route view and
                // the focus helper receive that same RouteData.
                routerBuilder.AddAttribute(4, "Found", (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)(routeData => foundBuilder =>
                {
                    foundBuilder.OpenComponent<AuthorizeRouteView>(5);
                    foundBuilder.AddComponentParameter(6, "RouteData", routeData);
                    // Used for pages that declare no layout of their own.
                    foundBuilder.AddComponentParameter(7, "DefaultLayout", typeof(Layout.MainLayout));
                    foundBuilder.AddAttribute(8, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => notAuthorizedBuilder =>
                    {
                        if (!NavigationManager.Uri.Contains("login"))
                        {
                            NavigationManager.NavigateTo("account/login", true);
                        }
                    }));
                    // Shown while the authentication state is still being resolved.
                    foundBuilder.AddAttribute(9, "Authorizing", (RenderFragment)(authorizingBuilder =>
                    {
                        authorizingBuilder.AddMarkupContent(10, "<p>Vérification des permissions...</p>");
                    }));
                    foundBuilder.CloseComponent();
                    foundBuilder.AddMarkupContent(11, "\r\n            ");
                    // After each navigation, moves keyboard focus to the first h1 on the new page,
                    // if there is one.
                    foundBuilder.OpenComponent<FocusOnNavigate>(12);
                    foundBuilder.AddComponentParameter(13, "RouteData", routeData);
                    foundBuilder.AddComponentParameter(14, "Selector", "h1");
                    foundBuilder.CloseComponent();
                }));
                // Rendered when no component matches the URL; it keeps MainLayout around the
                // redirect component.
                routerBuilder.AddAttribute(15, "NotFound", (RenderFragment)(notFoundBuilder =>
                {
                    notFoundBuilder.OpenComponent<PageTitle>(16);
                    notFoundBuilder.AddAttribute(17, "ChildContent", (RenderFragment)(titleBuilder =>
                    {
                        // Sets the document title through the HeadOutlet placed in App.
                        titleBuilder.AddContent(18, "Not found");
                    }));
                    notFoundBuilder.CloseComponent();
                    notFoundBuilder.AddMarkupContent(19, "\r\n            ");
                    notFoundBuilder.OpenComponent<LayoutView>(20);
                    notFoundBuilder.AddComponentParameter(21, "Layout", typeof(Layout.MainLayout));
                    notFoundBuilder.AddAttribute(22, "ChildContent", (RenderFragment)(layoutBuilder =>
                    {
                        layoutBuilder.OpenComponent<Account.Shared.RedirectToNotFound>(23);
                        layoutBuilder.CloseComponent();
                    }));
                    notFoundBuilder.CloseComponent();
                }));
                routerBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
