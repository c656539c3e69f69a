/*
 * Drives a ledger page. The user picks an accounting exercise in a dialog, then narrows entries by
 * date range, view (general, suppliers or clients), account and lettrage state. The entries are
 * loaded with one SQL query and can be exported as CSV, Excel or PDF. Loading runs
 * OnInitializedAsync, then ChargerPage, then ChargerExercice. The date pickers and an Enter key
 * chain then lead to RecupEcritureComptable, which fills m_Ecritures_Comptables and the display
 * list m_Ecritures_formatees. Each export reads m_Ecritures_Comptables, maps it to EcritureData,
 * builds the file, then calls EnvoyerMail. m_titre serves as both report heading and file name,
 * and m_cancellationToken ties the running query to FermerPage.
 */
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Components.Dialog.Compta;
using BraleZo.Siteweb.Components.Dialog.Divers;
using BraleZo.Siteweb.Classe.Divers;

using BraleZo.Siteweb.Services;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Helper;

using MudBlazor;

using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Grids;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using Dapper;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Authorization;
using Blazored.LocalStorage;
using Syncfusion.Blazor.Popups;
using Syncfusion.Blazor.Inputs;
using System.Globalization;

using Microsoft.Data.SqlClient;
using iTextSharp.text.pdf;
using iTextSharp.text;

namespace BraleZo.Siteweb.Components.Pages.Compta.Edition
{

