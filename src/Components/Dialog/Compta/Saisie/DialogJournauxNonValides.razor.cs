/*
 * Shows the JournauxNonValides for a date in a Syncfusion grid, lets the user pick one by click,
 * double-click, arrow keys or Enter, and closes the MudBlazor dialog with that journal paired with
 * the date. Initialization subscribes to navigation changes and starts loading, and the first
 * render registers JS keyboard handlers that call back into the JSInvokable methods. Navigation
 * away and disposal both run FermerPage to undo that setup. Search input rebuilds the grid query,
 * then reselects the first row after a delay that a newer keystroke cancels. Most handlers report
 * errors through ClassErreur.AfficheErreur instead of rethrowing.
 */
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Divers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BraleZo.Siteweb.Components.Dialog.Compta.Saisie
{
    public partial class DialogJournauxNonValides : ComponentBase, IDisposable
    {
        /// <summary>
        /// Cascaded by the enclosing MudBlazor dialog; Valider closes it with the chosen result.
        /// </summary>
        [CascadingParameter] private MudDialogInstance MudDialog { get; set; } = default!;
        /// <summary>
        /// Date to load journals for; when null, ChargerPage fetches nothing, the list stays empty
        /// and m_Date remains today.
        /// </summary>
        [Parameter] public DateTime? m_date_param { get; set; }

        /// <summary>
        /// Rows bound to the grid, replaced as a whole by RecupJournalCompta; it can become null
        /// when the loader returns null.
        /// </summary>
        private List<JournauxNonValides> m_JournauxNonValides = new List<JournauxNonValides>();
        private List<string> m_events = new List<string>();
        private HashSet<JournauxNonValides> m_selectedItems = new HashSet<JournauxNonValides>();
        /// <summary>
        /// Journal returned on validation, set by Valider from the grid selection, by row clicks
        /// and by double-clicks.
        /// </summary>
        private JournauxNonValides m_selectedJournal;
        /// <summary>
        /// Created for each load and bounded by the request timeout; FermerPage cancels, disposes
        /// and clears it.
        /// </summary>
        private CancellationTokenSource m_cancellationToken;
        /// <summary>
        /// Date sent back with the journal; starts as today and is overwritten by m_date_param or
        /// the date picker.
        /// </summary>
        private DateTime m_Date = DateTime.Today;
        public String m_searchString { get; set; } = "";
        /// <summary>
        /// Guards isSelecting so that only one arrow-key callback at a time moves the selection.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Query applied to the grid by the search box; null means no filter.
        /// </summary>
        private Query m_searchQuery { get; set; }
        private SfTextBox m_search_textBox { get; set; }
        private bool m_readOnly;
        private bool _editTriggerRowClick;
        private bool m_isCellEditMode;
        private bool m_afficheFournisseur;
        private bool m_compteActif;
        private WhereFilter m_ColumnPredicate = new WhereFilter();
        private List<WhereFilter> Predicate = new List<WhereFilter>();
        /// <summary>
        /// Zero-based position of the selected row within the grid's current view, shared by
        /// clicks, first-row selection and the arrow keys.
        /// </summary>
        private int m_index_ligne_selection;
        private SfGrid<JournauxNonValides> m_grid;
        private MudDataGrid<JournauxNonValides> m_dataGrid = new MudDataGrid<JournauxNonValides>();
        private bool m_isloading;
        /// <summary>
        /// The setter calls StateHasChanged, so every assignment re-renders the loading indicator
        /// straight away.
        /// </summary>
        private bool m_isLoading { get => m_isloading; set { m_isloading = value; StateHasChanged(); } }
        /// <summary>
        /// Replaced on each keystroke; cancelling the previous one stops any pending delayed
        /// reselection from that keystroke.
        /// </summary>
        private CancellationTokenSource? m_searchBar_CancellationTokenSource;
        /// <summary>
        /// Handed to JS so key events can reach the JSInvokable methods; disposed in
        /// DisableKeyboardEvents.
        /// </summary>
        private Microsoft.JSInterop.DotNetObjectReference<DialogJournauxNonValides>? m_dotNetHelper;

        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();

                // Paired with the unsubscription in FermerPage; any navigation tears the dialog
                // down.
                NavigationManager.LocationChanged += OnLocationChanged;

                // ChargerPage is async void and is not awaited, so initialization finishes before
                // the data arrives and the loading flag re-renders when it does.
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
                // Handlers are registered only after the first render, so each instance registers
                // them once.
                if (!firstRender)
                {
                    return;
                }
                await InitKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        {
            try
            {
                // Same teardown as Dispose, so FermerPage can run once for navigation and again at
                // disposal.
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
                // Error handling must stay inside this method, because an exception cannot
                // propagate out of an async void Dispose to the caller.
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
                // Unsubscribing first stops a later navigation from re-entering teardown through
                // this handler.
                NavigationManager.LocationChanged -= OnLocationChanged;

                if (m_cancellationToken != null)
                {
                    // A source that was already disposed throws ObjectDisposedException on access;
                    // swallowing it still lets the dispose and nulling below run.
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
                    catch (ObjectDisposedException) { }
                    m_cancellationToken.Dispose();
                    // Nulling the field makes a second FermerPage call skip this whole block.
                    m_cancellationToken = null;
                }

                m_searchString = "";

                await DisableKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }

        /// <summary>
        /// Sets the loading flag around the fetch; RecupJournalCompta also toggles it, and the
        /// finally here clears it again.
        /// </summary>
        private async void ChargerPage()
        {
            m_isLoading = true;
            try
            {
                // Without a date parameter the grid stays empty until the user acts.
                if (m_date_param.HasValue)
                {
                    m_Date = m_date_param.Value;
                    await RecupJournalCompta();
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
                // The grid's own selection takes priority over m_selectedJournal; with several
                // rows selected, only the first is used.
                var selectedRows = await m_grid.GetSelectedRecordsAsync();
                if (selectedRows != null && selectedRows.Count > 0)
                {
                    m_selectedJournal = selectedRows[0];
                }

                // With nothing selected, an error dialog is shown and this dialog stays open.
                if (m_selectedJournal == null)
                {
                    await DialogService.ShowAsync<DialogErreur>("Erreur", new DialogParameters<DialogErreur> { { x => x.m_message, $"VOUS DEVEZ SELECTIONNER UN JOURNAL" } }, new DialogOptions { BackdropClick = false, CloseButton = true });
                    return;
                }
                // The result is a tuple (journal, date), so the caller must unpack both values.
                MudDialog.Close(DialogResult.Ok((m_selectedJournal, m_Date)));
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async Task RecupJournalCompta()
        {
            try
            {
                m_isLoading = true;

                // Each call makes a fresh source; CancelAfter cancels the request after
                // Constantes.m_timeOut_requete seconds.
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                m_JournauxNonValides = await JournauxNonValides.RecupJournalCompta(m_Date, DataService, DialogService, m_cancellationToken.Token);
                // A null result is treated as a load failure and reported; the field is left null.
                if (m_JournauxNonValides == null)
                {
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", "Lors de la récuparation de journal");
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                m_isLoading = false;
                StateHasChanged();
            }
        }

        private async Task NumeroterEcrituresValides()
        {
            try
            {
                m_isLoading = true;

                // Opens the numbering dialog with m_numeroter set to false; the returned reference
                // is not read, so the loading flag resets as soon as the dialog is shown.
                var parameters = new DialogParameters
                {
                    { "m_numeroter", false }
                };
                var dialogReference = await DialogService.ShowAsync<DialogMajNumeroEcrituresComptablesValidees>("NUMEROTATION DES ECRITURES VALIDEES",
                    parameters,
                             new DialogOptions { BackdropClick = false, CloseButton = true, MaxWidth = MaxWidth.ExtraLarge, FullWidth = true });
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
        /// Filter predicate: an empty search matches every row, otherwise a row matches if Jc_code
        /// as text starts with the term or Jc_intitule contains it, both ignoring case. For
        /// example, "ve" matches code "VE1" or an intitule "Ventes". An exception hides the row.
        /// </summary>
        private Func<JournauxNonValides, bool> _quickFilter => x =>
        {
            try
            {
                if (string.IsNullOrWhiteSpace(m_searchString))
                {
                    return true;
                }
                if (x.Jc_code.ToString().StartsWith(m_searchString, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (x.Jc_intitule.Contains(m_searchString, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Not awaited because the lambda is synchronous; the error display is started and
                // left to run.
                ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return false;
            }
        };

        private async Task SelectPremiereLigne()
        {
            try
            {
                // The current view holds the rows left after filtering; selecting row 0 also
                // resets the cursor so the arrow keys start from the top.
                var m_lignes_grid = await m_grid.GetCurrentViewRecordsAsync();

                if (m_lignes_grid != null && m_lignes_grid.Count > 0)
                {
                    await m_grid.SelectRowAsync(0);
                    m_index_ligne_selection = 0;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async Task OnEndDateChanged(DateTime? newEndDate)
        {
            try
            {
                // Stores the date at midnight; this only updates the returned date and does not
                // reload the journals.
                m_Date = newEndDate.Value.Date;
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Clicking the row that is already selected clears the selection, and clicking any other
        /// row selects it.
        /// </summary>
        private async Task GestionClick(DataGridRowClickEventArgs<JournauxNonValides> objet)
        {
            try
            {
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Returns the CSS class "selected" for the row equal to m_selectedJournal and an empty
        /// string for every other row.
        /// </summary>
        private string GestionColonne(JournauxNonValides item, int rowNumber)
        {
            try
            {
                return m_selectedJournal != null && m_selectedJournal.Equals(item) ? "selected" : string.Empty;
            }
            catch (Exception ex)
            {
                ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Sets the journal before calling Valider, but Valider still prefers the grid's selected
        /// records when there are any.
        /// </summary>
        private async void DoubleClick(Microsoft.AspNetCore.Components.Web.MouseEventArgs args, JournauxNonValides journal)
        {
            try
            {
                m_selectedJournal = journal;
                Valider();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Looks up the clicked row's index by its primary key Jc_code, so the arrow keys continue
        /// from the clicked row.
        /// </summary>
        async public void RecordClickHandler(RecordClickEventArgs<JournauxNonValides> args)
        {
            try
            {
                m_index_ligne_selection = await m_grid.GetRowIndexByPrimaryKeyAsync(args.RowData.Jc_code);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        public async void RecordDoubleClickHandler(RecordDoubleClickEventArgs<JournauxNonValides> args)
        {
            try
            {
                // Valider overrides this with the grid's first selected record when one exists.
                m_selectedJournal = args.RowData;
                await Valider();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async Task OnDataBound(object args)
        {
            // Resizes the grid through the shared JS helper after every data bind.
            await Constantes.SetInitialGridHeight(JSRuntime);
        }

        private async void OnInput_Searchbar(InputEventArgs args)
        {
            try
            {
                // Annule la tâche existante si elle est encore en cours
                m_searchBar_CancellationTokenSource?.Cancel();
                m_searchBar_CancellationTokenSource = new CancellationTokenSource();

                // Lower-cased here, and each filter below also ignores case.
                var searchTerm = args.Value?.ToString().ToLower();

                // Appliquer le filtre
                if (!string.IsNullOrWhiteSpace(searchTerm))
                {
                    var predicates = new List<WhereFilter>();
                    // The OR of these two filters keeps a row when Ec_id starts with or contains
                    // the term.
                    predicates.Add(new WhereFilter() { Field = "Ec_id", Operator = "startswith", value = searchTerm, IgnoreCase = true });
                    predicates.Add(new WhereFilter() { Field = "Ec_id", Operator = "contains", value = searchTerm, IgnoreCase = true });
                    WhereFilter? Predicate = WhereFilter.Or(predicates);

                    m_searchQuery = new Query().Where(Predicate);
                }
                else
                {
                    // An empty term drops the query and clears the grid search, so every row shows
                    // again.
                    m_searchQuery = null;
                    await m_grid.SearchAsync("");
                }

                // Exécuter l'action en tâche de fond avec annulation possible
                _ = Task.Run(async () => await UpdateGridSelectionAsync());
            }
            catch (TaskCanceledException)
            {
                // La tâche a été annulée, pas besoin de gérer cela explicitement ici
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }


        /// <summary>
        /// Runs outside the renderer's context through Task.Run, so grid selection and focus are
        /// sent back through InvokeAsync. The 500 ms delay uses the current keystroke's token, so
        /// in a burst of typing only the last keystroke reaches the reselection.
        /// </summary>
        private async Task UpdateGridSelectionAsync()
        {
            try
            {
                // Attendre un peu pour laisser le temps à l'appel à InvokeAsync de s'exécuter
                await Task.Delay(500, m_searchBar_CancellationTokenSource.Token);

                // Appel pour sélectionner la première ligne
                var records = await m_grid?.GetCurrentViewRecordsAsync();
                // Rows are reselected only when the filtered view is not empty.
                if (records != null && records.Count > 0)
                {
                    await InvokeAsync(async () =>
                    {
                        await SelectPremiereLigne();
                    });
                }

                // Optionnel : attendre un peu avant de donner le focus au TextBox
                await Task.Delay(100, m_searchBar_CancellationTokenSource.Token);
                // Focus returns to the search box so that typing and arrow keys keep working after
                // the grid selection.
                await InvokeAsync(async () =>
                {
                    await m_search_textBox.FocusAsync(); // Appel async directement
                });

            }
            catch (TaskCanceledException)
            {
                // Annulé, ne rien faire
            }
        }

        //navigation dans les colonnes du grid

        private async Task InitKeyboardEvents()
        {
            // The reference lets JS call the JSInvokable methods below; "dialog" is passed as the
            // second argument to registerKeyEvents.
            m_dotNetHelper = Microsoft.JSInterop.DotNetObjectReference.Create(this);
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "dialog");
        }

        private async Task DisableKeyboardEvents()
        {
            try
            {
                // Skipped when the handlers were never registered, for example if teardown runs
                // before the first render.
                if (m_dotNetHelper != null)
                {
                    await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
                    m_dotNetHelper?.Dispose();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Callable from JS but does nothing with the key.
        /// </summary>
        [Microsoft.JSInterop.JSInvokable("OnKeyDown")]
        public async void OnKeyDown(string key)
        {
        }

        /// <summary>
        /// True while an arrow move is waiting on the grid; a key that arrives meanwhile is
        /// dropped, not queued, so the cursor moves at most one row per move.
        /// </summary>
        private bool isSelecting = false;

        [Microsoft.JSInterop.JSInvokable("FlecheHaut_clicked")]
        public async void FlecheHaut_clicked()
        {
            // The flag is tested and set under the lock so that two overlapping callbacks cannot
            // both pass the check.
            lock (_lock)
            {
                if (isSelecting)
                {
                    return;
                }

                isSelecting = true;
            }

            try
            {
                List<JournauxNonValides> m_lignes_grid = await m_grid.GetCurrentViewRecordsAsync();
                if (m_lignes_grid != null && m_lignes_grid.Count > 0)
                {
                    // At index 0 the key does nothing; the selection does not wrap to the last
                    // row.
                    if (m_index_ligne_selection > 0)
                    {
                        m_index_ligne_selection--;

                        await m_grid.SelectRowAsync(m_index_ligne_selection);
                        await m_search_textBox.FocusAsync(); // Remettre le focus dans le TextBox pour éviter les effets de clic ailleurs
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                // Relâche l'empêchement de navigation en sortant du bloc lock
                lock (_lock)
                {
                    isSelecting = false;
                }
            }
        }

        [Microsoft.JSInterop.JSInvokable("FlecheBas_clicked")]
        public async void FlecheBas_clicked()
        {
            lock (_lock)
            {
                if (isSelecting)
                {
                    return;
                }

                isSelecting = true;
            }

            try
            {
                List<JournauxNonValides> m_lignes_grid = await m_grid.GetCurrentViewRecordsAsync();
                if (m_lignes_grid != null && m_lignes_grid.Count > 0)
                {
                    // Stops at the last row; with 5 rows in view the index goes no further than 4.
                    if (m_index_ligne_selection < (m_lignes_grid.Count - 1))
                    {
                        m_index_ligne_selection++;

                        await m_grid.SelectRowAsync(m_index_ligne_selection);

                        await m_search_textBox.FocusAsync(); // Remettre le focus dans le TextBox pour éviter les effets de clic ailleurs
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                // Relâche l'empêchement de navigation en sortant du bloc lock
                lock (_lock)
                {
                    isSelecting = false;
                }
            }
        }

        /// <summary>
        /// Registered for JS but intentionally has no effect.
        /// </summary>
        [Microsoft.JSInterop.JSInvokable("FlecheGauche_clicked")]
        public async void FlecheGauche_clicked()
        {
            try
            {
                //ne rien faire
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Registered for JS but intentionally has no effect.
        /// </summary>
        [Microsoft.JSInterop.JSInvokable("FlecheDroite_clicked")]
        public async void FlecheDroite_clicked()
        {
            try
            {
                // ne rien faire
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Enter validates whatever row is selected in the grid, exactly as the validate action
        /// does.
        /// </summary>
        [Microsoft.JSInterop.JSInvokable("Enter_Press")]
        public async void Enter_Press()
        {
            try
            {
                await Valider();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
    }
}
