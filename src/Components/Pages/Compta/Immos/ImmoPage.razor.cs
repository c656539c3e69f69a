/*
 * Shows a company's fixed assets for one accounting exercise in a grid and exports them to Excel
 * or to a PDF report. On initialisation the component subscribes to navigation changes and starts
 * ChargerPage, which opens an exercise-selection dialog; ChoixExercice then fills m_exo, the
 * period dates, the label m_exo_lib and the m_Immobilisations list. That list and m_exo_lib are
 * shared with ExportVersExcel, ExportVersPDF and GenerateTableau_PDFAsync, which write headings,
 * file names and totals. JavaScript key listeners are registered with InitKeyboardEvents and
 * removed with DisableKeyboardEvents around each dialog, and the key pressed comes back through
 * OnKeyDown. FermerPage runs both on navigation and on disposal, and undoes the subscription, the
 * cancellation source and the key listeners.
 */
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Compta;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using MudBlazor;
using Serilog;
using Syncfusion.Blazor.Grids;
using System.Globalization;
using System.Net.Http;
using System.Text;

namespace BraleZo.Siteweb.Components.Pages.Compta.Immos
{
    public partial class PageImmos : ComponentBase, IDisposable
    {
        /// <summary>
        /// L'ecriture en cours de saisie ou modif
        /// </summary>
        private Immobilisation m_ImmoSel;

        #region Page 

        /// <summary>
        /// Services supplied by dependency injection; the code here uses DialogService for dialogs
        /// and error display, DataService for loading, JSRuntime for grid sizing and key listeners,
        /// NavigationManager for leaving the page, Snackbar for warnings, and PDFService,
        /// CSVService and ExcelService for exports.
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
        [Inject] private Blazored.LocalStorage.ILocalStorageService LocalStorage { get; set; }
        [Inject] private HttpClient HttpClient { get; set; }
        [Inject] private Providers.CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject] private Syncfusion.Blazor.Popups.SfDialogService DialogSfService { get; set; }

        /// <summary>
        /// Holds the last key reported by the JavaScript listener through OnKeyDown.
        /// </summary>
        public string pressedKey { get; set; }

        /// <summary>
        /// The grid component showing the assets; CellSelectHandler and Raz call it directly, so it
        /// must be rendered before they run.
        /// </summary>
        private SfGrid<Immobilisation> m_grid_ecritures { get; set; }
        /// <summary>
        /// The exercise picked in the selection dialog; null until the first selection succeeds,
        /// and GenerateTableau_PDFAsync reads its end date when computing totals.
        /// </summary>
        private ExerciceComptable m_exo;
        /// <summary>
        /// Rows shown in the grid and exported; replaced on each exercise selection and emptied by
        /// Raz.
        /// </summary>
        private List<Immobilisation> m_Immobilisations = new List<Immobilisation>();
        private DateTime m_Date_Debut_Exercice = DateTime.Today;
        /// <summary>
        /// Start and end of the chosen exercise, with the end capped at today's date in
        /// ChoixExercice.
        /// </summary>
        private DateTime m_Debut = DateTime.Today;
        private DateTime m_Fin = DateTime.Today;
        private bool m_exo_courant = false;
        private bool m_edit;
        private bool m_showCloseIcon;
        /// <summary>
        /// Label of the chosen exercise, used in the export file names and in the PDF heading.
        /// </summary>
        private string m_exo_lib = "";
        private bool m_flag_select_cell;
        /// <summary>
        /// Cancellation source created by ChargerPage with a timeout, and cancelled and released by
        /// FermerPage.
        /// </summary>
        private CancellationTokenSource m_cancellationToken;
        private bool m_isloading = false;
        private bool m_selection_en_cours = false;
        private readonly object _lock = new object();

        /// <summary>
        /// Reference handed to JavaScript so the browser can call OnKeyDown; InitKeyboardEvents
        /// creates a new one on each call.
        /// </summary>
        private DotNetObjectReference<PageImmos> m_dotNetHelper;
        private bool isSelecting = false;

