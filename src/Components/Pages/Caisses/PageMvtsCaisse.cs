/*
 * Routed Blazor page, open only to the listed roles, that loads the LigneMvtCaisse rows of one
 * Caisse into a Syncfusion grid and exports them to Excel or PDF. On initialization ChargerPage
 * picks the Caisse from the "caisse" (JSON) or "num_caisse" query parameter. It then either loads
 * the rows through RecupererMvtsCaisse, which asks for a Caisse in a dialog when none is known
 * yet, or shows the date pickers and puts focus on the start date. After the first render the page
 * sizes the grid through JavaScript and registers a DotNetObjectReference so script can report key
 * presses to OnKeyDown. Leaving the page or disposing it runs FermerPage, which cancels the
 * pending query token and unregisters those keyboard events. Every change to m_isLoading triggers
 * a re-render.
 */
using System;
using System.Text.Json;
using System.Web;
using System.Linq;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Navigations;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Classe.Caisses;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Services;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.JSInterop;
using MudBlazor;
using MudBlazor.Interfaces;
using Syncfusion.Blazor.DropDowns;
using BraleZo.Siteweb.Components.Dialog.Caisses;
using System.Runtime.CompilerServices;
using System.Threading;


namespace BraleZo.Siteweb.Components.Pages.Caisses
{
    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE")]
    [Route("/mvtcaisse")]
    public partial class PageMvtsCaisse : ComponentBase, IDisposable
    {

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
        private Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage.ProtectedSessionStorage
            ProtectedSessionStore
        { get; set; }

        [Inject]
        private ISnackbar Snackbar { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        [Inject]
        private Microsoft.AspNetCore.Http.IHttpContextAccessor HttpContextAccessor { get; set; }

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
        private Blazored.LocalStorage.ILocalStorageService LocalStorage { get; set; }

        [Inject]
        private System.Net.Http.HttpClient HttpClient { get; set; }

        [Inject]
        private BraleZo.Siteweb.Providers.CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }

        [Inject] 
        private Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider AuthenticationStateProvider { get; set; }

        [Inject]
        private Syncfusion.Blazor.Popups.SfDialogService DialogSfService { get; set; }

        /// <summary>
        /// Can be overwritten by ChargerPage from the query string. Wherever it is set, its Cais_id
        /// is copied into m_num_caisse so the two stay in step.
        /// </summary>
        [Parameter]
        public BraleZo.Siteweb.Classe.Caisses.Caisse? m_caisse { get; set; }

        /// <summary>
        /// Used with m_caisse: RecupererMvtsCaisse opens the choice dialog when either of the two
        /// is null.
        /// </summary>
        [Parameter]
        public int? m_num_caisse { get; set; }

        /// <summary>
        /// Rows bound to m_grid_ecritures. RecupererMvtsCaisse replaces the list with a new one on
        /// each load, and Raz clears it in place.
        /// </summary>
        private List<LigneMvtCaisse> m_lignes_mvts = new List<LigneMvtCaisse>();

        private LigneMvtCaisse? m_EcrSel;
        /// <summary>
        /// Default title. RecupererMvtsCaisse rebuilds it from the caisse number and Cais_fin. It
        /// is also the base name of the Excel and PDF files and the PDF header text.
        /// </summary>
        private string m_titre = "Détail des mouvement de caisse";

        /// <summary>
        /// Component references filled in by the markup on render. The key handlers use them to
        /// move focus between the two pickers.
        /// </summary>
        public SfDatePicker<DateTime>? dt_debut;
        public SfDatePicker<DateTime>? dt_fin;

        /// <summary>
        /// Both bounds start at today's date.
        /// </summary>
        private DateTime m_Debut = DateTime.Today;
        private DateTime m_Fin = DateTime.Today;

        /// <summary>
        /// Set to true only in ChargerPage, when Param_caisse is "N" and the rows are not loaded at
        /// once.
        /// </summary>
        private bool m_affiche_dates = false;
        private bool m_showCloseIcon = false;
        private bool m_cacher_colonnes = true;
        private bool m_flag_select_cell = false;

        /// <summary>
        /// Created anew for each load in RecupererMvtsCaisse with a timeout. FermerPage cancels it,
        /// disposes it and sets it back to null.
        /// </summary>
        private CancellationTokenSource? m_cancellationToken = null;

