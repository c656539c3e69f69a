/*
 * Builds and exports a FEC listing of accounting entries for one accounting year chosen by the
 * user. On first load a dialog asks for the year, which sets the date range, the year filter and
 * the date picker bounds. The load button queries the raw entries, keeps them in
 * m_Ecritures_Comptables, and maps each one into an EcritureFec row in m_Ecritures_formatees,
 * which the grid shows. The export actions read those two lists: pipe-separated text, CSV, Excel,
 * or a PDF built here with iTextSharp. Each export then offers to mail the generated bytes. The
 * component's UI is written by hand in BuildRenderTree through small helper builders.
 */
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Compta;
using BraleZo.Siteweb.Components.Dialog.Divers;
using BraleZo.Siteweb.Helper;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using ClosedXML.Excel;
using ExcelDataReader;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Popups;
using System.Data;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Color = MudBlazor.Color;
using DialogOptions = MudBlazor.DialogOptions;

namespace BraleZo.Siteweb.Components.Pages.Compta.Edition
{
    /// <summary>
    /// The page is reachable at /fec, and only by users holding one of the listed roles.
    /// </summary>
    [Route("/fec")]
    [Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE,EMPLOYE_AUX_ECRITURES")]
    public class PageFec : ComponentBase
    {
        #region Variables
        /// <summary>
        /// Page title shown above the grid. It also becomes the base of the CSV, Excel and PDF file
        /// names and the PDF heading. RecupEcritureComptable rewrites it with the loaded date
        /// range.
        /// </summary>
        private string m_titre = "Fichier FEC";
        /// <summary>
        /// Rows in FEC layout, bound to the grid and used by the text, CSV and Excel exports. They
        /// are rebuilt on every load and reset when another year is chosen.
        /// </summary>
        private List<EcritureFec> m_Ecritures_formatees = new();
        /// <summary>
        /// Raw entries from the last query. Every export checks this list, not the formatted one,
        /// to decide whether there is anything to export. The two lists are filled and reset
        /// together, so they stay in step.
        /// </summary>
        private List<EcritureComptable>? m_Ecritures_Comptables;
        /// <summary>
        /// Both dates default to today until a year is chosen. The end date is inclusive, because
        /// the query adds one day to it.
        /// </summary>
        private DateTime m_Date_Debut = DateTime.Today;
        private DateTime m_Date_Fin = DateTime.Today;
        /// <summary>
        /// Year filter for the query. 0 stands for the open year, whose entries have a null
        /// ec_exo_cpt. Any other value is matched against ec_exo_cpt.
        /// </summary>
        private int m_exo_id;
        private ExerciceComptable? selectedExercice;
        /// <summary>
        /// Component references, filled by the reference captures in AjouterDatePicker.
        /// ChargerExercice sets their Min and Max from the chosen year, and the Enter key handlers
        /// move focus between them.
        /// </summary>
        private SfDatePicker<DateTime> dt_debut;
        private SfDatePicker<DateTime> dt_fin;
        private string m_selection = "Générale";
        private string m_lib_exercice = "";
        /// <summary>
        /// When true, only entries with a null ec_export are loaded. ChargerExercice turns it on
        /// for the open year and off for a closed one, and the checkbox can change it afterwards.
        /// </summary>
        private bool m_Export_non_export;
        /// <summary>
        /// When false, the query keeps only entries that have a validation date.
        /// </summary>
        private bool m_Export_non_valid;
        /// <summary>
        /// When true, supplier accounts in the 401xxxxx range are written as the 40100000 account
        /// with their own auxiliary number. The option starts on.
        /// </summary>
        private bool m_Aux_Fourn = true;
        private bool m_cacher_colonnes = true;
        private MudDataGrid<EcritureFec>? m_ecritures_comptables_dataGrid;
        private SfGrid<EcritureFec>? _ecritures_comptables_dataGrid;
        #endregion
        #region  pagination
        /// <summary>
        /// Number of grid rows per page, passed to GridPageSettings.
        /// </summary>
        private const int m_nbr_lignes_par_page = 100;
        private bool m_isloading;
        /// <summary>
        /// Assigning this property also calls StateHasChanged, so every set immediately shows or
        /// hides the full-screen loading overlay drawn at the end of BuildRenderTree.
        /// </summary>
        private bool m_isLoading
        {
            get => m_isloading;
            set
            {
                m_isloading = value;
                this.StateHasChanged();
            }
        }
        #endregion

        private bool m_stateHasChanged;
        private bool m_showCloseIcon;

        /// <summary>
        /// Shared by the entry query and the company refresh in ExportVersTexte. FermerPage cancels
        /// and disposes it when the user leaves the page or the component is disposed.
        /// </summary>
        private CancellationTokenSource? m_cancellationToken;

        #region services
        [Inject]
        private CircuitStateService CircuitStateService { get; set; } = default!;
        [Inject]
        private IUpdateService UpdateService { get; set; } = default!;
        [Inject]
        private IMessageService MessageService { get; set; } = default!;
        [Inject]
        private PDFService PDFService { get; set; } = default!;
        [Inject]
        private ODSService ODSService { get; set; } = default!;
        [Inject]
        private CSVService CSVService { get; set; } = default!;
        [Inject]
        private ExcelService ExcelService { get; set; } = default!;
        [Inject]
        private IEmailService EmailService { get; set; } = default!;
        [Inject]
        private IFileDownloadService FileDownloadService { get; set; } = default!;
        [Inject]
        private IJSRuntime JSRuntime { get; set; } = default!;
        [Inject]
        private Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage.ProtectedSessionStorage ProtectedSessionStore { get; set; } = default!;
        [Inject]
        private ISnackbar Snackbar { get; set; } = default!;
        [Inject]
        private NavigationManager NavigationManager { get; set; } = default!;
        [Inject]
        private IHttpContextAccessor HttpContextAccessor { get; set; } = default!;
        [Inject]
        private IDataService DataService { get; set; } = default!;
        [Inject]
        private IThemeService ThemeService { get; set; } = default!;
        [Inject]
        private AuthService AuthService { get; set; } = default!;
        [Inject]
        private UtilisateurService UtilisateurService { get; set; } = default!;
        [Inject]
        private ParametresService ParametresService { get; set; } = default!;
        [Inject]
        private IUtilService UtilService { get; set; } = default!;
        [Inject]
        private IDialogService DialogService { get; set; } = default!;
        [Inject]
        private Blazored.LocalStorage.ILocalStorageService LocalStorage { get; set; } = default!;
        [Inject]
        private HttpClient HttpClient { get; set; } = default!;
        [Inject]
        private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; } = default!;
        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;
        [Inject]
        private SfDialogService DialogSfService { get; set; } = default!;
        #endregion

        /// <summary>
        /// The handler is subscribed before loading, so navigating away runs FermerPage.
        /// ChargerPage is async void and is not awaited, so initialisation completes and the page
        /// renders while the year dialog is still open.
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString());
            }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                // Resizing only on the first render keeps the browser call from running after
                // every StateHasChanged.
                if (!firstRender)
                    return;
                await ResizeGrid();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Runs on any navigation while the page is alive and tears the page down through
        /// FermerPage.
        /// </summary>
        private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
        {
            try
            {
                this.FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }
        /// <summary>
        /// Shares the same teardown as navigation, so unsubscribing and cancelling happen whichever
        /// of the two comes first.
        /// </summary>
        public async void Dispose()
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// Removing the handler first means a later navigation no longer reaches this component.
        /// Cancelling the source stops a running query, whose own catch then reports the
        /// interruption.
        /// </summary>
        private async void FermerPage()
        {
            try
            {
                NavigationManager.LocationChanged -= OnLocationChanged;
                // ObjectDisposedException is swallowed, so a source that was already disposed does
                // not stop the teardown. The field is then set to null so a second call skips this
                // block.
                if (m_cancellationToken is not null)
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
                        //on laisse comme ça
                    }
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }

        /// <summary>
        /// Charge l'exercice comptable à afficher
        /// </summary>
        private async void ChargerPage()
        {
            // The overlay stays up while the year dialog is open. The finally block clears it even
            // when ChargerExercice fails.
            m_isLoading = true;
            try
            {
                await ChargerExercice();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                m_isLoading = false;
            }
        }
        /// <summary>
        /// Calls the browser-side adjustGridContainerHeight function, then re-renders so the grid
        /// picks up the new container height.
        /// </summary>
        private async Task ResizeGrid()
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("adjustGridContainerHeight");
                this.StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// Stores the chosen view name and re-renders.
        /// </summary>
        private async void ChangeVue(string selection)
        {
            try
            {
                m_selection = selection;
                this.StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Returns an empty string for every row, whatever the entry or index.
        /// </summary>
        private string GestionLigne(EcritureFec ecriture, int index)
        {
            try
            {
                return string.Empty;
            }
            catch (Exception ex)
            {
                _ = ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return string.Empty;
            }
        }

        private async void GestionClick(DataGridRowClickEventArgs<EcritureFec> ecritureArgs)
        {
        }
        /// <summary>
        /// Opens the year picker as a modal dialog. Clicking the backdrop, pressing Escape and the
        /// close button are all disabled, so the user has to answer it. The same method is bound to
        /// the "Changer d'exercice" chip.
        /// </summary>
        private async Task ChargerExercice()
        {
            try
            {
                //Exercice en cours
                IDialogReference dialog = await DialogService.ShowAsync<DialogExerciceComptable>("Selection d'exercice comptable"
                                                                , new DialogOptions() { BackdropClick = false, CloseButton = false, CloseOnEscapeKey = false, MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });
                // A null result leaves the current year and data untouched and only re-renders.
                DialogResult? result = await dialog.Result;
                if (result is not null)
                {
                    selectedExercice = (ExerciceComptable?)result.Data;
                    if (selectedExercice != null) //récup depuis liste
                    {
                        m_Date_Debut = selectedExercice.Ec_debut;
                        m_Date_Fin = selectedExercice.Ec_fin;
                        m_exo_id = selectedExercice.Ec_id;
                        // Both pickers start at the year's first day. This step relies on dt_debut
                        // and dt_fin already being captured by the render tree.
                        dt_debut.Min = dt_fin.Min = selectedExercice.Ec_debut;

                        // A year with no closing date is treated as the open one. Its entries
                        // carry no year id in the database, hence m_exo_id is reset to 0 and the
                        // end date is left unbounded.
                        if (selectedExercice.Ec_cloture == null)
                        {//exercice  courant
                            m_exo_id = 0;
                            m_lib_exercice = "Exercice courant";
                            m_Export_non_export = true;
                            dt_debut.Max = dt_fin.Max = DateTime.MaxValue;
                        }
                        else
                        {
                            // A closed year caps both pickers at its last day. Its label reads,
                            // for example, "Exercice cloturé au 31/12/2023" under a French date
                            // format.
                            dt_debut.Max = dt_fin.Max = selectedExercice.Ec_fin;
                            m_lib_exercice = "Exercice cloturé au " + selectedExercice.Ec_fin.ToShortDateString();
                            m_Export_non_export = false;
                        }
                        // Clearing both lists here keeps entries from a previous year out of the
                        // grid and out of the exports until the user loads again.
                        m_Ecritures_Comptables = [];
                        m_Ecritures_formatees = new List<EcritureFec>();
                        m_titre = "Fichier FEC";
                    }
                    else
                    {
                        // Shown when the dialog closed with no year in its data. The previous
                        // selection and lists are kept.
                        _ = await DialogService.ShowMessageBox("Problème récupération exercice comptable"
                            , "Vous devez sélectionner un exercice comptable."
                            , yesText: "Ok", noText: null, cancelText: null, options: new DialogOptions() { BackdropClick = false, CloseButton = true });
                    }
                }

                this.StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Only re-renders when a tab is given. The date itself is not stored here.
        /// </summary>
        private async Task OnStartDateChanged(Tab_EcrituresComptables tab, DateTime? newStartDate)
        {
            try
            {
                if (tab != null)
                {
                    this.StateHasChanged();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Keeps only the date part. A null argument makes .Value throw, and the catch turns that
        /// into an error dialog.
        /// </summary>
        private async Task OnEndDateChanged(DateTime? newEndDate)
        {
            try
            {
                m_Date_Fin = newEndDate.Value.Date;
                this.StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Same as OnEndDateChanged, but for the start date.
        /// </summary>
        private async Task OnDebDateChanged(DateTime? newEndDate)
        {
            try
            {
                m_Date_Debut = newEndDate.Value.Date;
                this.StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// Loads the entries for the chosen year and date range and converts each one into an FEC
        /// row. It returns the raw list, which is empty when the query fails or yields nothing.
        /// </summary>
        private async Task<List<EcritureComptable>> RecupEcritureComptable()
        {
            m_isLoading = true;
            List<EcritureComptable> ecritures = [];
            try
            {
                // Extra SQL conditions chosen by the two export checkboxes. They are appended
                // after the fixed WHERE clauses.
                string filtre = "";
                if (m_Export_non_export)
                {
                    filtre += " and   ec_export is null ";
                    // The notice is awaited, so the query only starts once the user has
                    // acknowledged the restriction.
                    await DialogService.ShowMessageBox("Affichage/export restreint", "Seules les écritures non exportées vont être affichées."
                            , yesText: "Ok", noText: null, cancelText: null, options: new DialogOptions() { BackdropClick = false, CloseButton = true });
                }
                if (!m_Export_non_valid)
                {
                    filtre += " and ec_date_valid is not null ";
                }
                // The two joins pull the account label (pc_intitule) and the journal label
                // (jc_intitule). An entry whose account or journal has no matching row is
                // therefore not returned.
                string requete = @"SELECT ec_id,ec_poste,ec_date_ecr,ec_journal,ec_code_ana,ec_libelle,ec_ref,ec_montant,ec_deb_cred,ec_lettrage
                ,ec_date_let,ec_util,ec_date_util,ec_exo_cpt,ec_lt,ec_ag,ec_date_valid,ec_date_piece,ec_num_ecr,ec_export,ec_origine,ec_export_serveur
                ,pc_intitule, jc_intitule
                          FROM ecriture_comptable join plan_comptable on pc_poste=ec_poste join journal_comptable on jc_code=ec_journal
                          WHERE ";

                // The year id is an int and is inlined directly. The dates go through query
                // parameters.
                if (m_exo_id == 0)
                {
                    requete += "ec_exo_cpt is null  ";
                }
                else
                {
                    requete += $"ec_exo_cpt={m_exo_id}";
                }
                // Entries whose ec_lt is 'J' or 'X' are excluded. Rows with a null ec_lt are kept.
                requete += @" and (ec_lt is null or (ec_lt<>'J' and ec_lt<>'X')) ";
                // The half-open range with DateFin + 1 day makes the end date inclusive. With end
                // 31/12/2024, the bound is 01/01/2025 00:00, so entries at any time on the 31st
                // are included.
                requete += @" and ec_date_ecr >= @DateDebut and ec_date_ecr < @DateFin ";
                requete += filtre;
                // Sorting by entry number first keeps the lines of each entry together in the FEC
                // output.
                requete += @"  ORDER BY ec_num_ecr, ec_date_ecr ,ec_ref, ec_journal , ec_poste ";

                // The query is cancelled once Constantes.m_timeOut_requete seconds have passed, or
                // earlier if FermerPage runs.
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                IEnumerable<EcritureComptable>? result = await DataService.QueryAsync<EcritureComptable>(requete
                    , m_cancellationToken.Token
                        , new
                        {
                            DateDebut = (m_Date_Debut)
                            , DateFin = m_Date_Fin.AddDays(1)
                        });
                // With a null result both lists and the title keep their previous content.
                if (result is not null)
                {
                    ecritures = [.. result];
                    m_Ecritures_Comptables = ecritures;
                    m_Ecritures_formatees = new List<EcritureFec>();
                    string poste = "";
                    string comptenum = "";
                    string comptelib = "";
                    string comptauxnum = "";

                    foreach (EcritureComptable ecriture in m_Ecritures_Comptables)
                    {
                        poste = ecriture.Pc_intitule;
                        comptauxnum = "";
                        comptelib = "";
                        //on auxilie lesfournisseurs sous la forme 
                        comptenum = ecriture.Ec_poste.ToString();
                        // An empty or missing reference becomes "X", so PieceRef is never blank.
                        string? reference = ecriture.Ec_ref;
                        if (reference == null || reference.Length == 0)
                        {
                            reference = "X";
                        }
                        // By default each line keeps its own account number and the account label,
                        // with no auxiliary fields.
                        if (m_Aux_Fourn)
                        {
                            // Supplier accounts from 40100000 to 40199999 are folded into one
                            // general account. The real account becomes the auxiliary one, and its
                            // label moves to CompAuxLib.
                            if (ecriture.Ec_poste >= 40100000 && ecriture.Ec_poste < 40200000)
                            {
                                comptenum = "40100000";
                                poste = "FOURNISSEURS";
                                comptelib = ecriture.Pc_intitule;
                                // The offset inside the range is 0 to 99999, so padding to five
                                // digits always gives a fixed-width code. For example, 40100123
                                // gives "123", then "00123", then "F0100123".
                                string aux = (ecriture.Ec_poste - 40100000).ToString();
                                while (aux.Length < 5)
                                {
                                    aux = "0" + aux; //on complete
                                }
                                comptauxnum = "F01" + aux;
                            }
                        }
                        // Dates use the yyyyMMdd form, so 5 March 2024 becomes "20240305".
                        // PieceDate falls back to the entry date when there is no piece date. An
                        // amount goes to Debit for "D" and to Credit for "C". Any other value
                        // leaves both columns empty. Amounts use ToString() with the current
                        // culture, so a culture with a comma decimal separator writes 1234.5 as
                        // "1234,5". The currency fields are always empty.
                        EcritureFec eccriturefec = new EcritureFec
                        {
                            JournalCode = ecriture.Ec_journal,
                            JournalLib = ecriture.Jc_intitule,
                            EcritureNum = ecriture.Ec_num_ecr.ToString(),
                            EcritureDate = ecriture.Ec_date_ecr.ToString("yyyyMMdd"),
                            CompteNum = comptenum,
                            CompteLib = poste,
                            CompAuxNum = comptauxnum,
                            CompAuxLib = comptelib,
                            PieceRef = reference,
                            PieceDate = (ecriture.Ec_date_piece ?? ecriture.Ec_date_ecr).ToString("yyyyMMdd"),
                            EcritureLib = ecriture.Ec_libelle,
                            Debit = ecriture.Ec_deb_cred == "D" ? ecriture.Ec_montant.ToString() : "",
                            Credit = ecriture.Ec_deb_cred == "C" ? ecriture.Ec_montant.ToString() : "",
                            EcritureLet = ecriture.Ec_lettrage,
                            DateLet = ecriture.Ec_date_let == null ? "" : ecriture.Ec_date_let.Value.ToString("yyyyMMdd"),
                            ValidDate = ecriture.Ec_date_valid == null ? "" : ecriture.Ec_date_valid.Value.ToString("yyyyMMdd"),
                            MontantDevise = "",
                            Idevise = ""
                        };
                        m_Ecritures_formatees.Add(eccriturefec);
                    }
                    // The new title, such as "Fichier FEC du 01/01/2024 au 31/12/2024", becomes
                    // the base name of the CSV, Excel and PDF files.
                    m_titre = "Fichier FEC du " + m_Date_Debut.ToShortDateString() + " au " + m_Date_Fin.ToShortDateString();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                // The grid is resized and the overlay cleared even when the query failed.
                await ResizeGrid();
                m_isLoading = false;
            }
            return ecritures;
        }
        #region exports
        /// <summary>
        /// One method serves two exports. csv=true writes CSV and false writes an xlsx workbook,
        /// both from m_Ecritures_formatees. A successful file is then offered for mailing.
        /// </summary>
        private async Task ExportVersCSVExcel(bool csv)
        {
            try
            {
                string nom_fichier = "";
                // An empty or missing list cancels the export with a warning toast, and no file is
                // produced.
                if (m_Ecritures_Comptables == null || m_Ecritures_Comptables.Count <= 0)
                {
                    _ = Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                }
                else
                {
                    Dictionary<string, ColonneExcel> columns;
                    // The file name is the page title plus the current company's short name, when
                    // a company is loaded.
                    Societe? societe = Societe.Societe_en_cours;
                    if (societe != null)
                    {
                        nom_fichier = m_titre + " " + societe.Soc_Nom_Courant;
                    }
                    else
                    {
                        nom_fichier = m_titre;
                    }
                    if (csv)
                    {
                        nom_fichier += ".csv";
                    }
                    else
                    {
                        nom_fichier += ".xlsx";
                    }
                    // Définis les en-têtes et associe-les aux noms des propriétés
                    columns = new Dictionary<string, ColonneExcel>
                        {
                            { "JournalCode", new ColonneExcel { Entete = "JournalCode" } },
                            { "JournalLib", new ColonneExcel { Entete = "JournalLib" } },
                            { "EcritureNum", new ColonneExcel { Entete = "EcritureNum" } },
                            { "EcritureDate", new ColonneExcel { Entete = "EcritureDate" } },
                            { "CompteNum", new ColonneExcel { Entete = "CompteNum" } },
                            { "CompteLib", new ColonneExcel { Entete = "CompteLib" } },
                            { "CompAuxNum", new ColonneExcel { Entete = "CompAuxNum" } },
                            { "CompAuxLib", new ColonneExcel { Entete = "CompAuxLib" } },
                            { "PieceRef", new ColonneExcel { Entete = "PieceRef" } },
                            { "PieceDate", new ColonneExcel { Entete = "PieceDate" } },
                            { "EcritureLib", new ColonneExcel { Entete = "EcritureLib" } },
                            { "Debit", new ColonneExcel { Entete = "Debit" } },
                            { "Credit", new ColonneExcel { Entete = "Credit" } },
                            { "EcritureLet", new ColonneExcel { Entete = "EcritureLet" } },
                            { "DateLet", new ColonneExcel { Entete = "DateLet" } },
                            { "ValidDate", new ColonneExcel { Entete = "ValidDate" } },
                            { "MontantDevise", new ColonneExcel { Entete = "MontantDevise" } },
                            { "Idevise", new ColonneExcel { Entete = "Idevise" } },
                        };
                    // Each dictionary key names an EcritureFec property and maps it to its column
                    // header. All 18 FEC fields are listed here, in FEC order.
                    if (csv) //export csv
                    {
                        string? fichier = await CSVService.ExportToCsvAsync(m_Ecritures_formatees, nom_fichier, columns);
                        if (fichier != null)
                        {
                            // The CSV text is encoded as UTF-8 bytes, because EnvoyerMail takes
                            // attachments as byte arrays.
                            List<(byte[], string, string)> fichiers = [(System.Text.Encoding.UTF8.GetBytes(fichier), nom_fichier, @"text/csv")];
                            await EnvoyerMail(fichiers);
                        }
                    }
                    else //export excel
                    {
                        byte[]? fichier = await ExcelService.ExportToExcelAsync(m_Ecritures_formatees, nom_fichier, columns);
                        if (fichier != null)
                        {
                            List<(byte[], string, string)> fichiers = [(fichier, nom_fichier, @"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")];
                            await EnvoyerMail(fichiers);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Produces the pipe-separated text file in FEC layout. It first reloads the current
        /// company, because the file name is built from its SIRET.
        /// </summary>
        private async Task ExportVersTexte()
        {
            try
            {
                string nom_fichier = "";
                // Same empty-list guard as the CSV and Excel export.
                if (m_Ecritures_Comptables == null || m_Ecritures_Comptables.Count <= 0)
                {
                    _ = Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                }
                else
                {
                    //récup info société 
                    m_cancellationToken?.Dispose();
                    // Any previous token source is disposed and replaced, so this company query
                    // gets its own timeout.
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                    await Societe.RecupSociete(DataService, DialogService, m_cancellationToken.Token);
                    // Définis les en-têtes et associe-les aux noms des propriétés
                    Dictionary<string, string> columns;
                    Societe? societe = Societe.Societe_en_cours;
                    // The name is the first nine characters of the SIRET with spaces removed, then
                    // "FEC", then the end date as yyyyMMdd. For example, "123 456 789 00012" with
                    // an end date of 31/12/2024 gives "123456789FEC20241231.txt".
                    nom_fichier = societe.Soc_siret.Replace(" ", "").Substring(0, 9) + "FEC" + m_Date_Fin.ToString("yyyyMMdd") + ".txt";
                    columns = new Dictionary<string, string>
                    {
                        { "JournalCode", "JournalCode" },
                        { "JournalLib", "JournalLib" },
                        { "EcritureNum", "EcritureNum" },
                        { "EcritureDate", "EcritureDate" },
                        { "CompteNum", "CompteNum" },
                        { "CompteLib", "CompteLib" },
                        { "CompAuxNum", "CompAuxNum" },
                        { "CompAuxLib", "CompAuxLib" },
                        { "PieceRef", "PieceRef" },
                        { "PieceDate", "PieceDate" },
                        { "EcritureLib", "EcritureLib" },
                        { "Debit", "Debit" },
                        { "Credit", "Credit" },
                        { "EcritureLet", "EcritureLet" },
                        { "DateLet", "DateLet" },
                        { "ValidDate", "ValidDate" },
                        { "MontantDevise", "MontantDevise" },
                        { "Idevise", "Idevise" }
                    };
                    // The header names equal the property names. "|" is the field separator.
                    string? fichier = await CSVService.ExportToCsvAsyncSeparateur(m_Ecritures_formatees, nom_fichier, columns, "|");
                    if (fichier != null)
                    {
                        List<(byte[], string, string)> fichiers = [(System.Text.Encoding.UTF8.GetBytes(fichier), nom_fichier, @"text/csv")];
                        await EnvoyerMail(fichiers);
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Prints the loaded entries as a simple ledger-style PDF. It works from the raw entries
        /// rather than the FEC rows, so it shows the account number, its label and the real account
        /// whatever the supplier option is set to.
        /// </summary>
        private async Task ExportVersPDF()
        {
            try
            {
                List<EcritureData>? collection = null;
                string nom_fichier = "";
                Societe? societe = Societe.Societe_en_cours;
                if (societe != null)
                {
                    nom_fichier = m_titre + " " + societe.Soc_Nom_Courant;
                }
                else
                {
                    nom_fichier = m_titre;
                }
                nom_fichier += ".pdf";
                // Here the guard runs after the file name has been built, and it returns early
                // with a warning toast.
                if (m_Ecritures_Comptables == null || m_Ecritures_Comptables.Count <= 0)
                {
                    _ = Snackbar.Add("Impression annulée car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }
                else
                {
                    // Amounts use the "N" format of the current culture. The credit column takes
                    // every line whose side is not "D".
                    collection = m_Ecritures_Comptables.Select(e => new EcritureData
                    {
                        Intitule = e.Pc_intitule,
                        Poste = e.Ec_poste,
                        Date = e.Ec_date_ecr,
                        JO = e.Ec_journal,
                        Libelle = e.Ec_libelle,
                        Reference = e.Ec_ref,
                        Debit = e.Ec_deb_cred == "D" ? e.Ec_montant.ToString("N", CultureInfo.CurrentCulture) : "",
                        Credit = e.Ec_deb_cred != "D" ? e.Ec_montant.ToString("N", CultureInfo.CurrentCulture) : "",
                        Lettrage = e.Ec_lettrage,
                    }).ToList();
                }

                // Passed as false, so the generator's balance option is off.
                bool afficher_solde = false;
                // A null PDF means generation failed and has already been reported, so no mail is
                // offered.
                byte[]? pdf = await GenerateTableau_Grandlivre_PDFAsync(nom_fichier, collection, afficher_solde);
                if (pdf != null)
                {
                    List<(byte[], string, string)> fichiers = [(pdf, nom_fichier, @"application/pdf")];
                    await EnvoyerMail(fichiers);
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Writes the document into a memory stream. It then triggers the browser download itself
        /// and returns the bytes for mailing, or null after showing an error.
        /// </summary>
        public async Task<byte[]?> GenerateTableau_Grandlivre_PDFAsync(string nom_fichier, List<EcritureData> donnees, bool afficher_solde = false)
        {
            try
            {
                using (var memoryStream = new MemoryStream())
                {
                    // A4 page with 10-point left and right margins and 20-point top and bottom
                    // margins.
                    Document doc = new Document(PageSize.A4, 10, 10, 20, 20);
                    PdfWriter writer = PdfWriter.GetInstance(doc, memoryStream);
                    // The helper's page event is attached before Open, so it fires on every page.
                    writer.PageEvent = new PdfEventHelper();
                    doc.Open();

                    // Titre
                    Phrase phrase = new Phrase();
                    string titre = m_titre;
                    phrase.Add(new Chunk(titre, PDFService.m_font_bold));
                    phrase.Add(new Chunk(System.Environment.NewLine));
                    Societe? societe = Societe.Societe_en_cours;
                    if (societe is not null)
                    {
                        phrase.Add(new Chunk(societe.Soc_Nom_Courant + " ( " + societe.Soc_raison_sociale + " ) ", PDFService.m_font_bold));
                    }
                    // A two-column table holds the title. The single cell spans both columns, so
                    // the 80/20 split has no visible effect on the heading.
                    PdfPTable tableau_intro = new PdfPTable(2);
                    tableau_intro.SpacingAfter = 10;
                    // The table width is the page width minus the margins.
                    tableau_intro.TotalWidth = doc.PageSize.Width - doc.LeftMargin - doc.RightMargin; // Largeur ajustée aux marges
                    tableau_intro.SetWidths(new float[] { 80, 20 });
                    PdfPCell cell_titre = new PdfPCell(phrase);
                    cell_titre.Border = PdfPCell.NO_BORDER;
                    cell_titre.HorizontalAlignment = Element.ALIGN_CENTER;
                    cell_titre.Colspan = 2;
                    tableau_intro.AddCell(cell_titre);

                    doc.Add(tableau_intro);
                    // The print date is shown right-aligned below the title, in the current
                    // culture's short date format.
                    string date = "Edité le " + DateTime.Today.ToShortDateString();
                    Paragraph para = new Paragraph(date, PDFService.m_font_normal);
                    para.Alignment = Element.ALIGN_RIGHT;
                    doc.Add(para);

                    // Définir les en-têtes des colonnes avec leur apparence
                    Dictionary<string, string> columnHeaders = new Dictionary<string, string>
        {
            { "Poste", "Poste" },
            { "Intitule", "Intitulé" },
            { "Date", "Date" },
            { "JO", "JO." },
            { "Libelle", "Libellé" },
            { "Reference", "Référence" },
            { "Debit", "Débit" },
            { "Credit", "Crédit" },
            { "Lettrage", "Let." }
        };

                    // Définir le tableau avec le bon nombre de colonnes
                    PdfPTable table = new PdfPTable(columnHeaders.Count);
                    // The table fills the full width between the margins.
                    table.WidthPercentage = 100;
                    table.SpacingBefore = 5;
                    table.SpacingAfter = 5;

                    // Ajuster les largeurs des colonnes pour A4
                    float[] widths = new float[] { 1f, 4f, 1f, 0.4f, 4f, 1.5f, 1f, 1f, 0.4f }; // Largeurs proportionnelles
                    // There are nine weights for nine headers. SetWidths expects exactly one
                    // weight per column, so adding a header needs a matching weight here.
                    table.SetWidths(widths);

                    // Ajouter les cellules d'en-tête
                    for (int i = 0; i < columnHeaders.Count; i++)
                    {
                        // The same dictionary is enumerated for the header row and for each data
                        // row, so the header and cell order stay aligned.
                        var header = columnHeaders.ElementAt(i);
                        PdfPCell headerCell = new PdfPCell(new Phrase(header.Value, PDFService.m_font_normal));

                        // Centrer le texte des en-têtes
                        headerCell.HorizontalAlignment = Element.ALIGN_CENTER;

                        table.AddCell(headerCell);
                    }

                    // Remplir le tableau avec les données
                    foreach (var row in donnees)
                    {
                        // Each cell is read by reflection, using the key as the EcritureData
                        // property name. A key with no matching property yields an empty cell.
                        foreach (var header in columnHeaders)
                        {
                            string cellText = row.GetType().GetProperty(header.Key)?.GetValue(row, null)?.ToString() ?? "";
                            // The date's default text is parsed back and rewritten as dd/MM/yyyy,
                            // so the column does not show a time part. Text that does not parse
                            // gives an empty cell.
                            if (header.Key == "Date")
                            {
                                PropertyInfo? prop = typeof(EcritureData).GetProperty(header.Key);
                                string? valeur = prop?.GetValue(row)?.ToString();

                                if (DateTime.TryParse(valeur, out DateTime dateTemp))
                                {
                                    cellText = dateTemp.ToString("dd/MM/yyyy");
                                }
                                else
                                {
                                    cellText = "";
                                }
                            }

                            // Alignement : vertical et horizontal pour le contenu
                            PdfPCell cell = new PdfPCell(new Phrase(cellText, PDFService.m_font_normal));
                            // Only the description column is left-aligned. Every other column is
                            // centred, amounts included.
                            cell.HorizontalAlignment = header.Key == "Libelle" ? Element.ALIGN_LEFT : Element.ALIGN_CENTER;

                            table.AddCell(cell);
                        }
                    }

                    // The document must be closed before ToArray, or the stream would not hold the
                    // finished PDF.
                    doc.Add(table);
                    doc.Close();

                    // Retourne les données du fichier sous forme de tableau d'octets
                    byte[] bytes_fichier_pdf = memoryStream.ToArray();
                    // The browser download starts before the caller offers to mail the file.
                    await PDFService.m_fileDownloadService.TelechargerFichierPDF(nom_fichier, bytes_fichier_pdf);
                    return bytes_fichier_pdf;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                // The error has already been shown, so returning null just tells the caller to
                // skip the mail.
                return null;
            }
        }
        /// <summary>
        /// Offers to mail the exported files. It asks the user first, and for recipients when none
        /// are passed. The sending itself is handed to EmailService to run in the background.
        /// </summary>
        private async Task EnvoyerMail(List<(byte[] Content, string FileName, string ContentType)> fichiers, List<string>? liste_destinataires = null)
        {
            try
            {
                // Returns without asking only when settings are loaded and the mail prompt is
                // turned off. With no settings loaded, the question is still asked.
                if (ParametresService.m_Parametres is not null && !ParametresService.m_Parametres.m_comptabilite_demander_envoi_par_mail)
                    return;

                // Answering NON ends the method with no message.
                bool rep = await UtilService.PoserQuestionBinaire("ENVOYER UN MAIL"
                                    , "Souhaitez-vous envoyer le fichier exporté par mail ?"
                                    , "OUI", "NON");
                if (!rep)
                {
                    return;
                }
                //Deamnde destinataire !! 
                if (liste_destinataires is null || liste_destinataires.Count <= 0)
                {
                    DialogParameters l_params = new DialogParameters();
                    l_params.Add("Description", "Renseigner l'adresse mail du/des destinataires:");

                    // Recipients come back as a List<string> in the dialog result. Cancelling or
                    // returning no address aborts with an info toast.
                    var dialog = await DialogService.ShowAsync<DialogRecupMail>(@"Envoi de l'email", l_params);
                    DialogResult? result = await dialog.Result;
                    if (!result.Canceled)
                    {
                        liste_destinataires = (List<string>?)result.Data;
                        if (liste_destinataires == null || liste_destinataires.Count <= 0)
                        {
                            _ = Snackbar.Add("Envoi de l'email annulé car aucun destinataire n'a été récupéré.", Severity.Info);
                            Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                            return;
                        }
                    }
                    else
                    {
                        _ = Snackbar.Add("Envoi de l'email annulé par l'utilisateur.", Severity.Info);
                        Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                        return;
                    }
                }
                //Envoi de l'email
                try
                {
                    // The subject mentions CSV whatever the attached format is. The HTML body is
                    // fixed text.
                    string sujet = "Fichier CSV des écritures comptable";
                    string messagebody = @"
                                        <html>
                                        <body>
                                            <p>Madame, Monsieur,</p>
                                            <br />
                                            <p>Veuillez trouver en pièce(s) jointe(s) le(s) fichier(s) d'écritures comptables.</p>
                                            <p>Merci.</p>
                                        </body>
                                        </html>";
                    // Failures while handing off the send are reported here without leaving the
                    // method, so the final re-render still happens.
                    await EmailService.EnvoyerEmailInBackground(liste_destinataires, sujet, messagebody, fichiers);
                }
                catch (Exception ex)
                {
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                }
                this.StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        #endregion
        #region gestion affichage

        /// <summary>
        /// On focus, the browser-side selectElement function is called with the picker id, so
        /// typing replaces the current content.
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
        /// <summary>
        /// Pressing Enter in the start picker commits its value by leaving the field, then moves
        /// focus to the end picker.
        /// </summary>
        private async void KeyPressed_DatetimeDebut(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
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
        /// Pressing Enter in the end picker only leaves the field, which commits its value.
        /// </summary>
        private async void KeyPressed_DatetimeFin(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    await dt_fin.FocusOutAsync();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        #endregion

        #region rendu
        /// <summary>
        /// SVG path markup passed as the Icon of the menu chips and the load button.
        /// </summary>
        private const string m_icone_texte = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><g><path d=\"M2.5,4v3h5v12h3V7h5V4H2.5z M21.5,9h-9v3h3v7h3v-7h3V9z\"/></g></g></g>";
        private const string m_icone_editions = "<path clip-rule=\"evenodd\" d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M22.7 19l-9.1-9.1c.9-2.3.4-5-1.5-6.9-2-2-5-2.4-7.4-1.3L9 6 6 9 1.6 4.7C.4 7.1.9 10.1 2.9 12.1c1.9 1.9 4.6 2.4 6.9 1.5l9.1 9.1c.4.4 1 .4 1.4 0l2.3-2.3c.5-.4.5-1.1.1-1.4z\"/>";
        private const string m_icone_exercice = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";
        private const string m_icone_charger = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 9h-4V3H9v6H5l7 7 7-7zm-8 2V5h2v6h1.17L12 13.17 9.83 11H11zm-6 7h14v2H5z\"/>";

        /// <summary>
        /// Page CSS, emitted as markup at the end of the render tree. It includes the highlight
        /// classes for rows, the right-aligned text that switches to left-aligned under 600px, and
        /// a minimum width for date pickers.
        /// </summary>
        private const string m_style = @"<style>
    h1 {
        color: black;
        text-align: center;
        /* font-family: Monaco; */
    }

    .pointé {
        background-color: #ffff33 !important;
        color: black !important;
    }

    .pointe_apres {
        background-color: #871ee5 !important;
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

</style>";

        /// <summary>
        /// Grid columns as (property, header, width, alignment). Each Champ must match an
        /// EcritureFec property name for the grid to bind it. Debit and credit are right-aligned.
        /// The grid lists these seventeen columns, and the exports also write Idevise.
        /// </summary>
        private static readonly (string Champ, string Entete, string Largeur, TextAlign Alignement)[] m_colonnes_fec =
        {
            ("JournalCode", "JournalCode", "180", TextAlign.Center),
            ("JournalLib", "JournalLib", "180", TextAlign.Center),
            ("EcritureNum", "EcritureNum", "180", TextAlign.Center),
            ("EcritureDate", "EcritureDate", "180", TextAlign.Center),
            ("CompteNum", "CompteNum", "220", TextAlign.Center),
            ("CompteLib", "CompteLib", "220", TextAlign.Center),
            ("CompAuxNum", "CompAuxNum", "200", TextAlign.Center),
            ("CompAuxLib", "CompAuxLib", "200", TextAlign.Center),
            ("PieceRef", "PieceRef", "200", TextAlign.Center),
            ("PieceDate", "PieceDate", "200", TextAlign.Center),
            ("EcritureLib", "EcritureLib", "300", TextAlign.Center),
            ("Debit", "Débit", "100", TextAlign.Right),
            ("Credit", "Crédit", "100", TextAlign.Right),
            ("EcritureLet", "EcritureLet", "100", TextAlign.Center),
            ("DateLet", "DateLet", "180", TextAlign.Center),
            ("ValidDate", "ValidDate", "200", TextAlign.Center),
            ("MontantDevise", "MontantDevise", "200", TextAlign.Center),
        };

        /// <summary>
        /// Sequence numbers are fixed literals within each builder, and every nested RenderFragment
        /// starts its own numbering at 0. Blazor's diffing relies on this, so they should stay
        /// constants when markup is added or moved.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sets the browser tab title to "FEC".
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", Texte("FEC"));
            builder.CloseComponent();

            // The "rowElement" div holds the toolbar, the labels and the filter row. The grid
            // container follows after it.
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", Constantes.m_padding_normal);
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "id", "rowElement");

            // Clicking this chip runs the pipe-separated FEC text export directly. It has no
            // drop-down content.
            AjouterMenu(builder, 6, MudBlazor.MouseEvent.LeftClick, Puce(m_icone_texte, "Exporter au format texte FEC", Variant.Filled, ExportVersTexte));
            // This chip has no click action. Hovering opens a menu whose two items call the same
            // export method with csv=false for Excel and csv=true for CSV.
            AjouterMenu(builder, 7, MudBlazor.MouseEvent.MouseOver, Puce(m_icone_editions, "Editions", null, null), b =>
            {
                b.OpenComponent<MudMenuItem>(0);
                b.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ExportVersCSVExcel(false)));
                b.AddAttribute(2, "ChildContent", Texte("Exporter vers Excel"));
                b.CloseComponent();
                b.OpenComponent<MudMenuItem>(3);
                b.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ExportVersCSVExcel(true)));
                b.AddAttribute(5, "ChildContent", Texte("Exporter vers CSV"));
                b.CloseComponent();
            });
            // Reopens the year dialog, which also clears the loaded lists.
            AjouterMenu(builder, 8, MudBlazor.MouseEvent.LeftClick, Puce(m_icone_exercice, "Changer d'exercice", Variant.Filled, ChargerExercice));

            builder.AddMarkupContent(9, "<div class=\"separator\"></div>");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "container-bralezo");
            // The labels show the year description and the current title, side by side at sm=6
            // each.
            builder.OpenComponent<MudGrid>(12);
            builder.AddComponentParameter(13, "Spacing", 0);
            builder.AddComponentParameter(14, "Class", "align-content-center");
            // The lambda reads the fields at render time, so each StateHasChanged shows the
            // updated labels.
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(b =>
            {
                AjouterLibelle(b, 0, m_lib_exercice);
                AjouterLibelle(b, 1, m_titre);
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(16, "<div class=\"separator\"></div>");

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "container-bralezo");
            builder.OpenComponent<MudGrid>(19);
            builder.AddComponentParameter(20, "Spacing", 0);
            builder.AddComponentParameter(21, "Class", "align-content-center");
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudItem>(0);
                b.AddComponentParameter(1, "sm", 3);
                b.AddComponentParameter(2, "Class", "my-auto");
                b.AddAttribute(3, "ChildContent", (RenderFragment)(b2 =>
                {
                    b2.AddMarkupContent(0, "<label>Du</label>");
                    // Each picker binds two-way to its date field, so a picked date updates
                    // m_Date_Debut or m_Date_Fin without the OnXxxDateChanged handlers. The last
                    // argument stores the component reference used for Min, Max and focus.
                    AjouterDatePicker(b2, 1, "date_deb", "Date de début", m_Date_Debut, v => m_Date_Debut = v, () => m_Date_Debut
                        , "day", "month", "year", KeyPressed_DatetimeDebut, r => dt_debut = r);
                    b2.AddMarkupContent(2, "<label class=\"mx-2\">au</label>");
                    AjouterDatePicker(b2, 3, "date_fin", "Date de fin", m_Date_Fin, v => m_Date_Fin = v, () => m_Date_Fin
                        , "jour", "mois", "année", KeyPressed_DatetimeFin, r => dt_fin = r);
                }));
                b.CloseComponent();

                // The three checkboxes bind two-way to the options that RecupEcritureComptable
                // reads when building its query and rows. They only take effect on the next load.
                AjouterCaseACocher(b, 4, "Auxiliariser les comptes fournisseurs sous la forme F01XXXXXX", m_Aux_Fourn, v => m_Aux_Fourn = v, () => m_Aux_Fourn);
                AjouterCaseACocher(b, 5, "Exporter les écritures non validées", m_Export_non_valid, v => m_Export_non_valid = v, () => m_Export_non_valid);
                AjouterCaseACocher(b, 6, "Exporter uniquement les écritures non exportées", m_Export_non_export, v => m_Export_non_export = v, () => m_Export_non_export);

                b.OpenComponent<MudItem>(7);
                b.AddComponentParameter(8, "sm", 2);
                b.AddComponentParameter(9, "Class", "my-auto text-center");
                b.AddAttribute(10, "ChildContent", (RenderFragment)(b2 =>
                {
                    b2.OpenComponent<MudButton>(0);
                    b2.AddComponentParameter(1, "Class", "btn-theme");
                    // The returned list is discarded. The grid reads m_Ecritures_formatees
                    // instead.
                    b2.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => RecupEcritureComptable()));
                    b2.AddAttribute(3, "ChildContent", (RenderFragment)(b3 =>
                    {
                        b3.OpenComponent<MudIcon>(0);
                        b3.AddComponentParameter(1, "Icon", m_icone_charger);
                        b3.CloseComponent();
                        b3.AddMarkupContent(2, "Charger");
                    }));
                    b2.CloseComponent();
                }));
                b.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "id", "gridContainer");
            builder.AddAttribute(25, "style", "display: flex; flex-direction: column;");
            // The Syncfusion grid is bound to the formatted FEC rows. It has Excel-style
            // filtering, sorting, and paging at m_nbr_lignes_par_page rows.
            builder.OpenComponent<SfGrid<EcritureFec>>(26);
            // The list is replaced on every load, so the new instance is passed to the grid on the
            // next render.
            builder.AddComponentParameter(27, "DataSource", m_Ecritures_formatees);
            builder.AddComponentParameter(28, "Height", "100%");
            builder.AddComponentParameter(29, "Width", "100%");
            builder.AddComponentParameter(30, "RowHeight", 20d);
            builder.AddComponentParameter(31, "GridLines", GridLine.Default);
            builder.AddComponentParameter(32, "AllowResizing", false);
            builder.AddComponentParameter(33, "AllowSorting", true);
            builder.AddComponentParameter(34, "AllowFiltering", true);
            builder.AddComponentParameter(35, "AllowGrouping", false);
            builder.AddComponentParameter(36, "AllowPaging", true);
            builder.AddComponentParameter(37, "EnableHover", true);
            builder.AddAttribute(38, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<GridFilterSettings>(0);
                b.AddComponentParameter(1, "Type", Syncfusion.Blazor.Grids.FilterType.Excel);
                b.CloseComponent();
                b.OpenComponent<GridPageSettings>(2);
                b.AddComponentParameter(3, "PageSize", m_nbr_lignes_par_page);
                b.CloseComponent();
                b.OpenComponent<GridColumns>(4);
                b.AddAttribute(5, "ChildContent", (RenderFragment)(b2 =>
                {
                    // Every column reuses sequences 0 to 6 inside the loop. Blazor matches
                    // repeated sequences by position, which is fine while the column list stays
                    // fixed.
                    foreach (var colonne in m_colonnes_fec)
                    {
                        b2.OpenComponent<GridColumn>(0);
                        b2.AddComponentParameter(1, "Field", colonne.Champ);
                        b2.AddComponentParameter(2, "HeaderText", colonne.Entete);
                        b2.AddComponentParameter(3, "HeaderTextAlign", TextAlign.Center);
                        b2.AddComponentParameter(4, "Type", Syncfusion.Blazor.Grids.ColumnType.String);
                        b2.AddComponentParameter(5, "TextAlign", colonne.Alignement);
                        b2.AddComponentParameter(6, "Width", colonne.Largeur);
                        b2.CloseComponent();
                    }
                }));
                b.CloseComponent();
            }));
            // Stores the grid instance in _ecritures_comptables_dataGrid.
            builder.AddComponentReferenceCapture(39, r => _ecritures_comptables_dataGrid = (SfGrid<EcritureFec>)r);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // A fixed, semi-transparent layer with a spinner covers the whole viewport and blocks
            // clicks while m_isLoading is true.
            if (m_isLoading)
            {
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "style", "position: fixed; top: 0; left: 0; width: 100%; height: 100%; background-color: rgba(0, 0, 0, 0.5); display: flex; justify-content: center; align-items: center; z-index: 1000;");
                builder.OpenComponent<MudProgressCircular>(42);
                builder.AddComponentParameter(43, "Color", Color.Secondary);
                builder.AddComponentParameter(44, "Indeterminate", true);
                builder.CloseComponent();
                builder.CloseElement();
            }
            // The styles are added after the overlay, at the end of the component's output.
            builder.AddMarkupContent(45, m_style);
        }

        /// <summary>
        /// Wraps a plain string as a RenderFragment for ChildContent parameters.
        /// </summary>
        private static RenderFragment Texte(string texte) => b => b.AddContent(0, texte);

        /// <summary>
        /// Builds a primary-coloured chip with an icon. Variant and OnClick are only set when
        /// given, so a null value leaves the chip's own defaults in place.
        /// </summary>
        private RenderFragment Puce(string icone, string texte, Variant? variante, Func<Task>? action)
        {
            return b =>
            {
                b.OpenComponent<MudChip<string>>(0);
                // The menu-only "Editions" chip passes null here and for the action, so it keeps
                // the default variant and has no click handler.
                if (variante is not null)
                {
                    b.AddComponentParameter(1, "Variant", variante);
                }
                b.AddComponentParameter(2, "Icon", icone);
                b.AddComponentParameter(3, "Color", (Color?)Color.Primary);
                b.AddComponentParameter(4, "Class", "background-theme texte-color-theme");
                // The callback is created with this component as receiver, so the page re-renders
                // after the awaited action finishes.
                if (action is not null)
                {
                    b.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, action));
                }
                b.AddAttribute(6, "ChildContent", Texte(texte));
                b.CloseComponent();
            };
        }

        /// <summary>
        /// Opens a dense MudMenu anchored below its activator. The caller's sequence is used for
        /// the component itself, while the parameters use their own fixed sequences.
        /// </summary>
        private static void AjouterMenu(RenderTreeBuilder builder, int sequence, MudBlazor.MouseEvent activation, RenderFragment activateur, RenderFragment? contenu = null)
        {
            builder.OpenComponent<MudMenu>(sequence);
            builder.AddComponentParameter(1, "ActivationEvent", activation);
            builder.AddComponentParameter(2, "AnchorOrigin", MudBlazor.Origin.BottomCenter);
            builder.AddComponentParameter(3, "TransformOrigin", MudBlazor.Origin.TopCenter);
            builder.AddComponentParameter(4, "Dense", true);
            builder.AddAttribute(5, "ActivatorContent", activateur);
            // Without content the menu has no items, and the activator's own OnClick does the
            // work.
            if (contenu is not null)
            {
                builder.AddAttribute(6, "ChildContent", contenu);
            }
            builder.CloseComponent();
        }

        /// <summary>
        /// Adds a half-width bold paragraph inside a MudItem.
        /// </summary>
        private static void AjouterLibelle(RenderTreeBuilder builder, int sequence, string texte)
        {
            builder.OpenComponent<MudItem>(sequence);
            builder.AddComponentParameter(1, "sm", 6);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenElement(0, "p");
                b.AddAttribute(1, "class", "fw-bold");
                b.AddContent(2, texte);
                b.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Adds a masked dd/MM/yyyy Syncfusion date picker. jour, mois and annee are the mask
        /// placeholder labels, touche handles key presses, and reference receives the component
        /// instance.
        /// </summary>
        private void AjouterDatePicker(RenderTreeBuilder builder, int sequence, string id, string placeholder, DateTime valeur
            , Action<DateTime> changement, Expression<Func<DateTime>> expression, string jour, string mois, string annee
            , Action<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs> touche, Action<SfDatePicker<DateTime>> reference)
        {
            builder.OpenComponent<SfDatePicker<DateTime>>(sequence);
            builder.AddComponentParameter(1, "ID", id);
            builder.AddComponentParameter(2, "Placeholder", placeholder);
            builder.AddComponentParameter(3, "Width", "160px");
            builder.AddComponentParameter(4, "Format", "dd/MM/yyyy");
            builder.AddComponentParameter(5, "EnableMask", true);
            builder.AddComponentParameter(6, "onkeydown", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, touche));
            builder.AddComponentParameter(7, "Value", valeur);
            // Value, ValueChanged and ValueExpression together form a two-way binding. changement
            // writes the new date back to the caller's field.
            builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, changement));
            builder.AddComponentParameter(9, "ValueExpression", expression);
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<DatePickerMaskPlaceholder>(0);
                b.AddComponentParameter(1, "Day", jour);
                b.AddComponentParameter(2, "Month", mois);
                b.AddComponentParameter(3, "Year", annee);
                b.CloseComponent();
                b.OpenComponent<DatePickerEvents<DateTime>>(4);
                // The picker id is captured in the lambda so the focus handler can select that
                // same element in the browser.
                b.AddComponentParameter(5, "Focus", EventCallback.Factory.Create<Syncfusion.Blazor.Calendars.FocusEventArgs>(this, args => DateTimeFocusHandler(args, id)));
                b.CloseComponent();
            }));
            // The capture hands the instance to the caller's setter, which is how dt_debut and
            // dt_fin get filled.
            builder.AddComponentReferenceCapture(11, r => reference((SfDatePicker<DateTime>)r));
            builder.CloseComponent();
        }

        /// <summary>
        /// Adds a Syncfusion checkbox inside a MudItem, bound two-way through Checked,
        /// CheckedChanged and CheckedExpression to a bool option field.
        /// </summary>
        private void AjouterCaseACocher(RenderTreeBuilder builder, int sequence, string libelle, bool valeur, Action<bool> changement, Expression<Func<bool>> expression)
        {
            builder.OpenComponent<MudItem>(sequence);
            builder.AddComponentParameter(1, "Class", "my-auto mx-2");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<Syncfusion.Blazor.Buttons.SfCheckBox<bool>>(0);
                b.AddComponentParameter(1, "Label", libelle);
                b.AddComponentParameter(2, "Checked", valeur);
                b.AddComponentParameter(3, "CheckedChanged", EventCallback.Factory.Create<bool>(this, changement));
                b.AddComponentParameter(4, "CheckedExpression", expression);
                b.CloseComponent();
            }));
            builder.CloseComponent();
        }
        #endregion

    }
}
