/*
 * Code-behind for a Blazor page. On initialization it subscribes to navigation changes and starts
 * ChargerPage, which fetches the current Societe only when Societe.Societe_en_cours is null; the
 * fetch runs under a CancellationTokenSource that has a timeout. Leaving the page, either by
 * navigation or through Dispose, goes through FermerPage, which unsubscribes, cancels and releases
 * that source, and unregisters the JavaScript keyboard hooks. InitKeyboardEvents registers a
 * DotNetObjectReference so that script can call the JSInvokable arrow and Enter handlers. Each
 * step reports its exceptions through ClassErreur.AfficheErreur with the dialog service.
 */
using BraleZo.Siteweb.Components.Dialog;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Blazored.LocalStorage;
using BraleZo.Siteweb.Classe.Divers;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.JSInterop;
using MudBlazor;
using MudBlazor.Utilities;
using Syncfusion.Blazor;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Popups;
using static BraleZo.Siteweb.Classe.Divers.Constantes;

namespace BraleZo.Siteweb.Components.Pages.Divers;

public partial class PageAccueil
{
    //ENTETE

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
    [Inject] private ILocalStorageService LocalStorage { get; set; }
    [Inject] private HttpClient HttpClient { get; set; }
    [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
    [Inject] private SfDialogService DialogSfService { get; set; }

    private readonly object _lock = new object(); // Ajout du verrou

    // BACKGRPUND  
    private bool m_isloading = false;
    /// <summary>
    /// This reference lets script call the JSInvokable methods below on this instance. It is
    /// created in InitKeyboardEvents and released in DisableKeyboardEvents.
    /// </summary>
    private DotNetObjectReference<PageAccueil> m_dotNetHelper;
    private bool m_selection_ok;
    /// <summary>
    /// This source is held in a field so that FermerPage can cancel a Societe fetch that is still
    /// running when the user leaves the page. It is null when no fetch source is live.
    /// </summary>
    CancellationTokenSource? m_cancellationToken { get; set; }

    /// <summary>
    /// Every assignment calls StateHasChanged, so the markup re-renders as soon as loading starts
    /// or ends.
    /// </summary>
    private bool m_isLoading
    {
        get { return m_isloading; }
        set
        {
            m_isloading = value;
            StateHasChanged();
        }
    }

    //PAGE 

    protected override async Task OnInitializedAsync()
    {
        try
        {
            await base.OnInitializedAsync();
            // LocationChanged fires on any URL change, so the first navigation away runs
            // FermerPage.
            this.NavigationManager.LocationChanged += OnLocationChanged;
            // ChargerPage is async void and is not awaited. Initialization can therefore finish
            // before the Societe fetch does, and m_isLoading tracks the fetch in the meantime.
            ChargerPage();
        }
        catch (Exception Ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", Ex.ToString(), false, true, false);
        }
    }


    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            if (firstRender)
            {
            }
        }
        catch (Exception Ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", Ex.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// FermerPage unsubscribes this handler, so it runs at most once for each subscription.
    /// </summary>
    private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
    {
        try
        {
            FermerPage();
        }
        catch (Exception Ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", Ex.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// This uses the same cleanup path as navigation. FermerPage may therefore run twice, and each
    /// of its steps has to tolerate a repeat.
    /// </summary>
    public async void Dispose()
    {
        try
        {
            FermerPage();
        }
        catch (Exception Ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", Ex.ToString(), false, true, false);
        }
    }

    private async void FermerPage()
    {
        try
        {
            // The handler is removed first, so that further navigation events cannot re-enter the
            // cleanup.
            this.NavigationManager.LocationChanged -= OnLocationChanged;

            // The block is skipped when no fetch source exists, or when an earlier FermerPage call
            // has already cleared it.
            if (m_cancellationToken != null)
            {
                try
                {
                    if (!m_cancellationToken.IsCancellationRequested) //Si pas dejà annule
                    {
                        if (!m_cancellationToken.Token.IsCancellationRequested) //Si pas de requete en cours
                        {
                            // Cancelling stops a fetch that is still waiting in
                            // Societe.RecupSociete.
                            m_cancellationToken.Cancel();
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    //ignorer
                }

                m_cancellationToken.Dispose();
                // Clearing the field makes a second FermerPage call skip this block instead of
                // disposing the source twice.
                m_cancellationToken = null;
            }

            try
            {
                // Script calls can throw JSDisconnectedException once the browser circuit is gone.
                // That exception is reported instead of being rethrown.
                await DisableKeyboardEvents();
            }
            catch (JSDisconnectedException Ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", Ex.ToString(), false, true, false);
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }
        catch (Exception Ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", Ex.ToString(), false, true, false);
        }
    }

    private async void ChargerPage()
    {
        // Setting this flag through the property re-renders the page at once, so the loading state
        // appears before the fetch.
        this.m_isLoading = true;
        try
        {
            // A new request is made only when no Societe is loaded yet. If one is already present,
            // loading just toggles the flag.
            if (Societe.Societe_en_cours == null)
            {
                m_cancellationToken = new CancellationTokenSource();
                // CancelAfter cancels the token Constantes.m_timeOut_requete seconds after this
                // line. For example, a value of 30 gives the fetch 30 seconds before the token is
                // cancelled.
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                await Societe.RecupSociete(DataService, DialogService, m_cancellationToken.Token);
            }
        }
        catch (Exception Ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", Ex.ToString(), false, true, false);
        }
        finally
        {
            // The finally block clears the loading state even when the fetch throws or is
            // cancelled.
            this.m_isLoading = false;
        }
    }

    private async void ActiverVerificationQuitterPage()
    {
        //Appel du js pour verifier si message d'alerte quand on quitte la page
        try
        {
            // Passing true asks the script function to turn the leave-page check on.
            await JSRuntime.InvokeVoidAsync("preventPageUnload", true);
        }
        catch (Exception Ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", Ex.ToString(), false, true, false);
        }
    }

    private async void DesactiverVerificationQuitterPage()
    {
        //Appel du js pour verifier si message d'alerte quand on quitte la page
        try
        {
            // This is the same script function as above, given false to turn the check off.
            await JSRuntime.InvokeVoidAsync("preventPageUnload", false);
        }
        catch (Exception Ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", Ex.ToString(), false, true, false);
        }
    }

    private async Task InitKeyboardEvents()
    {
        //Pour faire une references d'instance DotNet
        //Il servira pour les methodes JsInvoquable qui sont dans cette page
        try
        {
            // The reference must exist before the script call, because the script keeps it in
            // order to call back into this instance.
            m_dotNetHelper = DotNetObjectReference.Create(this);
            // The second argument names the context for the script registration.
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "page");
        }
        catch (Exception Ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", Ex.ToString(), false, true, false);
        }
    }

    private async Task DisableKeyboardEvents()
    {
        try
        {
            // The script side is unregistered before the reference is disposed, so that no key
            // event calls through a released reference.
            await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
            // The null-conditional operator allows this to run when InitKeyboardEvents was never
            // called.
            m_dotNetHelper?.Dispose();
        }
        catch (Exception Ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", Ex.ToString(), false, true, false);
        }
    }

    //Evenement clavier appelle depuis js car son code est situe dans le code js et code c#
    [JSInvokable("FlecheHaut_clicked")]
    public async Task FlecheHaut_clicked()
    {
        // The string in JSInvokable is the name the script uses to call this method. Renaming the
        // C# method keeps it callable only while that string stays unchanged.
        try
        {
        }
        catch (Exception Ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", Ex.ToString(), false, true, false);
        }
    }

    //Evenement clavier appelle depuis js
    [JSInvokable("FlecheBas_clicked")]
    public async Task FlecheBas_clicked()
    {
        // This is the down-arrow counterpart of FlecheHaut_clicked, reached through the same
        // registered reference.
        try
        {
        }
        catch (Exception Ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", Ex.ToString(), false, true, false);
        }
    }

    //Evenement clavier appelle depuis js
    [JSInvokable("FlecheGauche_clicked")]
    public async Task FlecheGauche_clicked()
    {
        try
        {
        }
        catch (Exception Ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", Ex.ToString(), false, true, false);
        }
    }

    //Evenement clavier appelle depuis js
    [JSInvokable("FlecheDroite_clicked")]
    public async Task FlecheDroite_clicked()
    {
        try
        {
        }
        catch (Exception Ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", Ex.ToString(), false, true, false);
        }
    }

    //Evenement clavier appelle depuis js
    [JSInvokable("Enter_Press")]
    public async Task Enter_Press()
    {
        // Enter is routed the same way as the arrow keys, through the reference registered in
        // InitKeyboardEvents.
        try
        {
        }
        catch (Exception Ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", Ex.ToString(), false, true, false);
        }
    }
}