    [Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE,EMPLOYE_AUX_ECRITURES")]
    [Route("/grandlivre")]
    public partial class PageGrandLivre : ComponentBase
    {
        #region Paramètres injectées

        #region Services Singleton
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

        #endregion

        #region Services Scoped

        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; }
        [Inject] private IDataService DataService { get; set; }
        [Inject] private IThemeService ThemeService { get; set; }
        [Inject] private AuthService AuthService { get; set; }
        [Inject] private UtilisateurService UtilisateurService { get; set; }
        [Inject] private ParametresService ParametresService { get; set; }
        [Inject] private IUtilService UtilService { get; set; }

        #endregion

        #region Services Transient

        [Inject] private IDialogService DialogService { get; set; }
        [Inject] private ILocalStorageService LocalStorage { get; set; }
        [Inject] private HttpClient HttpClient { get; set; }
        [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject] private SfDialogService DialogSfService { get; set; }

        #endregion

        #endregion

        #region Variables privées

        /// <summary>
        /// Rows as returned by the last query, after the optional supplier merge. Both export paths
        /// read this list, not the formatted one. ChargerExercice resets it to an empty list, so an
        /// export right after choosing an exercise shows the "no entries" snackbar instead of
        /// failing.
        /// </summary>
        private List<EcritureComptable> m_Ecritures_Comptables;
        /// <summary>
        /// Display list derived from m_Ecritures_Comptables. It is either the same instance, a copy
        /// with a title row before each account, or the journal-sorted copy built by
        /// PresentationJournaux.
        /// </summary>
        private List<EcritureComptable> m_Ecritures_formatees;
        /// <summary>
        /// Report heading. RecupEcritureComptable rewrites it on every query, and it is also the
        /// start of every export file name and the first line of the PDF heading.
        /// </summary>
        private string m_titre = "Grand livre";
        private DateTime m_Date_Debut = DateTime.Today;
        private DateTime m_Date_Fin = DateTime.Today;

        /// <summary>
        /// Exercise filter for the query. A value of 0 selects rows whose ec_exo_cpt is null, which
        /// ChargerExercice uses for an exercise with no closing date. Any other value is compared
        /// with ec_exo_cpt.
        /// </summary>
        private int m_exo_id;
        /// <summary>
        /// Exercise returned by the dialog. Its start day and month decide whether a single-account
        /// extract keeps or drops its lower date bound.
        /// </summary>
        private ExerciceComptable selectedExercice;
        /// <summary>
        /// A value of 0 means every account of the chosen view. Any other value restricts the query
        /// to one ec_poste, or to one ec_client in the Clients view.
        /// </summary>
        private int m_poste;
        /// <summary>
        /// When set, only rows with a blank ec_lettrage are kept. The whole-ledger variants treat
        /// null, empty, one space and two spaces as blank. The single-account variants test only
        /// null, empty and two spaces.
        /// </summary>
        private bool m_let;

        /// <summary>
        /// View name tested by RecupEcritureComptable. "Fournisseurs", "Générale" (or empty) and
        /// "Clients" each build a different filter. ChangeVue sets it.
        /// </summary>
        private string m_selection = "Générale";
        /// <summary>
        /// Label set by ChargerExercice: "Exercice courant" for an open exercise, otherwise the
        /// closing date.
        /// </summary>
        private string m_lib_exercice = "";

        private bool m_afficher_resume = true;

        /// <summary>
        /// When set in the Générale view, every row from 40100000 up to 40199999 is renamed after
        /// the query to account 40100000 "Fournisseurs", so all suppliers appear as a single
        /// account.
        /// </summary>
        private bool m_centrFourn;
        private const int m_nbr_lignes_par_page = 100;

        /// <summary>
        /// Background colour of the totals row that closes each account table in the grouped PDF
        /// layout.
        /// </summary>
        private BaseColor m_coul_resume = BaseColor.LightGray;

        private bool m_cacher_colonnes = true;

        /// <summary>
        /// m_journaux is set by PresentationJournaux, and m_presentation chooses the grouped
        /// layout. RecupEcritureComptable inserts title rows only while m_journaux is false and
        /// m_presentation is true, while the PDF switches to the grouped layout whenever
        /// m_presentation is true.
        /// </summary>
        private bool m_journaux = false;
        private bool m_presentation = false;

        /// <summary>
        /// Account range for the Générale view when m_poste is 0. Both values are treated as
        /// prefixes and right-padded with zeros to eight digits. The range is applied only when
        /// m_fin_poste is above 0.
        /// </summary>
        private int m_deb_poste = 0;
        private int m_fin_poste = 0;

        private bool m_stateHasChanged;

        bool m_showCloseIcon;
        /// <summary>
        /// Component references filled in by rendering. ChargerExercice sets their Min and Max, and
        /// the Enter key handlers move focus from one to the next.
        /// </summary>
        private SfDatePicker<DateTime> dt_debut;
        private SfDatePicker<DateTime> dt_fin;
        private MudSelect<string> mc_type;
        private MudButton mc_bouton;
        private MudTextField<int> mc_debposte;
        private MudTextField<int> mc_finposte;

        private MudDataGrid<EcritureComptable>? m_ecritures_comptables_dataGrid = null;

        SfGrid<EcritureComptable> _ecritures_comptables_dataGrid;

        /// <summary>
        /// Token source for the query in flight. A new one is created by each
        /// RecupEcritureComptable call, and FermerPage cancels and disposes it.
        /// </summary>
        private CancellationTokenSource? m_cancellationToken;

        private bool m_isloading;

        /// <summary>
        /// Every write re-renders the page, so a loading indicator follows the flag: it is set to
        /// true before an await and cleared in a finally block.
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
        /// ChargerPage is async void and is not awaited, so initialization completes and the page
        /// renders while the exercise dialog is still open. ChargerPage reports its own errors, so
        /// the catch here sees only errors from the base call and the subscription.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();

                // Subscribed here and removed in FermerPage, so navigating away cancels any
                // running query.
                NavigationManager.LocationChanged += OnLocationChanged;

                ChargerPage();
            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", e.ToString());
            }
        }

        /// <summary>
        /// Sizes the grid container once, after the first render, when the page elements exist.
        /// Later renders return early; RecupEcritureComptable resizes again after each query.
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
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
        }

        /// <summary>
        /// Navigating away runs the same teardown as Dispose. FermerPage removes this handler
        /// synchronously before anything else.
        /// </summary>
        private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        {
            try
            {
                FermerPage();
            }
            catch (Exception error)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", error.ToString());
            }
        }

        /// <summary>
        /// Can run after OnLocationChanged has already torn the page down. Removing an unsubscribed
        /// handler does nothing and the token source is then null, so the second pass changes
        /// nothing.
        /// </summary>
        public async void Dispose()
        {
            try
            {
                FermerPage();
            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
        }

        /// <summary>
        /// Teardown shared by Dispose and OnLocationChanged. It detaches the navigation handler,
        /// signals cancellation on the token passed to DataService.QueryAsync, then releases the
        /// source.
        /// </summary>
        private async void FermerPage()
        {
            // Appelé lors de la fermeture de la page
            try
            {
                // Se départir de l'événement        
                NavigationManager.LocationChanged -= OnLocationChanged;

                // Annuler toute requête en cours avant d'autoriser la fermeture de la fenetre
                if (m_cancellationToken != null)
                {
                    try
                    {
                        // Cancel is requested only if it has not happened already, for example
                        // when the CancelAfter timeout has fired.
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
                        // Si le CancellationTokenSource a déjà été disposé, ce n'est pas un problème
                    }
                    // Disposing the source and setting the field to null makes any later
                    // FermerPage call skip this block.
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }

            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", e.ToString());
            }
        }

        /// <summary>
        /// Wraps ChargerExercice in the loading flag. The finally block clears the flag however the
        /// dialog ends.
        /// </summary>
        private async void ChargerPage()
        {
            m_isLoading = true;
            try
            {
                await ChargerExercice();
            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
            finally
            {
                m_isLoading = false;
            }
        }

        /// <summary>
        /// Calls the page's JavaScript function adjustGridContainerHeight, then re-renders. It runs
        /// after the first render and after every query, including failed ones, from
        /// RecupEcritureComptable's finally block.
        /// </summary>
        private async Task ResizeGrid()
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("adjustGridContainerHeight");
                StateHasChanged();
            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
        }

        /// <summary>
        /// Only stores the view name read by RecupEcritureComptable. Nothing is reloaded until the
        /// next query runs.
        /// </summary>
        private async void ChangeVue(string selection)
        {
            try
            {
                m_selection = selection;
                StateHasChanged();

                StateHasChanged();
            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
        }

        /// <summary>
        /// Opens a modal exercise picker that cannot be dismissed by backdrop click, Escape or a
        /// close button. A chosen exercise sets the date range, the picker limits and m_exo_id. A
        /// null choice only shows a message and keeps the previous values.
        /// </summary>
        private async Task ChargerExercice()
        {
            try
            {
                var dialogue = DialogService.Show<DialogExerciceComptable>("Selection d'exercice comptable",
                new MudBlazor.DialogOptions()
                {
                    BackdropClick = false,
                    CloseButton = false,
                    CloseOnEscapeKey = false,
                    MaxWidth = MaxWidth.ExtraExtraLarge,
                    FullWidth = true
                });

                var result = await dialogue.Result;
                if (result != null)
                {
                    #region exercice comptable choisi pour gestion écriture

                    // The cast expects the dialog to return an ExerciceComptable or null. Any
                    // other type throws InvalidCastException, which the catch reports.
                    selectedExercice = (ExerciceComptable)result.Data;

                    if (selectedExercice != null)
                    {
                        // The whole exercise becomes the default range. For example, an exercise
                        // from 01/01 to 31/12 preloads those two dates into the pickers.
                        m_Date_Debut = selectedExercice.Ec_debut;
                        m_Date_Fin = selectedExercice.Ec_fin;
                        m_exo_id = selectedExercice.Ec_id;

                        // Neither picker can go before the exercise start. The upper limit depends
                        // on whether the exercise is closed.
                        dt_debut.Min = dt_fin.Min = selectedExercice.Ec_debut;

                        // No closing date means the open exercise, whose rows carry a null
                        // ec_exo_cpt. So m_exo_id becomes 0 and the pickers get no upper limit.
                        if (selectedExercice.Ec_cloture == null)
                        {
                            m_exo_id = 0;
                            m_lib_exercice = "Exercice courant";
                            dt_debut.Max = dt_fin.Max = DateTime.MaxValue;
                        }
                        else
                        {
                            // A closed exercise caps both pickers at its end date and keeps its id
                            // for the ec_exo_cpt filter.
                            dt_debut.Max = dt_fin.Max = selectedExercice.Ec_fin;
                            m_lib_exercice = "Exercice cloturé au " + selectedExercice.Ec_fin.ToShortDateString();
                        }

                        // Drops rows loaded for any previous exercise.
                        m_Ecritures_Comptables = new List<EcritureComptable>();
                    }
                    else
                    {
                        await DialogService.ShowMessageBox("Problème récupération exercice comptable", "Vous devez sélectionner un exercice comptable.", "Ok"
                                ,
                                options: new MudBlazor.DialogOptions() { BackdropClick = false, CloseButton = true }
                                );
                    }

                    #endregion
                }

                StateHasChanged();
                // Focus lands on the start picker. This begins the Enter chain: start date, end
                // date, view select, then the query.
                await dt_debut.FocusAsync();

            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
        }

        /// <summary>
        /// Re-sorts the loaded rows for a journal view. LINQ OrderBy is stable and each call
        /// re-sorts the whole list, so the last key becomes the main key: rows are grouped by
        /// Ec_journal, then Ec_date_ecr, then Ec_ag, then Ec_poste. For example, two rows of one
        /// journal on the same date stay in Ec_ag order.
        /// </summary>
        private async Task PresentationJournaux()
        {
            try
            {
                // If no exercise has been chosen yet, the source list is still null and OrderBy
                // throws; the catch reports it.
                m_Ecritures_formatees = m_Ecritures_Comptables.OrderBy(x => x.Ec_poste).OrderBy(x => x.Ec_ag).OrderBy(x => x.Ec_date_ecr).OrderBy(x => x.Ec_journal).ToList();

                m_journaux = true;
                // Replace is case-sensitive. A title from RecupEcritureComptable such as "Grand
                // Livre Fournisseurs du …" becomes "Journaux Fournisseurs du …". The initial
                // "Grand livre" and the "Extrait de Compte" titles stay unchanged.
                m_titre = m_titre.Replace("Grand Livre", "Journaux");

                // Clearing m_presentation keeps the PDF in the flat layout. Together with
                // m_journaux being true, it also stops later queries from inserting title rows.
                m_presentation = false;

                StateHasChanged();

            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
        }

        /// <summary>
        /// Re-renders only when a tab is given. The start date itself is stored by
        /// OnDebDateChanged.
        /// </summary>
        private async Task OnStartDateChanged(Tab_EcrituresComptables tab, DateTime? newStartDate)
        {
            try
            {
                if (tab != null)
                {
                    StateHasChanged();
                }

            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
        }

        /// <summary>
        /// A null date makes .Value throw InvalidOperationException, which the catch turns into an
        /// error dialog. .Date drops any time part so the bounds stay whole days.
        /// </summary>
        private async Task OnEndDateChanged(DateTime? newEndDate)
        {
            try
            {
                m_Date_Fin = newEndDate.Value.Date;
                StateHasChanged();
            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
        }

        /// <summary>
        /// Same handling as OnEndDateChanged, but it stores the start bound.
        /// </summary>
        private async Task OnDebDateChanged(DateTime? newEndDate)
        {
            try
            {
                m_Date_Debut = newEndDate.Value.Date;
                StateHasChanged();
            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
        }

        /// <summary>
        /// Builds a WHERE clause from the view, m_poste, m_let, the dates and the account range,
        /// and rewrites m_titre along the way. It wraps the clause in a SELECT over
        /// ecriture_comptable, or over ecriture_client for clients, and runs it with a timeout. It
        /// then fills m_Ecritures_Comptables and m_Ecritures_formatees. A null result leaves both
        /// lists unchanged.
        /// </summary>
        private async Task RecupEcritureComptable()
        {
            m_isLoading = true;
            List<EcritureComptable> liste_ecritures = new List<EcritureComptable>();

            try
            {
                string filtre_type = "";
                string filtre_requete = "";
                // Suppliers are the 401 accounts. The range from 40100000 inclusive to 40200000
                // exclusive covers every eight-digit 401xxxxx number.
                if (m_selection == "Fournisseurs")
                {
                    if (m_poste == 0)
                    {
                        // Whole supplier ledger over the chosen dates. Unlike the single-account
                        // filters, it has no ec_lt condition.
                        filtre_requete = "ec_poste>=40100000 and ec_poste<40200000  and ec_date_ecr>=@DateDebut and ec_date_ecr<@DateFin";
                        m_titre = "Grand Livre Fournisseurs du " + m_Date_Debut.ToShortDateString() + " au " + m_Date_Fin.ToShortDateString();
                        if (m_let)
                        {
                            // In this non-reconciled variant the lower date bound is dropped.
                            // Every row up to the end date with a blank lettrage is returned for
                            // the 401xxxxx range, except rows whose ec_lt is 'A'. The title still
                            // shows the chosen start date.
                            filtre_requete = "ec_poste>=40100000 and ec_poste<40200000  and ec_date_ecr<@DateFin and  (ec_lt<>'A' or ec_lt is null ) " + " and  (ec_lettrage is null or ec_lettrage='' or ec_lettrage=' ' or ec_lettrage='  ') ";
                            m_titre = "Grand Livre Fournisseurs non lettré du " + m_Date_Debut.ToShortDateString() + " au " + m_Date_Fin.ToShortDateString();
                        }
                    }
                    else
                    {
                        // Every single-account variant leaves out rows whose ec_lt is "A".
                        filtre_requete = "ec_poste= " + m_poste.ToString() + " and ec_date_ecr>=@DateDebut and ec_date_ecr<@DateFin and (ec_lt<>'A' or ec_lt is null ) ";

                        // When the chosen start has the same day and month as the exercise start,
                        // the lower bound is dropped and everything up to the end date is read.
                        // Only day and month are compared. With an exercise starting 01/04/2023, a
                        // start of 01/04/2023 drops the bound and 02/04/2023 keeps it.
                        if (m_Date_Debut.Day == selectedExercice.Ec_debut.Day)
                        {
                            if (m_Date_Debut.Month == selectedExercice.Ec_debut.Month)
                            {
                                filtre_requete = "ec_poste= " + m_poste.ToString() + " and ec_date_ecr<@DateFin and (ec_lt<>'A' or ec_lt is null ) ";
                            }
                        }

                        // The unlettered variant replaces the filter built above and then applies
                        // the same start-date rule to it.
                        if (m_let)
                        {
                            filtre_requete = "ec_poste= " + m_poste.ToString() + " and (ec_lettrage is null or ec_lettrage='' or ec_lettrage='  ')  and ec_date_ecr>=@DateDebut and ec_date_ecr<@DateFin and (ec_lt<>'A' or ec_lt is null ) ";
                            if (m_Date_Debut.Day == selectedExercice.Ec_debut.Day)
                            {
                                if (m_Date_Debut.Month == selectedExercice.Ec_debut.Month)
                                {
                                    filtre_requete = "ec_poste= " + m_poste.ToString() + " and (ec_lettrage is null or ec_lettrage='' or ec_lettrage='  ')   and ec_date_ecr<@DateFin and (ec_lt<>'A' or ec_lt is null ) ";
                                }
                            }
                        }

                        m_titre = "Extrait de Compte Fournisseur du " + m_Date_Debut.ToShortDateString() + " au " + m_Date_Fin.ToShortDateString();
                    }
                }
                else if (m_selection == "Générale" || m_selection == "")
                {
                    if (m_poste == 0)
                    {
                        // General ledger over the chosen dates, for every account and every ec_lt
                        // value. The unlettered variant has the same shape as the supplier one,
                        // without the 401 range.
                        filtre_requete = " ec_date_ecr>=@DateDebut and ec_date_ecr<@DateFin";
                        m_titre = "Grand Livre Général du " + m_Date_Debut.ToShortDateString() + " au " + m_Date_Fin.ToShortDateString();
                        if (m_let)
                        {
                            filtre_requete =
                            " ec_date_ecr<@DateFin and  (ec_lt<>'A' or ec_lt is null ) " + " and  (ec_lettrage is null or ec_lettrage='' or ec_lettrage=' ' or ec_lettrage='  ') ";
                            m_titre = "Grand Livre Général non lettré du " + m_Date_Debut.ToShortDateString() + " au " + m_Date_Fin.ToShortDateString();
                        }

                        // Worked example: m_deb_poste 401 and m_fin_poste 408 give deb_poste
                        // 40100000, fin_poste 409 padded to 40900000, and fin_poste2 40800000. The
                        // filter becomes ec_poste>=40100000 and ec_poste<40900000, so every
                        // 408xxxxx account is included, while the title shows 40800000.
                        if (m_fin_poste > 0)
                        {
                            string deb_poste = m_deb_poste.ToString();
                            while (deb_poste.Length < 8)
                            {
                                deb_poste += "0";
                            }

                            string fin_poste = (m_fin_poste + 1).ToString();
                            // The padding target grows by one when adding 1 adds a digit.
                            // m_fin_poste 99 gives "100" with a target length of 9, so 100000000,
                            // which is still the first value past 99999999. m_fin_poste 6 gives
                            // "7", padded to 70000000.
                            int longueur_fin = 8 + fin_poste.Length - m_fin_poste.ToString().Length;
                            while (fin_poste.Length < longueur_fin)
                            {
                                fin_poste += "0";
                            }


                            // Upper prefix padded without the +1. It is used only in the title.
                            string fin_poste2 = m_fin_poste.ToString();
                            while (fin_poste2.Length < 8)
                            {
                                fin_poste2 += "0";
                            }

                            // Appended after the date and lettrage conditions, so the range
                            // applies to the unlettered variant as well.
                            filtre_requete += " and ec_poste>=" + deb_poste.ToString() + " and ec_poste<" + fin_poste.ToString();

                            m_titre = m_titre + " ( postes " + deb_poste + " à " + fin_poste2 + " )";
                        }
                    }
                    else
                    {
                        // Single-account extract in the general view. It follows the same
                        // start-date and lettrage rules as the supplier extract.
                        filtre_requete = "ec_poste= " + m_poste.ToString() + " and  ec_date_ecr>=@DateDebut and ec_date_ecr<@DateFin and (ec_lt<>'A' or ec_lt is null ) ";
                        if (m_Date_Debut.Day == selectedExercice.Ec_debut.Day)
                        {
                            if (m_Date_Debut.Month == selectedExercice.Ec_debut.Month)
                            {
                                filtre_requete = "ec_poste= " + m_poste.ToString() + " and ec_date_ecr<@DateFin and (ec_lt<>'A' or ec_lt is null ) ";
                            }
                        }

                        if (m_let)
                        {
                            filtre_requete = "ec_poste= " + m_poste.ToString() + " and (ec_lettrage is null or ec_lettrage='' or ec_lettrage='  ')  and ec_date_ecr>=@DateDebut and ec_date_ecr<@DateFin and (ec_lt<>'A' or ec_lt is null ) ";
                            if (m_Date_Debut.Day == selectedExercice.Ec_debut.Day)
                            {
                                if (m_Date_Debut.Month == selectedExercice.Ec_debut.Month)
                                {
                                    filtre_requete = "ec_poste= " + m_poste.ToString() + " and (ec_lettrage is null or ec_lettrage='' or ec_lettrage='  ')   and ec_date_ecr<@DateFin and (ec_lt<>'A' or ec_lt is null ) ";
                                }
                            }
                        }

                        m_titre = "Extrait de Compte du " + m_Date_Debut.ToShortDateString() + " au " + m_Date_Fin.ToShortDateString();
                    }

                    if (filtre_type.Trim() != "")
                    {
                        if (filtre_requete.Trim() != "")
                        {
                            filtre_requete = filtre_requete + " and (" + filtre_type + ")";
                        }
                        else
                        {
                            filtre_requete = filtre_type;
                        }
                    }
                }
                else if (m_selection == "Clients")
                {
                    // In the Clients view m_poste holds a client id. The whole-ledger variants
                    // carry no client condition at all.
                    if (m_poste == 0)
                    {
                        filtre_requete = " ec_date_ecr>=@DateDebut and ec_date_ecr<@DateFin";
                        m_titre = "Grand Livre Clients du " + m_Date_Debut.ToShortDateString() + " au " + m_Date_Fin.ToShortDateString();
                        if (m_let)
                        {
                            filtre_requete =
                             "  ec_date_ecr<@DateFin and  (ec_lt<>'A' or ec_lt is null ) " + " and  (ec_lettrage is null or ec_lettrage='' or ec_lettrage=' ' or ec_lettrage='  ') ";

                            m_titre = "Grand Livre Client non lettré du " + m_Date_Debut.ToShortDateString() + " au " + m_Date_Fin.ToShortDateString();
                        }

                    }
                    else
                    {
                        // A single client is matched on ec_client, with the same start-date and
                        // lettrage rules as the account extracts.
                        filtre_requete = " ec_client= " + m_poste.ToString() + " and ec_date_ecr>=@DateDebut and ec_date_ecr<@DateFin and (ec_lt<>'A' or ec_lt is null ) ";

                        if (m_Date_Debut.Day == selectedExercice.Ec_debut.Day)
                        {
                            if (m_Date_Debut.Month == selectedExercice.Ec_debut.Month)
                            {
                                filtre_requete = " ec_client= " + m_poste.ToString() + "  and ec_date_ecr<@DateFin and (ec_lt<>'A' or ec_lt is null ) ";
                            }
                        }

                        if (m_let)
                        {
                            filtre_requete = "ec_client= " + m_poste.ToString() + " and (ec_lettrage is null or ec_lettrage='' or ec_lettrage='  ')  and ec_date_ecr>=@DateDebut and ec_date_ecr<@DateFin and (ec_lt<>'A' or ec_lt is null ) ";
                            if (m_Date_Debut.Day == selectedExercice.Ec_debut.Day)
                            {
                                if (m_Date_Debut.Month == selectedExercice.Ec_debut.Month)
                                {
                                    filtre_requete = "ec_client= " + m_poste.ToString() + " and (ec_lettrage is null or ec_lettrage='' or ec_lettrage='  ')   and ec_date_ecr<@DateFin and (ec_lt<>'A' or ec_lt is null ) ";
                                }
                            }
                        }
                        m_titre = "Extrait de Compte Client du " + m_Date_Debut.ToShortDateString() + " au " + m_Date_Fin.ToShortDateString();
                    }

                }

                // The base query joins plan_comptable to fetch pc_intitule, the account name.
                // Because the join is inner, rows whose ec_poste has no plan_comptable entry are
                // not returned. The exercise condition comes first, which is why filtre_requete is
                // appended with "and".
                string requete = "SELECT ec_id,ec_poste,ec_date_ecr,ec_journal,ec_code_ana,ec_libelle,ec_ref,ec_montant,ec_deb_cred,ec_lettrage" +
                "\r\n                ,ec_date_let,ec_util,ec_date_util,ec_exo_cpt,ec_lt,ec_ag,ec_date_valid,ec_date_piece,ec_num_ecr,ec_export,ec_origine,ec_export_serveur" +
                "\r\n                ,pc_intitule" +
                "\r\n                          FROM ecriture_comptable join plan_comptable on pc_poste=ec_poste" +
                "\r\n                          WHERE ";

                // Open exercise (m_exo_id 0): its rows are those with no exercise id.
                if (m_exo_id == 0)
                {
                    requete += "ec_exo_cpt is null  ";
                }
                else
                {
                    requete += "ec_exo_cpt=" + m_exo_id.ToString();

                }
                requete += " and " + filtre_requete;

                // Sorting by account, then date, then id keeps each account's rows together. The
                // title-row loop below and the grouped PDF rely on that.
                requete += "  ORDER BY ec_poste,ec_date_ecr,ec_id ASC";

                // The Clients view replaces the query built above and reads ecriture_client,
                // reusing the same filter. ec_client is aliased as ec_poste and surname plus first
                // name as pc_intitule, so the rest of the page groups by client as it groups by
                // account. Columns with no client equivalent come back as null.
                if (m_selection == "Clients")
                {
                    requete = "SELECT ec_id,ec_client as ec_poste,ec_date_ecr,ec_journal,ec_code_ana,ec_libelle,ec_ref,ec_montant,ec_deb_cred,ec_lettrage" +
                  "\r\n                ,ec_date_let,ec_util,ec_date_util,ec_exo_cpt,ec_lt,ec_ag,ec_date_valid,null as ec_date_piece,null as ec_num_ecr,ec_export,ec_origine,null as ec_export_serveur" +
                  "\r\n                ,pers_nom+' '+pers_prenom as pc_intitule" +
                  "\r\n                          FROM ecriture_client join client_credit on cc_id=ec_client join personne on cc_pers=pers_id" +
                  "\r\n                          WHERE ";
                    if (m_exo_id == 0)
                    {
                        requete += "ec_exo_cpt is null ";
                    }
                    else
                    {
                        requete += "ec_exo_cpt=" + m_exo_id.ToString();
                    }
                    requete += " and " + filtre_requete;
                    requete += "   ORDER BY ec_client ,ec_date_ecr,ec_id ASC";
                }

                // Each query gets its own source, with a timeout of Constantes.m_timeOut_requete
                // seconds. FermerPage can also cancel it.
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                // @DateFin is the day after m_Date_Fin so that "ec_date_ecr<@DateFin" keeps the
                // whole last day. With an end date of 31/12, rows up to 31/12 23:59:59 pass and
                // 01/01 is excluded.
                var resultInfo = await DataService.QueryAsync<EcritureComptable>(requete, m_cancellationToken.Token, new { DateDebut = m_Date_Debut, DateFin = m_Date_Fin.AddDays(1) });

                if (resultInfo != null)
                {
                    liste_ecritures = resultInfo.ToList();

                    // For example, a row on 40112345 becomes 40100000 "Fournisseurs". Rows were
                    // sorted by their original account before renaming, so inside the merged
                    // account they are ordered by supplier, then date, not by date alone.
                    if (m_selection == "Générale" && m_centrFourn)
                    {
                        foreach (EcritureComptable ecr in liste_ecritures.Where(x => x.Ec_poste >= 40100000 && x.Ec_poste < 40200000))
                        {
                            ecr.Ec_poste = 40100000;
                            ecr.Pc_intitule = "Fournisseurs";
                        }
                    }

                    this.m_Ecritures_Comptables = liste_ecritures;

                    // For each change of Ec_poste, a title row holding only the account name is
                    // added, then every row of that account. cpt starts at 0 and the sort keeps
                    // each account in one run, so each account gets one title. Rows 40100000,
                    // 40100000, 51200000 give: title, two rows, title, one row.
                    if (m_journaux == false && m_presentation == true)
                    {
                        m_Ecritures_formatees = new List<EcritureComptable>();
                        int cpt = 0;
                        foreach (var item in m_Ecritures_Comptables)
                        {
                            if (cpt != item.Ec_poste)
                            {
                                // The inner joins on ec_poste, or on ec_client for clients, return
                                // no row with a null key, so .Value has a value here.
                                cpt = item.Ec_poste.Value;
                                // Ecriture de titre
                                EcritureComptable ecr_titre = new EcritureComptable
                                {
                                    Ec_libelle = item.Pc_intitule,
                                };

                                m_Ecritures_formatees.Add(ecr_titre);

                                decimal solde_debit = 0;
                                decimal total_debit = 0;
                                decimal total_credit = 0;
                                foreach (EcritureComptable ec in m_Ecritures_Comptables.Where(x => x.Ec_poste == cpt))
                                {
                                    if (ec.Ec_deb_cred == "D")
                                    {
                                        solde_debit += ec.Ec_montant;
                                        total_debit += ec.Ec_montant;
                                    }
                                    else
                                    {
                                        solde_debit -= ec.Ec_montant;
                                        total_credit += ec.Ec_montant;
                                    }

                                    m_Ecritures_formatees.Add(ec);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Shares the same list instance, so the grid shows the raw rows.
                        m_Ecritures_formatees = m_Ecritures_Comptables;
                    }

                }
            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
            finally
            {
                // Runs whether the query succeeded or failed, so the grid height is recomputed and
                // the loading flag is cleared.
                await ResizeGrid();

                m_isLoading = false;

            }
        }

        /// <summary>
        /// Exports the loaded rows, not the formatted ones, as CSV when csv is true or as Excel
        /// otherwise, then offers to mail the bytes. An empty or null list stops the export with a
        /// warning snackbar and produces no file.
        /// </summary>
        private async Task ExportVersCSVExcel(bool csv)
        {
            try
            {
                List<EcritureData> liste_export = null;

                string nom_fichier = "";

                if (m_Ecritures_Comptables == null || m_Ecritures_Comptables.Count <= 0)
                {
                    Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                // Any ec_deb_cred other than "D", null included, counts as credit. The amount uses
                // the default decimal ToString of the current culture, without digit grouping, and
                // the other side stays empty.
                liste_export = m_Ecritures_Comptables.Select(e => new EcritureData
                {
                    Intitule = e.Pc_intitule,
                    Poste = e.Ec_poste,
                    Date = e.Ec_date_ecr,
                    JO = e.Ec_journal,
                    Libelle = e.Ec_libelle,
                    Reference = e.Ec_ref,
                    Debit = e.Ec_deb_cred == "D" ? e.Ec_montant.ToString() : "",
                    Credit = e.Ec_deb_cred != "D" ? e.Ec_montant.ToString() : "",
                    Lettrage = e.Ec_lettrage,

                }).ToList();

                // Keys are EcritureData property names. Entete is the header text and Largeur the
                // column width.
                var colonnes = new Dictionary<string, ColonneExcel>

                {
                    ["Poste"] = new ColonneExcel { Entete = "Poste", Largeur = 20 },
                    ["Intitule"] = new ColonneExcel { Entete = "Intitulé", Largeur = 30 },
                    ["Date"] = new ColonneExcel { Entete = "Date", Largeur = 20 },
                    ["JO"] = new ColonneExcel { Entete = "JO.", Largeur = 20 },
                    ["Libelle"] = new ColonneExcel { Entete = "Libellé", Largeur = 50 },
                    ["Reference"] = new ColonneExcel { Entete = "Référence", Largeur = 20 },
                    ["Debit"] = new ColonneExcel { Entete = "Débit", Largeur = 30 },
                    ["Credit"] = new ColonneExcel { Entete = "Crédit", Largeur = 30 },
                    ["Lettrage"] = new ColonneExcel { Entete = "Lettrage", Largeur = 10 },
                };


                // The file name is the report title followed by the current company's short name,
                // then the extension chosen below.
                Societe societe = Societe.Societe_en_cours;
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

                if (csv)
                {
                    var content = await CSVService.ExportToCsvAsync(liste_export, nom_fichier, colonnes);

                    // A null result ends the export without an error and without offering the
                    // mail.
                    if (content == null) return; // Return si la methode a echoué

                    // Conversion de la liste de données pojo en csv                
                    var files = new List<(byte[] content, string fileName, string contentType)>
                    {   
                        (           
                        System.Text.Encoding.UTF8.GetBytes(content), 
                        nom_fichier, 
                        "text/csv"),
                    };
                    // The CSV text was turned into UTF-8 bytes (Encoding.UTF8.GetBytes adds no
                    // byte order mark) and is sent with the text/csv type.
                    await EnvoyerMail(files);
                }
                else
                {

                    var content = await ExcelService.ExportToExcelAsync(liste_export, nom_fichier, colonnes);
                    if (content == null) return;

                    var files = new List<(byte[] content, string fileName, string contentType)>
                {
                    (
                        content,
                        nom_fichier,
                        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
                )};

                    await EnvoyerMail(files);

                }



            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
        }

        /// <summary>
        /// Unlike the CSV path, amounts are formatted with "N" in the current culture, so 1234.5
        /// becomes "1 234,50" under fr-FR. The grouped PDF layout later parses these strings back
        /// with the same culture to total them. The file name is built before the empty check.
        /// </summary>
        private async Task ExportVersPDF()
        {
            try
            {
                List<EcritureData> liste_export = null;

                string nom_fichier = "";
                Societe societe = Societe.Societe_en_cours;
                if (societe != null)
                {
                    nom_fichier = m_titre + " " + societe.Soc_Nom_Courant;
                }
                else
                {
                    nom_fichier = m_titre;
                }
                nom_fichier += ".pdf";

                if (m_Ecritures_Comptables == null || m_Ecritures_Comptables.Count <= 0)
                {
                    Snackbar.Add("Impression annulée car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                liste_export = m_Ecritures_Comptables.Select(e => new EcritureData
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
                }
                ).ToList();

                bool afficher_resume = false;

                // GenerateTableau_Grandlivre_PDFAsync already downloads the PDF. The returned
                // bytes are used only for the mail, and null means the generation failed and
                // reported its error.
                var content = await GenerateTableau_Grandlivre_PDFAsync(nom_fichier, donnees: liste_export, afficher_solde: afficher_resume);
                if (content == null) return;


                var files = new List<(byte[] content, string fileName, string contentType)>
                {
                    (
                        content,
                        nom_fichier,
                        "application/pdf"
)
};

                await EnvoyerMail(files);
            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
        }

        /// <summary>
        /// Builds an A4 portrait PDF in memory. It has a centred heading with m_titre and the
        /// company, an edition date, then either one flat nine-column table of all rows
        /// (m_presentation false) or, for each account, a heading and an eight-column table with a
        /// running balance and a grey totals row. The bytes are downloaded through PDFService and
        /// returned; any exception is reported and yields null.
        /// </summary>
        public async Task<byte[]> GenerateTableau_Grandlivre_PDFAsync(string nom_fichier, List<EcritureData> donnees, bool afficher_solde = false)
        {
            try
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // Création du document PDF en format A4 (en mode portrait)
                    Document document = new Document(PageSize.A4, 10f, 10f, 20f, 20f);
                    // The writer streams into memoryStream. document.Close below must run before
                    // ToArray, otherwise the end of the PDF is not written to the stream.
                    PdfWriter writer = PdfWriter.GetInstance(document, memoryStream);

                    // PdfEventHelper receives the writer's page events for the whole document.
                    PdfEventHelper eventHelper = new PdfEventHelper();
                    writer.PageEvent = eventHelper;


                    document.Open();

                    // Ajout d'un titre
                    Phrase phResume = new Phrase();
                    string titre = m_titre;

                    phResume.Add(new Chunk(titre, PDFService.m_font_bold));
                    phResume.Add(new Chunk(Environment.NewLine));

                    Societe societe = Societe.Societe_en_cours;
                    if (societe != null)
                    {
                        phResume.Add(new Chunk(societe.Soc_Nom_Courant + " ( " + societe.Soc_raison_sociale + " ) ", PDFService.m_font_bold));
                    }


                    // Two-column header table whose single cell spans both columns, so the heading
                    // is centred across the full width between the margins.
                    PdfPTable tableHeader = new PdfPTable(2);
                    tableHeader.SpacingAfter = 10f;
                    tableHeader.TotalWidth = document.PageSize.Width - document.LeftMargin - document.RightMargin;
                    tableHeader.SetWidths(new float[] { 80, 20 });
                    PdfPCell cell = new PdfPCell(phResume);
                    cell.Border = 0;
                    cell.HorizontalAlignment = Element.ALIGN_CENTER;
                    cell.Colspan = 2;
                    tableHeader.AddCell(cell);

                    document.Add(tableHeader);

                    // Ajout de la date d'édition
                    string date = "Edité le " + DateTime.Today.ToShortDateString();

                    Paragraph titleTable = new Paragraph(date, PDFService.m_font_normal);
                    titleTable.Alignment = Element.ALIGN_RIGHT;

                    document.Add(titleTable);


                    // Flat layout: one header row followed by one row per entry, all in a single
                    // table.
                    if (m_presentation == false)
                    {
                        // Création présence des données dans un tableau pour l'imprimer dans le document PDF
                        var columnMappings = new Dictionary<string, string>
                        {
                            ["Poste"] = "Poste",
                            ["Intitule"] = "Intitulé",
                            ["Date"] = "Date",
                            ["JO"] = "JO.",
                            ["Libelle"] = "Libellé",
                            ["Reference"] = "Référence",
                            ["Debit"] = "Débit",
                            ["Credit"] = "Crédit",
                            ["Lettrage"] = "Let.",
                        };

                        PdfPTable tableExport = new PdfPTable(columnMappings.Count)
                        {
                            WidthPercentage = 100,
                            SpacingBefore = 5f,
                            SpacingAfter = 5f
                        };

                        // Nine relative widths, one per mapping in the dictionary's insertion
                        // order: Poste 1, Intitulé 4, Date 1, JO 0.4, Libellé 4, Référence 1.5,
                        // Débit 1, Crédit 1, Let 0.4.
                        float[] fltTablewidths = new float[] { 1, 4, 1, 0.4f, 4, 1.5f, 1f, 1, 0.4f };  //set the width for contents
                        tableExport.SetWidths(fltTablewidths);

                        for (int i = 0; i < columnMappings.Count; i++)
                        {
                            var item = columnMappings.ElementAt(i);
                            PdfPCell headerCell = new PdfPCell(new Phrase(item.Value, PDFService.m_font_normal));
                            headerCell.HorizontalAlignment = Element.ALIGN_CENTER;
                            tableExport.AddCell(headerCell);
                        }

                        // Remplissage du tableau avec les données
                        foreach (EcritureData data in donnees)
                        {

                            // Parcourir les clés du dictionnaire
                            foreach (var item in columnMappings)
                            {
                                // Each cell reads the EcritureData property named by the key
                                // through reflection. A missing property or a null value gives an
                                // empty cell.
                                string valeur = data.GetType().GetProperty(item.Key)?.GetValue(data)?.ToString() ?? "";

                                switch (item.Key)
                                {
                                    // The date is turned into text, parsed back under the current
                                    // culture, then written as dd/MM/yyyy. A value that is empty
                                    // or cannot be parsed leaves the cell blank.
                                    case "Date":
                                        {
                                            var dateProperty = data.GetType().GetProperty(item.Key);
                                            var dateValue = dateProperty?.GetValue(data)?.ToString();
                                            if (DateTime.TryParse(dateValue, out var dateLue))
                                            {
                                                valeur = dateLue.ToString("dd/MM/yyyy");
                                            }
                                            else
                                            {
                                                valeur = "";
                                            }
                                            break;

                                        }

                                    // Debit and Credit already hold "N"-formatted text from
                                    // ExportVersPDF and pass through unchanged.
                                    case "SOLDE":
                                    case "Debit":
                                    case "Credit":
                                        break;
                                }

                                // Every cell is centred except Libellé, which is left-aligned.
                                int alignement = Element.ALIGN_CENTER;

                                if (item.Key == "Libelle")
                                {
                                    alignement = Element.ALIGN_LEFT;

                                }

                                tableExport.AddCell(new PdfPCell(new Phrase(valeur, PDFService.m_font_normal))
                                {
                                    HorizontalAlignment = alignement
                                }
                                );
                            }

                        }

                        // Ajout du tableau de présence à document
                        document.Add(tableExport);

                    }
                    else
                    {
                        // The grouped layout relies on each account's rows being next to each
                        // other, as produced by the query's sort. cpt starts at 0, so the first
                        // row always opens a group.
                        int cpt = 0;
                        foreach (var item in donnees)
                        {
                            if (cpt != item.Poste)
                            {
                                // Ecriture de titre
                                cpt = item.Poste.Value;
                                // Heading paragraph such as "40100000 : Fournisseurs" printed
                                // before the account's table.
                                string titre_poste = cpt.ToString() + " : " + item.Intitule;
                                Paragraph titleTable1 = new Paragraph(titre_poste, PDFService.m_font_bold);
                                titleTable1.Alignment = Element.ALIGN_LEFT;

                                document.Add(titleTable1);

                                // Création présence des données dans un tableau pour l'imprimer dans le document PDF
                                var columnMappings = new Dictionary<string, string>
                        {
                            ["Date"] = "Date",
                            ["JO"] = "JO",
                            ["Libelle"] = "Libellé",
                            ["Reference"] = "Référence",
                            ["Lettrage"] = "Let",

                            ["Debit"] = "Débit",
                            ["Credit"] = "Crédit",

                            ["Solde Db"] = "Solde Db",
                        };

                                // Eight columns. "Solde Db" is not an EcritureData property, so
                                // reflection yields an empty string and the switch below fills in
                                // the running balance.
                                PdfPTable tableExport = new PdfPTable(columnMappings.Count)
                                {
                                    WidthPercentage = 100,
                                    SpacingBefore = 5f,
                                    SpacingAfter = 5f
                                };
                                // Relative widths for Date, JO, Libellé, Référence, Let, Débit,
                                // Crédit and Solde Db, in that order.
                                float[] fltTablewidths = new float[] { 0.8f, 0.3f, 3.8f, 1.2f, 0.35f, 1f, 1f, 1f };  //set the width for contents
                                tableExport.SetWidths(fltTablewidths);

                                for (int i = 0; i < columnMappings.Count; i++)
                                {
                                    var item2 = columnMappings.ElementAt(i);
                                    PdfPCell headerCell = new PdfPCell(new Phrase(item2.Value, PDFService.m_font_normal));
                                    headerCell.HorizontalAlignment = Element.ALIGN_CENTER;
                                    tableExport.AddCell(headerCell);
                                }

                                decimal solde_debit = 0;
                                decimal total_debit = 0;
                                decimal total_credit = 0;
                                // The account's rows are picked from the whole list for each
                                // group. The running balance adds debits and subtracts credits in
                                // row order: debit 100, credit 30, debit 10 show balances of
                                // 100,00, 70,00 and 80,00.
                                foreach (EcritureData ec in donnees.Where(x => x.Poste == cpt))
                                {
                                    // Convert.ToDecimal parses with the current culture, the same
                                    // one that formatted the strings, so group separators are read
                                    // back. An empty string means no amount on that side.
                                    if (ec.Debit.Length > 0)
                                    {
                                        total_debit += Convert.ToDecimal(ec.Debit);
                                        solde_debit += Convert.ToDecimal(ec.Debit);
                                    }

                                    if (ec.Credit.Length > 0)
                                    {
                                        total_credit += Convert.ToDecimal(ec.Credit);
                                        solde_debit -= Convert.ToDecimal(ec.Credit);
                                    }

                                    // Remplissage du tableau avec les données
                                    // Parcourir les clés du dictionnaire
                                    foreach (var item2 in columnMappings)
                                    {
                                        string valeur = ec.GetType().GetProperty(item2.Key)?.GetValue(ec)?.ToString() ?? "";

                                        int alignement = Element.ALIGN_CENTER;

                                        switch (item2.Key)
                                        {
                                            case "Date":
                                                {
                                                    var dateProperty = ec.GetType().GetProperty(item2.Key);
                                                    var dateValue = dateProperty?.GetValue(ec)?.ToString();
                                                    if (DateTime.TryParse(dateValue, out var dateLue))
                                                    {
                                                        valeur = dateLue.ToString("dd/MM/yyyy");
                                                    }
                                                    else
                                                    {
                                                        valeur = "";
                                                    }
                                                    break;

                                                }

                                            case "Debit":
                                            case "Credit":
                                                alignement = Element.ALIGN_RIGHT;
                                                break;

                                            // The cell shows the balance after this row, formatted
                                            // with "N".
                                            case "Solde Db":
                                                {
                                                    alignement = Element.ALIGN_RIGHT;
                                                    valeur = solde_debit.ToString("N", CultureInfo.CurrentCulture);
                                                    break;
                                                }
                                        }

                                        if (item2.Key == "Libelle")
                                        {
                                            alignement = Element.ALIGN_LEFT;

                                        }

                                        tableExport.AddCell(new PdfPCell(new Phrase(valeur, PDFService.m_font_normal))
                                        {
                                            HorizontalAlignment = alignement
                                        }
                                        );
                                    }

                                }

                                // The totals row fills all eight cells in grey: blanks under Date
                                // and JO, the closing balance under Libellé, blanks under
                                // Référence and Let, the debit and credit totals, and a blank
                                // under Solde Db.
                                tableExport.AddCell(new PdfPCell(new Phrase("", PDFService.m_font_normal))
                                { BackgroundColor = m_coul_resume }
                                );

                                tableExport.AddCell(new PdfPCell(new Phrase("", PDFService.m_font_normal))
                                { BackgroundColor = m_coul_resume }
                                );

                                // A positive balance is printed as a debit ("Db"). Zero or a
                                // negative balance is printed as its absolute value with "Cr", so
                                // -50 gives "50,00 Cr" and 0 gives "0,00 Cr".
                                string sTotal_debit = "Solde au " + m_Date_Fin.ToShortDateString() + " : ";
                                if (solde_debit > 0)
                                {
                                    sTotal_debit += solde_debit.ToString("N", CultureInfo.CurrentCulture) + " Db";
                                }
                                else
                                {
                                    sTotal_debit += (solde_debit * (-1)).ToString("N", CultureInfo.CurrentCulture) + " Cr";
                                }

                                tableExport.AddCell(new PdfPCell(new Phrase(sTotal_debit, PDFService.m_font_bold))
                                { BackgroundColor = m_coul_resume }
                                );

                                tableExport.AddCell(new PdfPCell(new Phrase("", PDFService.m_font_bold))
                                { BackgroundColor = m_coul_resume }
                                );

                                tableExport.AddCell(new PdfPCell(new Phrase("", PDFService.m_font_bold))
                                { BackgroundColor = m_coul_resume }
                                );

                                // A zero total prints as an empty cell rather than 0,00.
                                tableExport.AddCell(new PdfPCell(new Phrase(total_debit == 0 ? "" : total_debit.ToString("N", CultureInfo.CurrentCulture), PDFService.m_font_bold))
                                { BackgroundColor = m_coul_resume, HorizontalAlignment = Element.ALIGN_RIGHT }
                                );

                                tableExport.AddCell(new PdfPCell(new Phrase(total_credit == 0 ? "" : total_credit.ToString("N", CultureInfo.CurrentCulture), PDFService.m_font_bold))
                                { BackgroundColor = m_coul_resume, HorizontalAlignment = Element.ALIGN_RIGHT }
                                );

                                tableExport.AddCell(new PdfPCell(new Phrase("", PDFService.m_font_bold))
                                { BackgroundColor = m_coul_resume }
                                );

                                // Ajout du tableau de présence à document
                                document.Add(tableExport);
                            }
                        }
                    }

                    // Closing the document writes the rest of the PDF into memoryStream, which
                    // ToArray then copies.
                    document.Close();

                    byte[] bytes_fichier_pdf = memoryStream.ToArray();
                    // The download call is awaited before the bytes are returned, so the caller's
                    // mail step starts only after it completes.
                    await PDFService.m_fileDownloadService.TelechargerFichierPDF(nom_fichier, bytes_fichier_pdf);

                    return bytes_fichier_pdf;
                }
            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Offers to mail the exported files. Nothing is sent when the company settings turn the
        /// prompt off or the user answers NON. With no recipients passed in, which is the case for
        /// every call in this page, a dialog collects addresses. Cancelling it, or returning none,
        /// ends with an informational snackbar. The subject and HTML body are the same whatever the
        /// file format.
        /// </summary>
        private async Task EnvoyerMail(List<(byte[] content, string fileName, string contentType)> fichiers, List<string> liste_destinataires = null)
        {
            try
            {
                // Vérifie s'il y a un mail à envoyer
                if (ParametresService.m_Parametres != null && ParametresService.m_Parametres.m_comptabilite_demander_envoi_par_mail == false)
                {
                    // When the settings are not loaded (null), the question is still asked. Only
                    // an explicit false skips it.
                    return;
                }

                bool reponse = await UtilService.PoserQuestionBinaire("ENVOYER UN MAIL", "Souhaitez-vous envoyer le fichier exporté par mail ?", "OUI", "NON");
                if (reponse == false)
                {
                    return;
                }

                // Si aucun destinaires trouvés dans le paramétrage du compta_parametre_entreprise
                if (liste_destinataires == null || liste_destinataires.Count <= 0)
                {
                    // Poser la question pr récuperer le mail de notification
                    DialogParameters parameters = new DialogParameters { { "Description", "Renseigner l'adresse mail du/des destinataires:" } };
                    var dialog = DialogService.Show<DialogRecupMail>("Envoi de l'email", parameters);
                    var result = await dialog.Result;

                    // The dialog data must be a List<string> of addresses. The cast fails for any
                    // other type, and the outer catch reports it.
                    if (!result.Canceled)
                    {
                        liste_destinataires = (List<string>)result.Data;

                        if (liste_destinataires == null || liste_destinataires.Count <= 0)
                        {
                            Snackbar.Add("Envoi de l'email annulé car aucun destinataire n'a été récupéré.", Severity.Info);
                            Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                            return;
                        }
                    }
                    else
                    {
                        Snackbar.Add("Envoi de l'email annulé par l'utilisateur.", Severity.Info);
                        Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                        return;
                    }
                }

                // Send errors are caught here so that StateHasChanged still runs afterwards.
                try
                {
                    string titre = "Fichier CSV des écritures comptable";
                    string body =
                    @"
                                        <html>
                                        <body>
                                            <p>Madame, Monsieur,</p>
                                            <br />
                                            <p>Veuillez trouver en pièce(s) jointe(s) le(s) fichier(s) d'écritures comptables.</p>
                                            <p>Merci.</p>
                                        </body>
                                        </html>";

                    // Passes the addresses, subject, HTML body and the file tuples (bytes, name,
                    // MIME type) to EmailService.
                    await EmailService.EnvoyerEmailInBackground(liste_destinataires, titre, body, fichiers);
                }
                catch (Exception e)
                {
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
                }
                StateHasChanged();
            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
        }

        /// <summary>
        /// When a picker gains focus, calls the page's JavaScript function selectElement with that
        /// picker's id.
        /// </summary>
        private async void DateTimeFocusHandler(Syncfusion.Blazor.Calendars.FocusEventArgs args, string id)
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("selectElement", id);
            }
            catch (Exception e)
            {
                // Gérer l'exception
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }

        }

        /// <summary>
        /// Enter in the start picker calls FocusOutAsync on it, then moves focus to the end picker.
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
            catch (Exception e)
            {
                // Gérer l'exception
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
        }

        /// <summary>
        /// Enter in the end picker calls FocusOutAsync on it, then moves focus to the view select.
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
            catch (Exception e)
            {
                // Gérer l'exception
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
        }

        /// <summary>
        /// Enter on the view select runs the query. This is the last step of the keyboard chain
        /// that ChargerExercice starts by focusing the start picker.
        /// </summary>
        private async void KeyPressed_Type(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    await RecupEcritureComptable();
                }
            }
            catch (Exception e)
            {
                // Gérer l'exception
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
        }

        #endregion
    }
}
