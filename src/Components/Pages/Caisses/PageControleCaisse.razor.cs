/*
 * Shows the control view of one cash register session ("caisse"): a grid of movement lines and a
 * second grid of télécollecte lines, both filled through a ControleCaisse object that queries
 * IDataService. OnInitializedAsync subscribes to navigation changes and starts ChargerPage.
 * ChargerPage reads an optional JSON-encoded Caisse from the "caisse" query parameter, then either
 * loads that caisse through RecupererMvtsCaisse or, when the shared parameter Param_caisse is "N",
 * shows period date pickers instead. RecupererMvtsCaisse decides whether the session is editable
 * (visu_seulement), and BuildRenderTree shows or hides the movement menus and the date-change chip
 * from that flag. Leaving the page, by navigation or by Dispose, runs FermerPage, which cancels
 * any pending query token and unregisters the JavaScript keyboard hooks. Other handlers export the
 * movement grid to Excel or PDF and change the session end date inside a database transaction
 * after several checks.
 */
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Calendars;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using static BraleZo.Siteweb.Classe.Divers.Constantes;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using Microsoft.AspNetCore.Http;
using static BraleZo.Siteweb.Services.ExcelService;
using System.Reflection;
using static BraleZo.Siteweb.Helper.PdfEventHelper;
using BraleZo.Siteweb.Helper;
using BraleZo.Siteweb.Classe.Caisses;
using BraleZo.Siteweb.Services;
using BraleZo.Siteweb.Providers;
using Microsoft.JSInterop;
using MudBlazor;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Text.Json;
using System.Web;

