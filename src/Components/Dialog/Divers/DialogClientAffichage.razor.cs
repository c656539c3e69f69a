/*
 * A MudBlazor dialog that lists credit customers, shows their balances for the current accounting
 * year and lets the user pick one and return it to the caller. ChargerPage reads the year from
 * protected session storage and passes it to RecupPlanCompta, which runs one SQL query and maps
 * the rows into m_clientAffichage. Filtre then derives m_filteredClientAffichage from that list,
 * and the grid's quick filter narrows it further. Row clicks set m_selectedClientAffichage.
 * Valider closes the dialog with that selection, and ToggleSelection writes a customer's active
 * flag back to the database after the user confirms.
 */
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Compta;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BraleZo.Siteweb.Components.Dialog.Divers
{
    public partial class DialogClientAffichage : ComponentBase, IDisposable
    {

        [Inject]
        private CircuitStateService? CircuitStateService { get; set; }
        [Inject]
        private IUpdateService? UpdateService { get; set; }
        [Inject]
        private IMessageService? MessageService { get; set; }
        [Inject]
        private PDFService? PDFService { get; set; }
        [Inject]
        private ODSService? ODSService { get; set; }
        [Inject]
        private CSVService CSVService { get; set; }
        [Inject]
        private ExcelService? ExcelService { get; set; }
        [Inject]
        private IEmailService? EmailService { get; set; }
        [Inject]
        private IFileDownloadService? FileDownloadService { get; set; }
        [Inject]
        private Microsoft.JSInterop.IJSRuntime? JSRuntime { get; set; }
        [Inject]
        ProtectedSessionStorage? ProtectedSessionStore { get; set; }
        [Inject]
        private ISnackbar? Snackbar { get; set; }
        [Inject]
        private NavigationManager? NavigationManager { get; set; }
        [Inject]
        private Microsoft.AspNetCore.Http.IHttpContextAccessor? HttpContextAccessor { get; set; }
        [Inject]
        private IDataService? DataService { get; set; }
        [Inject]
        private IThemeService? ThemeService { get; set; }
        [Inject]
        private AuthService? AuthService { get; set; }
        [Inject]
        private UtilisateurService? UtilisateurService { get; set; }
        [Inject]
        private ParametresService? ParametresService { get; set; }
        [Inject]
        private IUtilService? UtilService { get; set; }
        [Inject]
        private MudBlazor.IDialogService? DialogService { get; set; }
        [Inject]
        private Blazored.LocalStorage.ILocalStorageService LocalStorage { get; set; }
        [Inject]
        private HttpClient HttpClient { get; set; }
        [Inject]
        private BraleZo.Siteweb.Providers.CustomAuthenticationStateProvider? CustomAuthenticationStateProvider { get; set; }
        [Inject]
        private Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject]
        public Syncfusion.Blazor.Popups.SfDialogService DialogSfService { get; set; }
        /// <summary>
        /// Dialog instance cascaded by MudBlazor; Valider closes it with the result tuple.
        /// </summary>
        [CascadingParameter] private MudDialogInstance MudDialog { get; set; }
        /// <summary>
        /// Row currently highlighted. GestionClick sets or clears it, GestionColonne styles it, and
        /// Valider refuses to close while it is null.
        /// </summary>
        private BraleZo.Siteweb.Classe.Divers.Client_Affichage m_selectedClientAffichage;
        /// <summary>
        /// Token source for database calls, replaced before each query or update so that each call
        /// gets a fresh timeout.
        /// </summary>
        private System.Threading.CancellationTokenSource? canc;
        /// <summary>
        /// Every row returned by the last successful RecupPlanCompta; Filtre builds
        /// m_filteredClientAffichage from it and never edits it.
        /// </summary>
        private List<BraleZo.Siteweb.Classe.Divers.Client_Affichage> m_clientAffichage = new List<BraleZo.Siteweb.Classe.Divers.Client_Affichage>();
        private List<BraleZo.Siteweb.Classe.Divers.Client_Affichage> m_filteredClientAffichage = new List<BraleZo.Siteweb.Classe.Divers.Client_Affichage>();
        private List<string> m_events = new();
        private BraleZo.Siteweb.Classe.Compta.ExerciceComptable m_exerciceComptable;
        private bool m_readOnly;
        private bool _editTriggerRowClick;
        private bool m_isCellEditMode;
        /// <summary>
        /// After loading, holds a copy of every loaded row, so all rows start out in this set.
        /// </summary>
        private HashSet<BraleZo.Siteweb.Classe.Divers.Client_Affichage> m_selectedItems = new HashSet<BraleZo.Siteweb.Classe.Divers.Client_Affichage>();
        /// <summary>
        /// Filter switch: false shows only rows whose Cc_Actif is null or "O"; true also shows rows
        /// marked "N".
        /// </summary>
        private bool m_actif = false;
        /// <summary>
        /// Search text read by _quickFilter on each evaluation; empty or whitespace means no
        /// filtering.
        /// </summary>
        private string m_searchString;
        private string? m_Erreur;
        /// <summary>
        /// FermerPage cancels and disposes this source whenever it is not null; nothing in this
        /// class assigns it.
        /// </summary>
        private CancellationTokenSource? m_cancellationToken = null;
        private bool m_isloading = false;
        [Parameter]
        public bool m_afficheOption { get; set; } = false;
        /// <summary>
        /// Calling StateHasChanged in the setter re-renders the loading indicator each time the
        /// flag flips, without extra calls at each site.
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
        #region INITIALISATION
        /// <summary>
        /// ChargerPage is async void, so it is started here but not awaited. Initialization returns
        /// before the data arrives, and the list appears when ChargerPage's m_isLoading setter
        /// triggers the next render.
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), false, true, false);
            }

        }
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        /// <summary>
        /// Navigating away runs the same teardown as disposal, so a pending operation is cancelled
        /// even if the dialog is never disposed.
        /// </summary>
        private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
            }

        }

        /// <summary>
        /// Shares FermerPage with OnLocationChanged, so either path unsubscribes the handler and
        /// releases the cancellation source.
        /// </summary>
        public async void Dispose()
        {
            try
            {
                FermerPage();
            }

            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        /// <summary>
        /// Safe to run more than once: after the first pass m_cancellationToken is null, so the
        /// cancel and dispose block is skipped.
        /// </summary>
        private async void FermerPage()
        {
            try
            {
                // Se désinscrire de l'événement LocationChanged
                NavigationManager.LocationChanged -= OnLocationChanged;
                // Annuler la tâche si elle est encore en cours
                if (m_cancellationToken != null)
                {
                    try
                    {
                        // Cancel is requested only when neither the source nor its token already
                        // reports cancellation.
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
                        // Ignore si le token est déjà disposé
                    }
                    // Disposal and the null assignment come after the try, so they run whether or
                    // not Cancel threw ObjectDisposedException.
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
            }
        }
        /// <summary>
        /// Loads the page data. It reads the accounting year stored under the key
        /// "ExerciceComptable" and falls back to the current field value if nothing is stored. Any
        /// exception, including one raised while using that value, goes to the error dialog, and
        /// finally clears the loading flag.
        /// </summary>
        private async void ChargerPage()
        {
            m_isLoading = true;
            try
            {
                NavigationManager.LocationChanged += OnLocationChanged;

                var res = await ProtectedSessionStore.GetAsync<BraleZo.Siteweb.Classe.Compta.ExerciceComptable>("ExerciceComptable");
                if (res.Success && res.Value is not null)
                {
                    m_exerciceComptable = res.Value;

                }
                // Ec_id is passed as the text of a year. RecupPlanCompta builds its date range
                // from it.
                await RecupPlanCompta(m_exerciceComptable.Ec_id.ToString());
                // Built after the await, so the set contains the freshly mapped rows rather than
                // the empty initial list.
                m_selectedItems = new HashSet<BraleZo.Siteweb.Classe.Divers.Client_Affichage>(m_clientAffichage);



            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                m_isLoading = false;
            }

        }
        /// <summary>
        /// Closes the dialog with a tuple of selection, full list, filtered list and accounting
        /// year, in that order, which the caller unpacks. Without a selection it shows an error
        /// dialog and stays open.
        /// </summary>
        private async void Valider()
        {
            try
            {
                if (m_selectedClientAffichage != null)
                {
                    MudDialog.Close(DialogResult.Ok((m_selectedClientAffichage, m_clientAffichage, m_filteredClientAffichage, m_exerciceComptable)));
                }
                else
                {
                    var parameters = new DialogParameters<DialogErreur>();

                    parameters.Add(x => x.m_message, "VOUS DEVEZ SELECTIONNER UN CLIENT CREDIT");

                    var options = new DialogOptions() { BackdropClick = false, CloseButton = true };

                    await DialogService.ShowAsync<DialogErreur>("Erreur", parameters, options);
                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }


        }
        /// <summary>
        /// Keeps a row when the search is blank, when Nom contains the text ignoring case, or when
        /// PersId starts with it. For example, "12" matches PersId 123 but not 412. An exception
        /// shows the error dialog and hides the row.
        /// </summary>
        private Func<BraleZo.Siteweb.Classe.Divers.Client_Affichage, bool> _quickFilter => x =>
        {
            try
            {
                if (string.IsNullOrWhiteSpace(m_searchString))
                    return true;
                if (x.Nom?.Contains(m_searchString, StringComparison.OrdinalIgnoreCase) == true)
                    return true;
                if (x.PersId.ToString().StartsWith(m_searchString, StringComparison.OrdinalIgnoreCase))
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                _ = ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
                return false;
            }

        };
        /// <summary>
        /// Lets the user choose another accounting year. Only m_exerciceComptable is replaced, and
        /// the customer list is not reloaded here.
        /// </summary>
        private async Task OuvreDialogEx()
        {
            try
            {
                var dialog = await DialogService.ShowAsync<BraleZo.Siteweb.Components.Dialog.Compta.DialogExerciceComptable>("Changement d'exercice comptable", new DialogOptions() { BackdropClick = false, CloseButton = true });

                // Result is the task for the dialog's closing. GetReturnValueAsync awaits it and
                // yields null when no year is returned, in which case the current year is kept.
                if (dialog.Result != null)
                {
                    var resultat = await dialog.GetReturnValueAsync<BraleZo.Siteweb.Classe.Compta.ExerciceComptable>();
                    if (resultat != null)
                    {
                        m_exerciceComptable = resultat;

                    }
                    StateHasChanged();

                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        /// <summary>
        /// Builds and runs the balance query, then maps the rows and reapplies Filtre. On failure
        /// the previous list stays and the error dialog is shown, and the loading flag is always
        /// cleared.
        /// </summary>
        private async Task RecupPlanCompta(string annee_ecritures)
        {
            try
            {
                m_isLoading = true;
                // The CTE lists the distinct customers that have entries dated within the year's
                // range. Its filter on the fiscal column is appended below before the parenthesis
                // is closed.
                var query = @"
                            WITH EcrituresClients AS (
                                SELECT DISTINCT ec_client
                                FROM ecriture_client
                                WHERE ec_date_ecr BETWEEN @date1 AND @date2
                            ";
                // If the stored year starts in the calendar year of today, entries must have a
                // null ec_exo_cpt; otherwise ec_exo_cpt must equal that start year, bound as @exo.
                if (m_exerciceComptable.Ec_debut.Year == DateTime.Today.Year)
                {
                    query += " and ec_exo_cpt is null";
                }
                else
                {
                    query += " and ec_exo_cpt = @exo";
                }
                query += ")";

                // One row per person and credit customer. Impayé adds 'D' amounts and subtracts
                // the others, taken from entries with a null ec_exo_cpt and an ec_lt other than
                // 'A' or null. AFacturer sums the sales of delivery notes not yet invoiced. regle
                // sums 'E' cash movements in open tills that are not marked 'X'.
                // m_contient_ecritures is 1 when the customer appears in the CTE.
                query += @"SELECT
                          personne.pers_id,
                          personne.pers_nom + ' ' + personne.pers_prenom AS NOM,
                          client_credit.cc_id,
                          client_credit.cc_poste,
                          client_credit.cc_actif,
                          SUM(CASE WHEN ecriture_client.ec_deb_cred = 'D' THEN ecriture_client.ec_montant ELSE -ecriture_client.ec_montant END) AS Impayé,
                          (SELECT SUM(v_ht + v_tva)
                           FROM vente
                           WHERE v_bl IN (SELECT blv_id
                                          FROM bon_liv_vente
                                          WHERE blv_fac IS NULL AND blv_cli = client_credit.cc_id)) AS AFacturer,
                          (SELECT SUM(mc_montant)
                           FROM caisse
                           JOIN mvt_caisse ON mc_code = 'E' AND mc_caisse = cais_id AND mc_client = client_credit.cc_id
                           WHERE cais_date_cloture IS NULL AND (mc_transf IS NULL OR mc_transf <> 'X')) AS regle,
                          CASE
                              WHEN ec.ec_client IS NOT NULL THEN CAST(1 AS bit)
                              ELSE CAST(0 AS bit)
                          END AS m_contient_ecritures
                      FROM
                          personne
                          JOIN client_credit ON personne.pers_id = client_credit.cc_pers
                          LEFT JOIN EcrituresClients ec ON client_credit.cc_id = ec.ec_client
                          LEFT OUTER JOIN ecriture_client ON ecriture_client.ec_client = client_credit.cc_id
                                                            AND ecriture_client.ec_exo_cpt IS NULL
                                                            AND (ecriture_client.ec_lt <> 'A' OR ecriture_client.ec_lt IS NULL)
                      GROUP BY
                          personne.pers_id,
                          personne.pers_nom,
                          personne.pers_prenom,
                          client_credit.cc_id,
                          client_credit.cc_poste,
                          client_credit.cc_actif,
                          ec.ec_client
                      ORDER BY
                          personne.pers_nom,
                          personne.pers_prenom
                      ";

                canc = new System.Threading.CancellationTokenSource();
                // Cancels the query after the number of seconds in Constantes.m_timeOut_requete.
                canc.CancelAfter(TimeSpan.FromSeconds(BraleZo.Siteweb.Classe.Divers.Constantes.m_timeOut_requete));

                // With annee_ecritures "2024", date1 is "2024/01/01", date2 is "2024/31/12" and
                // exo is the start year of the accounting year.
                var result = await DataService!.QueryAsync<dynamic>(query, canc.Token, new { date1 = annee_ecritures + "/01/01", date2 = annee_ecritures + "/31/12", exo = m_exerciceComptable.Ec_debut.Year });

                if (result != null && result.Any())
                {

                    // SUMs over no rows come back null, so Impaye, AFacturer and Regle fall back
                    // to 0. IsSelected is true when cc_actif is null, empty or "O".
                    m_clientAffichage = result.Select(colonne => new BraleZo.Siteweb.Classe.Divers.Client_Affichage
                    {
                        PersId = (int)colonne.pers_id,
                        Nom = colonne.NOM,
                        Cc_Id = (int)colonne.cc_id,
                        Cc_Poste = (int)colonne.cc_poste,
                        Cc_Actif = colonne.cc_actif,
                        Impaye = colonne.Impayé != null ? (decimal?)colonne.Impayé : 0,
                        AFacturer = colonne.AFacturer != null ? (decimal?)colonne.AFacturer : 0,
                        Regle = colonne.regle != null ? (decimal?)colonne.regle : 0,
                        IsSelected = string.IsNullOrEmpty(colonne.cc_actif) || colonne.cc_actif == "O",
                        m_contient_ecritures = colonne.m_contient_ecritures
                    }).ToList();

                    Filtre();

                }
                else
                {
                    // An empty result leaves m_clientAffichage and the filtered list unchanged and
                    // only sets this message.
                    m_Erreur = "Aucun plan comptable trouvé.";
                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally { m_isLoading = false; }
        }
        /// <summary>
        /// Writes valeur to cc_actif in one transaction. The match is on cc_pers, so the caller
        /// passes PersId. A failure rolls back and shows the error dialog without rethrowing, so
        /// the caller cannot tell that it failed.
        /// </summary>
        private async Task ModifActif(string valeur, int id)
        {
            try
            {

                string sql_commande_update = "UPDATE client_credit SET cc_actif = @valeur WHERE cc_pers = @ID";

                try
                {
                    canc = new System.Threading.CancellationTokenSource();
                    canc.CancelAfter(TimeSpan.FromSeconds(BraleZo.Siteweb.Classe.Divers.Constantes.m_timeOut_requete));

                    await DataService.BeginTransactionAsync();
                    // The command joins the transaction that DataService opened just before, so
                    // the commit or rollback below covers it.
                    await DataService.ExecuteAsync(sql_commande_update, canc.Token, new { valeur, id }, DataService.m_currentTransaction);
                    DataService.CommitTransaction();
                }
                catch (Exception ex)
                {
                    DataService.RollbackTransaction();
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }

        }
        /// <summary>
        /// Same transaction pattern as ModifActif, but it renames the plan_comptable entry whose
        /// pc_poste equals id.
        /// </summary>
        private async Task ModifNom(string nom, int id)
        {
            try
            {

                string sql_commande_update = "UPDATE plan_comptable SET pc_intitule = @valeur WHERE pc_poste = @ID";

                try
                {
                    canc = new System.Threading.CancellationTokenSource();
                    canc.CancelAfter(TimeSpan.FromSeconds(BraleZo.Siteweb.Classe.Divers.Constantes.m_timeOut_requete));

                    await DataService.BeginTransactionAsync();
                    await DataService.ExecuteAsync(sql_commande_update, canc.Token, new { valeur = nom, id }, DataService.m_currentTransaction);
                    DataService.CommitTransaction();
                }
                catch (Exception ex)
                {
                    DataService.RollbackTransaction();
                    await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'update de plan comptable", ex.ToString(), false, true, false);
                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }

        }
        /// <summary>
        /// Clicking the highlighted row again clears the selection. Clicking any other row moves
        /// the selection there.
        /// </summary>
        private async Task GestionClick(DataGridRowClickEventArgs<BraleZo.Siteweb.Classe.Divers.Client_Affichage> objet)
        {
            try
            {
                if (m_selectedClientAffichage != null && m_selectedClientAffichage.Equals(objet.Item))
                {
                    m_selectedClientAffichage = null;
                }
                else
                {
                    m_selectedClientAffichage = objet.Item;
                }
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }

        }
        /// <summary>
        /// Asks for confirmation first. Cancelling or closing the confirmation changes nothing. On
        /// confirmation the row's IsSelected is set before the database write, so it stays changed
        /// even if ModifActif reports an error.
        /// </summary>
        private async Task ToggleSelection(BraleZo.Siteweb.Classe.Divers.Client_Affichage objet, bool isChecked)
        {
            try
            {
                var message = isChecked ? "Êtes-vous sûr de vouloir activer ce compte ?" : "Êtes-vous sûr de vouloir désactiver ce compte ?";
                var parameters = new DialogParameters<DialogConfirmation>();
                parameters.Add(x => x.m_message, message);

                var options = new DialogOptions() { BackdropClick = false, CloseButton = true };
                var dialog = await DialogService.ShowAsync<DialogConfirmation>("Confirmation", parameters, options);
                var result = await dialog.Result;
                if (result != null && !result.Canceled)
                {
                    objet.IsSelected = isChecked;
                    if (isChecked)
                    {
                        // Active maps to "O" and inactive to "N", the same values Filtre and the
                        // mapping in RecupPlanCompta test for.
                        await ModifActif("O", objet.PersId);
                    }
                    else
                    {
                        await ModifActif("N", objet.PersId);
                    }
                    StateHasChanged();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }

        }
        /// <summary>
        /// Row class callback: "selected" for the highlighted row and an empty string for every
        /// other row.
        /// </summary>
        private string? GestionColonne(BraleZo.Siteweb.Classe.Divers.Client_Affichage item, int rowNumber)
        {

            if (m_selectedClientAffichage == null || !m_selectedClientAffichage.Equals(item))
            {
                return string.Empty;
            }
            return "selected";
        }

        /// <summary>
        /// Bound to the switch that shows inactive accounts. It stores the choice and rebuilds the
        /// filtered list at once.
        /// </summary>
        private void AfficherCompteActif(bool newValue)
        {
            m_actif = newValue;
            Filtre();
        }
        /// <summary>
        /// Rebuilds m_filteredClientAffichage from the full list. Rows whose Cc_Actif is neither
        /// null, "O" nor "N" never appear, and "N" rows appear only when m_actif is true.
        /// </summary>
        private async void Filtre()
        {
            try
            {
                if (m_actif)
                {
                    m_filteredClientAffichage = m_clientAffichage.Where(cc => cc.Cc_Actif == null || cc.Cc_Actif == "O" || cc.Cc_Actif == "N").ToList();
                }
                else if (!m_actif)
                {
                    m_filteredClientAffichage = m_clientAffichage.Where(cc => cc.Cc_Actif == null || cc.Cc_Actif == "O").ToList();
                }
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors du filtrage", ex.ToString(), false, true, false);
            }

        }

        #endregion
    }
}
