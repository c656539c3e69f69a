/*
 * Shows an accounting balance in a Syncfusion grid: per-account debit, credit and debit balance
 * for a chosen period, with the prior year's balance when it is not hidden. An exercice dialog
 * first sets the period bounds and the limits of the date pickers. The Charger button, or Enter in
 * the type select, then runs RecupEcritureComptable, which builds and runs the SQL and computes
 * balances. It can add subtotal and total rows flagged m_is_resume, and fills
 * m_Ecritures_Comptables and the filtered copy the grid binds to. The tools menu exports that copy
 * to PDF, CSV or Excel and may offer to mail it.
 */
#pragma warning disable BL0005

using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Compta;
using BraleZo.Siteweb.Components.Dialog.Divers;
using BraleZo.Siteweb.Helper;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Blazored.LocalStorage;
using ClosedXML.Excel;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Calendars;
using System.Reflection;
using System.Globalization;

namespace BraleZo.Siteweb.Components.Pages.Compta.Edition
{
    /// <summary>
    /// Only users holding one of the listed roles reach this page, which answers the /balance
    /// route; the render tree is built by hand in BuildRenderTree rather than from markup.
    /// </summary>
    [Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE,EMPLOYE_AUX_ECRITURES")]
    [Route("/balance")]
    public class PageBalance : ComponentBase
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

        [Inject] private ILocalStorageService LocalStorage { get; set; }

        [Inject] private HttpClient HttpClient { get; set; }

        [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }

        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }

        [Inject] private Syncfusion.Blazor.Popups.SfDialogService DialogSfService { get; set; }

        /// <summary>
        /// Title shown above the grid and used as the start of every export file name; ChangeVue
        /// and RecupEcritureComptable rebuild it from m_selection and the two dates.
        /// </summary>
        private string m_titre = "Balance";

        /// <summary>
        /// Both dates start at today and are replaced by the exercice bounds once an exercice is
        /// chosen; the date pickers then write them directly through their ValueChanged callbacks.
        /// </summary>
        private DateTime m_Date_Debut { get; set; } = DateTime.Today;

        private DateTime m_Date_Fin { get; set; } = DateTime.Today;

        /// <summary>
        /// Must equal one of the three select values exactly, because the SQL building and the
        /// grouping compare it with the literals "Générale", "Fournisseurs" and "Clients".
        /// </summary>
        private string m_selection = "Générale";

        /// <summary>
        /// Every row of the last load, resume rows included; the grid does not bind to this list
        /// but to m_filtered_Ecritures_Comptables, which the resume toggle derives from it.
        /// </summary>
        private List<BalanceComptable> m_Ecritures_Comptables;

        private List<BalanceComptable> m_filtered_Ecritures_Comptables;

        /// <summary>
        /// Exercice id placed in the SQL filters. ChargerExercice sets it to the chosen id for a
        /// closed exercice and back to 0 for the open one; 0 makes the short query look for rows
        /// whose exercice is null.
        /// </summary>
        int m_exo_id = 0;

        /// <summary>
        /// Null until the exercice dialog returns a value; RecupEcritureComptable refuses to load
        /// while it is null and reads its id and start date to build the query.
        /// </summary>
        private ExerciceComptable selectedExercice;
        /// <summary>
        /// Refilters the loaded rows without querying again: true shows every row, false drops the
        /// m_is_resume rows. Resume rows are built only when this flag is true at load time. If a
        /// load ran with it off, switching it on shows no subtotals until the next load. With
        /// nothing loaded, the filtered list is left as it is, and the grid is redrawn in both
        /// cases.
        /// </summary>
        private bool m_Afficher_resume
        {
            get { return m_afficher_resume; }
            set
            {
                m_afficher_resume = value;
                if (
                    m_Ecritures_Comptables != null &&
                    m_Ecritures_Comptables.Count > 0)
                {
                    if (m_afficher_resume)
                        m_filtered_Ecritures_Comptables = m_Ecritures_Comptables.ToList();
                    else
                        m_filtered_Ecritures_Comptables = m_Ecritures_Comptables.Where(x => !x.m_is_resume).ToList();
                }
                StateHasChanged();
            }
        }

        private string m_lib_exercice = "";

        /// <summary>
        /// Component references captured in BuildRenderTree; they stay null until the first render,
        /// so code that reads them must run after the page has rendered.
        /// </summary>
        private SfDatePicker<DateTime> dt_debut;
        private SfDatePicker<DateTime> dt_fin;
        private MudSelect<string> mc_type;
        private MudButton mc_bouton;
        /// <summary>
        /// Default true, so the first load of the Générale balance already builds the subtotal and
        /// total rows.
        /// </summary>
        private bool m_afficher_resume = true;
        /// <summary>
        /// When true, a load drops every row whose current and prior-year balances are both zero,
        /// which removes the many untouched accounts the full query lists.
        /// </summary>
        private bool m_afficher_non_solde_uniqt = true;
        /// <summary>
        /// When true, the next load uses the short query without prior-year columns, and the N-1
        /// column is hidden in the grid, the PDF and the CSV and Excel exports.
        /// </summary>
        private bool m_cacher_n_1 = false;
        private bool m_stateHasChanged = false;

        private bool m_showCloseIcon = false;

        /// <summary>
        /// Timeout source of the query in progress; each query replaces it with a new one, and
        /// FermerPage cancels and disposes it when the page is left.
        /// </summary>
        private CancellationTokenSource m_cancellationToken;

        SfGrid<BalanceComptable> m_ecritures_comptables_dataGrid;
        bool m_isloading = false;

        /// <summary>
        /// Setting this calls StateHasChanged at once, so the full-screen spinner drawn at the end
        /// of BuildRenderTree appears or disappears without waiting for the caller to finish.
        /// </summary>
        private bool m_isLoading
        {
            get { return m_isloading; }
            set { m_isloading = value; StateHasChanged(); }
        }

