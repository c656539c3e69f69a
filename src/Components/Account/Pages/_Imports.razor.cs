/*
 * Defines a Blazor component that the Layout attribute places under AccountLayout and that
 * receives a broad set of application, storage, navigation, authentication, dialog and export
 * services through property injection. It has no markup logic or methods of its own here;
 * everything it offers is the injected services.
 */
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Account.Shared;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Popups;
using System.Net.Http.Json;

namespace BraleZo.Siteweb.Components.Account.Pages
{
    [Layout(typeof(AccountLayout))]
    public class _Imports : ComponentBase
    {

        /// <summary>
        /// All injected properties are private, so only this class's own code can use them; every
        /// listed service must be registered in the container, or injection fails when the
        /// component is created.
        /// </summary>
        [Inject] IDataService DataService { get; set; }
        [Inject] CircuitStateService CircuitStateService { get; set; }
        [Inject] IUpdateService UpdateService { get; set; }
        [Inject] IMessageService MessageService { get; set; }
        [Inject] PDFService PDFService { get; set; }
        [Inject] ODSService ODSService { get; set; }
        [Inject] CSVService CSVService { get; set; }
        [Inject] ExcelService ExcelService { get; set; }
        [Inject] IEmailService EmailService { get; set; }
        [Inject] IFileDownloadService FileDownloadService { get; set; }
        [Inject] IJSRuntime JSRuntime { get; set; }
        [Inject] ProtectedSessionStorage ProtectedSessionStore { get; set; }
        [Inject] ISnackbar Snackbar { get; set; }
        [Inject] NavigationManager NavigationManager { get; set; }
        [Inject] IHttpContextAccessor HttpContextAccessor { get; set; }
        [Inject] IThemeService ThemeService { get; set; }
        [Inject] AuthService AuthService { get; set; }
        [Inject] UtilisateurService UtilisateurService { get; set; }
        [Inject] ParametresService ParametresService { get; set; }
        [Inject] IUtilService UtilService { get; set; }
        [Inject] IDialogService DialogService { get; set; }
        [Inject] ILocalStorageService LocalStorage { get; set; }
        [Inject] HttpClient HttpClient { get; set; }
        /// <summary>
        /// Both the concrete CustomAuthenticationStateProvider and the abstract
        /// AuthenticationStateProvider are requested; whether they resolve to the same instance
        /// depends on how they are registered.
        /// </summary>
        [Inject] CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
        [Inject] AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        /// <summary>
        /// Syncfusion's dialog service sits beside MudBlazor's IDialogService, so the two kinds of
        /// dialog are reached through different properties.
        /// </summary>
        [Inject] SfDialogService DialogSfService { get; set; }
    }
}
