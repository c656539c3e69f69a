/*
 * Renders a reconciliation page at /diff_cli_centr that compares general-ledger, client-ledger,
 * sales and invoice amounts in six read-only grids. When the page initializes, it subscribes to
 * navigation changes and starts loading the month-by-month comparison without awaiting it. The
 * other five grids stay empty until the user picks a date range in the two pickers and presses
 * Charger, which runs RecupProblemes with m_Date_Debut and m_Date_Fin. The m_isLoading property
 * re-renders on every assignment, which shows or hides a full-screen spinner around each load.
 * Navigating away runs FermerPage, which drops the navigation subscription and cancels the held
 * token source.
 */
using System.Linq.Expressions;
using Blazored.LocalStorage;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Popups;

namespace BraleZo.Siteweb.Components.Pages.Divers
{
    /// <summary>
    /// Only authenticated users holding at least one of these comma-separated roles can reach the
    /// route.
    /// </summary>
    [Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE,EMPLOYE_AUX_ECRITURES")]
    [Route("/diff_cli_centr")]
    public class PageDiffCliCentr : ComponentBase
    {
        [Inject] private CircuitStateService CircuitStateService { get; set; } = default!;
        [Inject] private IUpdateService UpdateService { get; set; } = default!;
        [Inject] private IMessageService MessageService { get; set; } = default!;
        [Inject] private PDFService PDFService { get; set; } = default!;
        [Inject] private ODSService ODSService { get; set; } = default!;
        [Inject] private CSVService CSVService { get; set; } = default!;
        [Inject] private ExcelService ExcelService { get; set; } = default!;
        [Inject] private IEmailService EmailService { get; set; } = default!;
        [Inject] private IFileDownloadService FileDownloadService { get; set; } = default!;
        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
        [Inject] private ProtectedSessionStorage ProtectedSessionStore { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        /// <summary>
        /// Its LocationChanged event is subscribed in OnInitializedAsync and removed again in
        /// FermerPage.
        /// </summary>
        [Inject] private NavigationManager NavigationManager { get; set; } = default!;
        [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; } = default!;
        /// <summary>
        /// DataService is handed to each DiffCliCentr query and is not used otherwise here.
        /// </summary>
        [Inject] private IDataService DataService { get; set; } = default!;
        [Inject] private IThemeService ThemeService { get; set; } = default!;
        [Inject] private AuthService AuthService { get; set; } = default!;
        [Inject] private UtilisateurService UtilisateurService { get; set; } = default!;
        [Inject] private ParametresService ParametresService { get; set; } = default!;
        [Inject] private IUtilService UtilService { get; set; } = default!;
        /// <summary>
        /// DialogService goes to every DiffCliCentr query and to ClassErreur.AfficheErreur in every
        /// catch block of this page.
        /// </summary>
        [Inject] private IDialogService DialogService { get; set; } = default!;
        [Inject] private ILocalStorageService LocalStorage { get; set; } = default!;
        [Inject] private HttpClient HttpClient { get; set; } = default!;
        [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; } = default!;
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;
        [Inject] private SfDialogService DialogSfService { get; set; } = default!;

        private bool m_stateHasChanged = false;
        private bool m_showCloseIcon = false;
        private CancellationTokenSource? m_cancellationToken;
        private bool m_isloading = false;
        /// <summary>
        /// The setter calls StateHasChanged, so each assignment re-renders the page. Setting it to
        /// true shows the overlay built at the end of BuildRenderTree, and setting it to false
        /// removes it, without separate refresh calls.
        /// </summary>
        private bool m_isLoading { get { return m_isloading; } set { m_isloading = value; StateHasChanged(); } }
        /// <summary>
        /// Displayed in bold in the first grid cell of the header.
        /// </summary>
        private string m_titre = "DIFFERENCES CLIENTS CENTRALISATEUR";

        /// <summary>
        /// Filled once by ChargerPage at initialization, independently of the chosen dates. The
        /// five lists below start empty and are replaced only by RecupProblemes, so their grids
        /// render with no rows until Charger is pressed.
        /// </summary>
        private List<CompareGeneCliMois> m_CompareGeneCliMois = new List<CompareGeneCliMois>();
        private List<CompareCredgeneAuxiVentes> m_CompareCredgeneAuxiVente = new List<CompareCredgeneAuxiVentes>();
        private List<CompareVenteGeneJour> m_CompareVenteGeneJour = new List<CompareVenteGeneJour>();
        private List<CompareAuxiFac> m_CompareAuxiFac = new List<CompareAuxiFac>();
        private List<EcrituresNonVEDifferentes> m_EcrituresNonVEDifferentes = new List<EcrituresNonVEDifferentes>();
        private List<VentesDateFAcDifferentes> m_VentesDateFAcDifferentes = new List<VentesDateFAcDifferentes>();
        /// <summary>
        /// Both bounds start at today. Pressing Charger without touching the pickers sends today
        /// and tomorrow to the queries.
        /// </summary>
        private DateTime m_Date_Debut = DateTime.Today;
        private DateTime m_Date_Fin = DateTime.Today;
        protected override async Task OnInitializedAsync()
        {
            try
            {
                // The handler is attached before loading starts, so navigation during the first
                // load still reaches FermerPage.
                await base.OnInitializedAsync(); NavigationManager.LocationChanged += OnLocationChanged;
                // ChargerPage is async void and is not awaited. Initialization returns at its
                // first await, the page renders with the overlay, and the data appears when
                // ChargerPage's finally sets m_isLoading to false and re-renders.
                ChargerPage();
            }
            catch (Exception ex) { await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), false, true, false); }
        }
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender == false) { return; }
            }
            catch (Exception ex) { await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false); }
        }
        /// <summary>
        /// The event expects a void-returning handler. Marking it async lets the catch await the
        /// error dialog. Any navigation, including one that only changes the query string, tears
        /// down the page state.
        /// </summary>
        private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        {
            try { FermerPage(); }
            catch (Exception ex) { await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false); }
        }
        public async void Dispose()
        {
            try { FermerPage(); }
            catch (Exception ex) { await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false); }
        }
        /// <summary>
        /// Safe to call more than once. After the first call the token source is null, and removing
        /// an already-removed handler from the event does nothing.
        /// </summary>
        private async void FermerPage()
        {
            try
            {
                // Unsubscribing first stops the NavigationManager from keeping this component
                // alive and from calling back into it later.
                NavigationManager.LocationChanged -= OnLocationChanged;
                if (m_cancellationToken != null)
                {
                    // Cancel is requested only if it has not happened yet. An
                    // ObjectDisposedException from a source that was already disposed is
                    // swallowed, so disposal below still runs.
                    try { if (m_cancellationToken.IsCancellationRequested == false) { if (m_cancellationToken.Token.IsCancellationRequested == false) { m_cancellationToken.Cancel(); } } }
                    catch (ObjectDisposedException) { }
                    // Nulling the field after Dispose makes a later call skip this whole block
                    // instead of touching a disposed source.
                    m_cancellationToken.Dispose(); m_cancellationToken = null;
                }
            }
            catch (Exception ex) { await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false); }
        }
        /// <summary>
        /// Loads only the month-by-month comparison, which takes no date arguments. A failure shows
        /// an error dialog and leaves the list as it was, and the finally clears the overlay in
        /// every case.
        /// </summary>
        private async void ChargerPage()
        {
            try
            {
                m_isLoading = true;
                m_CompareGeneCliMois = await DiffCliCentr.CompareGeneAuxiMois(DataService, DialogService);
            }
            catch (Exception ex) { await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false); }
            finally { m_isLoading = false; }
        }
        /// <summary>
        /// Runs the five dated comparisons one after another over the same range. If one throws,
        /// the lists already assigned keep their new rows, the later ones keep their previous rows,
        /// and the error is shown in a dialog.
        /// </summary>
        private async Task RecupProblemes()
        {
            try
            {
                m_isLoading = true;
                var debut = m_Date_Debut;
                // The end bound is moved one day past the chosen last day. Because both pickers
                // store midnight values, choosing 1 to 31 March sends 1 March 00:00 and 1 April
                // 00:00.
                var fin = m_Date_Fin.AddDays(1);
                m_CompareCredgeneAuxiVente = await DiffCliCentr.CompareCredGeneVentesJour(debut, fin, DataService, DialogService);
                m_CompareVenteGeneJour = await DiffCliCentr.CompareVenteGeneJour(debut, fin, DataService, DialogService);
                m_CompareAuxiFac = await DiffCliCentr.CompareAuxiFac(debut, fin, DataService, DialogService);
                m_EcrituresNonVEDifferentes = await DiffCliCentr.EcrituresNonVEDifferentes(debut, fin, DataService, DialogService);
                m_VentesDateFAcDifferentes = await DiffCliCentr.VentesDateFAcDifferentes(debut, fin, DataService, DialogService);
                // Re-renders once all five lists are replaced. The finally then clears
                // m_isLoading, which renders again without the overlay.
                StateHasChanged();
            }
            catch (Exception ex) { await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false); }
            finally { m_isLoading = false; }
        }

        private async Task ExportVersCSVExcel(bool csv) { }
        private async Task ExportVersPDF() { }
        public async Task<byte[]?> GenerateTableau_Grandlivre_PDFAsync(string nom_fichier, List<EcritureData> donnees, bool afficher_solde = false)
        {
            try
            {

                using (var memoryStream = new MemoryStream())
                {
                    var bytes = memoryStream.ToArray();
                    return bytes;
                }
            }
            catch (Exception ex)
            { await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false); return null; }
        }
        private async Task EnvoyerMail(List<(byte[], string, string)> fichiers, List<string>? liste_destinataires = null)
        {

        }
        /// <summary>
        /// Keeps only the date part of the picked value, so the range bounds are always at
        /// midnight. A cleared picker passes null, and .Value then throws
        /// InvalidOperationException, which the catch reports and which leaves m_Date_Fin
        /// unchanged.
        /// </summary>
        private async Task OnEndDateChanged(DateTime? newEndDate)
        {
            try
            {
                m_Date_Fin = newEndDate.Value.Date;
                StateHasChanged();
            }
            catch (Exception ex) { await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false); }
        }
        /// <summary>
        /// Same as OnEndDateChanged, for the start bound m_Date_Debut. A null value is reported
        /// through the catch and leaves the previous start date in place.
        /// </summary>
        private async Task OnDebDateChanged(DateTime? newEndDate)
        {
            try
            {
                m_Date_Debut = newEndDate.Value.Date;
                StateHasChanged();
            }
            catch (Exception ex) { await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false); }
        }

        /// <summary>
        /// Builds the page by hand in this order: header grid, six titled data grids, then the
        /// loading overlay and a style block. Blazor's diff matches frames by sequence number, so
        /// each call site here reserves a block of numbers. For example, AjouterGrille uses
        /// sequence through sequence + 12, so the grid at 10 ends at 22, before the next title at
        /// 30.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // PageTitle sets the browser tab title to this text.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Diff clients")));
            builder.CloseComponent();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "m-3");

            // MudGrid lays items out on a 12-unit row. The title (8) and the empty item (4) fill
            // the first row, so the two pickers and the button (2 + 2 + 2) wrap to the next row on
            // small screens and up.
            builder.OpenComponent<MudGrid>(5);
            builder.AddComponentParameter(6, "Class", "align-content-center");
            // Sequence numbers inside each RenderFragment start again at 0, because each fragment
            // builds its own frame range.
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(grille =>
            {
                grille.OpenComponent<MudItem>(0);
                grille.AddComponentParameter(1, "sm", 8);
                grille.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenElement(0, "p");
                    item.AddAttribute(1, "class", "fw-bold");
                    item.AddContent(2, m_titre);
                    item.CloseElement();
                }));
                grille.CloseComponent();

                grille.OpenComponent<MudItem>(3);
                grille.AddComponentParameter(4, "sm", 4);
                grille.AddAttribute(5, "ChildContent", (RenderFragment)(item => item.AddMarkupContent(0, "<p class=\"fw-bold\"></p>")));
                grille.CloseComponent();

                grille.OpenComponent<MudItem>(6);
                grille.AddComponentParameter(7, "sm", 2);
                grille.AddAttribute(8, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudDatePicker>(0);
                    item.AddComponentParameter(1, "Label", "Du");
                    // The picker gets the field's current value. Changes come back only through
                    // DateChanged, which updates the field and re-renders.
                    item.AddComponentParameter(2, "Date", (DateTime?)m_Date_Debut);
                    item.AddComponentParameter(3, "Class", "MaMudDatePicker");
                    item.AddComponentParameter(4, "Editable", true);
                    // Creating the callback with this as receiver makes Blazor re-render this
                    // component after the handler completes.
                    item.AddComponentParameter(5, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, date => OnDebDateChanged(date)));
                    item.CloseComponent();
                }));
                grille.CloseComponent();

                grille.OpenComponent<MudItem>(9);
                grille.AddComponentParameter(10, "sm", 2);
                grille.AddAttribute(11, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudDatePicker>(0);
                    item.AddComponentParameter(1, "Label", "au");
                    item.AddComponentParameter(2, "Date", (DateTime?)m_Date_Fin);
                    item.AddComponentParameter(3, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, date => OnEndDateChanged(date)));
                    item.AddComponentParameter(4, "Editable", true);
                    item.AddComponentParameter(5, "Class", "MaMudDatePicker");
                    item.CloseComponent();
                }));
                grille.CloseComponent();

                grille.OpenComponent<MudItem>(12);
                grille.AddComponentParameter(13, "sm", 2);
                grille.AddComponentParameter(14, "style", "align-content: end;");
                grille.AddAttribute(15, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudButton>(0);
                    item.AddComponentParameter(1, "Class", "btn-theme");
                    // The button is the only trigger for the five dated comparisons.
                    item.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RecupProblemes()));
                    item.AddAttribute(3, "ChildContent", (RenderFragment)(bouton =>
                    {
                        bouton.OpenComponent<MudIcon>(0);
                        bouton.AddComponentParameter(1, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 9h-4V3H9v6H5l7 7 7-7zm-8 2V5h2v6h1.17L12 13.17 9.83 11H11zm-6 7h14v2H5z\"/>");
                        bouton.CloseComponent();
                        bouton.AddMarkupContent(2, "Charger");
                    }));
                    item.CloseComponent();
                }));
                grille.CloseComponent();
            }));
            builder.CloseComponent();

            // The month-by-month grid comes first and is the only one with data before Charger is
            // pressed.
            builder.AddMarkupContent(8, "<p class=\"fw-bold m-2\">Compare géné/clients mois/mois</p>");
            AjouterGrille(builder, 10, m_CompareGeneCliMois, colonnes =>
            {
                AjouterColonne<CompareGeneCliMois, int>(colonnes, 0, x => x.Annee, "Annee", "text-align:left;");
                AjouterColonne<CompareGeneCliMois, int>(colonnes, 10, x => x.Mois, "Mois", "text-align:left;");
                AjouterColonne<CompareGeneCliMois, decimal?>(colonnes, 20, x => x.ClientsD, "Clients Db", "text-align:right;");
                AjouterColonne<CompareGeneCliMois, decimal?>(colonnes, 30, x => x.GeneD, "Géné Db", "text-align:right;");
                // The difference is ledger minus clients on nullable decimals. For example, GeneD
                // 1200 and ClientsD 1150 show 50, and if either side is null the result is null
                // and the cell is empty.
                AjouterColonne<CompareGeneCliMois, decimal?>(colonnes, 40, x => x.GeneD - x.ClientsD, "Diff Db (G-C)", "text-align:right;");
                AjouterColonne<CompareGeneCliMois, decimal?>(colonnes, 50, x => x.ClientsC, "Clients Cr", "text-align:right;");
                AjouterColonne<CompareGeneCliMois, decimal?>(colonnes, 60, x => x.GeneC, "Géné Cr", "text-align:right;");
                AjouterColonne<CompareGeneCliMois, decimal?>(colonnes, 70, x => x.GeneC - x.ClientsC, "Diff Cr (G-C)", "text-align:right;");
            });

            builder.AddMarkupContent(30, "<p class=\"fw-bold m-2\">Compare Crédit Géné/Auxi/ventes jour par jour</p>");
            AjouterGrille(builder, 31, m_CompareCredgeneAuxiVente, colonnes =>
            {
                AjouterColonne<CompareCredgeneAuxiVentes, DateTime>(colonnes, 0, x => x.Ec_date_ecr, "Date", "text-align:left;");
                AjouterColonne<CompareCredgeneAuxiVentes, int>(colonnes, 10, x => x.Ec_poste, "Poste", "text-align:left;");
                AjouterColonne<CompareCredgeneAuxiVentes, decimal>(colonnes, 20, x => x.Montant_gene, "Compta", "text-align:right;");
                AjouterColonne<CompareCredgeneAuxiVentes, decimal>(colonnes, 30, x => x.Montant_cli, "Clients", "text-align:right;");
                // Non-nullable decimals, so a difference always shows. For example, Montant_gene
                // 500 and Montant_cli 480 give 20. The Ventes column is shown beside it but is not
                // part of this difference.
                AjouterColonne<CompareCredgeneAuxiVentes, decimal>(colonnes, 40, x => x.Montant_gene - x.Montant_cli, "Différence (G-C)", "text-align:right;");
                AjouterColonne<CompareCredgeneAuxiVentes, decimal>(colonnes, 50, x => x.Montant_vente, "Ventes", "text-align:right;");
            });

            builder.AddMarkupContent(50, "<p class=\"fw-bold m-2\">Compare Ventes/Géné jour par jour</p>");
            AjouterGrille(builder, 51, m_CompareVenteGeneJour, colonnes =>
            {
                AjouterColonne<CompareVenteGeneJour, DateTime>(colonnes, 0, x => x.Ec_date_ecr, "Date", "text-align:left;");
                AjouterColonne<CompareVenteGeneJour, string>(colonnes, 10, x => x.Ec_ref, "Ref", "text-align:left;");
                AjouterColonne<CompareVenteGeneJour, decimal>(colonnes, 20, x => x.Montant_gene, "Compta", "text-align:right;");
                AjouterColonne<CompareVenteGeneJour, decimal>(colonnes, 30, x => x.Montant_vente, "Ventes", "text-align:right;");
                // The sign is reversed compared with the other grids: sales minus ledger. For
                // example, 300 in sales and 310 in the ledger shows -10.
                AjouterColonne<CompareVenteGeneJour, decimal>(colonnes, 40, x => x.Montant_vente - x.Montant_gene, "Différence ( V - C)", "text-align:right;");
            });

            builder.AddMarkupContent(70, "<p class=\"m-2\">Compare AUXI / FAC</p>");
            AjouterGrille(builder, 71, m_CompareAuxiFac, colonnes =>
            {
                AjouterColonne<CompareAuxiFac, DateTime>(colonnes, 0, x => x.Date, "Date", "text-align:left;");
                AjouterColonne<CompareAuxiFac, decimal>(colonnes, 10, x => x.Montant_cli, "Mt Client", "text-align:left;");
                AjouterColonne<CompareAuxiFac, decimal>(colonnes, 20, x => x.Montant_fac, "Mt Fac", "text-align:right;");
                // Invoice minus client amount. For example, Montant_fac 99.90 against Montant_cli
                // 100 shows -0.10.
                AjouterColonne<CompareAuxiFac, decimal>(colonnes, 30, x => x.Montant_fac - x.Montant_cli, "Différence", "text-align:right;");
                AjouterColonne<CompareAuxiFac, string>(colonnes, 40, x => x.ec_ref, "Facture", "text-align:right;");
                AjouterColonne<CompareAuxiFac, string>(colonnes, 50, x => x.ec_client, "Client", "text-align:right;");
            });

            builder.AddMarkupContent(90, "<p class=\"fw-bold m-2\">Ecritures non VE différentes</p>");
            AjouterGrille(builder, 91, m_EcrituresNonVEDifferentes, colonnes =>
            {
                AjouterColonne<EcrituresNonVEDifferentes, string>(colonnes, 0, x => x.Ec_ref, "Ref", "text-align:left;");
                AjouterColonne<EcrituresNonVEDifferentes, string>(colonnes, 10, x => x.Ec_libelle, "Libellé", "text-align:left;");
                AjouterColonne<EcrituresNonVEDifferentes, decimal>(colonnes, 20, x => x.Ec_montant, "Montant", "text-align:right;");
                AjouterColonne<EcrituresNonVEDifferentes, int>(colonnes, 30, x => x.Ec_cli, "Client", "text-align:right;");
                AjouterColonne<EcrituresNonVEDifferentes, DateTime>(colonnes, 40, x => x.Ec_date_ecr, "Date", "text-align:right;");
                AjouterColonne<EcrituresNonVEDifferentes, string>(colonnes, 50, x => x.Ec_deb_cred, "D/C", "text-align:right;");
                AjouterColonne<EcrituresNonVEDifferentes, string>(colonnes, 60, x => x.Ec_journal, "Journal", "text-align:right;");
            });

            builder.AddMarkupContent(110, "<p class=\"fw-bold m-2\">Ventes avec dates factures différentes</p>");
            AjouterGrille(builder, 111, m_VentesDateFAcDifferentes, colonnes =>
            {
                AjouterColonne<VentesDateFAcDifferentes, string>(colonnes, 0, x => x.Art, "Id art", "text-align:left;");
                AjouterColonne<VentesDateFAcDifferentes, string>(colonnes, 10, x => x.Libelle, "Libellé", "text-align:left;");
                AjouterColonne<VentesDateFAcDifferentes, decimal>(colonnes, 20, x => x.Ht, "Ht", "text-align:right;");
                AjouterColonne<VentesDateFAcDifferentes, decimal>(colonnes, 30, x => x.Tva, "Tva", "text-align:right;");
                // TTC is computed in the column expression, not read from a property. For example,
                // Ht 100 and Tva 20 show 120.
                AjouterColonne<VentesDateFAcDifferentes, decimal>(colonnes, 40, x => x.Ht + x.Tva, "TTC", "text-align:right;");
                AjouterColonne<VentesDateFAcDifferentes, string>(colonnes, 50, x => x.Fac, "Fac", "text-align:right;");
                AjouterColonne<VentesDateFAcDifferentes, DateTime>(colonnes, 60, x => x.DateCaisse, "Date caisse", "text-align:right;");
                AjouterColonne<VentesDateFAcDifferentes, DateTime>(colonnes, 70, x => x.DateFac, "Date fac", "text-align:right;");
                AjouterColonne<VentesDateFAcDifferentes, string>(colonnes, 80, x => x.Autres_mois, "Autres mois", "text-align:right;");
            });

            // Closes the m-3 div opened before the header grid. The overlay below sits outside it
            // and is positioned against the whole viewport.
            builder.CloseElement();

            // Rendered last and fixed over the full viewport with a high z-index. While loading,
            // it covers the grids and pickers and blocks clicks on them.
            if (m_isLoading)
            {
                builder.OpenElement(130, "div");
                builder.AddAttribute(131, "style", "position: fixed; top: 0; left: 0; width: 100%; height: 100%; background-color: rgba(0, 0, 0, 0.5); display: flex; justify-content: center; align-items: center; z-index: 1000;");
                builder.OpenComponent<MudProgressCircular>(132);
                builder.AddComponentParameter(133, "Color", Color.Secondary);
                builder.AddComponentParameter(134, "Indeterminate", true);
                builder.CloseComponent();
                builder.CloseElement();
            }

            // Emitted with the page on every render. Among other rules, it gives the
            // MaMudDatePicker class used by both pickers a 135px minimum width.
            builder.AddMarkupContent(135, "<style>\r\n    h1 {\r\n        color: black;\r\n        text-align: center;\r\n    }\r\n\r\n    .KO {\r\n        background-color: red !important;\r\n        color: black !important;\r\n    }\r\n\r\n    .OK {\r\n        background-color: #8efa8a !important;\r\n        color: black !important;\r\n    }\r\n\r\n    .text-right {\r\n        text-align: right;\r\n    }\r\n\r\n    @media (max-width: 600px) {\r\n        .text-right {\r\n            text-align: left !important;\r\n        }\r\n    }\r\n\r\n    .MaMudDatePicker\r\n    {\r\n        min-width: 135px;\r\n    }\r\n</style>\r\n\r\n");
            builder.AddMarkupContent(136, "<script>\r\n    // Fonction appellant les methodes C# lorsque l'utilisateur presse les flèches du clavier\r\n    window.registerKeyEvents = function (dotNetHelper) {\r\n        document.addEventListener('keydown', function (event) {\r\n            if (event.key === 'ArrowLeft') {\r\n                dotNetHelper.invokeMethodAsync('FlecheGauche_clicked');\r\n            }\r\n            if (event.key === 'ArrowRight') {\r\n                dotNetHelper.invokeMethodAsync('FlecheDroite_clicked');\r\n            }\r\n        });\r\n    };\r\n</script>");
        }

        /// <summary>
        /// Builds one MudDataGrid for a list. The colonnes fragment supplies the columns. It uses
        /// thirteen consecutive sequence numbers from sequence, so callers must space their
        /// sequence starts at least thirteen apart.
        /// </summary>
        private static void AjouterGrille<TItem>(RenderTreeBuilder builder, int sequence, IEnumerable<TItem> items, RenderFragment colonnes)
        {
            builder.OpenComponent<MudDataGrid<TItem>>(sequence);
            // The grid reads the list reference passed at render time. Replacing a list field and
            // re-rendering is what updates the rows.
            builder.AddComponentParameter(sequence + 1, "Items", items);
            builder.AddComponentParameter(sequence + 2, "Hover", true);
            builder.AddComponentParameter(sequence + 3, "RowClass", "cursor-pointer");
            builder.AddComponentParameter(sequence + 4, "Bordered", true);
            builder.AddComponentParameter(sequence + 5, "Dense", true);
            builder.AddComponentParameter(sequence + 6, "Class", "custom-datagrid");
            // Virtualization renders only the rows in view, so long result lists stay responsive.
            // RowLoadingContent below is shown while rows are fetched.
            builder.AddComponentParameter(sequence + 7, "Virtualize", true);
            builder.AddComponentParameter(sequence + 8, "Filterable", true);
            builder.AddComponentParameter(sequence + 9, "FixedHeader", true);
            builder.AddComponentParameter(sequence + 10, "Style", "margin-top : 10px;");
            // Columns is a RenderFragment, so it is added with AddAttribute instead of as a
            // component parameter.
            builder.AddAttribute(sequence + 11, "Columns", colonnes);
            // colspan 1000 makes the single placeholder cell span however many columns the grid
            // has.
            builder.AddAttribute(sequence + 12, "RowLoadingContent", (RenderFragment)(b => b.AddMarkupContent(0, "<tr class=\"mud-table-row\"><td class=\"mud-table-cell\" colspan=\"1000\">\r\n                    Chargement...\r\n                </td></tr>")));
            builder.CloseComponent();
        }

        /// <summary>
        /// Adds one PropertyColumn whose value comes from an expression, so computed expressions
        /// such as a difference or a sum work as well as plain properties. It uses six sequence
        /// numbers from sequence, which is why callers step their column sequences by 10.
        /// </summary>
        private static void AjouterColonne<TItem, TProp>(RenderTreeBuilder builder, int sequence, Expression<Func<TItem, TProp>> propriete, string titre, string styleCellule)
        {
            builder.OpenComponent<PropertyColumn<TItem, TProp>>(sequence);
            builder.AddComponentParameter(sequence + 1, "Property", propriete);
            builder.AddComponentParameter(sequence + 2, "Title", titre);
            // Sorting is turned off for every column built here. Headers are centered, and each
            // cell uses the alignment the caller passes.
            builder.AddComponentParameter(sequence + 3, "Sortable", false);
            builder.AddComponentParameter(sequence + 4, "HeaderStyle", "text-align:center;");
            builder.AddComponentParameter(sequence + 5, "CellStyle", styleCellule);
            builder.CloseComponent();
        }
    }
}
