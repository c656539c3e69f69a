/*
 * Shows a dialog for choosing one accounting year (exercice comptable) from a Syncfusion grid with
 * a search box, and returns the choice to the caller. OnInitializedAsync subscribes to navigation
 * and starts ChargerPage. ChargerPage reads any year saved in protected session storage, loads the
 * table through RecupExerciceCompta, and works out which row the grid preselects. After the first
 * render, JavaScript key events are registered with a DotNetObjectReference. Arrow keys and Enter
 * come back through the JSInvokable methods, which move m_index_ligne_selection and call Valider,
 * and Valider stores the year in the session and closes the MudBlazor dialog. FermerPage can be
 * reached from Cancel, navigation or Dispose, and may run more than once: it cancels the query
 * token and unregisters the key events.
 */
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Divers;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Navigations;
using Syncfusion.Blazor.Popups;
using System.Linq.Expressions;
using Query = Syncfusion.Blazor.Data.Query;

namespace BraleZo.Siteweb.Components.Dialog.Compta
{

    /// <summary>
    /// Composant de boîte de dialogue représentant une sélection d un exercice comptable
    /// </summary>
    public class DialogExerciceComptable : ComponentBase, IDisposable
    {
        // Composants inject√©s √† partir de ComponentBase

        #region Services

        [Inject] private ProtectedSessionStorage ProtectedSessionStore { get; set; } = default!;
        [Inject] private CircuitStateService CircuitStateService { get; set; } = default!;
        [Inject] private IUpdateService UpdateService { get; set; } = default!;
        [Inject] private IMessageService MessageService { get; set; } = default!;
        [Inject] private PDFService PDFService { get; set; } = default!;
        [Inject] private ODSService ODSService { get; set; } = default!;
        [Inject] private CSVService CSVService { get; set; } = default!;
        [Inject] private ExcelService ExcelService { get; set; } = default!;
        [Inject] private IEmailService EmailService { get; set; } = default!;
        [Inject] private IFileDownloadService FileDownloadService { get; set; } = default!;
        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        [Inject] private NavigationManager NavigationManager { get; set; } = default!;
        [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; } = default!;
        [Inject] private IDataService DataService { get; set; } = default!;
        [Inject] private IThemeService ThemeService { get; set; } = default!;
        [Inject] private AuthService AuthService { get; set; } = default!;
        [Inject] private UtilisateurService UtilisateurService { get; set; } = default!;
        [Inject] private ParametresService ParametresService { get; set; } = default!;
        [Inject] private IUtilService UtilService { get; set; } = default!;
        // Injection pour Mudood

        [Inject] private IDialogService DialogService { get; set; } = default!;
        [Inject] private Blazored.LocalStorage.ILocalStorageService LocalStorage { get; set; } = default!;
        [Inject] private HttpClient HttpClient { get; set; } = default!;
        [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; } = default!;
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;

        /// <summary>
        /// Supplied by the enclosing MudBlazor dialog host. Valider closes it with an Ok result
        /// carrying the chosen year, and Cancel closes it with a cancel result, so the caller
        /// learns the outcome through this instance.
        /// </summary>
        [CascadingParameter] private MudDialogInstance MudDialog { get; set; } = default!;

        // Injection pour Syncfusion
        [Inject] SfDialogService DialogSfService { get; set; } = default!;

        #endregion

        #region Proprietes page

        private MudTable<ExerciceComptable> mudTable = default!;
        /// <summary>
        /// Rows from RecupExerciceCompta, bound as the grid's DataSource. They stay null if the
        /// query fails or returns nothing. Their order is the order behind every row index this
        /// class computes.
        /// </summary>
        IEnumerable<ExerciceComptable>? m_exCompta = default;
        /// <summary>
        /// Two-way bound to the search box through Value and ValueChanged, and reset by FermerPage.
        /// Filtering does not read it: OnInput_Searchbar builds the query from the input event's
        /// own value.
        /// </summary>
        public string m_searchString { get; set; } = "";
        /// <summary>
        /// When true (the default), Valider refuses to close without a selected year and shows an
        /// error dialog instead. When false, it closes with an Ok result even if the selection is
        /// null.
        /// </summary>
        [Parameter] public bool m_forcer_selection { get; set; } = true;
        /// <summary>
        /// The year Valider stores and returns. It is set from session storage, from the first year
        /// with a null Ec_cloture, from a double click, or from the grid's selected row at the
        /// moment Valider runs.
        /// </summary>
        private ExerciceComptable? m_selectedExerciceComptable = default!;
        /// <summary>
        /// Set by RecupExerciceCompta when the query gives back no rows.
        /// </summary>
        private string m_Erreur = default!;
        List<string> clickedEvents = new();

