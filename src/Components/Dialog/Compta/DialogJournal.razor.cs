/*
 * Shows a MudBlazor dialog that lists the accounting journals of the current accounting exercise
 * and lets the user select one, rename one, add one or switch exercise. On initialisation it
 * subscribes to navigation changes and starts ChargerPage, which reads the exercise from protected
 * session storage and then fills m_journalComptable through RecupJournalCompta. The grid callbacks
 * _quickFilter, GestionColonne and GestionClick read and update m_searchString and
 * m_selectedJournal. Valider closes the dialog with the selection, the list and the exercise. A
 * shared CancellationTokenSource puts a timeout on each database call, and FermerPage cancels and
 * releases it on navigation or disposal.
 */
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.JSInterop;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BraleZo.Siteweb.Components.Dialog.Compta
{
    public partial class DialogJournal : ComponentBase, IDisposable
    {
        /// <summary>
        /// Exercise whose Ec_id sets the date range of the journal query. It is set from session
        /// storage in ChargerPage and replaced by OuvreDialogEx.
        /// </summary>
        private ExerciceComptable m_exerciceComptable;
        /// <summary>
        /// Row chosen by clicking, or null when nothing is selected. While it is null, Valider
        /// shows an error and the dialog stays open.
        /// </summary>
        private JournalComptable? m_selectedJournal;
        /// <summary>
        /// Shared by RecupJournalCompta and ModifNom, which each assign a new source here.
        /// FermerPage cancels it, disposes it and sets it back to null.
        /// </summary>
        private CancellationTokenSource? m_cancellationToken;
        private bool m_readOnly = false;
        private bool _editTriggerRowClick;
        private bool m_isCellEditMode = true;
        private bool m_afficheFournisseur = false;
        private bool m_compteActif = false;
        /// <summary>
        /// Text from the search box. An empty or whitespace value lets every row through
        /// _quickFilter.
        /// </summary>
        private string m_searchString = "";
        private bool m_isloading = false;
        /// <summary>
        /// Journals from the last query that returned rows, ordered by jc_code. A query that
        /// returns nothing leaves this list unchanged.
        /// </summary>
        List<JournalComptable?> m_journalComptable = new List<JournalComptable?>();
        List<string> m_events = new();

        /// <summary>
        /// Filled with every loaded journal just after the first load in ChargerPage.
        /// </summary>
        HashSet<JournalComptable?> m_selectedItems = new HashSet<JournalComptable?>();

        [CascadingParameter] 
        MudDialogInstance? MudDialog { get; set; }

        /// <summary>
        /// Wrapper over m_isloading whose setter calls StateHasChanged, so the loading indicator
        /// redraws on each change. Assign this property rather than the field.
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

        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                // Subscribed here and removed in FermerPage, so leaving the page by navigation
                // also releases the query token.
                NavigationManager.LocationChanged += OnLocationChanged;
                // ChargerPage is async void and is not awaited, so initialisation can return
                // before loading ends. ChargerPage catches and shows its own errors.
                ChargerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), false, true, false).ConfigureAwait(false);
            }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (!firstRender)
                    return;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false).ConfigureAwait(false);
            }
        }

        private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
        {
            try
            {
                // Any navigation runs the same cleanup as Dispose: it unsubscribes from the event
                // and cancels the pending query.
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Méthode de nettoyage de la page
        /// </summary>
        public async void Dispose()
        {
            try
            {
                // FermerPage can run twice, once on navigation and once on disposal. The second
                // run finds the token null, and removing a handler that is no longer subscribed
                // does nothing.
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Méthode de fermeture de la page
        /// </summary>
        private async void FermerPage()
        {
            try
            {
                NavigationManager.LocationChanged -= OnLocationChanged;

                if (m_cancellationToken != null)
                {
                    // Reading Token on a source that is already disposed throws
                    // ObjectDisposedException. It is ignored here so that the Dispose call and the
                    // reset to null below still run.
                    try
                    {
                        // Annule le token d'annulation uniquement si le token d'annulation n'est ni annulé ni en cours d'annulation
                        if (!m_cancellationToken.IsCancellationRequested && !m_cancellationToken.Token.IsCancellationRequested)
                        {
                            m_cancellationToken.Cancel();
                        }
                    }
                    catch (ObjectDisposedException ex)
                    {
                    }

                    // Libère les ressources du token d'annulation
                    m_cancellationToken.Dispose();
                    // With the field null, a later FermerPage call skips this whole block.
                    m_cancellationToken = null;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Méthode de chargement de la page
        /// </summary>
        private async void ChargerPage()
        {
            // Set before the try so that the finally block always clears it, even when reading the
            // session fails.
            m_isLoading = true;
            try
            {
                // Vérifier si la session contient les informations
                ProtectedBrowserStorageResult<ExerciceComptable> protface_int;

                // Utilisation asynchrone de la session protégée
                protface_int = await ProtectedSessionStore.GetAsync<ExerciceComptable>("ExerciceComptable");

                // If the session holds no exercise, m_exerciceComptable keeps its previous value.
                if (protface_int.Success && protface_int.Value != null)
                {
                    m_exerciceComptable = protface_int.Value;
                }

                await RecupJournalCompta(m_exerciceComptable.Ec_id.ToString());
                // The selected set starts out holding every journal that was just loaded.
                m_selectedItems = new HashSet<JournalComptable?>(m_journalComptable);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false).ConfigureAwait(false);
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
                // The dialog result is a tuple of the selected journal, the full journal list and
                // the current exercise, so the caller gets all three at once.
                if (m_selectedJournal != null)
                {
                    MudDialog.Close(DialogResult.Ok((m_selectedJournal, m_journalComptable, m_exerciceComptable)));
                }
                else
                {
                    await DialogService.ShowAsync<Divers.DialogErreur>("Erreur", new DialogParameters<Divers.DialogErreur>() { { x => x.m_message, "VOUS DEVEZ SELECTIONNER UN CLIENT CREDIT" } }, new DialogOptions() { BackdropClick = false, CloseButton = true });
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// This overload ignores its string argument and only detaches StateHasChanged from
        /// ThemeService.OnChange. It is separate from the parameterless Dispose above.
        /// </summary>
        public void Dispose(string anne)
        {
            ThemeService.OnChange -= StateHasChanged;
        }

        /// <summary>
        /// Méthode permettant de récupérer les données dans journal_compta
        /// </summary>
        private async Task RecupJournalCompta(string annee_ecritures)
        {
            try
            {
                // In the query below, the CTE collects each journal code that has at least one
                // entry dated between @deb and @fin. The LEFT JOIN keeps every journal and sets
                // m_contient_ecritures to 1 when its code is in that set and to 0 otherwise.
                m_isLoading = true;

                // Requête SQL
                string query_journal = @"
                            WITH PlansComptablesWithEcritures AS (
                                SELECT DISTINCT ec_journal
                                FROM ecriture_comptable
                                WHERE ec_date_ecr BETWEEN @deb AND @fin
                            )
                            SELECT
                                jc.*,
                                CASE
                                    WHEN pce.ec_journal IS NOT NULL THEN CAST(1 AS bit)
                                    ELSE CAST(0 AS bit)
                                END AS m_contient_ecritures
                            FROM
                                journal_comptable jc
                            LEFT JOIN
                                PlansComptablesWithEcritures pce ON jc.jc_code = pce.ec_journal
                            ORDER BY
                                jc.jc_code ASC;";

                // Both bounds are built from the value passed in. With an argument of 2024 they
                // read "2024/01/01" and "2024/31/12", and they are sent as @deb and @fin.
                string deb = $"{annee_ecritures}/01/01";
                string fin = $"{annee_ecritures}/31/12";

                // Initialiser le jeton d'annulation avec un délai de timeout
                m_cancellationToken = new CancellationTokenSource();
                // The query is cancelled after Constantes.m_timeOut_requete seconds, or earlier if
                // FermerPage cancels this source first.
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Classe.Divers.Constantes.m_timeOut_requete));

                IEnumerable<JournalComptable?>? itemQuery = await DataService.QueryAsync<JournalComptable>(query_journal, m_cancellationToken.Token, new { deb, fin });

                // A null or empty result keeps the previous list and shows an error instead of
                // emptying the grid.
                if (itemQuery != null && itemQuery.Any())
                {
                    m_journalComptable = itemQuery.ToList();
                    StateHasChanged();
                }
                else
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", "Lors de la récuparation de journal", false, true, false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false).ConfigureAwait(false);
            }
            finally
            {
                // Clears the flag here too when called from ChargerPage, which clears it again in
                // its own finally block.
                m_isLoading = false;
            }
        }

        /// <summary>
        /// Row filter for the grid. A row matches when the search text is blank, is a prefix of the
        /// code, or appears in the title or the active flag, ignoring case in each test. For
        /// example, the search "VT" matches the code "VTE" as a prefix.
        /// </summary>
        private Func<JournalComptable?, bool> _quickFilter => x =>
        {
            try
            {
                if (string.IsNullOrWhiteSpace(m_searchString)) return true;
                if (x.Jc_code.ToString().StartsWith(m_searchString, StringComparison.OrdinalIgnoreCase)) return true;
                if (x.Jc_intitule.Contains(m_searchString, StringComparison.OrdinalIgnoreCase)) return true;
                if (x.Jc_actif?.Contains(m_searchString, StringComparison.OrdinalIgnoreCase) == true) return true;
                return false;
            }
            catch (Exception ex)
            {
                ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
                return false;
            }
        };

        /// <summary>
        /// Row class function that returns "selected" only for a row equal to m_selectedJournal,
        /// which highlights that row. rowNumber is not used.
        /// </summary>
        private string GestionColonne(JournalComptable? item, int rowNumber)
        {
            try
            {
                if (m_selectedJournal != null && m_selectedJournal.Equals(item))
                    return "selected";
                return string.Empty;
            }
            catch (Exception ex)
            {
                ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
                return string.Empty;
            }
        }

        private async Task GestionClick(DataGridRowClickEventArgs<JournalComptable?> objet)
        {
            try
            {
                // Clicking the selected row again clears the selection, and clicking any other row
                // selects it.
                if (m_selectedJournal != null && m_selectedJournal.Equals(objet.Item))
                {
                    m_selectedJournal = null;
                }
                else
                {
                    m_selectedJournal = objet.Item;
                }

                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false).ConfigureAwait(false);
            }
        }

        private async void ValiderChangementNom(JournalComptable? item)
        {
            try
            {
                // Writes the row's current Jc_intitule to the database under its Jc_code. The
                // success message is shown only if ModifNom does not throw.
                await ModifNom(item.Jc_intitule, item.Jc_code);

                Snackbar.Add($"Le nom du poste {item.Jc_code} a bien été modifié", Severity.Success);

                Snackbar.Configuration.PositionClass = "mud-snackbar-location-bottom-end";
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false).ConfigureAwait(false);
            }
        }

        private async Task ModifNom(string nom, string code)
        {
            try
            {
                string sql_commande_update = "UPDATE journal_comptable SET jc_intitule = @valeur WHERE jc_code = @ID";

                try
                {
                    // Replaces the shared token source, so FermerPage now cancels this update
                    // instead of an earlier query.
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Classe.Divers.Constantes.m_timeOut_requete));

                    // The update runs inside a DataService transaction. On any failure it is
                    // rolled back and the exception is rethrown, so ValiderChangementNom shows the
                    // error instead of the success message.
                    await DataService.BeginTransactionAsync();
                    await DataService.ExecuteAsync(sql_commande_update, m_cancellationToken.Token, new { valeur = nom, ID = code }, DataService.m_currentTransaction);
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
        private async void OuvreDialog()
        {
            try
            {
                var parametre = new DialogParameters();
                // The add dialog gets a callback that reloads the journal list for the exercise
                // current at the time it runs.
                parametre.Add("RefreshData", new Func<Task>(() => RecupJournalCompta(m_exerciceComptable.Ec_id.ToString())));
                // Passes false for m_est_plan_comptable to the add dialog that is shared with the
                // chart of accounts.
                parametre.Add("m_est_plan_comptable", false);
                var dialogREf = await DialogService.ShowAsync<DialogAjoutPlanComptable_Journal>("Ajout d'un journal", parametre, new DialogOptions() { BackdropClick = false, CloseButton = true });
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false).ConfigureAwait(false);
            }
        }
        private async Task OuvreDialogEx()
        {
            try
            {
                var dialogRef = await DialogService.ShowAsync<DialogExerciceComptable>("Changement d'exercice comptable", new DialogOptions() { BackdropClick = false, CloseButton = true });

                // Only a returned ExerciceComptable replaces the current exercise. The journal
                // list shown is not reloaded here, only redrawn.
                if (dialogRef.Result != null)
                {
                    if (await dialogRef.GetReturnValueAsync<ExerciceComptable>() is ExerciceComptable exerciceComptable)
                    {
                        m_exerciceComptable = exerciceComptable;
                    }

                    StateHasChanged();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false).ConfigureAwait(false);
            }
        }
    }
}
