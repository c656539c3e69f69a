/*
 * Backs a MudBlazor confirmation dialog: the caller passes the message and whether the cancel
 * button appears, and the dialog reports the user's choice through the cascaded dialog instance.
 * Confirmer closes it with an Ok result carrying true, and Annuler closes it as canceled, so a
 * caller awaiting the dialog result can tell the two apart.
 */
#nullable disable
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Popups;
using System.Net.Http.Json;

namespace BraleZo.Siteweb.Components.Dialog.Divers
{
    public partial class DialogConfirmation
    {

        /// <summary>
        /// Cascaded by MudBlazor when this component is shown as dialog content; both button
        /// handlers act through it, so it stays null if the component is rendered outside a dialog.
        /// </summary>
        [CascadingParameter] MudDialogInstance MudDialog { get; set; }
        /// <summary>
        /// Text shown to the user, supplied by the caller through the dialog parameters.
        /// </summary>
        [Parameter] public string m_message { get; set; }
        /// <summary>
        /// Defaults to true, so the cancel option shows unless the caller explicitly passes false.
        /// </summary>
        [Parameter] public bool m_afficher_annuler_bouton { get; set; } = true;

        // INJECTIONS _________________________________________________________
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
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; }
        [Inject] private IDataService DataService { get; set; }
        [Inject] private IThemeService ThemeService { get; set; }
        [Inject] private AuthService AuthService { get; set; }
        [Inject] private UtilisateurService UtilisateurService { get; set; }
        [Inject] private ParametresService ParametresService { get; set; }
        [Inject] private IUtilService UtilService { get; set; }
        [Inject] private IDialogService DialogService { get; set; }
        [Inject] private Blazored.LocalStorage.ILocalStorageService LocalStorage { get; set; }
        [Inject] private HttpClient HttpClient { get; set; }
        [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject] private SfDialogService DialogSfService { get; set; }
        // INJECTIONS _________________________________________________________


        private void Confirmer()
        {
            // The Ok result with true lets the caller tell a confirmation apart from Annuler,
            // whose result is marked canceled.
            MudDialog.Close(DialogResult.Ok(true));
        }

        private void Annuler()
        {
            // Closes with a canceled result and no data.
            MudDialog.Cancel();
        }


    }
}