        private bool m_isloading = false;

        private bool m_detail = false;

        private bool m_selection_en_cours = false;

        /// <summary>
        /// One-shot request consumed by OnAfterRenderAsync. Focus has to wait for a render, because
        /// dt_debut only exists once the pickers are drawn.
        /// </summary>
        private bool m_focus_debut = false;

        private readonly object _lock = new object();

        /// <summary>
        /// Reference handed to JavaScript by InitKeyboardEvents so script can call OnKeyDown.
        /// DisableKeyboardEvents disposes it.
        /// </summary>
        private DotNetObjectReference<PageMvtsCaisse>? m_dotNetHelper;
        private bool isSelecting  = false;

        /// <summary>
        /// Null until the grid has rendered.
        /// </summary>
        private SfGrid<LigneMvtCaisse>? m_grid_ecritures { get; set; }

        /// <summary>
        /// Last key reported by JavaScript through OnKeyDown.
        /// </summary>
        public string? pressedKey { get; set; }

        /// <summary>
        /// Wraps m_isloading so that every assignment calls StateHasChanged. The loading state then
        /// shows as soon as it is set, even in the middle of an async method.
        /// </summary>
        private bool m_isLoading 
        { 
            get {
                return m_isloading;
            } 
            set { m_isloading = value; 
                StateHasChanged(); }
        }

