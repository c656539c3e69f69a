/*
 * A Blazor page component that the router serves at /grandlivreformat and that only signed-in
 * users in the listed roles may open. The framework fills its injected service properties when the
 * component is created. Its only state is a list of EcritureComptableString entries, which no code
 * here assigns or reads.
 */
using System.Linq.Expressions;
using Syncfusion.Blazor.Grids;
using Blazored.LocalStorage;
using BraleZo.Siteweb.Classe.Divers;
using Syncfusion.Blazor.Data;
using BraleZo.Siteweb.Providers;
using iTextSharp.text.pdf;
using iTextSharp.text;
using MudBlazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using DocumentFormat.OpenXml.Spreadsheet;
using BraleZo.Siteweb.Classe.Compta;
using Syncfusion.Blazor.Grids.Exports;
using static BraleZo.Siteweb.Classe.Divers.Constantes;
using BraleZo.Siteweb.Helper;
using System.Security.Claims;
using Syncfusion.Blazor.Calendars;
using BraleZo.Siteweb.Services;


namespace BraleZo.Siteweb.Components.Pages.Compta.Edition;

/// <summary>
/// A user needs only one of these comma-separated roles, not all of them, to reach the page; the
/// role names must match the role claims exactly.
/// </summary>
[Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE,EMPLOYE_AUX_ECRITURES")]
[Route("/grandlivreformat")]
public class PageGrandLivreString : ComponentBase
{
    #region "Variables fournies par Injection de dépendances"

    /// <summary>
    /// The framework sets [Inject] properties after construction, so they are still null inside a
    /// constructor; use them from the lifecycle methods onward.
    /// </summary>
    [Inject] private CircuitStateService CircuitStateService { get; set; }
    [Inject] private IUpdateService UpdateService { get; set; }
    [Inject] private IMessageService MessageService { get; set; }
    [Inject] private PDFService PDFService { get; set; }
    [Inject] private ODSService ODSService { get; set; }
    [Inject] private CSVService CSVService { get; set; }
    [Inject] private ExcelService ExcelService { get; set; }
    [Inject] private IEmailService EmailService { get; set; }
    [Inject] private IFileDownloadService FileDownloadService { get; set; }
    /// <summary>
    /// With no access modifier this member is still private, the C# default for class members, just
    /// like its explicitly private neighbours.
    /// </summary>
    [Inject] IJSRuntime JSRuntime { get; set; }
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
    /// <summary>
    /// This is the MudBlazor dialog service; the Syncfusion one below is a separate injection, so
    /// pick the one that matches the dialog library a given dialog uses.
    /// </summary>
    [Inject] IDialogService DialogService { get; set; }
    [Inject] private ILocalStorageService LocalStorage { get; set; }
    [Inject] private System.Net.Http.HttpClient HttpClient { get; set; }
    [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
    [Inject] private Syncfusion.Blazor.Popups.SfDialogService DialogSfService { get; set; }
    #endregion
    #region "Variables privées"
    /// <summary>
    /// With no initializer this list is null until something assigns it, so any code that reads it
    /// must check for null or create it first.
    /// </summary>
    private List<EcritureComptableString> m_Ecritures_Comptables_placeholder_unused_never_declared;
    #endregion
}