        /// <summary>
        /// Subscribes to LocationChanged so that leaving the page runs the cleanup, then starts
        /// ChargerPage. ChargerPage is async void and not awaited, so initialization returns and
        /// the page renders while the exercice dialog waits for the user.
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
                await ClassErreur.AfficheErreur(DialogService, $"Erreur lors de l'initialisation de la page", ex.ToString());
            }
        }

        /// <summary>
        /// Only the first render adjusts the grid height, because the grid container exists in the
        /// browser only once the page has been rendered.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (!firstRender)
                    return;

                await ResizeGrid();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, $"Erreur", ex.ToString());
            }
        }

        // Nettoyage quand on quitte
        private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
        {
            try
            {
                // Any location change runs the cleanup; FermerPage also removes this handler, so
                // later navigations no longer reach it.
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, $"Erreur lors de la fermeture de page", ex.ToString());
            }
        }

        /// <summary>
        /// Runs the same cleanup as a location change; a second call finds the handler removed and
        /// the token source already cleared.
        /// </summary>
        public async void Dispose()
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, $"Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Removes the navigation handler first, then cancels the running query's token if that has
        /// not happened yet. It then disposes the source and sets the field to null, so a second
        /// call skips the token part. An ObjectDisposedException from a source already disposed is
        /// swallowed so the disposal still runs.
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
                                m_cancellationToken.Cancel();
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // Déjà annulé ou disposé, ignorer
                    }
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, $"Erreur lors de la fermeture de page", ex.ToString());
            }
        }

        /// <summary>
        /// The spinner covers the page while the exercice dialog is open; finally clears it whether
        /// the dialog returned an exercice, was left without one or raised an error.
        /// </summary>
        private async void ChargerPage()
        {
            m_isLoading = true;
            try
            {

                await ChargerExercice();
            }
            catch (Exception ex) { await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString()); }
            finally
            {
                m_isLoading = false;
            }
        }

        /// <summary>
        /// Calls the page's adjustGridContainerHeight script, then re-renders so the grid fills the
        /// resized container. A script failure is shown in the error dialog rather than thrown to
        /// the caller.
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
        /// Changes only the selection and the title; the grid keeps the rows of the last load until
        /// the user loads again, so the title can name a type the grid does not show yet.
        /// </summary>
        private async void ChangeVue(string selection)
        {
            try
            {
                m_selection = selection;
                m_titre = $"Balance {m_selection} du {m_Date_Debut.ToString("dd/MM/yyyy")} au {m_Date_Fin.ToString("dd/MM/yyyy")}";
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private string GestionLigne(BalanceComptable balance, int index)
        {
            try
            {
                if (balance == null)
                    return string.Empty;

                if (balance.m_is_resume)
                    return "ligne-resume";
                else
                    return string.Empty;
            }
            catch (Exception ex)
            {
                ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Called once per grid row; resume rows receive the ligne-resume class, whose background
        /// colour comes from the style element written at the end of BuildRenderTree.
        /// </summary>
        private async void RowBound(RowDataBoundEventArgs<BalanceComptable> balance)
        {
            try
            {
                if (balance == null) return;

                if (balance.Data.m_is_resume)
                    balance.Row.AddClass(["ligne-resume"]);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Opens a dialog that cannot be closed by the backdrop, a close button or Escape, and
        /// waits for its result. A returned exercice supplies the period, the picker limits and the
        /// exercice id, and both row lists are emptied. A result without data leaves everything
        /// unchanged, and focus moves to the start picker either way.
        /// </summary>
        private async Task ChargerExercice()
        {
            try
            {
                var parameters = new DialogOptions()
                {
                    BackdropClick = false,
                    CloseButton = false,
                    CloseOnEscapeKey = false,
                    MaxWidth = MaxWidth.ExtraSmall,
                    FullWidth = true
                };
                var dialogRef = DialogService.Show<DialogExerciceComptable>("Selection d'exercice comptable", parameters);
                var result = await dialogRef.Result;

                if (result != null && result.Data != null)
                {
                    selectedExercice = (ExerciceComptable)result.Data;

                    m_Date_Debut = selectedExercice.Ec_debut;
                    m_Date_Fin = selectedExercice.Ec_fin;
                    m_exo_id = selectedExercice.Ec_id;

                    // Both pickers start at the exercice's first day. Setting component parameters
                    // from outside the component is what the BL0005 suppression at the top of the
                    // file allows. It works here because the dialog's result comes only after the
                    // page has rendered and captured dt_debut and dt_fin.
                    dt_debut.Min = selectedExercice.Ec_debut;
                    dt_fin.Min = selectedExercice.Ec_debut;

                    // A null closing date marks the open exercice: the pickers get no upper limit,
                    // and m_exo_id returns to 0 so the queries target rows with a null exercice. A
                    // closed exercice caps both pickers at its last day and keeps its id.
                    if (selectedExercice.Ec_cloture == null)
                    {
                        dt_debut.Max = dt_fin.Max = DateTime.MaxValue;
                        m_lib_exercice = $"Exercice courant";
                        m_exo_id = 0;
                    }
                    else
                    {
                        dt_debut.Max = dt_fin.Max = selectedExercice.Ec_fin;
                        m_lib_exercice = $"Exercice cloturé au {selectedExercice.Ec_fin.ToShortDateString()}";
                    }

                    // Fresh empty lists clear the grid, so rows of the previously chosen exercice
                    // are not shown under the new one's label.
                    m_Ecritures_Comptables = new List<BalanceComptable>();
                    m_filtered_Ecritures_Comptables = new List<BalanceComptable>();
                }

                StateHasChanged();
                await dt_debut.FocusAsync();
            }
            catch (Exception ex) { await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString()); }
        }

        private async Task OnStartDateChanged(DateTime? newStartDate)
        {
            try
            {
                m_Date_Debut = newStartDate.Value.Date;
                m_titre = $"Balance {m_selection} du {m_Date_Debut.ToString("dd/MM/yyyy")} au {m_Date_Fin.ToString("dd/MM/yyyy")}";
                StateHasChanged();
            }
            catch (Exception ex) { await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString()); }
        }

        private async Task OnEndDateChanged(DateTime? newEndDate)
        {
            try
            {
                m_Date_Fin = newEndDate.Value.Date;
                m_titre = $"Balance {m_selection} du {m_Date_Debut.ToString("dd/MM/yyyy")} au {m_Date_Fin.ToString("dd/MM/yyyy")}";
                StateHasChanged();
            }
            catch (Exception ex) { await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString()); }
        }

        // 2- récupération du début de l'exercice comptable actuel
        private async Task<DateTime> RecupDebutExercice()
        {
            DateTime date = DateTime.Today;
            try
            {
                string sql = "SELECT ec_debut from exercice_comptable where ec_cloture is null ";

                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                IEnumerable<DateTime> reponse = await DataService.QueryAsync<DateTime>(sql, m_cancellationToken.Token);
                if (reponse != null)
                {
                    List<DateTime> dates = reponse.ToList();
                    date = dates.FirstOrDefault().Date;
                    m_Date_Debut = date;
                }
            }
            catch (Exception ex) { await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString()); }
            finally { StateHasChanged(); }
            return date;
        }

        // 1- récuperation des écritures  comptable

        private async Task<List<BalanceComptable>> RecupEcritureComptable()
        {
            // Builds the SQL from m_selection, m_cacher_n_1 and the dates, runs it, and computes
            // each row's balance. It then merges the Fournisseurs accounts in the Générale view,
            // drops zero rows and, when resumes are on, adds subtotal and total rows. Both lists
            // are filled for the grid. It returns the account rows, null when no exercice is
            // chosen, or the empty list when an error was shown.
            List<BalanceComptable> ecritures = new List<BalanceComptable>();
            try
            {
                m_isLoading = true;

                // This early return still passes through finally, which resizes the grid, clears
                // the spinner and re-renders.
                if (selectedExercice == null)
                {
                    Snackbar.Add($"Vous devez dabord sélectionner un exercice comptable pour charger les données.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = "mud-snackbar-location-top-center";
                    return null;
                }

                m_titre = $"Balance {m_selection} du {m_Date_Debut.ToString("dd/MM/yyyy")} au {m_Date_Fin.ToString("dd/MM/yyyy")}";

                string sql = "";

                // Prior-year window: exo2 is the id one below the selected exercice, deb2 is the
                // start one year back, and fin2 is the exclusive end one year back. The day is
                // added before the year is removed. For a period ending on a month's last day, Fin
                // + 1 is the next month's first day. One year earlier, that still closes the prior
                // window at the end of the same month, even for a month of different length such
                // as February.
                int m_exo_id_n_1 = (selectedExercice.Ec_id - 1);
                DateTime datedebut = m_Date_Debut.AddYears(-1);
                DateTime datefin = m_Date_Fin.AddDays(1).AddYears(-1);
                DateTime datefin2 = datefin.AddDays(-1);


                // Short query used when the N-1 balance is hidden. It joins entries to the account
                // plan, so only accounts with entries in the window appear, and sums debit and
                // credit per account. It matches the exercice exactly (null for the open one),
                // always applies both date bounds, and skips entries whose ec_lt is 'J'.
                if (m_cacher_n_1)
                {
                    sql = "SELECT ec_poste as Poste\r\n" +
                              "                            ,pc_intitule as Intitule\r\n" +
                              "                            ,(sum (case when ec_deb_cred='D' then ec_montant end)) as Debit\r\n" +
                              "                            ,(sum (case when ec_deb_cred='C' then ec_montant end)) as Credit\r\n" +
                              "\r\n" +
                              "                          FROM ecriture_comptable join plan_comptable on pc_poste=ec_poste\r\n" +
                              "                          WHERE ";


                    // m_exo_id 0 stands for the open exercice, whose entries carry a null
                    // exercice; any other id is an int, written straight into the text.
                    if (m_exo_id == 0)
                        sql += "ec_exo_cpt is null  ";
                    else
                        sql += "ec_exo_cpt=" + m_exo_id;

                    // The upper bound is exclusive and set to the day after m_Date_Fin, so an
                    // entry carrying any time of day on the last day still counts, while @datedeb
                    // includes the first day.
                    sql += "  and ec_date_ecr>=@datedeb and ec_date_ecr<@datefin and ( ec_lt is null or ec_lt<>'J') ";

                    // Fournisseurs restricts accounts to 40100000 inclusive up to 40200000
                    // exclusive; Générale has no account range.
                    if (m_selection == "Fournisseurs")
                        sql += " and ec_poste>=40100000 and ec_poste<40200000 ";


                    sql += " group by ec_poste,pc_intitule  ORDER BY ec_poste ASC";

                    // For Clients the general statement just built is discarded and replaced by
                    // one over client entries grouped per client, with the client id returned as
                    // Poste and surname plus first name as Intitule.
                    if (m_selection == "Clients")
                    {
                        sql = "SELECT ec_client as Poste\r\n" +
                             "                            ,(pers_nom+' '+pers_prenom) as Intitule\r\n" +
                             "                            ,(sum (case when ec_deb_cred='D' then ec_montant end)) as Debit\r\n" +
                             "                            ,(sum (case when ec_deb_cred='C' then ec_montant end)) as Credit\r\n" +
                             "\r\n" +
                             "                          FROM ecriture_client join client_credit on cc_id=ec_client join personne on cc_pers=pers_id\r\n" +
                             "                          WHERE ";


                        if (m_exo_id == 0)
                            sql += "ec_exo_cpt is null ";
                        else
                            sql += "ec_exo_cpt=" + m_exo_id;

                        sql += "  and ec_date_ecr>=@datedeb and ec_date_ecr<@datefin and ( ec_lt is null or ec_lt<>'J')";

                        sql += " group by ec_client,pers_nom,pers_prenom  ORDER BY ec_client ASC";
                    }
                }
                else
                {
                    // Range condition placed inside every aggregate subquery of the full query for
                    // Fournisseurs; it stays empty for Générale and also for Clients, whose
                    // entries carry no ec_poste.
                    string mc_comp;
                    mc_comp = "";

                    if (m_selection == "Fournisseurs")
                        mc_comp = "  and ec_poste>=40100000 and ec_poste<40200000 ";

                    // Full query: it starts from plan_comptable and left joins four per-account
                    // sums. Debit and Credit cover the chosen window for exercice @exo or a null
                    // exercice. deb2 and cred2 cover the prior-year window for @exo2 or null.
                    // Every plan account appears, with no value where it has no entries, and the
                    // zero-balance filter later removes the ones that net to nothing. Entries
                    // whose ec_lt is 'J' or 'X' are left out of every sum.
                    if (m_selection != "Clients")
                    {
                        //Plan comptable

                        sql = "select pc_poste as Poste,pc_intitule as Intitule,Debit,Credit, deb2,cred2  from plan_comptable  left join  " +
                        "(select ec_poste, case when sum(ec_montant) is null then 0 else sum(ec_montant)  end as Debit  from ecriture_comptable  where ec_deb_cred='D' and  (ec_exo_cpt is null or ec_exo_cpt=@exo) ";

                        // The lower date bound is added only when the chosen start is after the
                        // exercice start. Otherwise every matching entry dated before the end
                        // counts, however early. The same test governs the @deb2 bound of the
                        // prior-year joins.
                        if (m_Date_Debut > selectedExercice.Ec_debut)
                            sql += " and ec_date_ecr>=@deb ";

                        sql += "  and ec_date_ecr<@fin " + mc_comp + " and (ec_lt<>'J'  and ec_lt<>'X' or ec_lt is null)  group by ec_poste) as V1  on pc_poste=V1.ec_poste ";

                        // For Fournisseurs the account range is also added to each join condition,
                        // so plan accounts outside it get no sums attached.
                        if (m_selection == "Fournisseurs")
                            sql += " and pc_poste>=40100000 and pc_poste<40200000 ";


                        sql += " left join  " +
          "  (select ec_poste,case when sum(ec_montant) is null then 0 else sum(ec_montant)  end  as Credit  from ecriture_comptable  where  ec_deb_cred='C' and  ( ec_exo_cpt is null or ec_exo_cpt=@exo ) ";

                        if (m_Date_Debut > selectedExercice.Ec_debut)
                            sql += " and ec_date_ecr>=@deb ";

                        sql += " and ec_date_ecr<@fin " + mc_comp + " and (ec_lt<>'J'  and ec_lt<>'X' or ec_lt is null)  group by ec_poste) as V2  on pc_poste=V2.ec_poste ";

                        if (m_selection == "Fournisseurs")
                            sql += " and pc_poste>=40100000 and pc_poste<40200000 ";

                        //sur les deux dernières année
                        sql += " left join  " +
                       "  (select ec_poste,case when sum(ec_montant) is null then 0 else sum(ec_montant)  end  as deb2  from ecriture_comptable  where ec_deb_cred='D' and  (ec_exo_cpt is null or ec_exo_cpt=@exo2) ";

                        if (m_Date_Debut > selectedExercice.Ec_debut)
                            sql += " and ec_date_ecr>=@deb2 ";

                        sql += "  and ec_date_ecr<@fin2 " + mc_comp + " and (ec_lt<>'J'  and ec_lt<>'X' or ec_lt is null)  group by ec_poste) as V11  on pc_poste=V11.ec_poste ";

                        if (m_selection == "Fournisseurs")
                            sql += " and pc_poste>=40100000 and pc_poste<40200000 ";


                        sql += " left join  " +
                       "  (select ec_poste,case when sum(ec_montant) is null then 0 else sum(ec_montant)  end  as cred2  from ecriture_comptable  where  ec_deb_cred='C' and  ( ec_exo_cpt is null or ec_exo_cpt=@exo2 ) ";

                        if (m_Date_Debut > selectedExercice.Ec_debut)
                            sql += " and ec_date_ecr >=@deb2 ";

                        sql += " and ec_date_ecr<@fin2 " + mc_comp + " and (ec_lt<>'J'  and ec_lt<>'X' or ec_lt is null)  group by ec_poste) as V22  on pc_poste=V22.ec_poste ";

                        // Besides the last join condition, Fournisseurs gets a WHERE on pc_poste.
                        // Without it the left joins would still list every plan account, only with
                        // empty sums outside the range.
                        if (m_selection == "Fournisseurs")
                        {
                            sql += " and pc_poste>=40100000 and pc_poste<40200000 ";
                            sql += " where pc_poste>=40100000 and pc_poste<40200000 ";
                        }

                        // Ordering by account number matters to the subtotal loop. It closes a
                        // group each time the leading digits change, so unsorted rows would split
                        // one prefix into several subtotals.
                        sql += " order by pc_poste ";

                    }

                    else
                    {
                        //Clients
                        sql = "select cc_id as Poste,pers_nom+' '+pers_prenom as Intitule,Debit,Credit, deb2,cred2  from client_credit join personne on pers_id=cc_pers  left join  " +
                        "(select ec_client, case when sum(ec_montant) is null then 0 else sum(ec_montant)  end as Debit  from ecriture_client  where ec_deb_cred='D' and  (ec_exo_cpt is null or ec_exo_cpt=@exo) ";

                        // Client version of the full query: the same four sums over
                        // ecriture_client keyed by ec_client, starting from every credit client
                        // joined to its person, with the same date and ec_lt rules and no account
                        // range.
                        if (m_Date_Debut > selectedExercice.Ec_debut)
                            sql += " and ec_date_ecr>=@deb ";

                        sql += "  and ec_date_ecr<@fin " + mc_comp + " and (ec_lt<>'J'  and ec_lt<>'X' or ec_lt is null)  group by ec_client) as V1  on cc_id=V1.ec_client ";

                        sql += " left join  " +
        "  (select ec_client,case when sum(ec_montant) is null then 0 else sum(ec_montant)  end  as Credit  from ecriture_client  where  ec_deb_cred='C' and  ( ec_exo_cpt is null or ec_exo_cpt=@exo ) ";

                        if (m_Date_Debut > selectedExercice.Ec_debut)
                            sql += " and ec_date_ecr>=@deb ";

                        sql += " and ec_date_ecr<@fin " + mc_comp + " and (ec_lt<>'J'  and ec_lt<>'X' or ec_lt is null)  group by ec_client) as V2  on cc_id=V2.ec_client ";

                        //sur les deux dernières année
                        sql += " left join  " +
                       "  (select ec_client,case when sum(ec_montant) is null then 0 else sum(ec_montant)  end  as deb2  from ecriture_client  where ec_deb_cred='D' and  (ec_exo_cpt is null or ec_exo_cpt=@exo2) ";

                        if (m_Date_Debut > selectedExercice.Ec_debut)
                            sql += " and ec_date_ecr>=@deb2 ";

                        sql += "  and ec_date_ecr<@fin2 " + mc_comp + " and (ec_lt<>'J'  and ec_lt<>'X' or ec_lt is null)  group by ec_client) as V11  on cc_id=V11.ec_client ";

                        sql += " left join  " +
                       "  (select ec_client,case when sum(ec_montant) is null then 0 else sum(ec_montant)  end  as cred2  from ecriture_client  where  ec_deb_cred='C' and  ( ec_exo_cpt is null or ec_exo_cpt=@exo2 ) ";

                        if (m_Date_Debut > selectedExercice.Ec_debut)
                            sql += " and ec_date_ecr >=@deb2 ";

                        sql += " and ec_date_ecr<@fin2 " + mc_comp + " and (ec_lt<>'J'  and ec_lt<>'X' or ec_lt is null)  group by ec_client) as V22  on cc_id=V22.ec_client ";

                        // Clients are listed by id; the Générale subtotal loop is not used for
                        // this view, so order only affects display.
                        sql += " order by cc_id ";
                    }
                }

                // A new source per query, timed out after the seconds set in Constantes; its token
                // goes to QueryAsync, and FermerPage can cancel it earlier when the page is left.
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                // One anonymous object serves both query shapes: datedeb and datefin for the short
                // query, deb, fin, exo, exo2, deb2 and fin2 for the full one. deb and fin repeat
                // datedeb and datefin, and each statement reads only the names it mentions.
                IEnumerable<BalanceComptable> reponse = await DataService.QueryAsync<BalanceComptable>(sql, m_cancellationToken.Token,
         new
         {
             datedeb = m_Date_Debut,
             datefin = m_Date_Fin.AddDays(1),
             deb = m_Date_Debut,
             fin = m_Date_Fin.AddDays(1),
             exo = m_exo_id,
             exo2 = m_exo_id_n_1,
             deb2 = datedebut,
             fin2 = datefin
         });


                if (reponse != null)
                {
                    ecritures = reponse.ToList();

                    // Balance is debit minus credit, positive when debits dominate, e.g. Debit 150
                    // and Credit 40 give 110, Debit 40 and Credit 150 give -110. The prior-year
                    // balance is computed only when its columns were fetched.
                    foreach (BalanceComptable balance in ecritures)
                    {
                        balance.Solde_debit = (balance.Debit - balance.Credit);

                        if (!m_cacher_n_1)
                            balance.Solde_debit_n_1 = ((balance.Deb2 - balance.Cred2));
                    }

                    //FAIRE UN REGROUPEMENT POUR LES "FOURNISSEURS"+
                    if (m_selection == "Générale")
                    {
                        // In the Générale view all accounts from 40100000 up to 40200000 collapse
                        // into one FOURNISSEURS row. Example: 40100010 with Debit 100 and 40100020
                        // with Credit 50 give one row 40100000 with Debit 100, Credit 50 and
                        // balance 50. The prior-year balances are summed the same way.
                        decimal credit = ecritures.Where(x => x.Poste >= 40100000 && x.Poste < 40200000).Sum(x => x.Credit);
                        decimal debit = ecritures.Where(x => x.Poste >= 40100000 && x.Poste < 40200000).Sum(x => x.Debit);
                        decimal solde_db_n_1 = ecritures.Where(x => x.Poste >= 40100000 && x.Poste < 40200000).Sum(x => x.Solde_debit_n_1);

                        var balance = ecritures.Where(x => x.Poste >= 40100000 && x.Poste < 40200000).FirstOrDefault();
                        if (balance != null)
                        {
                            balance.Poste = 40100000;
                            balance.Intitule = "FOURNISSEURS";
                            balance.Credit = credit;
                            balance.Debit = debit;
                            balance.Solde_debit = (debit - credit);
                            balance.Solde_debit_n_1 = solde_db_n_1;

                            // The strict > keeps the row just renamed to 40100000 while removing
                            // every other row in the range, so exactly one supplier row remains.
                            // Merging happens before the zero filter, so a merged row survives
                            // whenever its totals are not zero.
                            ecritures.RemoveAll(x => x.Poste > 40100000 && x.Poste < 40200000);
                        }
                    }

                    // Runs after the merge, so a supplier row that nets to zero is removed like
                    // any other zero row.
                    if (m_afficher_non_solde_uniqt)
                        ecritures.RemoveAll(x => x.Solde_debit == 0 && x.Solde_debit_n_1 == 0);

                    // With resumes off, the account rows are published as they are, without
                    // subtotals or totals.
                    if (!m_Afficher_resume)
                        m_Ecritures_Comptables = ecritures;
                    else
                    {
                        // Clients and Fournisseurs get only one TOTAUX row, appended to the
                        // account rows themselves, summing debit, credit and prior-year balance
                        // over every row kept.
                        if (m_selection == "Clients" || m_selection == "Fournisseurs")
                        {
                            //ajout total totaux gén

                            BalanceComptable total_resume = new BalanceComptable()
                            {
                                Intitule = $"TOTAUX",
                                Debit = ecritures.Sum(x => x.Debit),
                                Credit = ecritures.Sum(x => x.Credit),
                                Solde_debit = ecritures.Sum(x => x.Debit) - ecritures.Sum(x => x.Credit),
                                Solde_debit_n_1 = ecritures.Sum(x => x.Solde_debit_n_1),
                                m_is_resume = true
                            };

                            ecritures.Add(total_resume);

                            m_Ecritures_Comptables = ecritures;
                        }
                        else
                        {
                            // Générale with resumes: the published list is rebuilt row by row. It
                            // inserts a subtotal each time the first two or the first digit of the
                            // account changes, a bilan block before the first account from
                            // 60000000, and a gestion block before the first from 80000000 (or at
                            // the end when none). It finishes with the grand total.
                            m_Ecritures_Comptables = new List<BalanceComptable>();
                            // Subtotal keys are the first two digits and the first digit of the
                            // account number as text. For example, account 40100000 gives "40" and
                            // "4". The keys start from the first row, so the first comparison in
                            // the loop never emits a subtotal. With no row, they stay null and only
                            // the totals are shown.
                            string Debut = ecritures.FirstOrDefault()?.Poste.ToString().Substring(0, 2);
                            // Running sums of the current two-digit group, added to after each row
                            // and reset once its subtotal is written.
                            decimal debit = 0;
                            decimal credit = 0;
                            decimal soldeDebit_n_1 = 0;

                            // Running sums of the current one-digit group, kept apart from the
                            // two-digit sums so both subtotals can be written when the first digit
                            // changes.
                            string DebCpte1 = ecritures.FirstOrDefault()?.Poste.ToString().Substring(0, 1);
                            decimal debit1 = 0;
                            decimal credit1 = 0;
                            decimal soldeDebit_n_11 = 0;

                            // Bilan totals take every account below 60000000; is_total makes sure
                            // the bilan block is written only once.
                            bool is_total = false;
                            decimal m_total_debit_bilan = 0;
                            decimal m_total_credit_bilan = 0;
                            decimal m_total_Solde_debit_n_1_bilan = 0;

                            // Gestion totals take accounts from 60000000 up to 80000000 exclusive;
                            // is_total_gestion makes sure the gestion block is written only once.
                            decimal m_total_debit_gestion = 0;
                            decimal m_total_credit_gestion = 0;
                            decimal m_Solde_debit_n_1_gestion = 0;
                            bool is_total_gestion = false;

                            // Description line, subtotal line of the account prefix (two digits or
                            // one) and separator line.
                            void AjouterResume(string prefixe, decimal debit_resume, decimal credit_resume, decimal solde_n_1_resume)
                            {
                                // The subtotal row carries the prefix as its Poste, "40" becoming
                                // 40 and "4" becoming 4, and no Intitule. The two empty resume
                                // rows around it are separators: coloured blank lines in the grid
                                // that the exports drop.
                                m_Ecritures_Comptables.Add(new BalanceComptable() { m_is_resume = true });
                                m_Ecritures_Comptables.Add(new BalanceComptable()
                                {
                                    Poste = Convert.ToInt32(prefixe),
                                    Debit = debit_resume,
                                    Credit = credit_resume,
                                    Solde_debit = (debit_resume - credit_resume),
                                    Solde_debit_n_1 = solde_n_1_resume,
                                    m_is_resume = true
                                });
                                m_Ecritures_Comptables.Add(new BalanceComptable() { m_is_resume = true });
                            }

                            // Trace with accounts 10100000, 10200000 and 20100000. The first two
                            // match "10" and "1", so they are only added and summed. At 20100000
                            // the "10" subtotal is written, then the "1" subtotal, then the row.
                            // After the loop, "20" and "2" close the last group.
                            foreach (BalanceComptable balance in ecritures)
                            {
                                // 1- ajout ligne de résumé par compte de 2 chiffres

                                if (Debut != balance.Poste.ToString().Substring(0, 2))
                                {
                                    // The subtotal of the group just finished is written before
                                    // the current row, so it lands right after that group's last
                                    // account.
                                    AjouterResume(Debut, debit, credit, soldeDebit_n_1);

                                    Debut = balance.Poste.ToString().Substring(0, 2);

                                    debit = 0;
                                    credit = 0;
                                    soldeDebit_n_1 = 0;
                                } //fin if 2 chiffre

                                // When the first digit changes too, its subtotal comes after the
                                // two-digit one. Moving from 19100000 to 20100000 writes "19" then
                                // "1".
                                if (DebCpte1 != balance.Poste.ToString().Substring(0, 1))
                                {
                                    AjouterResume(DebCpte1, debit1, credit1, soldeDebit_n_11);

                                    DebCpte1 = balance.Poste.ToString().Substring(0, 1);

                                    debit1 = 0;
                                    credit1 = 0;
                                    soldeDebit_n_11 = 0;
                                }

                                //valorisation des totaux bilan et gestion
                                if (balance.Poste < 60000000)
                                {
                                    //total bilan
                                    m_total_debit_bilan += balance.Debit;
                                    // Rows join the bilan sums in the same pass, before the block
                                    // below checks for 60000000. That block therefore totals
                                    // exactly the accounts seen before the first account from
                                    // 60000000.
                                    m_total_credit_bilan += balance.Credit;
                                    m_total_Solde_debit_n_1_bilan += balance.Solde_debit_n_1;
                                }
                                else if (balance.Poste >= 60000000 && balance.Poste < 80000000)
                                { //total même année
                                    // Accounts from 80000000 upward fall into neither bilan nor
                                    // gestion sums; they only count in the subtotals and the grand
                                    // total.
                                    m_total_debit_gestion += balance.Debit;
                                    m_total_credit_gestion += balance.Credit;

                                    //total n-1 
                                    m_Solde_debit_n_1_gestion += balance.Solde_debit_n_1;
                                }


                                //affiche total bilan
                                if (balance.Poste >= 60000000 && !is_total)
                                {
                                    // Written once, just before the first account from 60000000
                                    // and after the subtotals its prefix change produced. With
                                    // 60100000 as that account, the block sits between the "5"
                                    // subtotal and the 60100000 row.
                                    is_total = true;

                                    //ligne de séparation
                                    BalanceComptable row12 = new BalanceComptable();
                                    row12.m_is_resume = true;

                                    BalanceComptable row1 = new BalanceComptable()
                                    {
                                        Intitule = $"TOTAUX COMPTES DE BILAN",
                                        Poste = 0,
                                        Debit = m_total_debit_bilan,
                                        Credit = m_total_credit_bilan,
                                        Solde_debit = (m_total_debit_bilan - m_total_credit_bilan),
                                        Solde_debit_n_1 = m_total_Solde_debit_n_1_bilan,
                                        m_is_resume = true
                                    };

                                    // Bilan label: PERTE when credits exceed debits, otherwise
                                    // PROFIT, equal sums included. Debit 1000 and Credit 1200 give
                                    // PERTE with a balance of -200.
                                    string lib_bilan_per = "PROFIT";

                                    if (m_total_credit_bilan > m_total_debit_bilan)
                                        lib_bilan_per = "PERTE";

                                    BalanceComptable row2 = new BalanceComptable()
                                    {
                                        Intitule = $"{lib_bilan_per}",
                                        Solde_debit = (m_total_debit_bilan - m_total_credit_bilan),
                                        Solde_debit_n_1 = m_total_Solde_debit_n_1_bilan,
                                        m_is_resume = true
                                    };

                                    //ligne de séparation
                                    BalanceComptable row13 = new BalanceComptable();
                                    row13.m_is_resume = true;

                                    m_Ecritures_Comptables.Add(row12);
                                    m_Ecritures_Comptables.Add(row1);
                                    m_Ecritures_Comptables.Add(row2);
                                    m_Ecritures_Comptables.Add(row13);
                                }


                                //affichage de la ligne de total gestion
                                if (balance.Poste >= 80000000 && !is_total_gestion)
                                {
                                    // Written once, just before the first account from 80000000,
                                    // after that account's prefix subtotals; the totals hold only
                                    // the accounts from 60000000 up to 80000000.
                                    is_total_gestion = true;

                                    //ligne de séparation
                                    BalanceComptable row12 = new BalanceComptable();
                                    row12.m_is_resume = true;


                                    BalanceComptable row1 = new BalanceComptable()
                                    {
                                        Intitule = $"TOTAUX COMPTES DE GESTION",
                                        Poste = 0,
                                        Debit = m_total_debit_gestion,
                                        Credit = m_total_credit_gestion,
                                        Solde_debit = (m_total_debit_gestion - m_total_credit_gestion),
                                        Solde_debit_n_1 = m_Solde_debit_n_1_gestion,
                                        m_is_resume = true
                                    };

                                    // Gestion label works the other way round: PERTE when debits
                                    // exceed credits, otherwise PROFIT. Debit 500 and Credit 300
                                    // give PERTE with a balance of 200.
                                    string lib_per = "PROFIT";

                                    if (m_total_debit_gestion > m_total_credit_gestion)
                                        lib_per = "PERTE";

                                    BalanceComptable row2 = new BalanceComptable()
                                    {
                                        Intitule = $"{lib_per}",
                                        Solde_debit = (m_total_debit_gestion - m_total_credit_gestion),
                                        Solde_debit_n_1 = m_Solde_debit_n_1_gestion,
                                        m_is_resume = true
                                    };

                                    //ligne de séparation
                                    BalanceComptable row13 = new BalanceComptable();
                                    row13.m_is_resume = true;

                                    m_Ecritures_Comptables.Add(row12);
                                    m_Ecritures_Comptables.Add(row1);
                                    m_Ecritures_Comptables.Add(row2);
                                    m_Ecritures_Comptables.Add(row13);
                                }

                                // The account row comes after any subtotal or block written for
                                // it, then joins both group sums, so the next prefix change
                                // includes it in its subtotals.
                                m_Ecritures_Comptables.Add(balance);
                                debit += balance.Debit;
                                credit += balance.Credit;
                                soldeDebit_n_1 += balance.Solde_debit_n_1;

                                debit1 += balance.Debit;
                                credit1 += balance.Credit;
                                soldeDebit_n_11 += balance.Solde_debit_n_1;
                            } //fin foreach

                            // The last group's subtotals, which no change of prefix writes in the loop.
                            if (Debut != null)
                            {
                                // Debut is null only when no row was loaded; otherwise the last
                                // two- and one-digit groups are closed here.
                                AjouterResume(Debut, debit, credit, soldeDebit_n_1);
                                AjouterResume(DebCpte1, debit1, credit1, soldeDebit_n_11);
                            }

                            //affichage de la ligne de total gestion
                            if (!is_total_gestion)
                            {
                                // When no account from 80000000 was loaded, the gestion block
                                // comes after the last subtotals; with no rows at all it is
                                // written with zero totals.
                                is_total_gestion = true;

                                //ligne de séparation
                                BalanceComptable row12 = new BalanceComptable();
                                row12.m_is_resume = true;


                                BalanceComptable row1 = new BalanceComptable()
                                {
                                    Intitule = $"TOTAUX COMPTES DE GESTION",
                                    Poste = 0,
                                    Debit = m_total_debit_gestion,
                                    Credit = m_total_credit_gestion,
                                    Solde_debit = (m_total_debit_gestion - m_total_credit_gestion),
                                    Solde_debit_n_1 = m_Solde_debit_n_1_gestion,
                                    m_is_resume = true
                                };

                                string lib_per = "PROFIT";

                                if (m_total_debit_gestion > m_total_credit_gestion)
                                    lib_per = "PERTE";

                                BalanceComptable row2 = new BalanceComptable()
                                {
                                    Intitule = $"{lib_per}",
                                    Solde_debit = (m_total_debit_gestion - m_total_credit_gestion),
                                    Solde_debit_n_1 = m_Solde_debit_n_1_gestion,
                                    m_is_resume = true
                                };

                                //ligne de séparation
                                BalanceComptable row13 = new BalanceComptable();
                                row13.m_is_resume = true;

                                m_Ecritures_Comptables.Add(row12);
                                m_Ecritures_Comptables.Add(row1);
                                m_Ecritures_Comptables.Add(row2);
                                m_Ecritures_Comptables.Add(row13);
                            }


                            //ajout du grand total tout à la fin
                            BalanceComptable total_resume_gen = new BalanceComptable()
                            {
                                Intitule = $"TOTAUX GENERAUX",
                                Debit = ecritures.Sum(x => x.Debit),
                                Credit = ecritures.Sum(x => x.Credit),
                                Solde_debit = ecritures.Sum(x => x.Debit) - ecritures.Sum(x => x.Credit),
                                Solde_debit_n_1 = ecritures.Sum(x => x.Solde_debit_n_1),
                                m_is_resume = true
                            };
                            // The grand total sums the account rows in ecritures and not the
                            // published list, so subtotals and blocks are not counted twice.
                            m_Ecritures_Comptables.Add(total_resume_gen);
                        }
                    }
                    // The grid gets a copy, so turning resumes off can filter this copy again from
                    // m_Ecritures_Comptables without changing it.
                    m_filtered_Ecritures_Comptables = m_Ecritures_Comptables.ToList();
                }
            }
            catch (Exception ex) { await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString()); }
            finally { await ResizeGrid(); m_isLoading = false; StateHasChanged(); }
            // The return value holds the account rows, plus the TOTAUX row only in the Clients and
            // Fournisseurs views.
            return ecritures;
        }

        /// <summary>
        /// CSV or Excel export of what the grid shows, followed by the optional mail. Both formats
        /// share the row filter, the file name and the column set; only the file production
        /// differs.
        /// </summary>
        private async Task ExportVersCSVExcel(bool csv)
        {
            try
            {
                // The guard reads the full list, while the export below reads the filtered list
                // the grid shows.
                if (m_Ecritures_Comptables == null || m_Ecritures_Comptables.Count <= 0)
                {
                    Snackbar.Add($"Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = "mud-snackbar-location-top-center";
                    return;
                }

                // Keeps account rows and resume rows that carry a Poste or an Intitule; only the
                // blank separator rows go. A subtotal with Poste 40 stays, TOTAUX with Poste 0 but
                // a label stays, and an empty separator is dropped.
                List<BalanceComptable> donnees = m_filtered_Ecritures_Comptables.Where(x => !x.m_is_resume || (x.m_is_resume && (x.Poste != 0 || !string.IsNullOrEmpty(x.Intitule)))).ToList();

                string nom_fichier = m_titre;

                Societe societe_encours = Societe.Societe_en_cours;
                if (societe_encours != null)
                    nom_fichier += "_" + societe_encours.Soc_Nom_Courant;

                // Spaces and slashes become underscores, so a date shown as dd/MM/yyyy in the
                // title appears as dd_MM_yyyy in the name. The company's short name is appended
                // when one is current.
                nom_fichier = nom_fichier.Replace(" ", "_").Replace("/", "_").Trim();

                if (csv)
                    nom_fichier += ".csv";
                else
                    nom_fichier += ".xlsx";


                // Keys are BalanceComptable property names read by reflection; Entete is the
                // header written above each column.
                Dictionary<string, ColonneExcel> mc_liste_colonnnes_excel = new Dictionary<string, ColonneExcel>()
                {
                    { "Poste", new ColonneExcel(){Entete = "COMPTE" }},
                    { "Intitule", new ColonneExcel(){ Entete = "INTITULÉ"} },
                    { "Debit", new ColonneExcel(){  Entete = "DÉBITS"}},
                    { "Credit", new ColonneExcel(){ Entete = "CRÉDITS" } },
                    { "Solde_debit", new ColonneExcel(){ Entete = "SOLDE DB"} }
                };

                // The prior-year column is exported only when it is visible, matching the grid.
                if (!m_cacher_n_1)
                    mc_liste_colonnnes_excel.Add("Solde_debit_n_1", new ColonneExcel() { Entete = "SOLDE DB N-1" });

                if (csv)
                {
                    // CSVService builds the CSV text; a null result stops here without the mail
                    // prompt. Otherwise the text is sent as UTF-8 bytes.
                    string csvContent = await CSVService.ExportToCsvAsync<BalanceComptable>(donnees, nom_fichier, mc_liste_colonnnes_excel);
                    if (csvContent == null) return;


                    List<(byte[] Bytes, string Nom, string Type)> fichiers = new List<(byte[] Bytes, string Nom, string Type)>()
                    {
                        (Encoding.UTF8.GetBytes(csvContent), nom_fichier, "text/csv")
                    };

                    await EnvoyerMail(fichiers);
                }
                else
                {
                    // ExportToExcelAsync downloads the file itself and returns its bytes for the
                    // mail; null means it failed or had no rows, and nothing more happens.
                    var excelBytes = await ExportToExcelAsync(donnees, nom_fichier, mc_liste_colonnnes_excel);
                    if (excelBytes == null) return;


                    List<(byte[] Bytes, string Nom, string Type)> fichiers = new List<(byte[] Bytes, string Nom, string Type)>()
                    {
                        (excelBytes, nom_fichier, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")
                    };

                    await EnvoyerMail(fichiers);
                }
            }
            catch (Exception ex) { await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString()); }
        }


        /// <summary>
        /// Exporte une liste de lignes de balance vers un fichier Excel (.xlsx)
        /// </summary>
        /// <param name="liste_donnees">Liste des données à exporter</param>
        /// <param name="nom_fichier">Nom du fichier à télécharger</param>
        /// <param name="colonnes_a_afficher">Dictionnaire mappant les noms de propriétés vers les en-têtes de colonnes</param>
        public async Task<byte[]> ExportToExcelAsync(List<BalanceComptable> liste_donnees, string nom_fichier, Dictionary<string, ColonneExcel> colonnes_a_afficher = null)
        {
            try
            {
                // An empty list shows an error dialog and returns null, which stops the caller
                // before the mail prompt.
                if (liste_donnees == null || !liste_donnees.Any())
                {
                    await DialogService.ShowAsync<DialogErreur>("Erreur lors de l'exportation vers Excel", new DialogParameters<DialogErreur> { { x => x.m_message, "La liste des données ne peut pas être vide." } }, new DialogOptions()
                    {
                        BackdropClick = false,
                        CloseButton = true
                    });
                    return null;
                }

                // One sheet: row 1 holds the headers from each column's Entete, with each column
                // set to width 30.
                var workbook = new XLWorkbook();
                var worksheet = workbook.Worksheets.Add("Données");
                workbook.Properties.Author = "BraleZo";
                workbook.Properties.Title = nom_fichier;

                // Définir les colonnes à exporter
                var colonnes = colonnes_a_afficher ?? new Dictionary<string, ColonneExcel>();

                // Ajouter les en-têtes
                var entetes = colonnes.Keys.ToList();
                for (int i = 0; i < entetes.Count; i++)
                {
                    string entete = colonnes[entetes[i]].Entete;
                    var cell = worksheet.Cell(1, i + 1);
                    cell.Value = entete;
                    worksheet.Column(i + 1).Width = 30;
                }

                // Ajouter les données
                int row = 2;
                // Data starts at row 2, one cell per column key in header order. A key naming no
                // property leaves its cell empty, and DateTime values are written as dd/MM/yyyy.
                // Every other value is written as its ToString text, so amounts reach the sheet as
                // text. Resume rows get the configured background colour.
                foreach (var item in liste_donnees)
                {
                    for (int col = 0; col < entetes.Count; col++)
                    {
                        var property = typeof(BalanceComptable).GetProperty(entetes[col]);
                        if (property != null)
                        {
                            var value = property.GetValue(item);
                            if (value is DateTime dateValue)
                                worksheet.Cell(row, col + 1).Value = dateValue.ToString("dd/MM/yyyy");
                            else
                                worksheet.Cell(row, col + 1).Value = value?.ToString();
                        }
                    }
                    if (item.m_is_resume)
                    {
                        var couleur_ligne = XLColor.FromHtml(Constantes.Couleur_ligne_resume_balance);
                        worksheet.Row(row).Style.Fill.BackgroundColor = couleur_ligne;
                    }
                    row++;
                }

                // The workbook is saved to memory, downloaded, and its bytes returned so the mail
                // step can attach the same file.
                using var memoryStream = new MemoryStream();
                workbook.SaveAs(memoryStream);
                byte[] bytes_fichier_excel = memoryStream.ToArray();
                await FileDownloadService.TelechargerFichierExcel(nom_fichier, bytes_fichier_excel);

                return bytes_fichier_excel;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// PDF export of what the grid shows: the same empty check, row filter and file naming as
        /// the CSV and Excel export, then generation and the optional mail.
        /// </summary>
        private async Task ExportVersPDF()
        {
            try
            {
                if (m_Ecritures_Comptables == null || m_Ecritures_Comptables.Count <= 0)
                {
                    Snackbar.Add($"Impression annulée car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = "mud-snackbar-location-top-center";
                    return;
                }

                List<BalanceComptable> donnees = m_filtered_Ecritures_Comptables.Where(x => !x.m_is_resume || (x.m_is_resume && (x.Poste != 0 || !string.IsNullOrEmpty(x.Intitule)))).ToList();

                string nom_fichier = m_titre;

                Societe societe_encours = Societe.Societe_en_cours;
                if (societe_encours != null)
                    nom_fichier += "_" + societe_encours.Soc_Nom_Courant;

                nom_fichier = nom_fichier.Replace(" ", "_").Replace("/", "_").Trim();

              
                nom_fichier += ".pdf";

                // A null result means generation failed and was already reported, so no mail is
                // offered.
                byte[] pdf = await GenerateTableau_Balance_PDFAsync(nom_fichier, donnees);
                if (pdf == null) return;

                List<(byte[] Bytes, string Nom, string Type)> fichiers = new List<(byte[] Bytes, string Nom, string Type)>()
                    {
                        (pdf, nom_fichier, "application/pdf")
                    };

                await EnvoyerMail(fichiers);
            }
            catch (Exception ex) { await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString()); }
        }


        /// <summary>
        /// Génère un PDF à partir d'un tableau de données
        /// </summary>
        /// <param name="nom_fichier">Nom du fichier à télécharger</param>
        /// <param name="donnees">Liste des données à transformer en tableau PDF</param>
        /// <returns>Tableau d'octets contenant le PDF</returns>
        public async Task<byte[]> GenerateTableau_Balance_PDFAsync(string nom_fichier, List<BalanceComptable> donnees)
        {
            try
            {
                // The document is written into this stream; Close at the end finishes the PDF, and
                // ToArray still works on a MemoryStream after it has been closed.
                using var memoryStream = new MemoryStream();

                // Créer un document
                Document document = new Document(PageSize.A4, 10, 10, 20, 20);

                // Créer un writer
                PdfWriter writer = PdfWriter.GetInstance(document, memoryStream);
                writer.PageEvent = new PdfEventHelper();

                document.Open();

                // Créer l'entête avec le nom de la société
                Phrase phrase = new Phrase();
                // The company line is filled only when a current company is set; otherwise the
                // header cell holds an empty phrase.
                Societe societe_encours = Societe.Societe_en_cours;
                if (societe_encours != null)
                {
                    phrase.Add(new Chunk($"{societe_encours.Soc_Nom_Courant} - {societe_encours.Soc_raison_sociale}", PDFService.m_font_bold));
                }

                // Créer l'en-tête PDF
                PdfPCell cell_entete = new PdfPCell(phrase)
                {
                    Border = 0,
                    HorizontalAlignment = Element.ALIGN_CENTER
                };

                // Width is the page width minus both side margins: A4 is about 595 points wide, so
                // about 575 points.
                PdfPTable table_entete = new PdfPTable(1)
                {
                    TotalWidth = document.PageSize.Width - document.LeftMargin - document.RightMargin, // Ajuster la largeur
                    LockedWidth = true
                };
                table_entete.AddCell(cell_entete);
                document.Add(table_entete);


                // Créer un tableau global pour aligner le numéro de page à droite
                PdfPTable tableGlobal = new PdfPTable(2)
                {
                    WidthPercentage = 100
                };
                // Two equal halves: the balance title on the left and the edition date on the
                // right.
                tableGlobal.SetWidths(new float[] { 50, 50 });



                // Built from the fields in the same pattern as m_titre, so it reflects the dates
                // and selection at print time.
                string titre = $"Balance {m_selection} du {m_Date_Debut.ToString("dd/MM/yyyy")} au {m_Date_Fin.ToString("dd/MM/yyyy")}";

                PdfPCell cellTitre = new PdfPCell(new Phrase(titre, PDFService.m_font_normal))
                {
                    Border = 0,
                    HorizontalAlignment = Element.ALIGN_LEFT
                };
                tableGlobal.AddCell(cellTitre);

                string mc_date_edition = $"Édité le {DateTime.Today.ToString("dd/MM/yyyy")}";
                PdfPCell cellDateEdition = new PdfPCell(new Phrase(mc_date_edition, PDFService.m_font_normal))
                {
                    Border = 0,
                    HorizontalAlignment = Element.ALIGN_RIGHT
                };
                tableGlobal.AddCell(cellDateEdition);

                document.Add(tableGlobal);



                // Créer un tableau PDF
                Dictionary<string, string> colonnes = new Dictionary<string, string>()
                {
                    { "Poste", "COMPTE" },
                    { "Intitule", "INTITULÉ" },
                    { "Debit", "DÉBITS" },
                    { "Credit", "CRÉDITS" },
                    { "Solde_debit", "SOLDE DB" }
                };

                // The prior-year column is printed only when it is visible, matching the grid.
                if (!m_cacher_n_1)
                    colonnes.Add("Solde_debit_n_1", "SOLDE DB N-1");

                PdfPTable table = new PdfPTable(colonnes.Count)
                {
                    WidthPercentage = 100,
                    SpacingBefore = 5,
                    SpacingAfter = 5
                };
                // Relative widths, one per column: five entries without the N-1 column and six
                // with it, the Intitule share shrinking from 4 to 2.5 to make room.
                float[] columnWidths = new float[] { 1.5f, 4f, 1.5f, 1.5f, 1.5f };

                if (!m_cacher_n_1)
                    columnWidths = new float[] { 1.5f, 2.5f, 1.5f, 1.5f, 1.5f, 1.5f };

                table.SetWidths(columnWidths);

                // Ajouter les en-têtes
                for (int i = 0; i < colonnes.Count; i++)
                {
                    // Header cells are centred and keep their default borders, unlike the data
                    // cells below.
                    var entete = colonnes.ElementAt(i);
                    PdfPCell cellHeader = new PdfPCell(new Phrase(entete.Value, PDFService.m_font_normal))
                    {
                        HorizontalAlignment = Element.ALIGN_CENTER
                    };

                    table.AddCell(cellHeader);
                }

                // Convertir les couleurs
                System.Drawing.Color mc_couleur_resume = ColorTranslator.FromHtml(Constantes.Couleur_ligne_resume_balance);

                // Ajouter les données
                foreach (BalanceComptable item in donnees)
                {
                    // Each value is read by reflection and turned into text, empty when the
                    // property is missing or the value null.
                    for (int col = 0; col < colonnes.Count; col++)
                    {
                        var entete = colonnes.ElementAt(col);
                        string valeurTexte = typeof(BalanceComptable).GetProperty(entete.Key)?.GetValue(item, null)?.ToString() ?? "";
                       
                        PdfPCell mc_celule = new PdfPCell();
                        switch (entete.Key)
                        {
                            case "Poste":
                                // Poste 0 marks totals, labels and separators, so it is printed
                                // blank.
                                if (valeurTexte == "0")
                                    valeurTexte = "";

                                mc_celule = new PdfPCell(new Phrase(valeurTexte, PDFService.m_font_normal))
                                {
                                    HorizontalAlignment = Element.ALIGN_CENTER,
                                    Border = 0
                                };
                                break;

                            case string s when (s == "Debit" || s == "Credit" || s == "Solde_debit" || s == "Solde_debit_n_1"):

                                // The amount text is parsed back to decimal under the current
                                // culture; zero prints blank and any other amount in "N" format,
                                // e.g. 1234.5 with group separators and two decimals. Text that
                                // does not parse is printed as it is.
                                if (decimal.TryParse(valeurTexte, out decimal montant))
                                {
                                    if (montant != 0)
                                        valeurTexte = montant.ToString("N", CultureInfo.CurrentCulture);
                                    else
                                        valeurTexte = "";
                                }

                                mc_celule = new PdfPCell(new Phrase(valeurTexte, PDFService.m_font_normal))
                                {
                                    HorizontalAlignment = entete.Key == "Poste" ? Element.ALIGN_CENTER : Element.ALIGN_RIGHT,
                                    Border = 0
                                };
                                break;

                            case "Intitule":
                                mc_celule = new PdfPCell(new Phrase(valeurTexte, PDFService.m_font_normal))
                                {
                                    HorizontalAlignment = Element.ALIGN_LEFT,
                                    Border = 0
                                };
                                break;
                            default:
                                mc_celule = new PdfPCell(new Phrase(valeurTexte, PDFService.m_font_normal))
                                {
                                    HorizontalAlignment = Element.ALIGN_CENTER,
                                    Border = 0
                                };
                                break;
                        }


                        // Resume cells take the same configured colour as in the grid and Excel,
                        // converted from its HTML form to RGB.
                        if (item.m_is_resume)
                            mc_celule.BackgroundColor = new iTextSharp.text.BaseColor(mc_couleur_resume.R, mc_couleur_resume.G, mc_couleur_resume.B);


                        // Data cells have no border except the outer frame: top on the first row,
                        // bottom on the last, left on column 0 and right on the last column.
                        if (donnees.First().Equals(item))
                            mc_celule.Border = mc_celule.Border | PdfPCell.TOP_BORDER;

                        if (donnees.Last().Equals(item))
                            mc_celule.Border = mc_celule.Border | PdfPCell.BOTTOM_BORDER;

                        if (col == 0)
                            mc_celule.Border = mc_celule.Border | PdfPCell.LEFT_BORDER;

                        if (col == colonnes.Count - 1)
                            mc_celule.Border = mc_celule.Border | PdfPCell.RIGHT_BORDER;

                        table.AddCell(mc_celule);
                    }
                }


                document.Add(table);

                // Close writes the end of the PDF into the stream; reading the bytes before it
                // would give an unfinished file.
                document.Close();

                byte[] bytes_fichier_pdf = memoryStream.ToArray();

                // The file is downloaded through PDFService's download service, then its bytes are
                // returned for the mail step.
                await PDFService.m_fileDownloadService.TelechargerFichierPDF(nom_fichier, bytes_fichier_pdf);
                 
                return bytes_fichier_pdf;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return null;
            }
        }


        /// <summary>
        /// Optionally mails the exported files. Parameters may switch the prompt off; otherwise the
        /// user confirms, gives recipients in a dialog unless some were passed, and the files are
        /// handed to the background mail sender.
        /// </summary>
        private async Task EnvoyerMail(List<(byte[] Bytes, string Nom, string Type)> fichiers, List<string> liste_destinataires = null)
        {
            try
            {
                // With parameters loaded and mail prompting turned off, it returns silently; with
                // no parameters loaded, the question is still asked.
                if (ParametresService.m_Parametres != null)
                    if (!ParametresService.m_Parametres.m_comptabilite_demander_envoi_par_mail)
                        return;

                // Answering NON ends here without opening the recipient dialog.
                bool mc_reponse = await UtilService.PoserQuestionBinaire("ENVOYER UN MAIL", "Souhaitez-vous envoyer le fichier exporté par mail ?", "OUI", "NON");

                if (!mc_reponse) return;

                if (liste_destinataires == null || liste_destinataires.Count <= 0)
                {
                    var parameters = new DialogParameters();
                    parameters.Add("Description", "Renseigner l'adresse mail du/des destinataires:");
                    IDialogReference dialog = DialogService.Show<DialogRecupMail>("Envoi de l'email", parameters);
                    DialogResult result = await dialog.Result;
                    if (!result.Canceled)
                    {
                        // The dialog's data is read as a list of addresses; an empty list cancels
                        // with an info message, as does cancelling the dialog.
                        liste_destinataires = ((List<string>)(object)result.Data);
                        if (liste_destinataires == null || liste_destinataires.Count <= 0)
                        {
                            Snackbar.Add($"Envoi de l'email annulé car aucun destinataire n'a été récupéré.", Severity.Info);
                            Snackbar.Configuration.PositionClass = "mud-snackbar-location-top-center";
                            return;
                        }
                    }
                    else //envoi annulé
                    {
                        Snackbar.Add($"Envoi de l'email annulé par l'utilisateur.", Severity.Info);
                        Snackbar.Configuration.PositionClass = "mud-snackbar-location-top-center";
                        return;
                    }
                }

                //envoi de l'email

                try
                {
                    string mc_titre = "Fichier CSV des écritures comptable";
                    string mc_message = @"
                                        <html>
                                        <body>
                                            <p>Madame, Monsieur,</p>
                                            <br />
                                            <p>Veuillez trouver en pièce(s) jointe(s) le(s) fichier(s) d'écritures comptables.</p>
                                            <p>Merci.</p>
                                        </body>
                                        </html>";

                    // Sending runs in the background; an error raised while handing it over is
                    // shown by the inner catch, and the page re-renders afterwards.
                    await EmailService.EnvoyerEmailInBackground(liste_destinataires, mc_titre, mc_message, fichiers);

                }
                catch (Exception ex) { await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString()); }

                StateHasChanged();
            }
            catch (Exception ex) { await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString()); }
        }


        /// <summary>
        /// On focus, the page's selectElement script gets the picker's id.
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
        /// Enter in the start picker moves focus to the end picker.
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
        /// Enter in the end picker moves focus to the type select.
        /// </summary>
        private async void KeyPressed_DatetimeFin(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    await dt_fin.FocusOutAsync();
                    await mc_type.FocusAsync();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Enter in the type select loads the balance, like the Charger button.
        /// </summary>
        private async void KeyPressed_Type(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                    await RecupEcritureComptable();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        // =======================
        // Affichage de la page
        // =======================

        private RenderFragment<object> ModeleMontant(Func<BalanceComptable, decimal> montant)
        {
            // Cell template for the amount columns: a zero amount, or a context that is not a
            // BalanceComptable, shows nothing. Other amounts are written as fr-FR currency with
            // two decimals, e.g. 1234.5 as 1 234,50 €, instead of the column's own C2 format.
            return context => contenu =>
            {
                BalanceComptable balance = context as BalanceComptable;
                if (balance != null && montant(balance) != 0)
                    contenu.AddContent(0, montant(balance).ToString("C2", new CultureInfo("fr-FR")));
                else
                    contenu.AddContent(1, "");
            };
        }

        /// <summary>
        /// Uses sequence, sequence + 1 and sequence + 2; the two calls in one builder pass 0 and 10
        /// so their sequence numbers never overlap.
        /// </summary>
        private void AjouterLigneTitre(RenderTreeBuilder builder, int sequence, string texte)
        {
            builder.OpenComponent<MudItem>(sequence);
            builder.AddComponentParameter(sequence + 1, "sm", 6);
            builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenElement(0, "p");
                item.AddAttribute(1, "class", "fw-bold");
                item.AddContent(2, texte);
                item.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Sequence numbers start at the caller's value; each caller opens its own region so both
        /// checkboxes can start at 0. CheckedChanged calls modifier, which for the resume box goes
        /// through the m_Afficher_resume setter.
        /// </summary>
        private void AjouterCaseACocher(RenderTreeBuilder builder, int sequence, string libelle, bool valeur, Action<bool> modifier, System.Linq.Expressions.Expression<Func<bool>> expression)
        {
            builder.OpenComponent<MudItem>(sequence);
            builder.AddComponentParameter(sequence + 1, "Class", "my-auto");
            builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<Syncfusion.Blazor.Buttons.SfCheckBox<bool>>(0);
                item.AddComponentParameter(1, "Label", libelle);
                item.AddComponentParameter(2, "Checked", valeur);
                item.AddComponentParameter(3, "CheckedChanged", EventCallback.Factory.Create<bool>(this, modifier));
                item.AddComponentParameter(4, "CheckedExpression", expression);
                item.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Date picker with fixed sequence numbers 0 to 11, so each call must sit in its own
        /// region. It binds value, ValueChanged and ValueExpression, adds masked placeholders named
        /// by jour, mois and annee, the Enter handler, a focus handler, and hands the component to
        /// reference.
        /// </summary>
        private void AjouterDatePicker(RenderTreeBuilder builder, string id, string placeholder, DateTime valeur, Action<DateTime> modifier,
            System.Linq.Expressions.Expression<Func<DateTime>> expression, Action<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs> touche,
            string jour, string mois, string annee, Action<SfDatePicker<DateTime>> reference)
        {
            builder.OpenComponent<SfDatePicker<DateTime>>(0);
            builder.AddComponentParameter(1, "ID", id);
            builder.AddComponentParameter(2, "Placeholder", placeholder);
            builder.AddComponentParameter(3, "Width", "160px");
            builder.AddComponentParameter(4, "Format", "dd/MM/yyyy");
            builder.AddComponentParameter(5, "EnableMask", true);
            builder.AddComponentParameter(6, "onkeydown", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, touche));
            builder.AddComponentParameter(7, "Value", valeur);
            builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, modifier));
            builder.AddComponentParameter(9, "ValueExpression", expression);
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(contenu =>
            {
                contenu.OpenComponent<DatePickerMaskPlaceholder>(0);
                contenu.AddComponentParameter(1, "Day", jour);
                contenu.AddComponentParameter(2, "Month", mois);
                contenu.AddComponentParameter(3, "Year", annee);
                contenu.CloseComponent();

                contenu.OpenComponent<DatePickerEvents<DateTime>>(4);
                contenu.AddComponentParameter(5, "Focus", EventCallback.Factory.Create<Syncfusion.Blazor.Calendars.FocusEventArgs>(this, (Syncfusion.Blazor.Calendars.FocusEventArgs args) => DateTimeFocusHandler(args, id)));
                contenu.CloseComponent();
            }));
            // The capture passes the picker to reference, which stores it in dt_debut or dt_fin.
            builder.AddComponentReferenceCapture(11, composant => reference((SfDatePicker<DateTime>)composant));
            builder.CloseComponent();
        }

        /// <summary>
        /// Layout from top to bottom: tools and exercice menus, exercice label and title, selection
        /// criteria, the grid, the loading overlay and the style for resume rows. Sequence numbers
        /// at each level are fixed literals so Blazor can compare renders reliably.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titre => titre.AddContent(0, "Balance")));
            builder.CloseComponent();

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", Constantes.m_padding_normal);

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "id", "rowElement");

            // Menu des outils
            builder.OpenComponent<MudMenu>(6);
            // The tools menu opens on mouse-over and offers print to PDF, CSV export and Excel
            // export.
            builder.AddComponentParameter(7, "ActivationEvent", MouseEvent.MouseOver);
            builder.AddComponentParameter(8, "AnchorOrigin", Origin.BottomCenter);
            builder.AddComponentParameter(9, "TransformOrigin", Origin.TopCenter);
            builder.AddComponentParameter(10, "Dense", true);
            builder.AddComponentParameter(11, "Style", "margin-left:20px;");
            builder.AddAttribute(12, "ActivatorContent", (RenderFragment)(activateur =>
            {
                activateur.OpenComponent<MudChip<string>>(0);
                activateur.AddComponentParameter(1, "Icon", "<path clip-rule=\"evenodd\" d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M22.7 19l-9.1-9.1c.9-2.3.4-5-1.5-6.9-2-2-5-2.4-7.4-1.3L9 6 6 9 1.6 4.7C.4 7.1.9 10.1 2.9 12.1c1.9 1.9 4.6 2.4 6.9 1.5l9.1 9.1c.4.4 1 .4 1.4 0l2.3-2.3c.5-.4.5-1.1.1-1.4z\"/>");
                activateur.AddComponentParameter(2, "Color", MudBlazor.Color.Primary);
                activateur.AddComponentParameter(3, "Class", "background-theme texte-color-theme");
                activateur.AddAttribute(4, "ChildContent", (RenderFragment)(texte => texte.AddContent(0, "Outils")));
                activateur.CloseComponent();
            }));
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<MudMenuItem>(0);
                menu.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ExportVersPDF()));
                menu.AddAttribute(2, "ChildContent", (RenderFragment)(texte => texte.AddContent(0, "Imprimer")));
                menu.CloseComponent();

                menu.OpenComponent<MudMenuItem>(3);
                menu.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ExportVersCSVExcel(true)));
                menu.AddAttribute(5, "ChildContent", (RenderFragment)(texte => texte.AddContent(0, "Exporter vers CSV")));
                menu.CloseComponent();

                menu.OpenComponent<MudMenuItem>(6);
                menu.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ExportVersCSVExcel(false)));
                menu.AddAttribute(8, "ChildContent", (RenderFragment)(texte => texte.AddContent(0, "Exporter vers Excel")));
                menu.CloseComponent();
            }));
            builder.CloseComponent();

            // Changement d'exercice
            builder.OpenComponent<MudMenu>(14);
            // This chip opens on left click and reopens the exercice dialog through
            // ChargerExercice.
            builder.AddComponentParameter(15, "ActivationEvent", MouseEvent.LeftClick);
            builder.AddComponentParameter(16, "AnchorOrigin", Origin.BottomCenter);
            builder.AddComponentParameter(17, "TransformOrigin", Origin.TopCenter);
            builder.AddComponentParameter(18, "Dense", true);
            builder.AddAttribute(19, "ActivatorContent", (RenderFragment)(activateur =>
            {
                activateur.OpenComponent<MudChip<string>>(0);
                activateur.AddComponentParameter(1, "Variant", MudBlazor.Variant.Filled);
                activateur.AddComponentParameter(2, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>");
                activateur.AddComponentParameter(3, "Color", MudBlazor.Color.Primary);
                activateur.AddComponentParameter(4, "Class", "background-theme texte-color-theme");
                activateur.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ChargerExercice()));
                activateur.AddAttribute(6, "ChildContent", (RenderFragment)(texte => texte.AddContent(0, "Changer d'exercice")));
                activateur.CloseComponent();
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(20, "<div class=\"separator\"></div>");

            // Libellé de l'exercice et titre
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "container-bralezo");
            builder.OpenComponent<MudGrid>(23);
            builder.AddComponentParameter(24, "Spacing", 0);
            builder.AddComponentParameter(25, "Class", "align-content-center");
            builder.AddAttribute(26, "ChildContent", (RenderFragment)(grille =>
            {
                // First the exercice label set by ChargerExercice, then the balance title.
                AjouterLigneTitre(grille, 0, m_lib_exercice);
                AjouterLigneTitre(grille, 10, m_titre);
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(27, "<div class=\"separator\"></div>");

            // Critères de sélection
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "container-bralezo");
            builder.OpenComponent<MudGrid>(30);
            builder.AddComponentParameter(31, "Spacing", 0);
            builder.AddComponentParameter(32, "Class", "align-content-center");
            builder.AddAttribute(33, "ChildContent", (RenderFragment)(grille =>
            {
                grille.OpenComponent<MudItem>(0);
                grille.AddComponentParameter(1, "sm", 4);
                grille.AddComponentParameter(2, "Class", "my-auto");
                grille.AddAttribute(3, "ChildContent", (RenderFragment)(dates =>
                {
                    dates.AddMarkupContent(0, "<label>Du</label>");
                    dates.OpenRegion(1);
                    // ValueChanged writes the fields directly, so a typed date reaches the title
                    // only at the next type change or load.
                    AjouterDatePicker(dates, "date_deb", "Date de début", m_Date_Debut, valeur => m_Date_Debut = valeur, () => m_Date_Debut,
                        e => KeyPressed_DatetimeDebut(e), "day", "month", "year", composant => dt_debut = composant);
                    dates.CloseRegion();
                    dates.AddMarkupContent(2, "<label class=\"mx-2\">au</label>");
                    dates.OpenRegion(3);
                    AjouterDatePicker(dates, "date_fin", "Date de fin", m_Date_Fin, valeur => m_Date_Fin = valeur, () => m_Date_Fin,
                        e => KeyPressed_DatetimeFin(e), "jour", "mois", "année", composant => dt_fin = composant);
                    dates.CloseRegion();
                }));
                grille.CloseComponent();

                grille.OpenComponent<MudItem>(4);
                grille.AddComponentParameter(5, "sm", 3);
                grille.AddComponentParameter(6, "Class", "my-auto");
                grille.AddAttribute(7, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudSelect<string>>(0);
                    item.AddComponentParameter(1, "AnchorOrigin", Origin.BottomCenter);
                    item.AddComponentParameter(2, "Label", "Type de balance");
                    item.AddComponentParameter(3, "Value", m_selection);
                    // Changing the type only updates the title; Enter in the select starts a load.
                    item.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, (string valeur) => ChangeVue(valeur)));
                    item.AddComponentParameter(5, "onkeydown", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) => KeyPressed_Type(e)));
                    item.AddAttribute(6, "ChildContent", (RenderFragment)(choix =>
                    {
                        choix.OpenComponent<MudSelectItem<string>>(0);
                        choix.AddComponentParameter(1, "Value", "Générale");
                        choix.AddAttribute(2, "ChildContent", (RenderFragment)(texte => texte.AddContent(0, "Générale")));
                        choix.CloseComponent();

                        choix.OpenComponent<MudSelectItem<string>>(3);
                        choix.AddComponentParameter(4, "Value", "Fournisseurs");
                        choix.AddAttribute(5, "ChildContent", (RenderFragment)(texte => texte.AddContent(0, "Fournisseurs")));
                        choix.CloseComponent();

                        choix.OpenComponent<MudSelectItem<string>>(6);
                        choix.AddComponentParameter(7, "Value", "Clients");
                        choix.AddAttribute(8, "ChildContent", (RenderFragment)(texte => texte.AddContent(0, "Clients")));
                        choix.CloseComponent();
                    }));
                    item.AddComponentReferenceCapture(7, composant => mc_type = (MudSelect<string>)composant);
                    item.CloseComponent();
                }));
                grille.CloseComponent();

                grille.OpenRegion(8);
                // The resume box goes through the property setter and refilters at once. The N-1
                // box only sets its field: the column hides at the next render, and the query
                // changes at the next load.
                AjouterCaseACocher(grille, 0, "Afficher le résumé", m_Afficher_resume, valeur => m_Afficher_resume = valeur, () => m_Afficher_resume);
                grille.CloseRegion();

                grille.OpenRegion(9);
                AjouterCaseACocher(grille, 0, "Cacher le solde N-1", m_cacher_n_1, valeur => m_cacher_n_1 = valeur, () => m_cacher_n_1);
                grille.CloseRegion();

                grille.OpenComponent<MudItem>(10);
                grille.AddComponentParameter(11, "sm", 2);
                grille.AddComponentParameter(12, "Class", "my-auto");
                grille.AddComponentParameter(13, "style", "align-content: center;");
                grille.AddAttribute(14, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudButton>(0);
                    item.AddComponentParameter(1, "Class", "btn-theme");
                    // Charger runs the full load with the current dates, type and options.
                    item.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => RecupEcritureComptable()));
                    item.AddAttribute(3, "ChildContent", (RenderFragment)(bouton =>
                    {
                        bouton.OpenComponent<MudIcon>(0);
                        bouton.AddComponentParameter(1, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 9h-4V3H9v6H5l7 7 7-7zm-8 2V5h2v6h1.17L12 13.17 9.83 11H11zm-6 7h14v2H5z\"/>");
                        bouton.CloseComponent();
                        bouton.AddMarkupContent(2, "Charger");
                    }));
                    item.AddComponentReferenceCapture(4, composant => mc_bouton = (MudButton)composant);
                    item.CloseComponent();
                }));
                grille.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();

            // Tableau de la balance
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "id", "gridContainer");
            builder.AddAttribute(36, "style", "display: flex; flex-direction: column;");
            builder.OpenComponent<SfGrid<BalanceComptable>>(37);
            builder.AddComponentParameter(38, "ID", "grid");
            // The grid binds to the filtered list, which the resume toggle and each load replace.
            builder.AddComponentParameter(39, "DataSource", (IEnumerable<BalanceComptable>)m_filtered_Ecritures_Comptables);
            builder.AddComponentParameter(40, "Width", "100%");
            builder.AddComponentParameter(41, "Height", "100%");
            builder.AddComponentParameter(42, "RowHeight", 20d);
            builder.AddComponentParameter(43, "AllowSelection", true);
            builder.AddComponentParameter(44, "AllowSorting", true);
            builder.AddComponentParameter(45, "AllowFiltering", true);
            builder.AddComponentParameter(46, "EnableHover", false);
            builder.AddComponentParameter(47, "GridLines", Syncfusion.Blazor.Grids.GridLine.Default);
            builder.AddAttribute(48, "ChildContent", (RenderFragment)(grille =>
            {
                grille.OpenComponent<GridKeySettings>(0);
                grille.AddComponentParameter(1, "MoveDownCell", "ArrowDown");
                grille.CloseComponent();

                grille.OpenComponent<GridFilterSettings>(2);
                grille.AddComponentParameter(3, "Type", Syncfusion.Blazor.Grids.FilterType.Excel);
                grille.CloseComponent();

                grille.OpenComponent<GridEditSettings>(4);
                grille.AddComponentParameter(5, "AllowEditing", false);
                grille.CloseComponent();

                grille.OpenComponent<GridEvents<BalanceComptable>>(6);
                // RowBound colours resume rows with the ligne-resume class.
                grille.AddComponentParameter(7, "RowDataBound", EventCallback.Factory.Create<RowDataBoundEventArgs<BalanceComptable>>(this, RowBound));
                grille.CloseComponent();

                grille.OpenComponent<GridSelectionSettings>(8);
                grille.AddComponentParameter(9, "Mode", Syncfusion.Blazor.Grids.SelectionMode.Row);
                grille.AddComponentParameter(10, "Type", Syncfusion.Blazor.Grids.SelectionType.Single);
                grille.CloseComponent();

                grille.OpenComponent<GridColumns>(11);
                grille.AddAttribute(12, "ChildContent", (RenderFragment)(colonnes =>
                {
                    colonnes.OpenComponent<GridColumn>(0);
                    colonnes.AddComponentParameter(1, "Field", "Poste");
                    colonnes.AddComponentParameter(2, "HeaderText", "Poste");
                    colonnes.AddComponentParameter(3, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddComponentParameter(4, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddComponentParameter(5, "Width", "auto");
                    // Account 0 marks totals, labels and separators, so the cell stays blank for
                    // them.
                    colonnes.AddAttribute(6, "Template", (RenderFragment<object>)(context => contenu =>
                    {
                        BalanceComptable balance = context as BalanceComptable;
                        if (balance.Poste == 0)
                            contenu.AddContent(0, "");
                        else
                            contenu.AddContent(1, balance.Poste);
                    }));
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(7);
                    colonnes.AddComponentParameter(8, "Field", "Intitule");
                    colonnes.AddComponentParameter(9, "HeaderText", "Intitulé");
                    colonnes.AddComponentParameter(10, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddComponentParameter(11, "Type", Syncfusion.Blazor.Grids.ColumnType.String);
                    colonnes.AddComponentParameter(12, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddComponentParameter(13, "Width", "auto");
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(14);
                    colonnes.AddComponentParameter(15, "Field", "Debit");
                    colonnes.AddComponentParameter(16, "HeaderText", "Débit");
                    colonnes.AddComponentParameter(17, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddComponentParameter(18, "Type", Syncfusion.Blazor.Grids.ColumnType.Decimal);
                    colonnes.AddComponentParameter(19, "Format", "C2");
                    colonnes.AddComponentParameter(20, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                    colonnes.AddComponentParameter(21, "Width", "auto");
                    colonnes.AddAttribute(22, "Template", ModeleMontant(x => x.Debit));
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(23);
                    colonnes.AddComponentParameter(24, "Field", "Credit");
                    colonnes.AddComponentParameter(25, "HeaderText", "Crédit");
                    colonnes.AddComponentParameter(26, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddComponentParameter(27, "Type", Syncfusion.Blazor.Grids.ColumnType.Decimal);
                    colonnes.AddComponentParameter(28, "Format", "C2");
                    colonnes.AddComponentParameter(29, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                    colonnes.AddComponentParameter(30, "Width", "auto");
                    colonnes.AddAttribute(31, "Template", ModeleMontant(x => x.Credit));
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(32);
                    colonnes.AddComponentParameter(33, "Field", "Solde_debit");
                    colonnes.AddComponentParameter(34, "HeaderText", "Solde Débit");
                    colonnes.AddComponentParameter(35, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddComponentParameter(36, "Type", Syncfusion.Blazor.Grids.ColumnType.Decimal);
                    colonnes.AddComponentParameter(37, "Format", "C2");
                    colonnes.AddComponentParameter(38, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                    colonnes.AddComponentParameter(39, "Width", "auto");
                    colonnes.AddAttribute(40, "Template", ModeleMontant(x => x.Solde_debit));
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(41);
                    colonnes.AddComponentParameter(42, "Field", "Solde_debit_n_1");
                    colonnes.AddComponentParameter(43, "HeaderText", "Solde Db n-1");
                    colonnes.AddComponentParameter(44, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddComponentParameter(45, "Type", Syncfusion.Blazor.Grids.ColumnType.Decimal);
                    colonnes.AddComponentParameter(46, "Format", "C2");
                    colonnes.AddComponentParameter(47, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                    colonnes.AddComponentParameter(48, "Width", "auto");
                    // Visibility follows the N-1 checkbox on each render, independent of whether
                    // the last load fetched prior-year values.
                    colonnes.AddComponentParameter(49, "Visible", !m_cacher_n_1);
                    colonnes.AddAttribute(50, "Template", ModeleMontant(x => x.Solde_debit_n_1));
                    colonnes.CloseComponent();
                }));
                grille.CloseComponent();
            }));
            // The grid reference is stored in m_ecritures_comptables_dataGrid once the grid is
            // rendered.
            builder.AddComponentReferenceCapture(49, composant => m_ecritures_comptables_dataGrid = (SfGrid<BalanceComptable>)composant);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();

            // Indicateur de chargement
            if (m_isLoading)
            {
                // The overlay covers the whole page while m_isLoading is true, blocking clicks
                // during loads and while the exercice dialog is open.
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "style", "position: fixed; top: 0; left: 0; width: 100%; height: 100%; background-color: rgba(0, 0, 0, 0.5); display: flex; justify-content: center; align-items: center; z-index: 1000;");
                builder.OpenComponent<MudProgressCircular>(52);
                builder.AddComponentParameter(53, "Color", MudBlazor.Color.Secondary);
                builder.AddComponentParameter(54, "Indeterminate", true);
                builder.CloseComponent();
                builder.CloseElement();
            }

            // Defines the ligne-resume class used by RowBound, with the same configured colour the
            // PDF and Excel exports use for resume rows.
            builder.OpenElement(55, "style");
            builder.AddMarkupContent(56, "\r\n        .ligne-resume {\r\n            background-color: ");
            builder.AddContent(57, Constantes.Couleur_ligne_resume_balance);
            builder.AddMarkupContent(58, ";\r\n        }\r\n    ");
            builder.CloseElement();
        }
    }
}
