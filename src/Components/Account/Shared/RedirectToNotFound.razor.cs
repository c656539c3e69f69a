/*
 * Sends the browser to the app's not-found page as soon as the component is initialized. It
 * renders nothing itself and passes no information about the address that led here. The many
 * injected services are resolved when the component is created, even though the redirect uses only
 * the navigation manager.
 */
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using System.Net.Http;
using BraleZo.Siteweb.Providers;
using Blazored.LocalStorage;
using Syncfusion.Blazor.Popups;
using Microsoft.AspNetCore.Components.Authorization;
using MudBlazor.Extensions;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Http;
namespace BraleZo.Siteweb.Components.Account.Shared
{
    public class RedirectToNotFound : ComponentBase
    {
        /// <summary>
        /// Every [Inject] property is filled before OnInitialized runs. An unregistered service
        /// type among these makes creating the component fail, and then the redirect never happens.
        /// </summary>
        [Inject] private NavigationManager NavigationManager { get; set; }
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
        [Inject] private ISnackbar Snackbar { get; set; }
        [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; }
        [Inject] private IDataService DataService { get; set; }
        [Inject] private IThemeService ThemeService { get; set; }
        [Inject] private AuthService AuthService { get; set; }
        [Inject] private UtilisateurService UtilisateurService { get; set; }
        [Inject] private ParametresService ParametresService { get; set; }
        [Inject] private IUtilService UtilService { get; set; }
        [Inject] private IDialogService DialogService { get; set; }
        [Inject] private ILocalStorageService LocalStorage { get; set; }
        [Inject] private HttpClient HttpClient { get; set; }
        [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject] private SfDialogService DialogSfService { get; set; }
        /// <summary>
        /// This runs once, on first initialization, so placing the component anywhere in a page
        /// redirects before that page renders.
        /// </summary>
        protected override void OnInitialized()
        {
            // The leading slash makes the path root-relative instead of relative to the current
            // page. forceLoad does a full browser reload, so the server answers the not-found
            // request rather than the client router. No returnUrl is added, so the original
            // address is not kept.
            NavigationManager.NavigateTo("/not-found", forceLoad: true);
        }
    }
}
