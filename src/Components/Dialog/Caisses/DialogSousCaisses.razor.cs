/*
 * Displays the Sous_caisse records of the caisse given by m_caisse in a Syncfusion grid inside a
 * MudBlazor dialog, and closes the dialog with the record the user picks. Initialization
 * subscribes to navigation changes and starts ChargerPage, which loads the records through
 * RecupSous_caisses and filters them into the displayed list with TrierListe. After the first
 * render, keyboard events are routed from JavaScript to the JSInvokable handlers, which move the
 * selected row and validate. Typing in the search box refilters the list, then a debounced
 * background task selects the first visible row. FermerPage undoes the subscriptions and is
 * reached from Cancel, Dispose and navigation alike.
 */
using Blazored.LocalStorage;
using BraleZo.Siteweb.Classe.Caisses;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Classe.Parametres;
using BraleZo.Siteweb.Components.Dialog;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;

namespace BraleZo.Siteweb.Components.Dialog.Caisses
{
    public partial class DialogSousCaisses: ComponentBase, IDisposable
    {
        //variables de modification
        private System.Threading.CancellationTokenSource? m_cancellationToken;
        /// <summary>
        /// Value returned by the dialog; it stays null when nothing is selected, so Valider can
        /// close with Ok(null).
        /// </summary>
        private Classe.Caisses.Sous_caisse? m_selectedSous_caisse;
        /// <summary>
        /// Index of the selected row within the grid's current view; clicks, SelectPremiereLigne
        /// and the arrow handlers keep it in step with the grid selection.
        /// </summary>
        private int m_index_ligne_selection = 0;
        private bool m_isloading = false;
        private Query m_searchQuery { get; set; }
        /// <summary>
        /// Current filter text read by TrierListe; FermerPage resets it to an empty string.
        /// </summary>
        private string m_num_Sous_caisse = "";
        /// <summary>
        /// Replaced by a title naming the caisse once its records are loaded.
        /// </summary>
        private string m_titre { get; set; } = "Sous caisses";
        [CascadingParameter] MudDialogInstance MudDialog { get; set; }
    
        // variables de données
        [Parameter] public int m_caisse { get; set; }
        /// <summary>
        /// Full list loaded for the caisse; filtering never changes it, so clearing the search
        /// restores every record.
        /// </summary>
        public List<Classe.Caisses.Sous_caisse>? m_liste_Sous_caisses { get; set; }
        /// <summary>
        /// List bound to the grid; after loading it is the same instance as the full list until
        /// TrierListe replaces it with a new filtered list.
        /// </summary>
        private List<Classe.Caisses.Sous_caisse> m_liste_Sous_caisses_affiches = new();

        // Searching Data
        private WhereFilter m_ColumnPredicate = new WhereFilter();
        private List<WhereFilter> Predicate = new List<WhereFilter>();
        /// <summary>
        /// Debounce source for the search box: each keystroke cancels the previous source and
        /// creates a new one, so only the last keystroke's UpdateGridSelectionAsync survives its
        /// delays.
        /// </summary>
        private System.Threading.CancellationTokenSource? m_searchBar_CancellationTokenSource;
        /// <summary>
        /// Guards isSelecting, since the arrow handlers are async void and can be entered again
        /// before an earlier call finishes.
        /// </summary>
        private readonly object _lock = new object();

        SfGrid<Classe.Caisses.Sous_caisse>? m_grid;
        SfTextBox? m_search_textBox;

        /// <summary>
        /// Every assignment triggers a re-render, so the loading indicator updates as soon as the
        /// flag changes.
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

        // javascript interop
        private DotNetObjectReference<DialogSousCaisses>? m_dotNetHelper;
        /// <summary>
        /// True while an arrow handler is moving the selection; a second key press arriving
        /// meanwhile is dropped instead of queued.
        /// </summary>
        private bool isSelecting = false;


