/*
 * Shows a modal dialog that loads the client list, shows it in a searchable grid and returns the
 * chosen client to the caller. On start the clients are loaded under a timeout, with inactive ones
 * filtered out by default. Typing in the search box filters the grid by full name and, after a 500
 * ms pause, selects the first visible row. Arrow keys reported from JavaScript move the selection.
 * A double-click, Enter or the Valider button closes the dialog with that client.
 * m_index_ligne_selection is shared by click, keyboard and search handlers, and FermerPage
 * releases the navigation handler, the load token and the JS key hooks.
 */
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Divers;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;

namespace BraleZo.Siteweb.Components.Dialog.Compta
{
    /// <summary>
    /// Implements IDisposable so that FermerPage also runs when Blazor removes the dialog, not only
    /// on navigation or cancel.
    /// </summary>
    public class DialogListeClients : ComponentBase, IDisposable
    {

        // DIALOG
        [CascadingParameter]
        private MudDialogInstance MudDialog { get; set; } = null!;


        /* SERVICES */
        [Inject] private CircuitStateService CircuitStateService { get; set; } = null!;
        [Inject] private IUpdateService UpdateService { get; set; } = null!;
        [Inject] private IMessageService MessageService { get; set; } = null!;
        [Inject] private PDFService PDFService { get; set; } = null!;
        [Inject] private ODSService ODSService { get; set; } = null!;
        [Inject] private CSVService CSVService { get; set; } = null!;
        [Inject] private ExcelService ExcelService { get; set; } = null!;
        [Inject] private IEmailService EmailService { get; set; } = null!;
        [Inject] private IFileDownloadService FileDownloadService { get; set; } = null!;
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
        [Inject] private ProtectedSessionStorage ProtectedSessionStore { get; set; } = null!;
        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        [Inject] private NavigationManager NavigationManager { get; set; } = null!;
        [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; } = null!;
        [Inject] private IDataService DataService { get; set; } = null!;
        [Inject] private IThemeService ThemeService { get; set; } = null!;
        [Inject] private AuthService AuthService { get; set; } = null!;
        [Inject] private UtilisateurService UtilisateurService { get; set; } = null!;
        [Inject] private ParametresService ParametresService { get; set; } = null!;
        [Inject] private IUtilService UtilService { get; set; } = null!;
        [Inject] private IDialogService DialogService { get; set; } = null!;
        [Inject] private ILocalStorageService LocalStorage { get; set; } = null!;
        [Inject] private HttpClient HttpClient { get; set; } = null!;
        [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; } = null!;
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;
        [Inject] private SfDialogService DialogSfService { get; set; } = null!;


        /* PARAMETRES */
        [Parameter] public bool m_forcer_selection { get; set; } = true;


        /* DONNEES */
        private CancellationTokenSource? m_cancellationToken;        // Permet de faire un timeout sur les requetes sql
        /// <summary>
        /// Full list as returned by the data layer; the grid never binds to it directly.
        /// </summary>
        private List<ClientSelectionCompta> m_liste_clients = new List<ClientSelectionCompta>();
        /// <summary>
        /// List bound to the grid's DataSource: either the active clients only, or the very same
        /// list object as m_liste_clients when inactive clients are shown.
        /// </summary>
        private List<ClientSelectionCompta> m_liste_clients_filtree = new List<ClientSelectionCompta>();
        /// <summary>
        /// Client returned through DialogResult.Ok; set by a double-click or read from the grid
        /// selection in Valider.
        /// </summary>
        private ClientSelectionCompta? m_client_selectionne = null;
        /// <summary>
        /// Backing field for m_isLoading; write through the property so the view refreshes.
        /// </summary>
        private bool m_isloading;


        /* propriete du dialog */
        private bool m_afficher_clients_actif { get; set; } = true;

        // Client SETUP
        private SfGrid<ClientSelectionCompta> m_grid_clients { get; set; }