        /// <summary>
        /// Gestion d'annulation lors de probl√®me de connexion √† la base de donn√©es
        /// </summary>
        private CancellationTokenSource? m_cancellationToken;

        /// <summary>
        /// Index ligne en cours de selection dans la grille des exercices
        /// </summary>
        private int m_index_ligne_selection = 0;

        /// <summary>
        /// Index derni√®re ligne en cours de r√©cup√©ration lors du scroll pour la recherche
        /// </summary>
        private int m_index_derniere_ligne { get; set; } = -1;

        DotNetObjectReference<DialogExerciceComptable>? m_this = default!;

        /// <summary>
        /// permet d utiliser clavier sur grille
        /// </summary>
        private Action m_cleanup { get; set; } = default!;

        /// <summary>
        /// V√©rifie si la page est en cours de chargement
        /// </summary>
        private bool m_isloading = false;

        /// <summary>
        /// Indique le chargement et rafraîchit l'affichage
        /// </summary>
        private bool m_isLoading
        {
            get { return m_isloading; }
            set
            {
                m_isloading = value;
                // Every write re-renders the component, so setting the flag at the start and end
                // of a load shows and hides the loading state without a separate StateHasChanged
                // call.
                StateHasChanged();
            }
        }

        /// <summary>
        /// Cancelled and replaced on every keystroke in OnInput_Searchbar. Only the last
        /// keystroke's UpdateGridSelectionAsync gets through its delays, which gives the debounce.
        /// </summary>
        private CancellationTokenSource m_searchBar_CancellationTokenSource = default!;


        /// <summary>
        /// Passed to the grid as its Query parameter. Null means no filter; otherwise it holds an
        /// OR of startswith and contains conditions on Ec_id, built from the typed text.
        /// </summary>
        private Syncfusion.Blazor.Data.Query m_searchQuery { get; set; } = default!;
        private Syncfusion.Blazor.Data.WhereFilter m_ColumnPredicate = new WhereFilter();
        private List<WhereFilter> Predicate = new List<WhereFilter>();

        #endregion

        #region Composants
        /// <summary>
        /// Filled by the reference capture in BuildContenuDialog, so it only exists after the first
        /// render. Valider, the selection helpers and the arrow handlers all call into it.
        /// </summary>
        private SfGrid<ExerciceComptable> m_grid = default!;
        private SfTextBox m_search_textBox = default!;

        #endregion

        #region R√©f√©rences cycle de vie vb
        /// <summary>
        /// permet d utiliser clavier sur grille
        /// </summary>
        private DotNetObjectReference<DialogExerciceComptable> m_dotNetHelper = default!;
        /// <summary>
        /// Set and checked under _lock by the up and down arrow handlers. A key repeat that arrives
        /// while an earlier SelectRowAsync is still awaited is dropped, so the index cannot move
        /// twice.
        /// </summary>
        private bool isSelecting = false;
        #endregion

        // Variables personalis√©es
        readonly private object _lock = new();

        // ¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤
        // INIT
        // ¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤
        #region Composants Lifecycle
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();