        /// <summary>
        /// ChargerPage is async void and is not awaited, so initialization returns before the
        /// records are loaded; the m_isLoading setter re-renders when loading ends.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();

                // Abonnement à l'événement LocationChanged
                NavigationManager.LocationChanged += OnLocationChanged;

                ChargerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page",ex.ToString(),false,true,false);
            }
        }
      
        /// <summary>
        /// The grid and search box references are only assigned once rendering has happened, which
        /// is why keyboard registration and focusing wait for the first render and are not repeated
        /// afterwards.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                    await InitKeyboardEvents();

                    await Task.Delay(500);

                    await m_search_textBox.FocusAsync();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Runs when the user navigates away while the dialog is open, so JavaScript callbacks and
        /// the cancellation source are released even if the dialog is not closed through its
        /// buttons.
        /// </summary>
        private async void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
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
        /// Dispose, Cancel and OnLocationChanged all lead to FermerPage, so it may run several
        /// times for one dialog.
        /// </summary>
        public async void Dispose()
        {
            try
            {
                FermerPage();  // Appelez votre méthode de nettoyage
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        private async void FermerPage()
        {
            try
            {
                // Removing a handler that is no longer subscribed has no effect, so repeated calls
                // are harmless here.
                NavigationManager.LocationChanged -= OnLocationChanged;
                            
                // dispose de la cancellation du cancellationtoken
                if (m_cancellationToken != null)
                {
                    try
                    {
                        // The source may already be cancelled or disposed; ObjectDisposedException
                        // is swallowed so disposal still proceeds.
                        if (!m_cancellationToken.IsCancellationRequested && !m_cancellationToken.Token.IsCancellationRequested)
                        {
                            m_cancellationToken.Cancel();
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                    }

                    m_cancellationToken.Dispose();
                    // Setting the field to null makes a later call to FermerPage skip this whole
                    // block.
                    m_cancellationToken = null;
                }

                // reset des filtres
                m_num_Sous_caisse = "";
                // Stops JavaScript from calling back into this component after it closes.
                await DisableKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Wraps loading with the loading flag; the finally block clears it even when
        /// RecupSous_caisses fails.
        /// </summary>
        private async void ChargerPage()
        {
            m_isLoading = true;
            try
            {
                await RecupSous_caisses();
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
        /// The row currently selected in the grid takes precedence; when the grid has no selection,
        /// the value set earlier (for example by a double click) is returned.
        /// </summary>
        private async Task Valider()
        {
            try
            {
                List<Classe.Caisses.Sous_caisse>? select = await m_grid.GetSelectedRecordsAsync();
                if (select != null && select.Count > 0)
                {
                    m_selectedSous_caisse = select[0];
                }
                MudDialog.Close(DialogResult.Ok(m_selectedSous_caisse));
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// FermerPage runs first so the keyboard registration is removed before the dialog closes.
        /// </summary>
        private async void  Cancel()
        {
            try
            {
                FermerPage();
                MudDialog.Cancel();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        /// <summary>
        /// When m_caisse is zero or negative nothing is fetched: the full list stays null,
        /// TrierListe does nothing and the default title remains.
        /// </summary>
        private async Task RecupSous_caisses()
        {
            try
            {
                m_isLoading = true;
                if(m_caisse > 0)
                {
                    m_liste_Sous_caisses = await Classe.Caisses.Sous_caisse.RecupererSousCaissesCaisse(m_caisse, DataService, DialogService);
                    m_liste_Sous_caisses_affiches = m_liste_Sous_caisses;
                    m_titre = "CAISSE " + m_caisse.ToString() + " : Choix de la sous-caisse";
                }              

                await TrierListe();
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
        /// Tri de la liste des Sous_caisses
        /// </summary>
        /// <returns></returns>
        private async Task TrierListe()
        {
            try
            {
                // With a null or empty full list, the displayed list is left as it is and the grid
                // is not refreshed, but StateHasChanged still runs in finally.
                if (m_liste_Sous_caisses != null && m_liste_Sous_caisses.Count > 0)
                {
                    IEnumerable <Classe.Caisses.Sous_caisse> liste = m_liste_Sous_caisses;

                    if (m_num_Sous_caisse.Trim().Length > 0)
                    {
                        // A record matches when the filter occurs inside its Sc_id digits or,
                        // ignoring case, inside Sc_libelle; for example "120" matches ids 120 and
                        // 1205, or a label containing "120".
                        liste = liste.Where(x => x.Sc_id.ToString().Contains(m_num_Sous_caisse.Trim())|| x.Sc_libelle.Contains(m_num_Sous_caisse.Trim(), StringComparison.OrdinalIgnoreCase));
                    }

                    m_liste_Sous_caisses_affiches = liste.ToList();

                    // The grid is refreshed so it picks up the newly assigned displayed list.
                    await m_grid.Refresh();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }
        }

        /// <summary>
        /// Selects row 0 of the current view and resets the tracked index to match, so the arrow
        /// keys start from the top; nothing happens when the view is empty.
        /// </summary>
        private async Task SelectPremiereLigne()
        {
            try
            {
                List<Classe.Caisses.Sous_caisse>? cvr = await m_grid.GetCurrentViewRecordsAsync();

                if (cvr != null && cvr.Count > 0)
                {
                    await m_grid.SelectRowAsync(0);
                    m_index_ligne_selection = 0;         
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }

        }

        private async void OnCellEdit(CellEditArgs<Classe.Caisses.Sous_caisse> args)
        {

        }

        /// <summary>
        /// Méthode permettant de modifier la liste affichée en fonction du texte écrit dans la barre de recherche
        /// </summary>
        /// <param name="args"></param>
        private async void OnInput_Searchbar(InputEventArgs args)
        {
            try
            {
                m_searchBar_CancellationTokenSource?.Cancel();
                m_searchBar_CancellationTokenSource = new CancellationTokenSource();

                // Lowercasing only matters for the Sc_id comparison; the label comparison already
                // ignores case.
                var searchValue = args.Value?.ToString().ToLower().Trim();

                // Filtering reruns only for empty input or more than two characters: "a" or "ab"
                // keep the previous filter, "" clears it and shows all records, "abc" filters.
                if (string.IsNullOrWhiteSpace(searchValue) || searchValue.Length > 2)
                {
                    m_num_Sous_caisse = searchValue;
                    await TrierListe();
                }

                // 💡 Lancer la tâche en arrière-plan avec `Task.Run`
                _ = Task.Run(async () => { await UpdateGridSelectionAsync(); });
            }
            catch(TaskCanceledException)
            {
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
           
        }

        private async Task UpdateGridSelectionAsync()
        {
            try
            {
                // A keystroke within 400 ms cancels this token, ending the task through
                // TaskCanceledException before anything is selected.
                await Task.Delay(400, m_searchBar_CancellationTokenSource.Token);

                List<Classe.Caisses.Sous_caisse>? cvr = await m_grid?.GetCurrentViewRecordsAsync();

                if (cvr != null && cvr.Count > 0)
                {
                    // ✅ Utilisation de InvokeAsync pour exécuter du code Blazor dans le bon thread
                    await InvokeAsync(async () =>
                    {
                        await SelectPremiereLigne();
                    });
                }

                // Ajout d'un délai pour laisser le navigateur 	traiter l'action	avant de redonner le focus
                await Task.Delay(100, m_searchBar_CancellationTokenSource.Token); // Ajustez le délai si nécessaire

                await InvokeAsync(async () =>
                {
                    await m_search_textBox.FocusAsync();
                });
            }
            catch (TaskCanceledException)
            {
            }
        }

        /// <summary>
        /// Méthode de sélection de la ligne dans le datagrid
        /// </summary>
        /// <param name="args"></param>
        public async void RecordClickHandler(RecordClickEventArgs<Classe.Caisses.Sous_caisse> args)
        {
            try
            {               
                // Looks up the row index from the Sc_id primary key, so arrow navigation continues
                // from the clicked row.
                m_index_ligne_selection = await m_grid.GetRowIndexByPrimaryKeyAsync(args.RowData.Sc_id);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Méthode de validation de la ligne par double clic dans le datagrid
        /// </summary>
        /// <param name="args"></param>
        public async void RecordDoubleClickHandler(RecordDoubleClickEventArgs<Classe.Caisses.Sous_caisse> args)
        {
            try
            {
                // Valider prefers the grid's selected row; this assignment is what is returned if
                // the grid reports no selection.
                m_selectedSous_caisse = args.RowData;
                await Valider();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        public async Task CellSelectHandler(Syncfusion.Blazor.Grids.CellSelectEventArgs<Classe.Caisses.Sous_caisse> args)
        {
        }

        /// <summary>
        /// gestion de l'affichage du pagecontainer qui peut se réduire automatiquement
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private async Task OnDataBound(object args)
        {
            // Called on each data bind, so the grid height is recalculated after every filter
            // change.
            await Constantes.SetInitialGridHeight(JSRuntime);
        }

        #region Keydown
        /// <summary>
        /// initialisation des événements clavier
        /// </summary>
        /// <returns></returns>
        private async Task InitKeyboardEvents()
        {
            // The reference lets the JavaScript side call the JSInvokable methods of this instance
            // by name; the "dialog" argument is passed to registerKeyEvents as is.
            m_dotNetHelper = DotNetObjectReference.Create(this);
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "dialog");
        }

        /// <summary>
        /// Raz des keydown
        /// </summary>
        /// <returns></returns>
        private async Task DisableKeyboardEvents()
        {
            try
            {
                if (m_dotNetHelper != null)
                {
                    // Unregister before disposing the reference so JavaScript stops calling into
                    // this instance before the reference is released.
                    await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
                    m_dotNetHelper.Dispose();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        [JSInvokable("OnKeyDown")]
        public async void OnKeyDown(string? key)
        {
        }

        [JSInvokable("FlecheHaut_clicked")]
        public async void FlecheHaut_clicked()
        {
            // Only the flag check and set are inside the lock, since awaiting is not allowed
            // inside a lock block; the asynchronous grid work runs outside it.
            lock (_lock) // Empêche l'exécution simultanée
            {
                if (isSelecting) return; // Sort si déjà en train de sélectionner
                isSelecting = true;
            }

            try
            {
                List<Classe.Caisses.Sous_caisse>? cvr = await m_grid.GetCurrentViewRecordsAsync();

                // Moves up only when a row above exists: at index 0 the key does nothing.
                if (cvr != null && cvr.Count > 0 && m_index_ligne_selection > 0)
                {
                    m_index_ligne_selection--;                   
                    await m_grid.SelectRowAsync(m_index_ligne_selection);
                    // Focus returns to the search box so the user can keep typing after moving the
                    // selection.
                    await m_search_textBox.FocusAsync();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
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
            lock (_lock) // Empêche l'exécution simultanée
            {
                if (isSelecting) return; // Sort si déjà en train de sélectionner
                isSelecting = true;
            }

            try
            {
                List<Classe.Caisses.Sous_caisse>? cvr = await m_grid.GetCurrentViewRecordsAsync();

                // Moves down only when a row below exists: with 5 visible rows, index 4 stays
                // where it is.
                if (cvr != null && cvr.Count > 0 && m_index_ligne_selection < (cvr.Count - 1))
                {
                    m_index_ligne_selection++;                    
                    await m_grid.SelectRowAsync(m_index_ligne_selection);
                    await m_search_textBox.FocusAsync();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        [JSInvokable("Enter_Press")]
        public async void Enter_Press()
        {
            try
            {
                // Enter validates through the same path as the validation button, returning the
                // selected row.
                Valider();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        #endregion
    }
}