        // RechercheTop
        private SfTextBox m_search_textBox { get; set; }
        /// <summary>
        /// Index of the selected row within the grid's current view; -1 means no row is tracked
        /// yet. With -1, a down arrow selects row 0 and an up arrow does nothing.
        /// </summary>
        private int m_index_ligne_selection = -1;
        /// <summary>
        /// Debounce source for the search box: each keystroke cancels the previous one, so only the
        /// last pending UpdateGridSelectionAsync gets past its delay.
        /// </summary>
        private CancellationTokenSource m_searchBar_CancellationTokenSource;
        /// <summary>
        /// Passed to the grid's Query attribute; null means no name filter is applied.
        /// </summary>
        private Query? m_searchQuery { get; set; }
        private WhereFilter m_ColumnPredicate = new();
        private List<WhereFilter> Predicate = new();

        /* MODE CLAVIER */
        private DotNetObjectReference<DialogListeClients> m_dotNetHelper;
        /// <summary>
        /// Set while an arrow handler awaits grid calls; a key press arriving meanwhile is dropped,
        /// not queued.
        /// </summary>
        private bool isSelecting = false; // 🚀 Bloqueur contre les appels multiples
        /// <summary>
        /// Guards reads and writes of isSelecting, since JS callbacks may reach the arrow handlers
        /// concurrently.
        /// </summary>
        private readonly object _lock = new();

        /* PROPRIETE DES PAGES */
        private bool m_isLoading
        {
            get => m_isloading;
            // Assigning the property triggers a re-render, so the loading state shows at once.
            set { m_isloading = value; StateHasChanged(); }
        }


        /// <summary>
        /// ChargerPage is async void and not awaited, so initialization finishes before the clients
        /// arrive; the grid first renders with an empty list and refreshes when ChargerPage's
        /// finally block runs.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                // Attendre l'initialisation de la base
                await base.OnInitializedAsync();

                // Navigating away runs FermerPage; the subscription is removed there so the
                // handler does not outlive the dialog.
                NavigationManager.LocationChanged += OnLocationChanged;