        /// <summary>
        /// Wraps m_isloading so that each change of the loading flag re-renders the component at
        /// once.
        /// </summary>
        private bool m_isLoading
        {
            get => m_isloading;
            set
            {
                m_isloading = value;
                StateHasChanged(); // Provoque un re-render du composant
            }
        }
        /// <summary>
        /// Subscribes to navigation before loading, so leaving the page always reaches FermerPage;
        /// ChargerPage is async void and is not awaited, so initialisation finishes while the
        /// exercise dialog is still open.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Souscrire à l'événement LocationChanged
            try
            {
                await base.OnInitializedAsync(); // Assurez-vous que l'appel de base est bien fait

                NavigationManager.LocationChanged += OnLocationChanged;
                ChargerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), false, true);
            }
        }

        /// <summary>
        /// Grid sizing and key listeners need the rendered DOM, so they are set up only after the
        /// first render and not on later renders.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                try
                {
                    await ResizeGrid();
                    await InitKeyboardEvents();
                }
                catch (Exception ex)
                {
                    // En cas d'erreur, on affiche un message
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);

                }
            }
        }

        /// <summary>
        /// Any navigation away from the page tears it down through FermerPage; exceptions are shown
        /// in a dialog rather than thrown, because an async void handler has no caller to receive
        /// them.
        /// </summary>
        private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true);
            }
        }

        /// <summary>
        /// Disposal runs the same teardown as navigation, so FermerPage may run twice; on the
        /// second run the cancellation source is already null and that part is skipped.
        /// </summary>
        public async void Dispose()
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }

        /// <summary>
        /// Teardown order: stop listening to navigation, cancel and release the cancellation
        /// source, then remove the JavaScript key listeners.
        /// </summary>
        private async void FermerPage()
        {
            try
            {
                // Désabonnement de l'événement LocationChanged

                NavigationManager.LocationChanged -= OnLocationChanged;

                // Annuler et libérer le CancellationTokenSource
                if (m_cancellationToken != null)
                {
                    // The cancellation source may already have been released elsewhere; an
                    // ObjectDisposedException from checking or cancelling it is ignored so that
                    // disposal and the null reset below still run.
                    try
                    {
                        // Annule les tâches si elles ne sont pas déjà annulées
                        if (!m_cancellationToken.IsCancellationRequested)
                            if (!m_cancellationToken.Token.IsCancellationRequested)
                                m_cancellationToken.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                        // Exception interceptée silencieusement si le CancellationTokenSource est déjà libéré
                    }

                    // Libère proprement les ressources associées
                    m_cancellationToken.Dispose();
                    // Clearing the field makes a repeated FermerPage call skip this block instead
                    // of touching a released object.
                    m_cancellationToken = null;
                }
                // Removes the browser key listeners last, after the .NET-side state has been
                // released.
                await DisableKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true);
            }
        }

        /// <summary>
        /// Sets the loading flag, which re-renders the page, and resets it in finally, so the
        /// indicator goes away even when the exercise selection fails.
        /// </summary>
        private async void ChargerPage()
        {
            m_isLoading = true;
            try
            {
                // Initialisez m_cancellationToken sans timeout initial
                m_cancellationToken = new CancellationTokenSource();

                // Définissez le timeout
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                // Opens the exercise dialog and loads the rows of the chosen exercise; the whole
                // load depends on the user's choice.
                await ChoixExercice();

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
            finally
            {
                m_isLoading = false;
            }
        }

        /// <summary>
        /// Calls the page's JavaScript function adjustGridContainerHeight, then re-renders so the
        /// grid takes the new container height.
        /// </summary>
        private async Task ResizeGrid()
        {
            // Exécuter le JavaScript après le rendu pour ajuster la hauteur
            try
            {
                await JSRuntime.InvokeVoidAsync("adjustGridContainerHeight");
                StateHasChanged();
            }
            catch (Exception ex)
            {
                // En cas d'erreur, on affiche un message
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);

            }
        }
        /// <summary>
        /// Empties the row list and refreshes the grid so no rows from the previous exercise stay
        /// visible, then re-registers the key listeners in finally.
        /// </summary>
        private async Task Raz()
        {
            try
            {
                m_Immobilisations.Clear();
                await m_grid_ecritures.Refresh();
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur ", ex.ToString(), false, true);
            }
            finally
            {
                await InitKeyboardEvents();
            }
        }
        /// <summary>
        /// Clears the grid first and then reopens the selection, so a cancelled selection leaves an
        /// empty grid rather than the old exercise's rows.
        /// </summary>
        private async Task ChangerExercice()
        {
            try
            {
                await Raz(); // Nettoyer les anciennes données
                await ChoixExercice(); // Recharger les nouvelles données
                StateHasChanged(); // Re-rendre le composant
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur ", ex.ToString(), false, true);
            }
            finally
            {
                await InitKeyboardEvents();
            }
        }
        /// <summary>
        /// Key listeners are removed while the modal dialog is open and restored in finally, so
        /// page shortcuts don't fire during selection; the grid is resized in the same finally
        /// block.
        /// </summary>
        private async Task ChoixExercice()
        {
            // Choix de l'exercice comptable
            try
            {
                try
                {
                    await DisableKeyboardEvents();
                    // The dialog can't be closed by the backdrop, a close button or Escape, so the
                    // user has to confirm a choice; a null result or null data leaves every field
                    // unchanged.
                    DialogOptions Dialog_options = new DialogOptions { BackdropClick = false, CloseButton = false, CloseOnEscapeKey = false, MaxWidth = MaxWidth.ExtraSmall, FullWidth = true };
                    var dialog = DialogService.Show<DialogExerciceComptable>("Selection d'exercice comptable", Dialog_options);
                    DialogResult result = await dialog.Result;
                    if (result != null && result.Data != null)
                    {
                        m_exo = (ExerciceComptable)result.Data;
                        m_Debut = m_exo.Ec_debut;
                        m_Fin = m_exo.Ec_fin;
                        // The period end is capped at today: an exercise running to a future date
                        // ends today for this page.
                        if (m_Fin > DateTime.Today)
                        {
                            m_Fin = DateTime.Today;
                        }

                        // An exercise with no closing date is treated as the current one and
                        // loaded with the default id, 0; a closed exercise is loaded by its own
                        // Ec_id and labelled with its end date.
                        if (m_exo.Ec_cloture == null)
                        {
                            m_exo_lib = "Exercice courant";
                            m_Immobilisations = await Immobilisation.RecupererImmosExo(default, DataService, DialogService);
                        }

                        else
                        {
                            m_exo_lib = "Exercice cloturé au " + m_exo.Ec_fin.ToShortDateString();
                            m_Immobilisations = await Immobilisation.RecupererImmosExo((int)m_exo.Ec_id, DataService, DialogService);
                        }
                    }
                }
                catch (Exception ex)
                {
                    await ClassErreur.AfficheErreur(DialogService, "Erreur ", ex.ToString(), false, true);
                }
            }
            finally
            {
                await ResizeGrid();
                await InitKeyboardEvents();
            }
        }
        private async void SupprimerEcritureSeletionnee()
        {
        }
        private async Task ModifierTableau()
        {
        }
        /// <summary>
        /// Exports accounting entries from a Tab_EcrituresComptables to CSV; an empty or null entry
        /// list shows a warning and stops before anything is built.
        /// </summary>
        private async Task ExportVersCSVPASFAIT(Tab_EcrituresComptables tab)
        {
            try
            {
                List<EcritureData> donnees = null;
                string nom_fichier = "";

                if (tab.m_Ecritures_Comptable == null || tab.m_Ecritures_Comptable.Count <= 0)
                {
                    Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning, null);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                // Each entry becomes one CSV row whose amount goes in exactly one column: with
                // Ec_deb_cred "D" and amount 150 the row has Debit "150" and Credit empty; any
                // other value puts 150 in Credit.
                donnees = tab.m_Ecritures_Comptable.Select(e => new EcritureData
                {
                    Date = e.Ec_date_ecr,
                    JO = e.Ec_journal,
                    Libelle = e.Ec_libelle,
                    Reference = e.Ec_ref,
                    Debit = e.Ec_deb_cred == "D" ? e.Ec_montant.ToString() : "",
                    Credit = e.Ec_deb_cred != "D" ? e.Ec_montant.ToString() : "",
                    Lettrage = e.Ec_lettrage
                }).ToList();

                // The file name joins the account post, the account name and the current time in
                // dd-MM-yyyy_HH-mm-ss form, so two exports made in different seconds get different
                // names.
                nom_fichier = $"{tab.m_poste_plan_comptable}_{tab.m_nom_compte}_{DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss")}.csv";

                // Exemple de dictionnaire pour CSV (similaire à Excel mais sans dimensions de colonnes)
                var colonnesCsv = new Dictionary<string, ColonneExcel>
                {
                    { "Date", new ColonneExcel { Entete = "Date"} },
                    { "JO", new ColonneExcel { Entete = "JO."} },
                    { "Libelle", new ColonneExcel { Entete = "Libellé"} },
                    { "Reference", new ColonneExcel { Entete = "Référence"} },
                    { "Debit", new ColonneExcel { Entete = "Débit"} },
                    { "Credit", new ColonneExcel { Entete = "Crédit"} },
                    { "Lettrage", new ColonneExcel { Entete = "Lettrage"} }
                };

                // Exporter en CSV
                var csvContent = await CSVService.ExportToCsvAsync(donnees, nom_fichier, colonnesCsv);
                    // A null CSV result from the service ends the export without an error message.
                    if (csvContent == null)
                        return;

                // Si nécessaire, vous pouvez ensuite envoyer le CSV au client pour téléchargement
                var fichierFinal = new List<(byte[] fileContent, string fileName, string contentType)>
                {
                    (Encoding.UTF8.GetBytes(csvContent), nom_fichier, "text/csv")
                };
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
        /// <summary>
        /// Builds the Excel file from the loaded rows; the empty-list check comes after the file
        /// name is built but before any service call.
        /// </summary>
        private async Task ExportVersExcel()
        {
            try
            {
                string nom_fichier = $"Immobilisations_{m_exo_lib}_{DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss")}.xlsx";
                if (m_Immobilisations == null || m_Immobilisations.Count <= 0)
                {
                    Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning, null);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                // Each key names a member of Immobilisation to export, and the value holds the
                // column heading and its width; the dictionary order sets the column order.
                var colonnesExcel = new Dictionary<string, ColonneExcel>
                {
                    { "Immo_code", new ColonneExcel { Entete = "Code", Largeur = 15, } },
                    { "Immo_libelle_immo", new ColonneExcel { Entete = "Libellé", Largeur = 40, } },
                    { "Immo_imputation", new ColonneExcel { Entete = "Imputation", Largeur = 12, } },
                    { "Pc_intitule", new ColonneExcel { Entete = "Intitulé", Largeur = 30, } },
                    { "Immo_date_acquis", new ColonneExcel { Entete = "Date acquisition", Largeur = 15, } },
                    { "Immo_valeur_a_amortir", new ColonneExcel { Entete = "Valeur à amortir", Largeur = 20, } },
                    { "Immo_duree", new ColonneExcel { Entete = "Duree", Largeur = 8, } },
                    { "Immo_amorti", new ColonneExcel { Entete = "Amorti", Largeur = 20, } },
                    { "Immo_dern_dot", new ColonneExcel { Entete = "Dernier amort.", Largeur = 20, } },
                    { "Valeur_residuelle", new ColonneExcel { Entete = "Valeur résiduelle", Largeur = 20, } },
                    { "Immo_date_cession", new ColonneExcel { Entete = "Date cession", Largeur = 15, } },
                    { "Immo_valeur_cession_ht", new ColonneExcel { Entete = "Valeur cession ht", Largeur = 20, } },
                    { "Immo_reference", new ColonneExcel { Entete = "Référence", Largeur = 20, } },
                    { "Immo_taux_tva", new ColonneExcel { Entete = "C.tva", Largeur = 10, } },
                };
                // A null result from the Excel service ends the method quietly; errors thrown
                // during the export are shown in the error dialog.
                var excelFile = await ExcelService.ExportToExcelAsync(m_Immobilisations, nom_fichier, colonnesExcel);
                if (excelFile == null)
                    return;

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
        /// <summary>
        /// Prints the loaded rows as a PDF report titled with the exercise label and the company's
        /// legal name.
        /// </summary>
        private async Task ExportVersPDF()
        {

            try
            {
                string intitule = "Tableau des immobilisations " + m_exo_lib;

                // Slashes are replaced because a closed exercise's label holds a short date, which
                // many cultures write with slashes, and those would be read as folder separators
                // in a file name.
                string nom_fichier = (intitule + " " + Societe.Societe_en_cours.Soc_raison_sociale).Replace("/", "_") + ".pdf";
                if (m_Immobilisations == null || m_Immobilisations.Count <= 0)
                {
                    Snackbar.Add("Impression annulée car aucune écritures n'est présente dans le tableau.", Severity.Warning, null);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                var pdf = await GenerateTableau_PDFAsync(nom_fichier, m_Immobilisations);
                if (pdf == null)
                    return;

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }

        }

        /// <summary>
        /// Builds the report in memory, sends it to the browser for download and returns its bytes;
        /// it returns null after showing the error dialog when anything fails. The rows are read
        /// from m_Immobilisations.
        /// </summary>
        public async Task<byte[]> GenerateTableau_PDFAsync(string nom_fichier, List<Immobilisation> donnees)
        {
            try
            {
                int imput;

                using (var memoryStream = new MemoryStream())
                {

                    // A4 page with left and right margins of 10 points and top and bottom margins
                    // of 20.
                    var document = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4, 10f, 10f, 20f, 20f);

                    // Initialiser PdfWriter et lier PdfEventHelper pour le pied de page
                    var writer = iTextSharp.text.pdf.PdfWriter.GetInstance(document, memoryStream);


                    // The page event helper is attached before Open so that page events, including
                    // the footer, apply from the first page on.
                    writer.PageEvent = new Helper.PdfEventHelper(); // Assure la gestion du pied de page

                    document.Open();

                    // ================= Entête =====================

                    iTextSharp.text.Phrase phrase_entete = new iTextSharp.text.Phrase();
                    // Heading lines: report title with the exercise label, then, when a current
                    // company is set, its usual name followed by its legal name in brackets.
                    string entete = "Tableau des immobilisations  " + m_exo_lib;
                    phrase_entete.Add(new iTextSharp.text.Chunk(entete, PDFService.m_font_bold));
                    phrase_entete.Add(new iTextSharp.text.Chunk(Environment.NewLine));

                    var soc = Societe.Societe_en_cours;
                    if (soc != null)
                    {
                        string texte = soc.Soc_Nom_Courant + " ( " + soc.Soc_raison_sociale + " ) ";
                        phrase_entete.Add(new iTextSharp.text.Chunk(texte, PDFService.m_font_bold));
                    }
                    phrase_entete.Add(new iTextSharp.text.Chunk(Environment.NewLine));

                    // Ligne 1
                    iTextSharp.text.pdf.PdfPTable table_entete = new iTextSharp.text.pdf.PdfPTable(3)
                    {
                        SpacingAfter = 10f,
                        TotalWidth = document.PageSize.Width - document.LeftMargin - document.RightMargin
                    };
                    // set the relative widths of the table
                    table_entete.SetWidths(new float[] { 70, 15, 15 });
                    // The single cell spans all three columns, so the 70/15/15 widths only serve
                    // to give the table the full width between the margins, with the heading
                    // centred.
                    var cellule_entete = new iTextSharp.text.pdf.PdfPCell(phrase_entete)
                    {
                        Border = iTextSharp.text.Rectangle.NO_BORDER,
                        HorizontalAlignment = iTextSharp.text.Element.ALIGN_CENTER,
                        Colspan = 3
                    };

                    table_entete.AddCell(cellule_entete);
                    document.Add(table_entete);

                    // Right-aligned issue line made of today's short date and the current short
                    // time.
                    string texte1 = "Edité le ";
                    DateTime date = DateTime.Today;
                    string texte2 = date.ToShortDateString();
                    string texte3 = " ";
                    date = DateTime.Now;
                    string val = texte1 + texte2 + texte3 + date.ToShortTimeString();
                    iTextSharp.text.Paragraph paragraphe_edite = new iTextSharp.text.Paragraph(val, PDFService.m_font_normal)
                    {
                        Alignment = iTextSharp.text.Element.ALIGN_RIGHT
                    };
                    document.Add(paragraphe_edite);

                    // hauteur des cellules du pdf données
                    float espacementLigne = 0;                  // setLeading() multiplie par 1.1, rendant la police plus grosse. c'est faux
                    // Cell height setup: hauteur_cellule equals the normal font size because
                    // espacementLigne is 0; if that size is above 11, the extra is split between
                    // top and bottom, so a 12-point font gives espacement 0.5 and a top padding of
                    // -1.5.
                    float hauteur_police = 11;                  // à augementer si accens italique en bas des lettres dans pdf
                    float hauteur_cellule = PDFService.m_font_normal.Size + espacementLigne * 4;
                    float espacement = 0;
                    if (hauteur_police < hauteur_cellule)
                        espacement = (hauteur_cellule - hauteur_police) / 2;

                    // ===================Tableau

                    imput = 0;
                    // A new section starts each time a row's imputation differs from the previous
                    // row's; the section's table then holds every row with that imputation, taken
                    // from the whole list.
                    foreach (Immobilisation ligne_tab in m_Immobilisations)
                    {
                        if (imput != ligne_tab.Immo_imputation)
                        {
                            // Entête

                            imput = ligne_tab.Immo_imputation;
                            // Section title in the form imputation number, colon, account title
                            // taken from the first row of that imputation.
                            string titrestring = imput.ToString().ToString() + " : " + ligne_tab.Pc_intitule;
                            iTextSharp.text.Paragraph titre = new iTextSharp.text.Paragraph(titrestring, PDFService.m_font_bold)
                            {
                                Alignment = iTextSharp.text.Element.ALIGN_LEFT
                            };
                            document.Add(titre);

                            // Keys are Immobilisation property names read by reflection below,
                            // except Cumul, which is computed; values are the column headings, and
                            // the key order sets the column order.
                            Dictionary<string, string> Entetes = new Dictionary<string, string>
                                {
                                    { "Immo_date_acquis","Date" } ,
                                    { "Immo_libelle_immo","Désignation" } ,
                                    { "Immo_valeur_a_amortir","Val.Acquis." } ,
                                    { "Immo_type_amort","C"},
                                    { "Immo_duree","An" } ,
                                    { "Immo_amorti","Am.Début" } ,
                                    { "Immo_dern_dot","Am.Période" } ,
                                    { "Cumul","Am.Cumul" } ,
                                    { "Valeur_residuelle","Val.nette" } ,
                                    { "Immo_date_cession","Cession" } ,
                                    { "Immo_valeur_cession_ht","Valeur" } ,
                                };

                            // One column per heading entry; the widths array below has 11 values
                            // to match the 11 entries, and both must change together.
                            var table = new iTextSharp.text.pdf.PdfPTable(Entetes.Count)
                            {
                                WidthPercentage = 100,
                                SpacingBefore = 10f,
                                SpacingAfter = 10f,
                            };

                            // specifie la largeurs des colonnes
                            float[] columnWidths = { 10f, 35f, 12f,3f,3f, 10f, 10f, 10f, 10f, 10f ,10f};
                            table.SetWidths(columnWidths);

                            // Ajout des en-têtes
                            for (int i = 0; i < Entetes.Count; i++)
                            {
                                var element = Entetes.ElementAt(i);
                                var cell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(element.Value, PDFService.m_font_normal))
                                {
                                    HorizontalAlignment = iTextSharp.text.Element.ALIGN_CENTER,
                                    VerticalAlignment = iTextSharp.text.Element.ALIGN_MIDDLE
                                };  
                                table.AddCell(cell);
                            }

                            // Running totals for this imputation's total row, reset for each
                            // section.
                            decimal valeur_a_amortir = 0;
                            decimal amorti = 0;
                            decimal dern_dot = 0;
                            decimal Valeur_residuelle=0;

                            var imms = m_Immobilisations.Where(x => x.Immo_imputation == imput).ToList();


                            // Ajout des données
                            foreach (var lignegrid in imms)
                            {
                                // Only assets not yet disposed of at the exercise end count in the
                                // totals: with an exercise ending on 31 December, an asset sold on
                                // 15 June is printed but left out of the totals, while one sold
                                // after the end date or never sold is counted. A null cession date
                                // needs its own test because comparing a null date returns false.
                                if (m_exo.Ec_fin <= lignegrid.Immo_date_cession || lignegrid.Immo_date_cession == null)
                                {
                                    valeur_a_amortir += lignegrid.Immo_valeur_a_amortir;
                                    amorti += lignegrid.Immo_amorti;
                                    dern_dot += lignegrid.Immo_dern_dot;
                                    Valeur_residuelle += (decimal)lignegrid.Valeur_residuelle;
                                }

                                foreach (var element in Entetes)
                                {
                                    // The cell text comes from the property named by the key;
                                    // Cumul matches no property, gives an empty string here and is
                                    // filled in by the switch.
                                    var prop = typeof(Classe.Compta.Immobilisation).GetProperty(element.Key);
                                    string data = prop?.GetValue(lignegrid)?.ToString() ?? "";
                                    int alignement_cellule = 0;
                                    switch (element.Key.Trim())
                                    {
                                        case "Immo_valeur_a_amortir":
                                        case "Immo_amorti":
                                        case "Immo_dern_dot":
                                        case "Valeur_residuelle":
                                        case "Immo_valeur_cession_ht":
                                            alignement_cellule = iTextSharp.text.Element.ALIGN_RIGHT;
                                            // Amount columns are parsed back into a decimal and
                                            // shown with the N format of the current culture, two
                                            // decimals and group separators; an empty value
                                            // becomes a blank cell.
                                            data = data.Trim() != "" ? Convert.ToDecimal(data).ToString("N", CultureInfo.CurrentCulture) : null;
                                            break;
                                        case "Cumul":
                                            alignement_cellule = iTextSharp.text.Element.ALIGN_RIGHT;
                                            // The cumulative depreciation is the opening
                                            // depreciation plus the period's charge, for example
                                            // 1000 plus 4000 gives 5000.00.
                                            data = (lignegrid.Immo_dern_dot + lignegrid.Immo_amorti).ToString("N", CultureInfo.CurrentCulture);
                                            break;
                                        case "Immo_duree":
                                        case "Immo_type_amort":
                                            alignement_cellule = iTextSharp.text.Element.ALIGN_CENTER;
                                            break;

                                        case "Immo_date_acquis":
                                            alignement_cellule = iTextSharp.text.Element.ALIGN_CENTER;
                                            DateTime date_tempo = lignegrid.Immo_date_acquis;
                                            data = date_tempo.ToShortDateString();
                                            break;
                                        case "Immo_date_cession":
                                            alignement_cellule = iTextSharp.text.Element.ALIGN_CENTER;
                                            // A missing cession date leaves the cell blank instead
                                            // of printing a default date.
                                            data = lignegrid.Immo_date_cession.HasValue ? lignegrid.Immo_date_cession.Value.ToShortDateString() : null;
                                            break;
                                    }
                                    // Only left and right borders are drawn, so the rows read as
                                    // ruled columns without lines between rows, and the fixed
                                    // height keeps each row to one line.
                                    var cell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(data, PDFService.m_font_normal))
                                    {
                                        Border = iTextSharp.text.Rectangle.LEFT_BORDER | iTextSharp.text.Rectangle.RIGHT_BORDER, // Affiche bordure gauche+droite

                                        HorizontalAlignment = alignement_cellule,
                                        VerticalAlignment = iTextSharp.text.Element.ALIGN_MIDDLE,
                                        PaddingTop = espacement - 2f,
                                        PaddingBottom = espacement,
                                        FixedHeight = hauteur_police
                                    };
                                    table.AddCell(cell);
                                }
                            }

                            // Ligne total pour imputation

                            var val_cell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase("", PDFService.m_font_normal));
                            // The total row fills all 11 columns in order: blank, the CUMUL label
                            // under the designation column, acquisition total, two blanks for type
                            // and duration, opening depreciation, period charge, cumulative
                            // depreciation, net value, and two blanks for the cession columns.
                            table.AddCell(val_cell);

                            val_cell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase("CUMUL " + imput.ToString(), PDFService.m_font_normal))
                            {
                                HorizontalAlignment = iTextSharp.text.Element.ALIGN_CENTER,
                                VerticalAlignment = iTextSharp.text.Element.ALIGN_MIDDLE,
                                PaddingTop = espacement - 2f,
                                PaddingBottom = espacement,
                                FixedHeight = hauteur_police
                            };
                            table.AddCell(val_cell);
                            val_cell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(valeur_a_amortir.ToString("N", CultureInfo.CurrentCulture), PDFService.m_font_normal))
                            {
                                HorizontalAlignment = iTextSharp.text.Element.ALIGN_RIGHT,
                                VerticalAlignment = iTextSharp.text.Element.ALIGN_MIDDLE,
                                PaddingTop = espacement - 2f,
                                PaddingBottom = espacement,
                                FixedHeight = hauteur_police
                            };
                            table.AddCell(val_cell);

                            val_cell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase("", PDFService.m_font_normal));
                            table.AddCell(val_cell);
                            val_cell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase("", PDFService.m_font_normal));
                            table.AddCell(val_cell);
                            val_cell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(amorti.ToString("N", CultureInfo.CurrentCulture), PDFService.m_font_normal))
                            {
                                HorizontalAlignment = iTextSharp.text.Element.ALIGN_RIGHT,
                                VerticalAlignment = iTextSharp.text.Element.ALIGN_MIDDLE,
                                PaddingTop = espacement - 2f,
                                PaddingBottom = espacement,
                                FixedHeight = hauteur_police
                            };
                            table.AddCell(val_cell);
                            val_cell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(dern_dot.ToString("N", CultureInfo.CurrentCulture), PDFService.m_font_normal))
                            {
                                HorizontalAlignment = iTextSharp.text.Element.ALIGN_RIGHT,
                                VerticalAlignment = iTextSharp.text.Element.ALIGN_MIDDLE,
                                PaddingTop = espacement - 2f,
                                PaddingBottom = espacement,
                                FixedHeight = hauteur_police
                            };
                            table.AddCell(val_cell); 
                            // The cumulative total is the sum of the opening and period totals,
                            // matching the per-row Cumul column.
                            val_cell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase((amorti+dern_dot).ToString("N", CultureInfo.CurrentCulture), PDFService.m_font_normal))
                            {
                                HorizontalAlignment = iTextSharp.text.Element.ALIGN_RIGHT,
                                VerticalAlignment = iTextSharp.text.Element.ALIGN_MIDDLE,
                                PaddingTop = espacement - 2f,
                                PaddingBottom = espacement,
                                FixedHeight = hauteur_police
                            };
                            table.AddCell(val_cell);
                            val_cell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(Valeur_residuelle.ToString("N", CultureInfo.CurrentCulture), PDFService.m_font_normal))
                            {
                                HorizontalAlignment = iTextSharp.text.Element.ALIGN_RIGHT,
                                VerticalAlignment = iTextSharp.text.Element.ALIGN_MIDDLE,
                                PaddingTop = espacement - 2f,
                                PaddingBottom = espacement,
                                FixedHeight = hauteur_police
                            };
                            table.AddCell(val_cell);

                            val_cell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase("", PDFService.m_font_normal));
                            table.AddCell(val_cell);
                            val_cell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase("", PDFService.m_font_normal));
                            table.AddCell(val_cell);

                            // Ajouter le tableau au document
                            document.Add(table);
                        }
                    }
                    // Close finishes writing the PDF into the memory stream; ToArray still returns
                    // the bytes even if the writer has closed the stream.
                    document.Close();

                    // Convertir le fichier PDF en tableau de bytes
                    var bytes_fichier_pdf = memoryStream.ToArray();

                    // The download starts before the method returns, so callers get bytes that the
                    // browser has already received.
                    await PDFService.m_fileDownloadService.TelechargerFichierPDF(nom_fichier, bytes_fichier_pdf);

                    return bytes_fichier_pdf;


                }
            }
            catch (Exception ex1)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex1.ToString(), false, true);
                return null;
            }
        }

        private async void RowBound(RowDataBoundEventArgs<Immobilisation> args)
        {
        }
        private async void CustomizeCell(QueryCellInfoEventArgs<Immobilisation> args)
        {
        }
        /// <summary>
        /// Opens the first selected cell for editing when the grid is not already editing; the
        /// cell's column index is turned into a field name through the grid's column list. With no
        /// selected cell the index lookup throws, and the error is shown in the dialog.
        /// </summary>
        public async void CellSelectHandler(CellSelectEventArgs<Immobilisation> args)
        {
            try
            {
                if (m_grid_ecritures.IsEdit)
                    return;

                List<(int RowIndex, int CellIndex)> listeIndex = await m_grid_ecritures.GetSelectedRowCellIndexes();
                int CurrentEditRowIndex = listeIndex[0].RowIndex;
                int CurrentEditCellIndex = listeIndex[0].CellIndex;
                List<string> fieldNames = await m_grid_ecritures.GetColumnFieldNames();
                await m_grid_ecritures.EditCell(CurrentEditRowIndex, fieldNames[CurrentEditCellIndex]);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }


        #endregion

        #region Gestion des évènements clavier

        /// <summary>
        /// Gestion des evenement clavier sur le grid pour saisie ecritures
        /// </summary>
        /// <param name="args"></param>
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
        public async Task GridOnKeyDown(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
        {
            try
            {
                if (args.Code == "Enter")
                {
                }

                if (args.Key == "F1")
                {
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }

        /// <summary>
        /// Creates a fresh .NET reference and registers the browser key listener for the "page"
        /// context; it is called after every exercise load or reset so the listener is back in
        /// place after each dialog.
        /// </summary>
        private async Task InitKeyboardEvents()
        {
            m_dotNetHelper = DotNetObjectReference.Create(this);
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "page");
        }
        /// <summary>
        /// Does nothing when no reference was ever created; otherwise removes the browser listener
        /// before releasing the reference, so JavaScript no longer calls into a released object.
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }

        /// <summary>
        /// Called from JavaScript through m_dotNetHelper under the name OnKeyDown, and only records
        /// the key in pressedKey.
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }

        #endregion


    }
}