        /// <summary>
        /// ChargerPage is async void and is not awaited, so this method returns before the data
        /// arrives. Errors after ChargerPage's first await are handled inside ChargerPage; this
        /// catch only sees exceptions thrown before that point.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                // Unsubscribed again in FermerPage.
                NavigationManager.LocationChanged += OnLocationChanged;
                ChargerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString());
            }
        }

        /// <summary>
        /// The focus check runs on every render, before the firstRender test. This lets a later
        /// render move focus once ChargerPage has set m_focus_debut. Grid sizing and keyboard
        /// registration run only on the first render.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (m_focus_debut && dt_debut != null)
                {
                    // Cleared before the await so that a render occurring during FocusAsync does
                    // not request focus a second time.
                    m_focus_debut = false;
                    await dt_debut.FocusAsync();
                }
                if(!firstRender)
                {
                    return;
                }
                await ResizeGrid();
                await InitKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Raised by NavigationManager for every navigation, including a change of query string
        /// that keeps this page. Each one closes the page's resources through FermerPage.
        /// </summary>
        private async void OnLocationChanged(object sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }

        /// <summary>
        /// Dispose can follow OnLocationChanged, so FermerPage may run twice. Removing the handler
        /// a second time has no effect, and the token is already null by then.
        /// </summary>
        public async void Dispose()
        {
            try{
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Order matters here. The navigation handler is detached first, then a pending load is
        /// cancelled before its token source is disposed, and the JavaScript key hooks are removed
        /// last.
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
                        // Cancel is called only when no cancellation has been requested yet. A
                        // source already cancelled by its CancelAfter timeout is left as it is.
                        if(!m_cancellationToken.IsCancellationRequested)
                        {
                            if(!m_cancellationToken.Token.IsCancellationRequested)
                            {
                                m_cancellationToken.Cancel();
                            }
                        }
                    }
                    catch (ObjectDisposedException)
                    {

                    }
                    // Disposal and the reset to null run whether or not Cancel threw
                    // ObjectDisposedException. A later call then skips the whole block.
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }
                await DisableKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
            
        }

        /// <summary>
        /// The query parameters are read in a fixed order: "caisse" first, then "num_caisse". When
        /// both are present, num_caisse wins because it runs last and reloads the Caisse by id. For
        /// example, ?num_caisse=12 sets m_num_caisse to 12 and fetches that Caisse through
        /// RecupererCaisseId.
        /// </summary>
        private async void ChargerPage()
        {
            m_isLoading = true;

            try
            {
                
                try
                {
                    var uri = NavigationManager.ToAbsoluteUri(NavigationManager.Uri);
                    var queryParams = QueryHelpers.ParseQuery(uri.Query);

                    string? caisse_serialisee;
                    caisse_serialisee = queryParams.TryGetValue("caisse", out StringValues etatpassedValue) ? etatpassedValue.ToString() : null;
                    if (string.IsNullOrEmpty(caisse_serialisee) == false)
                    {
                        // The value is unescaped, then deserialized as a Caisse. A malformed JSON
                        // string throws, and the inner catch reports it.
                        m_caisse = JsonSerializer.Deserialize<BraleZo.Siteweb.Classe.Caisses.Caisse>(Uri.UnescapeDataString(caisse_serialisee));
                        m_num_caisse = m_caisse.Cais_id;
                    }

                    string? num_caisse;
                    num_caisse = queryParams.TryGetValue("num_caisse", out StringValues num_cais_passedValue) ? num_cais_passedValue.ToString() : null;
                    if (string.IsNullOrEmpty(num_caisse) == false)
                    {
                        // A value that is not numeric makes Convert.ToInt32 throw FormatException.
                        // That is shown through the inner catch, and the finally still clears the
                        // loading state.
                        m_num_caisse = Convert.ToInt32(num_caisse);
                        Caisse? c = await Caisse.RecupererCaisseId(m_num_caisse.Value, DataService, DialogService);
                        m_caisse = c;
                    }

                    // Rows load at once unless a parametrage exists and its Param_caisse equals
                    // "N". In that case only the date entry is prepared.
                    if (Parametrage.m_parametrage == null || Parametrage.m_parametrage.Param_caisse != "N")
                    {
                        await RecupererMvtsCaisse();
                    }
                    else
                    {
                        m_affiche_dates = true;
                        m_focus_debut = true;
                    }
                }
                catch (Exception ex)
                {
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                }
            }
            finally 
            {
                m_isLoading = false;
            }
        }

        /// <summary>
        /// Clears the rows in place and refreshes the grid before recomputing the totals. The
        /// finally re-registers the keyboard events whether or not an earlier step failed.
        /// </summary>
        private async Task Raz()
        {
            try
            {
                m_lignes_mvts.Clear();
                await m_grid_ecritures.Refresh();
                await CalculerSoldes();
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur ", ex.ToString());
            }
            finally 
            {
                await InitKeyboardEvents();
            }
        }
        /// <summary>
        /// When m_caisse or m_num_caisse is missing, the user chooses a Caisse in a
        /// DialogCaissesCloturees dialog. The dialog has no close button and ignores backdrop
        /// clicks. Its return value becomes m_caisse, and m_num_caisse is then taken from it.
        /// </summary>
        private async Task RecupererMvtsCaisse()
        {
            m_isLoading = true;

            try
            {

                if(m_caisse == null || m_num_caisse == null)
                {
                    var dialog = await DialogService.ShowAsync<DialogCaissesCloturees>("Choix caisse",
                        new DialogOptions() 
                        {
                            BackdropClick = false, CloseButton = false, MaxWidth = MaxWidth.ExtraLarge
                        });
                        
                    var result = await dialog.GetReturnValueAsync<BraleZo.Siteweb.Classe.Caisses.Caisse>();

                    m_caisse = result;
                }

                if (m_caisse != null)
                {
                   m_num_caisse = m_caisse.Cais_id;
                }
                // For example, caisse 12 gives "Détail des mouvements de caisse 12 du " followed
                // by Cais_fin as a short date in the current culture.
                m_titre = "Détail des mouvements de caisse " + m_num_caisse.ToString() + " du " + m_caisse.Cais_fin.ToShortDateString();

                m_lignes_mvts = new List<LigneMvtCaisse>();
                // A fresh source is created per call, so a timeout from an earlier load cannot
                // cancel this one. CancelAfter bounds the query to Constantes.m_timeOut_requete
                // seconds.
                m_cancellationToken = new CancellationTokenSource();

                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                m_lignes_mvts = await LigneMvtCaisse.RecupererMtvsCaisse(m_num_caisse!.Value, DataService, DialogService, m_cancellationToken.Token);
                // A null or empty result shows an information message instead of computing totals.
                // The grid is still refreshed afterwards, so it shows the new empty list.
                if(m_lignes_mvts == null || m_lignes_mvts.Count == 0)
                {
                    await MessageService.AfficherMessage("Aucune ventes trouvée", "Pas de mouvements de caisse trouvées sur cette période");
                }
                else
                {   
                    await CalculerSoldes();
                }
                
                await m_grid_ecritures.Refresh();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des mouvements de caisse", ex.ToString());
            }
            finally 
            {
                m_isLoading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Reached from DateFinKeyPressed. Each change of m_isLoading here re-renders the page, and
        /// the finally re-renders once more.
        /// </summary>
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

        /// <summary>
        /// Called after a successful load and from Raz. The finally re-renders the page so the
        /// totals are shown.
        /// </summary>
        private async Task CalculerSoldes()
        {
            try
            {

            }
            finally {
                StateHasChanged();
            }

        }

        /// <summary>
        /// Calls the script function adjustGridContainerHeight, which must exist on the JavaScript
        /// side. It runs once, on the first render.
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// gérer le détail des articles
        /// </summary>
        private async Task Detail() 
        {
            // m_detail records which action the next call performs. It only flips after the grid
            // call has succeeded, so a failed expand leaves the toggle where it was.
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                StateHasChanged();
            }
        }

        /// <summary>
        /// Maps each écriture of tab to an EcritureData row. Ec_montant goes to Debit when
        /// Ec_deb_cred is "D" and to Credit otherwise, so an amount of 150 marked "C" gives Debit
        /// "" and Credit "150". The CSV text comes from CSVService and is turned into a one-item
        /// list of UTF-8 bytes with its name and "text/csv". A null result from CSVService stops
        /// the method.
        /// </summary>
        private async Task ExportVersCSVPASFAIT(Tab_EcrituresComptables tab)
        {
            try
            {
                List<EcritureData>? ecrituresData = null;
                string nom_fichier = "";

                // Vérifier si des écritures sont présentes
                if (tab.m_Ecritures_Comptable != null && tab.m_Ecritures_Comptable.Count > 0)
                {

                    // Transformer tab.m_Ecritures_Comptable pour sélectionner uniquement les colonnes
                    // et les remplacer par leurs titres définis dans customHeaders
                    ecrituresData = tab.m_Ecritures_Comptable.Select(e => new EcritureData
                    {
                        Date = e.Ec_date_ecr,
                        JO = e.Ec_journal,
                        Libelle = e.Ec_libelle,
                        Reference = e.Ec_ref,
                        Debit = e.Ec_deb_cred == "D" ? e.Ec_montant.ToString() : "",
                        Credit = e.Ec_deb_cred != "D" ? e.Ec_montant.ToString() : "",
                        Lettrage = e.Ec_lettrage
                    }).ToList();

                    // The name is the poste and account name joined with underscores, followed by
                    // the current local time in dd-MM-yyyy_HH-mm-ss format and ".csv".
                    nom_fichier = tab.m_poste_plan_comptable + "_" + tab.m_nom_compte + "_" + DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss") + ".csv";

                    // Définir la configuration des colonnes pour l'exportation
                    var columnsConfig = new Dictionary<string, ColonneExcel>
                    {
                        { "Date", new ColonneExcel { Entete = "Date" } },
                        { "JO", new ColonneExcel { Entete = "JO." } },
                        { "Libelle", new ColonneExcel { Entete = "Libellé" } },
                        { "Reference", new ColonneExcel { Entete = "Référence" } },
                        { "Debit", new ColonneExcel { Entete = "Débit" } },
                        { "Credit", new ColonneExcel { Entete = "Crédit" } },
                        { "Lettrage", new ColonneExcel { Entete = "Lettrage" } }// Entête personnalisée
                    };

                    // Exporter vers un fichier CSV
                    string fileContent = await CSVService.ExportToCsvAsync(ecrituresData, nom_fichier, columnsConfig);

                    if(fileContent == null) 
                    { 
                        return;
                    }

                    var fichiers = new List<(byte[] Content, string FileName, string ContentType)>
                    {
                        (Content: System.Text.Encoding.UTF8.GetBytes(fileContent), FileName: nom_fichier, ContentType: "text/csv"), // Convertir le string en byte[]
                    };
                }
                else
                {
                    // An empty or null écriture list only shows a warning snackbar; nothing is
                    // exported.
                    Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                     Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Exports only the grid's current page, with every detail row included. The file name is
        /// m_titre plus ".xlsx".
        /// </summary>
        private async Task ExportVersExcel()
        {
            try
            {
                var excelexportproperties = new ExcelExportProperties();
                excelexportproperties.FileName = m_titre + ".xlsx";
                excelexportproperties.ExportType = ExportType.CurrentPage;
                excelexportproperties.ExcelDetailRowMode = ExcelDetailRowMode.ExportAllDetailRows;
                await m_grid_ecritures.ExportToExcelAsync(excelexportproperties, null, null, null);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// PDF export of the grid in landscape. m_titre is placed as a 14-point header that repeats
        /// on each page, and horizontal overflow lets wide grids continue past the page width
        /// instead of being squeezed.
        /// </summary>
        private async Task ExportVersPDF()
        {
            try
            {
                var customHeaderContent = new List<PdfHeaderFooterContent>
            {
                new PdfHeaderFooterContent
                {
                    Type = ContentType.Text,
                    Value = m_titre, // En-tête personnalisée
                    Position = new PdfPosition { X = 60, Y = 0 }, // Position de l'en-tête
                    Style = new PdfContentStyle
                    {
                        TextBrushColor = "#000000", // Couleur de la police
                        FontSize = 14, // Taille de la police
                        
                    }
                }
            };

                var exportProperties = new PdfExportProperties
                {
                    PageOrientation = PageOrientation.Landscape, // Orientation paysage
                    FileName = m_titre + ".pdf", // Nom du fichier exporté
                    Header = new PdfHeader
                    {
                        FromTop = 0,
                        Height = 30,
                        Contents = customHeaderContent
                    }, // Intégrer la configuration d'en-tête
                    IsRepeatHeader = true, // Répéter l'en-tête lors des sauts de page
                    AllowHorizontalOverflow = true

                };

                // Exporter la Data-Grid en PDF
                await m_grid_ecritures.ExportToPdfAsync(exportProperties, null, null, null);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Builds an A4 PDF in memory with iTextSharp and triggers a download through PDFService
        /// before returning the bytes. The layout is a header of title and company, an edit date,
        /// then one row per écriture with columns taken from customHeaders. On error it shows the
        /// message and returns null instead of bytes.
        /// </summary>
        public async Task<byte[]> GenerateTableau_PDFAsync(string nom_fichier, List<EcritureComptable> donnees)
        {
            try
            {
                using (var memoryStream = new MemoryStream())
                {
                    // Page margins, in points, are 10 left, 10 right, 20 top and 20 bottom.
                    iTextSharp.text.Document document = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4, 10f, 10f, 20f, 20f);
                    iTextSharp.text.pdf.PdfWriter writer = iTextSharp.text.pdf.PdfWriter.GetInstance(document, memoryStream);
                    // Per-page events, such as headers or footers, come from Helper.PdfEventHelper
                    // and are applied as pages are written.
                    writer.PageEvent = new Helper.PdfEventHelper();

                    document.Open();

                    // En-tête Titre + Société
                    var headerPhrase = new iTextSharp.text.Phrase();

                    var titreChunk = new iTextSharp.text.Chunk(m_titre, PDFService.m_font_bold);
                    headerPhrase.Add(titreChunk);
                    headerPhrase.Add(new iTextSharp.text.Chunk(Environment.NewLine)); // Nouvelle ligne

                    var societe = Siteweb.Classe.Divers.Societe.Societe_en_cours;
                    if(societe != null)
                    {
                        headerPhrase.Add(new iTextSharp.text.Chunk(societe.Soc_Nom_Courant + " ( " + societe.Soc_raison_sociale + " ) ", PDFService.m_font_bold));
                    }
                    headerPhrase.Add(new iTextSharp.text.Chunk(Environment.NewLine)); // Nouvelle ligne

                    // The three relative widths (70/15/15) only matter for the cell count. The
                    // single header cell spans all three columns, so the title block takes the
                    // full width between the margins.
                    var headerTable = new iTextSharp.text.pdf.PdfPTable(3)
                    {
                        SpacingAfter = 10f,
                        TotalWidth = document.PageSize.Width - document.LeftMargin - document.RightMargin
                    };
                    headerTable.SetWidths(new float[] { 70f, 15f, 15f });

                    

                    // Ajouter le texte à la cellule centrale
                    var headerCell = new iTextSharp.text.pdf.PdfPCell(headerPhrase)
                    {
                        Border = 0,
                        HorizontalAlignment = iTextSharp.text.Element.ALIGN_CENTER,
                        Colspan = 3
                    };
                    headerTable.AddCell(headerCell);


                    document.Add(headerTable);

                    // Date
                    string dateinfo = "Edité le " + DateTime.Today.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
                    // Shows the print date and time from the server clock.
                    var infoDate = new iTextSharp.text.Paragraph(dateinfo, PDFService.m_font_normal)
                    {
                        Alignment = iTextSharp.text.Element.ALIGN_LEFT
                    };
                    document.Add(infoDate);


                    // Définir les headers personnalisés
                    var customHeaders = new Dictionary<string, string>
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

                    // Création du tableau PDF
                    var pdfTable = new iTextSharp.text.pdf.PdfPTable(customHeaders.Count)
                    {
                        WidthPercentage = 100,
                        SpacingBefore = 10f,
                        SpacingAfter = 10f
                    };
                    // Eight relative widths, one per customHeaders entry. SetWidths requires
                    // exactly as many widths as the table has columns, so adding a header also
                    // needs a width here.
                    float[] columnWidths = new float[] { 12f, 30f, 12f, 30f, 12f, 20f, 20f,5f }; // Largeurs des colonnes
                    pdfTable.SetWidths(columnWidths);

                    // Ajouter les entêtes
                    for (int i = 0; i < customHeaders.Count; i++)
                    {
                        // The header loop and the row loop both walk the same dictionary in the
                        // same order, which keeps each value under its own heading.
                        var headerKey = customHeaders.ElementAt(i);
                        var cellEntete = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(headerKey.Value, PDFService.m_font_normal))
                        {
                            HorizontalAlignment = iTextSharp.text.Element.ALIGN_CENTER,
                            VerticalAlignment = iTextSharp.text.Element.ALIGN_MIDDLE,
                        };
                        pdfTable.AddCell(cellEntete);
                    }

                    foreach (var ecriture in donnees)
                    {
                        foreach (var propriete in customHeaders)
                        {
                            // Extraire la valeur correspondante
                            string contenu = typeof(EcritureComptable).GetProperty(propriete.Key)?.GetValue(ecriture)?.ToString() ?? "";
                            
                            int justification = iTextSharp.text.Element.ALIGN_LEFT;
                            // Poste, lettrage and date are centred, amounts are right-aligned and
                            // everything else is left-aligned. Amounts use the "N" format of the
                            // current culture (two decimals with grouping), and a null amount is
                            // left blank rather than shown as 0.
                            switch (propriete.Key.Trim())
                            {
                                case "Ec_poste":
                                case "Ec_lettrage":
                                    justification = iTextSharp.text.Element.ALIGN_CENTER;
                                    break;
                                case "Ec_montant_debit":
                                    justification = iTextSharp.text.Element.ALIGN_RIGHT;
                                    contenu = ecriture.Ec_montant_debit == null ? "" : ecriture.Ec_montant_debit.Value.ToString("N",CultureInfo.CurrentCulture);
                                    break;
                                case "Ec_montant_credit":
                                    justification = iTextSharp.text.Element.ALIGN_RIGHT;
                                    contenu = ecriture.Ec_montant_credit == null ? "" : ecriture.Ec_montant_credit.Value.ToString("N",CultureInfo.CurrentCulture);
                                    break;
                                case "Ec_date_ecr":
                                    justification = iTextSharp.text.Element.ALIGN_CENTER;
                                    contenu = ecriture.Ec_date_ecr.ToShortDateString();
                                    break;

                            }

                            // Deuxième méthode : FixedHeight + centrage vertical précis
                            float borderWith = 0.4f;  
                            // Each row has a fixed height of 20 points. Padding is only added when
                            // the font plus four border widths exceeds that height. With a
                            // 22-point font the minimum is 22 + 1.6 = 23.6, giving (23.6 − 20) / 2
                            // = 1.8 points top and bottom; a 10-point font gives 11.6 and no
                            // padding.
                            float desiredHeight = 20f;

                            // 1. Calculez hauteur totale nécessaire :
                            float minimumHeight  = (PDFService.m_font_normal.Size) + (borderWith * 4);

                            // 2. Ajustez le padding pour centrer :
                            float paddingAdjust  = 0;
                            if (desiredHeight < minimumHeight)
                            {
                                paddingAdjust  = (minimumHeight - desiredHeight ) / 2;
                            }

                            // Ajouter les valeurs dans la ligne
                            var cell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(contenu, PDFService.m_font_normal))
                            {
                                BorderWidth = borderWith, // Largeur des bordures
                                BorderColor = iTextSharp.text.BaseColor.Black, // Couleur des bordures
                                HorizontalAlignment = justification,
                                VerticalAlignment = iTextSharp.text.Element.ALIGN_MIDDLE,
                                PaddingTop = paddingAdjust,
                                PaddingBottom = paddingAdjust,
                                FixedHeight = desiredHeight
                            };
                            
                            pdfTable.AddCell(cell);
                        }
                    }

                    // Ajouter le tableau au document
                    document.Add(pdfTable);
                    // Close must come before ToArray so the writer flushes the complete PDF into
                    // the stream. ToArray still works on a MemoryStream after it has been closed.
                    document.Close();



                    byte[] bytes_fichier_pdf = memoryStream.ToArray();
                    // The same bytes are both downloaded to the browser and returned to the
                    // caller.
                    await PDFService.m_fileDownloadService.TelechargerFichierPDF(nom_fichier , bytes_fichier_pdf);


                    return bytes_fichier_pdf;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return null;
            }
        }

        private async void RowBound(RowDataBoundEventArgs<LigneMvtCaisse> args)
        {
        }

        private async void CustomizeCell(QueryCellInfoEventArgs<LigneMvtCaisse> args)
        {
        }

        /// <summary>
        /// Pressing Enter in the start picker moves focus to the end picker.
        /// </summary>
        public async void  DateDebutKeyPressed(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Pressing Enter in the end picker leaves it and runs the period load.
        /// </summary>
        public async void DateFinKeyPressed(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async Task DateValueChangeHandler(ChangedEventArgs<DateTime> args)
        {
                      
        }

        /// <summary>
        /// The element id comes from the markup. The script function selectElement receives it and
        /// acts on that element when the picker gains focus.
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

        /// <summary>
        /// Turns a cell selection into cell editing. Nothing happens while a cell is already being
        /// edited. Otherwise the first selected cell's row index and column index are taken, and
        /// the column index is mapped to its field name. For example, cell (3, 2) with fields [a,
        /// b, c] calls EditCell(3, "c").
        /// </summary>
        public async void CellSelectHandler(CellSelectEventArgs<LigneMvtCaisse> args)
        {
            try
            {
                if (m_grid_ecritures.IsEdit)
                {
                    return;
                }

                var CellIndexes = await m_grid_ecritures.GetSelectedRowCellIndexes();
                // Position of currently selected row index
                int CurrentEditRowIndex = CellIndexes[0].Item1;
                int CurrentEditCellIndex = CellIndexes[0].Item2;

                var ColumnsFileNames = await m_grid_ecritures.GetColumnFieldNames();

                await m_grid_ecritures.EditCell(CurrentEditRowIndex, ColumnsFileNames[CurrentEditCellIndex]);
                
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        public async Task GridOnKeyup(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {

                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

         public async Task GridOnKeyDown(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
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
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Each call creates a new reference and passes it to the script function registerKeyEvents
        /// with the "page" scope. It runs after the first render and at the end of Raz.
        /// </summary>
        private async Task InitKeyboardEvents()
        {
            m_dotNetHelper = DotNetObjectReference.Create(this);
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "page");
        }
        /// <summary>
        /// The script hooks are removed before the reference is disposed, so script does not keep
        /// calling into a released object.
        /// </summary>
        private async Task DisableKeyboardEvents()
        {
            try
            {
                if(m_dotNetHelper != null)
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

        /// <summary>
        /// JSInvokable lets the script call this method by name through m_dotNetHelper. It only
        /// stores the key in pressedKey and does not request a render.
        /// </summary>
        [JSInvokable]
        public async void OnKeyDown(string key)
        {
            try
            {
                pressedKey = key;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
    }
}