                ChargerPage();
            }
            catch (Exception err)
            {
                // ON AFFICHE UNE POP UP D'ERREUR
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", err.ToString());
            }
        }

        /// <summary>
        /// Only the first render does work here: the search box reference is captured during that
        /// render, then the JS key hooks are registered and focus goes to the search box after a
        /// 100 ms wait.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (!firstRender)
                    return;

                await InitKeyboardEvents();

                await Task.Delay(100);
                await m_search_textBox.FocusAsync();
            }
            catch (Exception err)
            {
                // ON AFFICHE UNE POP UP D'ERREUR
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString());
            }
        }

        /// <summary>
        /// Async void because the event signature requires it; it only frees resources and does not
        /// close the MudDialog itself.
        /// </summary>
        async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        {
            try
            {
                FermerPage();
            }
            catch (Exception err)
            {
                // ON AFFICHE UNE POP UP D'ERREUR
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", err.ToString());
            }
        }

        /// <summary>
        /// FermerPage can run several times (cancel, navigation, dispose); unsubscribing an absent
        /// handler and the null check on the token make those repeats harmless for those two steps.
        /// </summary>
        public async void Dispose()
        {
            try
            {
                FermerPage();
            }
            catch (Exception err)
            {
                // ON AFFICHE UNE POP UP D'ERREUR
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString());
            }
        }

        private async void FermerPage()
        {
            try
            {
                // SUPPRIME LE EVENT HANDLER
                NavigationManager.LocationChanged -= OnLocationChanged;

                // GERE L'ANNULATION DE LA REQUETE
                if (m_cancellationToken != null)
                {
                    try
                    {
                        // Cancelling only when not already cancelled avoids a second Cancel; the
                        // catch covers a source already disposed elsewhere.
                        if (!m_cancellationToken.IsCancellationRequested && !m_cancellationToken.Token.IsCancellationRequested)
                            m_cancellationToken.Cancel();
                    }
                    catch (ObjectDisposedException) { }

                    m_cancellationToken.Dispose();
                    // Nulling the field makes later FermerPage calls skip this whole block.
                    m_cancellationToken = null;
                }

                // Unhooks the JS key callbacks so they no longer reach this instance after close.
                await DisableKeyboardEvents();
            }
            catch (Exception err)
            {
                // ON AFFICHE UNE POP UP D'ERREUR
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", err.ToString());
            }
        }

        /// <summary>
        /// Builds a token source that cancels itself after Constantes.m_timeOut_requete seconds,
        /// loads the clients with it, then sets the grid list according to
        /// m_afficher_clients_actif.
        /// </summary>
        private async void ChargerPage()
        {
            m_isLoading = true;

            try
            {
                // Stored in the field so FermerPage can cancel a load still running when the
                // dialog closes.
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                m_liste_clients = await ClientSelectionCompta.RecupererClients(DataService, DialogService, m_cancellationToken.Token);

                // Example: three clients with one having Csc_actif false leaves two rows in the
                // grid.
                if (m_afficher_clients_actif)
                    m_liste_clients_filtree = m_liste_clients.Where(x => x.Csc_actif == true).ToList();
                else
                    m_liste_clients_filtree = m_liste_clients;

                if (m_liste_clients == null || m_liste_clients.Count <= 0)
                    return;
            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString());
            }
            finally
            {
                // Runs on success, error or an empty result, so the loading state is always
                // cleared.
                m_isLoading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// A grid selection takes precedence over an earlier m_client_selectionne; with multiple
        /// selection only the first record is used. With no selection and no earlier choice, an
        /// error dialog is shown and this dialog stays open.
        /// </summary>
        private async Task Valider()
        {
            try
            {
                List<ClientSelectionCompta>? l_selection = await m_grid_clients.GetSelectedRecordsAsync();

                if (l_selection != null && l_selection.Count > 0)
                    m_client_selectionne = l_selection[0];

                if (m_client_selectionne == null)
                {
                    // Typed parameters fill DialogErreur's m_message property.
                    DialogParameters parametres = new DialogParameters<DialogErreur>()
                    {
                        { x => x.m_message, "VOUS DEVEZ OBLIGATOIREMENT SELECTIONNER UN CLIENT" }
                    };

                    // BackdropClick false means the error can only be closed through its close
                    // button.
                    await DialogService.ShowAsync<DialogErreur>("Erreur", parametres, new MudBlazor.DialogOptions() { BackdropClick = false, CloseButton = true });

                    return;
                }

                // The caller receives the client as the dialog's result data.
                MudDialog.Close(DialogResult.Ok(m_client_selectionne));

            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString());
            }
        }

        /// <summary>
        /// Clears the choice and frees resources before MudDialog.Cancel, so the caller gets a
        /// cancelled result with no client.
        /// </summary>
        private async void Cancel()
        {
            try
            {
                m_client_selectionne = null;
                FermerPage();
                MudDialog.Cancel();
            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString());
            }
        }

        /// <summary>
        /// Selects index 0 of the grid's current view, meaning after the search filter and any
        /// sort, and resets the tracked index; with no visible rows the index is left unchanged.
        /// </summary>
        private async Task SelectPremiereLigne()
        {
            try
            {
                List<ClientSelectionCompta>? l_viewRecords = await m_grid_clients.GetCurrentViewRecordsAsync();

                if (l_viewRecords != null && l_viewRecords.Count > 0)
                {
                    await m_grid_clients.SelectRowAsync(0);
                    m_index_ligne_selection = 0;
                }
            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString());
            }
        }

        /// <summary>
        /// Looks up the clicked row's index by its primary key (Csc_client_id, set as IsPrimaryKey
        /// in the grid columns) so arrow keys continue from the clicked row.
        /// </summary>
        public async void RecordClickHandler(RecordClickEventArgs<ClientSelectionCompta> args)
        {
            try
            {
                m_index_ligne_selection = await m_grid_clients.GetRowIndexByPrimaryKeyAsync(args.RowData.Csc_client_id);
            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString());
            }
        }

        /// <summary>
        /// Runs on every keystroke. Non-empty text builds a case-insensitive contains filter on
        /// Csc_nom_complet, e.g. "dup" keeps "Dupont Marie"; blank text removes the filter and
        /// clears the grid search. Row selection is then left to a delayed background task.
        /// </summary>
        private async void OnInput_Searchbar(Syncfusion.Blazor.Inputs.InputEventArgs args)
        {
            try
            {
                // Cancelling first makes the previous keystroke's pending selection task stop at
                // its delay.
                m_searchBar_CancellationTokenSource?.Cancel();
                m_searchBar_CancellationTokenSource = new CancellationTokenSource();

                var txtSearch = args.Value?.ToString().ToLower();

                if (!string.IsNullOrWhiteSpace(txtSearch))
                {
                    var predicate = new List<WhereFilter>
                    {
                        new WhereFilter { Field = "Csc_nom_complet", Operator = "contains", value = txtSearch, IgnoreCase = true }
                    };

                    WhereFilter lWhereFilter = WhereFilter.Or(predicate);

                    // The grid picks up the new query on the re-render that follows this event
                    // callback.
                    m_searchQuery = new Query().Where(lWhereFilter);
                }
                else
                {
                    m_searchQuery = null;
                    await m_grid_clients.SearchAsync("");
                }

                // Lance la tâche de mise à jour, qui attend un délai avant de sélectionner
                _ = Task.Run(async () => 
                {
                    // Runs off the renderer's context, which is why UpdateGridSelectionAsync goes
                    // through InvokeAsync for component calls.
                    await UpdateGridSelectionAsync(); 
                });
            }
            catch (TaskCanceledException) { }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString());
            }

        }

        /// <summary>
        /// Example: typing "abc" quickly cancels the tasks for "a" and "b"; only the task for "c"
        /// passes the 500 ms delay, selects the first filtered row, then refocuses the search box.
        /// Cancellation ends the task silently.
        /// </summary>
        private async Task UpdateGridSelectionAsync()
        {
            try
            {
                await Task.Delay(500, m_searchBar_CancellationTokenSource.Token);

                List<ClientSelectionCompta>? l_viewRecords = await m_grid_clients?.GetCurrentViewRecordsAsync();

                // If the filter leaves no rows, nothing is selected and the tracked index keeps
                // its old value.
                if (l_viewRecords != null && l_viewRecords.Count > 0)
                    await InvokeAsync(async () => { await SelectPremiereLigne(); });

                await Task.Delay(100, m_searchBar_CancellationTokenSource.Token);
                // Returns focus to the search box so the user can keep typing after the selection
                // changes.
                await InvokeAsync(async () => { await m_search_textBox.FocusAsync(); });
            }
            catch (TaskCanceledException)
            {
                // Ne rien faire, c'est normal
            }
        }

        /// <summary>
        /// Sets the double-clicked row as the choice, then goes through the same checks and close
        /// as the Valider button.
        /// </summary>
        public async void RecordDoubleClickHandler(RecordDoubleClickEventArgs<ClientSelectionCompta> args)
        {
            try
            {
                m_client_selectionne = args.RowData;
                await Valider();
            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString());
            }
        }

        /// <summary>
        /// Called after every grid data bind; delegates the height setup to
        /// Constantes.SetInitialGridHeight through JS interop.
        /// </summary>
        private async Task OnDataBound(object args)
        {
            await Constantes.SetInitialGridHeight(JSRuntime);
        }


        /* MODE CLAVIERS */

        private async Task InitKeyboardEvents()
        {
            // The reference lets the JS side call the JSInvokable methods of this instance.
            m_dotNetHelper = DotNetObjectReference.Create(this);
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "dialog");
        }

        private async Task DisableKeyboardEvents()
        {
            try
            {
                // The helper exists only once the first render has registered the key hooks, so
                // closing before that skips the JS call.
                if (m_dotNetHelper != null)
                {
                    await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
                    m_dotNetHelper.Dispose();
                }
            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString());
            }
        }

        /// <summary>
        /// Moves the selection up one row, e.g. index 3 becomes 2; at index 0 or -1 nothing
        /// changes. Focus goes back to the search box after each move.
        /// </summary>
        [JSInvokable("FlecheHaut_clicked")]
        public async void FlecheHaut_clicked()
        {
            lock (_lock) { if (isSelecting) return; isSelecting = true; }

            try
            {
                List<ClientSelectionCompta>? l_viewRecords = await m_grid_clients.GetCurrentViewRecordsAsync();

                if (l_viewRecords != null && l_viewRecords.Count > 0)
                {
                    if (m_index_ligne_selection > 0)
                    {
                        m_index_ligne_selection--;
                        await m_grid_clients.SelectRowAsync(m_index_ligne_selection);
                        await m_search_textBox.FocusAsync();
                    }
                }
            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString());
            }
            finally
            {
                lock (_lock) { isSelecting = false; }
            }
        }

        /// <summary>
        /// Moves the selection down one row within the current view, e.g. with 5 rows index 4 stays
        /// put and index -1 becomes 0.
        /// </summary>
        [JSInvokable("FlecheBas_clicked")]
        public async void FlecheBas_clicked()
        {
            lock (_lock) { if (isSelecting) return; isSelecting = true; }

            try
            {
                List<ClientSelectionCompta>? l_viewRecords = await m_grid_clients.GetCurrentViewRecordsAsync();

                if (l_viewRecords != null && l_viewRecords.Count > 0)
                {
                    if (m_index_ligne_selection < l_viewRecords.Count - 1)
                    {
                        m_index_ligne_selection++;
                        await m_grid_clients.SelectRowAsync(m_index_ligne_selection);
                        await m_search_textBox.FocusAsync();
                    }
                }
            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString());
            }
            finally
            {
                lock (_lock) { isSelecting = false; }
            }
        }

        [JSInvokable("FlecheGauche_clicked")]
        public async void FlecheGauche_clicked()
        {
            try
            {
              }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString());
            }
        }

        [JSInvokable("FlecheDroite_clicked")]
        public async void FlecheDroite_clicked()
        {
            try
            {
            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString());
            }
        }

        [JSInvokable("Enter_Press")]
        public async void Enter_Press()
        {
            try
            {
               Valider();
            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString());
            }
        }


        /* AFFICHAGE */

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Hand-built render tree: a MudDialog whose content holds the search box and client
            // grid, and whose actions hold the Annuler and Valider buttons. Each sequence number
            // is fixed to its position in this code.
            builder.OpenComponent<MudBlazor.MudDialog>(0);
            builder.AddAttribute(1, "TitleClass", "background-theme texte-color-theme");
            builder.AddAttribute(2, "MaxWidth", "800px");
            builder.AddAttribute(3, "DialogContent", (RenderFragment)(contenu =>
            {
                // BARRE DE RECHERCHE
                contenu.OpenComponent<SfTextBox>(4);
                contenu.AddAttribute(5, "CssClass", "m-1");
                contenu.AddAttribute(6, "Placeholder", "Rechercher un client");
                contenu.AddAttribute(7, "Width", "400px");
                contenu.AddAttribute(8, "Input", EventCallback.Factory.Create<Syncfusion.Blazor.Inputs.InputEventArgs>(this, OnInput_Searchbar));
                // Captures the text box so the focus calls elsewhere can reach it; it is null
                // until this render has run.
                contenu.AddComponentReferenceCapture(9, valeur => m_search_textBox = (SfTextBox)valeur);
                contenu.CloseComponent();

                // GRILLE DES CLIENTS
                contenu.OpenElement(10, "div");
                contenu.OpenComponent<SfGrid<ClientSelectionCompta>>(11);
                contenu.AddAttribute(12, "ID", "Grid");
                // Reassigning m_liste_clients_filtree and re-rendering is how loaded data reaches
                // the grid.
                contenu.AddAttribute(13, "DataSource", m_liste_clients_filtree);
                contenu.AddAttribute(14, "AllowSelection", true);
                // Starts with the first row selected on display.
                contenu.AddAttribute(15, "SelectedRowIndex", 0);
                contenu.AddAttribute(16, "GridLines", GridLine.Default);
                contenu.AddAttribute(17, "RowHeight", Constantes.m_hauteur_ligne_grid_sel);
                contenu.AddAttribute(18, "Height", "100%");
                contenu.AddAttribute(19, "AllowSorting", true);
                contenu.AddAttribute(20, "AllowFiltering", true);
                contenu.AddAttribute(21, "AllowPaging", false);
                contenu.AddAttribute(22, "AllowResizing", true);
                contenu.AddAttribute(23, "Query", m_searchQuery);
                contenu.AddAttribute(24, "ChildContent", (RenderFragment)(grille =>
                {
                    grille.OpenComponent<GridSelectionSettings>(25);
                    // Multiple selection is allowed, but Valider only returns the first selected
                    // record.
                    grille.AddAttribute(26, "Mode", Syncfusion.Blazor.Grids.SelectionMode.Both);
                    grille.AddAttribute(27, "Type", SelectionType.Multiple);
                    grille.CloseComponent();

                    grille.OpenComponent<GridFilterSettings>(28);
                    grille.AddAttribute(29, "Type", Syncfusion.Blazor.Grids.FilterType.Excel);
                    grille.CloseComponent();

                    grille.OpenComponent<GridEvents<ClientSelectionCompta>>(30);
                    grille.AddAttribute(31, "DataBound", EventCallback.Factory.Create<object>(this, OnDataBound));
                    grille.AddAttribute(32, "OnRecordClick", EventCallback.Factory.Create<RecordClickEventArgs<ClientSelectionCompta>>(this, RecordClickHandler));
                    grille.AddAttribute(33, "OnRecordDoubleClick", EventCallback.Factory.Create<RecordDoubleClickEventArgs<ClientSelectionCompta>>(this, RecordDoubleClickHandler));
                    grille.CloseComponent();

                    grille.OpenComponent<GridKeySettings>(34);
                    // Empty bindings for the up and down cell moves keep the grid from acting on
                    // those keys itself, so FlecheHaut_clicked and FlecheBas_clicked drive the row
                    // change and keep m_index_ligne_selection in step.
                    grille.AddAttribute(35, "MoveUpCell", "");
                    grille.AddAttribute(36, "MoveDownCell", "");
                    grille.CloseComponent();

                    grille.OpenComponent<GridTemplates>(37);
                    grille.AddAttribute(38, "EmptyRecordTemplate", (RenderFragment<EmptyRecordTemplateContext>)(context => vide =>
                    {
                        vide.AddMarkupContent(39, "<span>Aucun client n'a été trouvé.</span>");
                    }));
                    grille.CloseComponent();

                    grille.OpenComponent<GridColumns>(40);
                    grille.AddAttribute(41, "ChildContent", (RenderFragment)(colonnes =>
                    {
                        colonnes.OpenComponent<GridColumn>(42);
                        colonnes.AddAttribute(43, "Field", "Csc_client_id");
                        // Required by GetRowIndexByPrimaryKeyAsync in RecordClickHandler.
                        colonnes.AddAttribute(44, "IsPrimaryKey", true);
                        colonnes.AddAttribute(45, "HeaderText", "Id");
                        colonnes.AddAttribute(46, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                        colonnes.AddAttribute(47, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                        colonnes.AddAttribute(48, "Width", "20");
                        colonnes.AddAttribute(49, "MaxWidth", "120px");
                        colonnes.AddAttribute(50, "AllowEditing", false);
                        colonnes.CloseComponent();

                        colonnes.OpenComponent<GridColumn>(51);
                        // Same field name the search filter targets in OnInput_Searchbar.
                        colonnes.AddAttribute(52, "Field", "Csc_nom_complet");
                        colonnes.AddAttribute(53, "HeaderText", "Nom/Prénom");
                        colonnes.AddAttribute(54, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Left);
                        colonnes.AddAttribute(55, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Left);
                        colonnes.AddAttribute(56, "Width", "80");
                        colonnes.AddAttribute(57, "AllowEditing", false);
                        colonnes.CloseComponent();
                    }));
                    grille.CloseComponent();
                }));
                // Captures the grid so selection and view queries can reach it.
                contenu.AddComponentReferenceCapture(58, valeur => m_grid_clients = (SfGrid<ClientSelectionCompta>)valeur);
                contenu.CloseComponent();
                contenu.CloseElement();
            }));
            builder.AddAttribute(59, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(60);
                // Cancel clears the choice and closes the dialog as cancelled.
                actions.AddAttribute(61, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                actions.AddAttribute(62, "ChildContent", (RenderFragment)(texte => texte.AddContent(63, "Annuler")));
                actions.CloseComponent();

                actions.OpenComponent<MudButton>(64);
                actions.AddAttribute(65, "Color", MudBlazor.Color.Primary);
                // Valider closes with the selected client or shows an error if none is selected.
                actions.AddAttribute(66, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Valider));
                actions.AddAttribute(67, "ChildContent", (RenderFragment)(texte => texte.AddContent(68, "Valider")));
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
