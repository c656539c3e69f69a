/*
 * Renders a status alert whose text comes either from the Message parameter or from a one-time
 * "Identity.StatusMessage" cookie. During initialization, when a cascaded HttpContext is
 * available, the cookie value is captured into a field and the cookie is deleted from the
 * response. When rendering, DisplayMessage prefers a non-empty parameter over the cookie value,
 * and as a side effect picks the alert style.
 */
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Http;
using MudBlazor;
using System.Net.Http;
using BraleZo.Siteweb.Services;
using Microsoft.JSInterop;
using BraleZo.Siteweb.Providers;
using Syncfusion.Blazor.Popups;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;

namespace BraleZo.Siteweb.Components.Account.Shared
{
    public class StatusMessage : ComponentBase
    {
        /// <summary>
        /// Holds the cookie value captured in OnInitialized; stays null when there is no
        /// HttpContext or no cookie.
        /// </summary>
        private string messageFromCookie;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Null or empty messages render nothing. Reading DisplayMessage here also sets
            // statusMessageClass when the parameter is used.
            if (!string.IsNullOrEmpty(DisplayMessage))
            {
                builder.OpenElement(0, "div");
                // With Message "Erreur:Échec", the class becomes "alert alert-danger"; with
                // "Enregistré", it becomes "alert alert-success".
                builder.AddAttribute(1, "class", "alert alert-" + statusMessageClass);
                builder.AddAttribute(2, "role", "alert");
                builder.AddContent(3, DisplayMessage);
                builder.CloseElement();
            }
        }

        [Parameter]
        public string Message { get; set; }

        [CascadingParameter]
        private HttpContext HttpContext { get; set; }

        protected override void OnInitialized()
        {
            // HttpContext is only cascaded while the request is rendered on the server; when it is
            // null, no cookie is read.
            if (HttpContext is not null)
            {
                messageFromCookie = HttpContext.Request.Cookies["Identity.StatusMessage"];

                if (messageFromCookie is not null)
                {
                    // Deleting the cookie in the response means a later request won't show the
                    // same message again. The captured value still serves this render.
                    HttpContext.Response.Cookies.Delete("Identity.StatusMessage");
                }
            }
        }

        private string DisplayMessage
        {
            get
            {
                // A non-empty parameter always wins over the cookie value.
                if (!string.IsNullOrEmpty(Message))
                {
                    statusMessageClass = Message.StartsWith("Erreur:") ? "danger" : "success";
                    // Replace removes every occurrence of the prefix, not just the leading one. A
                    // following space is kept, so "Erreur: Fichier absent" becomes " Fichier
                    // absent".
                    return Message.Replace("Erreur:", "");
                }
                // May be null, in which case BuildRenderTree renders nothing.
                return messageFromCookie;
            }
        }

        /// <summary>
        /// Assigned only inside the DisplayMessage getter.
        /// </summary>
        private string statusMessageClass { get; set; }

        [Inject]
        private CircuitStateService CircuitStateService { get; set; }

        [Inject]
        private IUpdateService UpdateService { get; set; }

        [Inject]
        private IMessageService MessageService { get; set; }

        [Inject]
        private PDFService PDFService { get; set; }

        [Inject]
        private ODSService ODSService { get; set; }

        [Inject]
        private CSVService CSVService { get; set; }

        [Inject]
        private ExcelService ExcelService { get; set; }

        [Inject]
        private IEmailService EmailService { get; set; }

        [Inject]
        private IFileDownloadService FileDownloadService { get; set; }

        [Inject]
        private IJSRuntime JSRuntime { get; set; }

        [Inject]
        private ProtectedSessionStorage ProtectedSessionStore { get; set; }

        [Inject]
        private ISnackbar Snackbar { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        [Inject]
        private IHttpContextAccessor HttpContextAccessor { get; set; }

        [Inject]
        private IDataService DataService { get; set; }

        [Inject]
        private IThemeService ThemeService { get; set; }

        [Inject]
        private AuthService AuthService { get; set; }

        [Inject]
        private UtilisateurService UtilisateurService { get; set; }

        [Inject]
        private ParametresService ParametresService { get; set; }

        [Inject]
        private IUtilService UtilService { get; set; }

        [Inject]
        private IDialogService DialogService { get; set; }

        [Inject]
        private ILocalStorageService LocalStorage { get; set; }

        [Inject]
        private HttpClient HttpClient { get; set; }

        [Inject]
        private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }

        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; }

        [Inject]
        private SfDialogService DialogSfService { get; set; }
    }
}
