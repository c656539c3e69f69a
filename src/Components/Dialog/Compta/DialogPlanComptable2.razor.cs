/*
 * Shows the chart of accounts in a Syncfusion grid inside a MudBlazor dialog, so the user can pick
 * one account or edit, add, delete and deactivate accounts. On load, RecupPlanCompta refreshes the
 * shared PlanComptable.liste_plan_comptable_static, and TrierListe narrows it into
 * m_liste_plansComptables_affiches by user rights, by the m_poste_filtre prefix and by active
 * state. Edits only flag rows (m_modification_en_cours, m_nouveau_pc); Enregistrer then writes the
 * flagged rows to plan_comptable in one transaction per row and reloads. Arrow and Enter keys
 * arrive from JavaScript through a DotNetObjectReference and move m_index_ligne_selection over the
 * grid's current view. FermerPage runs on cancel, navigation and dispose to cancel the pending
 * query and unregister the keys.
 */
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Divers;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Popups;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace BraleZo.Siteweb.Components.Dialog.Compta
{
    public partial class DialogPlanComptable2 : ComponentBase, IDisposable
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
        [Inject] private IDialogService DialogService { get; set; } = null!;
        [Inject] private Blazored.LocalStorage.ILocalStorageService LocalStorage { get; set; }
        [Inject] private HttpClient HttpClient { get; set; }
        [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject] private SfDialogService DialogSfService { get; set; } = null!;

        /// <summary>
        /// Set by the enclosing MudBlazor dialog; Valider closes it with the chosen account and
        /// Cancel dismisses it.
        /// </summary>
        [CascadingParameter] MudDialogInstance MudDialog { get; set; }
        /// <summary>
        /// Account prefix used by TrierListe; zero or a negative value disables the prefix filter.
        /// </summary>
        [Parameter] public int m_poste_filtre { get; set; }
        /// <summary>
        /// Initial search text, replayed through OnInput_Searchbar after loading and cleared by
        /// FermerPage.
        /// </summary>
        [Parameter] public string m_searchString { get; set; } = "";
        /// <summary>
        /// When true, Valider refuses to close without a selected account; when false, it can close
        /// with a null result.
        /// </summary>
        [Parameter] public bool m_forcer_selection { get; set; } = true;

        /// <summary>
        /// Rows bound to the grid, rebuilt by TrierListe from the shared static list. Rows added in
        /// AjouterLigne are the same objects as in the static list, so an edit to one shows in
        /// both.
        /// </summary>
        List<PlanComptable> m_liste_plansComptables_affiches = new List<PlanComptable>();
        /// <summary>
        /// True hides accounts whose Pc_actif is "N"; VoirTout sets it to false.
        /// </summary>
        private bool m_compteActif = true;

        // searchbar
        WhereFilter m_ColumnPredicate = new WhereFilter();
        List<WhereFilter> Predicate = new List<WhereFilter>();

        // Boutons
        private bool m_colonne_pc_actif_visible { get; set; }
        private bool m_modifier_champ_poste { get; set; }
        private bool m_mode_edition { get; set; }
        private bool m_modification_demandee { get; set; }

        /// <summary>
        /// Shared by every query in this component: each query replaces it with a fresh source and
        /// a timeout. FermerPage cancels whichever one is current.
        /// </summary>
        CancellationTokenSource m_cancellationToken = null;
        /// <summary>
        /// Filled by a double click or by the grid selection in Valider, and returned as the dialog
        /// result.
        /// </summary>
        private PlanComptable m_selectedPlanComptable;

        // Sélection de ligne
        private int m_index_ligne_selection = -1;
        private readonly object _lock = new object();
        /// <summary>
        /// Guarded by _lock so that only one arrow key press at a time moves the selection.
        /// </summary>
        private bool isSelecting;

        // Chargement
        private bool m_isloading;

        // Recherche
        private Query m_searchQuery { get; set; }
        /// <summary>
        /// Replaced on each keystroke in the search box; cancelling the old source stops the
        /// previous UpdateGridSelectionAsync while it waits.
        /// </summary>
        private CancellationTokenSource m_searchBar_CancellationTokenSource;

        // Controller Syncfusion
        private SfGrid<PlanComptable> m_grid { get; set; }
        private Syncfusion.Blazor.Inputs.SfTextBox m_search_textBox { get; set; }
        /// <summary>
        /// Lets the JavaScript key handlers call the JSInvokable methods at the end of this class;
        /// created in InitKeyboardEvents and disposed in DisableKeyboardEvents.
        /// </summary>
        DotNetObjectReference<DialogPlanComptable2> m_dotNetHelper;
        /// <summary>
        /// The setter calls StateHasChanged, so each change of the loading flag redraws the dialog
        /// at once.
        /// </summary>
        private bool m_isLoading
        {
            get => m_isloading;
            set { m_isloading = value; StateHasChanged(); }
        }

        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                // Paired with the removal in FermerPage, which runs before the dialog goes away.
                NavigationManager.LocationChanged += OnLocationChanged;
                // ChargerPage is async void, so initialization returns before the data is loaded;
                // the loading flag covers that gap.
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
                // Key registration and focus need the rendered grid and text box, so they run only
                // after the first render.
                if (!firstRender) return;

                await InitKeyboardEvents();
                // Waits half a second before focusing, to give the dialog time to be on screen.
                await Task.Delay(500);
                await m_search_textBox.FocusAsync();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
        {
            try
            {
                // Leaving the page tears down the query and key handlers just as Cancel does.
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }

        public async void Dispose()
        {
            try
            {
                // FermerPage can run more than once (Cancel, then navigation or dispose). The null
                // check on the token and the idempotent event removal make a second run harmless.
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async void FermerPage()
        {
            try
            {
                NavigationManager.LocationChanged -= OnLocationChanged;

                // Only the most recent token is cancelled, because each query overwrote the field
                // with its own source.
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
                    catch (ObjectDisposedException ex)
                    {

                    }

                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }

                m_searchString = "";
                // Releases the JavaScript key bindings so that they no longer call into this
                // component.
                await DisableKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }

        private async void ChargerPage()
        {
            m_isLoading = true;

            try
            {
                // The search is replayed only after the list is loaded, so that the filter and the
                // first-row selection apply to real rows.
                await RecupPlanCompta();

                if (!string.IsNullOrEmpty(m_searchString))
                {
                    // Builds the event the text box would raise, which gives an opened dialog the
                    // same filter as typed text.
                    OnInput_Searchbar(new Syncfusion.Blazor.Inputs.InputEventArgs() { Value = m_searchString });
                }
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

        private async Task Valider()
        {
            try
            {
                // A row selected in the grid takes precedence over one stored earlier by a double
                // click.
                List<PlanComptable> m_selectedRecords = await m_grid.GetSelectedRecordsAsync();

                if (m_selectedRecords != null && m_selectedRecords.Count > 0)
                {
                    m_selectedPlanComptable = m_selectedRecords[0];
                }

                // On refusal the error dialog opens and this dialog stays open with its state
                // unchanged.
                if (m_selectedPlanComptable == null && m_forcer_selection)
                {
                    var options = new MudBlazor.DialogOptions() { BackdropClick = false, CloseButton = true };
                    var parameters = new DialogParameters<DialogErreur>();
                    parameters.Add(x => x.m_message, $"VOUS DEVEZ SELECTIONNER UN PLAN COMPTABLE");
                    await DialogService.ShowAsync<DialogErreur>("Erreur", parameters, options);
                    return;
                }

                // With m_forcer_selection false and nothing selected, the result carries null.
                MudDialog.Close(DialogResult.Ok(m_selectedPlanComptable));
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async Task RecupPlanCompta()
        {
            try
            {
                m_isLoading = true;
                m_cancellationToken = new CancellationTokenSource();
                // The timeout is Constantes.m_timeOut_requete seconds; FermerPage can also cancel
                // it earlier.
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                // TrierListe right after reads PlanComptable.liste_plan_comptable_static, so the
                // fetch must complete first.
                await PlanComptable.RecupererPlanComptableStatic(false, DataService, DialogService, m_cancellationToken.Token);
                await TrierListe();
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

        private async Task modifActif(string valeur, int id)
        {
            try
            {
                // pc_poste identifies the account, so this changes only the active flag of that
                // one row.
                string sql_commande_update = @"UPDATE plan_comptable SET pc_actif = @valeur WHERE pc_poste = @ID";

                try
                {
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                    // The update runs in its own transaction on DataService.m_currentTransaction
                    // and is committed before the list is read again.
                    await DataService.BeginTransactionAsync();
                    await DataService.ExecuteAsync(sql_commande_update, m_cancellationToken.Token, new { valeur, ID = id }, DataService.m_currentTransaction);
                    DataService.CommitTransaction();

                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                    // The shared list is read again after the commit so that it matches the table.
                    await PlanComptable.RecupererPlanComptableStatic(true, DataService, DialogService, m_cancellationToken.Token);
                }
                catch(Exception ex)
                {
                    // Any failure in the block, including the reload, ends here and calls
                    // RollbackTransaction before the error is shown.
                    DataService.RollbackTransaction();
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async Task SupprimerPlanBD(int pc_poste)
        {
            try
            {
                string sql_commande_update = @"DELETE from plan_comptable WHERE pc_poste = @poste";

                try
                {
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                    await DataService.BeginTransactionAsync();
                    // The row is removed by its pc_poste; callers have already taken it out of
                    // both in-memory lists.
                    await DataService.ExecuteAsync(sql_commande_update, m_cancellationToken.Token, new { poste = pc_poste }, DataService.m_currentTransaction);
                    DataService.CommitTransaction();

                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                    // Reloads the shared list so that it matches the table after the delete.
                    await PlanComptable.RecupererPlanComptableStatic(true, DataService, DialogService, m_cancellationToken.Token);
                }
                catch (Exception ex)
                {
                    DataService.RollbackTransaction();
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async Task<bool> UpdateBD(PlanComptable plan)
        {
            try
            {
                // pc_poste is only in the WHERE clause, so an existing account's number cannot
                // change here; OnCellEdit blocks editing it for rows that are not new.
                string sql_commande_update = @"UPDATE plan_comptable SET pc_intitule = @intitule, pc_actif = @actif WHERE pc_poste = @poste";

                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                await DataService.BeginTransactionAsync();
                await DataService.ExecuteAsync(sql_commande_update, m_cancellationToken.Token, new { intitule = plan.Pc_intitule, actif = plan.Pc_actif, poste = plan.Pc_poste }, DataService.m_currentTransaction);
                // No reload here; Enregistrer reloads once after every flagged row is written.
                DataService.CommitTransaction();

                return true;
            }
            catch (Exception ex)
            {
                // Returning false tells Enregistrer to keep the row flagged and stop the save.
                DataService.RollbackTransaction();
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return false;
            }
        }

        private async Task<bool> CreerPlanBD(PlanComptable plan)
        {
            try
            {
                // Used only for rows added through AjouterLigne, with the poste the user typed in.
                string sql_command_insert = @"INSERT INTO plan_comptable (pc_poste, pc_intitule, pc_actif) 
                                          VALUES (@poste, @intitule, @actif)";

                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                await DataService.BeginTransactionAsync();
                await DataService.ExecuteAsync(sql_command_insert, m_cancellationToken.Token, new { poste = plan.Pc_poste, intitule = plan.Pc_intitule, actif = plan.Pc_actif}, DataService.m_currentTransaction);
                // Committed right away, so each row is saved in its own transaction and earlier
                // rows stay saved if a later one fails.
                DataService.CommitTransaction();

                return true;
            }
            catch (Exception ex)
            {
                DataService.RollbackTransaction();
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return false;
            }
        }

        private async void Enregistrer()
        {
            try
            {
                // Closes any open cell editor first, so that a value still being typed is saved
                // into its row before the flags are read.
                await m_grid?.EndEditAsync();

                // CellSavedHandler and CellSelectHandler set m_modification_en_cours; only those
                // rows are written.
                List<PlanComptable> liste_elems_modifies = m_liste_plansComptables_affiches.Where(x => x.m_modification_en_cours == true).ToList();

                if(liste_elems_modifies == null || liste_elems_modifies.Count <= 0)
                {
                    Snackbar.Add($"Aucune modification n'a été trouvée. Enregistrement annulé.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                else
                {
                    for (int i = 0; i < liste_elems_modifies.Count; i++)
                    {
                        PlanComptable plan_modifie = liste_elems_modifies[i];

                        // A new row is found here because AjouterLigne put the same object into
                        // the static list.
                        PlanComptable plan_dans_liste = PlanComptable.liste_plan_comptable_static.FirstOrDefault(x => x.Pc_poste == plan_modifie.Pc_poste);

                        if (plan_dans_liste == null)
                        {
                            // Stops the save; rows earlier in the loop are already written, and
                            // the list is not reloaded.
                            await MessageService.AfficherMessage("ERREUR", "Impossible de récupérer le plan comptable dans la liste d'originie.");
                            return;
                        }

                        else
                        {
                            plan_dans_liste = plan_modifie;
                            plan_dans_liste.m_modification_en_cours = false;
                        }

                        // A failed write keeps the row's flags, so the next save writes it again,
                        // and the save stops without the success message.
                        if (plan_modifie.m_nouveau_pc)
                        {
                            // The flag is cleared before the insert and set again only if the
                            // insert fails.
                            plan_modifie.m_nouveau_pc = false;
                            if (!await CreerPlanBD(plan_dans_liste))
                            {
                                plan_modifie.m_nouveau_pc = plan_modifie.m_modification_en_cours = true;
                                return;
                            }
                        }
                        else if (!await UpdateBD(plan_dans_liste))
                        {
                            plan_modifie.m_modification_en_cours = true;
                            return;
                        }
                    }

                    // Read again once every row is saved: a reload inside the loop would drop the
                    // new rows not saved yet from the list they are looked up in.
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                    // A reload at this point brings the database's view of every saved row back
                    // into the shared list.
                    await PlanComptable.RecupererPlanComptableStatic(true, DataService, DialogService, m_cancellationToken.Token);

                    Snackbar.Add($"Enregistrement effectué avec succés.", Severity.Success);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async Task TrierListe()
        {
            try
            {
                // An empty or missing shared list leaves the displayed list as it was.
                if(PlanComptable.liste_plan_comptable_static == null || PlanComptable.liste_plan_comptable_static.Count <= 0)
                {
                    return;
                }

                var query = PlanComptable.liste_plan_comptable_static.AsEnumerable();

                // Keeps accounts whose poste lies, inclusive at both ends, within at least one of
                // the user's rights ranges. With no rights rows, nothing is filtered here.
                if (UtilisateurService.utilisateur.Droit != null && UtilisateurService.utilisateur.Droit.Any())
                {
                    query = query.Where(pc =>
                        UtilisateurService.utilisateur.Droit.Any(d =>
                            pc.Pc_poste >= d.duc_cpt_debut &&
                            pc.Pc_poste <= d.duc_cpt_fin
                        )
                    );
                }

                // Turns the prefix into an eight-digit half-open range. Example: 41 becomes
                // "41000000" and 42 becomes "42000000", so accounts 41000000 to 41999999 stay.
                if (m_poste_filtre > 0)
                {
                    string m_cpt_debut = m_poste_filtre.ToString();
                    while (m_cpt_debut.Length < 8)
                    {
                        m_cpt_debut = m_cpt_debut + '0';
                    }

                    string m_cpt_fin = (m_poste_filtre + 1).ToString();
                    while (m_cpt_fin.Length < 8)
                    {
                        m_cpt_fin = m_cpt_fin + '0';
                    }

                    int posteDebut = int.Parse(m_cpt_debut);
                    int posteFin = int.Parse(m_cpt_fin);

                    query = query.Where(pc =>
                            pc.Pc_poste >= posteDebut &&
                            pc.Pc_poste < posteFin
                    );
                }

                // A null Pc_actif counts as active; only the exact value "N" is hidden.
                if (m_compteActif)
                {
                    query = query.Where(pc => pc.Pc_actif == null || pc.Pc_actif != "N");
                }

                // Materializes the filters into a new list, so the grid sees a fresh collection.
                m_liste_plansComptables_affiches = query.ToList();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async Task SelectPremiereLigne()
        {
            try
            {
                // Uses the grid's current view, which reflects the search, so row 0 is the first
                // visible row.
                List<PlanComptable> m_selectedRecords = await m_grid.GetCurrentViewRecordsAsync();

                if (m_selectedRecords != null && m_selectedRecords.Count > 0)
                {
                    await m_grid.SelectRowAsync(0);
                    // Keeps the arrow key index in step with the grid's selection.
                    m_index_ligne_selection = 0;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async Task AjouterLigne()
        {
            try
            {
                // Enters edit mode without the active column; the call is async void and is not
                // awaited.
                Modifier(false);
                m_modifier_champ_poste = true;

                // Création du nouveau plan comptable
                var nouveau_plan = new PlanComptable
                {
                    Pc_actif = "O",
                    Pc_intitule = "",
                    Pc_poste = 0,
                    Num_ligne = PlanComptable.liste_plan_comptable_static.Select(x => x.Num_ligne).Max() + 1,
                    m_nouveau_pc = true,
                    m_modification_en_cours = true
                };

                // Inserting at index 0 of both lists puts the new row at the top of the grid;
                // Pc_poste 0 stays until the user types a number.
                PlanComptable.liste_plan_comptable_static.Insert(0, nouveau_plan);
                m_liste_plansComptables_affiches.Insert(0, nouveau_plan);

                await m_grid.Refresh();
                await m_grid.SelectRowAsync(0, true);
                // Opens the editor on Pc_poste, the only column OnCellEdit allows for new rows.
                await m_grid.EditCellAsync(0, "Pc_poste");
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async void SupprimerPlanComptable(PlanComptable ligne)
        {
            try
            {
                if (ligne == null)
                {
                    Snackbar.Add($"Suppression du plan comptable. Aucun objet de type 'PlanComptable' n'a été trouvé.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                // Closes any open editor before the question, so that the grid is not left in edit
                // state.
                await m_grid.EndEditAsync();

                bool confirmation = await MessageService.PoserQuestionOuiNon("SUPPRESSION",
                    $"Etes-vous sur de vouloir SUPPRIMER le Plan Comptable '{ligne.Pc_intitule_et_poste}' ?", "Oui", "Non");

                if (!confirmation)
                {
                    Snackbar.Add($"Vous avez annulé la suppression du plan comptable.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                // The row leaves both lists before the DELETE runs, and the grid is redrawn
                // without it.
                m_liste_plansComptables_affiches.Remove(ligne);
                PlanComptable.liste_plan_comptable_static.Remove(ligne);

                await m_grid.Refresh();
                await m_grid.SetRowDataAsync(ligne, null);
                // SupprimerPlanBD shows its own error on failure, and also reloads the shared
                // list.
                await SupprimerPlanBD(ligne.Pc_poste);

                Snackbar.Add($"Suppression effectuée avec succès.", Severity.Success);
                Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;

                await m_grid.EndEditAsync();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async void DesactiverPlanComptable(PlanComptable ligne)
        {
            try
            {
                if (ligne == null)
                {
                    Snackbar.Add($"Désactivation du plan comptable. Aucun objet de type 'PlanComptable' n'a été trouvé.", Severity.Error);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                await m_grid.EndEditAsync();

                bool confirmation = await MessageService.PoserQuestionOuiNon("DÉSACTIVATION",
                    $"Etes-vous sur de vouloir DÉSACTIVER le Plan Comptable '{ligne.Pc_intitule_et_poste}' ?", "Oui", "Non");

                if (!confirmation)
                {
                    Snackbar.Add($"Vous avez annulé la désactivation du plan comptable.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                // Works on the object in the shared list, so the new flag is seen by TrierListe
                // and by the reload.
                PlanComptable plan = PlanComptable.liste_plan_comptable_static.FirstOrDefault(x => x.Pc_poste == ligne.Pc_poste);

                if(plan == null)
                {
                    Snackbar.Add($"Impossible de récupérer le plan comptable dans la liste.", Severity.Error);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                plan.Pc_actif = "N";

                // When only active accounts are shown, the now inactive row is taken off the grid
                // at once; otherwise it stays with Pc_actif "N".
                if (m_compteActif)
                {
                    m_liste_plansComptables_affiches.Remove(plan);
                    await m_grid.SetRowDataAsync(ligne, null);
                }

                // Writes "N" to the table and reloads the shared list.
                await modifActif(plan.Pc_actif, plan.Pc_poste);
                await m_grid.Refresh();
                Snackbar.Add($"Désactivation effectuée avec succès.", Severity.Success);
                Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                await m_grid.EndEditAsync();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async Task<bool> ContientEcritures(int poste)
        {
            try
            {
                // TOP 1 stops at the first entry found, since only existence matters.
                string sql = @"SELECT TOP 1 * FROM ecriture_comptable WHERE ec_poste = @id";

                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                DataTable dt = await DataService.QueryDataTableAsync(sql, m_cancellationToken.Token, new { id = poste });

                // True as soon as one accounting entry uses the poste. Query errors are thrown on
                // to the callers, which show them.
                return (dt != null && dt.Rows.Count > 0);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private async void Modifier(bool afficher_colonne_actif = true)
        {
            try
            {
                await m_grid.EndEditAsync();
                // AjouterLigne passes false to hide the active column while a new row is entered.
                m_colonne_pc_actif_visible = afficher_colonne_actif;
                m_mode_edition = true;
                // Edit mode lets OnCellEdit open editors and lets CellSelectHandler react, and it
                // stops a double click from choosing a row.
                m_modification_demandee = true;
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async void Selection()
        {
            try
            {
                await m_grid.EndEditAsync();
                // Back to selection mode: editors are refused and a double click chooses the row
                // again.
                m_colonne_pc_actif_visible = false;
                m_mode_edition = false;
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async void Supp()
        {
            try
            {
                // The selected index is a row of the grid's view, which the search filters.
                List<PlanComptable> lignes_affichees = await m_grid.GetCurrentViewRecordsAsync();
                if (m_index_ligne_selection < 0 || m_index_ligne_selection >= lignes_affichees.Count)
                {
                    Snackbar.Add($"Suppression de la ligne sélectionnée annulée. Aucun objet de type 'PlanComptable' n'a été trouvé.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                PlanComptable plan_a_supprimer = lignes_affichees[m_index_ligne_selection];

                bool m_isAlreadyUse;
                // An account used by entries is only deactivated, so that its entries keep a valid
                // poste; an unused one is deleted.
                m_isAlreadyUse = await ContientEcritures(plan_a_supprimer.Pc_poste);

                if (!m_isAlreadyUse)
                {
                    SupprimerPlanComptable(plan_a_supprimer);
                }
                else
                {
                    DesactiverPlanComptable(plan_a_supprimer);
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async void VoirTout()
        {
            try
            {
                await m_grid.EndEditAsync();
                m_colonne_pc_actif_visible = true;
                m_mode_edition = false;
                // Shows inactive accounts as well, with the active column visible, then rebuilds
                // the list and reselects the first row.
                m_compteActif = false;
                await TrierListe();
                await SelectPremiereLigne();
                // Short pause before focusing, so the grid can finish drawing.
                await Task.Delay(100);
                await m_search_textBox.FocusAsync();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async void OnCellEdit(CellEditArgs<PlanComptable> args)
        {
            try
            {
                // Outside edit mode, only a newly added row can be edited.
                if (!m_mode_edition && !args.Data.m_nouveau_pc)
                {
                    args.Cancel = true;
                    return;
                }

                // The account number of a saved row is the key used by UpdateBD and the other
                // writes, so it stays read-only.
                if(!string.IsNullOrEmpty(args.ColumnName) && args.ColumnName == "Pc_poste" && !args.Data.m_nouveau_pc)
                {
                    args.Cancel = true;
                    return;
                }

                // Releases the arrow keys while a cell editor is open; CellSavedHandler registers
                // them again after the save.
                await DisableKeyboardEvents();

                // Passes the column name to the page's select script.
                await JSRuntime.InvokeVoidAsync("select", args.ColumnName);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        public async void OnContextMenuClick(ContextMenuClickEventArgs<PlanComptable> args)
        {
            try
            {
                // Only the item with Id "supp" is handled; it uses the same delete-or-deactivate
                // choice as Supp, on the right-clicked row.
                if (args.Item.Id == "supp")
                {
                    PlanComptable ligne = args.RowInfo.RowData;

                    if (ligne != null)
                    {
                        bool m_isAlreadyUse;
                        m_isAlreadyUse = await ContientEcritures(ligne.Pc_poste);

                        if (!m_isAlreadyUse)
                        {
                            SupprimerPlanComptable(ligne);
                        }
                        else
                        {
                            DesactiverPlanComptable(ligne);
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
        /// Champ de recherche dans lignes de la dataGrid
        /// </summary>
        /// <param name="args"></param>
        private async void OnInput_Searchbar(Syncfusion.Blazor.Inputs.InputEventArgs args)
        {
            try
            {
                // Cancelling the last source stops the previous keystroke's selection update while
                // it waits, which debounces fast typing.
                m_searchBar_CancellationTokenSource?.Cancel();
                m_searchBar_CancellationTokenSource = new CancellationTokenSource();

                // Lowered text; both filters also ignore case.
                string m_valeur_champ = args.Value?.ToString().ToLower();

                if (!string.IsNullOrWhiteSpace(m_valeur_champ))
                {
                    // A row matches when its number starts with the text or its label contains it.
                    // Example: "41" matches poste 41100000 and any label containing "41".
                    List<WhereFilter> predicates = new List<WhereFilter>
                    {
                        new ()
                        {
                            Field = "Pc_poste", 
                            Operator = "startswith", 
                            value = m_valeur_champ,
                            IgnoreCase = true
                        },
                        new ()
                        {
                            Field = "Pc_intitule",
                            Operator = "contains",
                            value = m_valeur_champ,
                            IgnoreCase = true
                        }
                    };
                    WhereFilter multipleFilter = WhereFilter.Or(predicates);
                    // Stored in m_searchQuery, which the grid's query reads.
                    m_searchQuery = new Query().Where(multipleFilter);
                }
                else
                {
                    // Empty or blank text drops the query and clears the grid's own search.
                    m_searchQuery = null;
                    await m_grid.SearchAsync("");
                }

                // Runs off the render thread without being awaited; UpdateGridSelectionAsync goes
                // back through InvokeAsync for grid and focus calls.
                _ = Task.Run(async () =>
                {
                    await UpdateGridSelectionAsync();
                });
            }
            catch (TaskCanceledException)
            {
                // Tâche annulée
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async Task UpdateGridSelectionAsync()
        {
            try
            {
                // Waits 500 ms so the grid can apply the new query; a newer keystroke cancels the
                // wait and ends this run.
                await Task.Delay(500, m_searchBar_CancellationTokenSource.Token);

                // Vérifie si des enregistrements sont affichés
                List<PlanComptable> m_records = await m_grid?.GetCurrentViewRecordsAsync();

                if (m_records != null && m_records.Count > 0)
                {
                    // Marshals back to the component's renderer, since this method runs inside
                    // Task.Run.
                    await InvokeAsync(async () =>
                    {
                        await SelectPremiereLigne();
                    });
                }

                await Task.Delay(100, m_searchBar_CancellationTokenSource.Token);

                await InvokeAsync(async () =>
                {
                    // Gives focus back to the search box so the user can keep typing after the row
                    // selection.
                    await m_search_textBox.FocusAsync();
                });
            }
            catch (TaskCanceledException)
            {
                // Tâche annulée
            }
        }

        public async void RecordClickHandler(RecordClickEventArgs<PlanComptable> args)
        {
            try
            {
                // Looks up the clicked row's index in the current view by its Num_ligne key, so
                // that the arrow keys continue from that row.
                m_index_ligne_selection = await m_grid.GetRowIndexByPrimaryKeyAsync(args.RowData.Num_ligne);
            }
            catch(Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        public async void CellSavedHandler(CellSavedArgs<PlanComptable> args)
        {
            try
            {
                PlanComptable item = args.Data;
                // Flags the row for Enregistrer; nothing is written to the database yet.
                if (item != null) { item.m_modification_en_cours = true; }
                // Registers the keys again after OnCellEdit released them; this creates a new
                // DotNetObjectReference.
                await InitKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        public async void RecordDoubleClickHandler(RecordDoubleClickEventArgs<PlanComptable> args)
        {
            try
            {
                // A double click chooses the row only in selection mode; in edit mode it is left
                // to the grid.
                if (!m_mode_edition)
                {
                    m_selectedPlanComptable = args.RowData;
                    await Valider();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        public async Task CellSelectHandler(CellSelectEventArgs<PlanComptable> args)
        {
            try
            {
                if (!m_mode_edition) { return; }
                // Takes the first selected cell and maps its cell index to a field name through
                // the grid's column order.
                List<(int RowIndex, int CellIndex)> indexes = await m_grid.GetSelectedRowCellIndexes();
                int CurrentEditRowIndex = indexes[0].RowIndex;
                int CurrentEditCellIndex = indexes[0].CellIndex;
                List<string> colonnes = await m_grid.GetColumnFieldNames();
                string columnName = colonnes[CurrentEditCellIndex];

                // The EstActif column only flags the row as modified and opens no editor.
                if (columnName == nameof(PlanComptable.EstActif))
                {
                    args.Data.m_modification_en_cours = true;
                    return;
                }
                else
                {
                    await m_grid.EditCell(CurrentEditRowIndex, columnName);
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Modifier la hauteur de la grid en fonction de la hauteur de la fenêtre du navigateur du client.
        /// </summary>
        private async System.Threading.Tasks.Task OnDataBound(object args)
        {
            await Constantes.SetInitialGridHeight(JSRuntime);
        }

        /// <summary>
        /// Initialise les flèches spécifiques.
        /// </summary>
        private async Task InitKeyboardEvents()
        {
            // A new reference is made on each call; DisableKeyboardEvents disposes the current
            // one.
            m_dotNetHelper = DotNetObjectReference.Create(this);
            // The "dialog" argument is passed with the reference so the script can call OnKeyDown
            // and the arrow and Enter methods.
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "dialog");
        }

        /// <summary>
        /// Réinitialise les flèches face aux évenements microsoft de colonnes etc. 
        /// </summary>
        private async Task DisableKeyboardEvents()
        {
            try
            {
                // Without a reference there is nothing registered to remove. The field keeps the
                // disposed reference, so a later call unregisters again.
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

        /// <summary>
        /// Evenement via les touches.
        /// </summary>
        /// <param name="key"></param>
        [JSInvokable("OnKeyDown")]
        public async void OnKeyDown(string key)
        {

        }

        [JSInvokable("FlecheHaut_clicked")]
        public async void FlecheHaut_clicked()
        {
            // Only the check-and-set is locked, because an await cannot happen inside a lock. A
            // press that comes in while another is still running is dropped.
            lock (_lock)
            {
                if (isSelecting) return;
                isSelecting = true;
            }

            try
            {
                List<PlanComptable> m_records = await m_grid.GetCurrentViewRecordsAsync();

                // Moves up unless the selection is already on the first row. Example: index 3
                // becomes 2; index 0 or -1 does not move.
                if (m_records != null && m_records.Count > 0 && m_index_ligne_selection > 0)
                {
                    m_index_ligne_selection--;
                    await m_grid.SelectRowAsync(m_index_ligne_selection);
                    // Focus goes back to the search box, so typing keeps filtering between arrow
                    // presses.
                    await m_search_textBox.FocusAsync();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                lock (_lock)
                {
                    isSelecting = false;
                }
            }
        }

        [JSInvokable("FlecheBas_clicked")]
        public async void FlecheBas_clicked()
        {
            lock (_lock)
            {
                if (isSelecting) return;
                isSelecting = true;
            }

            try
            {
                List<PlanComptable> m_records = await m_grid.GetCurrentViewRecordsAsync();

                // Moves down unless the selection is on the last visible row. Example: with 10
                // rows, index 9 stays, and -1 becomes 0.
                if (m_records != null && m_records.Count > 0 && m_index_ligne_selection < m_records.Count - 1)
                {
                    m_index_ligne_selection++;
                    await m_grid.SelectRowAsync(m_index_ligne_selection);
                    await m_search_textBox.FocusAsync();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                lock (_lock)
                {
                    isSelecting = false;
                }
            }
        }

        [JSInvokable("FlecheGauche_clicked")]
        public async void FlecheGauche_clicked()
        {
            try
            {

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        [JSInvokable("FlecheDroite_clicked")]
        public async void FlecheDroite_clicked()
        {
            try
            {

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        [JSInvokable("Enter_Press")]
        public async void Enter_Press()
        {
            try
            {
                // Enter does the same as the validate button: it uses the grid selection and may
                // close the dialog.
                Valider();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
    }
}
