/*
 * Shows the ledger lines of one account over a chosen period, lets the user letter (group) or
 * point lines by double-click or Enter, and writes those marks back to the database. On load,
 * ChargerPage reads the "mode" query value and opens a period dialog and then an account dialog;
 * pressing Enter on the end date calls RecupererEcritures, which loads the lines, filters them for
 * some modes and calls CalculerSoldes for the list and database totals. LettrerLigne changes
 * Ec_lettrage in memory and tags the row "M", and EnregistrerLettrage writes every tagged row in
 * one transaction before the period or account changes or the next account is loaded. The methods
 * share the loaded list, the running lettered totals and a cancellation source that is recreated
 * before each batch of queries. Keyboard callbacks from JavaScript are unregistered while a dialog
 * is open and registered again afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using BraleZo.Siteweb.Services;
using BraleZo.Siteweb.Classe;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Compta;

using MudBlazor;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Calendars;
using iTextSharp.text.pdf;
using iTextSharp.text;



namespace BraleZo.Siteweb.Components.Pages.Compta.Visu
{

    [Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE,EMPLOYE_AUX_ECRITURES")]
    [Route("/visu_compte_sf")]
    public partial class PageVisualisationCompteSF2 : ComponentBase, IDisposable
    {
        // variables /////////////////////////

        [Parameter]
        public string m_type_compte { get; set; }

        /// <summary>
        /// Combined with m_type_compte == "C", this flag sends every query and update to the
        /// ecriture_client table and the client dialog instead of ecriture_comptable and the plan
        /// dialog; with any other pairing the plan branch runs.
        /// </summary>
        private bool m_ecriture_client = true;
        /// <summary>
        /// Starts empty, which matches none of the four mode constants, so LettrerLigne and
        /// EnregistrerLettrage do nothing until a mode is picked in the combo.
        /// </summary>
        private string m_mode = "";
        /// <summary>
        /// The combo shows these texts, and they equal the constants below character for character,
        /// so a selected value can be compared directly with m_mode_lettrage and the others.
        /// </summary>
        private List<string> m_liste_mode = new List<string>() { "Tout voir", "Lettrage Pointage", "Correction lettrage", "Non lettrés" };

        /// <summary>
        /// "Lettrage Pointage" and "Non lettrés" both keep only unlettered lines on load; "Lettrage
        /// Pointage" and "Correction lettrage" are the two modes in which rows can be lettered and
        /// saved; "Tout voir" only displays.
        /// </summary>
        public const string m_mode_lettrage = "Lettrage Pointage";
        public const string m_mode_tout_voir = "Tout voir";
        public const string m_mode_non_let = "Non lettrés";
        public const string m_mode_correction = "Correction lettrage";

        /// <summary>
        /// Rows bound to the grid. Their order sets the running Solde_db, and the Ec_lettrage and
        /// Ec_tag edits made here stay in memory until EnregistrerLettrage writes them; reloading
        /// or Raz drops unsaved edits.
        /// </summary>
        private List<EcritureComptable> m_Ecritures_Comptables = new List<EcritureComptable>();
        private EcritureComptable m_EcrSel;
        /// <summary>
        /// Only RecupDebutExercice sets this, to the start of the period whose closing value is
        /// null.
        /// </summary>
        private DateTime m_Date_Debut_Exercice = DateTime.Today;
        /// <summary>
        /// Date range used to load lines; ChoixExercice sets it from the chosen period and keeps
        /// the end no later than today.
        /// </summary>
        private DateTime m_Debut = DateTime.Today;
        private DateTime m_Fin = DateTime.Today;

        /// <summary>
        /// Chosen period. An empty or null Ec_cloture means the period is open: queries then use
        /// ec_exo_cpt is null, exo_id is passed as null, and lettering and account changes are
        /// allowed; a non-empty Ec_cloture blocks both edits.
        /// </summary>
        private ExerciceComptable m_exo;
        private string m_exo_lib = "";

        private bool m_exo_courant = false;
        /// <summary>
        /// Only set to true by AfficherInfosSaisies; it adds the entry date, user, id, validation
        /// date and Ec_lt columns to the Excel export.
        /// </summary>
        private bool m_affiche_dates_saisie = false;

        private string m_lib_compte = "";
        /// <summary>
        /// Which of these two selections is used depends on m_type_compte and m_ecriture_client;
        /// CompteSuivantPrecedant rebuilds the one in use from the first loaded line.
        /// </summary>
        private PlanComptable m_poste_selectionne = null;
        private ClientSelectionCompta m_client_selectionne = null;

        private string m_lib_prec = "Totaux prédédent";
        /// <summary>
        /// m_cred and m_deb are sums over the loaded rows only, so in the unlettered modes they
        /// cover just the rows that passed the filter.
        /// </summary>
        private decimal m_cred = 0;
        private decimal m_deb = 0;
        /// <summary>
        /// Lettered totals read from the database by CalculerSoldes; they seed m_cred_let and
        /// m_deb_let, which LettrerLigne then moves up or down one row at a time.
        /// </summary>
        private decimal m_cred_let_depart = 0;
        private decimal m_deb_let_depart = 0;
        private decimal m_cred_let = 0;
        private decimal m_deb_let = 0;
        /// <summary>
        /// Totals of the period whose id is the current Ec_id minus one.
        /// </summary>
        private decimal m_cred_prec = 0;
        private decimal m_deb_prec = 0;

        private string m_lib_courant = "Totaux exercice courant";
        /// <summary>
        /// Totals of the current period read from the database, not from the loaded rows, so they
        /// ignore the date range and the mode filter.
        /// </summary>
        private decimal m_cred_cour = 0;
        private decimal m_deb_cour = 0;

        private bool m_cacher_colonnes = true;
        private string m_stblocage = "bloc";

        /// <summary>
        /// True means rows get letter codes that must balance; false means rows get "P".
        /// LettrageOuPointage sets it from the selected account.
        /// </summary>
        private bool m_lettrage = true;
        /// <summary>
        /// Letter code given to each newly clicked row; it changes only once its group balances, so
        /// consecutive clicks build one group.
        /// </summary>
        private string currentLettrage = "";
        /// <summary>
        /// Highest non-blank letter stored for the account in the open period; NouveauLettrage
        /// never goes below it, so new codes do not collide with saved ones.
        /// </summary>
        private string m_dernier_lettrage_enregistre = "";

        private SfComboBox<string, string> combo_mode;
        public SfDatePicker<DateTime> dt_debut;
        public SfDatePicker<DateTime> dt_fin;
        private bool m_showCloseIcon = false;
        private PageVisualisationCompteSF2.DateModel Date_model = new PageVisualisationCompteSF2.DateModel();
        private bool m_flag_select_cell = false;
        /// <summary>
        /// Recreated before each batch of database work with a timeout of
        /// Constantes.m_timeOut_requete seconds; FermerPage cancels and disposes the current
        /// instance.
        /// </summary>
        private CancellationTokenSource m_cancellationToken;
        private bool m_isloading = false;
        /// <summary>
        /// The setter calls StateHasChanged so the loading indicator appears at once, before the
        /// awaited work starts.
        /// </summary>
        private bool m_isLoading { 
            get { return m_isloading; } 
            set
            {
                m_isloading = value;
                StateHasChanged();

            }
        }
        /// <summary>
        /// Set during the Enter handlers of both date pickers so a repeated Enter during their
        /// awaits does not start a second focus change or reload.
        /// </summary>
        private bool m_validerDate = false;
        private bool m_selection_en_cours = false;
        private bool m_affiche_col_solde { get; set; } = false;
        /// <summary>
        /// Object given to the JavaScript key registration; InitKeyboardEvents creates a new one on
        /// each call and DisableKeyboardEvents disposes it.
        /// </summary>
        DotNetObjectReference<PageVisualisationCompteSF2> m_dotNetHelper;
        private bool isSelecting;
        private readonly object _lock = new object();

        /// <summary>
        /// Grid reference; its SelectedRecords feed ModifierCompte and VerifierModifOK, and Refresh
        /// redraws rows after in-memory changes.
        /// </summary>
        private SfGrid<EcritureComptable> m_grid_ecritures { get; set; }


        /// <summary>
        /// Subscribes to LocationChanged first, so that a later navigation to this route with
        /// another mode reloads the page and any other route closes it. ChargerPage is async void
        /// and is not awaited, so initialization ends while its dialogs are still open.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                NavigationManager.LocationChanged += OnLocationChanged;
                await InitKeyboardEvents();
                ChargerPage();
            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString());
            }

        }



        /// <summary>
        /// Resizes the grid container through JavaScript only after the first render, when the page
        /// elements exist; later renders return at once.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (!firstRender)
                {
                    return;
                }

                await ResizeGrid();
            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }

        }

        /// <summary>
        /// Runs on every navigation while subscribed. It reloads when the target is this route and
        /// otherwise runs the same cleanup as Dispose.
        /// </summary>
        private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
        {
            try
            {
                // Même page avec un autre mode : le composant est réutilisé, on recharge.
                string chemin = NavigationManager.ToBaseRelativePath(e.Location).Split('?', '#')[0].TrimEnd('/');
                // Example: a location ending in "visu_compte_sf/?mode=F#x" becomes
                // "visu_compte_sf/" after the split and "visu_compte_sf" after TrimEnd, so it
                // matches and ChargerPage reads the new mode.
                if (String.Equals(chemin, "visu_compte_sf", StringComparison.OrdinalIgnoreCase))
                {
                    ChargerPage();
                    return;
                }

                FermerPage();

            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }

        /// <summary>
        /// Delegates to FermerPage. That method may already have run on a navigation away; a second
        /// run finds the token null and skips the cancel step.
        /// </summary>
        public async void Dispose()
        {


            try
            {

                FermerPage();
            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Detaches the navigation handler, cancels any pending query, disposes the token source
        /// and unregisters the JavaScript key handlers.
        /// </summary>
        private async void FermerPage()
        {



            try
            {
                NavigationManager.LocationChanged -= OnLocationChanged;
                if (m_cancellationToken != null)
                {

                    // batterie de test if pour cancel, req db externes et erreurs consoles
                    try
                    {
                        // Cancel on an already disposed source throws ObjectDisposedException;
                        // that exception is swallowed so the Dispose and null assignment below
                        // still run.
                        if (m_cancellationToken.IsCancellationRequested == false)
                        {
                            if (m_cancellationToken.Token.IsCancellationRequested == false)
                            {
                                m_cancellationToken.Cancel();
                            }
                        }
                    }
                    catch (ObjectDisposedException)
                    {

                    }

                    // Setting the field to null lets a repeated FermerPage skip this block.
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }
                // Unregisters keys last, after cancellation, so no key callback reaches the page
                // once it is closing.
                await DisableKeyboardEvents();
            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }

        /// <summary>
        /// Full load sequence: read the mode, choose a period, choose an account, size the grid and
        /// focus the mode combo. The lines themselves are loaded later, when Enter is pressed on
        /// the end date.
        /// </summary>
        private async void ChargerPage()
        {
            m_isLoading = true;
            try
            {
                Uri uri = new Uri(NavigationManager.Uri);
                var param = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(uri.Query);
                // Example: "?mode=f" gives "f", which the switch uppercases to "F". A missing
                // "mode" key gives an empty string, which matches neither "C" nor "F", so the plan
                // dialog gets filter 0.
                m_type_compte = param.TryGetValue("mode", out var page_mode) ? page_mode.ToString() : string.Empty;
                switch (m_type_compte)
                {
                    case null:
                        break;

                    default:
                        m_type_compte = m_type_compte.ToUpper();
                        break;
                }

                m_cancellationToken = new CancellationTokenSource();
                // Fresh token for this load; the timeout starts counting now.
                m_cancellationToken.CancelAfter(System.TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                // Both dialogs must finish before RecupererEcritures or CalculerSoldes can run,
                // because both read m_exo and the selected account or client.
                await ChoixExercice();
                await ChoixCompte();
                await ResizeGrid();
                // Focus goes to the mode combo so the user picks a mode first; Enter there moves
                // on to the start date.
                await combo_mode.FocusAsync();
            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                // Clears the loading flag even when a dialog or query throws.
                m_isLoading = false;
            }
        }

        /// <summary>
        /// Empties the grid between selections. CalculerSoldes on an empty list sets m_cred and
        /// m_deb to 0 and gives no running balances, while the database totals are queried again
        /// for the account still selected.
        /// </summary>
        private async Task Raz()
        {
            try
            {
                m_Ecritures_Comptables.Clear();
                await m_grid_ecritures.Refresh();
                await CalculerSoldes();

                this.StateHasChanged();
            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur ", ex.ToString());
            }
            finally
            {
                // Key handlers are registered again in finally, whatever happened above.
                await InitKeyboardEvents();
            }
        }

        /// <summary>
        /// Saves or confirms pending lettering before switching periods. If EnregistrerLettrage
        /// returns false because the user chose to stay or the save failed, the current list and
        /// selection stay untouched.
        /// </summary>
        private async Task ChangerExercice()
        {
            try
            {

                if (!await EnregistrerLettrage())
                    return;

                await Raz();
                await ChoixExercice();
                await dt_debut.FocusAsync();
                this.StateHasChanged();

            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur ", ex.ToString());
            }
            finally
            {
                await InitKeyboardEvents();
            }
            return;
        }

        /// <summary>
        /// Same flow as ChangerExercice, but only the account is chosen again; the period and dates
        /// are kept.
        /// </summary>
        private async Task ChangerCompte()
        {
            try
            {

                if (!await EnregistrerLettrage())
                    return;

                await Raz();
                await ChoixCompte();
                await dt_debut.FocusAsync();
                this.StateHasChanged();

            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur ", ex.ToString());
            }
            finally
            {
                await InitKeyboardEvents();
            }
            return;
        }

        /// <summary>
        /// Reads the start of the period whose ec_cloture is null. An empty result makes
        /// FirstOrDefault return DateTime.MinValue, which is then returned and stored.
        /// </summary>
        private async Task<DateTime> RecupDebutExercice()
        {
            DateTime date = DateTime.Today;
            try
            {
                string st = $"SELECT ec_debut from exercice_comptable where ec_cloture is null";

                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(System.TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                IEnumerable<DateTime> result = await DataService.QueryAsync<DateTime>(st, m_cancellationToken.Token);

                if (result != null)
                {
                    List<DateTime>? lst = result.ToList();
                    date = lst.FirstOrDefault().Date;

                    m_Date_Debut_Exercice = date;
                }
            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                this.StateHasChanged();
            }
            return date;
        }

        /// <summary>
        /// The dialog cannot be closed by backdrop, button or Escape, so it returns only through a
        /// choice made inside it. A null result keeps the previous period and dates.
        /// </summary>
        private async Task ChoixExercice()
        {
            try
            {
                // Keys are unregistered so typing inside the dialog does not reach the grid
                // shortcuts.
                await DisableKeyboardEvents();
                DialogOptions opt = new DialogOptions() { BackdropClick = false, CloseButton = false, CloseOnEscapeKey = false, MaxWidth = MaxWidth.ExtraSmall, FullWidth = true };

                IDialogReference? showDialog = DialogService.Show<DialogExerciceComptable>("Selection d'exercice comptable", opt);
                DialogResult? result = await showDialog.Result;

                if ((result != null) && (result.Data != null))
                {
                    m_exo = (ExerciceComptable)result.Data;
                    m_Debut = m_exo.Ec_debut;
                    m_Fin = m_exo.Ec_fin;
                    // The end date is kept no later than today; for an open period it is set to
                    // today even when the period ends earlier, so the range always runs from the
                    // period start to today.
                    if (m_Fin > DateTime.Today)
                    {
                        m_Fin = DateTime.Today;
                    }

                    if (m_exo.Ec_cloture == null)
                    {
                        this.m_exo_lib = "Exercice courant";
                        m_Fin = DateTime.Today;
                    }
                    else
                    {
                        this.m_exo_lib = "Exercice cloturé au " + m_exo.Ec_fin.ToShortDateString();
                    }

                    // For a period starting on day D, the previous-totals label shows D minus one
                    // day, the last day covered by the Ec_id - 1 sums in CalculerSoldes.
                    this.m_lib_prec = "Totaux au " + m_exo.Ec_debut.AddDays(-1).ToShortDateString();
                }

                StateHasChanged();
            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur ", ex.ToString());
            }
            finally
            {
                await InitKeyboardEvents();
            }
        }

        /// <summary>
        /// Opens the client list when m_type_compte is "C" and m_ecriture_client is true, and the
        /// plan dialog otherwise. An empty choice shows a message and calls the method again, so it
        /// returns only once something has been chosen.
        /// </summary>
        private async Task ChoixCompte()
        {
            try
            {
                await DisableKeyboardEvents();
                if ((this.m_type_compte == "C") && (this.m_ecriture_client == true))
                {
                    #region client 

                    DialogParameters parametres = new DialogParameters();
                    parametres.Add("m_forcer_selection", false);
                    DialogOptions opt = new DialogOptions() { BackdropClick = false, CloseButton = false, MaxWidth = MaxWidth.ExtraLarge, FullWidth = true };

                    IDialogReference? showDialog = await DialogService.ShowAsync<DialogListeClients>("Sélection d'un client", parametres, opt);
                    ClientSelectionCompta? result = await showDialog.GetReturnValueAsync<ClientSelectionCompta>();
                    if (result != null)
                    {
                        m_client_selectionne = result;
                        // The label shown above the grid is the id or post number, two spaces,
                        // then the name.
                        m_lib_compte = m_client_selectionne.Csc_client_id.ToString() + "  " + m_client_selectionne.Csc_nom_complet;
                    }
                    else
                    {
                        await MessageService.AfficherMessage("Sélection obligatoire", " Vous devez absolument sélectionner un client");
                        await ChoixCompte();
                    }

                    #endregion
                }
                else
                {
                    #region fournisseur

                    // Filter passed to the plan dialog: "F" gives 401, "C" gives 41 and any other
                    // value leaves 0. The "C" case is reached only when m_ecriture_client is
                    // false.
                    var poste_filtre = 0;
                    switch (m_type_compte)
                    {
                        case "F":
                            poste_filtre = 401;
                            break;
                        case "C":
                            poste_filtre = 41;
                            break;

                    }

                    DialogParameters parametres = new DialogParameters();
                    parametres.Add("m_poste_filtre", poste_filtre);
                    DialogOptions opt = new DialogOptions() { BackdropClick = false, CloseButton = true, MaxWidth = MaxWidth.ExtraLarge, FullWidth = true };

                    IDialogReference? showDialog = await DialogService.ShowAsync<DialogPlanComptable2>("Selection de plan comptable", parametres, opt);
                    PlanComptable? result = await showDialog.GetReturnValueAsync<PlanComptable>();
                    if (result != null)
                    {
                        m_poste_selectionne = result;
                        m_lib_compte = m_poste_selectionne.Pc_poste.ToString() + "  " + m_poste_selectionne.Pc_intitule;
                        // Decides lettering or pointing right after the post is known, before any
                        // row can be clicked.
                        await LettrageOuPointage();
                    }
                    else
                    {
                        await MessageService.AfficherMessage("Sélection obligatoire", " Vous devez absolument sélectionner un compte");
                        await ChoixCompte();
                    }
                    #endregion
                }

                StateHasChanged();
            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des journaux", ex.ToString());
            }
            finally
            {
                await InitKeyboardEvents();
            }
        }

        /// <summary>
        /// Sets m_lettrage: true for any client selection and for posts whose number starts with
        /// one of the listed prefixes, false otherwise. Example: 411000 starts with "41", so it
        /// gets letters; 445660 starts with "44566", not "44551", so it gets "P"; 512000 matches
        /// none and would get "P".
        /// </summary>
        private async Task LettrageOuPointage()
        {
            try
            {
                if (m_client_selectionne != null)
                {
                    this.m_lettrage = true;
                    return;
                }

                // The prefix tests below run on the decimal digits of the post number, so leading
                // zeros are not part of the comparison.
                int poste = (int)m_poste_selectionne.Pc_poste;

                if ((poste.ToString().StartsWith("40")) || (poste.ToString().StartsWith("41")) || (poste.ToString().StartsWith("42"))
                    || (poste.ToString().StartsWith("43")) || (poste.ToString().StartsWith("44551")) || (poste.ToString().StartsWith("46")) 
                    || (poste.ToString().StartsWith("511")) || (poste.ToString().StartsWith("58")))
                {
                    this.m_lettrage = true;
                    return;
                }
                this.m_lettrage = false;
            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des journaux", ex.ToString());
            }
        }

        /// <summary>
        /// Loads the lines for the selected account and dates, applies the mode filter, computes
        /// totals, refreshes the grid and selects the first row, which GridOnKeyDown then acts on
        /// when Enter is pressed.
        /// </summary>
        private async Task RecupererEcritures()
        {



            try
            {
                m_Ecritures_Comptables = new List<EcritureComptable>();

                // A closed period passes its id; an open one passes null.
                int? exo_id = !string.IsNullOrEmpty(m_exo.Ec_cloture) ? ((int)m_exo.Ec_id) : (int?)null;

                if ((m_type_compte == "C") && (this.m_ecriture_client == true))
                {
                    m_Ecritures_Comptables = await EcritureComptable.RecupererEcrituresParClientExoDates(exo_id, m_client_selectionne.Csc_client_id, m_exo.Ec_debut, m_Debut, m_Fin, DataService, DialogService);
                }
                else
                {
                    m_Ecritures_Comptables = await EcritureComptable.RecupererEcrituresParCompteExoDates(exo_id, m_poste_selectionne.Pc_poste, m_exo.Ec_debut, m_Debut, m_Fin, DataService, DialogService);
                }

                if ((m_mode == m_mode_lettrage) || (m_mode == m_mode_non_let))
                {
                    // Keeps rows whose letter is null or only spaces. Rows marked "P" are not
                    // blank, so they are dropped as well.
                    m_Ecritures_Comptables = m_Ecritures_Comptables.Where(x => (x.Ec_lettrage == null) || (x.Ec_lettrage.Trim().Length == 0)).ToList();
                }

                // With no rows, the loaded-row totals are reset and a message is shown;
                // CalculerSoldes is skipped, so the database totals keep their previous values.
                if ((m_Ecritures_Comptables == null) || (m_Ecritures_Comptables.Count == 0))
                {
                    m_deb = 0;
                    m_cred = 0;
                    await MessageService.AfficherMessage("Aucune écriture trouvée", "Pas d'écriture trouvée à ces dates dans ce compte");
                }
                else
                {
                    await CalculerSoldes();
                }

                await m_grid_ecritures.Refresh();

                if (m_Ecritures_Comptables.Count > 0)
                {
                    // Selecting row 0 gives the keyboard handlers a current row to start from.
                    await m_grid_ecritures.SelectRowAsync(0);
                }
            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des journaux", ex.ToString());
            }
            finally
            {
                // Resize and redraw in finally so the layout stays right after an error.
                await this.ResizeGrid();
                StateHasChanged();
            }
        }

        /// <summary>
        /// Fills every total shown on the page: sums of the loaded rows, previous-period and
        /// current-period sums from the database, the label date, lettered sums, the highest saved
        /// letter, and the running balance of each loaded row. Every SQL sum leaves out rows whose
        /// ec_lt is 'A' or 'J'.
        /// </summary>
        private async Task CalculerSoldes()
        {
            try
            {

                // Rows with a null Ec_poste are left out. Nullable Sum skips null amounts, so a
                // row holding only a debit adds nothing to the credit total.
                m_cred = (decimal)m_Ecritures_Comptables.Where(x => x.Ec_poste != null).Select(x => x.Ec_montant_credit).Sum();
                m_deb = (decimal)m_Ecritures_Comptables.Where(x => x.Ec_poste != null).Select(x => x.Ec_montant_debit).Sum();

                int comptecourant = 0;


                #region precedent

                // The CASE turns a null SUM, which occurs when no row matches, into 0, so First()
                // receives a number.
                string st = "select case when  sum(ec_montant) is null then 0 else sum(ec_montant)  end   from ";
                if ((m_type_compte == "C") && (this.m_ecriture_client == true))
                {
                    comptecourant = m_client_selectionne.Csc_client_id;
                    st += "ecriture_client where  ec_client=@poste ";
                }
                else
                {
                    comptecourant = m_poste_selectionne.Pc_poste;
                    st += "ecriture_comptable where  ec_poste=@poste ";
                }
                st += " and ec_exo_cpt=@exo and  (ec_lt is null or (ec_lt<>'A' and ec_lt<>'J'))  and ec_deb_cred='C'";

                // The previous period is taken as the one whose id is one lower. Example: Ec_id 12
                // sums rows with ec_exo_cpt 11. The same parameters serve both the credit and the
                // debit query.
                var param = new { poste = comptecourant, exo = m_exo.Ec_id - 1 };
                IEnumerable<decimal> result_cred = await DataService.QueryAsync<decimal>(st, param);
                if (result_cred != null)
                {
                    m_cred_prec = result_cred.First();
                }
                else
                {
                    m_cred_prec = 0;
                }

                st = "select case when  sum(ec_montant) is null then 0 else sum(ec_montant)  end     from ";
                if ((m_type_compte == "C") && (this.m_ecriture_client == true))
                {
                    st += "ecriture_client where  ec_client=@poste ";
                }
                else
                {
                    st += "ecriture_comptable where  ec_poste=@poste ";
                }

                st += " and ec_exo_cpt=@exo and  (ec_lt is null or (ec_lt<>'A' and ec_lt<>'J'))  and ec_deb_cred='D'";


                IEnumerable<decimal> result_deb = await DataService.QueryAsync<decimal>(st, param);
                if (result_deb != null)
                {
                    m_deb_prec = result_deb.First();
                }
                else
                {
                    m_deb_prec = 0;
                }

                #endregion

                #region courant 




                st = "select  case when  sum(ec_montant) is null then 0 else sum(ec_montant)  end     from ";
                if ((m_type_compte == "C") && (this.m_ecriture_client == true))
                {
                    comptecourant = m_client_selectionne.Csc_client_id;
                    st += "ecriture_client where  ec_client=@poste ";
                }
                else
                {
                    comptecourant = m_poste_selectionne.Pc_poste;
                    st += "ecriture_comptable where  ec_poste=@poste ";
                }

                // Rows of the open period have a null ec_exo_cpt, while rows of a closed period
                // carry its id; this choice is repeated in each current-period query below.
                if (string.IsNullOrEmpty(m_exo.Ec_cloture))
                {
                    st += " and ec_exo_cpt is null ";
                }
                else
                {
                    st += " and ec_exo_cpt=@exo ";
                }
                st += " and  (ec_lt is null or (ec_lt<>'A' and ec_lt<>'J'))  and ec_deb_cred='C' ";



                // Same post or client, but with the period's own id instead of the one before.
                var param_cour = new { poste = comptecourant, exo = m_exo.Ec_id };
                result_cred = await DataService.QueryAsync<decimal>(st, param_cour);
                if (result_cred != null)
                {
                    m_cred_cour = result_cred.First();
                }
                else
                {
                    m_cred_cour = 0;
                }

                st = "select  case when  sum(ec_montant) is null then 0 else sum(ec_montant)  end    from ";
                if ((m_type_compte == "C") && (this.m_ecriture_client == true))
                {
                    st += "ecriture_client where  ec_client=@poste ";
                }
                else
                {
                    st += "ecriture_comptable where  ec_poste=@poste ";
                }

               
                if (string.IsNullOrEmpty(m_exo.Ec_cloture))
                {
                    st += " and ec_exo_cpt is null ";
                }
                else
                {
                    st += " and ec_exo_cpt=@exo ";
                }
                st += " and  (ec_lt is null or (ec_lt<>'A' and ec_lt<>'J'))  and  ec_deb_cred='D'";

                result_deb = await DataService.QueryAsync<decimal>(st, param_cour);
                if (result_deb != null)
                {
                    m_deb_cour = result_deb.First();
                }
                else
                {
                    m_deb_cour = 0;
                }

                #endregion

                #region date max des ecritures de l'exo courant

                // For an open period the label shows the latest entry date on the account, or the
                // period start when there is none; a closed period shows its end date.
                if (string.IsNullOrEmpty(m_exo.Ec_cloture))
                {
                    st = "select  max(ec_date_ecr) from ";
                    if ((m_type_compte == "C") && (this.m_ecriture_client == true))
                    {
                        st += "ecriture_client where  ec_client=@poste ";
                    }
                    else
                    {
                        st += "ecriture_comptable where  ec_poste=@poste ";
                    }


                    if (string.IsNullOrEmpty(m_exo.Ec_cloture))
                    {
                        st += " and ec_exo_cpt is null ";
                    }
                    else
                    {
                        st += " and ec_exo_cpt=@exo ";
                    }
                    st += " and  (ec_lt is null or (ec_lt<>'A' and ec_lt<>'J')) ";


                    var param1 = new Dictionary<string, object>() { { "poste", comptecourant }, { "exo", m_exo.Ec_id } };
                    DateTime? date_maxi_ecriture = await DataService.QueryFirstOrDefaultAsync<DateTime?>(st, param1);
                    DateTime date_maxi = m_exo.Ec_debut;
                    if (date_maxi_ecriture != null)
                        date_maxi = (DateTime)date_maxi_ecriture;
                    else
                        date_maxi = m_exo.Ec_debut;
                    m_lib_courant = "Totaux au " + date_maxi.ToShortDateString();
                }
                else
                {
                    m_lib_courant = "Totaux au " + m_exo.Ec_fin.ToShortDateString();
                }


                #endregion

                #region ecritures lettrées

                // Lettered means a letter that is not null, empty, one space or two spaces. These
                // database sums become the starting point of the running lettered totals.
                st = "select  case when  sum(ec_montant) is null then 0 else sum(ec_montant)  end     from ";
                if ((m_type_compte == "C") && (this.m_ecriture_client == true))
                {
                    comptecourant = m_client_selectionne.Csc_client_id;
                    st += "ecriture_client where  ec_client=@poste ";
                }
                else
                {
                    comptecourant = m_poste_selectionne.Pc_poste;
                    st += "ecriture_comptable where  ec_poste=@poste ";
                }


                if (string.IsNullOrEmpty(m_exo.Ec_cloture))
                {
                    st += " and ec_exo_cpt is null ";
                }
                else
                {
                    st += " and ec_exo_cpt=@exo ";
                }
                st += " and  (ec_lt is null or (ec_lt<>'A' and ec_lt<>'J'))  and ec_deb_cred='C'  and  (ec_lettrage is not null and ec_lettrage<>' ' and ec_lettrage<>'' and ec_lettrage<>'  ' ) ";



                param_cour = new { poste = comptecourant, exo = m_exo.Ec_id };
                result_cred = await DataService.QueryAsync<decimal>(st, param_cour);
                if (result_cred != null)
                {
                    this.m_cred_let_depart = result_cred.First();
                }
                else
                {
                    this.m_cred_let_depart = 0;
                }

                st = "select   case when  sum(ec_montant) is null then 0 else sum(ec_montant)  end    from ";
                if ((m_type_compte == "C") && (this.m_ecriture_client == true))
                {
                    st += "ecriture_client where  ec_client=@poste ";
                }
                else
                {
                    st += "ecriture_comptable where  ec_poste=@poste ";
                }

                if (string.IsNullOrEmpty(m_exo.Ec_cloture))
                {
                    st += " and ec_exo_cpt is null ";
                }
                else
                {
                    st += " and ec_exo_cpt=@exo ";
                }
                st += " and  (ec_lt is null or (ec_lt<>'A' and ec_lt<>'J'))  and  ec_deb_cred='D' and  (ec_lettrage is not null and ec_lettrage<>' ' and ec_lettrage<>'' and ec_lettrage<>'  ' ) ";

                result_deb = await DataService.QueryAsync<decimal>(st, param_cour);
                if (result_deb != null)
                {
                    this.m_deb_let_depart = result_deb.First();
                }
                else
                {
                    this.m_deb_let_depart = 0;
                }
  

                // From here, m_cred_let and m_deb_let change only through
                // Calculer_montants_lettrage, until the next CalculerSoldes resets them.
                m_cred_let = m_cred_let_depart;
                m_deb_let = m_deb_let_depart;

                // The highest stored letter is read only for an open period; for a closed period
                // the previous value is kept, but lettering is blocked there anyway.
                if (string.IsNullOrEmpty(m_exo.Ec_cloture))
                {
                    st = "select case when  max(ec_lettrage) is null then '' else max(ec_lettrage)  end  from ";
                    if ((m_type_compte == "C") && (this.m_ecriture_client == true))
                    {
                        st += "ecriture_client where  ec_client=@poste ";
                    }
                    else
                    {
                        st += "ecriture_comptable where  ec_poste=@poste ";
                    }

                    if (string.IsNullOrEmpty(m_exo.Ec_cloture))
                    {
                        st += " and ec_exo_cpt is null ";
                    }
                    else
                    {
                        st += " and ec_exo_cpt=@exo ";
                    }
                    st += " and  (ec_lt is null or (ec_lt<>'A' and ec_lt<>'J'))  and  (ec_lettrage is not null and ec_lettrage<>' ' and ec_lettrage<>'' and ec_lettrage<>'  ' ) ";

                    IEnumerable<string> result_lettrage = await DataService.QueryAsync<string>(st, param_cour);
                    if (result_lettrage != null)
                    {
                        m_dernier_lettrage_enregistre = result_lettrage.First();
                    }
                }
                #endregion

                // Running balance in list order, with debits positive and credits negative.
                // Example: D 100, C 30, D 50 gives Solde_db values of 100, 70 and 120.
                var solde_db = 0.0m;

                foreach (var ecr in m_Ecritures_Comptables)
                {
                    solde_db += (ecr.Ec_deb_cred == "D") ? ecr.Ec_montant : -ecr.Ec_montant;
                    ecr.Solde_db = solde_db;
                }

            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                StateHasChanged();
            }
        }

        /// <summary>
        /// Called right after a row's letter has changed. A row that now has a letter adds its
        /// amount to the matching lettered total, and a row that was just cleared subtracts it.
        /// Example: lettering a debit of 100 raises m_deb_let by 100, and clearing it lowers
        /// m_deb_let by 100 again.
        /// </summary>
        private async Task Calculer_montants_lettrage(EcritureComptable ecriture)
        {
            try
            {

                if ((ecriture.Ec_lettrage != null) && (ecriture.Ec_lettrage.ToString().Trim().Length > 0))
                {
                    if (ecriture.Ec_deb_cred == "D")
                        m_deb_let += ecriture.Ec_montant;
                    else
                        m_cred_let += ecriture.Ec_montant;
                }
                else
                {
                    if (ecriture.Ec_deb_cred == "D")
                        m_deb_let -= ecriture.Ec_montant;
                    else
                        m_cred_let -= ecriture.Ec_montant;

                }

            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                // Rafraîchir le total après modification
                StateHasChanged();
            }
        }

        /// <summary>
        /// Toggles one row's letter. It does nothing for a closed period, for posts starting with
        /// "512", or outside the two editing modes. The row is tagged "M" whichever way it is
        /// toggled, so EnregistrerLettrage writes it even if it ends up unchanged.
        /// </summary>
        private async Task LettrerLigne(int RowIndex, EcritureComptable ecriture)
        {



            try
            {
                if (!string.IsNullOrEmpty(m_exo.Ec_cloture))
                {
                    return;
                }

                if ((m_poste_selectionne != null) && (m_poste_selectionne.Pc_poste.ToString().StartsWith("512")))
                {
                    return;
                }

                if ((m_mode == m_mode_lettrage) || (m_mode == m_mode_correction))
                {

                    if (ecriture == null)
                    {
                        return;
                    }

                    ecriture.Ec_tag = "M";


                    // An empty letter is assigned one; any existing letter, including "P", is
                    // cleared instead.
                    if (string.IsNullOrEmpty(ecriture.Ec_lettrage))
                    {
                        if (this.m_lettrage == true)
                        {
                            // The first click in a session fetches a letter, but no row carries it
                            // yet, so the balance test below sees a sum of 0 and picks again.
                            if (string.IsNullOrEmpty(currentLettrage))
                            {
                                currentLettrage = await NouveauLettrage();
                            }

                            // Once the current group sums to zero, the next row goes to the first
                            // unbalanced group if there is one, otherwise to a new letter.
                            // Example: "AB" holds D 100 and C 100 while "AA" holds D 40, so the
                            // clicked row joins "AA".
                            if (EstEquilibre(currentLettrage))
                            {
                                string ecriture_fausse_lettree = CheckEcritureLettre();
                                if (ecriture_fausse_lettree.Any())
                                {
                                    currentLettrage = CheckEcritureLettre();
                                }
                                else
                                {
                                    currentLettrage = await NouveauLettrage();
                                }

                            }

                            ecriture.Ec_lettrage = currentLettrage;
                        }
                        else
                        {
                            // Pointing mode marks rows with the fixed value "P", which has no
                            // balance check.
                            ecriture.Ec_lettrage = "P";
                        }

                        await Calculer_montants_lettrage(ecriture);
                    }
                    else
                    {
                        ecriture.Ec_lettrage = "";
                        await Calculer_montants_lettrage(ecriture);
                    }

                    // Redraw so RowBound recolors the groups and the amounts that would balance
                    // them.
                    await m_grid_ecritures.Refresh();
                }
            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                StateHasChanged();
            }
        }

        /// <summary>
        /// Signed sum, with debits positive and credits negative, of the rows carrying exactly this
        /// letter. A letter carried by no row sums to 0 and counts as balanced.
        /// </summary>
        private bool EstEquilibre(string lettrage)
        {

            try
            {
                var ecritures = m_Ecritures_Comptables.Where(ec => ec.Ec_lettrage == lettrage);
                decimal solde = ecritures.Sum(ec => ec.Ec_deb_cred == "D" ? ec.Ec_montant : -ec.Ec_montant);
                return solde == 0;
            }
            catch (System.Exception ex)
            {
                // The error display is not awaited because this method is synchronous; the method
                // returns false whatever the display does.
                ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return false;
            }

        }

        /// <summary>
        /// Groups the rows that have a non-empty letter and returns the letter of the first group
        /// whose signed sum is not zero, in order of first appearance, or "" when every group
        /// balances. Letters made only of spaces and "P" rows form groups of their own.
        /// </summary>
        private string CheckEcritureLettre()
        {

            try
            {
                var ecritures_fausse_lettre = new List<EcritureComptable>();

                var lettrages = m_Ecritures_Comptables.Where(ec => !string.IsNullOrEmpty(ec.Ec_lettrage)).GroupBy(ec => ec.Ec_lettrage);

                foreach (var grp in lettrages)
                {
                    // Same sign rule as EstEquilibre. Example: D 40 alone gives 40, so that group
                    // is reported.
                    decimal solde = grp.Sum(ec => ec.Ec_deb_cred == "D" ? ec.Ec_montant : -ec.Ec_montant);
                    if (solde != 0)
                    {
                        // Ce groupe est la fausse ecriture lettree 
                        ecritures_fausse_lettre.AddRange(grp);
                    }
                }
                // je retourne le lettrage
                return ecritures_fausse_lettre.FirstOrDefault()?.Ec_lettrage ?? "";
            }
            catch (System.Exception ex)
            {
                // Synchronous method, so the error display is not awaited and "" is returned.
                ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return "";
            }

        }

        private async Task<string> NouveauLettrage()
        {
            try
            {
                // The higher of the highest loaded letter and the highest letter saved for the
                // account is the base for the next one.
                currentLettrage = m_Ecritures_Comptables.Select(x => x.Ec_lettrage).Max();

                // Example: loaded maximum "AC" and saved "AE" gives "AE" as the base. If no row
                // has a letter, Max gives null and the saved value is used. Max and Compare both
                // use the default string comparison.
                if (String.IsNullOrEmpty(currentLettrage) || string.Compare(m_dernier_lettrage_enregistre, currentLettrage) > 0)
                {
                    currentLettrage = m_dernier_lettrage_enregistre;
                }

                // With no letter at all, loaded or saved, numbering starts at "AA" without going
                // through the successor function.
                if (currentLettrage.Trim() == "")
                {
                    return "AA";
                }

                // The next code in sequence comes from Lettrage_Utils. The method also writes the
                // base into the currentLettrage field, and LettrerLigne then overwrites it with
                // the return value.
                string s_lettrage_suivant = Lettrage_Utils.RecupLettrageSuivant(currentLettrage);

                return s_lettrage_suivant;


            }

            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                // On error, null is returned to LettrerLigne and assigned as the row's letter.
                return null;
            }

        }

        /// <summary>
        /// Returns true when callers may continue: no editing mode, closed period, nothing tagged,
        /// a successful save, or the user choosing to go on without saving an unbalanced state.
        /// Returns false when the user chooses to stay or the save fails.
        /// </summary>
        private async Task<bool> EnregistrerLettrage()
        {
            string st_err = "";
            try
            {


                if ((m_mode != m_mode_correction) && (m_mode != m_mode_lettrage))
                {
                    return true;
                }

                if (!string.IsNullOrEmpty(m_exo.Ec_cloture))
                {
                    return true;
                }

                // The test compares whole-account lettered totals, so any unbalanced group blocks
                // the save. Example: 150 lettered in debit against 100 in credit asks the
                // question; "Oui" returns true without writing, "Non" returns false.
                if ((this.m_lettrage == true) && (m_cred_let != m_deb_let))
                {
                    return await MessageService.PoserQuestionOuiNon("Problème équilibre lettrage"
                                                                , "Le lettrage n'est pas équilibré ! voulez vous continuer sans enregistrer ?", "Oui", "Non");
                }

                // on vérifie si il y a des écr à modifier
                if (m_Ecritures_Comptables.Where(x => x.Ec_tag != null && x.Ec_tag == "M").FirstOrDefault() == null)
                {
                    return true;
                }


                try
                {
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(System.TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                    await DataService.BeginTransactionAsync();

                    // Default target is ecriture_comptable; the client table is chosen under the
                    // same condition used by the load queries.
                    string stup = "update ecriture_comptable set ec_lettrage=@let,  ec_date_let=@ec_date_let  where ec_id=@ec_id ";
                    if(m_ecriture_client == true && m_type_compte == "C")
                    {
                        stup = "update ecriture_client set ec_lettrage=@let,  ec_date_let=@ec_date_let  where ec_id=@ec_id ";
                    }



                    // One dictionary is reused for every row; all three keys are overwritten on
                    // each pass.
                    var params_sql = new Dictionary<string, object>() { { "let", null }, { "ec_date_let", null }, { "ec_id", null } };
                    foreach (EcritureComptable ec in m_Ecritures_Comptables.Where(x => x.Ec_tag != null && x.Ec_tag == "M"))
                    {
                        params_sql["ec_id"] = ec.Ec_id;
                        // A blank letter is stored as NULL with a NULL lettering date; any other
                        // letter is stored with today's date.
                        if ((ec.Ec_lettrage == null) || (ec.Ec_lettrage.Trim().Length == 0))
                        {
                            params_sql["ec_date_let"] = null;

                            params_sql["let"] = null;
                        }
                        else
                        {
                            params_sql["ec_date_let"] = DateTime.Today;
                            params_sql["let"] = ec.Ec_lettrage;
                        }

                        // Every update runs in the open transaction, so the rows are committed
                        // together.
                        await DataService.ExecuteAsync(stup, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);

                    }

                    // Tags are not cleared here; Enregistrer reloads and ChangerExercice and
                    // ChangerCompte clear the list right after.
                    DataService.CommitTransaction();

                    return true;


                }
                catch (System.Exception ex)
                {
                    // A failure on any row rolls back the updates already made, so no partial
                    // lettering remains in the database.
                    DataService.RollbackTransaction();
                    await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'enregistrement", st_err + "<\br>" + ex.ToString());
                    return false;
                }

            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'enregistrement", st_err + "<\br>" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// F1 action: saves and then reloads. The reload runs even when the save returned false,
        /// which discards the unsaved in-memory letters.
        /// </summary>
        private async Task Enregistrer()
        {
            try
            {
                await EnregistrerLettrage();
                await RecupererEcritures();
            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Loads the next ("S") or previous ("P") account after saving pending lettering. When
        /// nothing is found from the current account, it retries once from 0 for "S" or 999999999
        /// for "P", so the search wraps around the list; the retry passes postecour, which prevents
        /// any further retry.
        /// </summary>
        private async Task CompteSuivantPrecedant(string SouP, int? postecour = null)
        {
            try
            {
                m_isLoading = true;
                if (!await EnregistrerLettrage())
                {
                    return;
                }

                // Same open or closed rule as RecupererEcritures: null for an open period.
                int? exo_id = !string.IsNullOrEmpty(m_exo.Ec_cloture) ? ((int)m_exo.Ec_id) : (int?)null;
                int poste_courant = 0;
                if (postecour == null)
                {
                    if ((m_type_compte == "C") && (this.m_ecriture_client == true))
                    {
                        poste_courant = m_client_selectionne.Csc_client_id;
                    }
                    else
                    {
                        poste_courant = m_poste_selectionne.Pc_poste;
                    }

                }
                else
                {
                    poste_courant = (int)postecour;
                }



                var result = await EcritureComptable.RecupererEcrituresParCompteSuivantPrecedantExoDates(exo_id, SouP, m_type_compte, m_ecriture_client, m_mode, poste_courant, m_exo.Ec_debut, m_Debut, m_Fin, DataService, DialogService);
                // The first line of the result gives the new account number and label, since no
                // dialog is used here.
                if ((result != null) && (result.Count() > 0))
                {
                    m_Ecritures_Comptables = result;
                    if ((m_type_compte == "C") && (this.m_ecriture_client == true))
                    {
                        // The client is rebuilt from the line itself: Ec_poste holds the client id
                        // and Pc_intitule the name, with an empty first name.
                        m_client_selectionne = new ClientSelectionCompta() { Csc_client_id = (int)m_Ecritures_Comptables.First().Ec_poste, Csc_nom = m_Ecritures_Comptables.First().Pc_intitule, Csc_prenom = "" };
                        m_lib_compte = m_client_selectionne.Csc_client_id.ToString() + "  " + m_client_selectionne.Csc_nom_complet;
                    }
                    else
                    {
                        m_poste_selectionne = new PlanComptable() { Pc_poste = (int)m_Ecritures_Comptables.First().Ec_poste, Pc_intitule = m_Ecritures_Comptables.First().Pc_intitule };
                        m_lib_compte = m_poste_selectionne.Pc_poste.ToString() + "  " + m_poste_selectionne.Pc_intitule;
                    }

                    // Lettering or pointing is decided for the new account before the totals and
                    // before any row can be clicked.
                    await LettrageOuPointage();

                    await CalculerSoldes();
                    await m_grid_ecritures.Refresh();
                    if (m_Ecritures_Comptables.Count > 0)
                    {
                        await m_grid_ecritures.SelectRowAsync(0);
                    }

                }
                else if (postecour == null)
                {
                    if (SouP == "S")
                    {
                        await CompteSuivantPrecedant(SouP, 0);
                    }
                    else
                    {
                        await CompteSuivantPrecedant(SouP, 999999999);
                    }
                }
            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally{
                m_isLoading = false;
            }
        }

        /// <summary>
        /// Turns on the Solde_db column; it also adds that column to the Excel export, and nothing
        /// here turns it off.
        /// </summary>
        private async Task AfficherColonneSolde()
        {
            try
            {
                this.m_affiche_col_solde = true;
                await this.m_grid_ecritures.Refresh();
            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                StateHasChanged();
            }
        }

        /// <summary>
        /// Turns on the entry-information columns for the grid and the Excel export; there is no
        /// matching switch-off here.
        /// </summary>
        private async Task AfficherInfosSaisies()
        {
            try
            {
                this.m_affiche_dates_saisie = true;
                await this.m_grid_ecritures.Refresh();
            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                StateHasChanged();
            }
        }

        /// <summary>
        /// Moves the rows selected in the grid to another account or client after VerifierModifOK
        /// accepts them, a destination is picked and the user confirms. The updates run in one
        /// transaction, and the list is then reloaded for the account still selected.
        /// </summary>
        private async Task ModifierCompte()
        {
            string st_err = "";
            try
            {
                if (await VerifierModifOK() == false)
                {
                    return;
                }
                int comptedest = 0;
                string lib = "";
                await DisableKeyboardEvents();
                if ((m_type_compte == "C") && (this.m_ecriture_client == true))
                {
                    #region client 

                    DialogParameters parametres = new DialogParameters();
                    parametres.Add("m_forcer_selection", false);
                    DialogOptions opt = new DialogOptions() { BackdropClick = false, CloseButton = false, MaxWidth = MaxWidth.ExtraLarge, FullWidth = true };

                    IDialogReference? showDialog = await DialogService.ShowAsync<DialogListeClients>("Sélection d'un client", parametres, opt);
                    ClientSelectionCompta? res = await showDialog.GetReturnValueAsync<ClientSelectionCompta>();
                    if (res != null)
                    {
                        comptedest = res.Csc_client_id;
                        lib = res.Csc_client_id + "  " + res.Csc_nom_complet;
                    }
                    else
                    {
                        await MessageService.AfficherMessage("Sélection non validée", " Annulation modification compte");
                        return;
                    }

                    #endregion
                }
                else
                {
                    #region fournisseur
                    // Filter 0 is passed to the plan dialog here, unlike the 401 or 41 used by
                    // ChoixCompte.
                    var poste_filtre = 0;

                    DialogParameters parametres = new DialogParameters();
                    parametres.Add("m_poste_filtre", poste_filtre);
                    DialogOptions opt = new DialogOptions() { BackdropClick = false, CloseButton = true, MaxWidth = MaxWidth.ExtraLarge, FullWidth = true };

                    IDialogReference? showDialog = await DialogService.ShowAsync<DialogPlanComptable2>("Selection de plan comptable", parametres, opt);
                    PlanComptable? res = await showDialog.GetReturnValueAsync<PlanComptable>();
                    if (res != null)
                    {
                        comptedest = res.Pc_poste;
                        lib = res.Pc_poste + "  " + res.Pc_intitule;
                        // The centralizing client post from Parametrage is refused as a
                        // destination, as VerifierModifOK already refuses it as a source.
                        if (comptedest == Parametrage.Poste_client_centralisateur)
                        {
                            await MessageService.AfficherMessage("Sélection non valide", "Vous ne pouvez pas modifier pour compte centralisateur client");
                            return;
                        }
                    }
                    else
                    {
                        await MessageService.AfficherMessage("Sélection non validée", " Annulation modification compte");
                        return;
                    }

                    #endregion
                }



                if (await MessageService.PoserQuestionOuiNon("Validation", "Voulez vous modifier le compte des écritures sélectionnées pour le compte " + lib + " ?", "Oui", "Non"))
                {
                    try
                    {
                        m_cancellationToken = new CancellationTokenSource();
                        m_cancellationToken.CancelAfter(System.TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                        await DataService.BeginTransactionAsync();

                        string stup = "update ecriture_comptable set ec_poste=@poste  where ec_id=@ec_id ";

                        if (m_ecriture_client == true && m_type_compte == "C")
                        {
                            stup = "update ecriture_client set ec_client=@poste  where ec_id=@ec_id ";
                        }

                        // The selection is read after the dialogs and confirmation, so it is the
                        // selection at that moment that gets moved.
                        List<EcritureComptable> liste = m_grid_ecritures.SelectedRecords;

                        // The destination stays the same for every row; only ec_id changes on each
                        // pass.
                        var params_sql = new Dictionary<string, object>() { { "poste", comptedest }, { "ec_id", null } };
                        foreach (EcritureComptable ec in liste)
                        {


                            params_sql["ec_id"] = ec.Ec_id;

                            await DataService.ExecuteAsync(stup, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);

                        }

                        DataService.CommitTransaction();
                        await MessageService.AfficherMessage("Action validée", "Modification effectuée avec succès");
                        // Reload from the database so the grid reflects the changed account values
                        // and totals.
                        await RecupererEcritures();
                        await m_grid_ecritures.Refresh();
                        

                    }
                    catch (System.Exception ex)
                    {
                        // Any failing row rolls back every move made in this batch.
                        DataService.RollbackTransaction();
                        await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'enregistrement", st_err + "<\br>" + ex.ToString());
                    }

                }
                else
                {
                    await MessageService.AfficherMessage("Action annulée", " Annulation modification compte");
                    return;
                }
            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                StateHasChanged();
            }
        }

        /// <summary>
        /// Checks run in this order and stop at the first failure, which shows its own message and
        /// returns false: closed period, empty selection, a validated row, a date at or before a
        /// lock, a lettered row, a row with a non-blank Ec_lt, and a current account equal to the
        /// centralizing client post.
        /// </summary>
        private async Task<bool> VerifierModifOK()
        {
            try
            {
                if(!string.IsNullOrEmpty(m_exo.Ec_cloture))
                {
                    await MessageService.AfficherMessage("Erreur", "Des écritures d'un exercice cloturé ne peuvent être modifiées !\nOpération annulée...");
                    return false;
                }

                List<EcritureComptable> liste = m_grid_ecritures.SelectedRecords;

                if (liste == null || liste.Count <= 0)
                {
                    await MessageService.AfficherMessage("Erreur", "La liste de sélection est vide !\nOpération annulée...");
                    return false;
                }

                EcritureComptable? ecr_validee = liste.Where(x => x.Ec_date_valid != null).FirstOrDefault();

                if (ecr_validee != null)
                {
                    await MessageService.AfficherMessage("Erreur", "Des écritures validées ne peuvent être modifiées !\nOpération annulée...");
                    return false;
                }

                // Only the earliest date is passed to VerifierDate, so one check covers the whole
                // selection.
                DateTime date_mini = liste.Select(x => x.Ec_date_ecr).Min();

                if (await VerificationComptable.VerifierDate(date_mini, DataService, DialogService) == false)
                {
                    await MessageService.AfficherMessage("Erreur", "Des écritures dont la date est inférieure à une date de verrou ne peuvent être modifiées !\nOpération annulée...");
                    return false;
                }

                // Lettered rows must be unlettered first; any non-blank letter, including "P",
                // blocks the move.
                EcritureComptable? ecr_lettree = liste.Where(x => x.Ec_lettrage != null && x.Ec_lettrage.Trim().Length > 0).FirstOrDefault();

                if (ecr_lettree != null)
                {
                    await MessageService.AfficherMessage("Erreur", "Des écritures dans la sélection sont lettrées , vous devez les délettrer avant de pouvoir les changer de compte !\nOpération annulée...");
                    return false;
                }

                EcritureComptable? ecr_justif = liste.Where(x => x.Ec_lt != null && x.Ec_lt.Trim().Length > 0).FirstOrDefault();

                if (ecr_justif != null)
                {
                    await MessageService.AfficherMessage("Erreur", "Des écritures de justification de solde ne peuvent être modifiées !\nOpération annulée...");
                    return false;
                }

                if ((m_poste_selectionne != null) && (m_poste_selectionne.Pc_poste == Parametrage.Poste_client_centralisateur))
                {
                    await MessageService.AfficherMessage("Sélection non valide", "Vous ne pouvez pas modifier pour compte centralisateur client");
                    return false;
                }


                return true;

            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Builds CSV text from a table object: one record per line with a text debit or credit,
        /// and a file name made of post, account name and timestamp.
        /// </summary>
        private async Task ExportVersCSVPASFAIT(Tab_EcrituresComptables tab)
        {
            try
            {
                List<EcritureData> donnees_formatees = null;
                string nom_fichier = "";

                if (tab.m_Ecritures_Comptable == null || tab.m_Ecritures_Comptable.Count <= 0)
                {
                    Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                // Debit is filled only for "D"; every other Ec_deb_cred value goes to Credit. The
                // empty string keeps the other column blank.
                donnees_formatees = tab.m_Ecritures_Comptable.Select(e => new EcritureData
                {
                    Date = e.Ec_date_ecr,
                    JO = e.Ec_journal,
                    Libelle = e.Ec_libelle,
                    Reference = e.Ec_ref,
                    Debit = e.Ec_deb_cred == "D" ? e.Ec_montant.ToString() : "",
                    Credit = e.Ec_deb_cred != "D" ? e.Ec_montant.ToString() : "",
                    Lettrage = e.Ec_lettrage
                }).ToList();

                // The timestamp uses day-month-year and hour-minute-second with dashes and an
                // underscore, so the name contains no slash or colon.
                nom_fichier = $"{tab.m_poste_plan_comptable}_{tab.m_nom_compte}_{DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss")}.csv";

                var colonnesConfig = new Dictionary<string, ColonneExcel>
{
    { "Date", new ColonneExcel { Entete = "Date" } },
    { "JO", new ColonneExcel { Entete = "JO." } },
    { "Libelle", new ColonneExcel { Entete = "Libellé" } },
    { "Reference", new ColonneExcel { Entete = "Référence" } },
    { "Debit", new ColonneExcel { Entete = "Débit" } },
    { "Credit", new ColonneExcel { Entete = "Crédit" } },
    { "Lettrage", new ColonneExcel { Entete = "Lettrage" } }

};

                string csv = await CSVService.ExportToCsvAsync(
                donnees_formatees,
                nom_fichier,
                colonnesConfig);

                if (csv == null)
                    return;

                List<(byte[] fileContents, string fileName, string contentType)> fichiers = new List<(byte[], string, string)>
{
    ( System.Text.Encoding.UTF8.GetBytes(csv), nom_fichier, "text/csv")
};



            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return;
            }

        }

        /// <summary>
        /// Exports the loaded rows to Excel. Columns are keyed by EcritureComptable property names,
        /// and the optional ones follow the same two display flags as the grid, so the file matches
        /// what is shown.
        /// </summary>
        private async Task ExportVersExcel()
        {

            try
            {
                string _nom = "Extrait de compte " + m_lib_compte + "_" + m_exo_lib;
                // The file name is tagged when the list was loaded without lettered rows, so
                // readers know the extract is partial.
                if ((m_mode == m_mode_lettrage) || (m_mode == m_mode_non_let))
                {
                    _nom += "_ NON LETTREES ";
                }

                _nom += "_" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + ".xlsx";

                // The name is built first, but nothing is exported when the list is empty; a
                // warning is shown instead.
                if (m_Ecritures_Comptables == null || m_Ecritures_Comptables.Count <= 0)
                {
                    Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }


                // Configuration des colonnes Excel
                var colonnesConfig = new Dictionary<string, ColonneExcel>
{
    { "Ec_date_ecr", new ColonneExcel { Entete = "Date",Largeur=12f} },
    { "Ec_journal",  new ColonneExcel { Entete = "JO",Largeur=6f} },
     { "Ec_libelle",  new ColonneExcel { Entete = "Libellé",Largeur=30f} },
    { "Ec_ref",  new ColonneExcel { Entete = "Référence",Largeur=12f } },
    { "Ec_montant_debit",  new ColonneExcel { Entete = "Débit",Largeur=20f} },
    { "Ec_montant_credit",  new ColonneExcel { Entete = "Crédit",Largeur=20f} },
    { "Ec_lettrage",  new ColonneExcel { Entete = "Lettrage",Largeur=10f} }

};

                if (this.m_affiche_col_solde == true)
                {
                    colonnesConfig.Add("Solde_db", new ColonneExcel { Entete = "Solde Db", Largeur = 20f });
                }

                if (this.m_affiche_dates_saisie == true)
                {
                    colonnesConfig.Add("Ec_date_util", new ColonneExcel { Entete = "Date saisie", Largeur = 12f });
                    colonnesConfig.Add("Ec_util", new ColonneExcel { Entete = "Util", Largeur = 5f });
                    colonnesConfig.Add("Ec_id", new ColonneExcel { Entete = "ID", Largeur = 10f });
                    colonnesConfig.Add("Ec_date_valid", new ColonneExcel { Entete = "Date valid", Largeur = 12f });
                    colonnesConfig.Add("Ec_lt", new ColonneExcel { Entete = "Lt", Largeur = 6f });
                }


                // Génération Excel
                byte[] excelBytes = await ExcelService.ExportToExcelAsync(
                    m_Ecritures_Comptables,
                    _nom,
                    colonnesConfig);

                if (excelBytes == null)
                    return;





            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return;
            }

        }
        /// <summary>
        /// Prints the loaded rows to PDF. The user chooses the balance column here, independently
        /// of the grid's display flag.
        /// </summary>
        async Task ExportVersPDF()
        {


            try
            {
                string _titre = "Extrait de compte " + m_lib_compte + " " + m_exo_lib;
                if ((m_mode == m_mode_lettrage) || (m_mode == m_mode_non_let))
                {
                    _titre = _titre + " _ écritures non lettrées ";
                }


                // ToShortDateString in the period label can contain "/", which is replaced so the
                // file name stays valid; the current company name is appended.
                string nom_fichier = (_titre + " " + Societe.Societe_en_cours.Soc_raison_sociale).Replace("/", "_") + ".pdf";

                if (m_Ecritures_Comptables == null || m_Ecritures_Comptables.Count <= 0)
                {
                    Snackbar.Add("Impression annulée car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                // The answer goes straight to GenerateTableau_PDFAsync and decides the column list
                // and widths there.
                bool affichercolsolde = await MessageService.PoserQuestionOuiNon("Affichage colonne solde", "Voulez vous afficher la colonne solde ?", "Oui", "Non");


                // Génération du PDF et téléchargement
                byte[] pdfBytes = await GenerateTableau_PDFAsync(
                    nom_fichier,
                    m_Ecritures_Comptables, affichercolsolde);

                if (pdfBytes == null)
                    return;
            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return;
            }

        }
        /// <summary>
        /// Builds an A4 document in memory: a centered title block, an edit date, a table of the
        /// given rows, then the account balance and lettered totals, and sends the bytes to the
        /// download service. Returns null on error.
        /// </summary>
        public async Task<byte[]> GenerateTableau_PDFAsync(string nom_fichier, List<EcritureComptable> donnees, bool affichercolsolde)
        {
            try
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // Margins in points, in iText order: left, right, top, bottom.
                    Document document = new Document(PageSize.A4, 10, 10, 20, 20);
                    PdfWriter writer = PdfWriter.GetInstance(document, memoryStream);
                    writer.PageEvent = new Helper.PdfEventHelper();
                    document.Open();

                    // =============================
                    // Titre et informations générales
                    // =============================
                    Phrase phrase = new Phrase();
                    string _titre = "Extrait de compte " + m_lib_compte + " " + m_exo_lib;
                    if ((m_mode == m_mode_lettrage) || (m_mode == m_mode_non_let))
                    {
                        _titre = _titre + " _ écritures non lettrées ";
                    }

                    phrase.Add(new Chunk(_titre, PDFService.m_font_bold));
                    phrase.Add(new Chunk(Environment.NewLine));

                    Societe? soc = Societe.Societe_en_cours;
                    if (soc != null)
                    {
                        phrase.Add(new Chunk(soc.Soc_Nom_Courant + " ( " + soc.Soc_raison_sociale + " ) ", PDFService.m_font_bold));
                    }
                    phrase.Add(new Chunk(Environment.NewLine));

                    // Three-column table with one cell spanning all three; it only centers the
                    // title and company lines over the usable width.
                    PdfPTable pdfTable_0 = new PdfPTable(3)
                    {
                        SpacingAfter = 10,
                        TotalWidth = document.PageSize.Width - document.LeftMargin - document.RightMargin
                    };
                    pdfTable_0.SetWidths(new float[] { 70, 15, 15 });
                    PdfPCell cell6 = new PdfPCell(phrase)
                    {
                        HorizontalAlignment = Element.ALIGN_CENTER,
                        Border = 0,
                        Colspan = 3
                    };
                    pdfTable_0.AddCell(cell6);

                    document.Add(pdfTable_0);

                    string str = "Edité le " + DateTime.Today.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
                    Paragraph p = new Paragraph(str, PDFService.m_font_normal)
                    {
                        Alignment = Element.ALIGN_LEFT
                    };
                    document.Add(p);


                    // Définition des colonnes à afficher
                    var colonnesAvecHeaders = new Dictionary<string, string>
{
    { "Ec_date_ecr", "Date" },
    { "Ec_journal", "JO" },
    { "Ec_libelle", "Libellé" },
    { "Ec_ref", "Référence" },
    { "Ec_montant_debit", "Débit" },
    { "Ec_montant_credit", "Credit" },
    { "Ec_lettrage", "LL" }
};

                    // Header and cells are both produced by enumerating this dictionary, so its
                    // insertion order is the column order.
                    if (affichercolsolde == true)
                    {
                        colonnesAvecHeaders.Add("Solde_db", "Solde Db");
                    }

                    int nbcol = colonnesAvecHeaders.Count;

                    // Tableau PDF
                    PdfPTable table = new PdfPTable(nbcol)
                    {
                        WidthPercentage = 100,
                        SpacingBefore = 10,
                        SpacingAfter = 10
                    };

                    // SetWidths needs exactly one width per column: seven without the balance
                    // column and eight with it. A new column in the dictionary needs a matching
                    // entry here.
                    float[] headerwidths = new float[] { 12, 6, 30, 12, 20, 20, 5 };

                    if (affichercolsolde == true)
                        headerwidths = new float[] { 12, 6, 30, 12, 15, 15, 5, 15 };

                    table.SetWidths(headerwidths);
                    // Entêtes
                    for (int i = 0; i < colonnesAvecHeaders.Count; i++)
                    {
                        var entete = colonnesAvecHeaders.ElementAt(i);
                        PdfPCell cell = new PdfPCell(new Phrase(entete.Value, PDFService.m_font_normal))
                        {
                            HorizontalAlignment = Element.ALIGN_CENTER,
                            VerticalAlignment = Element.ALIGN_MIDDLE
                        };
                        table.AddCell(cell);

                    }


                    // Données
                    foreach (var d in donnees)
                    {
                        foreach (var col in colonnesAvecHeaders)
                        {
                            // Values are read by property name through reflection; a missing
                            // property or a null value prints as an empty string.
                            var r = typeof(EcritureComptable).GetProperty(col.Key)?.GetValue(d)?.ToString() ?? "";

                            int align = 0;
                            // Alignment values follow iText: 0 left, 1 center, 2 right. Columns
                            // not listed, such as the label and reference, stay left-aligned.
                            switch (col.Key.Trim())
                            {
                                case "Ec_poste":
                                case "Ec_journal":
                                    align = 1;
                                    break;
                                case "Ec_lettrage":
                                    align = 1;
                                    break;
                                case "Ec_montant_debit":
                                    align = 2;
                                    // Amounts use the "N" format of the current culture, with
                                    // group separators; a null amount prints as blank.
                                    r = (d.Ec_montant_debit == null) ? "" : ((decimal)d.Ec_montant_debit).ToString("N", System.Globalization.CultureInfo.CurrentCulture);
                                    break;
                                case "Ec_montant_credit":
                                    align = 2;
                                    r = (d.Ec_montant_credit == null) ? "" : ((decimal)d.Ec_montant_credit).ToString("N", System.Globalization.CultureInfo.CurrentCulture);
                                    break;
                                case "Ec_date_ecr":
                                    align = 1;
                                    r = d.Ec_date_ecr.ToShortDateString();
                                    break;
                                case "Solde_db":
                                    align = 2;
                                    break;
                            }




                            float margin = 0.2f;
                            float newCellHeight = 15f;
                            // Padding is added only when the text needs more than the fixed
                            // 15-point row. Example: a font of size 8 gives 8 + 0.8 = 8.8, which
                            // is below 15, so the padding stays 0.
                            float cellContentHeight = PDFService.m_font_normal.Size + margin * 4;
                            float verticalPadding = 0;

                            if (newCellHeight < cellContentHeight)
                            {
                                verticalPadding = (cellContentHeight - newCellHeight) / 2;
                            }

                            PdfPCell cell = new PdfPCell(new Phrase(r, PDFService.m_font_normal))
                            {
                                 BorderWidth = margin,
                                BorderColor = BaseColor.Black,
                                HorizontalAlignment = align,
                                VerticalAlignment = Element.ALIGN_MIDDLE,
                                PaddingTop = verticalPadding,
                                PaddingBottom = verticalPadding,
                                FixedHeight = newCellHeight
                            };
                            table.AddCell(cell);
                        }
                    }

                    document.Add(table);

                    // Example: debit 1500 and credit 1200 print "300.00 Db"; debit 1000 and credit
                    // 1200 print "200.00 Cr"; equal totals print "0.00 Db". Separators follow the
                    // current culture.
                    string st_solde = (m_deb - m_cred).ToString("N2") + " Db";
                    if (m_cred > m_deb)
                        st_solde = (m_cred - m_deb).ToString("N2") + " Cr";
                    str = "Solde au " + m_Fin.ToShortDateString() + " : " + st_solde;
                    // These are the running lettered totals, including letters assigned on screen
                    // and not yet saved.
                    str += "\nEcritures lettrées : " + m_deb_let.ToString("N2") + " Db  /  " + m_cred_let.ToString("N2") + " Cr ";

                    p = new Paragraph(str, PDFService.m_font_normal)
                    {
                        Alignment = Element.ALIGN_LEFT
                    };
                    document.Add(p);


                    // Finaliser et convertir en byte[]
                    document.Close();
                    // The document is closed before the buffer is read, so all pages are written
                    // into the stream.
                    byte[] bytes_fichier_pdf = memoryStream.ToArray();


                    // Download happens here, before the bytes are returned to the caller.
                    await PDFService.m_fileDownloadService.TelechargerFichierPDF(nom_fichier, bytes_fichier_pdf);

                    return bytes_fichier_pdf;


                }
            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return null;
            }
        }


        /// <summary>
        /// Calls the JavaScript function adjustGridContainerHeight and then redraws.
        /// </summary>
        private async Task ResizeGrid()
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("adjustGridContainerHeight");
                this.StateHasChanged();
            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }

        }


        /// <summary>
        /// Enter in the mode combo moves focus to the start date, provided a mode value is present.
        /// </summary>
        public async void ComboModeKeyPressed(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
        {
            try
            {

                if (args.Key == "Enter")
                {
                    if (m_mode == null)
                    {
                        return;
                    }

                    await combo_mode.FocusOutAsync();
                    await dt_debut.FocusAsync();


                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// affichage couleur ecritures 
        /// </summary>
        /// <param name="args"></param>
        private async void RowBound(RowDataBoundEventArgs<EcritureComptable> args)
        {

            try
            {
                // A lettered row is colored by whether its whole group balances. Example: D 100
                // and C 100 give "coul_eq"; D 100 and C 60 give "coul_non_eq". Nullable Sum skips
                // the missing side of each row.
                if ((args.Data.Ec_lettrage != null) && (args.Data.Ec_lettrage.Trim().Length > 0))
                {
                    decimal cred = m_Ecritures_Comptables.Where(x => x.Ec_lettrage == args.Data.Ec_lettrage).Select(x => x.Ec_montant_credit).Sum().Value;
                    decimal deb = m_Ecritures_Comptables.Where(x => x.Ec_lettrage == args.Data.Ec_lettrage).Select(x => x.Ec_montant_debit).Sum().Value;
                    if (deb != cred)
                    {
                        args.Row.AddClass(new string[] { "coul_non_eq" });
                    }
                    else
                    {
                        args.Row.AddClass(new string[] { "coul_eq" });
                    }

                    return;
                }


                // For an unlettered row, when the running lettered totals differ, a row whose
                // amount equals the gap is highlighted as a candidate. Example: credit 500 against
                // debit 380 leaves a gap of 120, so debit rows of exactly 120 get "matched".
                if (m_cred_let != m_deb_let)
                {
                    if (m_cred_let > m_deb_let)
                    {
                        if (args.Data.Ec_montant_debit == m_cred_let - m_deb_let)
                        {
                            args.Row.AddClass(new string[] { "matched" });
                        }
                    }
                    else
                    {
                        if (args.Data.Ec_montant_credit == m_deb_let - m_cred_let)
                        {
                            args.Row.AddClass(new string[] { "matched" });
                        }
                    }
                }
                // Every unlettered row also gets "coul_eq", the matched ones included.
                args.Row.AddClass(new string[] { "coul_eq" });

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }

        }

        private async void CustomizeCell(QueryCellInfoEventArgs<EcritureComptable> args)
        {
        }

        /// <summary>
        /// Double-clicking a row has the same effect as Enter on it: the row's letter is toggled.
        /// </summary>
        private async Task RecordDoubleClickHandler(RecordDoubleClickEventArgs<EcritureComptable> args)
        {
            try
            {

                await LettrerLigne(args.RowIndex, args.RowData);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Enter on the start date moves focus to the end date after a 150 ms pause; m_validerDate
        /// blocks a second Enter until the move is finished.
        /// </summary>
        public async Task DateDebutKeyPressed(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
        {
            if (args.Key == "Enter" && m_validerDate == false)
            {
                m_validerDate = true;
                try
                {
                    await dt_debut.FocusOutAsync();
                    await Task.Delay(150);
                    await dt_fin.FocusAsync();
                }
                catch (System.Exception ex)
                {
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                }
                finally
                {
                    m_validerDate = false;
                }


            }
        }
        /// <summary>
        /// Enter on the end date is what loads the lines: focus leaves the picker, there is a 150
        /// ms pause, and RecupererEcritures runs with m_Debut and m_Fin as they now stand.
        /// </summary>
        public async Task DateFinKeyPressed(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
        {
            if (args.Key == "Enter" && m_validerDate == false)
            {
                m_validerDate = true;
                try
                {
                    await dt_fin.FocusOutAsync();
                    await Task.Delay(150);
                    await RecupererEcritures();

                }
                catch (System.Exception ex)
                {
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                }
                finally
                {
                    m_validerDate = false;
                }


            }
        }

        private async Task DateValueChangeHandler(Syncfusion.Blazor.Calendars.ChangedEventArgs<DateTime> args)
        {
        }

        /// <summary>
        /// Asks JavaScript to select the element with the given id when a date picker gets focus.
        /// </summary>
        private async void DateTimeFocusHandler(Syncfusion.Blazor.Calendars.FocusEventArgs args, string id)
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("selectElement", id);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        public async void KeyDownHandler(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args, EcritureComptable ecr, string nom_colonne_actuelle)
        {
        }




        public async Task GridOnKeyup(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
        {
            try
            {

                if (args.Key == "Enter")
                {



                }

            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Grid shortcuts: Enter toggles the selected row and selects the following index, so
        /// repeated Enter letters rows one after another; F1 saves and reloads; the right arrow
        /// loads the next account and the left arrow the previous one.
        /// </summary>
        public async Task GridOnKeyDown(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
        {
            try
            {

                if (args.Code == "Enter")
                {

                    var ecr = m_grid_ecritures.SelectedRecords.FirstOrDefault();
                    // The index is read before LettrerLigne, whose grid refresh may change the
                    // selection.
                    int inde = m_grid_ecritures.SelectedRowIndex;
                    if (ecr != null)
                    {
                        await LettrerLigne(inde, ecr);
                    }
                    if (inde < m_Ecritures_Comptables.Count)
                    {
                        await m_grid_ecritures.SelectRowAsync(inde + 1);
                    }



                }
                else
                {
                    // F1: 
                    if (args.Key == "F1")
                    {
                        await Enregistrer();
                    }
                    else
                    {
                        // fleche droite
                        if (args.Key == "ArrowRight")
                        {
                            await CompteSuivantPrecedant("S");

                        }
                        else
                        {
                            // fleche gauche
                            if (args.Key == "ArrowLeft")
                            {
                                await CompteSuivantPrecedant("P");
                            }
                        }


                    }


                }
            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }


        public async Task GridOnKeyPress(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
        {
            try
            {

                if (args.Code == "Enter")
                {



                }


            }
            catch (System.Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Creates a new reference on each call and registers it with JavaScript under "page"; many
        /// finally blocks call this to restore the shortcuts after a dialog.
        /// </summary>
        private async Task InitKeyboardEvents()
        {
            m_dotNetHelper = DotNetObjectReference.Create(this);
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "page");
        }
        /// <summary>
        /// Unregisters the JavaScript handlers and disposes the current reference, so no callbacks
        /// reach this instance while a dialog is open or after the page closes.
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }

        }


        public string pressedKey { get; set; }


        /// <summary>
        /// Called from JavaScript on key down; it only records the key name in pressedKey.
        /// </summary>
        [JSInvokable("OnKeyDown")]
        public async void OnKeyDown(string key)
        {
            try
            {
                this.pressedKey = key;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Date pair that starts at today for both ends; one instance is held in Date_model.
        /// </summary>
        public class DateModel
        {
            public DateTime m_Debut { get; set; } = DateTime.Today;
            public DateTime m_Fin { get; set; } = DateTime.Today;
        }
    }

}
