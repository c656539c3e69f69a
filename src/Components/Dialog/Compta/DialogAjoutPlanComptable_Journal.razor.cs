/*
 * A Blazor dialog that adds either a chart-of-accounts entry or an accounting journal, depending
 * on the m_est_plan_comptable parameter. On initialization it subscribes to navigation changes;
 * leaving the page or disposing the component both go through FermerPage, which unsubscribes and
 * cancels any pending token source. Valider checks the fields for the current mode and then builds
 * a parameterized INSERT. ExecSqlCommande runs that INSERT inside a DataService transaction with a
 * timeout. Afterwards the optional RefreshData callback is awaited and the dialog closes, and
 * errors are shown through AfficheErreur.
 */
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.JSInterop;
using MudBlazor;
using System.Text.RegularExpressions;
using static BraleZo.Siteweb.Services.ClassErreur;

namespace BraleZo.Siteweb.Components.Dialog.Compta
{
    public partial class DialogAjoutPlanComptable_Journal : IDisposable
    {
        [CascadingParameter] MudDialogInstance? MudDialog { get; set; }
        [Parameter] public string? Title { get; set; }
        [Parameter] public Func<Task>? RefreshData { get; set; }
        /// <summary>
        /// When true, the dialog validates and inserts the plan comptable fields into
        /// plan_comptable; when false, it uses the journal fields and journal_comptable.
        /// </summary>
        [Parameter] public bool m_est_plan_comptable {  get; set; }
        private PlanComptable _nouveauPlancomptable = new();
        private JournalComptable _nouveauJournalComptable = new();
        /// <summary>
        /// Valider sets this to true and returns early when the fields of the current mode fail its
        /// checks.
        /// </summary>
        bool erreur = false;
        /// <summary>
        /// The mask allows 1 to 8 digits while typing, but Valider then requires exactly 8, so
        /// "4011" passes the mask and is still rejected.
        /// </summary>
        private readonly IMask tagMask = new RegexMask(@"^\d{1,8}$"); // chiffres uniquement, max 8 caractères
        #region Declaration	

        private CancellationTokenSource? m_cancellationToken;
        private bool m_isloading = false;
        private CancellationTokenSource canc;
        /// <summary>
        /// The setter calls StateHasChanged so each change of the loading flag triggers a re-render
        /// right away.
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

        #region Init

        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                // The handler is removed again in FermerPage, which runs both on navigation and
                // from Dispose.
                NavigationManager.LocationChanged += OnLocationChanged;
                ChargerPage();
            }
            catch (Exception ex)
            {
                await AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), false, true);
            }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (!firstRender) return;
            }
            catch (Exception ex)
            {
                await AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }

        /// <summary>
        /// The handler is async void because it is an event handler; its exceptions are caught here
        /// and shown instead of escaping.
        /// </summary>
        private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true);
            }
        }
        public async void Dispose()
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }

        #endregion

        #region Function

        /// <summary>
        /// FermerPage can run twice, once on navigation and once on Dispose. Removing an
        /// unsubscribed handler does nothing, and setting the source to null makes the second pass
        /// skip cancellation.
        /// </summary>
        private async void FermerPage()
        {
            try
            {
                NavigationManager.LocationChanged -= OnLocationChanged;
                if (m_cancellationToken is not null)
                {
                    try
                    {
                        // Cancel is only called on a source that is not already cancelled. An
                        // ObjectDisposedException is swallowed so that Dispose and the reset to
                        // null still run.
                        if (!m_cancellationToken.IsCancellationRequested && !m_cancellationToken.Token.IsCancellationRequested)
                            m_cancellationToken.Cancel();
                    }
                    catch (ObjectDisposedException) { }
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }
            }
            catch (Exception ex)
            {
                await AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true);
            }
        }

        private async void ChargerPage()
        {
            m_isLoading = true;

            try
            {
                
            }
            finally
            {
                m_isLoading = false;
            }
        }

        private async void Valider()
        {
            try
            {
                if (m_est_plan_comptable)
                {
                    // Pc_poste, as text, must be exactly 8 digits: 40110000 passes, while 4011
                    // fails, and a negative value fails because of its minus sign. The intitule
                    // must also be non-blank.
                    if (!Regex.IsMatch(_nouveauPlancomptable.Pc_poste.ToString(), "^\\d{8}$") || string.IsNullOrWhiteSpace(_nouveauPlancomptable.Pc_intitule))
                    {
                        erreur = true;
                        return;
                    }
                    await AjoutPlanComptable_Journal();
                }
                else
                {
                    // A journal only needs a non-blank code and intitule; the code has no format
                    // check.
                    if (string.IsNullOrWhiteSpace(_nouveauJournalComptable.Jc_code) || string.IsNullOrWhiteSpace(_nouveauJournalComptable.Jc_intitule))
                    {
                        erreur = true;
                        return;
                    }
                    await AjoutPlanComptable_Journal();
                }
                // RefreshData is awaited before Close, so the caller reloads its data while the
                // dialog is still open.
                if (RefreshData != null)
                    await RefreshData.Invoke();
                MudDialog!.Close();
            }
            catch (Exception ex)
            {
                await AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }

        private void Annuler()
        {
            MudDialog!.Cancel();
        }

        private async Task AjoutPlanComptable_Journal()
        {
            try
            {
                string sql;
                object parameters;
                if (m_est_plan_comptable)
                {
                    sql = "INSERT INTO plan_comptable (pc_poste, pc_intitule, pc_actif) " +
                          "VALUES (@Poste , @Intitule, null)";
                    parameters = new
                    {
                        Poste = _nouveauPlancomptable.Pc_poste,
                        Intitule = _nouveauPlancomptable.Pc_intitule,
                    };
                }
                else
                {
                    sql = "INSERT INTO journal_comptable (jc_code, jc_intitule, jc_actif) " +
                          "VALUES (@Code , @Intitule, null)";
                    parameters = new
                    {
                        Code = _nouveauJournalComptable.Jc_code,
                        Intitule = _nouveauJournalComptable.Jc_intitule
                    };
                }

                await ExecSqlCommande(sql, parameters);
            }
            catch (Exception ex)
            {
                await AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }

        }

        /// <summary>
        /// Opens a transaction, runs the command and commits. On any exception it rolls back and
        /// shows the error. The timeout is Constantes.m_timeOut_requete seconds: if it were 30, the
        /// token would be cancelled 30 seconds after creation.
        /// </summary>
        private async Task ExecSqlCommande(string sqlCommande, object parameters)
        {
            try
            {
                CancellationTokenSource canc = new CancellationTokenSource();
                canc.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                await DataService.BeginTransactionAsync();
                // Passing m_currentTransaction makes the command join the transaction begun on the
                // line above, so CommitTransaction or RollbackTransaction applies to it.
                await DataService.ExecuteAsync(sqlCommande, canc.Token, parameters, DataService.m_currentTransaction);
                DataService.CommitTransaction();
            }
            catch (Exception ex)
            {
                DataService.RollbackTransaction();
                await AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }

        #endregion
    }
}
