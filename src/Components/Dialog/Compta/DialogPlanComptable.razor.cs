/*
 * Code-behind of a dialog that lists the chart of accounts (plan_comptable) for the accounting
 * exercise held in protected session storage, lets the user filter, search, rename, activate or
 * deactivate accounts, and returns the chosen account to the caller. On initialization ChargerPage
 * reads the exercise, then RecupPlanCompta runs the SQL query, marks each row's active state and
 * calls Filtre, which builds m_filteredPlanComptable from m_planComptable and the two toggle
 * flags. Row clicks set m_selectedPlanComptable, and Valider closes the dialog with a tuple of the
 * selection, both lists and the exercise. Every query replaces m_cancellationToken with a source
 * that times out after Constantes.m_timeOut_requete seconds, and FermerPage cancels and disposes
 * whichever source is stored last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Blazored.LocalStorage;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Divers;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Dapper;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Layouts;
using Syncfusion.Blazor.Popups;

namespace BraleZo.Siteweb.Components.Dialog.Compta
{
    public partial class DialogPlanComptable
    {
        #region Paramètres et injections
        /// <summary>
        /// Services injected by the framework; several are not used in this part of the class, and
        /// the ones that are drive the data access, dialogs, session storage, snackbars and
        /// navigation events.
        /// </summary>
        [Inject]
        private CircuitStateService CircuitStateService{ get; set; }
        
        [Inject] 
        private IUpdateService UpdateService { get; set; } = null!;
    
        [Inject]
        private IMessageService MessageService { get; set; } = null!;
    
        [Inject]
        private PDFService PDFService { get; set; } = null!;
            
        [Inject]
        private ODSService ODSService { get; set; } = null!;
    
        [Inject]
        private CSVService CSVService { get; set; } = null!;
    
        [Inject]
        private ExcelService ExcelService { get; set; } = null!;
    
        [Inject]
        private IEmailService EmailService { get; set; } = null!;
    
        [Inject]
        private IFileDownloadService FileDownloadService { get; set; } = null!;
    
        [Inject]
        private IJSRuntime JSRuntime { get; set; } = null!;
        
        [Inject] 
        private ProtectedSessionStorage ProtectedSessionStore { get; set; }
    
        [Inject]
        private ISnackbar Snackbar { get; set; }
    
        [Inject]
        private NavigationManager NavigationManager { get; set; }
        
        [Inject]
        private IHttpContextAccessor HttpContextAccessor { get; set; } 
        
        [Inject] 
        private IDataService DataService { get; set; }
    
        [Inject]
        private IThemeService ThemeService { get; set; }
    
        [Inject] 
        private AuthService AuthService { get; set; }
        
        [Inject]
        private UtilisateurService UtilisateurService { get; set; } = null!;
        
        [Inject]
        private ParametresService ParametresService { get; set; } = null!;
        
        [Inject]
        private IUtilService UtilService { get; set; } = null!;
        
        [Inject]
        private IDialogService DialogService { get; set; }
        
        [Inject]
        private ILocalStorageService LocalStorage { get; set; }
    
        [Inject]
        private HttpClient HttpClient { get; set; }
        
        [Inject]
        private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; } = null!;
        
        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;
        
        [Inject] 
        private SfDialogService DialogSfService { get; set; }

        /// <summary>
        /// Dialog instance cascaded by MudBlazor, used by Valider to close with a result and by
        /// Cancel to close without one.
        /// </summary>
        [CascadingParameter]
        private MudDialogInstance MudDialog { get; set; }
        #endregion
        
        #region Variable
        MudDataGrid<PlanComptable> m_dataGrid;
        /// <summary>
        /// Full list as returned by the last successful RecupPlanCompta; it keeps its previous
        /// value when a query returns no rows.
        /// </summary>
        private IEnumerable<PlanComptable> m_planComptable = new List<PlanComptable>();
        /// <summary>
        /// Lazy LINQ sequence built by Filtre over m_planComptable, so it is re-evaluated on each
        /// enumeration, for example by ToList in GestionClick.
        /// </summary>
        private IEnumerable<PlanComptable> m_filteredPlanComptable = new List<PlanComptable>();
        
        /// <summary>
        /// Row chosen by a click; null means nothing is selected, and Valider refuses to close in
        /// that case.
        /// </summary>
        private PlanComptable m_selectedPlanComptable;
        
        /// <summary>
        /// Timeout source for the latest query; each query method overwrites it, so FermerPage only
        /// cancels the source stored most recently.
        /// </summary>
        private CancellationTokenSource m_cancellationToken;
        
        private ExerciceComptable m_exerciceComptable;
        
        /// <summary>
        /// Parameter set by the parent component; nothing in this part of the class reads it.
        /// </summary>
        [Parameter]
        public bool m_afficheOption { get; set; }
        private bool m_readOnly;
        private bool _editTriggerRowClick;
        private bool m_isCellEditMode;

        private List<string> m_events = new();

        private bool m_afficheFournisseur=false; // false = affiche tous les comptes, true = affiche que les comptes fournisseurs
        /// <summary>
        /// When true, Filtre also keeps accounts whose pc_actif is "N"; when false only null or "O"
        /// accounts are shown.
        /// </summary>
        private bool m_compteActif=false;
        
        /// <summary>
        /// Filled with every loaded row once ChargerPage finishes its load.
        /// </summary>
        private HashSet<PlanComptable> m_selectedItems = new HashSet<PlanComptable>();
        
        private string m_searchString;
        private string m_Erreur;
        
        /// <summary>
        /// Set only when the current user has a site id; otherwise it stays null.
        /// </summary>
        private short? m_util_id;
        
        private string m_tooltip_active_desactive;
        
        private const int m_nbr_lignes_par_page = 100;
        
        /// <summary>
        /// Index of the selected row inside the filtered list, -1 meaning no row has been located
        /// yet.
        /// </summary>
        private int m_currentLigneSelectionnee = -1;
        
        /// <summary>
        /// Account number passed in by the caller; a non-zero value is copied into m_searchString
        /// so the quick filter opens on matching postes, e.g. 401 shows postes such as 401000.
        /// </summary>
        [Parameter]
        public int m_valeur { get; set; }

        private bool m_isloading;
        /// <summary>
        /// Every assignment re-renders the component, so setting it at the start and in the finally
        /// of a load shows and hides the loading indicator.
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
        #endregion
        /// <summary>
        /// Runs as async void and is not awaited by OnInitializedAsync, so initialization returns
        /// before the load ends and every failure here is handled by this method's own catch.
        /// </summary>
        private async void ChargerPage()
        {
            m_isLoading = true;

            try
            {
                m_currentLigneSelectionnee = -1;
                // Re-renders whenever the theme service raises its change event.
                ThemeService.OnChange += StateHasChanged;
                var exerciceComptableResult = await ProtectedSessionStore.GetAsync<ExerciceComptable>("ExerciceComptable");
                if (UtilisateurService.utilisateur.util_site_id.HasValue)
                {
                    m_util_id = UtilisateurService.utilisateur.util_site_id;
                }
                // When the session has no exercise, m_exerciceComptable stays null and the next
                // line throws, which the catch reports in an error dialog.
                if (exerciceComptableResult.Success && exerciceComptableResult.Value != null)
                {
                    m_exerciceComptable = exerciceComptableResult.Value;
                }
                // The exercise end year, formatted as four digits, selects the year whose
                // accounting entries decide each row's m_contient_ecritures flag.
                await RecupPlanCompta(m_exerciceComptable.Ec_fin.ToString("yyyy"));
                m_selectedItems = new HashSet<PlanComptable>(m_planComptable);
                // Applied again after the load because RecupPlanCompta only sets the search string
                // when rows came back.
                if (m_valeur != 0)
                {
                    m_searchString = m_valeur.ToString();
                    StateHasChanged();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false);
            }
            finally
            {
                m_isLoading = false;
            }
        }
        
        #region Initalisation des pages
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                // Closing or leaving the page triggers FermerPage through OnLocationChanged;
                // FermerPage removes this handler again.
                NavigationManager.LocationChanged += OnLocationChanged;
    
                // Fire-and-forget call: exceptions from ChargerPage never reach the catch below.
                ChargerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService , "Erreur lors de l'initialisation de la page", ex.ToString(),false);
            }
        }
        
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                // No work is done after any render; the method only returns.
                if (!firstRender)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(),false);
            }
        }
        
        /// <summary>
        /// Any navigation while the dialog is open cancels pending queries and releases the timeout
        /// source.
        /// </summary>
        private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(),false);
            }
        }
        #endregion
        #region Dispose
        /// <summary>
        /// Shares the cleanup path with navigation and dialog closing, so FermerPage may run more
        /// than once; after the first run the null check leaves only the handler removal to repeat.
        /// </summary>
        public async void Dispose()
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(),false);
            }
        }
        private async void FermerPage()
        {
            try
            {
                NavigationManager.LocationChanged -= OnLocationChanged;
                if(m_cancellationToken != null)
                {
                    try
                    {
                        // Both checks read the same cancellation state; cancelling only when
                        // neither reports a request avoids a second Cancel on an already cancelled
                        // source.
                        if(m_cancellationToken.IsCancellationRequested == false)
                        {
                            if(m_cancellationToken.Token.IsCancellationRequested == false)
                            {
                                m_cancellationToken.Cancel();
                            }
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(),false);
            }
        }
        #endregion
        /// <summary>
        /// The caller receives a four-item tuple in this order: selected account, full list,
        /// filtered list and exercise, and must unpack it in the same order.
        /// </summary>
        private async void Valider()
        {
            try
            {
                if (m_selectedPlanComptable != null)
                {
                    MudDialog.Close(DialogResult.Ok((m_selectedPlanComptable, m_planComptable, m_filteredPlanComptable,m_exerciceComptable)));    
                }
                else
                {
                    // Without a selection an error dialog is shown and this dialog stays open.
                    await DialogService.ShowAsync<DialogErreur>("Erreur", new DialogParameters<DialogErreur>
                    {
                        {x => x.m_message, "VOUS DEVEZ SELECTIONNER UN PLAN COMPTABLE"},
                    }, new MudBlazor.DialogOptions()
                    {
                        BackdropClick = false,
                        CloseButton = true
                    });
                }
                // Runs on both branches, so the timeout source is released even when the dialog
                // remains open after the error.
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(),false);
            }
        }
        private async void Cancel()
        {
            try
            {
                FermerPage();
                MudDialog.Cancel();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(),false);
            }
        }

        /// <summary>
        /// Row predicate for the data grid's quick filter: an empty search keeps every row;
        /// otherwise a row passes if the poste number starts with the text, the title contains it,
        /// or pc_actif contains it, all ignoring case. Example: search "60" keeps poste 601000 by
        /// prefix, and a title containing "60" also passes.
        /// </summary>
        private Func<PlanComptable, bool> _quickFilter => x =>
        {
            try
            {
                if (string.IsNullOrWhiteSpace(m_searchString))
                    return true;

                if (x.Pc_poste.ToString().StartsWith(m_searchString, StringComparison.OrdinalIgnoreCase))
                    return true;

                if (x.Pc_intitule.Contains(m_searchString, StringComparison.OrdinalIgnoreCase))
                    return true;

                // The null-conditional test lets rows with a null pc_actif fall through to false
                // instead of throwing.
                if (x.Pc_actif?.Contains(m_searchString, StringComparison.OrdinalIgnoreCase) == true)
                    return true;

                return false;
            }
            catch (Exception ex)
            {
                // The error dialog is started without being awaited because the predicate must
                // return synchronously; the row is then hidden.
                ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(),false);
                return false;
            }
            
        };
        
        private async void OuvreDialog()
        {
            try
            {
                // The child dialog receives a callback that reloads the list for the current
                // exercise end year, so accounts it adds appear here without reopening;
                // m_est_plan_comptable true puts it in chart-of-accounts mode.
                await DialogService.ShowAsync<DialogAjoutPlanComptable_Journal>("Ajout d'un plan comptable", new DialogParameters
                    {
                        { "RefreshData", (Func<Task>)(() => RecupPlanCompta(m_exerciceComptable.Ec_fin.ToString("yyyy"))) },
                        { "m_est_plan_comptable", true } 
                    }, 
                    new MudBlazor.DialogOptions()
                    {
                        BackdropClick = false, 
                        CloseButton = true,
                        MaxWidth = MaxWidth.ExtraExtraLarge,
                        FullWidth = true
                    });
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(),false);
            }
        }
        
        private async Task OuvreDialogEx()
        {
            try
            {
                // Opens the exercise picker and waits until its reference is returned.
                IDialogReference dialog = await DialogService.ShowAsync<DialogExerciceComptable>("Changement d'exercice comptable", 
                new MudBlazor.DialogOptions()
                {
                    BackdropClick = false, 
                    CloseButton = true,
                    MaxWidth = MaxWidth.ExtraExtraLarge,
                    FullWidth = true
                });
                // A returned exercise replaces the stored one; a null return keeps the current
                // exercise.
                if (dialog.Result != null)
                {
                    var result = await dialog.GetReturnValueAsync<ExerciceComptable>();
    
                    if (result != null)
                    {
                        m_exerciceComptable = result;
                    }
    
                    // Only m_exerciceComptable and the render change here; RecupPlanCompta is not
                    // called, so the rows stay those of the previous load until another load runs.
                    StateHasChanged();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(),false);
            }
        }
        
        /// <summary>
        /// Loads the chart of accounts visible to the current user and marks which accounts have
        /// entries in the year annee_ecritures, then rebuilds the filtered list.
        /// </summary>
        private async Task RecupPlanCompta(string annee_ecritures)
        {
            try
            {
                try
                {
                    m_isLoading = true;
                    var rolesString = string.Empty;
                    // Each user right adds a poste range and the ranges are joined with OR; for
                    // rights 100–199 and 400–499 the clause is "WHERE (pc.pc_poste BETWEEN 100 AND
                    // 199) OR (pc.pc_poste BETWEEN 400 AND 499)". With no rights, no WHERE is
                    // added and every account is returned.
                    if (UtilisateurService.utilisateur.Droit != null && UtilisateurService.utilisateur.Droit.Any())
                    {
                        var whereText = UtilisateurService.utilisateur.Droit
                            .Select(d => $"(pc.pc_poste BETWEEN {d.duc_cpt_debut} AND {d.duc_cpt_fin})")
                            .ToList();
                        rolesString = "WHERE " + string.Join(" OR ", whereText);
                    }

                    // A new timeout source per query, so a long request is cancelled after the
                    // configured number of seconds.
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
        
                    // The CTE collects the distinct postes that have entries between @date1 and
                    // @date2; it stays open here so the exercise condition can be appended before
                    // it is closed.
                    var sql_commande_pc = @"
            WITH PlansComptablesWithEcritures AS (
                SELECT DISTINCT ec_poste
                FROM ecriture_comptable
                WHERE ec_date_ecr BETWEEN @date1 AND @date2
            ";
                    // An exercise starting in the current calendar year matches entries with no
                    // exercise number; any other exercise matches entries tagged with its start
                    // year.
                    if (m_exerciceComptable.Ec_debut.Year == DateTime.Today.Year)
                    {
                        sql_commande_pc += " and ec_exo_cpt is null";
                    }
                    else
                    {
                        sql_commande_pc += $" and ec_exo_cpt = {m_exerciceComptable.Ec_debut.Year}";
                    }
                    sql_commande_pc += ")";
                    
                    // The LEFT JOIN keeps every account and sets m_contient_ecritures to 1 when
                    // the poste appears in the CTE, 0 otherwise; rows are sorted by poste number.
                    sql_commande_pc = sql_commande_pc + $@"SELECT
                pc.pc_poste,
                pc.pc_intitule,
                pc.pc_actif,
                CASE
                    WHEN pce.ec_poste IS NOT NULL THEN CAST(1 AS bit)
                    ELSE CAST(0 AS bit)
                END AS m_contient_ecritures
            FROM plan_comptable pc
            LEFT JOIN PlansComptablesWithEcritures pce ON pc.pc_poste = pce.ec_poste
    {rolesString}
            ORDER BY pc.pc_poste
            ";

                    // Both bounds are built by appending text to the year and are sent as query
                    // parameters @date1 and @date2.
                    string dateDebutStr = annee_ecritures + "/01/01";
                    string dateFinStr = annee_ecritures + "/31/12";

                    var result = await DataService.QueryAsync<PlanComptable>(sql_commande_pc, m_cancellationToken.Token, new { date1 = dateDebutStr, date2 = dateFinStr });

                    if (result != null && result.Any())
                    {
                        m_planComptable = result;

                        foreach (var pc in m_planComptable)
                        {
                            // A null, empty or "O" pc_actif counts as active; any other value,
                            // such as "N", counts as inactive.
                            pc.EstActif = string.IsNullOrEmpty(pc.Pc_actif) || pc.Pc_actif == "O";
                        }
                        // Rebuilt after each successful load so the grid reflects the current
                        // toggle flags.
                        Filtre();
                        if (m_valeur != 0)
                        {
                            await InvokeAsync(async () =>
                            {
                                m_searchString = m_valeur.ToString();
                                StateHasChanged();
                            });
                        }
                    }
                    else
                    {
                        // An empty result leaves m_planComptable and the filtered list from the
                        // previous load in place.
                        m_Erreur = "Aucun plan comptable trouvé.";
                    }
                }
                catch (Exception ex)
                {
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(),false);
                }
            }
            finally
            {
                m_isLoading = false;
            }
        }

        /// <summary>
        /// Writes valeur into pc_actif for poste id inside a transaction; null means active and "N"
        /// inactive, matching how RecupPlanCompta derives EstActif.
        /// </summary>
        private async Task modifActif(string valeur, int id)
        {
            try
            {
                string sql_commande_update = "UPDATE plan_comptable SET pc_actif = @valeur WHERE pc_poste = @ID";
                
                try
                {
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                    
                    await DataService.BeginTransactionAsync();
                    await DataService.ExecuteAsync(sql_commande_update, m_cancellationToken.Token, new { valeur, ID = id }, DataService.m_currentTransaction);
                    DataService.CommitTransaction();
                }

                catch (Exception ex)
                {
                    // On failure the transaction is rolled back and an error dialog is shown; the
                    // exception is not rethrown, so ActiverCompte continues as if the update
                    // succeeded.
                    DataService.RollbackTransaction();
                    await ClassErreur.AfficheErreur(DialogService, "Erreur de l'update du plan comptable", ex.ToString(),false);
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(),false);
            }
        }
        
        /// <summary>
        /// Same transaction pattern as modifActif for pc_intitule, but any failure is rethrown
        /// after rollback so the caller decides what to show.
        /// </summary>
        private async Task ModifNom(string nom, int id)
        {
            try
            {
                string sql_commande_update = "UPDATE plan_comptable SET pc_intitule = @valeur WHERE pc_poste = @ID";
                try
                {
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                    await DataService.BeginTransactionAsync();
                    await DataService.ExecuteAsync(sql_commande_update, m_cancellationToken.Token, new { valeur = nom, ID = id }, DataService.m_currentTransaction);
                    DataService.CommitTransaction();
                }

                catch (Exception ex)
                {
                    DataService.RollbackTransaction();
                    throw;
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        
        /// <summary>
        /// Clicking the selected row again clears the selection; clicking another row selects it
        /// and records its index in the filtered list.
        /// </summary>
        private async Task GestionClick(DataGridRowClickEventArgs<PlanComptable> objet)
        {
            try
            {
                if (m_selectedPlanComptable != null && m_selectedPlanComptable.Equals(objet.Item))
                {
                    // The stored index keeps its previous value when the selection is cleared.
                    m_selectedPlanComptable = null;
                }
                else
                {
                    m_selectedPlanComptable = objet.Item;
                    m_currentLigneSelectionnee = m_filteredPlanComptable.ToList().IndexOf(m_selectedPlanComptable);
                }

                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(),false);
            }
        }

        /// <summary>
        /// Asks for confirmation, then updates the row's EstActif and pc_actif in the database;
        /// refusing the confirmation leaves both unchanged.
        /// </summary>
        private async Task ActiverCompte(PlanComptable objet, bool isChecked)
        {
            try
            {
                // This check runs before isChecked is read, so accounts with entries in the loaded
                // year refuse a toggle in either direction.
                if (objet.m_contient_ecritures)
                {
                    await DialogService.ShowMessageBox("Avertissement", "Ce compte contient des écritures, vous ne pouvez pas le désactiver", "OK");
                    return;
                }
                string message = isChecked ? "Êtes-vous sûr de vouloir activer ce compte ?" : "Êtes-vous sûr de vouloir désactiver ce compte ?";
                var dialog = await DialogService.ShowAsync<DialogConfirmation>("Confirmation", new DialogParameters<DialogConfirmation>
                    {
                        {x => x.m_message, message}
                    }, new MudBlazor.DialogOptions()
                    {
                        BackdropClick = false,
                        CloseButton = true
                    });
                var result = await dialog.Result;
                if (!result.Canceled)
                {
                    // The in-memory flag changes before the database call, so the grid shows the
                    // new state even if modifActif reports an error.
                    objet.EstActif = isChecked; // Mettre à jour EstActif
                    if (isChecked)
                    {
                        // Activation writes null rather than "O"; both count as active in
                        // RecupPlanCompta and Filtre.
                        await modifActif(null, objet.Pc_poste);
                    }
                    else
                    {
                        await modifActif("N", objet.Pc_poste);
                    }
                    StateHasChanged();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(),false);
            }
        }
        
        /// <summary>
        /// Row class function for the grid: returns the CSS class "selected" only for the row equal
        /// to m_selectedPlanComptable, and an empty class for every other row.
        /// </summary>
        private string GestionColonne(PlanComptable item, int rowNumber)
        {
            if (m_selectedPlanComptable == null || !m_selectedPlanComptable.Equals(item))
            {
                return string.Empty;
            }
            else
            {
                return "selected";
            }
        }
        
        /// <summary>
        /// Saves the title already edited in the row object; the success snackbar appears only when
        /// ModifNom returns without throwing.
        /// </summary>
        private async void ValiderChangementNom(PlanComptable item)
        {
            try
            {
                await ModifNom(item.Pc_intitule, item.Pc_poste);
                Snackbar.Add($"Le nom du poste {item.Pc_poste} a bien été modifié", Severity.Success);
                // The snackbar position is assigned on the shared snackbar configuration.
                Snackbar.Configuration.PositionClass = "mud-snackbar-location-bottom-end";
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la modification du nom", ex.ToString(),false);
            }
        }
        
        /// <summary>
        /// Handler for the supplier toggle; storing the flag before calling Filtre is what makes
        /// the new filter use it.
        /// </summary>
        private void AfficheFournisseur(bool newValue)
        {
            try
            {
                m_afficheFournisseur = newValue;
                Filtre();
            }
            catch (Exception ex)
            {
                ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(),false);
            }
        }
        
        /// <summary>
        /// Handler for the active toggle, following the same order as AfficheFournisseur.
        /// </summary>
        private void AfficheActif(bool newValue)
        {
            try
            {
                m_compteActif = newValue;
                Filtre();
            }
            catch (Exception ex)
            {
                ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(),false);
            }
        }
        
        /// <summary>
        /// Chooses one of four predicates from m_afficheFournisseur and m_compteActif. Supplier
        /// mode keeps only postes whose number starts with "401"; m_compteActif true also keeps
        /// pc_actif "N". Example: with both false, a poste 401000 with "N" is hidden, and setting
        /// m_compteActif to true shows it.
        /// </summary>
        private async void Filtre()
        {
            try
            {
                if (m_afficheFournisseur && m_compteActif)
                {
                    // Accounts whose pc_actif is the empty string or any value other than null,
                    // "O" or "N" are excluded in all four cases.
                    m_filteredPlanComptable = m_planComptable.Where(pc => pc.Pc_poste.ToString().StartsWith("401") && (pc.Pc_actif == null || pc.Pc_actif == "O" || pc.Pc_actif == "N"));
                }
                else if (m_afficheFournisseur == false && m_compteActif)
                {
                    m_filteredPlanComptable = m_planComptable.Where(pc => pc.Pc_actif == null || pc.Pc_actif == "O" || pc.Pc_actif == "N");
                }
                else if (m_afficheFournisseur && m_compteActif == false)
                {
                    m_filteredPlanComptable = m_planComptable.Where(pc => pc.Pc_poste.ToString().StartsWith("401") && (pc.Pc_actif == null || pc.Pc_actif == "O"));
                }
                else
                {
                    m_filteredPlanComptable = m_planComptable.Where(pc => pc.Pc_actif == null || pc.Pc_actif == "O");
                }
                
                // Re-renders so the grid picks up the new filtered sequence.
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors du filtrage", ex.ToString(),false);
            }
        }
    }
}
