/*
 * Shows the till control for one caisse, optionally narrowed to a sub-caisse, both read from the
 * "caisse" and "sous-caisse" query string values. On initialization ChargerPage turns those
 * numbers into Caisse and Sous_Caisse. Unless the global parametrage has Param_caisse set to "N",
 * it then calls RecupererMvtsCaisse, which fills the lists behind the Syncfusion grids (fuel
 * indexes, fuel sales, control lines, payment modes, family sales) and appends cumulative rows.
 * The m_titre built during that load names the Excel and PDF exports and heads the iTextSharp
 * report. Keys are registered through JS interop after the first render, and FermerPage, run on
 * navigation or disposal, cancels the latest query timeout and unregisters them, while
 * ModifierDateCaisse updates the caisse end date in a transaction after several date checks.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Text.Json;
using ClosedXML.Excel;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Grids;
using BraleZo.Siteweb.Classe.Caisses;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Classe.Statistiques;
using BraleZo.Siteweb.Components.Dialog.Divers;
using BraleZo.Siteweb.Components.Layout;
using BraleZo.Siteweb.Components.Pages.Caisses;
using BraleZo.Siteweb.Helper;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;

namespace BraleZo.Siteweb.Components.Pages.Caisses
{

    [Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE")]
    public partial class PageVisuControleCaisse : ComponentBase, IDisposable
    {
        /// <summary>
        /// Caisse number. When the query string has a "caisse" value, ChargerPage overwrites it,
        /// and RecupererMvtsCaisse then uses it for every lookup and in the title.
        /// </summary>
        [Parameter]
        public int m_num_caisse { get; set; }

        /// <summary>
        /// Sub-caisse number. Zero or less shows the whole caisse; a positive value narrows each
        /// query and adds the surplus or shortage line. It is overwritten from the "sous-caisse"
        /// query value when present.
        /// </summary>
        [Parameter]
        public int m_sous_caisse { get; set; }

        /// <summary>
        /// Loaded by ChargerPage from the caisse number. Its Cais_fin supplies the control end date
        /// and the title date, so it must be set before RecupererMvtsCaisse runs.
        /// </summary>
        private Classe.Caisses.Caisse Caisse { get; set; }
        /// <summary>
        /// Loaded only when m_sous_caisse is positive. It supplies the label, print number and
        /// difference used in the title and in the last control line.
        /// </summary>
        private Sous_caisse Sous_Caisse { get; set; }

        private SfGrid<Indice_carburant> m_grid_indices_carbu { get; set; }
        private SfGrid<LigneControleCaisse> m_grid_mvts { get; set; }
        private SfGrid<LigneRecapModeRegl> m_grid_mode_regl { get; set; }
        private SfGrid<StatsVentesPeriodeFamille> m_grid_ventes_carbu { get; set; }
        private SfGrid<StatsVentesPeriodeFamille> m_grid_ventes_fam { get; set; }

        /// <summary>
        /// Rebuilt by RecupererMvtsCaisse. It also serves as the file name of the Excel and PDF
        /// exports and as the heading of the generated iTextSharp report.
        /// </summary>
        private string m_titre = "Controle de caisse";
        private string m_date = "édité le";
        private DateTime m_Debut = DateTime.Today;
        private DateTime m_Fin = DateTime.Today;
        /// <summary>
        /// Fuel index rows, filled only for companies of type "station", with a "CUMUL" row
        /// appended last.
        /// </summary>
        private List<Indice_carburant> m_lignes_indices_carbu = new List<Indice_carburant>();
        /// <summary>
        /// Control lines shown in m_grid_mvts, which is also the grid exported to Excel and PDF and
        /// toggled by Detail.
        /// </summary>
        private List<LigneControleCaisse> m_lignes_mvts = new List<LigneControleCaisse>();
        private List<LigneRecapModeRegl> m_lignes_mode_regl = new List<LigneRecapModeRegl>();
        private List<StatsVentesPeriodeFamille> m_lignes_ventes_carbu = new List<StatsVentesPeriodeFamille>();
        /// <summary>
        /// Boutique family sales. For stations the fuel family is removed, and a "CUMUL BOUTIQUE"
        /// row is always appended after the ratios are set.
        /// </summary>
        private List<StatsVentesPeriodeFamille> m_lignes_ventes_fam = new List<StatsVentesPeriodeFamille>();
        /// <summary>
        /// Basket figures copied from ControleCaisse after RecupererInfosPaniers;
        /// RecupererMvtsCaisse is what refreshes them.
        /// </summary>
        private decimal m_remise = 0;
        private int m_trans_bout = 0;
        private int m_trans_carb = 0;
        private decimal m_pan_bout = 0;
        private decimal m_pan_carb = 0;
        private decimal m_indice_vente = 0;
        private int m_nb_ech_cheq = 0;
        public Syncfusion.Blazor.Calendars.SfDatePicker<DateTime> dt_debut;
        public Syncfusion.Blazor.Calendars.SfDatePicker<DateTime> dt_fin;

        bool m_cacher_colonnes = true;
        /// <summary>
        /// Set to true when the parametrage asks for a date range instead of loading the caisse
        /// directly.
        /// </summary>
        private bool m_affiche_dates;
        private bool visu_seulement = true;//la page permet de modifier des saisie entrée ou non reste à true tant que c'est pas le cas
        private bool m_showCloseIcon = false;
        private bool m_flag_select_cell = false;
        /// <summary>
        /// Holds the timeout source of the most recent query. Each query replaces it, and
        /// FermerPage cancels and disposes whatever is stored at that moment.
        /// </summary>
        private CancellationTokenSource m_cancellationToken;
        /// <summary>
        /// Setting this property calls StateHasChanged, so the loading indicator redraws at each
        /// start and end of a load.
        /// </summary>
        private bool m_isLoading
        {
            get => m_isloading;
            set
            {
                m_isloading = value;
                StateHasChanged(); // Met à jour l'interface lorsque l'état change
            }
        }
        private bool m_isloading = false;
        private bool m_detail = false;
        private bool m_selection_en_cours = false;
        /// <summary>
        /// Reference handed to the JavaScript key handler so it can call OnKeyDown. It is created
        /// in InitKeyboardEvents and disposed in DisableKeyboardEvents.
        /// </summary>
        private DotNetObjectReference<PageVisuControleCaisse> m_dotNetHelper;
        private readonly object _lock = new();
        /// <summary>
        /// Last key reported by JavaScript through OnKeyDown.
        /// </summary>
        public string pressedKey { get; set; }
        private bool isSelecting = false;

        /// <summary>
        /// Subscribes to LocationChanged before the load starts, so leaving the page runs
        /// FermerPage. ChargerPage returns void and is not awaited, so initialization ends while
        /// data may still be loading.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                NavigationManager.LocationChanged += OnLocationChanged;
                ChargerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
        }

        /// <summary>
        /// Key registration waits for the first render because JS interop calls cannot be made
        /// while the component is being prerendered. Later renders return at once.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (!firstRender)
                    return;
                await InitKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
        }

        /// <summary>
        /// Navigation away from this page tears it down through FermerPage.
        /// </summary>
        private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
        }

        /// <summary>
        /// Shares FermerPage with OnLocationChanged, so cleanup can run twice. On the second pass
        /// the token source is already null, and removing a handler that is no longer subscribed
        /// has no effect.
        /// </summary>
        public async void Dispose()
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
        }

        /// <summary>
        /// Unsubscribes first so no further navigation event reaches a closed page. It then cancels
        /// the pending query timeout and finally unregisters the JS keyboard handlers.
        /// </summary>
        private async void FermerPage()
        {
            try
            {
                NavigationManager.LocationChanged -= OnLocationChanged;
                if (m_cancellationToken != null)
                {
                    try
                    {
                        // Cancels only if no cancellation has happened yet. An
                        // ObjectDisposedException from an already disposed source is ignored so
                        // the cleanup goes on.
                        if (!m_cancellationToken.IsCancellationRequested && !m_cancellationToken.Token.IsCancellationRequested)
                            m_cancellationToken.Cancel();
                    }
                    catch (ObjectDisposedException) { }
                    // Nulling the field after disposal lets a later call skip this whole block.
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }
                await DisableKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
        }
        /// <summary>
        /// Query-string values take precedence over the component parameters. The caisse is parsed
        /// before the sub-caisse because the sub-caisse lookup needs m_num_caisse. A non-numeric
        /// value makes Convert.ToInt32 throw, which reaches the catch and shows the error dialog.
        /// </summary>
        private async void ChargerPage()
        {
            m_isLoading = true;
            try
            {
                // Only the query part of the current address is used; for example
                // "?caisse=12&sous-caisse=3" gives caisse 12 and sub-caisse 3.
                var query = NavigationManager.ToAbsoluteUri(NavigationManager.Uri).Query;

                // Parser la chaîne de requête pour extraire le paramètre `caisse`
                var caisse = QueryHelpers.ParseQuery(query).TryGetValue("caisse", out var value) ? value.ToString() : null;
                if (!string.IsNullOrEmpty(caisse))
                {
                    m_num_caisse = Convert.ToInt32(caisse);
                    // RecupererCaisseId turns the number into the Caisse object whose end date
                    // feeds the control and the title.
                    Caisse = await Classe.Caisses.Caisse.RecupererCaisseId(m_num_caisse, DataService, DialogService);
                }

                var sous_caisse = QueryHelpers.ParseQuery(query).TryGetValue("sous-caisse", out var sous_c) ? sous_c.ToString() : null;
                if (!string.IsNullOrEmpty(sous_caisse))
                {
                    m_sous_caisse = Convert.ToInt32(sous_caisse);
                    // A sub-caisse of 0 is read but not looked up, leaving Sous_Caisse unset and
                    // the page in whole-caisse mode.
                    if (m_sous_caisse > 0)
                        Sous_Caisse = await Classe.Caisses.Sous_caisse.RecupererSousCaissesCaisse(m_num_caisse, m_sous_caisse, DataService, DialogService);
                }

                // With no parametrage loaded, or any Param_caisse other than "N", the caisse is
                // loaded at once; "N" switches to entering a date range instead.
                if ((Parametrage.m_parametrage == null || Parametrage.m_parametrage.Param_caisse != "N"))
                {
                    await RecupererMvtsCaisse();
                }
                else
                {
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                m_isLoading = false;
            }
        }

        /// <summary>
        /// Empties every grid list and refreshes the movements grid. It re-registers the keyboard
        /// events in finally even when the reset fails, which creates a new DotNetObjectReference
        /// each time.
        /// </summary>
        private async Task Raz()
        {
            try
            {
                m_lignes_ventes_fam.Clear();
                m_lignes_indices_carbu.Clear();
                m_lignes_mode_regl.Clear();
                m_lignes_ventes_carbu.Clear();
                m_lignes_mvts.Clear();
                await m_grid_mvts.Refresh();
                await CalculerSoldes();
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur ", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                await InitKeyboardEvents();
            }
        }
        /// <summary>
        /// Loads every block of the page in a fixed order: title, payment modes, reset of the
        /// ControleCaisse, station-only fuel data, control lines, payment-mode recap, basket
        /// figures and family sales. An exception stops the remaining steps and shows the error
        /// dialog, and the finally block still clears the loading flag and redraws with whatever
        /// was loaded.
        /// </summary>
        private async Task RecupererMvtsCaisse()
        {
            m_isLoading = true;
            try
            {
                //recupere le titre de l'en tete qui sera utilisr si on donne le pdf
                if (m_sous_caisse <= 0)
                    m_titre = "Caisse " + m_num_caisse.ToString() + " du " + Caisse.Cais_fin.ToShortDateString();
                else
                    m_titre = "Caisse " + m_num_caisse.ToString() + " du " + Caisse.Cais_fin.ToShortDateString() + " - Sous-caisse n° " + m_sous_caisse.ToString() + " de " + Sous_Caisse.Sc_libelle + " - Situation n° " + Sous_Caisse.Sc_num_impression.ToString();

                // Reset first, so a failure before the control query leaves an empty movements
                // list rather than rows from an earlier load.
                m_lignes_mvts = new List<LigneControleCaisse>();
                // Called before the control rows are requested; its result is not kept in this
                // page.
                await ModeReglement.RecupererListeModeReglementStatic(false, DataService, DialogService);

                // The control is bound to the caisse number and its end date Cais_fin. The
                // sub-caisse is set only when positive, and Raz runs before any data is requested
                // from this object.
                ControleCaisse controle = new() { caisse = m_num_caisse, date_fin = Caisse.Cais_fin };
                if (m_sous_caisse > 0)
                    controle.sous_caisse = m_sous_caisse;
                await controle.Raz(DataService, DialogService);

                // Fuel blocks are loaded only for companies whose Soc_type_societe is "station".
                if (Societe.Societe_en_cours.Soc_type_societe == "station")
                {
                    m_lignes_indices_carbu = await Indice_carburant.RecupererIndicesCaisse(m_num_caisse, m_sous_caisse, DataService, DialogService);
                    Indice_carburant ic = new();
                    // The cumulative row puts the summed Débit into Ic_index2. Sum over nullable
                    // values skips nulls and returns 0 for an empty list, so Value has a value to
                    // read.
                    ic.Ic_index2 = m_lignes_indices_carbu.Sum(x => x.Débit).Value;
                    // A zero total of tank returns is stored as null. For example, returns of 0
                    // and 0 leave the CUMUL cell blank, while 5 and 0 give 5.
                    ic.Remise_en_cuve = m_lignes_indices_carbu.Sum(x => x.Remise_en_cuve) == 0 ? null : m_lignes_indices_carbu.Sum(x => x.Remise_en_cuve);
                    ic.Montant = m_lignes_indices_carbu.Sum(x => x.Montant);
                    ic.Icsc_volume_saisi = m_lignes_indices_carbu.Sum(x => x.Icsc_volume_saisi);
                    ic.Art_libelle = "CUMUL";
                    m_lignes_indices_carbu.Add(ic);

                    // Each long query gets its own source, which cancels after
                    // Constantes.m_timeOut_requete seconds.
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                    m_lignes_ventes_carbu = await StatsVentesPeriodeFamille.RecupererStatsVentesCarbuCaisseSouscaisse(m_num_caisse, m_sous_caisse, DataService, DialogService, m_cancellationToken.Token);
                    // Totals row for fuel sales; only VentesTTC and Crédit are summed into it.
                    StatsVentesPeriodeFamille l_total = new StatsVentesPeriodeFamille()
                    {
                        Libelle = "CUMUL CARBURANTS",
                        VentesTTC = m_lignes_ventes_carbu.Sum(x => x.VentesTTC),
                        Crédit = m_lignes_ventes_carbu.Sum(x => x.Crédit),
                    };
                    m_lignes_ventes_carbu.Add(l_total);

                }
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                // Control lines are fetched under a fresh timeout source, which replaces the one
                // used for fuel sales.
                m_lignes_mvts = await controle.RecupererControleCaisse(DataService, DialogService, m_cancellationToken.Token);
                // For a sub-caisse, the cash difference is appended as the last control line.
                if (m_sous_caisse > 0)
                {
                    LigneControleCaisse lcc = new LigneControleCaisse();
                    // Only a strictly positive difference takes the surplus label; zero or a
                    // negative value takes the shortage label. "C2" keeps the sign, so -12.5 shows
                    // as a negative currency amount of 12.50 in the current culture.
                    if (Sous_Caisse.Sc_difference > 0)
                    {
                        lcc.Libelle = "Trop d'argent : ";
                        lcc.Montant = Sous_Caisse.Sc_difference.ToString("C2");
                    }
                    else
                    {
                        lcc.Libelle = "Manque d'argent : ";
                        lcc.Montant = Sous_Caisse.Sc_difference.ToString("C2");
                    }
                    m_lignes_mvts.Add(lcc);
                }

                // With no lines, a message is shown instead of computing balances, and the
                // remaining blocks are still loaded.
                if (m_lignes_mvts == null || m_lignes_mvts.Count == 0)
                {
                    await MessageService.AfficherMessage("Aucune ventes trouvée", "Pas de mouvements de caisse trouvées sur cette période");
                }
                else
                {
                    await CalculerSoldes();
                }
                // The payment-mode recap is requested with the caisse and sub-caisse numbers and
                // without a timeout token.
                m_lignes_mode_regl = await LigneRecapModeRegl.RecupererRecapModeReglementCaisse(m_num_caisse, m_sous_caisse, DataService, DialogService);

                // Basket figures are computed by the ControleCaisse object, then copied into the
                // page fields shown in the markup.
                await controle.RecupererInfosPaniers(DataService, DialogService);
                m_remise = controle.m_remise;
                m_trans_bout = controle.m_trans_bout;
                m_trans_carb = controle.m_trans_carb;
                m_pan_bout = controle.m_pan_bout;
                m_pan_carb = controle.m_pan_carb;
                m_indice_vente = controle.m_indice_vente;
                m_nb_ech_cheq = controle.nb_ech_cheq;

                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                // Family sales by VAT use a third timeout source, which is the one left in
                // m_cancellationToken after a full load.
                m_lignes_ventes_fam = await StatsVentesPeriodeFamille.RecupererStatsVentesFamillesTvaCaisseSouscaisse(m_num_caisse, m_sous_caisse, DataService, DialogService, m_cancellationToken.Token);
                // For stations, the first family whose label contains "carburant" in any letter
                // case is removed, because fuel sales already have their own grid. With no such
                // family, Remove receives null and leaves the list unchanged.
                if (Societe.Societe_en_cours.Soc_type_societe == "station")
                    m_lignes_ventes_fam.Remove(m_lignes_ventes_fam.Where(x => x.Libelle.ToLower().Contains("carburant")).FirstOrDefault());

                // pour le calcul des ratios
                decimal total = m_lignes_ventes_fam.Sum(x => x.VentesTTC);
                // The total is taken after that removal, so ratios are shares of boutique sales
                // only. For example, a family at 250 out of 1000 gets 25.00, rounded to two
                // decimals with halves away from zero, and a zero total gives 0 for each family.
                foreach (StatsVentesPeriodeFamille stats in m_lignes_ventes_fam)
                {
                    stats.Ratio = total == 0 ? 0 : Math.Round(stats.VentesTTC * 100 / total, 2, MidpointRounding.AwayFromZero);
                }

                // The totals row is added after the ratio loop, so it gets no ratio of its own.
                StatsVentesPeriodeFamille l_total_fam = new StatsVentesPeriodeFamille()
                {
                    Libelle = "CUMUL BOUTIQUE",
                    VentesTTC = total,
                    VentesHT = m_lignes_ventes_fam.Sum(x => x.VentesHT),
                    Crédit = m_lignes_ventes_fam.Sum(x => x.Crédit),
                };
                m_lignes_ventes_fam.Add(l_total_fam);

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des mouvements de caisse", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                m_isLoading = false;
                StateHasChanged();
            }
        }

        private async Task RecupererMvtsPeriode()
        {
            m_isLoading = true;
            try
            {
                
            }
            finally
            {
                m_isLoading = false;
                StateHasChanged();
            }
        }

        private async Task CalculerSoldes()
        {
            try
            {
                
            }
            finally
            {
                StateHasChanged();
            }
        }

        /// <summary>
        /// Asks the JavaScript function adjustGridContainerHeight to resize the grid container,
        /// then redraws.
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
        }
        /// <summary>
        /// Toggles between expanding and collapsing every detail row of the movements grid.
        /// m_detail records which state was applied last and stays unchanged if the grid call
        /// throws.
        /// </summary>
        private async Task Detail()
        {
            try
            {
                if (!m_detail)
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                StateHasChanged();
            }
        }

        private async Task VersementsBanque()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "Versement banque");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                StateHasChanged();
            }
        }

        private async Task ReportCaisseSuivante()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "Reports caisse");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                StateHasChanged();
            }
        }

        private async Task EntréeSortieDebCred()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "Entrée sortie deb cred");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                StateHasChanged();
            }
        }

        private async Task ApportPrelGerant()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "Apport prel gerant");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                StateHasChanged();
            }
        }

        private async Task RembCheqImpaye()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "Remoubrsmeent cheque impayé");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                StateHasChanged();
            }
        }

        private async Task AvancePayeSalEsp()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "Avance salarié especes");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                StateHasChanged();
            }
        }

        private async Task PortefeuilleCheques()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "Portefeuille chèques");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                StateHasChanged();
            }
        }

        private async Task VentesCredit()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "Ventes a credit");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                StateHasChanged();
            }
        }

        private async Task ReglementFournisseurs()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "Règlements fournisseurs");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                StateHasChanged();
            }
        }

        /// <summary>
        /// Opens the movements page in another tab through the JavaScript function OuvrirOnglet.
        /// The whole Caisse is serialized as JSON and escaped into the "caisse" query value, and
        /// nothing happens when no caisse number is set.
        /// </summary>
        private async Task MvtsCaisse()
        {
            try
            {
                if (m_num_caisse > 0)
                {
                    // Sérialisation de l'objet en JSON
                    var jsonString = JsonSerializer.Serialize(Caisse);

                    // Encodage pour inclure dans une URL
                    var encodedData = Uri.EscapeDataString(jsonString);

                    // Préparer l'URL avec les données dans la Query String
                    var url = $"/mvtcaisse?caisse={encodedData}";
                    await JSRuntime.InvokeVoidAsync("OuvrirOnglet", url);
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                StateHasChanged();
            }
        }

        private async Task ChequesPortefeuilleAVerser()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "ChequesPortefeuilleAVerser");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                StateHasChanged();
            }
        }

        private async Task ReglementsCartesStation()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "ReglementsCartesStation");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                StateHasChanged();
            }
        }

        private async Task VentesContrepPassees()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "VentesContrepPassees");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                StateHasChanged();
            }
        }

        private async Task ControleSequencesVentes()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "ControleSequencesVentes");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                StateHasChanged();
            }
        }

        private async Task RecalcuQteCarbu()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "RecalcuQteCarbu");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                StateHasChanged();
            }
        }

        private async Task DiffSousCaisses()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "DiffSousCaisses");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                StateHasChanged();
            }
        }

        private async Task ListeComptesSoc()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "ListeComptesSoc");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                StateHasChanged();
            }
        }

        private async Task RechercheSequence()
        {
            try
            {
                await MessageService.AfficherMessage("Fonction a faire...", "RechercheSequence");

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
            finally
            {
                StateHasChanged();
            }
        }

        /// <summary>
        /// Changes the caisse end date through a dialog. It is refused while visu_seulement is true
        /// or once Cais_date_cloture is set.
        /// </summary>
        private async Task ModifierDateCaisse()
        {
            try
            {
                if (visu_seulement || (Caisse.Cais_date_cloture != null))
                {
                    await MessageService.AfficherMessage("Modification impossible...", "Caisse cloturée modification impossible...");
                    return;
                }

                var parameters = new DialogParameters();
                parameters.Add("m_date", Caisse.Cais_fin);
                var dialog = await DialogService.ShowAsync<DialogSelectionDateHeure>("Changement de date de la caisse", parameters, new DialogOptions()
                {
                    BackdropClick = false,
                    CloseButton = true,
                });
                // A cancelled or closed dialog yields no DateTime, and the method ends without any
                // change.
                var result = await dialog.GetReturnValueAsync<DateTime?>(); // Attendre la valeur retournée

                // Three checks run in order. The date may not pass the start of tomorrow: if today
                // is the 10th, the 11th at 00:00 passes but the 11th at 08:00 is refused. A
                // station may not use 00:00 as time, and the date must be later than the latest
                // end date of any caisse with a lower id.
                if (result is DateTime date)
                {
                    //verifie si la date ne depasse pas la date du jour
                    if (date > DateTime.Today.AddDays(1))
                    {
                        await MessageService.AfficherMessage("Modification impossible...", "La date de fin de la caisse ne doit pas dépasser la date du jour !");
                        return;
                    }
                    //verifie si l"heure n'est pas à 00:00 dans le cas d'une station car risque de probleme d'attrapage de prix
                    if ((Societe.Societe_en_cours != null) && (Societe.Societe_en_cours.Soc_type_societe == "station"))
                    {
                        // The full time of day is compared, so 00:00:00 is refused while 00:01 is
                        // accepted.
                        if (date.TimeOfDay == new TimeSpan(0, 0, 0))
                        {
                            await MessageService.AfficherMessage("Modification impossible...", "Vous ne devez pas mettre 00:00 comme heure car risque de probleme sur le prix des carburants !");
                            return;
                        }
                    }

                    //verifie si la date selectionne est supérieur à la caisse précédente
                    string l_requete = " select max(cais_fin) as date from caisse where cais_id<@caisse";
                    // MAX over no rows gives a single null, so when no earlier caisse exists the
                    // check below is skipped.
                    var l_select = await DataService.QueryAsync<DateTime?>(l_requete, new { caisse = m_num_caisse });
                    var date_caisse_prec = l_select.FirstOrDefault();
                    if (date_caisse_prec != null)
                    {
                        DateTime l_date_max = l_select.First().Value;
                        // Equality is refused too; the new end must be strictly after the previous
                        // caisse's end.
                        if (l_date_max >= date)
                        {
                            await MessageService.AfficherMessage("Modification impossible...", "La date de caisse doit être supérieure à : " + l_date_max.ToShortDateString() + " " + l_date_max.ToShortTimeString() + " !");
                            return;
                        }
                    }


                    try
                    {
                        // The update runs under its own timeout and inside a transaction passed to
                        // ExecuteAsync through m_currentTransaction. Any failure rolls it back
                        // before the error dialog appears.
                        m_cancellationToken = new CancellationTokenSource();
                        m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                        await DataService.BeginTransactionAsync();
                        var updateQuery = "UPDATE caisse set cais_fin=@fin  WHERE cais_id = @ID";
                        await DataService.ExecuteAsync(updateQuery, m_cancellationToken.Token, new { fin = date, ID = m_num_caisse }, DataService.m_currentTransaction);
                        // The commit comes before the success box, so the message appears only
                        // once the change is stored.
                        DataService.CommitTransaction();

                        await DialogService.ShowMessageBox("Succès", "Les modifications ont été enregistrées avec succès.");
                    }
                    catch (Exception ex)
                    {
                        DataService.RollbackTransaction();
                        await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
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
                List<EcritureData> l_ecr = null;
                string nom_fichier="";
                // Vérification des données
                if (tab.m_Ecritures_Comptable == null || tab.m_Ecritures_Comptable.Count <= 0)
                {
                    Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = "mud-snackbar-location-top-center"; // Position en haut au centre
                    return;
                }
                else
                {
                    l_ecr = tab.m_Ecritures_Comptable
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

                    // Export vers CSV
                    nom_fichier = $"{tab.m_poste_plan_comptable}_{tab.m_nom_compte}_{DateTime.Now:dd-MM-yyyy_HH-mm-ss}.csv";
                }
                // Dictionnaire pour renommer les colonnes
                var columnMappings = new Dictionary<string, ColonneExcel>
                {
                    { "Date", new ColonneExcel { Entete = "Date" } },
                    { "JO", new ColonneExcel { Entete = "JO." } },
                    { "Libelle", new ColonneExcel { Entete = "Libellé" } },
                    { "Reference", new ColonneExcel { Entete = "Référence" } },
                    { "Debit", new ColonneExcel { Entete = "Débit" } },
                    { "Credit", new ColonneExcel { Entete = "Crédit" } },
                    { "Lettrage", new ColonneExcel { Entete = "Lettrage" } },
                };

                var result = await CSVService.ExportToCsvAsync(l_ecr, nom_fichier, columnMappings);

                if (result == null) return;

                var listeFichiers = new List<(byte[] Contenu, string NomFichier, string MimeType)>
                {
                    (System.Text.Encoding.UTF8.GetBytes(result), nom_fichier, "text/csv")
                };
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
        }

        /// <summary>
        /// Exports only the grid's current page, with detail rows expanded in the workbook, under
        /// m_titre plus ".xlsx".
        /// </summary>
        private async Task ExportVersExcel()
        {
            try
            {
                ExcelExportProperties exportProperties = new ExcelExportProperties();
                exportProperties.FileName = m_titre + ".xlsx";
                exportProperties.ExportType = ExportType.CurrentPage;
                exportProperties.ExcelDetailRowMode = ExcelDetailRowMode.Expand;

                await m_grid_mvts.ExportToExcelAsync(exportProperties);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
        }

        /// <summary>
        /// Builds a one-line header with m_titre in black 14-point text, offset 60 from the left,
        /// and repeats it on every page of a landscape PDF.
        /// </summary>
        private async Task ExportVersPDF()
        {
            try
            {
                List<PdfHeaderFooterContent> Header = new List<PdfHeaderFooterContent>()
                {
                    new PdfHeaderFooterContent() {
                        Type = ContentType.Text,
                        Value = this.m_titre,
                        Position = new Syncfusion.Blazor.Grids.PdfPosition() { X = 60, Y = 0 },
                        Style = new PdfContentStyle() { TextBrushColor = "#000000", FontSize = 14 },
                    }
                };
                // Create instance for PdfExport properties
                PdfExportProperties PDFExportProperties = new PdfExportProperties();
                PDFExportProperties.PageOrientation = PageOrientation.Landscape;
                PDFExportProperties.FileName = this.m_titre + ".pdf";
                PDFExportProperties.Header = new PdfHeader
                {
                    FromTop = 0,
                    Height = 30,
                    Contents = Header
                };
                PDFExportProperties.IsRepeatHeader = true;
                // Lets columns that do not fit the page width continue on further pages instead of
                // being squeezed.
                PDFExportProperties.AllowHorizontalOverflow = true;

                await m_grid_mvts.ExportToPdfAsync(PDFExportProperties);// PASS THE PDFEXPORTPROPERTIES AS AN ARGUMENT
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
        }

        /// <summary>
        /// Builds an A4 report of accounting entries with iTextSharp, sends it to the browser
        /// through the download service and returns its bytes, or null after showing an error.
        /// Columns follow m_dico_pdf: each key is a property name of EcritureComptable read by
        /// reflection, and each value is its heading.
        /// </summary>
        public async Task<byte[]> GenerateTableau_PDFAsync(string nom_fichier, List<EcritureComptable> donnees)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    // Margins are 10 on the left and right and 20 at the top and bottom, in
                    // points.
                    var document = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4, 10, 10, 20, 20);
                    var writer = iTextSharp.text.pdf.PdfWriter.GetInstance(document, ms);

                    // Set before Open so the page event is already in place for the first page.
                    writer.PageEvent = new PdfEventHelper();
                    document.Open();

                    iTextSharp.text.Phrase phrase = new iTextSharp.text.Phrase();
                    string titre = m_titre;
                    phrase.Add(new iTextSharp.text.Chunk(titre, PDFService.m_font_bold));
                    phrase.Add(new iTextSharp.text.Chunk(Environment.NewLine));
                    Societe m_Societe = Societe.Societe_en_cours;
                    if (m_Societe != null)
                        phrase.Add(new iTextSharp.text.Chunk(m_Societe.Soc_Nom_Courant + " ( " + m_Societe.Soc_raison_sociale + " ) ", PDFService.m_font_bold));
                    phrase.Add(new iTextSharp.text.Chunk(Environment.NewLine));

                    // Table d'en-tête (optionnel)
                    var headerTable = new iTextSharp.text.pdf.PdfPTable(3)
                    {
                        SpacingAfter = 10,
                        TotalWidth = document.PageSize.Width - document.LeftMargin - document.RightMargin
                    };
                    // The three relative widths do not affect the single cell below, which spans
                    // all three columns and centers the title and company name.
                    headerTable.SetWidths(new float[] { 70, 15, 15 });

                    var cell = new iTextSharp.text.pdf.PdfPCell(phrase)
                    {
                        Border = 0,
                        HorizontalAlignment = Element.ALIGN_CENTER,
                        Colspan = 3
                    };
                    headerTable.AddCell(cell);
                    document.Add(headerTable);

                    //Date d'edtion
                    string txt = "Edité le " + DateTime.Today.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
                    Paragraph p_edition = new Paragraph(txt, PDFService.m_font_normal);
                    p_edition.Alignment = Element.ALIGN_LEFT;
                    document.Add(p_edition);

                    // Créer un tableau avec dynamiquement le nombre de colonnes
                    Dictionary<string, string> m_dico_pdf = new()
                    {
                        { "Ec_poste", "Poste" },
                        { "Pc_intitule", "Intitulé" },
                        { "Ec_date_ecr", "Date" },
                        { "Ec_libelle", "Libellé" },
                        { "Ec_ref", "Référence" },
                        { "Ec_montant_debit", "Débit" },
                        { "Ec_montant_credit", "Credit" },
                        { "Ec_lettrage", "LL" },
                    };

                    // One column per dictionary entry; columnWidths must hold the same count,
                    // eight here.
                    var pdfTable = new iTextSharp.text.pdf.PdfPTable(m_dico_pdf.Count)
                    {
                        WidthPercentage = 100,
                        SpacingBefore = 10,
                        SpacingAfter = 10
                    };

                    // Widths are relative, so the intitulé and libellé columns get 30 parts each
                    // while the lettrage column gets 5.
                    var columnWidths = new float[] { 12, 30, 12, 30, 12, 20, 20, 5 };
                    pdfTable.SetWidths(columnWidths);

                    for (int i = 0; i < m_dico_pdf.Count; i++)
                    {
                        var col = m_dico_pdf.ElementAt(i);
                        var headerCell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(col.Value, PDFService.m_font_normal))
                        {
                            HorizontalAlignment = Element.ALIGN_CENTER,
                            VerticalAlignment = Element.ALIGN_MIDDLE
                        };
                        pdfTable.AddCell(headerCell);
                    }

                    // Each entry produces one row, filled cell by cell in the dictionary's order.
                    foreach (var item in donnees)
                    {
                        foreach (var color in m_dico_pdf)
                        {
                            // A key that is not a property of EcritureComptable, or a null value,
                            // gives an empty cell.
                            string value = typeof(EcritureComptable).GetProperty(color.Key)?.GetValue(item)?.ToString() ?? "";
                            int alignement = (int)Element.ALIGN_LEFT;
                            // The switch overrides alignment and formatting. Poste and lettrage
                            // are centered, debit and credit are right-aligned in the current
                            // culture's "N" format (blank when null), and the date is centered as
                            // a short date; other columns keep the left-aligned reflected text.
                            switch (color.Key.Trim())
                            {
                                case "Ec_poste":
                                case "Ec_lettrage":
                                    alignement = (int)Element.ALIGN_CENTER;
                                    break;
                                case "Ec_montant_debit":
                                    alignement = (int)Element.ALIGN_RIGHT;
                                    value = item.Ec_montant_debit.HasValue ? item.Ec_montant_debit.Value.ToString("N", CultureInfo.CurrentCulture) : "";
                                    break;
                                case "Ec_montant_credit":
                                    alignement = (int)Element.ALIGN_RIGHT;
                                    value = item.Ec_montant_credit.HasValue ? item.Ec_montant_credit.Value.ToString("N", CultureInfo.CurrentCulture) : "";
                                    break;
                                case "Ec_date_ecr":
                                    alignement = (int)Element.ALIGN_CENTER;
                                    value = item.Ec_date_ecr.ToShortDateString();
                                    break;


                            }
                            float borderWidth = 0.4f;
                            float cellHeight = 20;
                            // Padding is added only when the font size plus four border widths
                            // exceeds the fixed 20-point height. With a 10-point font, iconSize is
                            // 11.6 and padding stays 0; with a 22-point font it is 23.6 and each
                            // side gets 1.8.
                            float iconSize = PDFService.m_font_normal.Size + (borderWidth * 4);
                            float verticalPadding2 = 0;

                            // Vérification si la hauteur réelle est différente
                            if (cellHeight < iconSize)
                            {
                                verticalPadding2 = (iconSize - cellHeight) / 2;
                            }
                            var cellule = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(value, PDFService.m_font_normal))
                            {
                                BorderWidth = borderWidth,
                                BorderColor = BaseColor.Black,
                                HorizontalAlignment = alignement,
                                VerticalAlignment = Element.ALIGN_MIDDLE,
                                PaddingTop = verticalPadding2,
                                PaddingBottom = verticalPadding2,
                                FixedHeight = cellHeight
                            };
                            pdfTable.AddCell(cellule);
                        }

                    }

                    document.Add(pdfTable);
                    // Closing the document writes out the remaining content, so the stream is
                    // turned into bytes only afterwards.
                    document.Close();

                    byte[] bytes_fichier_pdf = ms.ToArray();
                    // The download starts before the return, so the caller gets bytes already sent
                    // to the browser.
                    await PDFService.m_fileDownloadService.TelechargerFichierPDF(nom_fichier, bytes_fichier_pdf);

                    return bytes_fichier_pdf;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
                return null;
            }
        }

        private async void RowBound(RowDataBoundEventArgs<LigneControleCaisse> args)
        {
        }

        private async void CustomizeCell(QueryCellInfoEventArgs<LigneControleCaisse> args)
        {
        }

        /// <summary>
        /// Enter in the start date picker moves the focus to the end date picker.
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
        }
        /// <summary>
        /// Enter in the end date picker leaves it and starts RecupererMvtsPeriode.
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
        }

        private async Task DateValueChangeHandler(Syncfusion.Blazor.Calendars.ChangedEventArgs<DateTime> args)
        {
        }
        /// <summary>
        /// On focus, the JavaScript function selectElement is called with the picker's id.
        /// </summary>
        private async void DateTimeFocusHandler(Syncfusion.Blazor.Calendars.FocusEventArgs args, string id)
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("selectElement", id);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
        }

        public async void KeyDownHandler(KeyboardEventArgs args, EcritureComptable ecr, string nom_colonne_actuelle)
        {
        }
        /// <summary>
        /// When the grid is not already editing, the first selected cell is put into edit mode by
        /// mapping its cell index to a column field name. With no selected cell, indexing the empty
        /// list throws and the error dialog is shown.
        /// </summary>
        public async void CellSelectHandler(CellSelectEventArgs<LigneControleCaisse> args)
        {
            try
            {
                if (m_grid_mvts.IsEdit)
                    return;

                List<(int RowIndex, int CellIndex)> SelectedCellIndexes = await m_grid_mvts.GetSelectedRowCellIndexes();

                int CurrentEditRowIndex = SelectedCellIndexes[0].RowIndex;
                int CurrentEditCellIndex = SelectedCellIndexes[0].CellIndex;

                List<string> ColumnFieldNames = await m_grid_mvts.GetColumnFieldNames();

                await m_grid_mvts.EditCell(CurrentEditRowIndex, ColumnFieldNames[CurrentEditCellIndex]);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
        }

        public async Task GridOnKeyDown(KeyboardEventArgs args)
        {
            try
            {
                if (args.Code == "Enter")
                {

                }
                else if (args.Key == "F1")
                {

                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
        }
        /// <summary>
        /// Creates a new DotNetObjectReference on each call and hands it to registerKeyEvents with
        /// the "page" scope; JavaScript calls OnKeyDown back through it.
        /// </summary>
        private async Task InitKeyboardEvents()
        {
            m_dotNetHelper = DotNetObjectReference.Create(this);
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "page");
        }

        /// <summary>
        /// Acts only when a reference has been created: it unregisters the JavaScript handlers,
        /// then disposes the reference.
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
        }

        /// <summary>
        /// Exposed to JavaScript under the name OnKeyDown; it only records the key in pressedKey.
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), m_isPageEvenement: false, m_evenementFermeture: true);
            }
        }
    }
}