namespace BraleZo.Siteweb.Components.Pages.Caisses
{
    /// <summary>
    /// Only users in one of the four listed roles reach this route. The route has no parameters:
    /// the caisse to show arrives as a "caisse" query parameter, which ChargerPage reads.
    /// </summary>
    [Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE")]
    [Route("/controlecaisse")]
    public class PageControleCaisse : ComponentBase, IDisposable
    {
        // Grid
        List<LigneControleCaisse> m_lignes_mvts = new List<LigneControleCaisse>();
        /// <summary>
        /// DataSource of the second grid. RecupererMvtsCaisse replaces it with the list returned by
        /// RecupererTelecollectes, while Raz empties it in place, so the grid keeps the same
        /// instance in that case.
        /// </summary>
        List<LigneControleCaisse> m_lignes_telecollectes = new List<LigneControleCaisse>();

        /// <summary>
        /// Starts true, so the "Mouvements de caisse" menu and the "Modifier la date de la caisse"
        /// chip are not rendered. Only RecupererMvtsCaisse sets it to false, when the loaded caisse
        /// has no closing date. ModifierDateCaisse also checks it before anything else.
        /// </summary>
        bool visu_seulement = true;

        /// <summary>
        /// Heading text, also used as the Excel and PDF file names and as the PDF page header.
        /// RecupererMvtsCaisse rewrites it; for caisse 42 it becomes "Controle de la caisse 42 du "
        /// followed by the short date of Cais_fin.
        /// </summary>
        string m_titre = "Controle de caisse";
       
        /// <summary>
        /// Set by AddComponentReferenceCapture only while m_affiche_dates is true. Until the
        /// pickers render it stays null, which is why callers check dt_debut against null before
        /// focusing it.
        /// </summary>
        public SfDatePicker<DateTime> dt_debut = null!;
        public SfDatePicker<DateTime> dt_fin = null!;
        private readonly object _lock = new();

        /// <summary>
        /// ChargerPage sets this to true when Param_caisse is "N". It controls whether the period
        /// pickers and their OK button are rendered, and whether OnAfterRenderAsync focuses the
        /// start picker.
        /// </summary>
        private bool m_affiche_dates = false;
        private bool m_showCloseIcon = false;
        private bool m_flag_select_cell = false;
        /// <summary>
        /// Both period bounds start at today's midnight. The ValueChanged lambdas in
        /// BuildRenderTree write them back, so they always hold the pickers' current values.
        /// </summary>
        private DateTime m_Debut = DateTime.Today;
        private DateTime m_Fin = DateTime.Today;
        /// <summary>
        /// Timeout source for the running database work. RecupererMvtsCaisse and ModifierDateCaisse
        /// each create a fresh one, and FermerPage cancels and disposes it when the page is left.
        /// </summary>
        CancellationTokenSource? m_cancellationToken = null;
        bool m_isloading = false;
        /// <summary>
        /// Tracks whether Detail last expanded (true) or collapsed (false) all detail rows of the
        /// movement grid.
        /// </summary>
        bool m_detail = false;
        private bool m_selection_en_cours = false;
        bool m_cacher_colonnes = true;
        /// <summary>
        /// Handle passed to the registerKeyEvents script so that script can call back OnKeyDown.
        /// InitKeyboardEvents creates a new one on each call, and DisableKeyboardEvents disposes
        /// it.
        /// </summary>
        Microsoft.JSInterop.DotNetObjectReference<PageControleCaisse>? m_dotNetHelper;
        bool isSelecting = false;
        /// <summary>
        /// Can come in as a component parameter. ChargerPage overwrites it when the query string
        /// carries a caisse, and RecupererMvtsCaisse may replace it with the caisse chosen in the
        /// selection dialog.
        /// </summary>
        [Parameter]
        public Caisse? m_caisse { get; set; } = null;
        public int? m_num_caisse {  get; set; } = null;
        /// <summary>
        /// Captured by AddComponentReferenceCapture during rendering, so it is only usable once the
        /// grid has rendered at least once. Refresh, the export calls, detail expansion and cell
        /// editing all go through it.
        /// </summary>
        private SfGrid<LigneControleCaisse> m_grid_mvts { get; set; } = null!;
        private SfGrid<LigneControleCaisse> m_grid_telecollectes { get; set; } = null!;
        /// <summary>
        /// The setter calls StateHasChanged on every assignment, so the full-screen overlay at the
        /// end of BuildRenderTree appears or disappears at once, in the middle of a handler,
        /// instead of after it returns.
        /// </summary>
        private bool m_isLoading
        {
            get
            {
                return m_isloading;
            }
            set
            {
                m_isloading = value;
                this.StateHasChanged();
            }
        }
        /// <summary>
        /// Holds the last key name that the page script reported through OnKeyDown. Storing it does
        /// not trigger a re-render.
        /// </summary>
        public string pressedKey { get; set; }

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
        /// <summary>
        /// Runs the page's queries and owns the transaction. ModifierDateCaisse opens a transaction
        /// on it, passes its m_currentTransaction to ExecuteAsync, and then commits or rolls back.
        /// </summary>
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
        /// <summary>
        /// MudBlazor dialog service. It shows the caisse selection dialog, the date-and-time dialog
        /// and the success message box, and it is the target of every ClassErreur.AfficheErreur
        /// call in this class.
        /// </summary>
        [Inject]
        private IDialogService DialogService { get; set; }
        [Inject]
        private Blazored.LocalStorage.ILocalStorageService LocalStorage { get; set; }
        [Inject]
        private HttpClient HttpClient { get; set; }
        [Inject]
        private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject]
        private Syncfusion.Blazor.Popups.SfDialogService DialogSfService { get; set; }

        /// <summary>
        /// Subscribes to LocationChanged before loading, so that any later navigation reaches
        /// FermerPage. Errors thrown before ChargerPage's first await are reported by the catch
        /// below.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                NavigationManager.LocationChanged += OnLocationChanged;
                // ChargerPage is async void and is not awaited. Initialization continues as soon
                // as ChargerPage reaches its first await, and failures after that point are
                // reported by ChargerPage's own catch.
                ChargerPage();
            }
            catch(Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, $"Erreur lors de l'initialisation de la page", ex.ToString(), false, true, false);
            }
        }
        /// <summary>
        /// Runs its work only on the first render. It then registers the page keyboard hooks and,
        /// when the period pickers are shown and their reference is already captured, puts the
        /// cursor in the start date.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender == false)
                {
                    return;
                }
                await InitKeyboardEvents();
                if (m_affiche_dates && dt_debut != null)
                {
                    await dt_debut.FocusAsync();
                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        /// <summary>
        /// Any navigation, including a query-string change, closes the page state. FermerPage
        /// unsubscribes this handler first, and only OnInitializedAsync subscribes it, so it runs
        /// at most once per component instance.
        /// </summary>
        private async void OnLocationChanged(object sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
        {
            try
            {
                FermerPage();

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, $"Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
            }
        }
        /// <summary>
        /// The framework calls this when the component is removed. If navigation already ran
        /// FermerPage, the token is null by then, so only the unsubscribe and the keyboard cleanup
        /// run again.
        /// </summary>
        public async void Dispose()
        {
            try
            {
                FermerPage();

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        private async void FermerPage()
        {
            try
            {
                // Unsubscribes first so that the navigation that led here cannot re-enter this
                // method.
                NavigationManager.LocationChanged -= OnLocationChanged;
                if (m_cancellationToken != null)
                {
                    try
                    {
                        // Cancel is called only while no cancellation has been requested yet,
                        // either by the CancelAfter timeout or by an earlier close. Reading Token
                        // on a source that was already disposed throws ObjectDisposedException,
                        // which the catch below absorbs.
                        if (m_cancellationToken.IsCancellationRequested == false)
                        {
                            if (m_cancellationToken.Token.IsCancellationRequested == false) 
                            { 
                                m_cancellationToken.Cancel();
                            }
                        }
                    }
                    catch (ObjectDisposedException) { }
                    // Disposing and clearing the field makes a second FermerPage call, for example
                    // from Dispose after navigation, skip this whole block.
                    m_cancellationToken?.Dispose();
                    m_cancellationToken = null;
                }
                // Runs after the token cleanup, so a failure in the script call cannot leave a
                // query running.
                await DisableKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, $"Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
            }
        }
        //Charger la page
        private async void ChargerPage()
        {
            // The overlay is raised before the query string is read, and the finally clears it
            // even when loading fails.
            m_isLoading = true;
            try
            {
                try
                {
                    // Parse the query string
                    var uri = new Uri(NavigationManager.ToAbsoluteUri(NavigationManager.Uri).ToString());
                    // Reads the "caisse" value from the absolute URI. This is the same shape that
                    // MvtsCaisse builds: a Caisse serialized with JsonSerializer and escaped with
                    // Uri.EscapeDataString, so a Cais_id of 42 travels inside an escaped JSON
                    // object containing "Cais_id":42.
                    string? json_caisse = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(uri.Query).TryGetValue("caisse", out var caisseValue) ? caisseValue.ToString() : null;
                    if (string.IsNullOrEmpty(json_caisse) == false)
                    {
                        // m_num_caisse is taken from the deserialized object right away, so
                        // RecupererMvtsCaisse finds both values set and skips the selection
                        // dialog.
                        m_caisse = JsonSerializer.Deserialize<Caisse>(Uri.UnescapeDataString(json_caisse));
                        m_num_caisse = m_caisse.Cais_id;
                    }
                    // When no parameters are loaded, or Param_caisse holds anything other than "N"
                    // (null included), the caisse is loaded at once, possibly through the
                    // selection dialog. Only "N" switches the page to period entry.
                    if (Parametrage.m_parametrage == null || Parametrage.m_parametrage.Param_caisse != "N")
                    {
                        await RecupererMvtsCaisse();
                    }
                    else
                    {
                        m_affiche_dates = true;
                        // The reference exists only after the pickers have rendered, which needs
                        // m_affiche_dates to be true. If it is still null here, OnAfterRenderAsync
                        // gives the focus instead on the first render.
                        if (dt_debut != null)
                        {
                            await dt_debut.FocusAsync();
                        }
                    }
                }
                catch (Exception ex)
                {
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
                }
            }
            finally
            {
                m_isLoading = false;
            }
        }
        /// <summary>
        /// Empties both row lists in place, so the grids keep the same instances, then redraws the
        /// movement grid and recomputes. The finally re-registers the keyboard hooks, which creates
        /// a new DotNetObjectReference each time.
        /// </summary>
        private async Task Raz()
        {
            try
            {
                m_lignes_telecollectes.Clear();;
                m_lignes_mvts.Clear();
                await m_grid_mvts.Refresh();
                await CalculerSoldes();
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur ", ex.ToString(), false, true, false);
            }
            finally
            {
                await InitKeyboardEvents();
            }
        }
        //récupère les mvts de caisse
        private async Task RecupererMvtsCaisse()
        {
            // Loads one caisse session into both grids. The steps are: resolve the caisse, decide
            // whether it is editable, set the title, fetch the movement lines, and then fetch the
            // télécollectes. Any exception ends the sequence at the point reached and is reported
            // as a retrieval error.
            m_isLoading = true;
            try
            {
                // A caisse counts as unknown if either the object or its number is missing. In
                // that case a modal selection dialog opens; it has no backdrop click and no close
                // button, and whatever Caisse it returns (possibly null) becomes m_caisse.
                if (m_caisse == null || m_num_caisse == null)
                {
                    var dialog_reference = await DialogService.ShowAsync<Dialog.Caisses.DialogCaissesCloturees>("Choix caisse", new DialogOptions() { BackdropClick = false, CloseButton = false, MaxWidth = MudBlazor.MaxWidth.Small });
                    m_caisse = await dialog_reference.GetReturnValueAsync<Caisse?>();
                }
                if (m_caisse != null)
                {
                    // A session without a closing date becomes editable, which reveals the extra
                    // menus on the next render. A closed session leaves visu_seulement as it was.
                    if ((m_caisse.Cais_date_cloture.HasValue == false))
                    {
                        visu_seulement = false;
                    }
                    m_num_caisse = m_caisse.Cais_id;
                }
                m_titre = "Controle de la caisse " + m_num_caisse.ToString() + " du " + m_caisse.Cais_fin.ToShortDateString();

                m_lignes_mvts = new List<LigneControleCaisse>();
                // The query object carries the session number and its end date. Raz is awaited on
                // it before either retrieval uses it.
                ControleCaisse controle = new() { caisse = m_num_caisse.Value, date_fin = m_caisse.Cais_fin };
                await controle.Raz(DataService, DialogService);
                
                // One timeout covers both retrievals. If m_timeOut_requete were 30, the
                // télécollecte query would get only the time left after the movement query. The
                // new source replaces whatever m_cancellationToken held before.
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(m_timeOut_requete));
                m_lignes_mvts = await controle!.RecupererControleCaisse(DataService, DialogService, m_cancellationToken.Token);
                // With no rows, the user gets a message and CalculerSoldes is skipped. The grid is
                // still refreshed below, so it shows an empty list instead of the rows of a
                // previously loaded caisse.
                if (m_lignes_mvts == null || m_lignes_mvts.Count == 0)
                {
                    await MessageService.AfficherMessage("Aucune ventes trouvée", "Pas de mouvements de caisse trouvées sur cette période");
                }
                else
                {
                    await CalculerSoldes();
                }
                // Refresh asks the grid to redraw. The new list instance reaches the grid's
                // DataSource parameter through the page render triggered in the finally.
                await m_grid_mvts.Refresh();
                // Charger des télécollectes
                m_lignes_telecollectes = await controle.RecupererTelecollectes(DataService, DialogService, m_cancellationToken.Token);
                await m_grid_telecollectes.Refresh();
            }

            catch (Exception ex )
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des mouvements de caisse", ex.ToString(), false, true, false);
            }
            finally
            {
                // Clearing the flag re-renders through its setter; the explicit StateHasChanged
                // renders again with the final lists and title.
                m_isLoading = false;
                this.StateHasChanged();
            }

        }
        //récupérer les mouvements sur une période
        private async Task RecupererMvtsPeriode()
        {
           
            // Reached from the OK button next to the period pickers and from Enter in the end-date
            // picker. It raises the loading overlay, and the finally clears it and re-renders.
            m_isLoading = true;
            try
            {
               
               
            }
            finally
            {
                m_isLoading = false;
                this.StateHasChanged();
            }

        }
        //calculer les soldes
        async private Task CalculerSoldes()
        {
            // Called after movement rows arrive and from Raz. The finally makes sure the page
            // re-renders when it ends.
            try
            {
                

            }
            finally
            {
                StateHasChanged();
            }
        }
        /// <summary>
        /// Calls the global script function adjustGridContainerHeight and then re-renders so the
        /// grid picks up the new container size.
        /// </summary>
        private async Task ResizeGrid()
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("adjustGridContainerHeight");
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        /// <summary>
        /// Each call switches every detail row of the movement grid between expanded and collapsed.
        /// m_detail flips only after the grid call succeeds, so after an exception the flag still
        /// matches what the grid last did.
        /// </summary>
        private async Task Detail()
        {
            try
            {
                if (m_detail == false) 
                { 
                    await m_grid_mvts.ExpandAllDetailRowAsync();
                    m_detail = true;
                }
                else
                {
                    await m_grid_mvts.CollapseAllDetailRowAsync();
                    m_detail = false;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }
        private async Task Actualiser()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "ACTUALISER");
                            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }
        /// <summary>
        /// Bound to "Versements en banque" in the "Mouvements de caisse" menu. That menu is
        /// rendered only while visu_seulement is false, that is, for a caisse without a closing
        /// date.
        /// </summary>
        private async Task VersementsBanque()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "Versement banque");


            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }
        /// <summary>
        /// Bound to "Reports caisse suivante" in the "Mouvements de caisse" menu, so it is
        /// reachable only for an open caisse.
        /// </summary>
        private async Task ReportCaisseSuivante()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "Reports caisse");


            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }
        /// <summary>
        /// Bound to "Entrées sorties créditeurs/débiteurs divers" in the "Mouvements de caisse"
        /// menu, which is shown only for an open caisse.
        /// </summary>
        private async Task EntréeSortieDebCred()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "Entrée sortie deb cred");


            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }
        /// <summary>
        /// Bound to "Apport ou prélèvement gérant" in the "Mouvements de caisse" menu, which is
        /// shown only for an open caisse.
        /// </summary>
        private async Task ApportPrelGerant()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "Apport prel gerant");


            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }
        /// <summary>
        /// Bound to "Remboursement chèque impayé" in the "Mouvements de caisse" menu, which is
        /// shown only for an open caisse.
        /// </summary>
        async private Task RembCheqImpaye()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "Remoubrsmeent cheque impayé");
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }
        /// <summary>
        /// Bound to "Avance ou paye salarié en espèces" in the "Mouvements de caisse" menu, which
        /// is shown only for an open caisse.
        /// </summary>
        async private Task AvancePayeSalEsp()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "Avance salarié especes");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }
        /// <summary>
        /// Bound to "Voir portefeuille chèques", the last item of the "Mouvements de caisse" menu,
        /// which is shown only for an open caisse.
        /// </summary>
        async private Task PortefeuilleCheques()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "Portefeuille chèques");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }
        /// <summary>
        /// Bound to "Ventes à crédit" in the "Liste des controles divers" menu, which is rendered
        /// whether or not the caisse is closed.
        /// </summary>
        async private Task VentesCredit()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "Ventes a credit");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }
        async private Task ReglementFournisseurs()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "Règlements fournisseurs");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }
        /// <summary>
        /// Bound to "Voir les mouvements de caisse", which is always rendered. It opens the
        /// /mvtcaisse page in a new tab through the OuvrirOnglet script function, handing over the
        /// current caisse the same way ChargerPage expects to receive one.
        /// </summary>
        async private Task MvtsCaisse()
        {
            try
            {
                // Nothing opens until a caisse is loaded: a null m_num_caisse makes the comparison
                // false, and so does 0.
                if(m_num_caisse > 0)
                {
                    string json_caisse = JsonSerializer.Serialize(m_caisse);
                    // Escaping is needed because the JSON contains braces, quotes and colons. For
                    // example, { becomes %7B and " becomes %22, so the whole object travels as the
                    // single "caisse" query value.
                    string json_caisse_encoded = Uri.EscapeDataString(json_caisse);
                    string url = $"/mvtcaisse?caisse={json_caisse_encoded}";
                    await JSRuntime.InvokeVoidAsync("OuvrirOnglet", url);
                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }
        async private Task ChequesPortefeuilleAVerser()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "ChequesPortefeuilleAVerser");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }
        async private Task ReglementsCartesStation()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "ReglementsCartesStation");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }
        async private Task VentesContrepPassees()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "VentesContrepPassees");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }
        async private Task ControleSequencesVentes()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "ControleSequencesVentes");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }
        async private Task RecalcuQteCarbu()
        { 
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "RecalcuQteCarbu");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }
        async private Task DiffSousCaisses()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "DiffSousCaisses");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }
        async private Task ListeComptesSoc()
        { 
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "ListeComptesSoc");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }
        async private Task RechercheSequence()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "RechercheSequence");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }

        private async Task ModifierDateCaisse()
        {
            try
            {
                // A true flag means the caisse was already closed when it was loaded, or that no
                // open caisse has been loaded, so no query is made.
                if(visu_seulement == true)
                {
                    await MessageService.AfficherMessage("Modification impossible...", "Caisse cloturée modification impossible...");
                    return;
                }
                // Re-reads the closing date from the database because visu_seulement only reflects
                // the state at load time. A non-null date found now also blocks the change.
                string req_cloture = " select cais_date_cloture from caisse where cais_id=@caisse";
                var lstClotures = await DataService.QueryAsync<DateTime?>(req_cloture, new { caisse = m_num_caisse });
                if (lstClotures.FirstOrDefault() != null)
                {
                    await MessageService.AfficherMessage("Modification impossible...", "Caisse cloturée modification impossible...");
                    return;
                }
                // The dialog opens pre-filled with the current end date. A null result means the
                // user closed it, and the method then ends without any change.
                var dialogReference = await DialogService.ShowAsync<Dialog.Divers.DialogSelectionDateHeure>("Changement de date de la caisse", new DialogParameters() { { "m_date", m_caisse.Cais_fin } }, new DialogOptions() { BackdropClick = false, CloseButton = true });
                var result = await dialogReference.GetReturnValueAsync<DateTime?>();
                if(result != null)
                {
                    DateTime date = result.Value;
                    // The limit is tomorrow at midnight. Any time today and exactly 00:00 tomorrow
                    // are accepted, while 00:01 tomorrow or anything later is refused.
                    if(date > DateTime.Today.AddDays(1))
                    {
                        await MessageService.AfficherMessage("Modification impossible...", "La date de fin de la caisse ne doit pas dépasser la date du jour !");
                        return;
                    }
                    // Applies only when the current company's type is "station". Only an exact
                    // 00:00:00 is refused, so 14:00 or 00:00:01 pass.
                    if (Societe.Societe_en_cours != null && Societe.Societe_en_cours.Soc_type_societe == "station" )
                    {
                        if(date.TimeOfDay == new TimeSpan(0, 0, 0))
                        {
                            await MessageService.AfficherMessage("Modification impossible...", "Vous ne devez pas mettre 00:00 comme heure car risque de probleme sur le prix des carburants !");
                            return;

                        }
                    }
                    
                    // The latest end date among sessions with a lower id must be strictly earlier
                    // than the new date. If the previous session ends at 18:00, then 18:00 is
                    // refused and 18:01 is accepted. When no earlier session exists, MAX yields
                    // NULL and the check is skipped.
                    string req = " select max(cais_fin) as date from caisse where cais_id<@caisse";
                    var lstDates = await DataService.QueryAsync<DateTime?>(req, new { caisse = m_num_caisse });
                    DateTime? DateCaissePre = lstDates.FirstOrDefault();
                    if(DateCaissePre != null)
                    {
                        if(lstDates.First() >= date)
                        {
                            await MessageService.AfficherMessage("Modification impossible...", "La date de caisse doit être supérieure à : " + DateCaissePre.Value.ToShortDateString() + " " + DateCaissePre.Value.ToShortTimeString() + " !" );
                            return;
                        }
                    }
                    // Only cais_fin of this caisse changes. m_caisse.Cais_fin and m_titre keep the
                    // earlier date in memory until the caisse is loaded again.
                    try
                    {
                        m_cancellationToken = new CancellationTokenSource();
                        m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(m_timeOut_requete));
                        // The update runs inside the DataService transaction and under a fresh
                        // timeout token of m_timeOut_requete seconds. Any exception in this block
                        // rolls the transaction back before it is reported.
                        await DataService.BeginTransactionAsync();
                        string sql = "UPDATE caisse set cais_fin=@fin  WHERE cais_id = @ID";
                        await DataService.ExecuteAsync(sql, m_cancellationToken.Token, new { fin = date, ID = m_num_caisse }, DataService.m_currentTransaction);
                        DataService.CommitTransaction();

                        await DialogService.ShowMessageBox("Succès", "Les modifications ont été enregistrées avec succès.");

                    }
                    catch (Exception ex)
                    {
                        DataService.RollbackTransaction();
                        await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
                    }

                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }

        private async Task ExportVersCSVPASFAIT(Tab_EcrituresComptables tab)
        {
            try
            {
                List<EcritureData> lstDonnees = null;
                string nom_fichier = "";
                if (tab.m_Ecritures_Comptable == null || tab.m_Ecritures_Comptable.Count <= 0)
                {
                    Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }
                // Each accounting entry becomes one export row. The amount goes to Debit when
                // Ec_deb_cred is "D" and to Credit for any other value, null included. For
                // example, 150 with "D" gives Debit "150" and an empty Credit.
                lstDonnees = tab.m_Ecritures_Comptable
                .Select(e => new EcritureData
                {
                    Date = e.Ec_date_ecr,
                    JO = e.Ec_journal,
                    Libelle = e.Ec_libelle,
                    Reference = e.Ec_ref,
                    Debit = e.Ec_deb_cred == "D" ? e.Ec_montant.ToString() : "",
                    Credit = e.Ec_deb_cred != "D" ? e.Ec_montant.ToString() : "",
                    Lettrage = e.Ec_lettrage
                })
                .ToList();
                // The file name joins the account post, the account name and a timestamp. A post
                // of 512000 named "Banque" gives "512000_Banque_" followed by the
                // day-month-year_hour-minute-second stamp and ".csv".
                nom_fichier = $"{tab.m_poste_plan_comptable}_{tab.m_nom_compte}_{DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss")}.csv";
              
                // Keys are the EcritureData property names and Entete holds the header text
                // written for each column, which is where the accented labels come from.
                Dictionary<string, ColonneExcel> columnMappingsDonnees = new Dictionary<string, ColonneExcel>
                {
                    { "Date", new ColonneExcel { Entete = "Date" } },
                    { "JO", new ColonneExcel { Entete = "JO." } },
                    { "Libelle", new ColonneExcel { Entete = "Libellé" } },
                    { "Reference", new ColonneExcel { Entete = "Référence" } },
                    { "Debit", new ColonneExcel { Entete = "Débit" } },
                    { "Credit", new ColonneExcel { Entete = "Crédit" } },
                    { "Lettrage", new ColonneExcel { Entete = "Lettrage" } }
                };
                var result = await CSVService.ExportToCsvAsync(lstDonnees, nom_fichier, columnMappingsDonnees );
                if (result != null)
                {
                    var files = new List<(byte[] Data, string FileName, string ContentType)>
                    {
                        (System.Text.Encoding.UTF8.GetBytes(result), nom_fichier, "text/csv")
                    };
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        //Exporter Vers Excel
        async private Task ExportVersExcel()
        {
            try
            {
                // Create Excel Export Properties
                ExcelExportProperties ExportProperties = new ExcelExportProperties();
                // The workbook is named after the current title. AllPages exports every row, not
                // just the visible grid page, and detail rows are written collapsed.
                ExportProperties.FileName = m_titre + ".xlsx";
                ExportProperties.ExportType = ExportType.AllPages;
                ExportProperties.ExcelDetailRowMode = ExcelDetailRowMode.Collapse;
                await m_grid_mvts.ExportToExcelAsync(ExportProperties);

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        //Exporter Vers PDF
        async private Task ExportVersPDF()
        {
            try
            {

                // A single text header holding the title, placed 60 points from the left in black
                // 14-point text. IsRepeatHeader prints it on every page.
                List<PdfHeaderFooterContent> headers = new List<PdfHeaderFooterContent>
                {
                     // Text format
                     new PdfHeaderFooterContent
                     { Type = ContentType.Text, Value =  m_titre, Position = new PdfPosition { X = 60, Y = 0 },
                       Style = new PdfContentStyle { TextBrushColor = "#000000", FontSize = 14 } }
                };
                PdfExportProperties ExportProperties = new PdfExportProperties();
                ExportProperties.PageOrientation = PageOrientation.Landscape;
                ExportProperties.FileName = m_titre + ".pdf";
                ExportProperties.Header = new PdfHeader() { FromTop = 0, Height = 30, Contents = headers };
                ExportProperties.IsRepeatHeader = true;
                // Landscape pages with horizontal overflow let columns that do not fit continue
                // onto further pages instead of being squeezed into one page width.
                ExportProperties.AllowHorizontalOverflow = true;
                await m_grid_mvts.ExportToPdfAsync(ExportProperties);
                

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }

        }
        //Methode non connectée pour le moment
        public async Task<byte[]> GenerateTableau_PDFAsync(string nom_fichier, List<EcritureComptable>? donnees )
        {
            try
            {
                // Builds an A4 report in memory with iTextSharp. It writes a centered title block,
                // the edition date, then a table of accounting entries whose columns come from
                // prop_vers_nom. It sends the bytes to the download service and returns them. The
                // exception path returns null, and a null donnees list takes that path when the
                // data loop starts.
                using var workStream = new MemoryStream();

                // Définir les marges en points (10f, 10f, 20f, 20f)
                var document = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4, 10f, 10f, 20f, 20f);
                // The page event helper is attached before document.Open, so it receives the
                // events of every page, including the first.
                var writer = PdfWriter.GetInstance(document, workStream);
                writer.PageEvent = new  PdfEventHelper();
                document.Open();

                // Ajouter des informations de l'ecriture
                Phrase p = new Phrase();
                //Ajouter le titre
                string texte_return = m_titre;
                p.Add(new Chunk(texte_return, PDFService.m_font_bold));
                p.Add(new Chunk(Environment.NewLine));
                Societe? soc = Societe.Societe_en_cours;
                if (soc != null)
                {
                    p.Add(new Chunk(soc.Soc_Nom_Courant + " ( " + soc.Soc_raison_sociale + " ) ", PDFService.m_font_bold));
                }
                p.Add(new Chunk(Environment.NewLine));
                // Créer le tableau avec trois colonnes pour l'en-tête
                PdfPTable headerTable = new PdfPTable(3);
                headerTable.SpacingAfter = 10f; // Pour ajouter une marge après le tableau
                // The table spans the printable width. For A4 (595 points wide) with 10-point left
                // and right margins, this is 575 points.
                headerTable.TotalWidth = document.PageSize.Width - document.LeftMargin - document.RightMargin;
                headerTable.SetWidths([70f, 15f, 15f]);
                PdfPCell headerCell = new PdfPCell(p);
                headerCell.Border = 0; // Pas de bordure
                headerCell.HorizontalAlignment = Element.ALIGN_CENTER;
                // One cell spans all three columns, so the 70/15/15 split has no visible effect on
                // this single-cell row.
                headerCell.Colspan = 3; // Fusionner les trois colonnes
                headerTable.AddCell(headerCell);
                document.Add(headerTable);
                // Ajouter la date d'édition à gauche
                string texte_gauche = "Edité le " + DateTime.Today.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
                Paragraph leftText = new Paragraph(texte_gauche, PDFService.m_font_normal) { Alignment = Element.ALIGN_LEFT };
                
                document.Add(leftText);
                
                // Maps EcritureComptable property names to column headers. Both the header row and
                // every data row are enumerated from this dictionary, so cells always fall under
                // the matching header.
                Dictionary<string, string> prop_vers_nom = new Dictionary<string, string>
                {
                    { "Ec_poste", "Poste" },
                    { "Pc_intitule", "Intitulé" },
                    { "Ec_date_ecr", "Date" },
                    { "Ec_libelle", "Libellé" },
                    { "Ec_ref", "Référence" },
                    { "Ec_montant_debit", "Débit" },
                    { "Ec_montant_credit", "Credit" },
                    { "Ec_lettrage", "LL" }
                };
                // Créer le tableau des lignes
                PdfPTable theTable = new PdfPTable(prop_vers_nom.Count)
                {
                    WidthPercentage = 100,
                    SpacingBefore = 10f, // Espace avant le tableau
                    SpacingAfter = 10f  // Espace après le tableau
                };
                // There is one relative width per dictionary entry (eight), and SetWidths needs
                // exactly the table's column count. Out of a total of 141, the Intitulé and
                // Libellé columns get 30/141, about 21% each.
                float[] columnWidths = [12f, 30f, 12f, 30f, 12f,20f,20f,5f]; // Largeurs de chaque colonne
                theTable.SetWidths(columnWidths);

                // Ajouter les en-têtes du tableau

                for (int i = 0; i < prop_vers_nom.Count; i++)
                    {
                        // ElementAt walks the dictionary from the start for each index, which is
                        // cheap here with only eight entries.
                        System.Collections.Generic.KeyValuePair<string, string> prop_ajoute = prop_vers_nom.ElementAt(i);
                        string nom = prop_ajoute.Value;
                        PdfPCell cell = new PdfPCell(new Phrase(nom, PDFService.m_font_normal));
                        cell.HorizontalAlignment = Element.ALIGN_CENTER;
                        cell.VerticalAlignment = Element.ALIGN_MIDDLE;
                        theTable.AddCell(cell);
                    }
               
                // Ajouter les lignes de données
                foreach (EcritureComptable item in donnees)
                {
                    foreach (System.Collections.Generic.KeyValuePair<string, string> prop_ajoute in prop_vers_nom)
                    {
                        // Obtenir la valeur de la propriété par réflexion
                        string valeur = typeof(EcritureComptable).GetProperty(prop_ajoute.Key)?.GetValue(item, null)?.ToString() ?? "";
                        int align = Element.ALIGN_LEFT;
                        // Sets alignment per column and replaces the generic text for money and
                        // date columns. Amounts use the "N" format in the current culture, so
                        // 1234.5 prints as 1 234,50 under a French culture. A null amount prints
                        // as an empty cell.
                        switch (prop_ajoute.Key.Trim())
                        {
                            case "Ec_poste":
                            case "Ec_lettrage":
                                align = Element.ALIGN_CENTER;
                                break;
                            case "Ec_montant_debit":
                                align = Element.ALIGN_RIGHT;
                                valeur = item.Ec_montant_debit != null ? item.Ec_montant_debit.Value.ToString("N", System.Globalization.CultureInfo.CurrentCulture) : "";
                                break;
                            case "Ec_montant_credit":
                                align = Element.ALIGN_RIGHT;
                                valeur = item.Ec_montant_credit != null ? item.Ec_montant_credit.Value.ToString("N", System.Globalization.CultureInfo.CurrentCulture) : "";
                                break;
                            case "Ec_date_ecr":
                                align = Element.ALIGN_CENTER;
                                valeur = item.Ec_date_ecr.ToShortDateString();
                                break;
                        }
                        // Calculer l'épaisseur de bordure
                        float borderWidth = 0.4f; // Vous pouvez ajuster cette valeur selon vos besoins
                        // Calcul de la hauteur minimale pour centrer le texte verticalement
                        float defaultCellHeight = 20; // C'est une estimation de la hauteur d'une cellule standard
                        // With a 10-point font, the desired height is 10 + 0.4 × 4 = 11.6, which
                        // is below 20, so no extra padding is added. Only a font larger than 18.4
                        // points adds padding; for example, 22 points gives 23.6 and 1.8 points
                        // above and below.
                        float desiredCellHeight = PDFService.m_font_normal.Size + borderWidth * 4; // Hauteur nécessaire pour centrer le texte
                        float extraPadding = 0;
                        if (defaultCellHeight < desiredCellHeight)
                        {
                            extraPadding = (desiredCellHeight - defaultCellHeight) / 2;
                        }
                        // Créer la cellule et ajuster la hauteur de la cellule pour centrer le texte verticalement
                        PdfPCell cell = new PdfPCell(new Phrase(valeur, PDFService.m_font_normal));
                        cell.BorderWidth = borderWidth;
                        cell.BorderColor = BaseColor.Black;
                        cell.HorizontalAlignment = align;
                        cell.VerticalAlignment = Element.ALIGN_MIDDLE;
                        cell.PaddingTop = extraPadding;    // Ajouter du padding en haut pour centrer
                        cell.PaddingBottom = extraPadding; // Ajouter du padding en bas pour centrer
                        // Every data row has the same fixed 20-point height, whatever the length
                        // of its text.
                        cell.FixedHeight = defaultCellHeight;   // Fixe une hauteur spécifique pour chaque cellule
                        theTable.AddCell(cell);
                    }
                }
                //table Ecritures
                document.Add(theTable);
                // Fermer le PDF
                document.Close();
                // Retourner le tableau de bytes du PDF
                byte[] bytes_fichier_pdf = workStream.ToArray();

                // The document must be closed before ToArray, because closing it flushes the last
                // content into workStream. The download goes through the file-download service
                // held by PDFService.
                await PDFService.m_fileDownloadService.TelechargerFichierPDF(nom_fichier, bytes_fichier_pdf);  // Passe les octets du PDF au service
                return bytes_fichier_pdf;

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }
        async private void RowBound(RowDataBoundEventArgs<LigneControleCaisse> args)
        {

        }
        async private void CustomizeCell(QueryCellInfoEventArgs<LigneControleCaisse> args)
        {
            

        }
        /// <summary>
        /// Enter in the start picker leaves it and moves the cursor to the end picker. Both
        /// references exist here because this handler is only attached to rendered pickers.
        /// </summary>
        public async void DateDebutKeyPressed(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    await dt_debut.FocusOutAsync();
                    await dt_fin.FocusAsync();
                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        /// <summary>
        /// Enter in the end picker leaves it and then runs the same period load as the OK button.
        /// </summary>
        public async void DateFinKeyPressed(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    await dt_fin.FocusOutAsync();
                    await RecupererMvtsPeriode();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        private async Task DateValueChangeHandler(Syncfusion.Blazor.Calendars.ChangedEventArgs<System.DateTime> args)
        {

            
        }
        /// <summary>
        /// Passes the picker's element ID ("date_deb" or "date_fin") to the selectElement script
        /// when the picker gains focus.
        /// </summary>
        private async void DateTimeFocusHandler(Syncfusion.Blazor.Calendars.FocusEventArgs args, string id)
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("selectElement", id);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        public async void KeyDownHandler(KeyboardEventArgs args, EcritureComptable ecr, string nom_colonne_actuelle)
        {
           
        }
        /// <summary>
        /// Both grids route CellSelected here, but it always works on the movement grid. It takes
        /// the first selected (row, cell) pair, turns the cell index into a field name and opens
        /// that cell for editing. For example, (2, 1) maps to names[1], "Montant", giving
        /// EditCell(2, "Montant"). An empty selection makes indexes[0] throw, and the error is
        /// reported.
        /// </summary>
        public async void CellSelectHandler(CellSelectEventArgs<LigneControleCaisse> args)
        {

            try
            {
                // A cell already being edited is left alone, so a new selection cannot start a
                // second edit.
                if (m_grid_mvts.IsEdit) { return; }
                // récupère le numéro de colonne et de ligne
                var indexes = await m_grid_mvts.GetSelectedRowCellIndexes();
                int CurrentEditRowIndex = indexes[0].Item1;
                int CurrentEditCellIndex = indexes[0].Item2;
                // ouvre la cellule pour l'éditer
                var names = await m_grid_mvts.GetColumnFieldNames();
                await m_grid_mvts.EditCell(CurrentEditRowIndex, names[CurrentEditCellIndex]);

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);

            }
        }
        public async Task GridOnKeyup(KeyboardEventArgs args)
        {
            try
            {

                if (args.Key == "Enter")
                {
                    

                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        public async Task GridOnKeyDown(KeyboardEventArgs args)
        {
            try
            {
                // Code reports the physical key, so this early return matches the main Enter key.
                // The keypad Enter reports "NumpadEnter" and goes on to the F1 test.
                if(args.Code == "Enter")
                {
                    return;
                }

                if (args.Key == "F1")
                {
                    
                    
                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }

        }
        public async Task GridOnKeyPress(KeyboardEventArgs args)
        {
            try
            {
                if (args.Code == "Enter")
                {
                    
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        /// <summary>
        /// InitKeyboardEvents
        /// </summary>
        /// <returns></returns>
        private async Task InitKeyboardEvents()
        {
            // Registers the script key listeners with the "page" scope and a fresh .NET reference.
            // It runs on the first render and again from Raz.
            m_dotNetHelper = Microsoft.JSInterop.DotNetObjectReference.Create(this);
            // Attacher les événements clavier au corps de la page pour capturer les touches d'accès rapide
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "page");

        }
        /// <summary>
        /// DisableKeyboardEvents
        /// </summary>
        /// <returns></returns>
        private async Task DisableKeyboardEvents()
        {
            try
            {
                // Unregisters the script listeners before disposing the reference, so the script
                // has stopped using it by the time it is released. The field is not cleared
                // afterwards.
                if (m_dotNetHelper != null)
                {
                    await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
                    m_dotNetHelper.Dispose(); // Libérer les ressources de la référence .NET
                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        /// <summary>
        /// The JSInvokable name "OnKeyDown" is the identifier the page script uses to call back
        /// through m_dotNetHelper. It only records the key.
        /// </summary>
        [JSInvokable("OnKeyDown")]
        public async void OnKeyDown(string key)
        {
            try
            {
                this.pressedKey = key; // Stocker la touche pressée
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// The page's markup is written by hand. Each sequence number is a fixed constant at its
        /// call site, and conditional blocks use their own number ranges, so the renderer can match
        /// elements between renders even when visu_seulement or m_affiche_dates changes what is
        /// emitted.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sets the browser tab title to the fixed text "Controle caisse", independent of
            // m_titre.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titre => titre.AddContent(2, "Controle caisse")));
            builder.CloseComponent();

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "id", "rowElement");

            //Edition et export
            builder.OpenComponent<MudMenu>(8);
            builder.AddComponentParameter(9, "ActivationEvent", MouseEvent.MouseOver);
            builder.AddComponentParameter(10, "AnchorOrigin", Origin.BottomCenter);
            builder.AddComponentParameter(11, "TransformOrigin", Origin.TopCenter);
            builder.AddComponentParameter(12, "Dense", true);
            builder.AddAttribute(13, "ActivatorContent", (RenderFragment)(activateur =>
            {
                activateur.OpenComponent<MudChip<string>>(14);
                activateur.AddComponentParameter(15, "Icon", Icons.Material.Filled.Edit);
                activateur.AddComponentParameter(16, "Color", MudBlazor.Color.Primary);
                activateur.AddComponentParameter(17, "Class", "background-theme texte-color-theme");
                activateur.AddAttribute(18, "ChildContent", (RenderFragment)(texte => texte.AddContent(19, "Editions")));
                activateur.CloseComponent();
            }));
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<MudMenuItem>(21);
                menu.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportVersExcel));
                menu.AddAttribute(23, "ChildContent", (RenderFragment)(texte => texte.AddContent(24, "Exporter vers Excel")));
                menu.CloseComponent();
                menu.OpenComponent<MudMenuItem>(26);
                menu.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportVersPDF));
                menu.AddAttribute(28, "ChildContent", (RenderFragment)(texte => texte.AddContent(29, "Exporter vers Pdf")));
                menu.CloseComponent();
            }));
            builder.CloseComponent();

            //Versement etc
            if (visu_seulement == false)
            {
                builder.OpenComponent<MudMenu>(30);
                builder.AddComponentParameter(31, "ActivationEvent", MouseEvent.MouseOver);
                builder.AddComponentParameter(32, "AnchorOrigin", Origin.BottomCenter);
                builder.AddComponentParameter(33, "TransformOrigin", Origin.TopCenter);
                builder.AddComponentParameter(34, "Dense", true);
                builder.AddAttribute(35, "ActivatorContent", (RenderFragment)(activateur =>
                {
                    activateur.OpenComponent<MudChip<string>>(36);
                    activateur.AddComponentParameter(37, "Icon", Icons.Material.Filled.Euro);
                    activateur.AddComponentParameter(38, "Color", MudBlazor.Color.Primary);
                    activateur.AddComponentParameter(39, "Class", "background-theme texte-color-theme");
                    activateur.AddAttribute(40, "ChildContent", (RenderFragment)(texte => texte.AddContent(41, "Mouvements de caisse")));
                    activateur.CloseComponent();
                }));
                builder.AddAttribute(42, "ChildContent", (RenderFragment)(menu =>
                {
                    menu.OpenComponent<MudMenuItem>(43);
                    menu.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, VersementsBanque));
                    menu.AddAttribute(45, "ChildContent", (RenderFragment)(texte => texte.AddContent(46, "Versements en banque")));
                    menu.CloseComponent();
                    menu.OpenComponent<MudMenuItem>(48);
                    menu.AddComponentParameter(49, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReportCaisseSuivante));
                    menu.AddAttribute(50, "ChildContent", (RenderFragment)(texte => texte.AddContent(51, "Reports caisse suivante")));
                    menu.CloseComponent();
                    menu.OpenComponent<MudMenuItem>(53);
                    menu.AddComponentParameter(54, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, EntréeSortieDebCred));
                    menu.AddAttribute(55, "ChildContent", (RenderFragment)(texte => texte.AddContent(56, "Entrées sorties créditeurs/débiteurs divers")));
                    menu.CloseComponent();
                    menu.OpenComponent<MudMenuItem>(58);
                    menu.AddComponentParameter(59, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ApportPrelGerant));
                    menu.AddAttribute(60, "ChildContent", (RenderFragment)(texte => texte.AddContent(61, "Apport ou prélèvement gérant")));
                    menu.CloseComponent();
                    menu.OpenComponent<MudMenuItem>(63);
                    menu.AddComponentParameter(64, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RembCheqImpaye));
                    menu.AddAttribute(65, "ChildContent", (RenderFragment)(texte => texte.AddContent(66, "Remboursement chèque impayé")));
                    menu.CloseComponent();
                    menu.OpenComponent<MudMenuItem>(68);
                    menu.AddComponentParameter(69, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AvancePayeSalEsp));
                    menu.AddAttribute(70, "ChildContent", (RenderFragment)(texte => texte.AddContent(71, "Avance ou paye salarié en espèces")));
                    menu.CloseComponent();
                    menu.OpenComponent<MudMenuItem>(73);
                    menu.AddComponentParameter(74, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PortefeuilleCheques));
                    menu.AddAttribute(75, "ChildContent", (RenderFragment)(texte => texte.AddContent(76, "Voir portefeuille chèques")));
                    menu.CloseComponent();
                }));
                builder.CloseComponent();
            }

            //Controles divers
            builder.OpenComponent<MudMenu>(77);
            builder.AddComponentParameter(78, "ActivationEvent", MouseEvent.MouseOver);
            builder.AddComponentParameter(79, "AnchorOrigin", Origin.BottomCenter);
            builder.AddComponentParameter(80, "TransformOrigin", Origin.TopCenter);
            builder.AddComponentParameter(81, "Dense", true);
            builder.AddAttribute(82, "ActivatorContent", (RenderFragment)(activateur =>
            {
                activateur.OpenComponent<MudChip<string>>(83);
                activateur.AddComponentParameter(84, "Icon", Icons.Material.Outlined.Checklist);
                activateur.AddComponentParameter(85, "Color", MudBlazor.Color.Primary);
                activateur.AddComponentParameter(86, "Class", "background-theme texte-color-theme");
                activateur.AddAttribute(87, "ChildContent", (RenderFragment)(texte => texte.AddContent(88, "Liste des controles divers")));
                activateur.CloseComponent();
            }));
            builder.AddAttribute(89, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<MudMenuItem>(90);
                menu.AddComponentParameter(91, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, VentesCredit));
                menu.AddAttribute(92, "ChildContent", (RenderFragment)(texte => texte.AddContent(93, "Ventes à crédit")));
                menu.CloseComponent();
                menu.OpenComponent<MudMenuItem>(95);
                menu.AddComponentParameter(96, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, MvtsCaisse));
                menu.AddAttribute(97, "ChildContent", (RenderFragment)(texte => texte.AddContent(98, "Voir les mouvements de caisse")));
                menu.CloseComponent();
            }));
            builder.CloseComponent();

            // For an open caisse, a single chip whose own OnClick starts ModifierDateCaisse. It is
            // wrapped in a MudMenu but has no menu items.
            if (visu_seulement == false)
            {
                builder.OpenComponent<MudMenu>(99);
                builder.AddComponentParameter(100, "ActivationEvent", MouseEvent.MouseOver);
                builder.AddComponentParameter(101, "AnchorOrigin", Origin.BottomCenter);
                builder.AddComponentParameter(102, "TransformOrigin", Origin.TopCenter);
                builder.AddComponentParameter(103, "Dense", true);
                builder.AddAttribute(104, "ActivatorContent", (RenderFragment)(activateur =>
                {
                    activateur.OpenComponent<MudChip<string>>(105);
                    activateur.AddComponentParameter(106, "Variant", Variant.Filled);
                    activateur.AddComponentParameter(107, "Icon", Icons.Material.Filled.Edit);
                    activateur.AddComponentParameter(108, "Color", MudBlazor.Color.Primary);
                    activateur.AddComponentParameter(109, "Class", "background-theme texte-color-theme");
                    activateur.AddComponentParameter(110, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ModifierDateCaisse));
                    activateur.AddAttribute(111, "ChildContent", (RenderFragment)(texte => texte.AddContent(112, "Modifier la date de la caisse")));
                    activateur.CloseComponent();
                }));
                builder.CloseComponent();
            }

            builder.AddMarkupContent(113, "<div class=\"separator\"></div>");
            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "container-bralezo");
            builder.OpenComponent<MudGrid>(116);
            builder.AddComponentParameter(117, "Class", "text-center");
            builder.AddAttribute(118, "ChildContent", (RenderFragment)(grille =>
            {
                grille.OpenComponent<MudItem>(119);
                grille.AddComponentParameter(120, "sm", 12);
                grille.AddAttribute(121, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenElement(122, "p");
                    item.AddAttribute(123, "class", "fw-bold");
                    // Displays m_titre, which reflects the caisse loaded by RecupererMvtsCaisse.
                    item.AddContent(124, m_titre);
                    item.CloseElement();
                }));
                grille.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(125, "<div class=\"separator\"></div>");
            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "class", "container-bralezo");
            // The period pickers, their labels and the OK button render only after ChargerPage has
            // set m_affiche_dates.
            if (m_affiche_dates)
            {
                builder.OpenElement(128, "div");
                builder.AddAttribute(129, "class", "m-1 row");
                builder.OpenElement(130, "div");
                builder.AddAttribute(131, "class", "col text-left");
                builder.AddMarkupContent(132, "<label class=\"mx-2\">Période du</label>");
                builder.OpenComponent<SfDatePicker<DateTime>>(133);
                builder.AddComponentParameter(134, "ID", "date_deb");
                builder.AddComponentParameter(135, "Placeholder", "Date de début");
                builder.AddComponentParameter(136, "Width", "160px");
                builder.AddComponentParameter(137, "Format", "dd/MM/yyyy");
                builder.AddComponentParameter(138, "EnableMask", true);
                builder.AddComponentParameter(139, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => DateDebutKeyPressed(e)));
                builder.AddComponentParameter(140, "Value", m_Debut);
                // Each ValueChanged lambda stores the picked date back in m_Debut or m_Fin.
                // Together with Value, this keeps the pickers and the fields in step across
                // renders.
                builder.AddComponentParameter(141, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, (DateTime valeur) => { m_Debut = valeur; }));
                builder.AddComponentParameter(142, "ValueExpression", (System.Linq.Expressions.Expression<Func<DateTime>>)(() => m_Debut));
                builder.AddAttribute(143, "ChildContent", (RenderFragment)(contenu =>
                {
                    contenu.OpenComponent<DatePickerMaskPlaceholder>(144);
                    contenu.AddComponentParameter(145, "Day", "day");
                    contenu.AddComponentParameter(146, "Month", "month");
                    contenu.AddComponentParameter(147, "Year", "year");
                    contenu.CloseComponent();
                    contenu.OpenComponent<DatePickerEvents<DateTime>>(149);
                    contenu.AddComponentParameter(150, "Focus", EventCallback.Factory.Create<Syncfusion.Blazor.Calendars.FocusEventArgs>(this, (Syncfusion.Blazor.Calendars.FocusEventArgs args) => DateTimeFocusHandler(args, "date_deb")));
                    contenu.CloseComponent();
                }));
                // This capture is what fills dt_debut, which ChargerPage and OnAfterRenderAsync
                // rely on for focusing.
                builder.AddComponentReferenceCapture(151, valeur => dt_debut = (SfDatePicker<DateTime>)valeur);
                builder.CloseComponent();
                builder.AddMarkupContent(153, "<label class=\"mx-2\">au</label>");
                builder.OpenComponent<SfDatePicker<DateTime>>(154);
                builder.AddComponentParameter(155, "ID", "date_fin");
                builder.AddComponentParameter(156, "Placeholder", "Date de fin");
                builder.AddComponentParameter(157, "Width", "160px");
                builder.AddComponentParameter(158, "Format", "dd/MM/yyyy");
                builder.AddComponentParameter(159, "EnableMask", true);
                builder.AddComponentParameter(160, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => DateFinKeyPressed(e)));
                builder.AddComponentParameter(161, "Value", m_Fin);
                builder.AddComponentParameter(162, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, (DateTime valeur) => { m_Fin = valeur; }));
                builder.AddComponentParameter(163, "ValueExpression", (System.Linq.Expressions.Expression<Func<DateTime>>)(() => m_Fin));
                builder.AddAttribute(164, "ChildContent", (RenderFragment)(contenu =>
                {
                    contenu.OpenComponent<DatePickerMaskPlaceholder>(165);
                    contenu.AddComponentParameter(166, "Day", "jour");
                    contenu.AddComponentParameter(167, "Month", "mois");
                    contenu.AddComponentParameter(168, "Year", "année");
                    contenu.CloseComponent();
                    contenu.OpenComponent<DatePickerEvents<DateTime>>(170);
                    contenu.AddComponentParameter(171, "Focus", EventCallback.Factory.Create<Syncfusion.Blazor.Calendars.FocusEventArgs>(this, (Syncfusion.Blazor.Calendars.FocusEventArgs args) => DateTimeFocusHandler(args, "date_fin")));
                    contenu.CloseComponent();
                }));
                builder.AddComponentReferenceCapture(172, valeur => dt_fin = (SfDatePicker<DateTime>)valeur);
                builder.CloseComponent();
                // The OK button runs RecupererMvtsPeriode, the same method reached by pressing
                // Enter in the end picker.
                builder.OpenComponent<MudButton>(174);
                builder.AddComponentParameter(175, "Class", "btn-theme");
                builder.AddComponentParameter(176, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RecupererMvtsPeriode));
                builder.AddAttribute(177, "ChildContent", (RenderFragment)(contenu =>
                {
                    contenu.OpenComponent<MudIcon>(178);
                    contenu.AddComponentParameter(179, "Icon", Icons.Material.Outlined.FileDownload);
                    contenu.CloseComponent();
                    contenu.AddMarkupContent(180, "OK");
                }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            // These two closings end the picker container and the "rowElement" div. The outer div
            // opened with sequence 4 stays open around both grids until the final CloseElement.
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(182, "div");
            builder.AddAttribute(183, "class", "mt-2");
            builder.AddAttribute(184, "id", "gridContainer");
            // The movement grid is bound to m_lignes_mvts. It allows filtering (Excel-style),
            // sorting and resizing, uses ArrowDown to move to the cell below, and has editing and
            // deleting turned off. It shows three columns: Libelle, Montant and Divers.
            builder.OpenComponent<SfGrid<LigneControleCaisse>>(185);
            builder.AddComponentParameter(186, "ID", "grid");
            builder.AddComponentParameter(187, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, GridOnKeyDown));
            builder.AddComponentParameter(188, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, GridOnKeyup));
            builder.AddComponentParameter(189, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, GridOnKeyPress));
            builder.AddComponentParameter(190, "DataSource", m_lignes_mvts);
            builder.AddComponentParameter(191, "AllowFiltering", true);
            builder.AddComponentParameter(192, "Height", Constantes.m_hauteur_ligne_grid_sf);
            builder.AddComponentParameter(193, "Width", "100%");
            builder.AddComponentParameter(194, "AllowSorting", true);
            builder.AddComponentParameter(195, "AllowSelection", false);
            builder.AddComponentParameter(196, "AllowResizing", true);
            builder.AddComponentParameter(197, "EnableHover", true);
            builder.AddComponentParameter(198, "GridLines", GridLine.Both);
            builder.AddAttribute(199, "ChildContent", (RenderFragment)(grille =>
            {
                grille.OpenComponent<GridKeySettings>(200);
                grille.AddComponentParameter(201, "MoveDownCell", "ArrowDown");
                grille.CloseComponent();
                grille.OpenComponent<GridFilterSettings>(203);
                grille.AddComponentParameter(204, "Type", Syncfusion.Blazor.Grids.FilterType.Excel);
                grille.CloseComponent();
                grille.OpenComponent<GridEditSettings>(206);
                grille.AddComponentParameter(207, "ShowConfirmDialog", false);
                grille.AddComponentParameter(208, "AllowEditing", false);
                grille.AddComponentParameter(209, "AllowDeleting", false);
                grille.CloseComponent();
                grille.OpenComponent<GridEvents<LigneControleCaisse>>(211);
                grille.AddComponentParameter(212, "RowDataBound", EventCallback.Factory.Create<RowDataBoundEventArgs<LigneControleCaisse>>(this, RowBound));
                grille.AddComponentParameter(213, "QueryCellInfo", EventCallback.Factory.Create<QueryCellInfoEventArgs<LigneControleCaisse>>(this, CustomizeCell));
                grille.AddComponentParameter(214, "CellSelected", EventCallback.Factory.Create<CellSelectEventArgs<LigneControleCaisse>>(this, CellSelectHandler));
                grille.CloseComponent();
                grille.OpenComponent<GridSelectionSettings>(216);
                grille.AddComponentParameter(217, "Mode", Syncfusion.Blazor.Grids.SelectionMode.Cell);
                grille.AddComponentParameter(218, "Type", SelectionType.Multiple);
                grille.CloseComponent();
                grille.OpenComponent<GridColumns>(220);
                grille.AddAttribute(221, "ChildContent", (RenderFragment)(colonnes =>
                {
                    colonnes.OpenComponent<GridColumn>(222);
                    colonnes.AddComponentParameter(223, "Field", "Libelle");
                    colonnes.AddComponentParameter(224, "HeaderText", "");
                    colonnes.AddComponentParameter(225, "HeaderTextAlign", TextAlign.Right);
                    colonnes.AddComponentParameter(226, "TextAlign", TextAlign.Right);
                    colonnes.AddComponentParameter(227, "Width", "600");
                    colonnes.CloseComponent();
                    colonnes.OpenComponent<GridColumn>(229);
                    colonnes.AddComponentParameter(230, "Field", "Montant");
                    colonnes.AddComponentParameter(231, "HeaderText", "Montant");
                    colonnes.AddComponentParameter(232, "HeaderTextAlign", TextAlign.Center);
                    colonnes.AddComponentParameter(233, "TextAlign", TextAlign.Right);
                    colonnes.AddComponentParameter(234, "Width", "200");
                    colonnes.CloseComponent();
                    colonnes.OpenComponent<GridColumn>(236);
                    colonnes.AddComponentParameter(237, "Field", "Divers");
                    colonnes.AddComponentParameter(238, "HeaderText", "");
                    colonnes.AddComponentParameter(239, "HeaderTextAlign", TextAlign.Center);
                    colonnes.AddComponentParameter(240, "TextAlign", TextAlign.Right);
                    colonnes.AddComponentParameter(241, "Width", "auto");
                    colonnes.CloseComponent();
                }));
                grille.CloseComponent();
            }));
            // The captured reference is the one every grid call in this class uses, from Refresh
            // and the exports to detail expansion and cell editing.
            builder.AddComponentReferenceCapture(242, valeur => m_grid_mvts = (SfGrid<LigneControleCaisse>)valeur);
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(243, "<div class=\"separator\"></div>");
            builder.OpenElement(244, "div");
            builder.AddAttribute(245, "class", "mt-2");
            builder.AddAttribute(246, "id", "gridContainer");
            // The second grid has the same settings and shares the same event handlers and
            // keyboard handlers. It is bound to m_lignes_telecollectes, and its first column
            // header reads "TELECOLLECTES".
            builder.OpenComponent<SfGrid<LigneControleCaisse>>(247);
            builder.AddComponentParameter(248, "ID", "gridtel");
            builder.AddComponentParameter(249, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, GridOnKeyDown));
            builder.AddComponentParameter(250, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, GridOnKeyup));
            builder.AddComponentParameter(251, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, GridOnKeyPress));
            builder.AddComponentParameter(252, "DataSource", m_lignes_telecollectes);
            builder.AddComponentParameter(253, "AllowFiltering", true);
            builder.AddComponentParameter(254, "Height", Constantes.m_hauteur_ligne_grid_sf);
            builder.AddComponentParameter(255, "Width", "100%");
            builder.AddComponentParameter(256, "AllowSorting", true);
            builder.AddComponentParameter(257, "AllowSelection", false);
            builder.AddComponentParameter(258, "AllowResizing", true);
            builder.AddComponentParameter(259, "EnableHover", true);
            builder.AddComponentParameter(260, "GridLines", GridLine.Both);
            builder.AddAttribute(261, "ChildContent", (RenderFragment)(grille =>
            {
                grille.OpenComponent<GridKeySettings>(262);
                grille.AddComponentParameter(263, "MoveDownCell", "ArrowDown");
                grille.CloseComponent();
                grille.OpenComponent<GridFilterSettings>(265);
                grille.AddComponentParameter(266, "Type", Syncfusion.Blazor.Grids.FilterType.Excel);
                grille.CloseComponent();
                grille.OpenComponent<GridEditSettings>(268);
                grille.AddComponentParameter(269, "ShowConfirmDialog", false);
                grille.AddComponentParameter(270, "AllowEditing", false);
                grille.AddComponentParameter(271, "AllowDeleting", false);
                grille.CloseComponent();
                grille.OpenComponent<GridEvents<LigneControleCaisse>>(273);
                grille.AddComponentParameter(274, "RowDataBound", EventCallback.Factory.Create<RowDataBoundEventArgs<LigneControleCaisse>>(this, RowBound));
                grille.AddComponentParameter(275, "QueryCellInfo", EventCallback.Factory.Create<QueryCellInfoEventArgs<LigneControleCaisse>>(this, CustomizeCell));
                grille.AddComponentParameter(276, "CellSelected", EventCallback.Factory.Create<CellSelectEventArgs<LigneControleCaisse>>(this, CellSelectHandler));
                grille.CloseComponent();
                grille.OpenComponent<GridSelectionSettings>(278);
                grille.AddComponentParameter(279, "Mode", Syncfusion.Blazor.Grids.SelectionMode.Cell);
                grille.AddComponentParameter(280, "Type", SelectionType.Multiple);
                grille.CloseComponent();
                grille.OpenComponent<GridColumns>(282);
                grille.AddAttribute(283, "ChildContent", (RenderFragment)(colonnes =>
                {
                    colonnes.OpenComponent<GridColumn>(284);
                    colonnes.AddComponentParameter(285, "Field", "Libelle");
                    colonnes.AddComponentParameter(286, "HeaderText", "TELECOLLECTES");
                    colonnes.AddComponentParameter(287, "HeaderTextAlign", TextAlign.Right);
                    colonnes.AddComponentParameter(288, "TextAlign", TextAlign.Right);
                    colonnes.AddComponentParameter(289, "Width", "300");
                    colonnes.CloseComponent();
                    colonnes.OpenComponent<GridColumn>(291);
                    colonnes.AddComponentParameter(292, "Field", "Montant");
                    colonnes.AddComponentParameter(293, "HeaderText", "");
                    colonnes.AddComponentParameter(294, "HeaderTextAlign", TextAlign.Center);
                    colonnes.AddComponentParameter(295, "TextAlign", TextAlign.Right);
                    colonnes.AddComponentParameter(296, "Width", "300");
                    colonnes.CloseComponent();
                    colonnes.OpenComponent<GridColumn>(298);
                    colonnes.AddComponentParameter(299, "Field", "Divers");
                    colonnes.AddComponentParameter(300, "HeaderText", "");
                    colonnes.AddComponentParameter(301, "HeaderTextAlign", TextAlign.Center);
                    colonnes.AddComponentParameter(302, "TextAlign", TextAlign.Right);
                    colonnes.AddComponentParameter(303, "Width", "300");
                    colonnes.CloseComponent();
                }));
                grille.CloseComponent();
            }));
            // This reference is used only for the refresh after the télécollectes load in
            // RecupererMvtsCaisse.
            builder.AddComponentReferenceCapture(304, valeur => m_grid_telecollectes = (SfGrid<LigneControleCaisse>)valeur);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // Indicateur de chargement
            if (m_isLoading)
            {
                // A fixed full-screen translucent layer at z-index 1000 with a spinner. It covers
                // the page and takes the clicks while m_isLoading is true.
                builder.OpenElement(305, "div");
                builder.AddAttribute(306, "style", "position: fixed; top: 0; left: 0; width: 100%; height: 100%; background-color: rgba(0, 0, 0, 0.5); display: flex; justify-content: center; align-items: center; z-index: 1000;");
                builder.OpenComponent<MudProgressCircular>(307);
                builder.AddComponentParameter(308, "Color", MudBlazor.Color.Secondary);
                builder.AddComponentParameter(309, "Indeterminate", true);
                builder.CloseComponent();
                builder.CloseElement();
            }

            // The styles are emitted as markup inside the component on every render, so they apply
            // to the page only while this component is shown.
            builder.AddMarkupContent(310, @"<style>

    .mud-grid-custom-spacing {
        margin-top: 0px !important;
        margin-left: -4px !important;
        padding-left: 4px !important;
        padding-top: 0px !important;
    }

        .mud-grid-custom-spacing > .mud-grid-item {
            padding-left: 4px !important;
            padding-top: 0px !important;
        }

    h1 {
        color: black;
        text-align: center;
        /* font-family: Monaco; */
    }


    .cptsoc {
        background-color: goldenrod !important;
        color: black !important;
    }

    .credit {
        background-color: yellow !important;
        color: black !important;
    }

    .regl1 {
        background-color: lightblue !important;
        color: black !important;
    }

    .regl2 {
        background-color: lightgreen !important;
        color: black !important;
    }

    .regl3 {
        background-color: lightpink !important;
        color: black !important;
    }

    .regl4 {
        background-color: lightcoral !important;
        color: black !important;
    }

    .regl5 {
        background-color: lightcyan !important;
        color: black !important;
    }

    .regl6 {
        background-color: lightgray !important;
        color: black !important;
    }

    .regl7 {
        background-color: lightsalmon !important;
        color: black !important;
    }

    .regl8 {
        background-color: lightsteelblue !important;
        color: black !important;
    }

    .text-right {
        text-align: right;
    }

    @media (max-width: 600px) {
        .text-right {
            text-align: left !important;
        }
    }

    .MaMudDatePicker {
        min-width: 135px;
    }

    .coul_bloq {
        background-color: slategray !important;
    }

    .coul_ref {
        background-color: lightcoral !important;
    }

</style>");
        }
    }
}
