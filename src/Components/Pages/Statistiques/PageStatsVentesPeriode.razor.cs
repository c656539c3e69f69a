/*
 * Holds the state and handlers behind a period sales report by product family; the page's render
 * method reads these fields. Initialization sets the period to run from the first of the current
 * month through today. OK, or Enter in the end picker, runs RecupererStatsFamilles, which loads
 * family and article statistics under time-limited cancellation tokens; CalculerSoldes then
 * derives totals, margin ratios and each line's share of revenue before the grid refreshes. Detail
 * toggles every article sub-grid, exports go through the grid's own Excel and PDF methods, and
 * leaving the page and disposal both pass through FermerPage.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Primitives;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Popups;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BraleZo.Siteweb.Services;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Classe.Caisses;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Statistiques;
using BraleZo.Siteweb.Providers;
using System.IO;
using System.Dynamic;
using System.Security.Cryptography;
using Syncfusion.Blazor.Navigations;
using System.Data.SqlTypes;
using BraleZo.Siteweb.Classe.Stocks;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.DropDowns;
namespace BraleZo.Siteweb.Components.Pages.Statistiques
{
    [Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE")]
    [Route("/stats_periode_1")]
    public partial class PageStatsVentesPeriode : ComponentBase, IDisposable
    {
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
        [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; }
        /// <summary>
        /// Both the data service and the dialog service are passed to the static loaders of the
        /// statistics types.
        /// </summary>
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

        /// <summary>
        /// Set by the render's reference capture; null until the first render completes.
        /// </summary>
        private SfGrid<StatsVentesPeriodeFamille> m_grid_ecritures { get; set; }

        /// <summary>
        /// Families bound to the main grid. RecupererStatsFamilles replaces the list rather than
        /// filling it, and CalculerSoldes sums over it.
        /// </summary>
        private List<StatsVentesPeriodeFamille> m_stats_familles = new();
        /// <summary>
        /// Articles of every family in one list. Each detail sub-grid filters it by Id_fam, and the
        /// Excel detail handler filters it the same way.
        /// </summary>
        private List<StatsVentesPeriodeArticle> m_stats_articles = new();
        private StatsVentesPeriodeFamille m_EcrSel;
        /// <summary>
        /// Also used as the base of the exported file names and as the PDF header text.
        /// </summary>
        private string m_titre = "Statistiques ventes par familles";
        /// <summary>
        /// The field initializers set both dates to today; ChargerPage then moves m_Debut back to
        /// the first of the month.
        /// </summary>
        private DateTime m_Debut = DateTime.Today;
        private DateTime m_Fin = DateTime.Today;
        private bool m_cacher_colonnes = true;
        /// <summary>
        /// Totals shown on the page in euros and recomputed by CalculerSoldes; they stay zero until
        /// a query runs.
        /// </summary>
        private decimal m_tot_revient = 0;
        private decimal m_tot_ht = 0;
        private decimal m_tot_ttc = 0;
        private decimal m_tot_tva = 0;
        private decimal m_tot_marge = 0;
        private decimal m_to_marge = 0;
        /// <summary>
        /// Markup ratio: margin over HT revenue, times 100.
        /// </summary>
        private decimal m_to_marque = 0;
        public SfDatePicker<DateTime> dt_debut;
        public SfDatePicker<DateTime> dt_fin;
        private bool m_showCloseIcon;
        private bool m_flag_select_cell;
        /// <summary>
        /// Token source of the latest query. Each query creates a new one with a timeout, and
        /// FermerPage cancels and disposes whichever is stored here.
        /// </summary>
        private CancellationTokenSource m_cancellationToken;
        /// <summary>
        /// Backing field of m_isLoading; set it through the property so the page re-renders.
        /// </summary>
        private bool m_isloading;
        /// <summary>
        /// True after Detail has expanded all rows, so the next click collapses them.
        /// </summary>
        private bool m_detail;
        /// <summary>
        /// Reference handed to script code by InitKeyboardEvents and disposed by
        /// DisableKeyboardEvents.
        /// </summary>
        private DotNetObjectReference<PageStatsVentesPeriode> m_dotNetHelper;
        private bool isSelecting;
        private readonly object _lock = new object();

        /// <summary>
        /// Last key string reported through OnKeyDown.
        /// </summary>
        public string pressedKey { get; set; }

        /// <summary>
        /// Setting this re-renders immediately, which shows or hides the loading overlay. Callers
        /// set it true before work and false in a finally block.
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

        /// <summary>
        /// Runs once, before the first render. FermerPage undoes the LocationChanged subscription.
        /// ChargerPage is not awaited, but its normal path contains no await, so the default period
        /// is set before this method returns and before the first render.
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
        /// <summary>
        /// Does its work only after the first render, once the picker and grid references are set.
        /// It calls the adjustGridContainerHeight script function, registers keyboard events, waits
        /// 500 ms and puts focus in the start date picker.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender == false) return;
                await ResizeGrid();

                await InitKeyboardEvents();
                await Task.Delay(500);
                await dt_debut.FocusAsync();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// Fires on any navigation. Both this path and Dispose can run; FermerPage tolerates the
        /// second call because it nulls the token source, and removing an already removed event
        /// handler does nothing.
        /// </summary>
        private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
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
        /// Called by the framework when the component is removed. Because the method is async void,
        /// the caller does not await the asynchronous part of the cleanup.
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
        /// Cleanup shared by navigation and disposal: unsubscribe, cancel any query still running,
        /// dispose the token source, then unregister the script key events. Since the method is
        /// async void, exceptions are caught here and shown in a dialog instead of reaching a
        /// caller.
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
                        // Le token a déjà été disposé, on ignore l'erreur
                    }
                    // Disposed and cleared, so a later call skips this block.
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }

                // Runs after the token work; if the reference was never created, it does nothing.
                await DisableKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }

        }

        /// <summary>
        /// Sets the default period: m_Debut becomes the first day of the current month and m_Fin
        /// becomes today. The loading flag brackets the work, but with no await on the normal path
        /// it is set and cleared in the same synchronous run.
        /// </summary>
        private async void ChargerPage()
        {
            m_isLoading = true;
            try
            {
                // Subtracting Day - 1 days lands on the 1st: if today is the 17th, AddDays(-17 +
                // 1) = AddDays(-16) gives the 1st of the same month.
                m_Debut = DateTime.Today.AddDays(-DateTime.Today.Day + 1);
                m_Fin = DateTime.Today;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally { m_isLoading = false; }
        }

        /// <summary>
        /// Empties the family list, redraws the grid and recomputes the totals, whose sums become
        /// zero on an empty list. The finally block registers the script key events again through a
        /// fresh reference.
        /// </summary>
        private async Task Raz()
        {
            try
            {
                m_stats_familles.Clear();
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
        /// Loads the report for m_Debut to m_Fin. Families and articles are fetched one after the
        /// other, each under a new token source that cancels after Constantes.m_timeOut_requete
        /// seconds; the field keeps the latest one so FermerPage can cancel a query in flight. Any
        /// exception that reaches here ends in the error dialog, and the finally block always
        /// clears the overlay.
        /// </summary>
        private async Task RecupererStatsFamilles()
        {
            m_isLoading = true;
            try
            {
                // ToShortDateString uses the current thread culture, so the title's date format
                // follows that culture.
                m_titre = "Statistiques ventes par familles du " + m_Debut.ToShortDateString() + " au " + m_Fin.ToShortDateString();
                m_stats_familles = new List<StatsVentesPeriodeFamille>();
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                m_stats_familles = await StatsVentesPeriodeFamille.RecupererStatsVentesFamillesCaisses(m_Debut, m_Fin, DataService, DialogService, m_cancellationToken.Token);
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                m_stats_articles = await StatsVentesPeriodeArticle.RecupererStatsVentesArticlessCaisses(m_Debut, m_Fin, DataService, DialogService, m_cancellationToken.Token);
                // An empty or null family result still recomputes the totals, so amounts from a
                // previous period drop to zero.
                if (m_stats_familles == null || m_stats_familles.Count == 0)
                {
                    await MessageService.AfficherMessage("Aucune stat trouvée", "Pas de ventes trouvées sur cette période");
                    // CalculerSoldes calls Select on the list, so a null result is replaced by an
                    // empty list first.
                    m_stats_familles ??= new List<StatsVentesPeriodeFamille>();
                    await CalculerSoldes();
                }
                else
                {
                    await CalculerSoldes();
                }
                // The refresh comes after the totals and Pourc_ca values are written, so the grid
                // shows the computed shares.
                await m_grid_ecritures.Refresh();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des journaux", ex.ToString());
            }
            finally
            {
                m_isLoading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Derives the page totals and the per-line revenue shares from the loaded lists. For
        /// example, HT 1000, cost 750 and TTC 1200 give a TVA of 200 and a margin of 250. Errors
        /// raised inside are shown in a dialog, and the page re-renders either way.
        /// </summary>
        private async Task CalculerSoldes()
        {
            try
            {
                try
                {
                    m_tot_ht = m_stats_familles.Select(x => x.VentesHT).Sum();
                    m_tot_revient = m_stats_familles.Select(x => x.RevientHt).Sum();
                    m_tot_ttc = m_stats_familles.Select(x => x.VentesTTC).Sum();
                    m_tot_tva = m_tot_ttc - m_tot_ht;
                    m_tot_marge = m_tot_ht - m_tot_revient;
                    // Margin ratio over cost, rounded to two places with midpoints away from zero:
                    // 250 × 100 / 750 = 33.333… gives 33.33. The zero-cost test keeps the division
                    // from running on a zero divisor.
                    if (m_tot_revient != 0) m_to_marge = Math.Round(m_tot_marge * 100 / m_tot_revient, 2, MidpointRounding.AwayFromZero);
                    else m_to_marge = 1;
                    // Markup ratio over HT revenue: 250 × 100 / 1000 = 25.00. A zero HT total is
                    // tested the same way.
                    if (m_tot_ht != 0) m_to_marque = Math.Round(m_tot_marge * 100 / m_tot_ht, 2, MidpointRounding.AwayFromZero);
                    else m_to_marque = 1;
                    // Each family's and each article's share uses the grand HT total as divisor,
                    // so an article selling 50 out of 1000 gets 5.00 whatever its family. With a
                    // zero total, the shares are left as they were.
                    if (m_tot_ht != 0)
                    {
                        foreach (StatsVentesPeriodeFamille stats in m_stats_familles)
                        {
                            stats.Pourc_ca = Math.Round(stats.VentesHT * 100 / m_tot_ht, 2, MidpointRounding.AwayFromZero);
                        }
                        foreach (StatsVentesPeriodeArticle stats in m_stats_articles)
                        {
                            stats.Pourc_ca = Math.Round(stats.VentesHT * 100 / m_tot_ht, 2, MidpointRounding.AwayFromZero);
                        }
                    }
                }
                catch (Exception ex)
                {
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                }
            }
            finally
            {
                StateHasChanged();
            }
        }

        /// <summary>
        /// Calls the adjustGridContainerHeight script function, then re-renders.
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
        /// Toggles all detail rows of the family grid at once, using m_detail to remember the last
        /// action: the first click expands every family's article sub-grid, the next collapses
        /// them.
        /// </summary>
        private async Task Detail()
        {
            try
            {
                if (m_detail == false)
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

        private async Task ExportVersCSVPASFAIT(Tab_EcrituresComptables tab)
        {
            try
            {
                List<EcritureData> data = null;
                string nom_fichier = "";

                // Récupérer les données à exporter depuis le grid
                if (tab.m_Ecritures_Comptable == null || tab.m_Ecritures_Comptable.Count <= 0)
                {
                    Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }
                // Convertir en List<EcritureData>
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

                nom_fichier = $"{tab.m_poste_plan_comptable}_{tab.m_nom_compte}_{DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss")}.csv";
                var options = new Dictionary<string, ColonneExcel>
                {
                    { "Date", new ColonneExcel { Entete = "Date" } },
                    { "JO", new ColonneExcel { Entete = "JO." } },
                    { "Libelle", new ColonneExcel { Entete = "Libellé" } },
                    { "Reference", new ColonneExcel { Entete = "Référence" } },
                    { "Debit", new ColonneExcel { Entete = "Débit" } },
                    { "Credit", new ColonneExcel { Entete = "Crédit" } },
                    { "Lettrage", new ColonneExcel { Entete = "Lettrage" } }
                };

                string csvContent = await CSVService.ExportToCsvAsync(data, nom_fichier, options);
                if (csvContent == null)
                {
                    return;
                }
                List<(byte[] fileContents, string fileName, string contentType)> files = new()
                {
                    (Encoding.UTF8.GetBytes(csvContent), nom_fichier, "text/csv")
                };
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Exports the family grid to an .xlsx named after m_titre, covering every page of data and
        /// using an explicit column list instead of the on-screen columns. Detail rows are exported
        /// collapsed. For each family row the grid raises ExcelDetailTemplateExporting, and
        /// ExcelDetailTemplateHandler answers with that family's article rows. Unlike on screen,
        /// numbers here are left-aligned.
        /// </summary>
        private async Task ExportVersExcel()
        {
            try
            {
                ExcelExportProperties exportProperties = new ExcelExportProperties();
                exportProperties.FileName = m_titre + ".xlsx";
                exportProperties.ExportType = ExportType.AllPages;
                exportProperties.ExcelDetailRowMode = ExcelDetailRowMode.Collapse;
                exportProperties.Columns = new List<GridColumn>()
                {
                    new GridColumn() { Field = "Id_fam", HeaderText = "ID", HeaderTextAlign = TextAlign.Center, TextAlign = TextAlign.Center, Width = "40" },
                    new GridColumn() { Field = "Libelle", HeaderText = "Famille", HeaderTextAlign = TextAlign.Center, TextAlign = TextAlign.Left, Width = "220" },
                    new GridColumn() { Field = "Qte", HeaderText = "Qté", HeaderTextAlign = TextAlign.Center, TextAlign = TextAlign.Left, Format="N2", Width = "80" },
                    new GridColumn() { Field = "RevientHt", HeaderTextAlign = TextAlign.Center, HeaderText = "Revient HT", TextAlign = TextAlign.Left, Format="N2", Width = "100" },
                    new GridColumn() { Field = "VentesHT", HeaderTextAlign = TextAlign.Center, HeaderText = "Ventes HT", TextAlign = TextAlign.Left, Format="N2", Width = "100" },
                    new GridColumn() { Field = "VentesTTC", HeaderTextAlign = TextAlign.Center, HeaderText = "Ventes TTC", TextAlign = TextAlign.Left, Format="N2", Width = "100" },
                    new GridColumn() { Field = "Marge", HeaderTextAlign = TextAlign.Center, HeaderText = "Marge", TextAlign = TextAlign.Left, Format="N2", Width = "80" },
                    new GridColumn() { Field = "To_marge", HeaderTextAlign = TextAlign.Center, HeaderText = "% Marge", TextAlign = TextAlign.Left, Format="N2", Width = "80" },
                    new GridColumn() { Field = "To_marque", HeaderTextAlign = TextAlign.Center, HeaderText = "% Marque", TextAlign = TextAlign.Left, Format="N2", Width = "80" },
                    new GridColumn() { Field = "Pourc_ca", HeaderTextAlign = TextAlign.Center, HeaderText = "% CA", TextAlign = TextAlign.Left, Format="N2", Width = "80" },
                    new GridColumn() { Field = "Coeff", HeaderTextAlign = TextAlign.Center, HeaderText = "Coeff", TextAlign = TextAlign.Left, Format="N2", Width = "40" }
                };
                await m_grid_ecritures.ExportToExcelAsync(exportProperties);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Builds the article block for one exported family row. It filters the shared article list
        /// on the parent row's Id_fam, turns each article into an eleven-cell row, and sets a
        /// matching header row. Numbers are written with ToString, so they appear with the current
        /// culture's separator and their stored decimals rather than the grid's N2 format.
        /// </summary>
        public void ExcelDetailTemplateHandler(ExcelDetailTemplateEventArgs<StatsVentesPeriodeFamille> args)
        {
            // Lignes des articles ajoutées sous la ligne de la famille parente
            List<ExcelDetailTemplateRow> excelControlTemplateRows = new List<ExcelDetailTemplateRow>();
            List<StatsVentesPeriodeArticle> lignes = m_stats_articles.ToList().Where(a => a.Id_fam == args.ParentRow.Data.Id_fam).ToList();
            for (int i = 0; i < lignes.Count(); i++)
            {
                StatsVentesPeriodeArticle row = lignes[i];
                List<StatsVentesPeriodeArticle> detail_ecritures = m_stats_articles.ToList().Where(a => a.Id_fam == row.Id_fam).ToList();
                List<ExcelDetailTemplateRow> rows2 = new List<ExcelDetailTemplateRow>();
                // Cell order here must match the header list set below: one string per column,
                // from Référence to Coeff.
                ExcelDetailTemplateRow excelRow = ProcessExcelRow(new List<string> {
                    row.Référence,row.Libelle,row.Qte.ToString(),row.RevientHt.ToString(),row.VentesHT.ToString(),row.VentesTTC.ToString(),
                        row.Marge.ToString(),row.To_marge.ToString(),row.To_marque.ToString(),row.Pourc_ca.ToString(),row.Coeff.ToString()
                });
                excelControlTemplateRows.Add(excelRow);
            }
            args.RowInfo.Headers = new List<ExcelDetailTemplateRow> { ProcessExcelRow(new List<string> { "Référence", "Article", "Qté", "Revient HT", "Ventes HT","Ventes TTC", "Marge", "% Marge",
                    "% Marque", "% CA","Coeff"}) };
            args.RowInfo.Rows = excelControlTemplateRows;
        }
        //Adding the header row and excel rows
        private ExcelDetailTemplateRow ProcessExcelRow(List<string> value)
        {
            List<ExcelDetailTemplateCell> cell = new List<ExcelDetailTemplateCell>();
            for (int cellCount = 0; cellCount < value.Count(); cellCount++)
            {
                cell.Add(new ExcelDetailTemplateCell() { CellValue = value[cellCount] == null ? "" : value[cellCount], Index = cellCount });
            }
            ExcelDetailTemplateRow rowcontent = new ExcelDetailTemplateRow() { Cells = cell };
            return rowcontent;
        }


        /// <summary>
        /// PDF export of the grid in landscape, named after m_titre; no column list is given here,
        /// unlike the Excel export. The title is drawn as header text at X 60, Y 0, in 14-point
        /// black, inside a band 30 high at the top, and the header is repeated on each page.
        /// </summary>
        private async Task ExportVersPDF()
        {
            try
            {
                // Définition du titre du document
                string titre = m_titre;
                // Création d'une liste de contenus pour l'en-tête du PDF
                List<PdfHeaderFooterContent> headerContent = new List<PdfHeaderFooterContent>() {
                        new PdfHeaderFooterContent()
                        {
                            Type = ContentType.Text,
                            Value = titre,
                            Position = new PdfPosition { X = 60, Y = 0},
                            Style = new PdfContentStyle { TextBrushColor = "#000000", FontSize = 14 }
                        }
                    };
                PdfExportProperties pdfExportProperties = new PdfExportProperties()
                {
                    PageOrientation = PageOrientation.Landscape,
                    FileName = m_titre + ".pdf",
                    Header = new PdfHeader() { FromTop = 0, Height = 30, Contents = headerContent },
                    IsRepeatHeader = true,
                    AllowHorizontalOverflow = true // Permet l'export de toutes les colonnes
                };
                await m_grid_ecritures.ExportToPdfAsync(pdfExportProperties);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async void RowBound(RowDataBoundEventArgs<StatsVentesPeriodeFamille> args)
        {
        }
        private async void CustomizeCell(QueryCellInfoEventArgs<StatsVentesPeriodeFamille> args)
        {
        }

        /// <summary>
        /// Enter in the start picker blurs it and moves focus to the end picker; other keys are
        /// left alone.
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// Enter in the end picker blurs it and then runs the query, so a keyboard user can type
        /// both dates and press Enter twice.
        /// </summary>
        public async void DateFinKeyPressed(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    await dt_fin.FocusOutAsync();
                    await RecupererStatsFamilles();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async Task DateValueChangeHandler(Syncfusion.Blazor.Calendars.ChangedEventArgs<DateTime> args)
        {
        }

        /// <summary>
        /// Receives the picker's ID from the render ("date_deb" or "date_fin") and passes it to the
        /// selectElement script function.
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
        /// On each cell selection, unless the grid is already editing, reads the first selected
        /// (row, cell) pair. It maps the cell index to a field name through the grid's column list
        /// and asks the grid to edit that cell. An empty selection list makes list[0] throw, which
        /// ends in the error dialog.
        /// </summary>
        public async void CellSelectHandler(CellSelectEventArgs<StatsVentesPeriodeFamille> args)
        {
            try
            {
                if (m_grid_ecritures.IsEdit) return;
                List<(int rowIndex, int cellIndex)> list = await m_grid_ecritures.GetSelectedRowCellIndexes();
                int CurrentEditRowIndex = list[0].rowIndex;
                int CurrentEditCellIndex = list[0].cellIndex;
                List<string> columnFieldNames = await m_grid_ecritures.GetColumnFieldNames();
                //Initiating Edit mode on selection of particular cell
                await m_grid_ecritures.EditCell(CurrentEditRowIndex, columnFieldNames[CurrentEditCellIndex]);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        public async Task GridOnKeyup(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter" == false) return;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        #region "Keys"        
        /// <summary>
        /// Creates a new reference to this component each time it runs and hands it, with the
        /// "page" argument, to the registerKeyEvents script function. OnKeyDown below is the method
        /// that script can invoke through this reference. Runs after the first render and again
        /// from Raz.
        /// </summary>
        private async Task InitKeyboardEvents()
        {
            // Initialiser DotNetObjectReference avec votre instance de component
            m_dotNetHelper = DotNetObjectReference.Create(this);

            // Appeler la fonction JavaScript pour enregistrer les événements
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "page");
        }

        /// <summary>
        /// Acts only when a reference was created: it unregisters the script key events, then
        /// disposes the reference.
        /// </summary>
        private async Task DisableKeyboardEvents()
        {
            try
            {
                if (m_dotNetHelper != null)
                {
                    // Désenregistrer les événements clavier
                    await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");

                    // Disposer de DotNetObjectReference
                    m_dotNetHelper.Dispose();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        // Méthode appelée depuis JavaScript
        [JSInvokable("OnKeyDown")]
        public async void OnKeyDown(string key)
        {
            // Exposed to script under the name OnKeyDown; it only records the key string it
            // receives.
            try
            {
                pressedKey = key; // Stocker la dernière touche pressée
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        #endregion

    }
}
