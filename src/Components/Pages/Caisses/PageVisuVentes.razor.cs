/*
 * Blazor page that lists sales lines in one of two modes: one till, chosen by the caisse query
 * value or a dialog, or, in type "S" mode, company-account lines over a date range the user
 * enters. ChargerPage reads the query string and picks the mode. RecupererVentesCaisse or
 * RecupererVentesPeriode then fills m_lignes_ventes, CalculerSoldes derives the totals shown above
 * the grid, and the Outils menu swaps m_lignes_ventes_affichees between filtered views of that
 * same list. The render tree is built by hand in BuildRenderTree, using helper methods that each
 * take a fixed block of sequence numbers. Navigating to the same route reuses the component and
 * reloads it, while leaving the route or disposing cancels the pending request and unregisters the
 * JavaScript keyboard hook.
 */
using BraleZo.Siteweb.Classe;
using BraleZo.Siteweb.Classe.Caisses;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Caisses;
using BraleZo.Siteweb.Components.Dialog.Divers;
using BraleZo.Siteweb.Helper;
using BraleZo.Siteweb.Interfaces;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Grids;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BraleZo.Siteweb.Components.Pages.Caisses
{
    /// <summary>
    /// Only users holding at least one of the four listed roles reach the page; the route carries
    /// no parameters, so the till number and the type come from the query string read in
    /// ChargerPage.
    /// </summary>
    [Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE")]
    [Route("/visuventes")]
    public class PageVisuVentes : ComponentBase, IDisposable
    {

        #region injection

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

        /// <summary>
        /// Used to call the JavaScript functions adjustGridContainerHeight, OuvrirOnglet,
        /// selectElement, registerKeyEvents and unregisterKeyEvents.
        /// </summary>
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
        /// Passed, together with DialogService, to the static loaders of Caisse, LigneVente and
        /// LigneReglement.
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
        /// Serves both to open the till choice dialog and as the target of every
        /// ClassErreur.AfficheErreur call in the page.
        /// </summary>
        [Inject]
        private IDialogService DialogService { get; set; }

        [Inject] Blazored.LocalStorage.ILocalStorageService LocalStorage { get; set; }

        [Inject] private HttpClient HttpClient { get; set; }

        [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }

        [Inject]
        AuthenticationStateProvider AuthenticationStateProvider { get; set; }

        [Inject] Syncfusion.Blazor.Popups.SfDialogService? DialogSfService { get; set; }

        #endregion

        #region variables

        /// <summary>
        /// Every line returned by the last load; totals and all filters are computed from this
        /// list, never from the displayed one.
        /// </summary>
        private List<LigneVente> m_lignes_ventes = new List<LigneVente>();
        /// <summary>
        /// Grid data source: either the very same list object as m_lignes_ventes (after a load or
        /// Tout voir) or a filtered copy made with ToList, so filtering never removes lines from
        /// the full list.
        /// </summary>
        private List<LigneVente> m_lignes_ventes_affichees = new List<LigneVente>();
        /// <summary>
        /// Payment lines of the till; the detail template of each sale row filters this one list by
        /// ticket number instead of loading per row.
        /// </summary>
        private List<LigneReglement> m_lignes_reglements = new List<LigneReglement>();
        /// <summary>
        /// Set true only in RecupererVentesCaisse when the till has no closing date; it reveals the
        /// two editing entries of the Outils menu and gates VerifModifPossible.
        /// </summary>
        private bool m_modif_possible;

        /// <summary>
        /// Page heading, also reused as the Excel and PDF export file name and as the PDF header
        /// text, so it changes with the mode and with the loaded till or period.
        /// </summary>
        private string m_titre = "Détail des ventes caisse";
        /// <summary>
        /// A caisse value in the query string overwrites this parameter in ChargerPage. Null or
        /// zero leads to date-entry mode, because the lifted comparison m_num_caisse &gt; 0 is
        /// false for null.
        /// </summary>
        [Parameter] public int? m_num_caisse { get; set; }
        private Classe.Caisses.Caisse m_caisse { get; set; }

        /// <summary>
        /// "S" selects the company-account view, which hides the till menus, the totals rows and
        /// the payment columns and adds the Imputation column; any other value, null included,
        /// gives the till view.
        /// </summary>
        [Parameter] public string m_type { get; set; }
        /// <summary>
        /// Period bounds, both starting at today and updated through the date pickers' ValueChanged
        /// callbacks.
        /// </summary>
        private DateTime m_Debut = DateTime.Today;
        private DateTime m_Fin = DateTime.Today;

        private LigneVente m_EcrSel = null;
        /// <summary>
        /// Totals filled by CalculerSoldes from the whole of m_lignes_ventes, whatever filter the
        /// grid currently shows.
        /// </summary>
        private decimal m_tot_revient = 0;
        private decimal m_tot_ht = 0;
        private decimal m_tot_ttc = 0;
        private decimal m_tot_tva = 0;
        private decimal m_tot_marge = 0;
        /// <summary>
        /// Margin as a percentage of cost and of HT sales respectively, rounded to two decimals;
        /// each falls back to 1 when its divisor is zero.
        /// </summary>
        private decimal m_to_marge = 0;
        private decimal m_to_marque = 0;
        private decimal m_tot_comptant = 0;
        private decimal m_tot_credit = 0;
        private decimal m_tot_compte_soc = 0;
        /// <summary>
        /// Number of distinct ticket numbers, not of lines.
        /// </summary>
        private int m_tot_transactions = 0;

        /// <summary>
        /// Filled by the reference capture in AjouterDatePicker and used to move focus when Enter
        /// is pressed.
        /// </summary>
        public SfDatePicker<DateTime> dt_debut;
        public SfDatePicker<DateTime> dt_fin;

        /// <summary>
        /// Set by the reference capture in BuildRenderTree, so it stays null until the grid has
        /// rendered once.
        /// </summary>
        private SfGrid<LigneVente>? m_grid_ecritures { get; set; }

        private bool m_affiche_dates = false;
        private bool m_showCloseIcon = true;
        private bool m_flag_select_cell = false;
        //true fermeture
        //false ouverture
        private bool m_detail = false;
        /// <summary>
        /// Source for the request currently running; each load replaces it, and FermerPage cancels
        /// and disposes whichever one it holds last.
        /// </summary>
        private CancellationTokenSource m_cancellationToken;
        private bool m_isloading = false;

        /// <summary>
        /// Setting this property also calls StateHasChanged, so the full-screen loading overlay
        /// appears or disappears at once, even in the middle of an async method.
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

        private bool m_cacher_colonnes = true;
        private readonly object _lock = new object();

        #endregion


        #region initialisation

        protected override async Task OnInitializedAsync()
        {
            try
            {
                //initialisation
                await base.OnInitializedAsync();
                // Subscribed before loading so that a later navigation to another till or type on
                // this route reaches OnLocationChanged.
                NavigationManager.LocationChanged += OnLocationChanged;
                // ChargerPage is async void and is not awaited: initialisation returns while data
                // is still loading, and its errors are reported by ChargerPage's own catch, not by
                // this one.
                ChargerPage();

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Runs only on the first render, once the grid and the JavaScript side exist: the
        /// container height is adjusted first, then the keyboard hook is registered.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                    await ResizeGrid();
                    await InitKeyboardEvents();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }

        }

        /// <summary>
        /// Raised for every navigation while the page is alive, including navigations that stay on
        /// this route.
        /// </summary>
        private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
        {
            try
            {
                // Même page avec une autre caisse ou un autre type : le composant est réutilisé, on recharge.
                string chemin = NavigationManager.ToBaseRelativePath(e.Location).Split('?', '#')[0].TrimEnd('/');
                // Example: a location of visuventes?caisse=12#x becomes visuventes once it is cut
                // at the first ? or # and a trailing slash is removed.
                if (String.Equals(chemin, "visuventes", StringComparison.OrdinalIgnoreCase))
                {
                    // The previous parameters are cleared so that ChargerPage takes caisse and
                    // type only from the new query string; a query without them falls back to date
                    // mode.
                    m_num_caisse = null;
                    m_type = null;
                    m_affiche_dates = false;
                    m_lignes_ventes_affichees = new List<LigneVente>();
                    ChargerPage();
                    return;
                }
                // Any other route means the page is being left. Dispose later calls FermerPage
                // again; removing an absent event handler is a no-op and the token field is null
                // by then, so the second call only repeats the keyboard unregistration.
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Called by the framework when the component is removed; it shares all of its cleanup with
        /// the navigation path through FermerPage.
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
                NavigationManager.LocationChanged -= OnLocationChanged;

                // Cancel is skipped when the request was already cancelled, for instance by its
                // own CancelAfter timeout.
                if (m_cancellationToken != null)
                {
                    try
                    {
                        if (!m_cancellationToken.IsCancellationRequested)
                        {
                            if (!m_cancellationToken.Token.IsCancellationRequested)
                            {
                                m_cancellationToken.Cancel();
                            }
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // Le CancellationTokenSource a déjà été disposé, ce qui n'est pas un problème ici
                    }
                    // The field is cleared after Dispose so that a second FermerPage call skips
                    // this whole block.
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }

                await DisableKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Reads the query string, then either loads one till or switches to date entry.
        /// m_isLoading is set first and reset in the outer finally, so the overlay goes away even
        /// after the inner catch has shown an error.
        /// </summary>
        private async void ChargerPage()
        {
            m_isLoading = true;

            try
            {

                try
                {

                    #region récupération des paramètres d'url

                    // Query holds the ? part of the current address, e.g. ?caisse=12&type=S; each
                    // value is looked up separately, and an absent or empty value leaves the
                    // existing parameter untouched.
                    string url = NavigationManager.ToAbsoluteUri(NavigationManager.Uri).Query;
                    string query_caisse = QueryHelpers.ParseQuery(url).TryGetValue("caisse", out var queryValue) ? queryValue.ToString() : null;
                    if (!string.IsNullOrEmpty(query_caisse))
                    {
                        // A non-numeric value throws here and is reported by the inner catch,
                        // leaving the page without data.
                        m_num_caisse = Convert.ToInt32(query_caisse);
                    }
                    string query_type = QueryHelpers.ParseQuery(url).TryGetValue("type", out var queryValue2) ? queryValue2.ToString() : null;
                    if (!string.IsNullOrEmpty(query_type))
                    {
                        m_type = query_type;
                    }

                    #endregion

                    // Settings that are not loaded yet count as till mode. Example: ?caisse=12
                    // with Param_caisse other than "N" loads till 12; with Param_caisse "N", or
                    // with no positive till number, the period pickers are shown instead.
                    if ((Classe.Divers.Parametrage.m_parametrage == null || Classe.Divers.Parametrage.m_parametrage.Param_caisse != "N") && m_num_caisse > 0)
                    {
                        //récupération des ventes par no caisse
                        await RecupererVentesCaisse();
                    }
                    else
                    {
                        //pas de caisses récupérées - affichage des dates saisie pour la période qui sera passée
                        m_affiche_dates = true;
                        // Only the title changes here; the date pickers are the same for both
                        // types, and RecupererVentesPeriode loads data only for "S".
                        if(m_type == "S")
                        {
                            m_titre = "Visualisation des comptes société ";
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




        #endregion
        #region méthodes
        /// <summary>
        /// Empties the full list and recomputes totals; on an empty list every sum is 0, so both
        /// percentages take their fallback value 1. Keyboard events are registered again in
        /// finally, whatever happened before.
        /// </summary>
        private async Task Raz()
        {
            try
            {
                m_lignes_ventes.Clear();
                await m_grid_ecritures.Refresh();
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

        /// <summary>
        /// Loads one till's header, sales lines and payment lines. Without a till number the user
        /// picks one in DialogCaissesCloturees, and its Cais_id becomes the number.
        /// </summary>
        private async Task RecupererVentesCaisse()
        {
            try
            {

                // Si un paramètre d'url contient un numéro de caisse
                if (m_num_caisse == null)
                {
                    // Sélection d'une caisse
                    var dialog = await DialogService.ShowAsync<DialogCaissesCloturees>("Choix caisse", new DialogOptions { BackdropClick = false, CloseButton = false, MaxWidth = MaxWidth.ExtraLarge });
                    var result = await dialog.GetReturnValueAsync<Classe.Caisses.Caisse>();
                    m_caisse = result;
                    m_num_caisse = m_caisse.Cais_id;
                }
                else
                {
                    m_caisse = await Classe.Caisses.Caisse.RecupererCaisseId(m_num_caisse.Value, DataService, DialogService);
                }

                // Editing is offered only for a till with no closing date.
                if (m_caisse != null & m_caisse.Cais_date_cloture == null)
                {
                    m_modif_possible = true;
                }
                // The title combines the till number and the short date of Cais_fin, and is reused
                // later for export file names.
                m_titre = "Détail des ventes de la caisse " + m_num_caisse.ToString() + " du " + m_caisse.Cais_fin.ToShortDateString();
                m_lignes_ventes = new List<LigneVente>();
                // A fresh source with a timeout of Constantes.m_timeOut_requete seconds is made
                // before each of the two requests, so the second one gets a full timeout of its
                // own and FermerPage targets whichever is running.
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Classe.Divers.Constantes.m_timeOut_requete));
                m_lignes_ventes = await Classe.Caisses.LigneVente.RecupererVentesCaisse(m_num_caisse.Value, DataService, DialogService, m_cancellationToken.Token);
                // Showing the full list discards any filter chosen before.
                m_lignes_ventes_affichees = m_lignes_ventes;
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Classe.Divers.Constantes.m_timeOut_requete));
                // Payment lines are loaded once for the whole till and filtered per ticket in the
                // grid's detail template.
                m_lignes_reglements = await Classe.Caisses.LigneReglement.RecupererReglementssCaisse(m_num_caisse.Value, DataService, DialogService, m_cancellationToken.Token);

                // Totals are recomputed only when at least one line came back; otherwise the user
                // is told nothing was found.
                if (m_lignes_ventes == null || m_lignes_ventes.Count == 0)
                {
                    await MessageService.AfficherMessage("Aucune ventes trouvée", "Pas de ventes trouvées sur cette période");
                }
                else
                {
                    await CalculerSoldes();
                }
                await m_grid_ecritures.Refresh();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des ventes", ex.ToString(), false, true, false);
            }
            finally
            {
                // The grid height is readjusted after every load, successful or not.
                await ResizeGrid();
            }
        }

        /// <summary>
        /// Loads the company-account lines between m_Debut and m_Fin; for any type other than "S"
        /// it only refreshes the grid with what it already holds. Totals are not recomputed here,
        /// and the totals rows are hidden in "S" mode.
        /// </summary>
        private async Task RecupererVentesPeriode()
        {
            m_isLoading = true;
            try
            {
                // Creating the source here replaces whatever the field held, so FermerPage targets
                // this request.
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Classe.Divers.Constantes.m_timeOut_requete));

                if(m_type == "S")
                {
                    m_titre = "Visualisation des comptes société du " + m_Debut.ToShortDateString() + " au " + m_Fin.ToShortDateString();
                    m_lignes_ventes = await Classe.Caisses.LigneVente.RecupererComptesSocietePeriode(m_Debut, m_Fin, DataService, DialogService,m_cancellationToken.Token);
                    m_lignes_ventes_affichees = m_lignes_ventes;
                }

                await m_grid_ecritures.Refresh();

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des ventes", ex.ToString(), false, true, false);
            }
            finally
            {
                m_isLoading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Example: one line with V_ht 100, V_tva 20 and V_pruht 60 gives TTC 120, TVA 20, margin
        /// 40, margin on cost 40 × 100 / 60 = 66.67 and margin on sales 40 × 100 / 100 = 40.
        /// </summary>
        private async Task CalculerSoldes()
        {
            try
            {
                m_tot_ht = m_lignes_ventes.Select(x => x.V_ht).Sum();
                m_tot_revient = m_lignes_ventes.Select(x => x.V_pruht).Sum();
                // TTC is rebuilt from HT plus VAT rather than read from V_ttc, so m_tot_tva ends
                // up equal to the sum of V_tva.
                m_tot_ttc = m_tot_ht + m_lignes_ventes.Select(x => x.V_tva).Sum();
                m_tot_tva = m_tot_ttc - m_tot_ht;

                m_tot_marge = m_tot_ht - m_tot_revient;

                if (m_tot_revient != 0)
                {
                    // Rounding is half away from zero, so 12.345 becomes 12.35.
                    m_to_marge = Math.Round((m_tot_marge * 100) / m_tot_revient, 2, MidpointRounding.AwayFromZero);
                }
                else
                {
                    // A zero cost total gives 1 here instead of a division by zero.
                    m_to_marge = 1;
                }

                if (m_tot_ht != 0)
                {
                    m_to_marque = Math.Round((m_tot_marge * 100) / m_tot_ht, 2, MidpointRounding.AwayFromZero);
                }
                else
                {
                    m_to_marque = 1;
                }

                //ventes en règlements
                m_tot_comptant = m_lignes_ventes.Where(x => x.V_modp != null).Select(x => x.V_ht + x.V_tva).Sum();
                // Lines with a payment code count as cash. Lines with no payment code but a
                // delivery note or invoice count as credit, and anything else falls into the
                // company-account remainder. Example: TTC 300 with 180 cash and 70 credit leaves
                // 50 for company accounts.
                m_tot_credit = m_lignes_ventes.Where(x => x.V_modp == null && (x.V_bl != null || x.V_fac != null)).Select(x => x.V_ht + x.V_tva).Sum();

                //ventes en compte société
                m_tot_compte_soc = m_tot_ttc - m_tot_comptant - m_tot_credit;

                //cumul transactions
                m_tot_transactions = m_lignes_ventes.Select(x => x.V_ticket).Distinct().Count();

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                // Re-renders in finally so the totals rows pick up the new values, even after an
                // error.
                StateHasChanged();
            }
        }


        #endregion

        #region gestion des erreurs
        /// <summary>
        /// Asks the JavaScript function adjustGridContainerHeight to size the grid container, then
        /// re-renders.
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

        #endregion

        #region gestion des événements

        /// <summary>
        /// Toggles between expanding and collapsing every detail row; m_detail becomes true after
        /// an expand, so the next call collapses.
        /// </summary>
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }

        /// <summary>
        /// Shows its message, then, for a till that can still be edited, checks the till again
        /// through VerifModifPossible.
        /// </summary>
        private async Task ChangerLignesSelSousCaisse()
        {
            try
            {
                await MessageService.AfficherMessage("a faire...", "Changer lignes caisses a faire");
                // m_modif_possible is set true only in RecupererVentesCaisse, right where
                // m_num_caisse has received a value, which is what Value relies on here.
                if (m_modif_possible)
                {
                    //vérification que la date est Ok
                    bool result_dialog = await VerifModifPossible(m_num_caisse.Value);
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

        /// <summary>
        /// Follows the same steps as ChangerLignesSelSousCaisse, with its own message.
        /// </summary>
        private async Task ContrePasserLignes()
        {
            try
            {
                await MessageService.AfficherMessage("a faire...", "Contrepasser lignes caisses a faire");
                if (m_modif_possible)
                {
                    //vérification que la date est Ok
                    bool result = await VerifModifPossible(m_num_caisse.Value);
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

        /// <summary>
        /// Opens the till movements page in another tab through the JavaScript function
        /// OuvrirOnglet, passing the whole till record rather than just its number.
        /// </summary>
        private async Task VisuMvtCaisse()
        {
            try
            {
                // on ouvre la page de visualisation des mouvements de la caisse en cours
                if (m_num_caisse > 0)
                {
                    // The record is serialised to JSON and percent-escaped so that quotes, braces
                    // and spaces survive in the query string; for example {"Cais_id":12 begins as
                    // %7B%22Cais_id%22%3A12.
                    string serializedObject = System.Text.Json.JsonSerializer.Serialize(m_caisse);

                    // Encoder l'objet sérialisé
                    string encodedObject = Uri.EscapeDataString(serializedObject);

                    // Construisez l'URL avec l'objet sérialisé comme paramètre     
                    string url = "/mvtcaisse?caisse=" + encodedObject;

                    await JSRuntime.InvokeVoidAsync("OuvrirOnglet", url);
                }
                else
                {
                    // pas de caisse en cours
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

        /// <summary>
        /// Selects rows 0 through TotalItemCount - 1, i.e. every row of the grid's current data;
        /// with 25 lines that is the range 0 to 24.
        /// </summary>
        private async Task SelectionnerTout()
        {
            try
            {
                await m_grid_ecritures.SelectRowsByRangeAsync(0, m_grid_ecritures.TotalItemCount - 1);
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
        /// Points the grid back at the full list object; no copy is made.
        /// </summary>
        private async Task VisuTout()
        {
            try
            {
                m_lignes_ventes_affichees = m_lignes_ventes;
                await m_grid_ecritures.Refresh();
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
        /// Keeps lines with no payment code and an imputation above 1000; a null imputation fails
        /// the lifted comparison and is dropped.
        /// </summary>
        private async Task VisuCompteSoc()
        {
            try
            {
                m_lignes_ventes_affichees = m_lignes_ventes.Where(x => x.V_modp == null && (x.V_imput > 1000)).ToList();
                await m_grid_ecritures.Refresh();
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
        /// Keeps every line that carries a delivery note or an invoice, whatever its payment code.
        /// </summary>
        private async Task VisuCredit()
        {
            try
            {
                m_lignes_ventes_affichees = m_lignes_ventes.Where(x => x.V_bl != null || x.V_fac != null).ToList();
                await m_grid_ecritures.Refresh();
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

        private async Task RecapModeReglt()
        {
            try
            {
                await MessageService.AfficherMessage("a faire...", "Recap mode reglt");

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

        private async Task VisuVentesContrepassees()
        {
            try
            {
                await MessageService.AfficherMessage("a faire...", "Visu ventes contrepassées");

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
        /// Shows whole tickets rather than single lines. First every ticket with a line of negative
        /// quantity or negative HT is collected, then all lines of those tickets are kept. Example:
        /// ticket 40 with lines of quantity 2 and -1 shows both lines.
        /// </summary>
        private async Task LignesVentesNegatives()
        {
            try
            {
                List<long> listtik = m_lignes_ventes.Where(y => y.V_qte < 0 || y.V_ht < 0).Select(x=> x.V_ticket).ToList();
                m_lignes_ventes_affichees = m_lignes_ventes.Where(x => listtik.Contains(x.V_ticket)).ToList();
                await m_grid_ecritures.Refresh();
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
        /// Returns true only when the page allows editing and a fresh read of the till finds it
        /// still open. A till closed since the page loaded, or one that cannot be read, gives a
        /// message and false. When editing is not allowed it returns false without that message,
        /// and errors also give false.
        /// </summary>
        private async Task<bool> VerifModifPossible(int cais_id)
        {
            try
            {
                await MessageService.AfficherMessage("a faire...", "Verif Modif possible a faire");
                if (m_modif_possible)
                {
                    //recup des informations de la caisse à modifier
                    Classe.Caisses.Caisse caisse = await Classe.Caisses.Caisse.RecupererCaisseId(cais_id, DataService, DialogService);

                    if (caisse != null)
                    {
                        if (caisse.Cais_date_cloture == null)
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
                return false;
            }
            finally
            {
                StateHasChanged();
            }
        }

        /// <summary>
        /// Maps the ledger entries of the given table to CSV rows and builds the CSV text through
        /// CSVService; an empty or null entry list stops with a warning snackbar before anything is
        /// built.
        /// </summary>
        private async Task ExportVersCSVPASFAIT(Tab_EcrituresComptables tab)
        {
            try
            {
                List<EcritureData> data = null;
                string nom_fichier = "";
                if (tab.m_Ecritures_Comptable == null || tab.m_Ecritures_Comptable.Count <= 0)
                {
                    Snackbar.Add($"Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = MudBlazor.Defaults.Classes.Position.TopCenter;
                    return;
                }

                // Each amount lands in exactly one column: code D fills Debit, and any other code,
                // null included, fills Credit. Example: 50 with code C gives an empty Debit and a
                // Credit of 50.
                data = tab.m_Ecritures_Comptable.Select(e => new EcritureData
                {
                    Date = e.Ec_date_ecr,
                    JO = e.Ec_journal,
                    Libelle = e.Ec_libelle,
                    Reference = e.Ec_ref,
                    Debit = e.Ec_deb_cred == "D" ? e.Ec_montant.ToString() : "",
                    Credit = e.Ec_deb_cred != "D" ? e.Ec_montant.ToString() : "",
                    Lettrage = e.Ec_lettrage
                }).ToList();

                // The name joins the table's plan entry, the account name and a
                // dd-MM-yyyy_HH-mm-ss local timestamp, ending in .csv.
                nom_fichier = $"{tab.m_poste_plan_comptable}_{tab.m_nom_compte}_{DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss")}.csv";
                // Keys match the EcritureData property names set above, and each value carries the
                // header text for that column.
                var selectedColumns = new Dictionary<string, ColonneExcel>
                {
                    { "Date", new ColonneExcel { Entete = "Date" } },
                    { "JO", new ColonneExcel { Entete = "JO." } },
                    { "Libelle", new ColonneExcel { Entete = "Libellé" } },
                    { "Reference", new ColonneExcel { Entete = "Référence" } },
                    { "Debit", new ColonneExcel { Entete = "Débit" } },
                    { "Credit", new ColonneExcel { Entete = "Crédit" } },
                    { "Lettrage", new ColonneExcel { Entete = "Lettrage" } }

                };

                var csvContent = await CSVService.ExportToCsvAsync(data, nom_fichier, selectedColumns);

                // A null result from the service ends the export here.
                if (csvContent == null)
                    return;


                // Conversion pour téléchargement
                var files = new List<(byte[] FileContent, string FileName, string ContentType)>
        {
            (Encoding.UTF8.GetBytes(csvContent), nom_fichier, "text/csv")
        };
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Exports every row, not just one page, with detail rows in collapsed mode; the file is
        /// named after the current title, e.g. Détail des ventes caisse.xlsx.
        /// </summary>
        private async Task ExportVersExcel()
        {
            try
            {
                ExcelExportProperties exportProperties = new ExcelExportProperties();
                exportProperties.FileName = $"{m_titre}.xlsx";
                exportProperties.ExportType = ExportType.AllPages;
                exportProperties.ExcelDetailRowMode = ExcelDetailRowMode.Collapse;
                await m_grid_ecritures.ExportToExcelAsync(exportProperties);

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Exports the grid in landscape, with the page title as a black size-14 text header offset
        /// 60 from the left and repeated on every page. Horizontal overflow lets a wide set of
        /// columns continue onto further pages.
        /// </summary>
        private async Task ExportVersPDF()
        {
            try
            {
                List<PdfHeaderFooterContent> header = new List<PdfHeaderFooterContent>
                {
                 new PdfHeaderFooterContent
                     {
                        Type = ContentType.Text,
                        Value = this.m_titre,
                        Position = new PdfPosition{X = 60, Y = 0},
                        Style= new PdfContentStyle{TextBrushColor="#000000", FontSize=14},
                     },

                };


                PdfExportProperties exportProperties = new PdfExportProperties();

                exportProperties.PageOrientation = PageOrientation.Landscape;
                exportProperties.FileName = $"{m_titre}.pdf";
                PdfHeader pdfHeader = new PdfHeader { FromTop = 0, Height = 30, Contents = header }; exportProperties.Header = pdfHeader;
                exportProperties.IsRepeatHeader = true;
                exportProperties.AllowHorizontalOverflow = true;

                exportProperties.Header = pdfHeader;
                await m_grid_ecritures.ExportToPdfAsync(exportProperties);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Builds an A4 PDF of ledger entries with iTextSharp: a centred title block, an edit-time
        /// line, then an eight-column table with one row per entry. The bytes are sent to the
        /// browser through PDFService's download service and also returned; any error is reported
        /// and yields null.
        /// </summary>
        public async Task<byte[]> GenerateTableau_PDFAsync(string nom_fichier, List<BraleZo.Siteweb.Classe.Compta.EcritureComptable> donnees)
        {
            try
            {
                using (var memoryStream = new MemoryStream())
                {
                    // Margins in the Document constructor's order: left 10, right 10, top 20,
                    // bottom 20.
                    Document document = new Document(PageSize.A4, 10, 10, 20, 20);
                    PdfWriter writer = PdfWriter.GetInstance(document, memoryStream);
                    writer.PageEvent = new PdfEventHelper();

                    document.Open();

                    #region en tête recto

                    //contenu de l'en-tête de la page
                    Phrase p = new Phrase();

                    string texterecherche = this.m_titre;


                    p.Add(new Chunk(texterecherche, PDFService.m_font_bold));
                    p.Add(new Chunk(System.Environment.NewLine));

                    // The company line is added only when a current company is set.
                    Societe soc = Societe.Societe_en_cours;
                    if (soc != null)
                    {
                        p.Add(new Chunk(soc.Soc_Nom_Courant + " ( " + soc.Soc_raison_sociale + " ) ", PDFService.m_font_bold));
                    }
                    p.Add(new Chunk(System.Environment.NewLine));

                    // Création d'une seule table pour contenir toutes les informations de l'en-tête
                    PdfPTable headerTable = new PdfPTable(3); // 3 colonnes pour contenir tous les éléments sur une seule ligne
                    headerTable.SpacingAfter = 10;
                    // The table spans the page width between the two margins.
                    headerTable.TotalWidth = document.PageSize.Width - document.LeftMargin - document.RightMargin;
                    headerTable.SetWidths(new float[] { 70f, 15f, 15f });


                    #region bloc centre

                    // The single cell spans all three columns, so the 70/15/15 split does not
                    // affect the title layout.
                    PdfPCell celMiddle = new PdfPCell(p) { Border = 0, HorizontalAlignment = Element.ALIGN_CENTER, Colspan = 3 };
                    headerTable.AddCell(celMiddle);
                    document.Add(headerTable);




                    // Added as an ordinary paragraph under the title, so it appears once, on the
                    // first page.
                    string texteFooter = "Edité le " + DateTime.Today.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
                    Paragraph footer_txt = new Paragraph(texteFooter, PDFService.m_font_normal) { Alignment = Element.ALIGN_LEFT };
                    document.Add(footer_txt);
                    #endregion
                    #endregion

                    // Définition des colonnes (titres des en-têtes) et du nombre de colonnes 
                    Dictionary<string, string> aColName = new Dictionary<string, string>()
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

                    // One column per dictionary entry; the widths array below must list the same
                    // number of values, eight here.
                    PdfPTable table = new PdfPTable(aColName.Count);
                    table.WidthPercentage = 100; // Définir la largeur de la table en pourcentage
                    table.SpacingBefore = 10;
                    table.SpacingAfter = 10;

                    // Définir les largeurs des colonnes en proportion
                    float[] columnWidths = new float[] { 12f, 30, 12, 30, 12, 20, 20, 5 };
                    table.SetWidths(columnWidths);


                    // Ajouter les en-têtes de colonnes
                    for (int i = 0; i < aColName.Count; i++)
                    {
                        // Headers and cells both enumerate the same unmodified dictionary, so
                        // their column order matches.
                        var colName = aColName.ElementAt(i);
                        PdfPCell cell1 = new PdfPCell(new Phrase(colName.Value, PDFService.m_font_normal))
                        {
                            HorizontalAlignment = Element.ALIGN_CENTER,
                            VerticalAlignment = Element.ALIGN_MIDDLE
                        };
                        table.AddCell(cell1);
                    }

                    foreach (EcritureComptable m_ecr in donnees)
                    {

                        // The cell text is first read by reflection from the property named by the
                        // key; a missing property or a null value gives an empty cell, and the
                        // switch below replaces the text for amounts and dates.
                        foreach (var vColName in aColName)
                        {
                            // Déclaration de l'objet des écritures utilisées
                            var propertyName = typeof(EcritureComptable).GetProperty(vColName.Key)?.GetValue(m_ecr)?.ToString() ?? "";
                            // 0 - A gauche 1 - Centré 2 - A droite 
                            int alignParaType = 0;

                            switch (vColName.Key.Trim())
                            {
                                case "Ec_poste":
                                case "Ec_lettrage":
                                    // Centré 
                                    alignParaType = 1;
                                    break;
                                case "Ec_montant_debit":
                                    alignParaType = 2;
                                    // Amounts use the N format of the current culture, two
                                    // decimals with group separators, e.g. 1234.5 gives 1 234,50
                                    // under a French culture; no value gives an empty cell.
                                    propertyName = m_ecr.Ec_montant_debit.HasValue ? m_ecr.Ec_montant_debit.Value.ToString("N", System.Globalization.CultureInfo.CurrentCulture) : "";
                                    break;
                                case "Ec_montant_credit":
                                    alignParaType = 2;
                                    propertyName = m_ecr.Ec_montant_credit.HasValue ? m_ecr.Ec_montant_credit.Value.ToString("N", System.Globalization.CultureInfo.CurrentCulture) : "";
                                    break;
                                case "Ec_date_ecr":
                                    alignParaType = 1;
                                    propertyName = m_ecr.Ec_date_ecr.ToShortDateString();
                                    break;
                            }
                            {
                                float borderWidth = 0.4f;
                                float cellHeight = 20;
                                // Estimated text height is the font size plus four border widths,
                                // i.e. 1.6 more. A font of size 10 gives 11.6, below the fixed 20,
                                // so no padding is added; padding is split evenly above and below
                                // only when the text is taller than the cell.
                                float fontHeight = PDFService.m_font_normal.Size + borderWidth * 4;

                                float paddingTopBottom = 0;

                                if (cellHeight < fontHeight)
                                {
                                    paddingTopBottom = (fontHeight - cellHeight) / 2;
                                }

                                table.AddCell(new PdfPCell(new Phrase(propertyName, PDFService.m_font_normal))
                                {
                                    BorderWidth = borderWidth,
                                    BorderColor = BaseColor.Black,
                                    HorizontalAlignment = alignParaType,
                                    VerticalAlignment = Element.ALIGN_MIDDLE,
                                    PaddingTop = paddingTopBottom,
                                    PaddingBottom = paddingTopBottom,
                                    FixedHeight = cellHeight // Hauteur de la cellule
                                });
                            }
                        }
                    }

                    // Ajouter la table à la section de contenu
                    document.Add(table);

                    // Fermer le document
                    document.Close();
                    // MemoryStream.ToArray still returns the content after the stream has been
                    // closed, so reading it after Document.Close works.
                    var bytes_fichier_pdf = memoryStream.ToArray();
                    await PDFService.m_fileDownloadService.TelechargerFichierPDF(nom_fichier, bytes_fichier_pdf);

                    return memoryStream.ToArray(); // Renvoie le fichier au format byte[]
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }

        #endregion

        #region événements

        /// <summary>
        /// Colours each row as the grid binds it. Lines without a payment code get cptsoc when the
        /// imputation exceeds 10000000, otherwise credit when they carry a delivery note or
        /// invoice; lines with a payment code get regl followed by that code.
        /// </summary>
        async void RowBound(Syncfusion.Blazor.Grids.RowDataBoundEventArgs<LigneVente> args)
        {
            try
            {
                // Example: V_modp 3 skips this branch and gets class regl3, pale pink in
                // StylePage; only codes 1 to 8 have a colour rule there.
                if (args.Data.V_modp == null)
                {
                    if (args.Data.V_imput != null && args.Data.V_imput > 10000000)
                    {
                        args.Row.AddClass(new string[] { "cptsoc" });
                        return;
                    }

                    if (args.Data.V_bl != null || args.Data.V_fac != null)
                    {
                        args.Row.AddClass(new string[] { "credit" });
                        // The bound LigneVente itself is modified, so the Crédit label and the
                        // client fallback stay on the object held in m_lignes_ventes across later
                        // filters.
                        args.Data.Mr_libelle = "Crédit";
                        if (String.IsNullOrEmpty(args.Data.V_divers))
                        {
                            args.Data.V_divers = args.Data.Client;
                        }
                    }
                }
                else
                {
                    //récupère le code règlement
                    args.Row.AddClass(new string[] { "regl" + args.Data.V_modp.ToString() });
                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Only Enter is handled; other keys are ignored here.
        /// </summary>
        public async void DateDebutKeyPressed(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    // Lorsqu'on détecte qu'on appuie sur enter, cela équivaut visuellement à un tab (changer le focus donc)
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
        /// After leaving the field, it runs the same period load as the OK button.
        /// </summary>
        public async void DateFinKeyPressed(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    // Lorsqu'on détecte qu'on appuie sur enter, cela équivaut visuellement à un tab (changer le focus donc)
                    await dt_fin.FocusOutAsync();
                    //calcul de la période au "enter"
                    await RecupererVentesPeriode();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Attached to both date pickers through AjouterDatePicker, with each picker's own id
        /// passed to the JavaScript selectElement function.
        /// </summary>
        private async void DateTimeFocusHandler(Syncfusion.Blazor.Calendars.FocusEventArgs args, string id)
        {

            try
            {
                //Méthode qui permet de mettre en évidence les éléments se trouvant dans les composants Syncfusion lorsqu'on clique dessus
                await JSRuntime.InvokeVoidAsync("selectElement", new object[] { id });
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Does nothing while the grid is already editing. Otherwise the first selected cell's row
        /// and column index are turned into a field name through GetColumnFieldNames and passed to
        /// EditCell; a first cell (3, 2) targets row 3 and the third field name returned. An empty
        /// selection throws on list[0] and ends in the error dialog.
        /// </summary>
        public async void CellSelectHandler(CellSelectEventArgs<LigneVente> args)
        {
            try
            {
                if (m_grid_ecritures.IsEdit)
                {
                    return;
                }

                List<(int RowIndex, int CellIndex)> list = await m_grid_ecritures.GetSelectedRowCellIndexes();

                int CurrentEditRowIndex = list[0].Item1;
                int CurrentEditCellIndex = list[0].Item2;

                List<string> columns = await m_grid_ecritures.GetColumnFieldNames();


                await m_grid_ecritures.EditCell(CurrentEditRowIndex, columns[CurrentEditCellIndex]);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        #endregion

        #region JS
        /// <summary>
        /// Reference handed to JavaScript so it can call OnKeyDown; created in InitKeyboardEvents
        /// and disposed in DisableKeyboardEvents.
        /// </summary>
        private DotNetObjectReference<PageVisuVentes> m_dotNetHelper;
        public string pressedKey { get; set; } // Variable pour stocker la touche pressée
        private bool isSelecting = false; // Variable pour gérer l'état de sélection

        /// <summary>
        /// Each call creates a new reference and registers it under the scope name page; it is
        /// called after the first render and again after Raz.
        /// </summary>
        private async Task InitKeyboardEvents()
        {
            m_dotNetHelper = DotNetObjectReference.Create(this);
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "page");
        }
        /// <summary>
        /// Does nothing when no reference was ever created, for example when the page is left
        /// before its first render.
        /// </summary>
        private async Task DisableKeyboardEvents()
        {
            try
            {
                if (m_dotNetHelper != null)
                {

                    await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");

                    m_dotNetHelper.Dispose();

                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Called from JavaScript under the name OnKeyDown; it only records the last key in
        /// pressedKey.
        /// </summary>
        [JSInvokable("OnKeyDown")]
        public async void OnKeyDown(string key)
        {
            try
            {
                pressedKey = key;

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        #endregion

        #region affichage

        /// <summary>
        /// SVG path markup passed as MudBlazor icon strings for the three menu chips and the OK
        /// button.
        /// </summary>
        private const string IconeMvtsCaisse = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M12,3L2,21h20L12,3z M13,8.92L18.6,19H13V8.92z M11,8.92V19H5.4L11,8.92z\"/>";
        private const string IconeEditions = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
        private const string IconeOutils = "<path clip-rule=\"evenodd\" d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M22.7 19l-9.1-9.1c.9-2.3.4-5-1.5-6.9-2-2-5-2.4-7.4-1.3L9 6 6 9 1.6 4.7C.4 7.1.9 10.1 2.9 12.1c1.9 1.9 4.6 2.4 6.9 1.5l9.1 9.1c.4.4 1 .4 1.4 0l2.3-2.3c.5-.4.5-1.1.1-1.4z\"/>";
        private const string IconeOk = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 9h-4V3H9v6H5l7 7 7-7zm-8 2V5h2v6h1.17L12 13.17 9.83 11H11zm-6 7h14v2H5z\"/>";

        /// <summary>
        /// Page styles emitted at the end of the render tree; the row classes set by RowBound
        /// (cptsoc, credit, regl1 to regl8) get their colours here.
        /// </summary>
        private const string StylePage = @"<style>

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

</style>";

        /// <summary>
        /// Sets the four shared MudMenu parameters on seq to seq + 3: open on mouse-over, anchor
        /// below the chip, compact items. Callers leave those four numbers free; for example, the
        /// menu opened at 20 passes 21 and continues at 25.
        /// </summary>
        private void AjouterMenu(RenderTreeBuilder builder, int seq)
        {
            builder.AddComponentParameter(seq, "ActivationEvent", MouseEvent.MouseOver);
            builder.AddComponentParameter(seq + 1, "AnchorOrigin", Origin.BottomCenter);
            builder.AddComponentParameter(seq + 2, "TransformOrigin", Origin.TopCenter);
            builder.AddComponentParameter(seq + 3, "Dense", true);
        }

        /// <summary>
        /// Adds one menu item using seq to seq + 3, so consecutive calls step by 4 (53, 57; 83, 87
        /// and so on). The click callback is created through EventCallback.Factory with this page
        /// as receiver, so the page re-renders after the action.
        /// </summary>
        private void AjouterMenuItem(RenderTreeBuilder builder, int seq, Func<Task> action, string texte)
        {
            builder.OpenComponent<MudMenuItem>(seq);
            builder.AddComponentParameter(seq + 1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, action));
            builder.AddAttribute(seq + 2, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(seq + 3, texte)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders a label with caption and value using seq to seq + 3; when marge is true, the
        /// ml-5 class adds left spacing between successive totals.
        /// </summary>
        private void AjouterLabelTotal(RenderTreeBuilder builder, int seq, string libelle, string valeur, bool marge)
        {
            builder.OpenElement(seq, "label");
            if (marge)
            {
                builder.AddAttribute(seq + 1, "class", "ml-5");
            }
            builder.AddContent(seq + 2, libelle);
            builder.AddContent(seq + 3, valeur);
            builder.CloseElement();
        }

        /// <summary>
        /// Adds one grid column using seq to seq + 7, so callers step by 8. Format and Type are set
        /// only when given; otherwise their sequence numbers are simply skipped, which keeps every
        /// other parameter at a fixed number.
        /// </summary>
        private void AjouterColonne(RenderTreeBuilder builder, int seq, string field, string header, string format, ColumnType? type, Syncfusion.Blazor.Grids.TextAlign textAlign, string width)
        {
            builder.OpenComponent<GridColumn>(seq);
            builder.AddComponentParameter(seq + 1, "Field", field);
            if (format != null)
            {
                builder.AddComponentParameter(seq + 2, "Format", format);
            }
            builder.AddComponentParameter(seq + 3, "HeaderText", header);
            builder.AddComponentParameter(seq + 4, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
            if (type != null)
            {
                builder.AddComponentParameter(seq + 5, "Type", type.Value);
            }
            builder.AddComponentParameter(seq + 6, "TextAlign", textAlign);
            builder.AddComponentParameter(seq + 7, "Width", width);
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds a masked dd/MM/yyyy date picker with two-way binding through Value, ValueChanged
        /// and ValueExpression, plus mask placeholders and a focus handler. It uses seq to seq +
        /// 17, which is why the two calls start at 150 and 180, with the label at 170 in between.
        /// </summary>
        private void AjouterDatePicker(RenderTreeBuilder builder, int seq, string id, string placeholder, Action<KeyboardEventArgs> keyPressed, DateTime valeur, Action<DateTime> valeurChangee, Expression<Func<DateTime>> expression, string jour, string mois, string annee, Action<SfDatePicker<DateTime>> reference)
        {
            builder.OpenComponent<SfDatePicker<DateTime>>(seq);
            builder.AddComponentParameter(seq + 1, "ID", id);
            builder.AddComponentParameter(seq + 2, "Placeholder", placeholder);
            builder.AddComponentParameter(seq + 3, "Width", "160px");
            builder.AddComponentParameter(seq + 4, "Format", "dd/MM/yyyy");
            builder.AddComponentParameter(seq + 5, "EnableMask", true);
            builder.AddComponentParameter(seq + 6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, keyPressed));
            builder.AddComponentParameter(seq + 7, "Value", valeur);
            builder.AddComponentParameter(seq + 8, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, valeurChangee));
            builder.AddComponentParameter(seq + 9, "ValueExpression", expression);
            builder.AddAttribute(seq + 10, "ChildContent", (RenderFragment)(builder2 =>
            {
                builder2.OpenComponent<DatePickerMaskPlaceholder>(seq + 11);
                builder2.AddComponentParameter(seq + 12, "Day", jour);
                builder2.AddComponentParameter(seq + 13, "Month", mois);
                builder2.AddComponentParameter(seq + 14, "Year", annee);
                builder2.CloseComponent();
                builder2.OpenComponent<DatePickerEvents<DateTime>>(seq + 15);
                builder2.AddComponentParameter(seq + 16, "Focus", EventCallback.Factory.Create<Syncfusion.Blazor.Calendars.FocusEventArgs>(this, (Syncfusion.Blazor.Calendars.FocusEventArgs args) => DateTimeFocusHandler(args, id)));
                builder2.CloseComponent();
            }));
            // The captured component is passed to the reference callback, which stores it in
            // dt_debut or dt_fin.
            builder.AddComponentReferenceCapture(seq + 17, value => reference((SfDatePicker<DateTime>)value));
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds the whole page by hand. Sequence numbers are constants grouped by area (menus
        /// from 20, title from 121, dates from 140, totals from 210, grid from 300, overlay from
        /// 510), so Blazor's diff can match each position between renders; a new element needs a
        /// number that no neighbouring helper block uses.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // A fixed French culture is used for the totals, so C2 prints euros with a decimal
            // comma, e.g. 1234.5 gives 1 234,50 €, whatever the server culture.
            var culture = new System.Globalization.CultureInfo("fr-FR");

            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(2, "Visualisation des ventes")));
            builder.CloseComponent();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", Classe.Divers.Constantes.m_padding_normal);
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "id", "rowElement");

            // menu mouvements de caisse
            if (m_type != "S")
            {
                // This menu has no items; it holds only a chip whose click opens the till
                // movements in a new tab.
                builder.OpenComponent<MudMenu>(20);
                AjouterMenu(builder, 21);
                builder.AddAttribute(25, "ActivatorContent", (RenderFragment)(builder2 =>
                {
                    builder2.OpenComponent<MudChip<string>>(26);
                    builder2.AddComponentParameter(27, "Variant", (Variant?)Variant.Filled);
                    builder2.AddComponentParameter(28, "Icon", IconeMvtsCaisse);
                    builder2.AddComponentParameter(29, "Color", (MudBlazor.Color?)MudBlazor.Color.Primary);
                    builder2.AddComponentParameter(30, "Class", "background-theme texte-color-theme");
                    builder2.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, VisuMvtCaisse));
                    builder2.AddAttribute(32, "ChildContent", (RenderFragment)(builder3 => builder3.AddContent(33, "Mvts de caisse")));
                    builder2.CloseComponent();
                }));
                builder.CloseComponent();
            }

            // menu éditions
            builder.OpenComponent<MudMenu>(40);
            AjouterMenu(builder, 41);
            builder.AddAttribute(45, "ActivatorContent", (RenderFragment)(builder2 =>
            {
                builder2.OpenComponent<MudChip<string>>(46);
                builder2.AddComponentParameter(47, "Icon", IconeEditions);
                builder2.AddComponentParameter(48, "Color", (MudBlazor.Color?)MudBlazor.Color.Primary);
                builder2.AddComponentParameter(49, "Class", "background-theme texte-color-theme");
                builder2.AddAttribute(50, "ChildContent", (RenderFragment)(builder3 => builder3.AddContent(51, "Editions")));
                builder2.CloseComponent();
            }));
            builder.AddAttribute(52, "ChildContent", (RenderFragment)(builder2 =>
            {
                AjouterMenuItem(builder2, 53, ExportVersExcel, "Exporter vers Excel");
                AjouterMenuItem(builder2, 57, ExportVersPDF, "Exporter vers Pdf");
            }));
            builder.CloseComponent();

            // menu outils
            if (m_type != "S")
            {
                builder.OpenComponent<MudMenu>(70);
                AjouterMenu(builder, 71);
                builder.AddAttribute(75, "ActivatorContent", (RenderFragment)(builder2 =>
                {
                    builder2.OpenComponent<MudChip<string>>(76);
                    builder2.AddComponentParameter(77, "Icon", IconeOutils);
                    builder2.AddComponentParameter(78, "Color", (MudBlazor.Color?)MudBlazor.Color.Primary);
                    builder2.AddComponentParameter(79, "Class", "background-theme texte-color-theme");
                    builder2.AddAttribute(80, "ChildContent", (RenderFragment)(builder3 => builder3.AddContent(81, "Outils")));
                    builder2.CloseComponent();
                }));
                builder.AddAttribute(82, "ChildContent", (RenderFragment)(builder2 =>
                {
                    AjouterMenuItem(builder2, 83, SelectionnerTout, "Sélectionner tout");
                    // The two editing entries appear only while m_modif_possible is true.
                    if (m_modif_possible)
                    {
                        AjouterMenuItem(builder2, 87, ChangerLignesSelSousCaisse, "Changer les lignes sélectionnées de caisse/sous caisse");
                        AjouterMenuItem(builder2, 91, ContrePasserLignes, "Contrepasser les lignes sélectionnées");
                    }
                    AjouterMenuItem(builder2, 95, VisuTout, "Tout voir");
                    AjouterMenuItem(builder2, 99, VisuCompteSoc, "Comptes société");
                    AjouterMenuItem(builder2, 103, VisuCredit, "Ventes à crédit");
                    AjouterMenuItem(builder2, 107, VisuVentesContrepassees, "Ventes contre-passées");
                    AjouterMenuItem(builder2, 111, LignesVentesNegatives, "Ventes avec ligne(s) négative(s)");
                    AjouterMenuItem(builder2, 115, RecapModeReglt, "Récap par mode de reglement");
                }));
                builder.CloseComponent();
            }

            builder.AddMarkupContent(120, "<div class=\"separator\"></div>");

            // titre
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "container-bralezo");
            builder.OpenComponent<MudGrid>(123);
            builder.AddComponentParameter(124, "Spacing", 0);
            builder.AddComponentParameter(125, "Class", "align-content-center");
            builder.AddAttribute(126, "ChildContent", (RenderFragment)(builder2 =>
            {
                builder2.OpenComponent<MudItem>(127);
                builder2.AddComponentParameter(128, "sm", 12);
                builder2.AddAttribute(129, "ChildContent", (RenderFragment)(builder3 =>
                {
                    builder3.OpenElement(130, "p");
                    builder3.AddAttribute(131, "class", "fw-bold");
                    builder3.AddContent(132, m_titre);
                    builder3.CloseElement();
                }));
                builder2.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(133, "<div class=\"separator\"></div>");

            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "container-bralezo");

            // saisie de la période
            if (m_affiche_dates)
            {
                builder.OpenElement(140, "div");
                builder.AddAttribute(141, "class", "row");
                builder.OpenElement(142, "div");
                builder.AddAttribute(143, "class", "col text-left");
                builder.AddMarkupContent(144, "<label>Période du</label>");
                // m_Debut is bound two ways: the picker shows it and ValueChanged writes it back,
                // while the captured component is kept in dt_debut.
                AjouterDatePicker(builder, 150, "date_deb", "Date de début", DateDebutKeyPressed, m_Debut, value => m_Debut = value, () => m_Debut, "day", "month", "year", value => dt_debut = value);
                builder.AddMarkupContent(170, "<label class=\"mx-2\">au</label>");
                AjouterDatePicker(builder, 180, "date_fin", "Date de fin", DateFinKeyPressed, m_Fin, value => m_Fin = value, () => m_Fin, "jour", "mois", "année", value => dt_fin = value);
                builder.OpenComponent<MudButton>(200);
                builder.AddComponentParameter(201, "Class", "btn-theme");
                builder.AddComponentParameter(202, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RecupererVentesPeriode));
                builder.AddAttribute(203, "ChildContent", (RenderFragment)(builder2 =>
                {
                    builder2.OpenComponent<MudIcon>(204);
                    builder2.AddComponentParameter(205, "Icon", IconeOk);
                    builder2.CloseComponent();
                    builder2.AddMarkupContent(206, "OK");
                }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }

            // totaux
            if (m_type != "S")
            {
                builder.OpenElement(210, "div");
                builder.AddAttribute(211, "class", "row");
                builder.OpenElement(212, "div");
                builder.AddAttribute(213, "class", "col text-left");
                // The percentage shown is the margin on HT sales, m_to_marque.
                AjouterLabelTotal(builder, 214, "CA HT : ", m_tot_ht.ToString("C2", culture), false);
                AjouterLabelTotal(builder, 218, "TTC : ", m_tot_ttc.ToString("C2", culture), true);
                AjouterLabelTotal(builder, 222, "TVA : ", m_tot_tva.ToString("C2", culture), true);
                AjouterLabelTotal(builder, 226, "Marge : ", m_tot_marge.ToString("C2", culture), true);
                AjouterLabelTotal(builder, 230, "%(Marge/CA HT) : ", m_to_marque.ToString("N2", culture), true);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(240, "div");
                builder.AddAttribute(241, "class", "row");
                builder.OpenElement(242, "div");
                builder.AddAttribute(243, "class", "col text-left");
                AjouterLabelTotal(builder, 244, "Ventes au comptant : ", m_tot_comptant.ToString("C2", culture), false);
                AjouterLabelTotal(builder, 248, "à Crédit : ", m_tot_credit.ToString("C2", culture), true);
                AjouterLabelTotal(builder, 252, "Compte société : ", m_tot_compte_soc.ToString("C2", culture), true);
                AjouterLabelTotal(builder, 256, "Nb transactions : ", m_tot_transactions.ToString("N0", culture), true);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            // grille des ventes
            builder.OpenElement(300, "div");
            builder.AddAttribute(301, "id", "gridContainer");
            builder.AddAttribute(302, "style", "display: flex; flex-direction: column;");
            builder.OpenComponent<SfGrid<LigneVente>>(303);
            builder.AddComponentParameter(304, "ID", "grid");
            // The grid shows the displayed list; the Outils filters only replace this reference
            // and call Refresh.
            builder.AddComponentParameter(305, "DataSource", m_lignes_ventes_affichees);
            builder.AddComponentParameter(306, "AllowSelection", true);
            builder.AddComponentParameter(307, "RowHeight", Classe.Divers.Constantes.m_hauteur_ligne_grid_sf);
            builder.AddComponentParameter(308, "Height", "100%");
            builder.AddComponentParameter(309, "Width", "100%");
            builder.AddComponentParameter(310, "AllowSorting", true);
            builder.AddComponentParameter(311, "AllowFiltering", true);
            builder.AddComponentParameter(312, "AllowResizing", true);
            // Paging is off, so SelectionnerTout's range and the exports cover every loaded line.
            builder.AddComponentParameter(313, "AllowPaging", false);
            builder.AddComponentParameter(314, "AllowExcelExport", true);
            builder.AddComponentParameter(315, "AllowPdfExport", true);
            builder.AddComponentParameter(316, "AllowReordering", true);
            builder.AddComponentParameter(317, "EnableHover", true);
            builder.AddComponentParameter(318, "GridLines", GridLine.Default);
            builder.AddAttribute(319, "ChildContent", (RenderFragment)(builder2 =>
            {
                builder2.OpenComponent<GridKeySettings>(320);
                builder2.AddComponentParameter(321, "MoveDownCell", "ArrowDown");
                builder2.CloseComponent();

                builder2.OpenComponent<GridFilterSettings>(322);
                builder2.AddComponentParameter(323, "Type", Syncfusion.Blazor.Grids.FilterType.Excel);
                builder2.CloseComponent();

                builder2.OpenComponent<GridEditSettings>(324);
                builder2.AddComponentParameter(325, "ShowConfirmDialog", false);
                builder2.AddComponentParameter(326, "AllowEditing", false);
                builder2.AddComponentParameter(327, "AllowDeleting", false);
                builder2.CloseComponent();

                builder2.OpenComponent<GridEvents<LigneVente>>(328);
                builder2.AddComponentParameter(329, "RowDataBound", EventCallback.Factory.Create<RowDataBoundEventArgs<LigneVente>>(this, RowBound));
                builder2.AddComponentParameter(330, "CellSelected", EventCallback.Factory.Create<CellSelectEventArgs<LigneVente>>(this, CellSelectHandler));
                builder2.CloseComponent();

                builder2.OpenComponent<GridSelectionSettings>(331);
                // Cells, not rows, are selected, several at a time; CellSelectHandler reads only
                // the first selected cell.
                builder2.AddComponentParameter(332, "Mode", Syncfusion.Blazor.Grids.SelectionMode.Cell);
                builder2.AddComponentParameter(333, "Type", Syncfusion.Blazor.Grids.SelectionType.Multiple);
                builder2.CloseComponent();

                // détail des règlements du ticket
                builder2.OpenComponent<GridTemplates>(334);
                // Each sale row's detail grid reuses m_lignes_reglements with a query on
                // Regl_ticket equal to that row's V_ticket; ticket 40 shows only payments whose
                // Regl_ticket is 40.
                builder2.AddAttribute(335, "DetailTemplate", (RenderFragment<object>)(context => builder3 =>
                {
                    LigneVente vente = context as LigneVente;
                    builder3.OpenComponent<SfGrid<LigneReglement>>(336);
                    builder3.AddComponentParameter(337, "AllowResizing", true);
                    builder3.AddComponentParameter(338, "DataSource", m_lignes_reglements);
                    builder3.AddComponentParameter(339, "Query", new Syncfusion.Blazor.Data.Query().Where("Regl_ticket", "equal", vente.V_ticket, false, false));
                    builder3.AddAttribute(340, "ChildContent", (RenderFragment)(builder4 =>
                    {
                        builder4.OpenComponent<GridColumns>(341);
                        builder4.AddAttribute(342, "ChildContent", (RenderFragment)(builder5 =>
                        {
                            AjouterColonne(builder5, 343, "Mr_libelle", "Règlement", null, null, Syncfusion.Blazor.Grids.TextAlign.Left, "150");
                            AjouterColonne(builder5, 351, "Regl_montant", "Montant", "N2", null, Syncfusion.Blazor.Grids.TextAlign.Right, "90");
                            AjouterColonne(builder5, 359, "Regl_rendu", "Rendu", "N2", null, Syncfusion.Blazor.Grids.TextAlign.Right, "90");
                            AjouterColonne(builder5, 367, "Donne", "Donné", "N2", null, Syncfusion.Blazor.Grids.TextAlign.Right, "90");
                        }));
                        builder4.CloseComponent();
                    }));
                    builder3.CloseComponent();
                }));
                builder2.CloseComponent();

                // colonnes des ventes
                builder2.OpenComponent<GridColumns>(380);
                builder2.AddAttribute(381, "ChildContent", (RenderFragment)(builder3 =>
                {
                    // As in ChargerPage, settings that are not loaded count as a till setting
                    // other than "N".
                    if (m_affiche_dates && (Classe.Divers.Parametrage.m_parametrage == null || Classe.Divers.Parametrage.m_parametrage.Param_caisse != "N"))
                    {
                        AjouterColonne(builder3, 382, "V_caisse", "Caisse", null, null, Syncfusion.Blazor.Grids.TextAlign.Center, "120");
                    }
                    AjouterColonne(builder3, 390, "V_date", "Date", "dd/MM/yy HH:mm:ss", null, Syncfusion.Blazor.Grids.TextAlign.Left, "170");
                    AjouterColonne(builder3, 398, "V_libelle", "Article", null, null, Syncfusion.Blazor.Grids.TextAlign.Left, "310");
                    AjouterColonne(builder3, 406, "V_divers", "", null, null, Syncfusion.Blazor.Grids.TextAlign.Left, "210");
                    AjouterColonne(builder3, 414, "V_qte", "Qté", "N2", ColumnType.Decimal, Syncfusion.Blazor.Grids.TextAlign.Right, "90");
                    AjouterColonne(builder3, 422, "V_ttc", "TTC", "N2", ColumnType.Decimal, Syncfusion.Blazor.Grids.TextAlign.Right, "90");
                    if (m_type != "S")
                    {
                        // Total, discount and first-payment columns exist only in the till view;
                        // for credit lines, Mr_libelle shows Crédit because RowBound writes it.
                        AjouterColonne(builder3, 430, "Total_trans", "Total", "N2", ColumnType.Decimal, Syncfusion.Blazor.Grids.TextAlign.Right, "90");
                        AjouterColonne(builder3, 438, "V_remise", "Remise", "N2", ColumnType.Decimal, Syncfusion.Blazor.Grids.TextAlign.Right, "80");
                        AjouterColonne(builder3, 446, "Mr_libelle", "Reglt1", null, null, Syncfusion.Blazor.Grids.TextAlign.Left, "120");
                    }
                    AjouterColonne(builder3, 454, "Fam_libelle", "Famille", null, null, Syncfusion.Blazor.Grids.TextAlign.Left, "170");
                    AjouterColonne(builder3, 462, "V_sous_caisse", "Sc", null, null, Syncfusion.Blazor.Grids.TextAlign.Center, "40");
                    AjouterColonne(builder3, 470, "V_poste", "P", null, null, Syncfusion.Blazor.Grids.TextAlign.Center, "40");
                    AjouterColonne(builder3, 478, "Util_login", "Ag", null, null, Syncfusion.Blazor.Grids.TextAlign.Center, "60");
                    if (m_type == "S")
                    {
                        // The company-account view adds the family's imputation account column
                        // instead.
                        AjouterColonne(builder3, 486, "Fam_poste_charge", "Imputation", null, null, Syncfusion.Blazor.Grids.TextAlign.Center, "140");
                    }
                }));
                builder2.CloseComponent();
            }));
            // Captures the grid instance into m_grid_ecritures after render; every grid call in
            // the page depends on it.
            builder.AddComponentReferenceCapture(500, value => m_grid_ecritures = (SfGrid<LigneVente>)value);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // indicateur de chargement
            if (m_isLoading)
            {
                // Full-screen semi-transparent layer at z-index 1000 with a spinner, covering the
                // page while m_isLoading is true.
                builder.OpenElement(510, "div");
                builder.AddAttribute(511, "style", "position: fixed; top: 0; left: 0; width: 100%; height: 100%; background-color: rgba(0, 0, 0, 0.5); display: flex; justify-content: center; align-items: center; z-index: 1000;");
                builder.OpenComponent<MudProgressCircular>(512);
                builder.AddComponentParameter(513, "Color", MudBlazor.Color.Secondary);
                builder.AddComponentParameter(514, "Indeterminate", true);
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.AddMarkupContent(520, StylePage);
        }

        #endregion

    }
}
