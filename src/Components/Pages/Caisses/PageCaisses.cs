/*
 * Blazor page at /caisses that lists cash registers (caisses) in a Syncfusion grid: the
 * not-yet-closed ones when the URL option is "R", the closed ones otherwise. Each grid row has a
 * detail row that shows that register's sub-registers. Loading runs ChargerPage, then
 * RecupCaisses, then TrierListe, which fills m_liste_caisses and then the filtered
 * m_liste_caisses_affiches bound to the grid; the search box reruns TrierListe and, after a short
 * debounce, reselects the first row. Grid and search-box references exist only after the first
 * render, so OnAfterRenderAsync does the resize, focus and JavaScript key registration that drive
 * the arrow and Enter handlers through m_index_ligne_selection. Context menus open related pages
 * in new tabs, the Editions menu exports the grid, and FermerPage removes the location and
 * keyboard subscriptions on navigation away or disposal.
 */
using BraleZo.Siteweb.Services;
using System.Text;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Helper;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Popups;
using MudBlazor;
using System.Linq.Expressions;
using Microsoft.JSInterop;
using BraleZo.Siteweb.Classe.Caisses;
using MethodBoundaryAspect.Fody.Attributes;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Inputs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Blazored.LocalStorage;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace BraleZo.Siteweb.Components.Pages.Caisses
{
    /// <summary>
    /// Only users in one of the four listed roles can reach the page. The route has no parameters,
    /// so the "option" value comes from the query string and is read by hand in ChargerPage, not
    /// bound by the router.
    /// </summary>
    [Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE")]
    [Route("/caisses")]
    public class PageCaisses : ComponentBase, IDisposable
    {
        [Inject] private CircuitStateService CircuitStateService { get; set; } = default;
        [Inject] private IUpdateService UpdateService { get; set; }
        /// <summary>
        /// Shows the yes/no confirmation that every context-menu action asks before opening a new
        /// tab, and the message for an unexpected menu item id.
        /// </summary>
        [Inject] private IMessageService MessageService { get; set; }
        /// <summary>
        /// Supplies the fonts (m_font_bold, m_font_normal) and the download helper that
        /// GenerateTableau_PDFAsync uses to build and send its PDF.
        /// </summary>
        [Inject] private PDFService PDFService { get; set; }
        [Inject] private ODSService ODSService { get; set; }
        [Inject] private CSVService CSVService { get; set; }
        [Inject] ExcelService ExcelService { get; set; }
        [Inject] IEmailService EmailService { get; set; }
        [Inject] IFileDownloadService FileDownloadService { get; set; }
        /// <summary>
        /// Used for every JavaScript call on the page: grid height adjustment, opening a new tab,
        /// and registering or removing the keyboard listener.
        /// </summary>
        [Inject] private IJSRuntime JSRuntime { get; set; }
        [Inject] private ProtectedSessionStorage ProtectedSessionStore { get; set; }
        [Inject] ISnackbar Snackbar { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; }
        /// <summary>
        /// Passed to the static Caisse and Sous_caisse loaders in RecupCaisses, together with
        /// DialogService for their own error reporting.
        /// </summary>
        [Inject] private IDataService DataService { set; get; }
        [Inject] IThemeService ThemeService { get; set; }
        [Inject] private AuthService AuthService { get; set; } = null!;
        [Inject] private UtilisateurService UtilisateurService { get; set; } = null!;
        [Inject] private ParametresService ParametresService { get; set; }
        [Inject] private IUtilService UtilService { get; set; } = null!;
        /// <summary>
        /// The dialog service that every catch block hands to ClassErreur.AfficheErreur. Errors are
        /// shown to the user this way instead of being rethrown.
        /// </summary>
        [Inject] private IDialogService DialogService { get; set; }
        [Inject] private ILocalStorageService LocalStorage { get; set; }
        [Inject] private System.Net.Http.HttpClient HttpClient { get; set; }
        [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject] private SfDialogService DialogSfService { get; set; }

        /// <summary>
        /// RecupCaisses reads this value: "R" loads the registers that are not closed; null, empty
        /// or "C" loads the closed ones; any other value matches neither branch and leaves both
        /// lists as they were. ChargerPage sets it from the query string, and OnLocationChanged
        /// clears it to null before reloading.
        /// </summary>
        [Parameter] public string m_option { set; get; } // Paramètre de l'url ( C / R )
        [Parameter] public bool m_cloture { set; get; } // true Ou false pour la cloture ou la réouverture de l'état.

        /// <summary>
        /// When it is non-null, FermerPage cancels it, disposes it and sets it back to null, so a
        /// second FermerPage call skips this part.
        /// </summary>
        private CancellationTokenSource m_cancellationToken = null;
        /// <summary>
        /// The register the user picked: set by Valider (Enter key) from the grid's selected record
        /// and by a double-click when edit mode is off.
        /// </summary>
        private Caisse m_selectedCaisse = null;
        /// <summary>
        /// Index of the selected row within the grid's current view. It is the shared position that
        /// the arrow-key handlers move, SelectPremiereLigne resets to 0, and RecordClickHandler
        /// sets from a clicked row.
        /// </summary>
        private int m_index_ligne_selection;
        private bool m_isloading = false;
        /// <summary>
        /// Tracks whether all detail rows are expanded. Detail flips it after each expand or
        /// collapse, so starting at false makes the first click expand.
        /// </summary>
        private bool m_detail = false;
        /// <summary>
        /// Re-entrancy flag for the arrow-key handlers. It is checked and set under _lock, so a key
        /// press that arrives while an earlier one is still waiting on the grid returns at once
        /// instead of moving the index twice.
        /// </summary>
        private bool isSelecting = false;
        /// <summary>
        /// Used as the heading shown above the grid and as the base name of the Excel and PDF
        /// exports. RecupCaisses overwrites it according to m_option.
        /// </summary>
        string m_titre = "Caisses cloturées";
        /// <summary>
        /// Current search text. OnInput_Searchbar stores it lowercased and trimmed, and the box's
        /// ValueChanged binding stores the raw text. TrierListe matches rows against it, and
        /// ChargerPage replays it after a reload so the filter survives a change of option.
        /// </summary>
        string m_num_caisse = "";

        /// <summary>
        /// Replaced on every keystroke after the previous source is cancelled. A pending
        /// UpdateGridSelectionAsync waiting on the older token then ends with
        /// TaskCanceledException, which debounces the grid selection.
        /// </summary>
        private CancellationTokenSource? m_searchBar_CancellationTokenSource;
        /// <summary>
        /// Handle given to JavaScript so it can call the [JSInvokable] key handlers on this
        /// instance. InitKeyboardEvents creates it, and DisableKeyboardEvents disposes it.
        /// </summary>
        private DotNetObjectReference<PageCaisses>? m_dotNetHelper;
        private bool m_compteActif = true;
        /// <summary>
        /// Full list returned by the data layer for the current option. It is never shown directly:
        /// TrierListe derives the displayed list from it.
        /// </summary>
        public List<Caisse> m_liste_caisses { get; set; }
        /// <summary>
        /// The list bound as the grid's DataSource. TrierListe replaces it with a new filtered list
        /// on each search or reload.
        /// </summary>
        List<Caisse> m_liste_caisses_affiches = new List<Caisse>();
        /// <summary>
        /// One list shared by all detail grids. Each detail grid keeps only the rows whose
        /// Sc_caisse equals its own register's Cais_id.
        /// </summary>
        public List<Sous_caisse> m_liste_sous_caisses { get; set; }
        bool m_colonne_pc_actif_visible { get; set; }
        bool m_modifier_champ_poste { get; set; }
        bool m_mode_edition { get; set; }
        bool m_modification_demandee { get; set; }

        private Query? m_searchQuery { set; get; }


        WhereFilter m_ColumnPredicate = new WhereFilter();
        List<WhereFilter> Predicate = new List<WhereFilter>();

        private SfGrid<Caisse>? m_grid { get; set; }
        SfTextBox m_search_textBox;

        /// <summary>
        /// Lock object that guards isSelecting between the two arrow-key handlers.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// Wrapper over m_isloading whose setter calls StateHasChanged. Setting it therefore shows
        /// or hides the loading overlay at once, without waiting for the next render.
        /// </summary>
        private bool m_isLoading
        {
            get => m_isloading;
            set
            {
                m_isloading = value;
                StateHasChanged();
            }
        }


        /// <summary>
        /// Subscribes to LocationChanged before loading, so later URL changes reach
        /// OnLocationChanged. ChargerPage is async void and is not awaited, so initialisation
        /// returns while the data is still loading; the overlay raised by m_isLoading covers that
        /// interval.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                // Runs the base initialisation before the page subscribes to events and starts
                // loading.
                await base.OnInitializedAsync();
                NavigationManager.LocationChanged += OnLocationChanged;
                ChargerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", $"{ex}", false, true);
            }

        }

        /// <summary>
        /// Chargement de la page
        /// </summary>
        /// <param name="firstRender"></param>
        /// <returns></returns>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                // All work below needs m_grid and m_search_textBox, which component reference
                // capture sets only once the first render has produced them. Later renders
                // therefore do nothing here.
                if (!firstRender)
                { return; }

                // Redimensionner les éléments pour la mise en page des grilles
                await ResizeGrid();
                // Waits 500 ms after the resize before the search box is focused and the key
                // listener is registered.
                await Task.Delay(500);

                // focus sur la barre de recherche
                await m_search_textBox.FocusAsync();

                // Keyboard shortcuts are registered last, after the grid exists, because the arrow
                // handlers call methods on m_grid.
                await InitKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
        }


        // Evenement appelé lorsque l'URL change
        private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
        {
            try
            {
                // Même page avec une autre option : le composant est réutilisé, on recharge la liste.
                string chemin = NavigationManager.ToBaseRelativePath(e.Location).Split('?', '#')[0].TrimEnd('/');
                // Navigating between options of this same page keeps the component alive, so the
                // list is reloaded here instead of through OnInitializedAsync.
                if (String.Equals(chemin, "caisses", StringComparison.OrdinalIgnoreCase))
                {
                    // Cleared first so that ChargerPage, which writes m_option only when the new
                    // URL carries an option, falls back to the closed registers when the option is
                    // absent.
                    m_option = null;
                    ChargerPage();
                    return;
                }
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", $"{ex}", false, true);
            }
        }

        /// <summary>
        /// Delegates to FermerPage. When the user has already navigated away, FermerPage may run
        /// twice: the token part is skipped the second time because the field was set to null.
        /// </summary>
        public async void Dispose()
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
        }

        /// <summary>
        /// Tear-down shared by OnLocationChanged and Dispose, in this order: stop listening for URL
        /// changes, cancel and release the operation token, then remove the JavaScript key listener
        /// so it stops calling into this instance.
        /// </summary>
        private async void FermerPage()
        {
            try
            {
                NavigationManager.LocationChanged -= OnLocationChanged; // Désabonnement pour éviter les fuites de mémoire

                // Annuler l'opération asynchrone si nécessaire
                if (m_cancellationToken is not null)
                {
                    try
                    {
                        // Cancel is called only when no cancellation was requested yet. Whatever
                        // happens, the source is then disposed and the field reset.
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

                    }
                    // An ObjectDisposedException from the checks above is swallowed, so this line
                    // still runs and the field is still set to null.
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }

                // Supprimer les events de raccourcis clavier.
                await DisableKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", $"{ex}", false, true);
            }
        }

        /// <summary>
        /// Reads the option from the current URL, loads the matching registers, then reapplies any
        /// search text. For "/caisses?option=R", ParseQueryString returns "R". When there is no
        /// option, m_option keeps its current value, which OnLocationChanged has set to null for a
        /// reload.
        /// </summary>
        private async void ChargerPage()
        {
            m_isLoading = true;
            try
            {
                // récupération des paramètres de l'url
                string query = NavigationManager.ToAbsoluteUri(NavigationManager.Uri).Query;
                // Returns null when the query has no "option" key, which the check below treats
                // like an empty value.
                string option = System.Web.HttpUtility.ParseQueryString(query).Get("option");

                if (!String.IsNullOrEmpty(option))
                {
                    m_option = option;
                }

                // récupère les caisses
                await RecupCaisses();
                // TrierListe inside RecupCaisses has already filtered on m_num_caisse. Replaying
                // the text through OnInput_Searchbar also schedules the first-row selection and
                // the return of focus to the search box. Text of one or two characters only
                // schedules these, without filtering again.
                if (!String.IsNullOrEmpty( m_num_caisse))
                {
                    OnInput_Searchbar(new InputEventArgs { Value = m_num_caisse }); 
                }
                
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);

            }
            finally
            {
                // RecupCaisses already clears the flag in its own finally; clearing it here as
                // well also covers an exception in the search replay.
                m_isLoading = false;
            }
        }

        /// <summary>
        /// Redimensionner le conteneur
        /// </summary>
        private async Task ResizeGrid()
        {
            try
            // Appel de la fonction JavaScript
            {
                await JSRuntime.InvokeVoidAsync("adjustGridContainerHeight");
                StateHasChanged();  // Forcer le re-render après l'appel JS
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
        }

        /// <summary>
        /// Takes the first selected record as the chosen register. The grid is in single-row
        /// selection mode, so there is at most one record. When nothing is selected,
        /// m_selectedCaisse keeps its previous value.
        /// </summary>
        private async void Valider()
        {
            try
            {
                List<Caisse> selectedData = await m_grid.GetSelectedRecordsAsync();
                if (selectedData != null && selectedData.Count > 0)
                {
                    m_selectedCaisse = selectedData[0];
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
        }

        /// <summary>
        /// Expands or collapses every detail row together, following m_detail rather than the rows'
        /// actual state. The finally block re-renders in both cases, including after an error.
        /// </summary>
        private async Task Detail()
        {
            try
            {
                if (!m_detail)
                {
                    await m_grid.ExpandAllDetailRowAsync();  // Développer le détail des lignes

                    m_detail = true;
                }
                else
                {
                    await m_grid.CollapseAllDetailRowAsync();  // Réduire le détail des lignes

                    m_detail = false;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
            finally
            {
                StateHasChanged();
            }
        }

        /// <summary>
        /// Récupération des caisses non cloturées ou cloturées
        /// </summary>
        /// <returns></returns>
        private async Task RecupCaisses()
        {
            try
            {
                m_isLoading = true;
                // The not-yet-closed registers are sorted by Cais_id in ascending order. The
                // closed branch keeps the order returned by the data layer.
                if (m_option == "R")
                {
                    m_titre = "CAISSES NON CLOTUREES";

                    m_liste_caisses = await Caisse.RecupererCaissesRoses(DataService, DialogService); // caisses en cours ( roses )
                    m_liste_sous_caisses = await Sous_caisse.RecupererSousCaissesRoses(DataService, DialogService); // Sous-caisses roses
                    m_liste_caisses = m_liste_caisses.OrderBy(x => x.Cais_id).ToList();

                }
                else if ((m_option == null) || (m_option == "") || (m_option == "C"))
                {
                    m_titre = "Caisses cloturées";
                    m_liste_caisses = await Caisse.RecupererCaissesCloturees(DataService, DialogService); // caisses cloturées
                    m_liste_sous_caisses = await Sous_caisse.RecupererSousCaissesCloturees(DataService, DialogService); // sous-caisses cloturées

                }

                // Runs after both lists are set, because the detail grids rendered after the
                // refresh read m_liste_sous_caisses.
                await TrierListe(); // tri de la liste
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
            finally
            {
                m_isLoading = false;
            }
        }

        /// <summary>
        /// Builds the displayed list from m_liste_caisses and refreshes the grid. A row is kept
        /// when the trimmed search text appears in its Cais_id or in Cais_fin formatted as a short
        /// date. When the fetched list is null or empty, the displayed list and the grid are left
        /// as they were.
        /// </summary>
        private async Task TrierListe()
        {
            try
            {
                if (m_liste_caisses is not null && m_liste_caisses.Count > 0)
                {

                    IEnumerable<Caisse> Query = m_liste_caisses;
                    // An empty search text keeps every register, which is how clearing the search
                    // box restores the full list.
                    if (m_num_caisse.Trim().Length > 0)
                    {
                        // Substring match on text, not numbers. Searching "123" keeps registers
                        // 123, 1234 and 5123. In a dd/MM/yyyy culture, "/12/" matches no id but
                        // keeps every register whose end date falls in December.
                        Query = Query.Where(x =>
                        x.Cais_id.ToString().Contains(m_num_caisse.Trim()) ||
                        x.Cais_fin.ToShortDateString().Contains(m_num_caisse.Trim())
                        );
                    }

                    m_liste_caisses_affiches = Query.ToList();
                    // The new list is already assigned, so the refresh redraws the grid from the
                    // filtered rows.
                    await m_grid.Refresh();
                }


            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
            finally
            {
                // Re-renders even when the list was empty or an error occurred, so the heading and
                // the overlay stay current.
                StateHasChanged();
            }
        }

        /// <summary>
        /// Selects the first row of the grid's current view and resets the shared index to 0. This
        /// keeps the arrow keys in step with the visible selection after each filter, even when the
        /// new view has fewer rows than the old index.
        /// </summary>
        private async Task SelectPremiereLigne()
        {
            try
            {
                var liste_emprunt = await m_grid.GetCurrentViewRecordsAsync();
                if (liste_emprunt != null && liste_emprunt.Count > 0)
                {

                    await m_grid.SelectRowAsync(0);   // Sélectionner la première ligne
                    m_index_ligne_selection = 0;

                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
        }

        /// <summary>
        /// Maps each accounting entry to an EcritureData row with one amount column filled. For an
        /// entry of 150 with Ec_deb_cred "D", Debit is "150" and Credit is empty; any other sign
        /// value puts 150 under Credit. The file name joins plan account, account name and a
        /// timestamp, giving a name such as "411_Client_05-03-2024_14-30-00.csv". With no entries,
        /// it shows a warning instead.
        /// </summary>
        private async Task ExportVersCSVPASFAIT(Tab_EcrituresComptables tab)
        {
            try
            {
                List<EcritureData> lignes = null;
                string nom_fichier = "";


                // A null tab throws here, and the error ends in the catch dialog.
                if (tab.m_Ecritures_Comptable != null && tab.m_Ecritures_Comptable.Count > 0)
                {
                    // création d'une liste d'écritures sans les propriétés que l'on ne veut pas exporter
                    lignes = tab.m_Ecritures_Comptable.Select(e => new EcritureData
                    {
                        Date = e.Ec_date_ecr,
                        JO = e.Ec_journal,
                        Libelle = e.Ec_libelle,
                        Reference = e.Ec_ref,
                        Debit = e.Ec_deb_cred == "D" ? e.Ec_montant.ToString() : "",
                        Credit = e.Ec_deb_cred == "D" ? "" : e.Ec_montant.ToString(),
                        Lettrage = e.Ec_lettrage
                    }).ToList();


                    // nom du fichier + la date et l'heure
                    nom_fichier = tab.m_poste_plan_comptable + "_" + tab.m_nom_compte + "_" + DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss") + ".csv";


                    // Mapping des propriétés et entêtes personnalisés
                    var columnMappingsExcel = new Dictionary<string, ColonneExcel>
                    {
                        { "Date", new ColonneExcel { Entete = "Date" } },
                        { "JO", new ColonneExcel { Entete = "JO." } },
                        { "Libelle", new ColonneExcel { Entete = "Libellé" } },
                        { "Reference", new ColonneExcel { Entete = "Référence" } },
                        { "Debit", new ColonneExcel { Entete = "Débit" } },
                        { "Credit", new ColonneExcel { Entete = "Crédit" } },
                        { "Lettrage", new ColonneExcel { Entete = "Lettrage" } }
                    };

                    // Appel de la méthode avec les mappings
                    string csvContent = await CSVService.ExportToCsvAsync(lignes, nom_fichier, columnMappingsExcel);

                    // The CSV service returns null when there is nothing to export, and the method
                    // then stops without error.
                    if (csvContent is null)
                    { return; } // aucuns enregistrement à exporter

                    // Convertir le contenu en tableau de bytes
                    var fichiers_export = new List<(byte[], string, string)>
                    {
                        (Encoding.UTF8.GetBytes(csvContent), nom_fichier, "text/csv")
                    };
                }
                else
                {
                    // The warning is added first; the snackbar position is set on the shared
                    // configuration afterwards.
                    Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = "mud-snackbar-location-top-center";
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
        }

        // Export Excel
        private async Task ExportVersExcel()
        {
            try
            {
                var exportProperties = new ExcelExportProperties
                {
                    FileName = m_titre + ".xlsx",
                    ExportType = ExportType.CurrentPage,
                    ExcelDetailRowMode = ExcelDetailRowMode.None
                };
                await m_grid.ExportToExcelAsync(exportProperties);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
        }

        // Export PDF
        private async Task ExportVersPDF()
        {
            try
            {
                var headers = new List<PdfHeaderFooterContent>();

                headers.Add(new PdfHeaderFooterContent()
                {
                    Type = ContentType.Text,
                    Value = m_titre,
                    Position = new PdfPosition { X = 60, Y = 0 },
                    Style = new PdfContentStyle
                    {
                        TextBrushColor = "#000000",
                        FontSize = 14
                    }
                });


                var exportProperties = new PdfExportProperties()
                {
                    PageOrientation = PageOrientation.Landscape,
                    FileName = m_titre + ".pdf",
                    Header = new PdfHeader()
                    {
                        FromTop = 0,
                        Height = 30,
                        Contents = headers
                    },
                    IsRepeatHeader = true,
                    AllowHorizontalOverflow = true
                };

                await m_grid.ExportToPdfAsync(exportProperties);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
        }

        /// <summary>
        /// Génération d'un pdf pour le compte
        /// </summary>
        /// <param name="nom_fichier"></param>
        /// <param name="donnees"></param>
        /// <returns></returns>
        public async Task<byte[]> GenerateTableau_PDFAsync(string nom_fichier, List<EcritureComptable> donnees)
        {
            try
            {
                byte[] bytes_fichier_pdf = null;

                // Créer un flux de mémoire pour enregistrer le PDF généré
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // Créer le document A4
                    Document document = new Document(PageSize.A4, 10, 10, 20, 20);
                    PdfWriter writer = PdfWriter.GetInstance(document, memoryStream);

                    // Assigner l'événement pour ajouter le nombre de pages dans le pied de page
                    writer.PageEvent = new PdfEventHelper(); // Utilise l'événement pour écrire le pied de page

                    document.Open();

                    // --titre du mémoire
                    Phrase phrase_entete = new Phrase();
                    string TEXT_ENTETE = m_titre;
                    phrase_entete.Add(new Chunk(TEXT_ENTETE, PDFService.m_font_bold));

                    phrase_entete.Add(new Chunk(Environment.NewLine)); // Sauter une ligne


                    Classe.Divers.Societe s = Classe.Divers.Societe.Societe_en_cours;

                    // Raison sociale de la société
                    if (s is not null)
                        phrase_entete.Add(new Chunk(s.Soc_Nom_Courant + " ( " + s.Soc_raison_sociale + " ) ", PDFService.m_font_bold));

                    phrase_entete.Add(new Chunk(Environment.NewLine)); // Sauter une ligne

                    // Tableau pour la mise en page côte à côte
                    PdfPTable table_entete = new PdfPTable(3);
                    table_entete.SpacingAfter = 10;
                    table_entete.TotalWidth = document.PageSize.Width - document.LeftMargin - document.RightMargin;

                    // Largeur des colonnes
                    table_entete.SetWidths(new float[] { 70f, 15f, 15f });


                    // Cellule avec l'Entête centrée horizontalement
                    PdfPCell cell_entete = new PdfPCell(phrase_entete);
                    cell_entete.Border = 0; // Retirer les bordures
                    cell_entete.HorizontalAlignment = Element.ALIGN_CENTER; // Aligner le texte de l'entête au centre
                    cell_entete.Colspan = 3; // Étendre sur trois colonnes ( Toute la largeur dispo de la page )
                    table_entete.AddCell(cell_entete);

                    // Ajouter le tableau dans le document
                    document.Add(table_entete);

                    // Date and time of generation, both in the current culture's short formats.
                    string date_edit = "Edité le "
                        + DateTime.Today.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();

                    // Paragraphe de la date
                    Paragraph paragraphe_edit = new Paragraph(date_edit, PDFService.m_font_normal);
                    paragraphe_edit.Alignment = Element.ALIGN_LEFT;
                    document.Add(paragraphe_edit);

                    // Définir les colonnes à afficher et leurs en-têtes
                    Dictionary<string, string> columnMap = new Dictionary<string, string>
                    {
                        { "Ec_poste", "Poste"},
                        { "Pc_intitule", "Intitulé"},
                        { "Ec_date_ecr", "Date" },
                        { "Ec_libelle", "Libellé" },
                        { "Ec_ref", "Référence" },
                        { "Ec_montant_debit", "Débit" },
                        { "Ec_montant_credit", "Credit" },
                        { "Ec_lettrage", "LL" }
                    };

                    // Ajouter un tableau
                    PdfPTable table = new PdfPTable(columnMap.Count);
                    table.WidthPercentage = 100;
                    table.SpacingBefore = 10;
                    table.SpacingAfter = 10;

                    // Définir les largeurs des colonnes
                    float[] headerWidth = new float[] { 12f, 30f, 12f, 30f, 12f, 20f, 20f, 5f };
                    table.SetWidths(headerWidth);

                    // Ajouter les en-têtes de colonnes
                    for (int i = 0; i < columnMap.Count; i++)
                    {
                        var column = columnMap.ElementAt(i);
                        PdfPCell headerCell = new PdfPCell(new Phrase(column.Value, PDFService.m_font_normal))
                        {
                            HorizontalAlignment = PdfPCell.ALIGN_CENTER,
                            VerticalAlignment = PdfPCell.ALIGN_MIDDLE
                        };
                        table.AddCell(headerCell);
                    }

                    // Ajouter les données au tableau
                    foreach (var item in donnees)
                    {
                        // Uniquement les propriétés souhaitées
                        foreach (var column in columnMap)
                        {
                            // Ajustement des données en fonctions du type de propriétés
                            string value = typeof(EcritureComptable).GetProperty(column.Key)?.GetValue(item)?.ToString() ?? "";
                            int aligne_texte = 0;

                            // Ajustment des données du tableau suivant les propriétés et formatages
                            switch (column.Key.Trim())
                            {
                                case "Ec_poste":
                                case "Ec_lettrage":
                                    {
                                        aligne_texte = PdfPCell.ALIGN_CENTER;
                                        break;
                                    }
                                case "Ec_montant_debit":
                                    {
                                        aligne_texte = PdfPCell.ALIGN_RIGHT;
                                        // Amounts use the "N" format in the current culture. In a
                                        // French culture, 1234.5 prints as "1 234,50", and a
                                        // missing amount leaves the cell empty rather than
                                        // printing 0.
                                        value = item.Ec_montant_debit.HasValue ? item.Ec_montant_debit.Value.ToString("N", System.Globalization.CultureInfo.CurrentCulture) : "";
                                        break;
                                    }
                                case "Ec_montant_credit":
                                    {
                                        aligne_texte = PdfPCell.ALIGN_RIGHT;
                                        value = item.Ec_montant_credit.HasValue ? item.Ec_montant_credit.Value.ToString("N", System.Globalization.CultureInfo.CurrentCulture) : "";
                                        break;
                                    }
                                case "Ec_date_ecr":
                                    {
                                        aligne_texte = PdfPCell.ALIGN_CENTER;
                                        value = item.Ec_date_ecr.ToShortDateString();
                                        break;
                                    }
                            }

                            // Calcul hauteur minimum du texte
                            float border_width = 0.4f;
                            float min_height = 20;
                            float font_height = PDFService.m_font_normal.Size + border_width*4;
                            float padding = 0;  // valeur initale
                            if (min_height < font_height)
                            {
                                padding = (font_height - min_height) / 2;
                            }

                            // Ajout des données de la ligne en cours
                            PdfPCell cell = new PdfPCell(new Phrase(value, PDFService.m_font_normal));
                            cell.BorderWidth = border_width; // Modifie la largeur du bord
                            cell.BorderColor = BaseColor.Black;
                            cell.HorizontalAlignment = aligne_texte;
                            cell.VerticalAlignment = PdfPCell.ALIGN_MIDDLE;
                            cell.PaddingTop = padding;
                            cell.PaddingBottom = padding;
                            cell.FixedHeight = min_height;
                            table.AddCell(cell);
                        }
                    }

                    // Ajouter le tableau au document
                    document.Add(table);

                    // Fermer le document
                    document.Close();

                    // Obtenir les bytes du PDF généré
                    bytes_fichier_pdf = memoryStream.ToArray();

                    // Téléchargez le PDF généré
                    await PDFService.m_fileDownloadService.TelechargerFichierPDF(nom_fichier, bytes_fichier_pdf);

                    // The bytes are returned after the download has been triggered, so callers can
                    // also store or attach the same file.
                    return bytes_fichier_pdf;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
                return null;
            }
        }

        /// <summary>
        /// Each menu item first asks for confirmation, then opens the matching page in a new
        /// browser tab through the JavaScript function OuvrirOnglet, passing the register's Cais_id
        /// in the query string. For register 42, "visu_mvts" opens "/mvtcaisse?num_caisse=42". An
        /// id not listed here is reported in a message box.
        /// </summary>
        public async void OnContextMenuClick(ContextMenuClickEventArgs<Caisse> args)
        {
            try
            {
                var contextItem = (Caisse)args.RowInfo.RowData;
                // A click that does not land on a row gives no register, and nothing happens.
                if (contextItem == null) { return; }

                // These ids must match the ContextMenuItems declared on the main grid in
                // BuildRenderTree.
                if (args.Item.Id == "visu_ventes")
                {
                    bool resultat = await MessageService.PoserQuestionOuiNon("Caisse " + contextItem.Cais_id.ToString() + " du " + contextItem.Cais_fin.ToShortDateString(),
                        "Voulez vous afficher les ventes de la caisse ? ", "Oui", "Non");

                    if (resultat)
                    {
                        string fiche_effet = "/visuventes?caisse=" + contextItem.Cais_id.ToString();
                        await JSRuntime.InvokeVoidAsync("OuvrirOnglet", fiche_effet);
                    }

                }
                else if (args.Item.Id == "visu_mvts")
                {
                    bool resultat = await MessageService.PoserQuestionOuiNon("Caisse " + contextItem.Cais_id.ToString() + " du " + contextItem.Cais_fin.ToShortDateString(),
                        "Voulez vous afficher les MOUVEMENTS de la caisse ? ", "Oui", "Non");

                    if (resultat)
                    {
                        string fiche_effet = "/mvtcaisse?num_caisse=" + contextItem.Cais_id.ToString();
                        await JSRuntime.InvokeVoidAsync("OuvrirOnglet", fiche_effet);
                    }

                }
                else if (args.Item.Id == "visu_cont")
                {
                    bool resultat = await MessageService.PoserQuestionOuiNon("Caisse " + contextItem.Cais_id.ToString() + " du " + contextItem.Cais_fin.ToShortDateString(),
                        "Voulez vous afficher le CONTROLE de la caisse ? ", "Oui", "Non");

                    if (resultat)
                    {
                        string fiche_effet = "/visu_controlecaisse?caisse=" + contextItem.Cais_id.ToString();
                        await JSRuntime.InvokeVoidAsync("OuvrirOnglet", fiche_effet);
                    }

                }
                else
                {
                    await MessageService.AfficherMessage("Argument click droit caisse non prévu", args.Item.Id);
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
        }

        /// <summary>
        /// Context menu of a detail grid. The only item opens the control page for one
        /// sub-register. For sub-register 7 of register 42, it opens
        /// "/visu_controlecaisse?caisse=42&amp;sous-caisse=7". This grid has its own handler, so
        /// the "visu_cont" id also used on the main grid does not collide.
        /// </summary>
        public async void OnContextMenuClickSousCaisse(ContextMenuClickEventArgs<Sous_caisse> args)
        {
            try
            {
                var contextItem = (Sous_caisse)args.RowInfo.RowData;
                if (contextItem == null) { return; }

                if (args.Item.Id == "visu_cont")
                {
                    bool resultat = await MessageService.PoserQuestionOuiNon("Caisse " + contextItem.Sc_caisse.ToString() + " sous-caisse " +  contextItem.Sc_libelle + " " + contextItem.Sc_hdeb.ToShortDateString() + " " + contextItem.Sc_hdeb.ToShortTimeString(),
                        "Voulez vous afficher le CONTROLE de la sous-caisse n°" + contextItem.Sc_id.ToString() + " de " + contextItem.Sc_libelle + " ? ", "Oui", "Non");

                    if (resultat)
                    {
                        string fiche_effet = "/visu_controlecaisse?caisse=" + contextItem.Sc_caisse.ToString() + "&sous-caisse=" + contextItem.Sc_id.ToString();
                        await JSRuntime.InvokeVoidAsync("OuvrirOnglet", fiche_effet);
                    }

                }
                else
                {
                    await MessageService.AfficherMessage("Argument click droit sous-caisse non prévu", args.Item.Id);
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
        }


        private async void OnCellEdit(CellEditArgs<Caisse> args)
        {
        }

        /// <summary>
        /// Déclenché à chaque fois que le texte dans le champ de recherche est modifié.
        /// </summary>
        /// <param name="args"></param>
        private async void OnInput_Searchbar(InputEventArgs args)
        {
            try
            {
                // Annule la tâche précédente (si elle existe)
                m_searchBar_CancellationTokenSource?.Cancel();

                // Crée un nouveau CancellationTokenSource
                m_searchBar_CancellationTokenSource = new();

                // Récupère le texte tapé
                string? searchText = args.Value?.ToString().ToLower().Trim();

                // Filtre en fonction du texte
                if (String.IsNullOrWhiteSpace(searchText) || searchText.Length > 2)
                {
                    // met à jour le compte pour faire le tri
                    m_num_caisse = searchText;
                    await TrierListe();
                }

                // Met à jour la sélection de la grille en arrière-plan
                _ = Task.Run(async () =>
                {
                    await UpdateGridSelectionAsync();
                });
            }
            catch (TaskCanceledException)
            {
                // Tâche annulée volontairement, ignore silencieusement
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
        }

        // Met à jour la sélection de la grille en arrière-plan avec annulation sécurisée
        private async Task UpdateGridSelectionAsync()
        {
            try
            {
                // Annule la tâche de smothing si une autre saisie arrive
                await Task.Delay(400, m_searchBar_CancellationTokenSource.Token);

                var liste_affichee = await m_grid?.GetCurrentViewRecordsAsync();


                if (liste_affichee != null && liste_affichee.Count > 0)
                {
                    // Grid and component calls from this background task are marshalled back onto
                    // the renderer's dispatcher through InvokeAsync.
                    await InvokeAsync(async () => await SelectPremiereLigne());
                }

                await Task.Delay(100, m_searchBar_CancellationTokenSource.Token);

                await InvokeAsync(async () => await m_search_textBox.FocusAsync());
            }
            catch (TaskCanceledException)
            {
                // Tâche annulée volontairement, ignore silencieusement
            }
        }

        //-----------------------------------------------------------------------------------------------

        public async void RecordClickHandler(RecordClickEventArgs<Caisse> args)
        {

            try
            {
                m_index_ligne_selection = await m_grid.GetRowIndexByPrimaryKeyAsync(args.RowData.Cais_id);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
        }

        public async void CellSavedHandler(CellSavedArgs<Caisse> args)
        {
        }

        /// <summary>
        /// Takes the double-clicked register as the selection, but only while edit mode is off.
        /// </summary>
        public async void RecordDoubleClickHandler(RecordDoubleClickEventArgs<Caisse> args)
        {
            try
            {
                // sélectionner une caisse -----------
                if (!m_mode_edition)
                {
                    m_selectedCaisse = args.RowData;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
        }

        public async Task CellSelectHandler(CellSelectEventArgs<Caisse> args)
        {
        }

        #region gestion raccourcis clavier




        /// <summary>
        /// Démarre les évènements des touches raccourcis de la fenêtre.
        /// </summary>
        /// <returns></returns>
        private async Task InitKeyboardEvents()
        {
            m_dotNetHelper = DotNetObjectReference.Create(this);
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "dialog");
        }

        /// <summary>
        /// Il faut appeler explicitement UnregisterKeyEvents pour supprimer l'ecouteur d'evenement
        /// et dispose l'adaptateur .net.
        /// </summary>
        private async Task DisableKeyboardEvents()
        {
            try
            {
                if (m_dotNetHelper is not null)
                {
                    // Désabonner l'écouteur JavaScript pour empêcher la notification en arrière-plan
                    await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
                    m_dotNetHelper.Dispose();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
        }

        /// <summary>
        /// Intercépte la touche pressé sur la page.
        /// </summary>
        /// <param name="key"></param>
        [JSInvokable("OnKeyDown")]
        public async void OnKeyDown(string key)
        {
        }

        /// <summary>
        /// Intercépte la touche flèche haut pressé
        /// </summary>
        [JSInvokable("FlecheHaut_clicked")]
        public async void FlecheHaut_clicked()
        {
            lock (_lock)
            {
                // Check and set happen together under the lock, so two handlers cannot both get
                // past this point.
                if (isSelecting) return; // empêche l'appel si déjà en cours
                isSelecting = true;
            }

            try
            {
                // obtenir les enregistrements affichés
                var liste_affichee = await m_grid.GetCurrentViewRecordsAsync();


                if (liste_affichee != null && liste_affichee.Count > 0 && m_index_ligne_selection > 0)
                {

                    m_index_ligne_selection--;  // Décrémente l'index
                    await m_grid.SelectRowAsync(m_index_ligne_selection);   // Sélectionner la ligne précdédente
                    await m_search_textBox.FocusAsync();

                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
            finally
            {
                // The flag is released in finally, so an error in the grid calls does not leave
                // arrow navigation blocked.
                lock (_lock)
                {
                    isSelecting = false;
                }
            }
        }

        /// <summary>
        /// Intercépte la touche flèche bas pressé
        /// </summary>
        [JSInvokable("FlecheBas_clicked")]
        public async void FlecheBas_clicked()
        {
            lock (_lock)
            {
                if (isSelecting) return; // empêche l'appel si déjà en cours
                isSelecting = true;
            }

            try
            {
                // obtenir les enregistrements affichés
                var liste_affichee = await m_grid.GetCurrentViewRecordsAsync();


                // Récupération de la sélection en cours
                if (liste_affichee != null && liste_affichee.Count > 0 && m_index_ligne_selection < liste_affichee.Count - 1)
                {

                    m_index_ligne_selection++;  // Incrémente l'index
                    await m_grid.SelectRowAsync(m_index_ligne_selection);   // Sélectionner la ligne suivante 
                    await m_search_textBox.FocusAsync();
                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
            finally
            {
                lock (_lock)
                {
                    isSelecting = false;
                }
            }
        }

        /// <summary>
        /// Intercépte la touche flèche gauche pressé
        /// </summary>
        [JSInvokable("FlecheGauche_clicked")]
        public async void FlecheGauche_clicked()
        {
            try
            {
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
        }

        /// <summary>
        /// Intercépte la touche flèche droite pressé
        /// </summary>
        [JSInvokable("FlecheDroite_clicked")]
        public async void FlecheDroite_clicked()
        {
            try
            {
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
        }

        /// <summary>
        /// Intercépte la touche Entrée
        /// </summary>
        [JSInvokable("Enter_Press")]
        public async void Enter_Press()
        {

            try
            {

                Valider();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", $"{ex}", false, true);
            }
        }

        #endregion

        #region mise en page

        /// <summary>
        /// Construction de l'affichage de la page
        /// </summary>
        /// <param name="builder"></param>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Titre de l'onglet
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titre => titre.AddContent(2, "Caisses")));
            builder.CloseComponent();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", Constantes.m_padding_normal);

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "id", "rowElement");

            // Menu des éditions
            builder.OpenComponent<MudMenu>(7);
            // Both menus open on a right-click. The Editions chip offers the two exports.
            builder.AddAttribute(8, "ActivationEvent", MouseEvent.RightClick);
            builder.AddAttribute(9, "AnchorOrigin", Origin.BottomCenter);
            builder.AddAttribute(10, "TransformOrigin", Origin.TopCenter);
            builder.AddAttribute(11, "Dense", true);
            builder.AddAttribute(12, "ActivatorContent", (RenderFragment)(activateur =>
            {
                activateur.OpenComponent<MudChip<string>>(13);
                activateur.AddAttribute(14, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>");
                activateur.AddAttribute(15, "Color", Color.Primary);
                activateur.AddAttribute(16, "Class", "background-theme texte-color-theme");
                activateur.AddAttribute(17, "ChildContent", (RenderFragment)(texte => texte.AddContent(18, "Editions")));
                activateur.CloseComponent();
            }));
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<MudMenuItem>(20);
                // Handlers are wrapped with this component as receiver, so the component
                // re-renders after each export finishes.
                menu.AddAttribute(21, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ExportVersExcel));
                menu.AddAttribute(22, "ChildContent", (RenderFragment)(texte => texte.AddContent(23, "Exporter vers Excel")));
                menu.CloseComponent();

                menu.OpenComponent<MudMenuItem>(24);
                menu.AddAttribute(25, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ExportVersPDF));
                menu.AddAttribute(26, "ChildContent", (RenderFragment)(texte => texte.AddContent(27, "Exporter vers Pdf")));
                menu.CloseComponent();
            }));
            builder.CloseComponent();

            // Menu du détail
            builder.OpenComponent<MudMenu>(28);
            builder.AddAttribute(29, "ActivationEvent", MouseEvent.RightClick);
            builder.AddAttribute(30, "AnchorOrigin", Origin.BottomCenter);
            builder.AddAttribute(31, "TransformOrigin", Origin.TopCenter);
            builder.AddAttribute(32, "Dense", true);
            builder.AddAttribute(33, "ActivatorContent", (RenderFragment)(activateur =>
            {
                activateur.OpenComponent<MudChip<string>>(34);
                activateur.AddAttribute(35, "Variant", Variant.Filled);
                activateur.AddAttribute(36, "Icon", "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M12,3L2,21h20L12,3z M13,8.92L18.6,19H13V8.92z M11,8.92V19H5.4L11,8.92z\"/>");
                activateur.AddAttribute(37, "Color", Color.Primary);
                activateur.AddAttribute(38, "Class", "background-theme texte-color-theme");
                // The chip's own OnClick runs Detail on a normal click. The menu around it has no
                // items.
                activateur.AddAttribute(39, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Detail));
                activateur.AddAttribute(40, "ChildContent", (RenderFragment)(texte => texte.AddMarkupContent(41, "Détail")));
                activateur.CloseComponent();
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(42, "<div class=\"separator\"></div>");

            // Titre de la page
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "container-bralezo");
            builder.OpenComponent<MudGrid>(45);
            builder.AddAttribute(46, "Spacing", 0);
            builder.AddAttribute(47, "Class", "text-center");
            builder.AddAttribute(48, "ChildContent", (RenderFragment)(grille =>
            {
                grille.OpenComponent<MudItem>(49);
                grille.AddAttribute(50, "sm", 12);
                grille.AddAttribute(51, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenElement(52, "p");
                    item.AddAttribute(53, "class", "fw-bold");
                    // Shows m_titre, which RecupCaisses sets on each load, so the heading follows
                    // the current option.
                    item.AddContent(54, m_titre);
                    item.CloseElement();
                }));
                grille.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(55, "<div class=\"separator\"></div>");

            // Barre de recherche
            builder.OpenComponent<SfTextBox>(56);
            builder.AddAttribute(57, "Placeholder", "N° caisse");
            builder.AddAttribute(58, "Width", "400px");
            // Input fires on every keystroke and drives filtering. The Value, ValueChanged and
            // ValueExpression attributes form a two-way binding on m_num_caisse, which ChargerPage
            // reads to replay the search.
            builder.AddAttribute(59, "Input", EventCallback.Factory.Create<InputEventArgs>(this, OnInput_Searchbar));
            builder.AddAttribute(60, "Value", m_num_caisse);
            builder.AddAttribute(61, "ValueChanged", EventCallback.Factory.Create<string>(this, valeur => m_num_caisse = valeur));
            builder.AddAttribute(62, "ValueExpression", (Expression<Func<string>>)(() => m_num_caisse));
            // Captures the text box so the code can call FocusAsync on it. The field stays null
            // until the first render.
            builder.AddComponentReferenceCapture(63, reference => m_search_textBox = (SfTextBox)reference);
            builder.CloseComponent();

            builder.CloseElement();

            // Grille des caisses
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "id", "gridContainer");
            builder.AddAttribute(66, "style", "display: flex; flex-direction: column;");

            builder.OpenComponent<SfGrid<Caisse>>(67);
            builder.AddAttribute(68, "ID", "grid");
            // Bound to the filtered list. Because TrierListe assigns a new list, the next render
            // passes the new reference to the grid.
            builder.AddAttribute(69, "DataSource", m_liste_caisses_affiches);
            builder.AddAttribute(70, "Width", "100%");
            builder.AddAttribute(71, "Height", "100%");
            builder.AddAttribute(72, "AllowSelection", true);
            // The grid starts with its first row selected, which matches the initial value 0 of
            // m_index_ligne_selection.
            builder.AddAttribute(73, "SelectedRowIndex", 0);
            builder.AddAttribute(74, "GridLines", Syncfusion.Blazor.Grids.GridLine.Default);
            builder.AddAttribute(75, "RowHeight", Constantes.m_hauteur_ligne_grid_sel);
            builder.AddAttribute(76, "AllowSorting", true);
            builder.AddAttribute(77, "AllowFiltering", true);
            builder.AddAttribute(78, "AllowPaging", false);
            builder.AddAttribute(79, "AllowExcelExport", true);
            builder.AddAttribute(80, "AllowPdfExport", true);
            builder.AddAttribute(81, "Query", m_searchQuery);
            // Item ids here are the strings tested in OnContextMenuClick. Target ".e-content"
            // shows the menu for right-clicks on the grid's content area.
            builder.AddAttribute(82, "ContextMenuItems", new List<ContextMenuItemModel>
            {
                new ContextMenuItemModel { Text = "Visualisation des ventes", Target = ".e-content", Id = "visu_ventes" },
                new ContextMenuItemModel { Text = "Visualisation des mouvements de caisse", Target = ".e-content", Id = "visu_mvts" },
                new ContextMenuItemModel { Text = "Visualisation du controle de caisse", Target = ".e-content", Id = "visu_cont" }
            });
            builder.AddAttribute(83, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<GridFilterSettings>(84);
                // Column filtering uses Excel-style menus, separate from the search box filter
                // applied by TrierListe.
                grid.AddAttribute(85, "Type", Syncfusion.Blazor.Grids.FilterType.Excel);
                grid.CloseComponent();

                grid.OpenComponent<GridEvents<Caisse>>(86);
                grid.AddAttribute(87, "OnRecordClick", EventCallback.Factory.Create<RecordClickEventArgs<Caisse>>(this, RecordClickHandler));
                grid.AddAttribute(88, "OnRecordDoubleClick", EventCallback.Factory.Create<RecordDoubleClickEventArgs<Caisse>>(this, RecordDoubleClickHandler));
                grid.AddAttribute(89, "CellSelected", EventCallback.Factory.Create<CellSelectEventArgs<Caisse>>(this, CellSelectHandler));
                grid.AddAttribute(90, "ContextMenuItemClicked", EventCallback.Factory.Create<ContextMenuClickEventArgs<Caisse>>(this, OnContextMenuClick));
                grid.CloseComponent();

                grid.OpenComponent<GridSelectionSettings>(91);
                grid.AddAttribute(92, "Mode", Syncfusion.Blazor.Grids.SelectionMode.Row);
                grid.AddAttribute(93, "Type", Syncfusion.Blazor.Grids.SelectionType.Single);
                grid.CloseComponent();

                grid.OpenComponent<GridTemplates>(94);
                grid.AddAttribute(95, "EmptyRecordTemplate", (RenderFragment<EmptyRecordTemplateContext>)(context => vide =>
                {
                    vide.AddMarkupContent(96, "<span>Aucune caisse n'a été trouvée.</span>");
                }));
                // Rendered once for each expanded register. Each detail grid gets the whole
                // sub-register list and a Query that keeps Sc_caisse equal to this register's
                // Cais_id; register 42 shows only sub-registers whose Sc_caisse is 42.
                grid.AddAttribute(97, "DetailTemplate", (RenderFragment<object>)(context => detail =>
                {
                    Caisse caisse = context as Caisse;

                    // Grille des sous-caisses de la caisse
                    detail.OpenComponent<SfGrid<Sous_caisse>>(98);
                    detail.AddAttribute(99, "AllowSelection", true);
                    detail.AddAttribute(100, "DataSource", m_liste_sous_caisses);
                    detail.AddAttribute(101, "Query", new Query().Where("Sc_caisse", "equal", caisse.Cais_id));
                    detail.AddAttribute(102, "ContextMenuItems", new List<ContextMenuItemModel>
                    {
                        new ContextMenuItemModel { Text = "Visualisation du controle de la sous-caisse", Target = ".e-content", Id = "visu_cont" }
                    });
                    detail.AddAttribute(103, "ChildContent", (RenderFragment)(sousGrille =>
                    {
                        sousGrille.OpenComponent<GridEvents<Sous_caisse>>(104);
                        sousGrille.AddAttribute(105, "ContextMenuItemClicked", EventCallback.Factory.Create<ContextMenuClickEventArgs<Sous_caisse>>(this, OnContextMenuClickSousCaisse));
                        sousGrille.CloseComponent();

                        sousGrille.OpenComponent<GridColumns>(106);
                        sousGrille.AddAttribute(107, "ChildContent", (RenderFragment)(colonnes =>
                        {
                            colonnes.OpenComponent<GridColumn>(108);
                            colonnes.AddAttribute(109, "Field", "Sc_id");
                            colonnes.AddAttribute(110, "Visible", true);
                            colonnes.AddAttribute(111, "HeaderText", "N°");
                            // Sc_id is the key of the sub-register rows.
                            colonnes.AddAttribute(112, "IsPrimaryKey", true);
                            colonnes.AddAttribute(113, "Width", "60");
                            colonnes.AddAttribute(114, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                            colonnes.AddAttribute(115, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                            colonnes.CloseComponent();

                            colonnes.OpenComponent<GridColumn>(116);
                            colonnes.AddAttribute(117, "Field", "Sc_hdeb");
                            // Shows date and time, since the opening of a sub-register happens at
                            // a time of day.
                            colonnes.AddAttribute(118, "Format", "dd/MM/yyyy HH:mm");
                            colonnes.AddAttribute(119, "HeaderText", "Ouverture");
                            colonnes.AddAttribute(120, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                            colonnes.AddAttribute(121, "Type", Syncfusion.Blazor.Grids.ColumnType.Date);
                            colonnes.AddAttribute(122, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                            colonnes.AddAttribute(123, "Width", "160");
                            colonnes.AddAttribute(124, "Visible", true);
                            colonnes.CloseComponent();

                            colonnes.OpenComponent<GridColumn>(125);
                            colonnes.AddAttribute(126, "Field", "Util_login");
                            colonnes.AddAttribute(127, "Visible", true);
                            colonnes.AddAttribute(128, "HeaderText", "Util");
                            colonnes.AddAttribute(129, "Width", "140");
                            colonnes.AddAttribute(130, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                            colonnes.AddAttribute(131, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                            colonnes.CloseComponent();

                            colonnes.OpenComponent<GridColumn>(132);
                            colonnes.AddAttribute(133, "Field", "Sc_libelle");
                            colonnes.AddAttribute(134, "Visible", true);
                            colonnes.AddAttribute(135, "HeaderText", "Libelle");
                            colonnes.AddAttribute(136, "Width", "180");
                            colonnes.AddAttribute(137, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                            colonnes.AddAttribute(138, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                            colonnes.CloseComponent();

                            colonnes.OpenComponent<GridColumn>(139);
                            colonnes.AddAttribute(140, "Field", "Sc_controle");
                            colonnes.AddAttribute(141, "Visible", true);
                            colonnes.AddAttribute(142, "HeaderText", "Controle");
                            colonnes.AddAttribute(143, "Width", "60");
                            colonnes.AddAttribute(144, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                            colonnes.AddAttribute(145, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                            colonnes.CloseComponent();

                            colonnes.OpenComponent<GridColumn>(146);
                            colonnes.AddAttribute(147, "Field", "Sc_difference");
                            colonnes.AddAttribute(148, "Visible", true);
                            colonnes.AddAttribute(149, "HeaderText", "Différence");
                            colonnes.AddAttribute(150, "Width", "100");
                            colonnes.AddAttribute(151, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                            colonnes.AddAttribute(152, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                            colonnes.CloseComponent();
                        }));
                        sousGrille.CloseComponent();
                    }));
                    detail.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<GridColumns>(153);
                grid.AddAttribute(154, "ChildContent", (RenderFragment)(colonnes =>
                {
                    colonnes.OpenComponent<GridColumn>(155);
                    colonnes.AddAttribute(156, "Field", "Cais_id");
                    colonnes.AddAttribute(157, "Visible", true);
                    colonnes.AddAttribute(158, "HeaderText", "N° Caisse");
                    // Cais_id must stay the primary key, because RecordClickHandler looks up row
                    // indexes with GetRowIndexByPrimaryKeyAsync.
                    colonnes.AddAttribute(159, "IsPrimaryKey", true);
                    // The four widths (30 %, 30 %, 30 % and 10 %) add up to 100 % of the grid.
                    colonnes.AddAttribute(160, "Width", "30%");
                    colonnes.AddAttribute(161, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddAttribute(162, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(163);
                    colonnes.AddAttribute(164, "Field", "Cais_fin");
                    colonnes.AddAttribute(165, "Format", "dd/MM/yyyy");
                    colonnes.AddAttribute(166, "HeaderText", "Date fin");
                    colonnes.AddAttribute(167, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddAttribute(168, "Type", Syncfusion.Blazor.Grids.ColumnType.Date);
                    colonnes.AddAttribute(169, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddAttribute(170, "Width", "30%");
                    colonnes.AddAttribute(171, "Visible", true);
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(172);
                    colonnes.AddAttribute(173, "Field", "Cais_date_cloture");
                    colonnes.AddAttribute(174, "Format", "dd/MM/yyyy");
                    colonnes.AddAttribute(175, "HeaderText", "Cloture");
                    colonnes.AddAttribute(176, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddAttribute(177, "Type", Syncfusion.Blazor.Grids.ColumnType.Date);
                    colonnes.AddAttribute(178, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddAttribute(179, "Width", "30%");
                    colonnes.AddAttribute(180, "Visible", true);
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(181);
                    colonnes.AddAttribute(182, "Field", "Cais_util_clot");
                    colonnes.AddAttribute(183, "Visible", true);
                    colonnes.AddAttribute(184, "HeaderText", "Util");
                    colonnes.AddAttribute(185, "Width", "10%");
                    colonnes.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            // Captures the grid for all the code that calls m_grid. The field is null until the
            // first render completes.
            builder.AddComponentReferenceCapture(186, reference => m_grid = (SfGrid<Caisse>)reference);
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();

            // Indicateur de chargement
            if (m_isLoading)
            {
                builder.OpenElement(187, "div");
                builder.AddAttribute(188, "style", "position: fixed; top: 0; left: 0; width: 100%; height: 100%; background-color: rgba(0, 0, 0, 0.5); display: flex; justify-content: center; align-items: center; z-index: 1000;");
                builder.OpenComponent<MudProgressCircular>(189);
                builder.AddAttribute(190, "Color", Color.Secondary);
                builder.AddAttribute(191, "Indeterminate", true);
                builder.CloseComponent();
                builder.CloseElement();
            }

            // Page CSS, sent as a style element with each render.
            builder.AddMarkupContent(192, @"<style>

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