                // Pairs with the unsubscribe at the start of FermerPage. Any navigation while the
                // dialog is open then runs FermerPage through OnLocationChanged.
                NavigationManager.LocationChanged += OnLocationChanged;
                // ChargerPage is async void and is not awaited. Initialization returns while the
                // session read and the query are still running. Their exceptions are handled
                // inside ChargerPage, not by the catch below.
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
                // Registering the JavaScript key handlers needs the rendered page, so it happens
                // once after the first render rather than during initialization.
                if (firstRender)
                {
                    // Code √† ex√©cuter qu une seule fois
                    await InitKeyboardEvents();
                }
            }
            catch (Exception ex)
            {

                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Runs on any navigation. It releases the query token and the keyboard hooks, but it does
        /// not close the MudBlazor dialog itself.
        /// </summary>
        private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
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
        /// Called by the framework when the component is removed. FermerPage may already have run
        /// through Cancel or navigation, which is why it handles a null token and a null .NET
        /// reference.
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
        /// Ferme la page
        /// </summary>
        private async void FermerPage()
        {
            try
            {
                //  Se d√©connecter de l'événement LocationChanged pour √©viter l'ex√©cution de FermerPage()
                NavigationManager.LocationChanged -= OnLocationChanged;

                // The source belongs to the last query started by RecupExerciceCompta. Cancelling
                // it stops a query that is still running. The source is then disposed and cleared,
                // so a second FermerPage call skips this block.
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
                        // Je ne fais rien, c est juste au cas o√π le cancellationTokenSource a d√©ja √©t√© disposed
                    }
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }

                // Only the bound text is cleared; m_searchQuery keeps whatever filter was built
                // last.
                m_searchString = "";
                await DisableKeyboardEvents();
            }
            catch (Exception ex)
            {

                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }

        }
        #endregion

        // ¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤
        // Page 
        // ¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤
        #region Page
        private async void ChargerPage()
        {
            // Set before the first await, so a render showing the loading state happens while
            // session storage is read.
            m_isLoading = true; // Initialiser le chargement
            try
            {
                // Restorer l'exercie copmtable de la session
                var exerciceStocker = await ProtectedSessionStore.GetAsync<ExerciceComptable>("ExerciceComptable");
                // Success is false when nothing is stored under the key. In that case
                // RecupExerciceCompta(true) picks a default year instead.
                if (exerciceStocker.Success)
                {


                    // With a stored year, the list is loaded without a default selection, and the
                    // stored object becomes the selection. It is a separately deserialized
                    // instance, so the code below finds its row by comparing Ec_id values, not by
                    // comparing the objects.
                    await RecupExerciceCompta(false);
                    m_selectedExerciceComptable = exerciceStocker.Value;
                }
                else
                {
                    await RecupExerciceCompta(true);
                }

                if (m_exCompta != null && m_exCompta.Count() > 0)
                {

                    // The index is passed to the grid as SelectedRowIndex. It points at the chosen
                    // year when one is set, otherwise at the last year. For example, 4 years give index 3.
                    m_index_derniere_ligne = m_exCompta.Count() - 1;
                    ExerciceComptable? exerciceChoisi = m_selectedExerciceComptable;
                    if (exerciceChoisi != null)
                    {
                        // FindIndex gives -1 if the stored year is no longer in the list. The grid
                        // then keeps the last row, and m_index_ligne_selection keeps its earlier
                        // value. Example without a stored year: with four years and the open one
                        // at position 2, both indexes end up as 2.
                        int index_choisi = m_exCompta.ToList().FindIndex(ec => Equals(ec.Ec_id, exerciceChoisi.Ec_id));
                        if (index_choisi >= 0)
                        {
                            m_index_derniere_ligne = index_choisi;
                            m_index_ligne_selection = index_choisi;
                        }
                    }
                }

                // The short pause leaves time for the first render to capture m_search_textBox
                // before it gets focus. If the reference were still missing, the call would throw
                // and the catch would report it.
                await Task.Delay(200);
                await m_search_textBox!.FocusAsync();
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
        /// Resize la grid
        /// </summary>
        private async Task ResizeGrid()
        {
            try
            {
                // Calls a JavaScript function by name. It must be loaded in the host page, or the
                // call throws and the error is reported by the catch.
                await JSRuntime.InvokeVoidAsync("adjustGridContainerHeight");
                StateHasChanged();
            }
            catch (Exception ex)
            {

                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        #endregion

        // ¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤
        // ACTIONS
        // EVENEMENTS


        #region Actions

        /// <summary>
        /// Valider la sélection de l'exercice comptable
        /// </summary>
        private async Task Valider()
        {
            try
            {
                // The grid's current selection takes priority over the field. A row reached with
                // the arrow keys, which only call SelectRowAsync, is therefore what gets returned.
                // With no grid selection, the field's earlier value is kept.
                if (await m_grid.GetSelectedRecordsAsync() is List<ExerciceComptable> selectedRecords && selectedRecords.Count > 0)
                {
                    m_selectedExerciceComptable = selectedRecords[0];
                }
                if (m_selectedExerciceComptable == null && m_forcer_selection == true)
                {
                    await DialogService.ShowAsync<DialogErreur>("Erreur",
                    new DialogParameters<DialogErreur>
                    {
                                    { x => x.m_message, $"VOUS DEVEZ SELECTIONNER UN EXERCICE COMPTABLE" },
                    }
                    , new MudBlazor.DialogOptions { BackdropClick = false, CloseButton = true });
                    return;
                }

                // Saved before closing, so the next time the dialog opens in the same browser
                // session, ChargerPage preselects this year.
                await ProtectedSessionStore.SetAsync("ExerciceComptable", m_selectedExerciceComptable!);


                // The Ok result carries the year object to whoever awaited the dialog.
                MudDialog.Close(DialogResult.Ok(m_selectedExerciceComptable));
            }
            catch (Exception ex)
            {

                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Annuler 
        /// </summary>
        private async void Cancel()
        {
            try
            {
                FermerPage();
                // FermerPage is async void, so the dialog is cancelled without waiting for the key
                // handlers to be unregistered.
                MudDialog.Cancel();
            }
            catch (Exception ex)
            {

                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async Task GestionClick(DataGridRowClickEventArgs<ExerciceComptable> objet)
        {
            try
            {
                if (m_selectedExerciceComptable != null && m_selectedExerciceComptable.Equals(objet))
                {
                    m_selectedExerciceComptable = null;
                }
                else
                {
                    m_selectedExerciceComptable = objet.Item;

                    m_index_ligne_selection = m_exCompta.ToList().IndexOf(m_selectedExerciceComptable);
                }

                StateHasChanged();
            }
            catch (Exception ex)
            {

                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }

        }


        /// <summary>
        /// Récupère la classe associée à l'exercice comptable
        /// </summary>
        private string GestionColonne(ExerciceComptable element, int row)
        {
            try
            {
                // Gives the CSS class "selected" to the row that equals the current selection and
                // no class to every other row. The method is synchronous, so an error is reported
                // without being awaited.
                if (m_selectedExerciceComptable != null && m_selectedExerciceComptable!.Equals(element))
                {
                    return "selected";
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {

                _ = ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// R√©cup√®re la liste des exercices comptables
        /// </summary>
        public async Task RecupExerciceCompta(bool defValeur)
        {
            try
            {
                m_isLoading = true;
                // Reads the whole table with no ORDER BY. Row order, and with it every index in
                // this class, is whatever order the database returns.
                string m_requete = @"
                                SELECT *
                                FROM exercice_comptable";
                // Each call creates a new source with a timeout in seconds taken from Constantes.
                // FermerPage cancels and disposes whichever source was created last.
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                // A result counts only when it is non-null and has at least one row. An empty
                // result leaves m_exCompta unchanged and sets m_Erreur.
                if (await DataService.QueryAsync<ExerciceComptable>(m_requete, m_cancellationToken.Token) is IEnumerable<ExerciceComptable> tEx && tEx != null && tEx.Any())
                {
                    m_exCompta = tEx;
                    if (defValeur)
                    {
                        if (m_exCompta != null)
                        {
                            // Picks the first row whose Ec_cloture is null. The grid template also
                            // shows rows with an empty Ec_cloture as in progress, but only null is
                            // matched here.
                            this.m_selectedExerciceComptable = m_exCompta.FirstOrDefault(ec => ec.Ec_cloture == null);
                            if (this.m_selectedExerciceComptable != null)
                            {
                                // IndexOf finds the very instance just taken from the list, so the
                                // index is exact. For rows A, B with a null closing, and C, it
                                // gives 1.
                                this.m_index_ligne_selection = this.m_exCompta.ToList().IndexOf(this.m_selectedExerciceComptable);
                            }
                        }
                    }
                }

                else
                {
                    m_Erreur = "Aucun exercice comptable trouvé.";
                }

            }
            catch (Exception ex)
            {

                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                // Because this finally resets m_isLoading, the flag is already false when
                // ChargerPage resumes after the awaited call.
                m_isLoading = false;
                StateHasChanged();
            }
        }


        /// <summary>
        /// Selectionner la premi√®re ligne de la grille
        /// </summary>
        private async Task SelectPremiereLigne()
        {
            try
            {
                // Checks the current view, after any filter, before selecting row 0. It also
                // resets the arrow keys' index to match that selection.
                if (await m_grid.GetCurrentViewRecordsAsync() is List<ExerciceComptable> records && records.Count > 0)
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

        /// <summary>
        /// Selectionner la dernière ligne de la grille
        /// </summary>
        private async Task SelectDerniereLigne()
        {
            try
            {
                // Only acts when the current view has at least one row.
                if (await m_grid.GetCurrentViewRecordsAsync() is List<ExerciceComptable> records && records.Count > 0)
                {
                    int index_ex_en_cours = this.m_exCompta.Count() - 1;
                    await m_grid.SelectRowAsync(index_ex_en_cours);
                    m_index_ligne_selection = index_ex_en_cours;
                }
            }
            catch (Exception ex)
            {

                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }


        /// <summary>
        /// Met √† jour la queryString pour les recherches
        /// </summary>
        private async void OnInput_Searchbar(InputEventArgs args)
        {
            try
            {
                // Cancelling the previous source cuts short the delay of the
                // UpdateGridSelectionAsync started by the last keystroke. The new source governs
                // the one started below.
                m_searchBar_CancellationTokenSource?.Cancel();
                m_searchBar_CancellationTokenSource = new CancellationTokenSource();
                // The text is lower-cased, and the filters also set IgnoreCase, so upper- and
                // lower-case input match the same rows.
                string? textValue = args.Value?.ToString().ToLower()!;
                if (!string.IsNullOrWhiteSpace(textValue))
                {
                    // Concat√®ne les filtres de recherche

                    List<WhereFilter> filter = new List<WhereFilter>()
                {
                    new WhereFilter { Field = "Ec_id", Operator = "startswith", value = textValue, IgnoreCase = true },
                    new WhereFilter { Field = "Ec_id", Operator = "contains", value = textValue, IgnoreCase = true },

                };
                    // Or keeps a row when either condition holds. The query reaches the grid on
                    // the next render, through its Query parameter.
                    WhereFilter mycondition = Syncfusion.Blazor.Data.WhereFilter.Or(filter);
                    m_searchQuery = new Query()
                        .Where(mycondition);
                }
                else
                {
                    // Si la recherche est vide, on re√ßoit toutes les donn√©es
                    m_searchQuery = null!;
                    // Reinit de la grid
                    await m_grid!.SearchAsync("");
                }

                // Started on the thread pool and not awaited, so typing is not blocked. The
                // selection and focus calls inside are sent back to the renderer through
                // InvokeAsync.
                _ = Task.Run(async () =>
                {
                    await UpdateGridSelectionAsync();
                });
            }
            catch (TaskCanceledException)
            {
                // Gestion d'annulation ou un d√©lai d'attente est n√©cessaire
            }
            catch (Exception ex)
            {

                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Evenement de s√©lection de la premi√®re ligne et focus sur la bo√Æte de recherche
        /// </summary>
        private async Task UpdateGridSelectionAsync()
        {
            try
            {
                // simuler un "debounce"
                await Task.Delay(500, m_searchBar_CancellationTokenSource.Token);
                // After the 500 ms pause, if no newer keystroke has cancelled the token, the first
                // row of the filtered view is selected, so Enter validates the top match. A
                // cancelled delay jumps to the catch and the method ends quietly.
                if (m_grid != null && await m_grid!.GetCurrentViewRecordsAsync() is List<ExerciceComptable> records && records.Count() > 0)
                {
                    await InvokeAsync(async () =>
                    {
                        await SelectPremiereLigne();
                    });
                }
                await Task.Delay(100, m_searchBar_CancellationTokenSource.Token); // Temporisation pour que Grid finisse son rendering
                                       // Focus le searchbox
                await InvokeAsync(async () =>
                {
                    // Focus goes back to the search box so the user can keep typing after the row
                    // selection.
                    await m_search_textBox!.FocusAsync();
                });
            }
            catch (TaskCanceledException)
            {
                // Gestion d'annulation ou un d√©lai d'attente est n√©cessaire
            }
        }



        /// <summary>
        /// M√©morise l'√©v√©nement de clic sur la grille afin de r√©cup√©rer l'index de la ligne s√©lectionn√©e
        /// </summary>
        public async void RecordClickHandler(RecordClickEventArgs<ExerciceComptable> args)
        {
            try
            {

                // Looks up the index by primary key, which is Ec_id in the column setup. The arrow
                // keys then continue from the clicked row rather than from an earlier one.
                m_index_ligne_selection = await m_grid.GetRowIndexByPrimaryKeyAsync(args.RowData.Ec_id);
            }
            catch (Exception ex)
            {

                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// M√©morise l'√©v√©nement de double clic sur la grille afin de r√©cup√©rer l'index de la ligne s√©lectionn√©e
        /// </summary>
        public async void RecordDoubleClickHandler(RecordDoubleClickEventArgs<ExerciceComptable> args)
        {
            try
            {
                // selectionne la ligne en cours 
                m_selectedExerciceComptable = args.RowData;
                // Double click selects and validates in one step. If the grid already has a
                // selected row, Valider takes that row instead of this assignment.
                await Valider();
            }
            catch (Exception ex)
            {

                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Applique la hauteur initiale de la grille
        /// </summary>
        private async Task OnDataBound(object args)
        {
            // Runs after every data bind, including when a new filter changes the rows.
            await Constantes.SetInitialGridHeight(JSRuntime);
        }
        #endregion

        // ¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤¬≤
        // CLAVIER Activation - Desactivation
        #region Gestion du clavier
        /// <summary>
        /// initialisation des evennement clavier
        /// </summary>
        private async Task InitKeyboardEvents()
        {
            // Cr√©er une r√©f√©rence √† cette classe
            m_dotNetHelper = DotNetObjectReference.Create(this);
            // Abonne les √©v√©nements clavier
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "dialog");
        }

        private async Task DisableKeyboardEvents()
        {
            try
            {
                // se d√©sabonner des evenements
                if (m_dotNetHelper != null)
                {
                    // The JS listeners are removed before the .NET reference is disposed, so no
                    // key event arrives for a released reference. Taken before the await: a second
                    // close (Cancel, then Dispose) finds it gone and pops nothing more.
                    var reference = m_dotNetHelper;
                    m_dotNetHelper = null;
                    await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
                    reference.Dispose();
                }
            }
            catch (Exception ex)
            {

                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }

        }

        [JSInvokable("OnKeyDown")]
        public async void OnKeyDown(string key)
        {
        }

        #region Evenements clavier

        /// <summary>
        /// Gestion de l'√©venement fl√®che du haut
        /// </summary>
        [JSInvokable("FlecheHaut_clicked")]
        public async void FlecheHaut_clicked()
        {
            // The lock covers only the check and set of the flag. It is released before any await,
            // since C# does not allow await inside a lock.
            lock (_lock)
            {
                if (isSelecting) return; // Si d√©j√† en train de s√©lectionner, ignorer
                isSelecting = true;
            }

            try
            {

                if (await m_grid.GetCurrentViewRecordsAsync() is List<ExerciceComptable> records && records.Count > 0)
                {
                    // At row 0 the key does nothing; the index does not wrap to the bottom.
                    if (m_index_ligne_selection > 0)
                    {
                        m_index_ligne_selection--;
                        await m_grid.SelectRowAsync(m_index_ligne_selection);
                        // Focus returns to the search box, so typing goes on while the arrows move
                        // the selection.
                        await m_search_textBox!.FocusAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                // Cleared in finally, so an exception cannot leave both arrow handlers blocked for
                // good.
                lock (_lock)
                {
                    isSelecting = false; // L'op√©ration est termin√©e
                }
            }

        }

        /// <summary>
        /// Gestion de l'√©venement fl√®che du bas
        /// </summary>
        [JSInvokable("FlecheBas_clicked")]
        public async void FlecheBas_clicked()
        {
            lock (_lock)
            {
                if (isSelecting) return; // Si d√©j√† en train de s√©lectionner, ignorer
                isSelecting = true;
            }

            try
            {
                if (await m_grid.GetCurrentViewRecordsAsync() is List<ExerciceComptable> records && records.Count > 0)
                {
                    // The upper bound is the current view's count, so after a filter the index
                    // stops at the last visible row. For example, three matches allow indexes 0 to
                    // 2.
                    if (m_index_ligne_selection < records.Count - 1)
                    {
                        m_index_ligne_selection++;
                        await m_grid.SelectRowAsync(m_index_ligne_selection);
                        await m_search_textBox!.FocusAsync();
                    }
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
                    isSelecting = false; // L'op√©ration est termin√©e
                }
            }
        }

        /// <summary>
        /// Gestion de l'√©venement fl√®che de gauche
        /// </summary>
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

        /// <summary>
        /// Gestion de l'√©venement fl√®che de droite
        /// </summary>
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

        /// <summary>
        /// Gestion de l'√©venement entr√©e
        /// </summary>
        [JSInvokable("Enter_Press")]
        public async void Enter_Press()
        {
            try
            {
                // Enter goes the same way as the Valider button: whatever row the grid has
                // selected is returned.
                Valider();
            }
            catch (Exception ex)
            {

                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        #endregion
        #endregion

        #region Rendu
        /// <summary>
        /// Construit la boîte de dialogue : recherche, grille des exercices et boutons
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The tree is built by hand instead of in Razor markup. Sequence numbers must stay
            // fixed literals, unique within each builder, so the renderer can match frames between
            // renders.
            builder.OpenComponent<MudBlazor.MudDialog>(0);
            builder.AddComponentParameter(1, "TitleClass", "background-theme texte-color-theme");
            // Content and actions are handed over as RenderFragments pointing at the methods
            // below. MudDialog invokes them again each time it renders.
            builder.AddComponentParameter(2, "DialogContent", (RenderFragment)BuildContenuDialog);
            builder.AddComponentParameter(3, "DialogActions", (RenderFragment)BuildActionsDialog);
            builder.CloseComponent();
        }

        /// <summary>
        /// Contenu de la boîte de dialogue
        /// </summary>
        private void BuildContenuDialog(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudContainer>(0);
            builder.AddComponentParameter(1, "Fixed", true);
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(contenu =>
            {
                // Zone de recherche
                contenu.OpenComponent<SfTextBox>(3);
                contenu.AddComponentParameter(4, "CssClass", "m-1");
                contenu.AddComponentParameter(5, "Placeholder", "Rechercher un exercice comptable");
                // Input fires on each keystroke, while ValueChanged follows the bound value.
                // Filtering therefore hangs off Input.
                contenu.AddComponentParameter(6, "Input", EventCallback.Factory.Create<InputEventArgs>(this, OnInput_Searchbar));
                contenu.AddComponentParameter(7, "Value", m_searchString);
                contenu.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, valeur => m_searchString = valeur));
                // Supplies the expression that a Razor @bind-Value would otherwise generate.
                contenu.AddComponentParameter(9, "ValueExpression", (Expression<Func<string>>)(() => m_searchString));
                // Captures the box so ChargerPage, UpdateGridSelectionAsync and the arrow handlers
                // can give it focus.
                contenu.AddComponentReferenceCapture(10, reference => m_search_textBox = (SfTextBox)reference);
                contenu.CloseComponent();

                // Grille des exercices comptables
                contenu.OpenElement(11, "div");
                contenu.OpenComponent<SfGrid<ExerciceComptable>>(12);
                contenu.AddComponentParameter(13, "ID", "grid");
                // Read again on every render, so the grid picks up m_exCompta once
                // RecupExerciceCompta has set it and re-rendered.
                contenu.AddComponentParameter(14, "DataSource", m_exCompta);
                contenu.AddComponentParameter(15, "AllowSelection", true);
                // Receives the index computed in ChargerPage. Its initial value of -1 before
                // loading means no row is preselected.
                contenu.AddComponentParameter(16, "SelectedRowIndex", m_index_derniere_ligne);
                contenu.AddComponentParameter(17, "GridLines", Syncfusion.Blazor.Grids.GridLine.Default);
                contenu.AddComponentParameter(18, "RowHeight", Constantes.m_hauteur_ligne_grid_sel);
                contenu.AddComponentParameter(19, "Height", "100%");
                contenu.AddComponentParameter(20, "Width", "100%");
                contenu.AddComponentParameter(21, "AllowSorting", true);
                contenu.AddComponentParameter(22, "AllowFiltering", true);
                contenu.AddComponentParameter(23, "AllowPaging", false);
                contenu.AddComponentParameter(24, "EnableVirtualization", true);
                contenu.AddComponentParameter(25, "EnableHover", true);
                // Null means no filter is applied.
                contenu.AddComponentParameter(26, "Query", m_searchQuery);
                contenu.AddComponentParameter(27, "ChildContent", (RenderFragment)BuildContenuGrille);
                // Captures the grid for Valider, the selection helpers, the click handlers and the
                // arrow handlers.
                contenu.AddComponentReferenceCapture(28, reference => m_grid = (SfGrid<ExerciceComptable>)reference);
                contenu.CloseComponent();
                contenu.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Paramétrage, évènements et colonnes de la grille
        /// </summary>
        private void BuildContenuGrille(RenderTreeBuilder grille)
        {
            // Uses Excel-style column filter menus, separate from the search-box query.
            grille.OpenComponent<GridFilterSettings>(0);
            grille.AddComponentParameter(1, "Type", Syncfusion.Blazor.Grids.FilterType.Excel);
            grille.CloseComponent();

            grille.OpenComponent<GridEvents<ExerciceComptable>>(2);
            // Wires the grid's data-bound, click and double-click events to the handlers above.
            grille.AddComponentParameter(3, "DataBound", EventCallback.Factory.Create<object>(this, OnDataBound));
            grille.AddComponentParameter(4, "OnRecordClick", EventCallback.Factory.Create<RecordClickEventArgs<ExerciceComptable>>(this, RecordClickHandler));
            grille.AddComponentParameter(5, "OnRecordDoubleClick", EventCallback.Factory.Create<RecordDoubleClickEventArgs<ExerciceComptable>>(this, RecordDoubleClickHandler));
            grille.CloseComponent();

            grille.OpenComponent<GridEditSettings>(6);
            // Adding, editing and deleting are all turned off, so the grid is read-only.
            grille.AddComponentParameter(7, "AllowEditing", false);
            grille.AddComponentParameter(8, "AllowAdding", false);
            grille.AddComponentParameter(9, "AllowDeleting", false);
            grille.AddComponentParameter(10, "Mode", Syncfusion.Blazor.Grids.EditMode.Batch);
            grille.AddComponentParameter(11, "ShowConfirmDialog", false);
            grille.CloseComponent();

            grille.OpenComponent<GridSelectionSettings>(12);
            grille.AddComponentParameter(13, "Mode", Syncfusion.Blazor.Grids.SelectionMode.Row);
            // Single row selection, so GetSelectedRecordsAsync in Valider returns at most one
            // record.
            grille.AddComponentParameter(14, "Type", Syncfusion.Blazor.Grids.SelectionType.Single);
            grille.CloseComponent();

            // Les flèches sont gérées par les évènements clavier du composant
            grille.OpenComponent<GridKeySettings>(15);
            // Empty strings remove the grid's own up and down bindings, so m_index_ligne_selection
            // stays the only record of the keyboard position.
            grille.AddComponentParameter(16, "MoveUpCell", "");
            grille.AddComponentParameter(17, "MoveDownCell", "");
            grille.CloseComponent();

            grille.OpenComponent<GridTemplates>(18);
            // Shown when there are no rows, including when a search matches nothing.
            grille.AddComponentParameter(19, "EmptyRecordTemplate", (RenderFragment<EmptyRecordTemplateContext>)(context => vide =>
            {
                vide.AddMarkupContent(20, "<span>Aucun exercice comptable n'a été trouvé.</span>");
            }));
            grille.CloseComponent();

            grille.OpenComponent<GridColumns>(21);
            grille.AddComponentParameter(22, "ChildContent", (RenderFragment)(colonnes =>
            {
                colonnes.OpenComponent<GridColumn>(23);
                // Ec_id is hidden, but it is the primary key that GetRowIndexByPrimaryKeyAsync
                // depends on, and the field the search filters on.
                colonnes.AddComponentParameter(24, "Field", "Ec_id");
                colonnes.AddComponentParameter(25, "Visible", false);
                colonnes.AddComponentParameter(26, "IsPrimaryKey", true);
                colonnes.CloseComponent();

                colonnes.OpenComponent<GridColumn>(27);
                colonnes.AddComponentParameter(28, "Field", "Ec_debut");
                colonnes.AddComponentParameter(29, "HeaderText", "Exercice");
                colonnes.AddComponentParameter(30, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                colonnes.AddComponentParameter(31, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Left);
                colonnes.AddComponentParameter(32, "Width", "100");
                // The template replaces the Ec_debut value: a null or empty Ec_cloture gives
                // "Exercice en cours", any other gives "Exercice clos en " followed by Ec_id.
                // Sorting and column filtering on this column still work on Ec_debut.
                colonnes.AddComponentParameter(33, "Template", (RenderFragment<object>)(context => cellule =>
                {
                    if (context is ExerciceComptable exercice)
                    {
                        if (string.IsNullOrEmpty(exercice.Ec_cloture))
                        {
                            cellule.AddContent(34, "Exercice en cours");
                        }
                        else
                        {
                            cellule.AddContent(35, "Exercice clos en ");
                            cellule.AddContent(36, exercice.Ec_id);
                        }
                    }
                }));
                colonnes.CloseComponent();
            }));
            grille.CloseComponent();
        }

        /// <summary>
        /// Boutons de la boîte de dialogue
        /// </summary>
        private void BuildActionsDialog(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudButton>(0);
            // Cancel releases the hooks and closes the dialog without a result.
            builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Cancel));
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(texte => texte.AddContent(3, "Annuler")));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(4);
            builder.AddComponentParameter(5, "Class", "btn-theme");
            builder.AddComponentParameter(6, "Color", MudBlazor.Color.Primary);
            // Valider returns the selected year, or shows an error when m_forcer_selection
            // requires one.
            builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Valider));
            builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(texte => texte.AddContent(9, "Valider")));
            builder.CloseComponent();
        }
        #endregion
    }
}
