/*
 * A Blazor page, built in code rather than markup, that shows the sale lines of one cash register
 * session in a grid, each with its payments as a detail row, plus summary totals. On load the
 * session number comes from the "caisse" query value, from the parameter, or from a selection
 * dialog, unless the settings ask for a date range. RecupererVentesCaisse then fetches sales and
 * payments under a timeout, and CalculerSoldes derives the totals that BuildRenderTree prints.
 * RowBound colours each row by payment kind, and the exports read from the captured grid
 * reference. A script keyboard hook is registered after the first render and released in
 * FermerPage, which runs on navigation and on disposal.
 */
using BraleZo.Siteweb.Classe.Caisses;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Caisses;
using BraleZo.Siteweb.Helper;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Grids;
using System.Globalization;
using System.Linq.Expressions;
using System.Text.Json;


namespace BraleZo.Siteweb.Components.Pages.Caisses
{
    /// <summary>
    /// Access needs any one of the four listed roles, because a comma-separated Roles value means
    /// "in at least one of these roles". The page answers at "/ventesold".
    /// </summary>
    [Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE")]
    [Route("/ventesold")]
    public class PageVentesOld : ComponentBase, IDisposable
    {
        #region "Déclarations"
        #region "Services"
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
        [Inject] private Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage.ProtectedSessionStorage ProtectedSessionStore { get; set; }
        [Inject] private ISnackbar Snackbar { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private Microsoft.AspNetCore.Http.IHttpContextAccessor HttpContextAccessor { get; set; }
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
        [Inject] private Syncfusion.Blazor.Popups.SfDialogService DialogSfService { get; set; }
        #endregion
        /// <summary>
        /// May be null on arrival. ChargerPage overwrites it with the integer from the "caisse"
        /// query value when that value is present. RecupererVentesCaisse fills it from the dialog
        /// result when it is still null, so after a successful load it always holds the session
        /// number.
        /// </summary>
        [Parameter]
        public int? m_num_caisse { get; set; }
        /// <summary>
        /// Session header loaded by RecupererVentesCaisse. It supplies Cais_fin for the title and
        /// Cais_date_cloture for m_modif_possible, and VisuMvtCaisse serialises it whole into a
        /// URL.
        /// </summary>
        private BraleZo.Siteweb.Classe.Caisses.Caisse m_caisse { get; set; }
        /// <summary>
        /// Grid data source, passed to the SfGrid on every render and summed by CalculerSoldes.
        /// RecupererVentesCaisse replaces the list object, so after each load the grid must be
        /// refreshed.
        /// </summary>
        private List<BraleZo.Siteweb.Classe.Caisses.LigneVente> m_lignes_ventes = new List<BraleZo.Siteweb.Classe.Caisses.LigneVente>();
        /// <summary>
        /// Every payment of the session in one list. Each detail row filters it by ticket number
        /// instead of holding its own copy.
        /// </summary>
        private List<BraleZo.Siteweb.Classe.Caisses.LigneReglement> m_lignes_reglements = new List<BraleZo.Siteweb.Classe.Caisses.LigneReglement>();
        /// <summary>
        /// Placeholder until a session loads. It then becomes the page heading and the base name of
        /// the Excel and PDF export files, so characters in it end up in file names.
        /// </summary>
        private string m_titre = "Détail des ventes caisse";
        /// <summary>
        /// Filled by the reference capture in BuildRenderTree, so it stays null until the grid has
        /// rendered once. Refresh, export and cell editing all go through it.
        /// </summary>
        private SfGrid<BraleZo.Siteweb.Classe.Caisses.LigneVente> m_grid_ecritures { get; set; }
        /// <summary>
        /// Both dates start as today and are bound two-way to the date pickers through the
        /// ValueChanged lambdas in BuildRenderTree.
        /// </summary>
        private DateTime m_Debut = DateTime.Today;
        private DateTime m_Fin = DateTime.Today;
        private bool m_modif_possible = false; // Pour vérifier si la caisse est clôturée ou pas
        private BraleZo.Siteweb.Classe.Caisses.LigneVente m_EcrSel;
        /// <summary>
        /// Outputs of CalculerSoldes and inputs of the totals rows in BuildRenderTree. They stay at
        /// zero until a non-empty load runs the calculation.
        /// </summary>
        private decimal m_tot_revient = 0; private decimal m_tot_ht = 0; private decimal m_tot_ttc = 0; private decimal m_tot_tva = 0;
        private decimal m_tot_marge = 0; private decimal m_to_marge = 0; private decimal m_to_marque = 0; private decimal m_tot_comptant = 0; 
        private decimal m_tot_credit = 0; private decimal m_tot_compte_soc = 0; private int m_tot_transactions = 0;
        /// <summary>
        /// Date picker references captured during rendering. They are null whenever m_affiche_dates
        /// is false, because the pickers are not rendered then.
        /// </summary>
        public SfDatePicker<DateTime> dt_debut;
        public SfDatePicker<DateTime> dt_fin;
        /// <summary>
        /// Set only when the settings say the page works by period rather than by session. It
        /// switches on the date block in BuildRenderTree.
        /// </summary>
        private bool m_affiche_dates = false;
        private bool m_showCloseIcon = false;
        private bool m_cacher_colonnes = true;
        /// <summary>
        /// Holds the last key name that the script reported through OnKeyDown.
        /// </summary>
        public string pressedKey { get; set; }
        private bool m_flag_select_cell = false;
        #region  les variables pour la recuperation des ventes de la caisse sans interferer avec les ajout dans la db
        /// <summary>
        /// Holds the source of the request currently running, so FermerPage can cancel it when the
        /// user leaves. RecupererVentesCaisse assigns a new source before each query, so only the
        /// latest one is kept here.
        /// </summary>
        CancellationTokenSource? m_cancellationToken;
        #endregion
        #region "Loading"
        private bool m_isloading = false;
        /// <summary>
        /// Every assignment calls StateHasChanged, so setting true shows the full-screen overlay
        /// from BuildRenderTree immediately and setting false removes it, with no separate render
        /// call needed.
        /// </summary>
        private bool m_isLoading
        {
            get => m_isloading;
            set
            {
                m_isloading = value;
                StateHasChanged(); // Force le rafraîchissement de l'interface utilisateur
            }
        }
        #endregion
        private bool m_detail = false;
        private bool m_selection_en_cours = false;
        /// <summary>
        /// Reference that lets the registered script call the JSInvokable OnKeyDown on this
        /// instance. It is created in InitKeyboardEvents and disposed in DisableKeyboardEvents.
        /// </summary>
        private DotNetObjectReference<PageVentesOld> m_dotNetHelper;
        private bool isSelecting;

        private readonly object _lock = new object();
        #endregion
        #region "gestion de page"
        /// <summary>
        /// Chargement de page
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                // The subscription is removed in FermerPage. Leaving it in place would keep this
                // component reachable from NavigationManager after the page is gone.
                NavigationManager.LocationChanged += OnLocationChanged; // Abonnez-vous à l'événement LocationChanged
                // ChargerPage is async void, so this call returns at its first await.
                // Initialisation then finishes and the first render happens while loading
                // continues, and exceptions inside are handled by ChargerPage's own catch, not by
                // the one below.
                ChargerPage();

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur lors de l'initialisation de la page", ex.ToString());
            }
        }
        ///// <summary>
        ///// Affichage des elements une fois la page chargée
        ///// </summary>
        ///// <param name="firstRender">1ere fois?</param>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                // The grid height and the keyboard hook need rendered DOM elements and only need
                // setting once, so later renders return straight away.
                if (!firstRender) { return; }
                // The script runs after the first render because the "gridContainer" div it works
                // on only exists in the DOM from then on.
                await ResizeGrid();
                await InitKeyboardEvents();
            }
            catch (Exception ex) 
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// Evenement sur navigation
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
        {
            try
            {
                // Leaving the page by navigation releases the same resources as disposal.
                // FermerPage therefore runs twice in a session: once here and once in Dispose.
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur lors de la fermeture de page", ex.ToString());
            }
        }
        /// <summary>
        /// Pour libération ressoucres
        /// </summary>
        public async void Dispose()
        {
            try
            {
                // Called by the framework when the component is removed. FermerPage is async void,
                // so disposal does not wait for the script unregister call.
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// Fermer la page = Désabonner evenement navigation et annuler tous les process as
        /// </summary>
        private async void FermerPage()
        {
            try
            {
                // Removing the handler on each of the two FermerPage runs is harmless for the
                // second, which only repeats the removal.
                NavigationManager.LocationChanged -= OnLocationChanged; // Désabonnez-vous de l'événement LocationChanged
                // The source is disposed and set to null below, so when FermerPage runs a second
                // time this whole block is skipped.
                if (m_cancellationToken != null)
                {
                    // Annuler la tâche si elle est en cours
                    try
                    {
                        // Vérifier d'abord si la tâche est déjà annulée avant de chercher à annuler
                        if (!(m_cancellationToken.IsCancellationRequested))
                        {
                            // Cancel throws ObjectDisposedException if the source was already
                            // disposed. The catch below absorbs that so the disposal and reset
                            // that follow still run.
                            if (!m_cancellationToken.Token.IsCancellationRequested)
                            {
                                m_cancellationToken.Cancel();
                            }
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // Ignorer si l'objet est null
                    }
                    // Disposal and the reset to null come after the cancel attempt, so the request
                    // that was running sees cancellation before its source disappears.
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }
                await DisableKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur lors de la fermeture de page", ex.ToString());
            }
        }

        #endregion
        #region "section chargement des données"

        /// <summary>
        /// Chargement page
        /// </summary>
        private async void ChargerPage()
        {
            // Goes through the m_isLoading setter, which renders the overlay at once. The finally
            // block hides it however loading ends.
            m_isLoading = true;
            try
            {
                // Reads the query string of the current address. A link such as
                // "/ventesold?caisse=42" selects session 42 without going through the dialog.
                string testoptions = NavigationManager.ToAbsoluteUri(NavigationManager.Uri).Query;
                var queryParams = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(testoptions);
                // recuperation critere caisse sur onglet existant
                string caisseValue = queryParams.TryGetValue("caisse", out var values) ? values.ToString() : null; // on recupere pour mode debug
                // Convert.ToInt32 throws FormatException on a value that is not numeric. The catch
                // below turns that into an error dialog, and no session is loaded.
                if (!string.IsNullOrEmpty(caisseValue))
                {
                    m_num_caisse = Convert.ToInt32(caisseValue);
                }

                // With no settings loaded, or any value other than "N", the page loads one
                // session. With "N" it shows the period pickers and waits for the user.
                if (Parametrage.m_parametrage == null || Parametrage.m_parametrage.Param_caisse != "N" )
                {
                    await RecupererVentesCaisse();
                }
                else
                {
                    // The flag only takes effect on the next render. That is why the render
                    // request and the yield below come before the picker reference is used.
                    m_affiche_dates = true;
                    // dt_debut is set by @ref only after the date block has rendered, so a render
                    // is requested and allowed to run before the reference is used.
                    StateHasChanged();
                    await Task.Yield();
                    if (dt_debut != null)
                        await dt_debut.FocusAsync();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }
            finally
            {
                m_isLoading = false;
            }

        }
        private async Task Raz()
        {

            try
            {
                m_lignes_ventes.Clear();
                await m_grid_ecritures.Refresh();
                await CalculerSoldes();
                this.StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur ", ex.ToString());
            }
            finally 
            {
                await InitKeyboardEvents();
            }
        }
        /// <summary>
        /// Recupere les ventes en base de la caisse
        /// </summary>
        private async Task RecupererVentesCaisse()
        {
            // Sets the loading flag that the finally block clears. When called from ChargerPage,
            // that outer flag is also cleared again by ChargerPage's own finally.
            m_isLoading = true;
            try
            {
                // With no session number known, the user must choose one. The dialog has no close
                // button and ignores backdrop clicks, so its result is the only way out.
                if (m_num_caisse == null)
                {
                    // on affiche la boîte de dialogue pour proposer la liste des caisses
                    var dialog = await DialogService.ShowAsync<DialogCaissesCloturees>("Choix caisse", new DialogOptions { 
                        BackdropClick = false, CloseButton = false, MaxWidth = MaxWidth.ExtraLarge });
                    // The dialog's result becomes the session header, and its Cais_id becomes the
                    // session number used for both queries below.
                    m_caisse = await dialog.GetReturnValueAsync<BraleZo.Siteweb.Classe.Caisses.Caisse>();
                    m_num_caisse = m_caisse.Cais_id;
                }
                else
                {
                    // Fetches the header for a number that came from the parameter or the query
                    // string.
                    m_caisse = await Caisse.RecupererCaisseId(m_num_caisse.Value, DataService, DialogService);
                }

                if (m_caisse != null & m_caisse.Cais_date_cloture == null)
                {
                    // An open session, with no closing date, enables the two edit entries of the
                    // "Outils" menu. Nothing in this method sets the flag back to false.
                    m_modif_possible = true;
                }
                // For session 42 ending on a given day this reads "Détail des ventes de la caisse
                // 42 du" followed by that day's short date in the current culture.
                m_titre = "Détail des ventes de la caisse " + m_num_caisse.ToString() + " du " + m_caisse.Cais_fin.ToShortDateString();
                m_lignes_ventes = new List<BraleZo.Siteweb.Classe.Caisses.LigneVente>();
                // Each query gets its own source that cancels itself after
                // Constantes.m_timeOut_requete seconds. The field keeps the source of whichever
                // query is running, for FermerPage.
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                m_lignes_ventes = await LigneVente.RecupererVentesCaisse(m_num_caisse.Value, DataService, DialogService, m_cancellationToken.Token);
                // recuperer les reglements
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                // Loads every payment of the session at once. The detail template later picks out
                // each ticket's payments with a client-side query.
                m_lignes_reglements = await LigneReglement.RecupererReglementssCaisse(m_num_caisse.Value, DataService, DialogService, m_cancellationToken.Token);

                // On an empty result only a message is shown. The totals are left as they were,
                // which on a first load means the initial zeros.
                if (m_lignes_ventes == null || m_lignes_ventes.Count == 0)
                {
                    // Afficher un message indiquant qu'aucune vente n'a été trouvée
                    await MessageService.AfficherMessage("Aucune ventes trouvée", "Pas de ventes trouvées sur cette période");
                }
                else
                {
                    // Calculer les totaux
                    await CalculerSoldes();
                }
                // The grid is refreshed after the data source list was replaced, so it re-reads
                // m_lignes_ventes instead of showing its cached rows.
                await m_grid_ecritures.Refresh();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur lors de la récupération des ventes", ex.ToString());
            }
            finally
            {
                m_isLoading = false;
                this.StateHasChanged();
            }
        }
        private async Task RecupererVentesPeriode()
        {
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
        /// <summary>
        /// Recalcul des totaux des ventes (HT, TTC, TVA, marge, comptant, crédit, compte société, transactions)
        /// </summary>
        private async Task CalculerSoldes()
        {
            try
            {
                // Totals are taken over all loaded sale lines. With an empty list every sum is 0
                // and both ratios below fall back to 1.
                m_tot_ht = m_lignes_ventes.Select(x=>x.V_ht).Sum();
                m_tot_revient = m_lignes_ventes.Select(x => x.V_pruht).Sum();
                // TTC is built as HT plus the sum of V_tva, so m_tot_tva on the next line comes
                // back to that same VAT sum. For example, HT 100 plus VAT 20 gives TTC 120 and TVA
                // 20.
                m_tot_ttc = m_tot_ht + m_lignes_ventes.Select(x => x.V_tva).Sum();
                m_tot_tva = m_tot_ttc - m_tot_ht;
                // Margin is HT minus cost price. For example, HT 100 and cost 60 give a margin of
                // 40.
                m_tot_marge = m_tot_ht - m_tot_revient;
                // Margin over cost, as a percentage rounded to two places with halves rounded away
                // from zero. For example, 40 × 100 / 60 = 66.666…, which becomes 66.67. A zero
                // cost would divide by zero, so the ratio is set to 1 instead.
                if (m_tot_revient != 0)
                {
                    m_to_marge = Math.Round((m_tot_marge * 100) / m_tot_revient, 2, MidpointRounding.AwayFromZero);
                }
                else
                {
                    // A cost total of zero, including an empty list, gives 1 here rather than a
                    // computed percentage.
                    m_to_marge = 1;
                }
                // Margin over HT, labelled "%(Marge/CA HT)" on the page. For example, 40 × 100 /
                // 100 = 40.00. A zero HT total gives 1.
                if (m_tot_ht != 0)
                {
                    m_to_marque = Math.Round((m_tot_marge * 100) / m_tot_ht, 2, MidpointRounding.AwayFromZero);
                } else
                {
                    m_to_marque = 1;
                }
                // Lines with a payment mode count as cash sales, at HT plus VAT. For example,
                // lines of 50 and 30 with V_modp set give 80.
                m_tot_comptant = m_lignes_ventes.Where(x => x.V_modp != null).Select(x => x.V_ht + x.V_tva).Sum();
                // Lines with no payment mode that carry a delivery note or an invoice reference
                // count as credit sales, at HT plus VAT.
                m_tot_credit = m_lignes_ventes.Where(x => x.V_modp == null && (x.V_bl != null || x.V_fac != null)).Select(x => x.V_ht + x.V_tva).Sum();
                // Company account is whatever is left over, meaning lines with no payment mode and
                // neither V_bl nor V_fac. For example, TTC 120 minus cash 50 minus credit 30
                // leaves 40.
                m_tot_compte_soc = m_tot_ttc - m_tot_comptant - m_tot_credit;
                // Counts distinct tickets, not lines. For example, five lines on tickets 1, 1, 2,
                // 3, 3 give 3 transactions.
                m_tot_transactions = m_lignes_ventes.Select(x=>x.V_ticket).Distinct().Count();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }
            finally
            {
                // Runs even after an error, so the totals rows redraw with whatever values were
                // set before the failure.
                this.StateHasChanged();
            }
        }
        // utilisé dans le rendertree pour que le composant se charge a la fin du render page
        private async Task ResizeGrid()
        {
            try
            {
                // The script function is looked up by this name on the browser side, and a missing
                // function makes the call throw into the catch below. The render request that
                // follows lets the grid take up the new container size.
                await JSRuntime.InvokeVoidAsync("adjustGridContainerHeight");
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }

        }

        /// <summary>
        /// Affichage des detail de la caisse parent
        /// </summary>
        /// <returns></returns>
        private async Task Detail()
        {

            try
            {
                if (!m_detail)
                {
                    await m_grid_ecritures.ExpandAllDetailRowAsync();
                    m_detail = true;
                }
                else
                {
                    await m_grid_ecritures.CollapseAllDetailRowAsync();
                    m_detail = false;
                }
               
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }
            finally 
            { 
                StateHasChanged(); 
            }

        }

        #endregion
        #region "onglet donées"
        //--------------------------------------------
        // Pour afficher les ecritures de la caisse
        //--------------------------------------------
        private async Task VisuMvtCaisse()
        {

            try
            {
                // Nothing opens until a session number above zero is known, so this does nothing
                // before loading.
                if (m_num_caisse != null && m_num_caisse > 0)
                {
                    // The whole header goes into the "caisse" query value as JSON. This differs
                    // from this page's own "caisse" value, which ChargerPage reads as a plain
                    // integer.
                    string caisse = JsonSerializer.Serialize(m_caisse); // Convertit en JSON
                    string caisseEncoded = Uri.EscapeDataString(caisse); // Encode pour URL
                    string url = "/mvtcaisse?caisse=" + caisseEncoded; // Ajoute à l'URL

                    // The URL is handed to the script function "OuvrirOnglet" rather than to
                    // NavigationManager, so this page stays open and FermerPage does not run.
                    await JSRuntime.InvokeVoidAsync("OuvrirOnglet", url);
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }
            finally
            {
                this.StateHasChanged();
            }
        }

        private async Task SelectionnerTout()
        {

            try
            {
                await MessageService.AfficherMessage("a faire...", "Selectionner tout a faire");
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }
            finally
            {
                this.StateHasChanged();
            }
        }

        private async Task ChangerLignesSelSousCaisse()

        {

            try
            {
                await MessageService.AfficherMessage("a faire...", "Changer lignes caisses a faire");
                if (m_modif_possible)
                {
                    Caisse? m_caisse_cible = null;
                    bool m_retour = await VerifModifPossible((int)m_num_caisse);
                    if (m_retour)
                    {
                        if (m_caisse_cible != null)
                        {
                            m_retour = await VerifModifPossible(m_caisse_cible.Cais_id);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }
            finally
            {
                this.StateHasChanged();
            }
        }

        private async Task ContrePasserLignes()

        {

            try
            {
                await MessageService.AfficherMessage("a faire...", "Contrepasser lignes caisses a faire");
                if (m_modif_possible)
                {
                    bool m_retour = await VerifModifPossible((int)m_num_caisse);
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }
            finally
            {
                this.StateHasChanged();
            }
        }

        private async Task VisuCompteSoc()
        {

            try
            {
                await MessageService.AfficherMessage("a faire...", "Visu compte societé");
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }
            finally
            {
                this.StateHasChanged();
            }
        }

        private async Task RecapModeReglt()
        {

            try
            {
                await MessageService.AfficherMessage("a faire...", "Recap mode reglt");
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }
            finally
            {
                this.StateHasChanged();
            }
        }

        private async Task VisuVentesContrepassees()

        {

            try
            {
                await MessageService.AfficherMessage("a faire...", "Visu ventes contrepassées");
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }
            finally
            {
                this.StateHasChanged();
            }
        }

        private async Task LignesVentesNegatives()

        {

            try
            {
                await MessageService.AfficherMessage("a faire...", "Visu ventes contrepassées");
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }
            finally
            {
                this.StateHasChanged();
            }
        }

        private async Task<bool> VerifModifPossible(int cais_id)

        {

            try
            {
                await MessageService.AfficherMessage("a faire...", "Verif Modif possible a faire");
                // Returns true only when this page allows changes, the session cais_id can be
                // fetched, and that session has no closing date. A fetch failure or a closed
                // session shows a message naming cais_id and returns false. When the page does not
                // allow changes it returns false without a message.
                if (m_modif_possible)
                {
                    Caisse m_caisse_verif;
                    // The session is fetched again instead of reusing m_caisse, so a session
                    // closed elsewhere after this page loaded is seen as closed.
                    if ((m_caisse_verif = await BraleZo.Siteweb.Classe.Caisses.Caisse.RecupererCaisseId(cais_id, DataService, DialogService)) != null)
                    {
                        if (m_caisse_verif.Cais_date_cloture == null)
                        {
                            return true;
                        }
                    }
                    await MessageService.AfficherMessage("Opération impossible pour la caisse " + cais_id.ToString(), "Problème dans la récupération des informations de la caisse " + cais_id.ToString() + "  ou caisse cloturée....");
                    return false;
                }
                return false;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
                return false;
            }
            finally
            {
                this.StateHasChanged();
            }
        }



        #endregion
        #region "Onglet Exports"
        private async Task ExportVersCSVPASFAIT(BraleZo.Siteweb.Classe.Compta.Tab_EcrituresComptables tab)
        {
            try
            {
                List<EcritureData>? donneesAExporter = null;
                string nom_fichier = "";

                // A null or empty entry list stops the export with a warning snackbar before any
                // file name or content is built.
                if (tab.m_Ecritures_Comptable == null || tab.m_Ecritures_Comptable.Count <= 0)
                {
                    Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }
                // Each entry carries one amount and a side flag. "D" puts the amount in Debit and
                // leaves Credit empty, and any other flag puts it in Credit.
                donneesAExporter = tab.m_Ecritures_Comptable.Select(e => new EcritureData
                {
                    Date = e.Ec_date_ecr,
                    JO = e.Ec_journal,
                    Libelle = e.Ec_libelle,
                    Reference = e.Ec_ref,
                    Debit = e.Ec_deb_cred == "D" ? e.Ec_montant.ToString() : "",
                    Credit = e.Ec_deb_cred != "D" ? e.Ec_montant.ToString() : "",
                    Lettrage = e.Ec_lettrage
                }).ToList();

                // The file name joins the chart-of-accounts entry, the account name and the
                // current time, for example "411_CLIENTS_05-03-2024_14-07-09.csv" for entry 411 of
                // an account named CLIENTS.
                nom_fichier = $"{tab.m_poste_plan_comptable}_{tab.m_nom_compte}_{DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss")}.csv";
                var colonnesPersonnalisees = new Dictionary<string, ColonneExcel>
                {
                    { "Date", new ColonneExcel { Entete = "Date" } },
                    { "JO", new ColonneExcel { Entete = "JO." } },
                    { "Libelle", new ColonneExcel { Entete = "Libellé" } },
                    { "Reference", new ColonneExcel { Entete = "Référence" } },
                    { "Debit", new ColonneExcel { Entete = "Débit" } },
                    { "Credit", new ColonneExcel { Entete = "Crédit" } },
                    { "Lettrage", new ColonneExcel { Entete = "Lettrage" } }
                };
                string? csvContent = await CSVService.ExportToCsvAsync(donneesAExporter, nom_fichier, colonnesPersonnalisees);
                if (csvContent == null)
                {

                    return;

                }
                var fichiersACompresser = new List<(byte[] contenu, string nomFichier, string type)>
                {
                    (System.Text.Encoding.UTF8.GetBytes(csvContent), nom_fichier, "text/csv")
                };
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }
        }

        private async Task ExportVersExcel()
        {
            try
            {
                // The grid itself produces the file, so the export holds exactly the columns,
                // sorting and filtering the grid currently shows.
                var excelExportProperties = new ExcelExportProperties();
                excelExportProperties.FileName = m_titre + ".xlsx";
                // Only the rows on the grid's current page are exported.
                excelExportProperties.ExportType = ExportType.CurrentPage;
                // Detail rows are written expanded, so each sale line's payment grid from the
                // detail template appears under it in the workbook.
                excelExportProperties.ExcelDetailRowMode = ExcelDetailRowMode.Expand;
                // Uses the grid reference, which is still null before the first render. An export
                // from that point would end in the catch below.
                await m_grid_ecritures.ExportToExcelAsync(excelExportProperties);
            }
            catch(Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }
        }

        private async Task ExportVersPDF()
        {
            try
            {
                // A single text item carrying the page title, drawn 60 points in from the left at
                // the top of the header band.
                List<PdfHeaderFooterContent> pdfHeaderContent =
                    new List<PdfHeaderFooterContent>
                        {
                            new PdfHeaderFooterContent
                            {
                                Type = ContentType.Text,
                                Value = m_titre,
                                Position = new PdfPosition { X = 60, Y = 0 },
                                Style = new PdfContentStyle
                                {
                                    TextBrushColor = "#000000",
                                    FontSize = 14
                                }
                            }
                        };

                // Landscape page, file named after the title, and a 30-point header repeated on
                // every page. Horizontal overflow lets columns that do not fit across the page
                // continue instead of being squeezed.
                var pdfExportProperties = new PdfExportProperties
                {
                    PageOrientation = PageOrientation.Landscape,
                    FileName = m_titre + ".pdf",
                    Header = new PdfHeader
                    {
                        FromTop = 0,
                        Height = 30,
                        Contents = pdfHeaderContent
                    },
                    IsRepeatHeader = true,
                    AllowHorizontalOverflow = true

                };
                await m_grid_ecritures.ExportToPdfAsync(pdfExportProperties);
            }
            catch(Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }
        }

        //------------------------------------------
        // Pour génerer un PDF avec les donnéees du tableau
        //-----------------------------------------------
        public async Task<byte[]?> GenerateTableau_PDFAsync(string nom_fichier, List<EcritureComptable> donnees)
        {
            try
            {
                // The PDF is built in memory. document.Close below finishes writing before the
                // bytes are read, and MemoryStream.ToArray still works after the stream is closed.
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // Crée un document PDF au format A4
                    iTextSharp.text.Document document = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4, 10, 10, 20, 20);
                    // A4 with margins of 10 points left and right and 20 points top and bottom.
                    // The writer is tied to the document, so every element added afterwards lands
                    // in memoryStream.
                    iTextSharp.text.pdf.PdfWriter writer = iTextSharp.text.pdf.PdfWriter.GetInstance(document, memoryStream);
                    // Définit le caractère éventuel en pied de page
                    writer.PageEvent = new PdfEventHelper();
                    // The document must be open before any element is added. Adding to it earlier
                    // would make iTextSharp throw.
                    document.Open();


                    // Ajoute les informations de la société et le nom du poste/compte dans la partie supérieure du tableau
                    iTextSharp.text.Phrase phrase_title = new iTextSharp.text.Phrase();
                    
                    string intitule_compte = m_titre; 
                    phrase_title.Add(new iTextSharp.text.Chunk(intitule_compte, PDFService.m_font_bold));
                    phrase_title.Add(new iTextSharp.text.Chunk(Environment.NewLine));


                    // Informations de la société
                    BraleZo.Siteweb.Classe.Divers.Societe? societe_en_cours = Societe.Societe_en_cours;

                    // Without a current company the heading holds only the title and a blank line.
                    if (societe_en_cours != null)
                    {
                        phrase_title.Add(new iTextSharp.text.Chunk(societe_en_cours.Soc_Nom_Courant + " ( " + societe_en_cours.Soc_raison_sociale + " ) ", PDFService.m_font_bold));
                    }
                    phrase_title.Add(new iTextSharp.text.Chunk(Environment.NewLine));
                    // Three relative columns, 70/15/15, but the single heading cell spans all
                    // three. The widths only shape the table, not the placement of the centred
                    // text.
                    iTextSharp.text.pdf.PdfPTable table_entete = new iTextSharp.text.pdf.PdfPTable(3)
                    {

                        SpacingAfter = 10.0F,
                        TotalWidth = document.PageSize.Width - document.LeftMargin - document.RightMargin
                    }; // Spécifie la largeur totale du tableau
                    // The number of widths must match the three columns the table was created
                    // with. Otherwise SetWidths throws.
                    table_entete.SetWidths(new float[] { 70, 15, 15 });

                    // The cell has no border and spans three columns, so the heading reads as
                    // centred text above the data table.
                    iTextSharp.text.pdf.PdfPCell cellule_entete = new iTextSharp.text.pdf.PdfPCell(phrase_title)
                    {

                        Border = 0,
                        HorizontalAlignment = iTextSharp.text.Element.ALIGN_CENTER,
                        Colspan = 3
                    };

                    table_entete.AddCell(cellule_entete);

                    // Added before the edition line and the data table, which keeps the heading at
                    // the top of the first page.
                    document.Add(table_entete);

                    //  Edite la date à laquelle l'édition a eu lieue
                    string edition = "Edité le " + DateTime.Today.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
                    // Stamped with today's short date and the current short time, in the server's
                    // culture.
                    iTextSharp.text.Paragraph edition_phrase = new iTextSharp.text.Paragraph(edition, PDFService.m_font_normal)
                    {
                        Alignment = iTextSharp.text.Element.ALIGN_LEFT
                    };

                    // on ajoute le paragraphe à notre document
                    document.Add(edition_phrase);


                    // Définition des colonnes et attributs du tableaux
                    Dictionary<string, string> entetecolonnes = new Dictionary<string, string>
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

                    // Column count follows the dictionary. Keys are property names of
                    // EcritureComptable and values are the header texts.
                    iTextSharp.text.pdf.PdfPTable table = new iTextSharp.text.pdf.PdfPTable(entetecolonnes.Count)
                    {
                        WidthPercentage = 100,
                        SpacingBefore = 10.0F,
                        SpacingAfter = 10.0F
                    };

                    // on calcul la largeur de chaque colonnes
                    float[] widths = new float[] { 12f, 30f, 12, 30f, 12f, 20f, 20f, 5f };
                    // Eight relative widths for the eight dictionary entries. Adding or removing a
                    // column without changing this array makes SetWidths throw. The widths add up
                    // to 141, so for example Intitulé gets 30/141, about 21% of the width.
                    table.SetWidths(widths);

                    // Ajout titre des colonnes
                    for (int i = 0; i < entetecolonnes.Count; i++)
                    {
                        // ElementAt walks the dictionary in insertion order, so headers appear in
                        // the order the entries were declared, and the data loop below uses the
                        // same order.
                        var key = entetecolonnes.ElementAt(i);
                        iTextSharp.text.pdf.PdfPCell cellHeader = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(key.Value, PDFService.m_font_normal))
                        {
                            HorizontalAlignment = iTextSharp.text.Element.ALIGN_CENTER,
                            VerticalAlignment = iTextSharp.text.Element.ALIGN_MIDDLE
                        };
                        table.AddCell(cellHeader);

                    }

                    // Contenu du tableau
                    foreach (var donnee in donnees)
                    {

                        foreach (var key in entetecolonnes)
                        {

                            // Reads the property named by the key through reflection. A key with
                            // no matching property, or a null value, gives an empty cell.
                            var cellValue = typeof(EcritureComptable).GetProperty(key.Key)?.GetValue(donnee)?.ToString() ?? "";

                            int alignment = (int)iTextSharp.text.Element.ALIGN_LEFT;

                            // Only the listed keys get special handling. All others keep the
                            // reflected text, aligned left.
                            switch (key.Key.Trim())
                            {
                                case "Ec_poste":
                                case "Ec_lettrage":
                                    alignment = (int)iTextSharp.text.Element.ALIGN_CENTER;
                                    break;
                                case "Ec_montant_debit":
                                    alignment = (int)iTextSharp.text.Element.ALIGN_RIGHT;
                                    // Amounts use the "N" format of the server culture. For
                                    // example, 1234.5 under fr-FR gives "1 234,50". A null amount
                                    // leaves the cell empty.
                                    cellValue = donnee.Ec_montant_debit != null ? donnee.Ec_montant_debit.Value.ToString("N", CultureInfo.CurrentCulture) : "";
                                    break;
                                case "Ec_montant_credit":
                                    alignment = (int)iTextSharp.text.Element.ALIGN_RIGHT;
                                    cellValue = donnee.Ec_montant_credit != null ? donnee.Ec_montant_credit.Value.ToString("N", CultureInfo.CurrentCulture) : "";
                                    break;
                                case "Ec_date_ecr":
                                    alignment = (int)iTextSharp.text.Element.ALIGN_CENTER;
                                    cellValue = donnee.Ec_date_ecr.ToShortDateString();
                                    break;

                            }

                            // ajout des cellules
                            float border = 0.40F;
                            // Every cell is fixed at 20 points high. Text that would need more
                            // room is not given extra height.
                            float minimumHeight = 20;
                            float baseFontSize = PDFService.m_font_normal.Size;

                            // Calculer l'espace nécessaire pour les bordures
                            float totalBorderHeight = (border * 4); // Épaisseur des bordures sur les 4 côtés
                            // Calculer la hauteur de la ligne basée sur la police et les bordures
                            float rowHeight = baseFontSize + totalBorderHeight;

                            // Calculer le padding lorsque la hauteur de ligne dépasse la hauteur minimale
                            float padding = 0;
                            // Padding is added only when the font size plus 1.6 points of borders
                            // exceeds 20. A font of 10 gives 11.6, so no padding. A font of 20
                            // gives 21.6, so 0.8 points top and bottom.
                            if (minimumHeight < rowHeight)
                            {
                                float totalPadding = rowHeight - minimumHeight;
                                padding = totalPadding / 2;
                            }

                            // Each cell gets a thin black border on all sides and is centred
                            // vertically. Horizontal alignment comes from the switch above.
                            var cell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(cellValue, PDFService.m_font_normal))
                            {
                                BorderWidth = border,
                                BorderColor = iTextSharp.text.BaseColor.Black,
                                HorizontalAlignment = alignment,
                                VerticalAlignment = iTextSharp.text.Element.ALIGN_MIDDLE,
                                PaddingTop = padding,
                                PaddingBottom = padding,
                                FixedHeight = minimumHeight,
                            };

                            table.AddCell(cell);
                        }

                    }

                    // The table is added once all rows are built. Closing the document below then
                    // flushes everything to memoryStream.
                    document.Add(table);

                    // Finalise le document
                    document.Close();

                    // Obtient les bytes du fichier pdf
                    byte[] bytes_fichier_pdf = memoryStream.ToArray();

                    // Télécharger le PDF
                    await PDFService.m_fileDownloadService.TelechargerFichierPDF(nom_fichier, bytes_fichier_pdf);

                    // The bytes are sent to the browser for download and also returned, so a
                    // caller can reuse them. On any failure the error dialog shows and the method
                    // returns null.
                    return bytes_fichier_pdf;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
                return null;
            }

        }
        #endregion
        #region "section grid"
        private async void RowBound(Syncfusion.Blazor.Grids.RowDataBoundEventArgs<BraleZo.Siteweb.Classe.Caisses.LigneVente> args)
        {
            try
            {
                // A line with no payment mode is either company account or credit. A line with a
                // payment mode is coloured by that mode.
                if (args.Data.V_modp == null)
                {
                    // A V_imput above 10000000 takes precedence over V_bl and V_fac.
                    // CalculerSoldes does not look at V_imput and sorts lines by V_modp, V_bl and
                    // V_fac alone.
                    if (args.Data.V_imput != null && args.Data.V_imput > 10000000)
                    {
                        args.Row.AddClass(["cptsoc"]);
                    }
                    else if (args.Data.V_bl != null || args.Data.V_fac != null)
                    {
                        // The "credit" class is styled yellow by the style block at the end of
                        // BuildRenderTree.
                        args.Row.AddClass(["credit"]);
                        // Changes the data item itself, so the grid's "Reglt1" column shows
                        // "Crédit" for this line.
                        args.Data.Mr_libelle = "Crédit";
                        // Fills the unlabelled V_divers column with the client when it is empty,
                        // and leaves any existing text as it is.
                        if (string.IsNullOrEmpty(args.Data.V_divers))
                        {
                            args.Data.V_divers = args.Data.Client;
                        }
                    }
                }
                else
                {
                    // The class name is "regl" followed by the mode number. For example, mode 3
                    // gives "regl3", which is light pink. The style block defines regl1 to regl8
                    // only, so other numbers get no colour.
                    args.Row.AddClass([("regl" + args.Data.V_modp.ToString())]);
                }
            }

            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }

        }


        private async void CustomizeCell(Syncfusion.Blazor.Grids.QueryCellInfoEventArgs<BraleZo.Siteweb.Classe.Caisses.LigneVente> args)
        {
        }

        /// <summary>
        /// Touche pressée sur la date de début
        /// </summary>
        public async void DateDebutKeyPressed(KeyboardEventArgs args)
        {
            try
            {
                // Enter moves the cursor from the start date to the end date. Any other key is
                // left to the picker.
                if (args.Key == "Enter")
                {
                    // The start picker loses focus first, so its typed value is committed before
                    // focus moves to the end picker.
                    await dt_debut.FocusOutAsync();
                    await dt_fin.FocusAsync();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }
        }

        public async void DateFinKeyPressed(KeyboardEventArgs args)

        {
            try
            {
                // Enter on the end date runs the same period load as the OK button.
                if (args.Key == "Enter")
                {
                    await dt_fin.FocusOutAsync();
                    // The end picker loses focus first so its typed value is committed to m_Fin
                    // before the period load runs.
                    await RecupererVentesPeriode();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// Pour traiter l'événement du changement dans DateTimePicker
        /// </summary>
        /// <param name="args"></param>
        private async Task DateValueChangeHandler(Syncfusion.Blazor.Calendars.ChangedEventArgs<DateTime> args)
        {
        }
        /// <summary>
        /// s'il y a focus sur les DateTimePicker on sélectionne le contenu du composant
        /// </summary>
        /// <param name="args"></param>
        /// <param name="id"></param>
        private async void DateTimeFocusHandler(Syncfusion.Blazor.Calendars.FocusEventArgs args, string id)
        {
            try
            {
                // The element id is "date_deb" or "date_fin", as passed by the Focus callbacks in
                // BuildRenderTree. The script function "selectElement" receives that id.
                await JSRuntime.InvokeVoidAsync("selectElement", id);
            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", e.ToString());
            }
        }

        public async void KeyDownHandler(KeyboardEventArgs args, BraleZo.Siteweb.Classe.Compta.EcritureComptable ecr, string nom_colonne_actuelle)
        {
        }
        /// <summary>
        /// grille
        /// Evenement sur selection d'une cellule
        /// </summary>
        /// <param name="args"></param>
        public async void CellSelectHandler(CellSelectEventArgs<BraleZo.Siteweb.Classe.Caisses.LigneVente> args)

        {

            try
            {
                // Cell selection events that arrive while a cell is already being edited are
                // ignored.
                if (m_grid_ecritures.IsEdit)
                {
                    return;
                }
                // On recupere la cellule selectionnée et on l'edit
                List<(int RowIndex, int CellIndex)> CellIndexes = await m_grid_ecritures.GetSelectedRowCellIndexes();
                // With multiple-cell selection only the first selected cell is used. An empty
                // selection makes this indexing throw, and the catch shows the error.
                int CurrentEditRowIndex = CellIndexes[0].RowIndex;
                int CurrentEditCellIndex = CellIndexes[0].CellIndex;
                // The cell index is mapped to a field name through the grid's column list. With
                // columns in declared order, index 1 would be "V_libelle".
                List<string> ColumnNames = await m_grid_ecritures.GetColumnFieldNames();
                await m_grid_ecritures.EditCell(CurrentEditRowIndex, ColumnNames[CurrentEditCellIndex]);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
 
            }
        }

        /// <summary>
        /// Touche relâchée dans la grille
        /// </summary>
        /// <param name="args"></param>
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
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }

        }

        /// <summary>
        /// Touche enfoncée dans la grille
        /// </summary>
        public async Task GridOnKeyDown(KeyboardEventArgs args)
        {

            try
            {
                if (args.Code == "Enter")
                {
                    if (args.Code == "Enter" && args.Key == "F1")
                    {

                    }
                    else
                    {
                    }
                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            } 
        }

        /// <summary>
        /// Touche pressée dans la grille
        /// </summary>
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
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }
        }

        #endregion
        #region "module général (principalement clavier)"

        private async Task InitKeyboardEvents()
        {
            // A new reference is created on each call. DisableKeyboardEvents releases only the one
            // currently held.
            m_dotNetHelper = DotNetObjectReference.Create(this);
            // Hands the reference and the scope "page" to the script function "registerKeyEvents".
            // Through the reference the script can call OnKeyDown.
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "page");

        }

        private async Task DisableKeyboardEvents()
        {
            try
            {
                // Only acts once a reference exists, meaning after the first render has registered
                // the hook.
                if (m_dotNetHelper != null)
                {
                    
                    // The script is told to stop before the reference is disposed, so it does not
                    // call into a released reference.
                    await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
                    // After disposal, script calls through this reference no longer reach this
                    // instance.
                    m_dotNetHelper.Dispose();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// The name given here is the one the script uses to call this method through the
        /// reference.
        /// </summary>
        [JSInvokable("OnKeyDown")]
        public async void OnKeyDown(string key)
        {
            try
            {
                // Only records the key. No other shown code reads pressedKey back.
                pressedKey = key;

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString());
            }
        }

        #endregion
        #region "Rendu"
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are literal and increase in source order, so the renderer can match
            // elements between renders. Numbers inside the conditional blocks stay fixed whether
            // or not a block is shown.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "m-3");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "id", "rowElement");

            // Menu mouvements de caisse
            builder.OpenComponent<MudMenu>(4);
            // All three menus open on mouse hover and drop down from the bottom centre of their
            // chip.
            builder.AddAttribute(5, "ActivationEvent", MouseEvent.MouseOver);
            builder.AddAttribute(6, "AnchorOrigin", Origin.BottomCenter);
            builder.AddAttribute(7, "TransformOrigin", Origin.TopCenter);
            builder.AddAttribute(8, "Dense", true);
            // This menu gets no ChildContent. Its chip is a button whose OnClick opens the cash
            // movements in a new tab through VisuMvtCaisse.
            builder.AddAttribute(9, "ActivatorContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<MudChip<string>>(10);
                menu.AddAttribute(11, "Variant", Variant.Filled);
                menu.AddAttribute(12, "Icon", "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M12,3L2,21h20L12,3z M13,8.92L18.6,19H13V8.92z M11,8.92V19H5.4L11,8.92z\"/>");
                menu.AddAttribute(13, "Color", MudBlazor.Color.Primary);
                menu.AddAttribute(14, "Class", "background-theme texte-color-theme");
                // The EventCallback is created with this component as receiver, so the page
                // re-renders after VisuMvtCaisse completes.
                menu.AddAttribute(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, VisuMvtCaisse));
                menu.AddAttribute(16, "ChildContent", (RenderFragment)(chip => chip.AddContent(17, "Mvts de caisse")));
                menu.CloseComponent();
            }));
            builder.CloseComponent();

            // Menu éditions
            builder.OpenComponent<MudMenu>(18);
            builder.AddAttribute(19, "ActivationEvent", MouseEvent.MouseOver);
            builder.AddAttribute(20, "AnchorOrigin", Origin.BottomCenter);
            builder.AddAttribute(21, "TransformOrigin", Origin.TopCenter);
            builder.AddAttribute(22, "Dense", true);
            builder.AddAttribute(23, "ActivatorContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<MudChip<string>>(24);
                menu.AddAttribute(25, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>");
                menu.AddAttribute(26, "Color", MudBlazor.Color.Primary);
                menu.AddAttribute(27, "Class", "background-theme texte-color-theme");
                menu.AddAttribute(28, "ChildContent", (RenderFragment)(chip => chip.AddContent(29, "Editions")));
                menu.CloseComponent();
            }));
            // Both items export from the captured grid, so they need at least one render to have
            // happened first.
            builder.AddAttribute(30, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<MudMenuItem>(31);
                menu.AddAttribute(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportVersExcel));
                menu.AddAttribute(33, "ChildContent", (RenderFragment)(item => item.AddContent(34, "Exporter vers Excel")));
                menu.CloseComponent();
                menu.OpenComponent<MudMenuItem>(35);
                menu.AddAttribute(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportVersPDF));
                menu.AddAttribute(37, "ChildContent", (RenderFragment)(item => item.AddContent(38, "Exporter vers Pdf")));
                menu.CloseComponent();
            }));
            builder.CloseComponent();

            // Menu outils
            builder.OpenComponent<MudMenu>(39);
            builder.AddAttribute(40, "ActivationEvent", MouseEvent.MouseOver);
            builder.AddAttribute(41, "AnchorOrigin", Origin.BottomCenter);
            builder.AddAttribute(42, "TransformOrigin", Origin.TopCenter);
            builder.AddAttribute(43, "Dense", true);
            builder.AddAttribute(44, "ActivatorContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<MudChip<string>>(45);
                menu.AddAttribute(46, "Icon", "<path clip-rule=\"evenodd\" d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M22.7 19l-9.1-9.1c.9-2.3.4-5-1.5-6.9-2-2-5-2.4-7.4-1.3L9 6 6 9 1.6 4.7C.4 7.1.9 10.1 2.9 12.1c1.9 1.9 4.6 2.4 6.9 1.5l9.1 9.1c.4.4 1 .4 1.4 0l2.3-2.3c.5-.4.5-1.1.1-1.4z\"/>");
                menu.AddAttribute(47, "Color", MudBlazor.Color.Primary);
                menu.AddAttribute(48, "Class", "background-theme texte-color-theme");
                menu.AddAttribute(49, "ChildContent", (RenderFragment)(chip => chip.AddContent(50, "Outils")));
                menu.CloseComponent();
            }));
            builder.AddAttribute(51, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<MudMenuItem>(52);
                menu.AddAttribute(53, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectionnerTout));
                menu.AddAttribute(54, "ChildContent", (RenderFragment)(item => item.AddContent(55, "Sélectionner tout")));
                menu.CloseComponent();
                // The two edit entries appear only for an open session. The flag is re-read on
                // each render, so they show up once RecupererVentesCaisse sets it.
                if (m_modif_possible)
                {
                    menu.OpenComponent<MudMenuItem>(56);
                    menu.AddAttribute(57, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ChangerLignesSelSousCaisse));
                    menu.AddAttribute(58, "ChildContent", (RenderFragment)(item => item.AddContent(59, "Changer les lignes sélectionnées de caisse/sous caisse")));
                    menu.CloseComponent();
                    menu.OpenComponent<MudMenuItem>(60);
                    menu.AddAttribute(61, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ContrePasserLignes));
                    menu.AddAttribute(62, "ChildContent", (RenderFragment)(item => item.AddContent(63, "Contrepasser les lignes sélectionnées")));
                    menu.CloseComponent();
                }
                menu.OpenComponent<MudMenuItem>(64);
                menu.AddAttribute(65, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, VisuCompteSoc));
                menu.AddAttribute(66, "ChildContent", (RenderFragment)(item => item.AddContent(67, "Ne visualiser que les comptes société")));
                menu.CloseComponent();
                menu.OpenComponent<MudMenuItem>(68);
                menu.AddAttribute(69, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RecapModeReglt));
                menu.AddAttribute(70, "ChildContent", (RenderFragment)(item => item.AddContent(71, "Récap par mode de reglement")));
                menu.CloseComponent();
                menu.OpenComponent<MudMenuItem>(72);
                menu.AddAttribute(73, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, VisuVentesContrepassees));
                menu.AddAttribute(74, "ChildContent", (RenderFragment)(item => item.AddContent(75, "Ventes contre-passées")));
                menu.CloseComponent();
                menu.OpenComponent<MudMenuItem>(76);
                menu.AddAttribute(77, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LignesVentesNegatives));
                menu.AddAttribute(78, "ChildContent", (RenderFragment)(item => item.AddContent(79, "Ventes avec ligne(s) négative(s)")));
                menu.CloseComponent();
            }));
            builder.CloseComponent();

            // Titre
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "container-bralezo");
            // Title row laid out in 2, 8 and 2 grid units out of 12, with the title in the middle.
            builder.OpenComponent<MudGrid>(82);
            builder.AddAttribute(83, "Class", "align-content-center");
            builder.AddAttribute(84, "ChildContent", (RenderFragment)(grille =>
            {
                grille.OpenComponent<MudItem>(85);
                grille.AddAttribute(86, "sm", 2);
                grille.AddAttribute(87, "ChildContent", (RenderFragment)(item => item.AddMarkupContent(88, "<p class=\"fw-bold\"></p>")));
                grille.CloseComponent();
                grille.OpenComponent<MudItem>(89);
                grille.AddAttribute(90, "sm", 8);
                grille.AddAttribute(91, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenElement(92, "p");
                    item.AddAttribute(93, "class", "fw-bold");
                    item.AddContent(94, m_titre);
                    item.CloseElement();
                }));
                grille.CloseComponent();
                grille.OpenComponent<MudItem>(95);
                grille.AddAttribute(96, "sm", 2);
                grille.AddAttribute(97, "ChildContent", (RenderFragment)(item => item.AddMarkupContent(98, "<p class=\"fw-bold\"></p>")));
                grille.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(99, "<div class=\"separator\"></div>");

            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "container-bralezo");
            // The period pickers and the OK button render only in period mode, set by ChargerPage.
            if (m_affiche_dates)
            {
                builder.OpenElement(102, "div");
                builder.AddAttribute(103, "class", "m-1 row");
                builder.OpenElement(104, "div");
                builder.AddAttribute(105, "class", "col text-left");
                builder.AddMarkupContent(106, "<label class=\"mx-2\">Période du</label>");

                builder.OpenComponent<SfDatePicker<DateTime>>(107);
                builder.AddAttribute(108, "ID", "date_deb");
                builder.AddAttribute(109, "Placeholder", "Date de début");
                builder.AddAttribute(110, "Width", "160px");
                builder.AddAttribute(111, "Format", "dd/MM/yyyy");
                builder.AddAttribute(112, "EnableMask", true);
                // Enter handling is wired to the raw onkeydown event, which DateDebutKeyPressed
                // uses to move focus.
                builder.AddAttribute(113, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => DateDebutKeyPressed(e)));
                builder.AddAttribute(114, "Value", m_Debut);
                // ValueChanged stores the picked date and Value sends it back on the next render.
                // Together they make a manual two-way binding of m_Debut.
                builder.AddAttribute(115, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, (DateTime value) => { m_Debut = value; }));
                // The expression points at the bound field and is needed by the component for
                // binding.
                builder.AddAttribute(116, "ValueExpression", (Expression<Func<DateTime>>)(() => m_Debut));
                builder.AddAttribute(117, "ChildContent", (RenderFragment)(picker =>
                {
                    picker.OpenComponent<DatePickerMaskPlaceholder>(118);
                    picker.AddAttribute(119, "Day", "day");
                    picker.AddAttribute(120, "Month", "month");
                    picker.AddAttribute(121, "Year", "year");
                    picker.CloseComponent();
                    picker.OpenComponent<DatePickerEvents<DateTime>>(122);
                    // On focus the picker content is selected through script, so typing replaces
                    // the whole date.
                    picker.AddAttribute(123, "Focus", EventCallback.Factory.Create<Syncfusion.Blazor.Calendars.FocusEventArgs>(this, (Syncfusion.Blazor.Calendars.FocusEventArgs args) => DateTimeFocusHandler(args, "date_deb")));
                    picker.CloseComponent();
                }));
                // Assigns dt_debut each time the component renders. ChargerPage and
                // DateDebutKeyPressed depend on it.
                builder.AddComponentReferenceCapture(124, value => dt_debut = (SfDatePicker<DateTime>)value);
                builder.CloseComponent();

                builder.AddMarkupContent(125, "<label class=\"mx-2\">au</label>");

                builder.OpenComponent<SfDatePicker<DateTime>>(126);
                builder.AddAttribute(127, "ID", "date_fin");
                builder.AddAttribute(128, "Placeholder", "Date de fin");
                builder.AddAttribute(129, "Width", "160px");
                builder.AddAttribute(130, "Format", "dd/MM/yyyy");
                builder.AddAttribute(131, "EnableMask", true);
                builder.AddAttribute(132, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => DateFinKeyPressed(e)));
                builder.AddAttribute(133, "Value", m_Fin);
                builder.AddAttribute(134, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, (DateTime value) => { m_Fin = value; }));
                builder.AddAttribute(135, "ValueExpression", (Expression<Func<DateTime>>)(() => m_Fin));
                builder.AddAttribute(136, "ChildContent", (RenderFragment)(picker =>
                {
                    picker.OpenComponent<DatePickerMaskPlaceholder>(137);
                    picker.AddAttribute(138, "Day", "jour");
                    picker.AddAttribute(139, "Month", "mois");
                    picker.AddAttribute(140, "Year", "année");
                    picker.CloseComponent();
                    picker.OpenComponent<DatePickerEvents<DateTime>>(141);
                    picker.AddAttribute(142, "Focus", EventCallback.Factory.Create<Syncfusion.Blazor.Calendars.FocusEventArgs>(this, (Syncfusion.Blazor.Calendars.FocusEventArgs args) => DateTimeFocusHandler(args, "date_fin")));
                    picker.CloseComponent();
                }));
                builder.AddComponentReferenceCapture(143, value => dt_fin = (SfDatePicker<DateTime>)value);
                builder.CloseComponent();

                builder.OpenComponent<MudButton>(144);
                builder.AddAttribute(145, "Class", "btn-theme");
                // The OK button runs the same period load as pressing Enter in the end date
                // picker.
                builder.AddAttribute(146, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RecupererVentesPeriode));
                builder.AddAttribute(147, "ChildContent", (RenderFragment)(bouton =>
                {
                    bouton.OpenComponent<MudIcon>(148);
                    bouton.AddAttribute(149, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 9h-4V3H9v6H5l7 7 7-7zm-8 2V5h2v6h1.17L12 13.17 9.83 11H11zm-6 7h14v2H5z\"/>");
                    bouton.CloseComponent();
                    bouton.AddContent(150, "OK");
                }));
                builder.CloseComponent();

                builder.CloseElement();
                builder.CloseElement();
            }

            // Totaux
            builder.OpenElement(151, "div");
            builder.AddAttribute(152, "class", "m-1 row");
            builder.OpenElement(153, "div");
            builder.AddAttribute(154, "class", "col text-left");
            builder.OpenElement(155, "label");
            builder.AddAttribute(156, "class", "ml-5");
            builder.AddContent(157, "CA HT : ");
            // Amounts use French currency formatting with two decimals. For example, 1234.5 shows
            // as "1 234,50 €".
            builder.AddContent(158, m_tot_ht.ToString("C2", new CultureInfo("fr-FR")));
            builder.CloseElement();
            builder.OpenElement(159, "label");
            builder.AddAttribute(160, "class", "ml-5");
            builder.AddContent(161, "TTC : ");
            builder.AddContent(162, m_tot_ttc.ToString("C2", new CultureInfo("fr-FR")));
            builder.CloseElement();
            builder.OpenElement(163, "label");
            builder.AddAttribute(164, "class", "ml-5");
            builder.AddContent(165, "TVA : ");
            builder.AddContent(166, m_tot_tva.ToString("C2", new CultureInfo("fr-FR")));
            builder.CloseElement();
            builder.OpenElement(167, "label");
            builder.AddAttribute(168, "class", "ml-5");
            builder.AddContent(169, "Marge : ");
            builder.AddContent(170, m_tot_marge.ToString("C2", new CultureInfo("fr-FR")));
            builder.CloseElement();
            builder.OpenElement(171, "label");
            builder.AddAttribute(172, "class", "ml-5");
            builder.AddContent(173, "%(Marge/CA HT) : ");
            // Shows the margin over HT from CalculerSoldes as a plain number with two decimals, or
            // 1,00 when HT is zero.
            builder.AddContent(174, m_to_marque.ToString("N2", new CultureInfo("fr-FR")));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "m-1 row");
            builder.OpenElement(177, "div");
            builder.AddAttribute(178, "class", "col text-left");
            builder.OpenElement(179, "label");
            builder.AddAttribute(180, "class", "ml-5");
            builder.AddContent(181, "Ventes au comptant : ");
            builder.AddContent(182, m_tot_comptant.ToString("C2", new CultureInfo("fr-FR")));
            builder.CloseElement();
            builder.OpenElement(183, "label");
            builder.AddAttribute(184, "class", "ml-5");
            builder.AddContent(185, "à Crédit : ");
            builder.AddContent(186, m_tot_credit.ToString("C2", new CultureInfo("fr-FR")));
            builder.CloseElement();
            builder.OpenElement(187, "label");
            builder.AddAttribute(188, "class", "ml-5");
            builder.AddContent(189, "Compte société : ");
            builder.AddContent(190, m_tot_compte_soc.ToString("C2", new CultureInfo("fr-FR")));
            builder.CloseElement();
            builder.OpenElement(191, "label");
            builder.AddAttribute(192, "class", "ml-5");
            builder.AddContent(193, "Nb transactions : ");
            // A whole number with French digit grouping. For example, 1500 transactions show as "1
            // 500".
            builder.AddContent(194, m_tot_transactions.ToString("N0", new CultureInfo("fr-FR")));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Grille des ventes
            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "class", "mt-2");
            builder.AddAttribute(197, "id", "gridContainer");
            builder.OpenComponent<SfGrid<BraleZo.Siteweb.Classe.Caisses.LigneVente>>(198);
            builder.AddAttribute(199, "ID", "grid");
            builder.AddAttribute(200, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, GridOnKeyDown));
            builder.AddAttribute(201, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, GridOnKeyup));
            builder.AddAttribute(202, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, GridOnKeyPress));
            // The grid receives the current list object on each render. Replacing the list in
            // RecupererVentesCaisse still needs the Refresh call there to reload the rows.
            builder.AddAttribute(203, "DataSource", m_lignes_ventes);
            builder.AddAttribute(204, "AllowSelection", true);
            builder.AddAttribute(205, "RowHeight", Constantes.m_hauteur_ligne_grid_sf);
            builder.AddAttribute(206, "Height", "100%");
            builder.AddAttribute(207, "Width", "100%");
            builder.AddAttribute(208, "AllowSorting", true);
            builder.AddAttribute(209, "AllowFiltering", true);
            builder.AddAttribute(210, "AllowResizing", true);
            builder.AddAttribute(211, "AllowPaging", false);
            builder.AddAttribute(212, "AllowExcelExport", true);
            builder.AddAttribute(213, "AllowPdfExport", true);
            builder.AddAttribute(214, "AllowReordering", true);
            builder.AddAttribute(215, "EnableHover", true);
            builder.AddAttribute(216, "GridLines", Syncfusion.Blazor.Grids.GridLine.Both);
            builder.AddAttribute(217, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<GridKeySettings>(218);
                // The down arrow moves the selection one cell down.
                grid.AddAttribute(219, "MoveDownCell", "ArrowDown");
                grid.CloseComponent();

                grid.OpenComponent<GridFilterSettings>(220);
                // Column filters use the Excel-style menu with value checklists.
                grid.AddAttribute(221, "Type", Syncfusion.Blazor.Grids.FilterType.Excel);
                grid.CloseComponent();

                grid.OpenComponent<GridEditSettings>(222);
                grid.AddAttribute(223, "ShowConfirmDialog", false);
                // Editing and deleting are turned off, and no confirmation dialog is shown.
                grid.AddAttribute(224, "AllowEditing", false);
                grid.AddAttribute(225, "AllowDeleting", false);
                grid.CloseComponent();

                grid.OpenComponent<GridEvents<BraleZo.Siteweb.Classe.Caisses.LigneVente>>(226);
                // RowBound runs for each row as it binds and sets the colour class and the credit
                // labels.
                grid.AddAttribute(227, "RowDataBound", EventCallback.Factory.Create<RowDataBoundEventArgs<BraleZo.Siteweb.Classe.Caisses.LigneVente>>(this, RowBound));
                grid.AddAttribute(228, "QueryCellInfo", EventCallback.Factory.Create<QueryCellInfoEventArgs<BraleZo.Siteweb.Classe.Caisses.LigneVente>>(this, CustomizeCell));
                // CellSelectHandler runs on every cell selection, together with the Cell and
                // Multiple selection settings below.
                grid.AddAttribute(229, "CellSelected", EventCallback.Factory.Create<CellSelectEventArgs<BraleZo.Siteweb.Classe.Caisses.LigneVente>>(this, CellSelectHandler));
                grid.CloseComponent();

                grid.OpenComponent<GridSelectionSettings>(230);
                // Selection is by cell, and several cells can be selected at once.
                grid.AddAttribute(231, "Mode", Syncfusion.Blazor.Grids.SelectionMode.Cell);
                grid.AddAttribute(232, "Type", Syncfusion.Blazor.Grids.SelectionType.Multiple);
                grid.CloseComponent();

                // Détail des règlements du ticket
                grid.OpenComponent<GridTemplates>(233);
                // The context arrives as object and is cast back to the sale line so its ticket
                // number can filter the payments.
                grid.AddAttribute(234, "DetailTemplate", (RenderFragment<object>)(context => detail =>
                {
                    BraleZo.Siteweb.Classe.Caisses.LigneVente vente = context as BraleZo.Siteweb.Classe.Caisses.LigneVente;
                    detail.OpenComponent<SfGrid<BraleZo.Siteweb.Classe.Caisses.LigneReglement>>(235);
                    detail.AddAttribute(236, "AllowResizing", true);
                    // Every detail grid receives the whole payment list. The query below narrows
                    // it to one ticket.
                    detail.AddAttribute(237, "DataSource", m_lignes_reglements);
                    // Payments match a sale through Regl_ticket equal to V_ticket, case-sensitive
                    // and accent-sensitive. Several lines of the same ticket therefore each show
                    // the same payments.
                    detail.AddAttribute(238, "Query", new Syncfusion.Blazor.Data.Query().Where("Regl_ticket", "equal", vente.V_ticket, false, false));
                    detail.AddAttribute(239, "ChildContent", (RenderFragment)(sousgrille =>
                    {
                        sousgrille.OpenComponent<GridColumns>(240);
                        sousgrille.AddAttribute(241, "ChildContent", (RenderFragment)(colonnes =>
                        {
                            colonnes.OpenComponent<GridColumn>(242);
                            colonnes.AddAttribute(243, "Field", "Mr_libelle");
                            colonnes.AddAttribute(244, "HeaderText", "Règlement");
                            colonnes.AddAttribute(245, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                            colonnes.AddAttribute(246, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Left);
                            colonnes.AddAttribute(247, "Width", "150");
                            colonnes.CloseComponent();

                            colonnes.OpenComponent<GridColumn>(248);
                            colonnes.AddAttribute(249, "Field", "Regl_montant");
                            colonnes.AddAttribute(250, "Format", "N2");
                            colonnes.AddAttribute(251, "HeaderText", "Montant");
                            colonnes.AddAttribute(252, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                            colonnes.AddAttribute(253, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                            colonnes.AddAttribute(254, "Width", "90");
                            colonnes.CloseComponent();

                            colonnes.OpenComponent<GridColumn>(255);
                            colonnes.AddAttribute(256, "Field", "Regl_rendu");
                            colonnes.AddAttribute(257, "Format", "N2");
                            colonnes.AddAttribute(258, "HeaderText", "Rendu");
                            colonnes.AddAttribute(259, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                            colonnes.AddAttribute(260, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                            colonnes.AddAttribute(261, "Width", "90");
                            colonnes.CloseComponent();

                            colonnes.OpenComponent<GridColumn>(262);
                            colonnes.AddAttribute(263, "Field", "Donne");
                            colonnes.AddAttribute(264, "Format", "N2");
                            colonnes.AddAttribute(265, "HeaderText", "Donné");
                            colonnes.AddAttribute(266, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                            colonnes.AddAttribute(267, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                            colonnes.AddAttribute(268, "Width", "90");
                            colonnes.CloseComponent();
                        }));
                        sousgrille.CloseComponent();
                    }));
                    detail.CloseComponent();
                }));
                grid.CloseComponent();

                // Colonnes des ventes
                grid.OpenComponent<GridColumns>(269);
                grid.AddAttribute(270, "ChildContent", (RenderFragment)(colonnes =>
                {
                    colonnes.OpenComponent<GridColumn>(271);
                    colonnes.AddAttribute(272, "Field", "V_date");
                    colonnes.AddAttribute(273, "HeaderText", "Date");
                    colonnes.AddAttribute(274, "Format", "dd/MM/yy HH:mm:ss");
                    colonnes.AddAttribute(275, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddAttribute(276, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Left);
                    colonnes.AddAttribute(277, "Width", "170");
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(278);
                    colonnes.AddAttribute(279, "Field", "V_libelle");
                    colonnes.AddAttribute(280, "HeaderText", "Article");
                    colonnes.AddAttribute(281, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddAttribute(282, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Left);
                    colonnes.AddAttribute(283, "Width", "310");
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(284);
                    colonnes.AddAttribute(285, "Field", "V_divers");
                    colonnes.AddAttribute(286, "HeaderText", "");
                    colonnes.AddAttribute(287, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddAttribute(288, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Left);
                    colonnes.AddAttribute(289, "Width", "210");
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(290);
                    colonnes.AddAttribute(291, "Field", "V_qte");
                    colonnes.AddAttribute(292, "Format", "N2");
                    colonnes.AddAttribute(293, "HeaderText", "Qté");
                    colonnes.AddAttribute(294, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddAttribute(295, "Type", Syncfusion.Blazor.Grids.ColumnType.Decimal);
                    colonnes.AddAttribute(296, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                    colonnes.AddAttribute(297, "Width", "90");
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(298);
                    colonnes.AddAttribute(299, "Field", "V_ttc");
                    colonnes.AddAttribute(300, "Format", "N2");
                    colonnes.AddAttribute(301, "HeaderText", "TTC");
                    colonnes.AddAttribute(302, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddAttribute(303, "Type", Syncfusion.Blazor.Grids.ColumnType.Decimal);
                    colonnes.AddAttribute(304, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                    colonnes.AddAttribute(305, "Width", "90");
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(306);
                    colonnes.AddAttribute(307, "Field", "Total_trans");
                    colonnes.AddAttribute(308, "Format", "N2");
                    colonnes.AddAttribute(309, "HeaderText", "Total");
                    colonnes.AddAttribute(310, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddAttribute(311, "Type", Syncfusion.Blazor.Grids.ColumnType.Decimal);
                    colonnes.AddAttribute(312, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                    colonnes.AddAttribute(313, "Width", "90");
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(314);
                    colonnes.AddAttribute(315, "Field", "V_remise");
                    colonnes.AddAttribute(316, "Format", "N2");
                    colonnes.AddAttribute(317, "HeaderText", "Remise");
                    colonnes.AddAttribute(318, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddAttribute(319, "Type", Syncfusion.Blazor.Grids.ColumnType.Decimal);
                    colonnes.AddAttribute(320, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                    colonnes.AddAttribute(321, "Width", "80");
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(322);
                    colonnes.AddAttribute(323, "Field", "Fam_libelle");
                    colonnes.AddAttribute(324, "HeaderText", "Famille");
                    colonnes.AddAttribute(325, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddAttribute(326, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Left);
                    colonnes.AddAttribute(327, "Width", "170");
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(328);
                    colonnes.AddAttribute(329, "Field", "Mr_libelle");
                    colonnes.AddAttribute(330, "HeaderText", "Reglt1");
                    colonnes.AddAttribute(331, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddAttribute(332, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Left);
                    colonnes.AddAttribute(333, "Width", "120");
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(334);
                    colonnes.AddAttribute(335, "Field", "V_sous_caisse");
                    colonnes.AddAttribute(336, "HeaderText", "Sc");
                    colonnes.AddAttribute(337, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddAttribute(338, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddAttribute(339, "Width", "40");
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(340);
                    colonnes.AddAttribute(341, "Field", "V_poste");
                    colonnes.AddAttribute(342, "HeaderText", "P");
                    colonnes.AddAttribute(343, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddAttribute(344, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddAttribute(345, "Width", "40");
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(346);
                    colonnes.AddAttribute(347, "Field", "Util_login");
                    colonnes.AddAttribute(348, "HeaderText", "Ag");
                    colonnes.AddAttribute(349, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddAttribute(350, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddAttribute(351, "Width", "60");
                    colonnes.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            // Assigns m_grid_ecritures whenever the grid renders. Refresh, exports and cell
            // editing use this reference.
            builder.AddComponentReferenceCapture(352, value => m_grid_ecritures = (SfGrid<BraleZo.Siteweb.Classe.Caisses.LigneVente>)value);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();

            // Indicateur de chargement
            if (m_isLoading)
            {
                // A fixed overlay over the whole window, with a half-transparent background and
                // z-index 1000. It sits above the page and shows a spinning indicator while
                // loading.
                builder.OpenElement(353, "div");
                builder.AddAttribute(354, "style", "position: fixed; top: 0; left: 0; width: 100%; height: 100%; background-color: rgba(0, 0, 0, 0.5); display: flex; justify-content: center; align-items: center; z-index: 1000;");
                builder.OpenComponent<MudProgressCircular>(355);
                builder.AddAttribute(356, "Color", MudBlazor.Color.Secondary);
                builder.AddAttribute(357, "Indeterminate", true);
                builder.CloseComponent();
                builder.CloseElement();
            }

            // Defines the row colour classes that RowBound adds. "cptsoc" is goldenrod, "credit"
            // is yellow, and regl1 to regl8 are one light colour each, all forced with !important
            // so they override the grid's own row styling.
            builder.AddMarkupContent(358, @"<style>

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
        #endregion
    }
}
