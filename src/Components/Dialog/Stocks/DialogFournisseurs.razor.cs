/*
 * A MudBlazor dialog that shows a Syncfusion grid of active suppliers and closes with the chosen
 * `Fournisseur` as its result. On initialization it awaits
 * `Fournisseur.RecupererFournisseursStatic` under a timed cancellation token, then copies the
 * non-"N" entries of `Fournisseur.Liste_fournisseurs_static` into the list the grid is bound to.
 * Typing in the search box builds a grid `Query` that ORs two case-insensitive "contains" filters.
 * A background task then waits 500 ms and, unless a newer keystroke cancelled it, selects the
 * first visible row and refocuses the box. After the first render, keyboard events come from
 * JavaScript through a `DotNetObjectReference`: Up and Down move `m_index_ligne_selection` within
 * the filtered view, and Enter calls `Valider` like the button does. `Cancel`, `Dispose` and any
 * navigation all run `FermerPage`, which cancels the load token, unhooks the navigation handler
 * and unregisters the script key handlers.
 */
using Blazored.LocalStorage;
using BraleZo.Siteweb.Classe.Stocks;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Divers;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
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
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BraleZo.Siteweb.Components.Dialog.Stocks
{
    /// <summary>
    /// Implements `IDisposable` so the Blazor renderer calls `Dispose` when the component is
    /// removed, which reaches the same teardown as `Cancel` and navigation.
    /// </summary>
    public class DialogFournisseurs : ComponentBase, IDisposable
    {

        #region parametres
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
        /// <summary>
        /// Shows the "must select" error in `Valider`, and receives every error report sent through
        /// `ClassErreur.AfficheErreur` in this class.
        /// </summary>
        [Inject] private IDialogService DialogService { get; set; }
        [Inject] private ILocalStorageService LocalStorage { get; set; }
        [Inject] private HttpClient HttpClient { get; set; }
        [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject] private SfDialogService DialogSfService { get; set; }
        /// <summary>
        /// Supplied by the enclosing MudBlazor dialog host; `Valider` closes it with
        /// `DialogResult.Ok` and the chosen supplier, and `Cancel` closes it with no result.
        /// </summary>
        [CascadingParameter] MudDialogInstance MudDialog { get; set; }

        /// <summary>
        /// Token source for the supplier load: created in `RecupFournisseurs` with a timeout of
        /// `Constantes.m_timeOut_requete` seconds, then cancelled, disposed and set to null by
        /// `FermerPage`.
        /// </summary>
        private CancellationTokenSource m_cancellationToken;

        /// <summary>
        /// Initial search text from the caller. If it is non-empty when the page loads,
        /// `ChargerPage` replays it through the search handler. It is bound two-way to the textbox
        /// and reset to empty by `FermerPage`.
        /// </summary>
        [Parameter] public string m_searchString { get; set; } = "";
        /// <summary>
        /// When true (the default), `Valider` refuses to close without a supplier and shows an
        /// error dialog instead. When false, the dialog closes with Ok even if the supplier is
        /// null.
        /// </summary>
        [Parameter] public bool m_forcer_selection { get; set; } = true;

        /// <summary>
        /// Rows bound to the grid: the active suppliers copied by `TrierListe`. Searching does not
        /// change this list; the grid `Query` hides the rows that do not match.
        /// </summary>
        private List<Fournisseur> m_liste_fournisseurs_affiches = new List<Fournisseur>();
        /// <summary>
        /// Supplier returned by `Valider`, set from the grid selection or directly by a
        /// double-click. Once set it keeps its value, even if a later `Valider` finds no selected
        /// row.
        /// </summary>
        private Fournisseur m_selectedFournisseur;
        /// <summary>
        /// Position, within the grid's current filtered view, of the row treated as selected. The
        /// arrow handlers only move it between 0 and the view count minus 1. A click sets it to the
        /// clicked row, and first-row selection sets it to 0.
        /// </summary>
        private int m_index_ligne_selection = 0;

        private bool m_isloading = false;
        /// <summary>
        /// The setter also calls `StateHasChanged`, so a re-render is queued each time loading
        /// starts or ends; that render is what shows the freshly loaded list.
        /// </summary>
        private bool m_isLoading { get { return m_isloading; } set { m_isloading = value; StateHasChanged(); } }


        //searchbar
        private CancellationTokenSource m_searchBar_CancellationTokenSource = null;
        /// <summary>
        /// `Query` passed to the grid. Null applies no Where clause and shows every row; otherwise
        /// it holds the OR of the two contains filters built in `OnInput_Searchbar`.
        /// </summary>
        private Query m_searchQuery { get; set; }
        /// <summary>
        /// Filled by the component reference capture in `BuildRenderTree`, so it stays null until
        /// the grid has been rendered once.
        /// </summary>
        private SfGrid<Fournisseur> m_grid { get; set; }
        private SfTextBox m_search_textBox { get; set; }

        private WhereFilter m_ColumnPredicate = new WhereFilter();
        private List<WhereFilter> Predicate = new List<WhereFilter>();

        /// <summary>
        /// Guards `isSelecting`, so two arrow-key calls arriving from JavaScript cannot both pass
        /// the check and select rows at the same time.
        /// </summary>
        private readonly object _lock = new object();

        #endregion parametres


        #region affichage

        /// <summary>
        /// Builds the dialog in code: the title class, then a content area with the search textbox
        /// above the supplier grid, then Annuler and Valider buttons. Each frame uses a fixed
        /// literal sequence number, so the renderer can match frames between renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudBlazor.MudDialog>(0);
            builder.AddAttribute(1, "TitleClass", "background-theme texte-color-theme");
            builder.AddAttribute(2, "DialogContent", (RenderFragment)(contentBuilder =>
            {
                contentBuilder.OpenComponent<MudContainer>(3);
                contentBuilder.AddAttribute(4, "Fixed", true);
                contentBuilder.AddAttribute(5, "ChildContent", (RenderFragment)(containerBuilder =>
                {
                    containerBuilder.OpenComponent<SfTextBox>(6);
                    containerBuilder.AddAttribute(7, "CssClass", "m-1");
                    containerBuilder.AddAttribute(8, "Placeholder", "Rechercher un fournisseur");
                    containerBuilder.AddAttribute(9, "Width", "400px");
                    // `Input` fires while the user types, so the filter follows each keystroke.
                    // `ValueChanged` below only keeps `m_searchString` in step with the box.
                    containerBuilder.AddAttribute(10, "Input", EventCallback.Factory.Create<InputEventArgs>(this, OnInput_Searchbar));
                    containerBuilder.AddAttribute(11, "Value", m_searchString);
                    containerBuilder.AddAttribute(12, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { m_searchString = value; }));
                    containerBuilder.AddAttribute(13, "ValueExpression", (Expression<Func<string>>)(() => m_searchString));
                    // Keeps the textbox instance so focus can be returned to it after the row
                    // selection moves.
                    containerBuilder.AddComponentReferenceCapture(14, value => { m_search_textBox = (SfTextBox)value; });
                    containerBuilder.CloseComponent();

                    containerBuilder.OpenElement(16, "div");
                    containerBuilder.AddAttribute(17, "id", "gridContainer");
                    containerBuilder.AddAttribute(18, "style", "display: flex; flex-direction: column;");

                    List<ContextMenuItemModel> contextMenuItems = new List<ContextMenuItemModel>();
                    // The only context-menu entry; its clicks are routed to `OnContextMenuClick`
                    // through the `GridEvents` below.
                    contextMenuItems.Add(new ContextMenuItemModel { Text = "Supprimer/désactiver le fournisseur", Target = ".e-content", Id = "supp" });

                    containerBuilder.OpenComponent<SfGrid<Fournisseur>>(19);
                    containerBuilder.AddAttribute(20, "ID", "grid");
                    // `TrierListe` replaces this list with a new instance, and the grid receives
                    // the new reference on the next render.
                    containerBuilder.AddAttribute(21, "DataSource", m_liste_fournisseurs_affiches);
                    containerBuilder.AddAttribute(22, "AllowSorting", true);
                    containerBuilder.AddAttribute(23, "FrozenRows", 0);
                    containerBuilder.AddAttribute(24, "GridLines", Syncfusion.Blazor.Grids.GridLine.Default);
                    containerBuilder.AddAttribute(25, "RowHeight", Constantes.m_hauteur_ligne_grid_sel);
                    containerBuilder.AddAttribute(26, "Height", "100%");
                    containerBuilder.AddAttribute(27, "Width", "100%");
                    containerBuilder.AddAttribute(28, "AllowFiltering", true);
                    containerBuilder.AddAttribute(29, "AllowResizing", true);
                    containerBuilder.AddAttribute(30, "AllowPaging", false);
                    containerBuilder.AddAttribute(31, "AllowSelection", true);
                    // The search filter reaches the grid through this attribute, so a new
                    // `m_searchQuery` takes effect on the render that follows the input event.
                    containerBuilder.AddAttribute(32, "Query", m_searchQuery);
                    containerBuilder.AddAttribute(33, "ContextMenuItems", contextMenuItems);
                    containerBuilder.AddAttribute(34, "ChildContent", (RenderFragment)(gridBuilder =>
                    {
                        gridBuilder.OpenComponent<GridFilterSettings>(35);
                        gridBuilder.AddAttribute(36, "Type", Syncfusion.Blazor.Grids.FilterType.Excel);
                        gridBuilder.CloseComponent();

                        gridBuilder.OpenComponent<GridEvents<Fournisseur>>(38);
                        gridBuilder.AddAttribute(39, "OnRecordClick", EventCallback.Factory.Create<RecordClickEventArgs<Fournisseur>>(this, RecordClickHandler));
                        gridBuilder.AddAttribute(40, "ContextMenuItemClicked", EventCallback.Factory.Create<ContextMenuClickEventArgs<Fournisseur>>(this, OnContextMenuClick));
                        gridBuilder.AddAttribute(41, "OnRecordDoubleClick", EventCallback.Factory.Create<RecordDoubleClickEventArgs<Fournisseur>>(this, RecordDoubleClickHandler));
                        gridBuilder.CloseComponent();

                        gridBuilder.OpenComponent<GridEditSettings>(43);
                        gridBuilder.AddAttribute(44, "AllowEditing", true);
                        gridBuilder.AddAttribute(45, "AllowAdding", true);
                        gridBuilder.AddAttribute(46, "AllowDeleting", true);
                        gridBuilder.AddAttribute(47, "Mode", Syncfusion.Blazor.Grids.EditMode.Batch);
                        gridBuilder.AddAttribute(48, "ShowConfirmDialog", false);
                        gridBuilder.CloseComponent();

                        gridBuilder.OpenComponent<GridSelectionSettings>(50);
                        // Single selection with both row and cell modes; `Valider` reads only the
                        // first selected record.
                        gridBuilder.AddAttribute(51, "Mode", Syncfusion.Blazor.Grids.SelectionMode.Both);
                        gridBuilder.AddAttribute(52, "Type", Syncfusion.Blazor.Grids.SelectionType.Single);
                        gridBuilder.CloseComponent();

                        // Blank keys for moving up and down a cell, leaving up/down row movement
                        // to `FlecheHaut_clicked` and `FlecheBas_clicked`, which JavaScript calls.
                        gridBuilder.OpenComponent<GridKeySettings>(54);
                        gridBuilder.AddAttribute(55, "MoveUpCell", "");
                        gridBuilder.AddAttribute(56, "MoveDownCell", "");
                        gridBuilder.CloseComponent();

                        gridBuilder.OpenComponent<GridTemplates>(58);
                        gridBuilder.AddAttribute(59, "EmptyRecordTemplate", (RenderFragment<EmptyRecordTemplateContext>)(context => templateBuilder =>
                        {
                            templateBuilder.AddMarkupContent(60, "<span>Aucune fournisseur n'a été trouvé.</span>");
                        }));
                        gridBuilder.CloseComponent();

                        gridBuilder.OpenComponent<GridColumns>(62);
                        gridBuilder.AddAttribute(63, "ChildContent", (RenderFragment)(columnsBuilder =>
                        {
                            columnsBuilder.OpenComponent<GridColumn>(64);
                            // Field names must match the `Fournisseur` property names; the search
                            // filters in `OnInput_Searchbar` use the same two names.
                            columnsBuilder.AddAttribute(65, "Field", "Fourn_poste");
                            columnsBuilder.AddAttribute(66, "HeaderText", "Poste comptable");
                            columnsBuilder.AddAttribute(67, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Left);
                            columnsBuilder.AddAttribute(68, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                            columnsBuilder.AddAttribute(69, "Width", "200");
                            columnsBuilder.CloseComponent();

                            columnsBuilder.OpenComponent<GridColumn>(71);
                            columnsBuilder.AddAttribute(72, "Field", "Nom_fourn");
                            columnsBuilder.AddAttribute(73, "HeaderText", "Fournisseur");
                            columnsBuilder.AddAttribute(74, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Left);
                            columnsBuilder.AddAttribute(75, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Left);
                            columnsBuilder.AddAttribute(76, "Width", "300");
                            columnsBuilder.CloseComponent();
                        }));
                        gridBuilder.CloseComponent();
                    }));
                    containerBuilder.AddComponentReferenceCapture(77, value => { m_grid = (SfGrid<Fournisseur>)value; });
                    containerBuilder.CloseComponent();

                    containerBuilder.CloseElement();
                }));
                contentBuilder.CloseComponent();
            }));
            builder.AddAttribute(78, "DialogActions", (RenderFragment)(actionsBuilder =>
            {
                actionsBuilder.OpenComponent<MudButton>(79);
                // Annuler runs `Cancel`, which tears down before closing with no result.
                actionsBuilder.AddAttribute(80, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                actionsBuilder.AddAttribute(81, "ChildContent", (RenderFragment)(buttonBuilder =>
                {
                    buttonBuilder.AddContent(82, "Annuler");
                }));
                actionsBuilder.CloseComponent();

                actionsBuilder.OpenComponent<MudButton>(84);
                actionsBuilder.AddAttribute(85, "Color", MudBlazor.Color.Primary);
                // Valider uses the same path as a double-click and the Enter key.
                actionsBuilder.AddAttribute(86, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Valider));
                actionsBuilder.AddAttribute(87, "ChildContent", (RenderFragment)(buttonBuilder =>
                {
                    buttonBuilder.AddContent(88, "Valider");
                }));
                actionsBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        #endregion affichage


        #region évenements principaux

        /// <summary>
        /// Subscribes to navigation first, so leaving the page also tears the dialog down, then
        /// starts the load. `ChargerPage` returns at its first await, so initialization finishes
        /// before the suppliers arrive. The list appears on the render triggered when `m_isLoading`
        /// returns to false.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();

                // Removed again in `FermerPage`; otherwise later navigations would keep calling
                // `FermerPage` on a closed dialog.
                NavigationManager.LocationChanged += OnLocationChanged;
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
                // The keyboard hooks and the focus call need the rendered DOM and the captured
                // references, so they run once, after the first render only.
                if (!firstRender){ return; }

                await InitKeyboardEvents();

                // Focus moves to the search box half a second after the key hooks are registered,
                // so the user can type straight away.
                await Task.Delay(500);
                await m_search_textBox.FocusAsync();

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Any navigation runs the same teardown as closing the dialog, and that teardown also
        /// removes this handler.
        /// </summary>
        private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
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

        public async void Dispose()
        {
            try
            {
                // Can run after `Cancel` has already called `FermerPage`, so the teardown must
                // tolerate a second pass.
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Shared teardown for `Cancel`, `Dispose` and navigation. It can be reached twice in one
        /// close, so the token part copes with that: a `Cancel` on an already disposed source is
        /// ignored, and the field is nulled so a second pass skips the block.
        /// </summary>
        private async void FermerPage()
        {
            try
            {
                NavigationManager.LocationChanged -= OnLocationChanged;


                if (m_cancellationToken != null) // annulation des tâches en cours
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
                    }

                    // Disposed and set to null, so a later `RecupFournisseurs` starts from a fresh
                    // source and a repeated `FermerPage` skips this block.
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }


                m_searchString = "";
                // Unregisters the JavaScript key handlers set up after the first render, so the
                // script stops calling into this instance.
                await DisableKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }

        /// <summary>
        /// Loads the suppliers, then replays any initial `m_searchString` through the search
        /// handler so the grid opens already filtered. For example, a caller passing "dup" gets a
        /// `Query` filtering both columns for "dup", and after the debounce the first matching row
        /// is selected.
        /// </summary>
        private async void ChargerPage()
        {
            m_isLoading = true;

            try
            {
                await RecupFournisseurs();

                if (!string.IsNullOrEmpty(m_searchString))
                {
                    OnInput_Searchbar(new InputEventArgs() { Value = m_searchString });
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

        #endregion évenements principaux


        #region evenements boutons

        /// <summary>
        /// Takes the grid's first selected record if there is one; otherwise it falls back to
        /// `m_selectedFournisseur`, which a double-click may have set. With no supplier and
        /// `m_forcer_selection` true, it shows an error and leaves the dialog open; otherwise it
        /// closes with Ok.
        /// </summary>
        private async Task Valider()
        {
            try
            {

                #region valider
                List<Fournisseur> fournisseur = await m_grid.GetSelectedRecordsAsync();

                if (fournisseur != null && fournisseur.Count > 0)
                {
                    m_selectedFournisseur = fournisseur[0];
                }

                if (m_selectedFournisseur == null)
                {
                    if (m_forcer_selection)
                    {
                        DialogParameters dialogParameters = new DialogParameters();
                        // The parameter name comes from `nameof`, so it follows a rename of
                        // `DialogErreur.m_message`.
                        dialogParameters.Add(nameof(DialogErreur.m_message), "VOUS DEVEZ SELECTIONNER UN FOURNISSEUR");

                        MudBlazor.DialogOptions dialogOptions = new MudBlazor.DialogOptions
                        {
                            BackdropClick = false,
                            CloseButton = true
                        };


                        await DialogService.ShowAsync<DialogErreur>("Erreur", dialogParameters, dialogOptions);

                        // Returning here keeps the selection dialog open behind the error, so the
                        // user can still pick a row.
                        return;
                    }
                }

                MudDialog.Close(DialogResult.Ok(m_selectedFournisseur));
                #endregion valider
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }


        /// <summary>
        /// Runs the teardown before cancelling the MudDialog, so the load token and the key hooks
        /// are released when the user backs out.
        /// </summary>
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

        #endregion evenements boutons


        #region evenements donnees 


        /// <summary>
        /// recupere les fournisseurs
        /// </summary>
        /// <returns></returns>
        private async Task RecupFournisseurs()
        {
            // The `finally` below clears the loading flag even when the load throws or times out,
            // so the dialog does not stay in the loading state.
            try
            {
                m_isLoading = true;

                #region recup fournisseurs
                // A new source for each load. `FermerPage` cancels it, so closing the dialog
                // during the request stops the call; otherwise the timeout cancels it after
                // `Constantes.m_timeOut_requete` seconds.
                m_cancellationToken = new CancellationTokenSource();

                // Configurer le timeout
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                // Nothing is returned from this call. `TrierListe` then reads
                // `Fournisseur.Liste_fournisseurs_static`, which is shared by every instance of
                // the class.
                await Fournisseur.RecupererFournisseursStatic(false, true, DataService, DialogService, m_cancellationToken.Token);


                // The grid shows only what `TrierListe` copies, so a load that fills nothing
                // leaves the previous rows on screen.
                await TrierListe();

                #endregion recup fournisseurs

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
        /// trie la liste des fournisseurs
        /// </summary>
        /// <returns></returns>
        private async Task TrierListe()
        {
            try
            {
                // If the static list is null or empty, the displayed list is left as it was, so
                // earlier rows stay visible.
                if (Fournisseur.Liste_fournisseurs_static != null && Fournisseur.Liste_fournisseurs_static.Count > 0)
                {
                    // Keeps suppliers whose `Fourn_actif` is null or any value other than "N". The
                    // comparison is case-sensitive: for null, "A", "N" and "n", only the "N" entry
                    // is dropped.
                    var resultat = Fournisseur.Liste_fournisseurs_static.Where(x => x.Fourn_actif == null || x.Fourn_actif != "N");
                    m_liste_fournisseurs_affiches = resultat.ToList();

                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// selectionne la premiere ligne
        /// </summary>
        /// <returns></returns>
        private async Task SelectPremiereLigne()
        {
            try
            {
                // Checks the current filtered view first, so `SelectRowAsync(0)` is only called
                // when at least one row is visible.
                List<Fournisseur> fournisseurs = await m_grid.GetCurrentViewRecordsAsync();

                if (fournisseurs != null && fournisseurs.Count > 0)
                {
                    await m_grid.SelectRowAsync(0);
                    // Reset to 0 so the next Down press moves to the second row.
                    m_index_ligne_selection = 0;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }



        #endregion evenements donnees


        #region evenements grid 
        public async void OnContextMenuClick(ContextMenuClickEventArgs<Fournisseur> args)
        {
        }
        #endregion evenements grid 


        #region evenement searchbar 
        /// <summary>
        /// fonctionne lorsque l'utilisateur change la valeur de la barre de recherche
        /// </summary>
        /// <param name="args"></param>

        private async void OnInput_Searchbar(InputEventArgs args)
        {
            try
            {
                // Cancels the debounce of the previous keystroke before starting a new one.
                m_searchBar_CancellationTokenSource?.Cancel();
                m_searchBar_CancellationTokenSource = new CancellationTokenSource();

                // Lowercased text, filtered with `IgnoreCase`: typing "Dupont" matches a
                // `Nom_fourn` of "DUPONT SA".
                var searchQuery = args.Value?.ToString().ToLower();

                // Null, empty or whitespace-only input clears the filter instead of searching for
                // spaces.
                if (!string.IsNullOrWhiteSpace(searchQuery))
                {
                    // filtre de la searchbar
                    List<WhereFilter> where_filter = new List<WhereFilter>();
                    where_filter.Add(new WhereFilter { Field = "Fourn_poste", Operator = "contains", value = searchQuery, IgnoreCase = true });
                    where_filter.Add(new WhereFilter { Field = "Nom_fourn", Operator = "contains", value = searchQuery, IgnoreCase = true });


                    // A row is kept when either column contains the text. For example, "401" keeps
                    // a supplier whose `Fourn_poste` is "401DUP" even if its name does not contain
                    // "401".
                    WhereFilter whereFilter = WhereFilter.Or(where_filter);

                    m_searchQuery = new Query().Where(whereFilter);
                }
                else
                {
                    m_searchQuery = null;
                    // Besides removing the `Query`, this clears any text search held by the grid
                    // itself.
                    await m_grid.SearchAsync("");
                }

                // The selection step runs on a thread-pool task that is not awaited, so the input
                // handler returns at once. The grid selection and focus calls inside it go back
                // through `InvokeAsync`.
                _ = Task.Run(async () =>
                {
                    await UpdateGridSelectionAsync();
                });

            }
            catch (TaskCanceledException)
            {
                // L'opération a été annulée, ne rien faire
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// met a jour la selection de la grid
        /// </summary>
        /// <returns></returns>
        private async Task UpdateGridSelectionAsync()
        {
            // Runs under the debounce token. If a newer keystroke cancels it during either delay,
            // the `TaskCanceledException` is caught here and no selection or focus change happens.
            try
            {
                // delai avant la recherche
                await Task.Delay(500, m_searchBar_CancellationTokenSource.Token);

                // Read after the 500 ms pause, so the view reflects the new `Query` before
                // deciding whether there is a first row to select.
                List<Fournisseur> fournisseurs = await m_grid?.GetCurrentViewRecordsAsync();

                if (fournisseurs != null && fournisseurs.Count > 0)
                {
                    // Row selection touches the component, so it is marshalled onto the renderer's
                    // synchronization context.
                    await InvokeAsync(async () =>
                    {
                        await SelectPremiereLigne();
                    });
                }

                // A short second pause after the selection, then focus goes back to the search box
                // so typing can continue.
                await Task.Delay(100, m_searchBar_CancellationTokenSource.Token);

                await InvokeAsync(async () =>
                {
                    await m_search_textBox.FocusAsync();
                });

            }
            catch (TaskCanceledException)
            {
            }
        }
        #endregion evenement searchbar 


        #region evennement grid
        /// <summary>
        /// Keeps the arrow-key position in step with mouse clicks. It finds the clicked supplier's
        /// `Fourn_id` in the current filtered view. For example, clicking the third visible row
        /// sets the index to 2, and the next Down press selects index 3.
        /// </summary>
        public async void RecordClickHandler(RecordClickEventArgs<Fournisseur> args)
        {
            try
            {
                List<Fournisseur> vue = await m_grid.GetCurrentViewRecordsAsync();
                int index = vue != null ? vue.FindIndex(x => Equals(x.Fourn_id, args.RowData.Fourn_id)) : -1;
                // When the supplier is not found in the view (index -1), the previous position is
                // kept.
                if (index >= 0)
                {
                    m_index_ligne_selection = index;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Makes the double-clicked row the fallback choice, then validates. `Valider` still
        /// prefers the grid's first selected record when there is one.
        /// </summary>
        public async void RecordDoubleClickHandler(RecordDoubleClickEventArgs<Fournisseur> args)
        {
            try
            {
                m_selectedFournisseur = args.RowData;
                await Valider();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        public async Task CellSelectHandler(CellSelectEventArgs<Fournisseur> args)
        {
        }

        #endregion evennement grid 


        #region gestion des touches 

        /// <summary>
        /// Reference handed to JavaScript so the script can call the `[JSInvokable]` methods on
        /// this instance; disposed in `DisableKeyboardEvents`.
        /// </summary>
        private DotNetObjectReference<DialogFournisseurs> m_dotNetHelper;

        /// <summary>
        /// True while an arrow handler is awaiting a row change; key events that arrive meanwhile
        /// are dropped, not queued.
        /// </summary>
        private bool isSelecting = false;

        // Méthode appelée depuis JavaScript
        [JSInvokable("OnKeyDown")]
        public async void OnKeyDown(string key)
        {
        }

        /// <summary>
        /// Calls the page script `registerKeyEvents` with this instance's reference and the string
        /// "dialog"; `DisableKeyboardEvents` reverses it.
        /// </summary>
        private async Task InitKeyboardEvents()
        {
            // Enregistre l'instance de cette classe pour appeler ses méthodes depuis JavaScript
            m_dotNetHelper = DotNetObjectReference.Create(this);

            // Appelle une fonction JavaScript pour enregistrer l'événement
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "dialog");
        }

        private async Task DisableKeyboardEvents()
        {
            try
            {
                // The cast to object makes this a plain reference null check, so the script is
                // only told to unregister if registration happened.
                if ((object)m_dotNetHelper != null)
                {
                    // Unregistered before the reference is disposed, so the script stops calling
                    // into it first.
                    await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
                    m_dotNetHelper.Dispose();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        // méthode pour fleche vers le haut
        [JSInvokable("FlecheHaut_clicked")]
        public async void FlecheHaut_clicked()
        {
            // Checks and sets the flag in one locked step, so an Up press that arrives while a
            // previous selection is still running returns at once.
            lock (_lock)
            {
                if (isSelecting)
                    return;
                isSelecting = true;
            }

            try
            {

                List<Fournisseur> filteredData = await m_grid.GetCurrentViewRecordsAsync();

                // At index 0 nothing happens, so Up never leaves the first row. For example, index
                // 2 becomes 1 and row 1 is selected.
                if (filteredData != null && filteredData.Count > 0 && m_index_ligne_selection > 0)
                {
                    m_index_ligne_selection--;

                    await m_grid.SelectRowAsync(m_index_ligne_selection);
                    // Focus returns to the search box, so the user can keep typing after moving
                    // with the arrows.
                    await m_search_textBox.FocusAsync();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                // Cleared in `finally`, so an error during selection does not block all later
                // arrow presses.
                lock (_lock)
                {
                    isSelecting = false;
                }
            }
        }


        // méthode pour fleche vers le bas
        [JSInvokable("FlecheBas_clicked")]
        public async void FlecheBas_clicked()
        {
            // Same locked guard as Up, sharing the flag, so Up and Down presses cannot overlap
            // either.
            lock (_lock)
            {
                if (isSelecting)
                    return;
                isSelecting = true;
            }
            try
            {
                List<Fournisseur> filteredData = await m_grid.GetCurrentViewRecordsAsync();

                // Stops at the last visible row. With 5 rows, index 4 is the limit, and a further
                // Down press does nothing.
                if (filteredData != null && filteredData.Count > 0 && m_index_ligne_selection < filteredData.Count - 1)
                {
                    m_index_ligne_selection++;

                    await m_grid.SelectRowAsync(m_index_ligne_selection);
                    // Refocuses the search box after each move, as the Up handler does.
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

        // méthode pour fleche vers la gauche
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

        // méthode pour fleche vers la droite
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
        /// Enter from the script validates just like the Valider button, including the error dialog
        /// when no supplier is selected.
        /// </summary>
        [JSInvokable("Enter_Press")]
        public async void Enter_Press()
        {
            try
            {

                Valider();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }


        #endregion gestion des touches
    }
}
