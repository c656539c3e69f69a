/*
 * Shows a modal list of closed or pink cash registers, each expandable into its sub-registers, and
 * returns the register the user picks. On initialization the registers and sub-registers are
 * loaded, then TrierListe copies the ones matching the search text into the list the grid
 * displays. Each keystroke in the search box re-filters, and after a 400 ms pause that a newer
 * keystroke cancels, it selects the first row and gives focus back to the box. Arrow keys reach
 * FlecheHaut_clicked and FlecheBas_clicked through a registered key script, and these move
 * m_index_ligne_selection within the visible rows. Valider, reached by the button, a double click
 * or Enter, closes the dialog with the selected register. Cancel, navigation away and disposal
 * each run FermerPage, which releases the token source and the key handlers.
 */
using Blazored.LocalStorage;
using BraleZo.Siteweb.Classe.Caisses;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using System.Text.Encodings.Web;

namespace BraleZo.Siteweb.Components.Dialog.Caisses
{
    /// <summary>
    /// Renders itself through BuildRenderTree instead of markup and is shown inside a MudBlazor
    /// dialog. The dialog instance arrives as the cascading MudDialog, which Valider uses to close
    /// and Cancel uses to cancel.
    /// </summary>
    public class DialogCaissesCloturees : ComponentBase, IDisposable
    {
        [CascadingParameter]
        private MudBlazor.MudDialogInstance MudDialog { get; set; }
        /// <summary>
        /// Chooses the data source in RecupCaisses: "R" loads pink registers, and "C" or empty
        /// loads closed ones. Any other value loads nothing.
        /// </summary>
        [Parameter] public string m_option { get; set; }
        [Parameter] public bool m_cloture { get; set; }

        /// <summary>
        /// Full lists as loaded. The main grid never shows m_liste_caisses directly, only the
        /// filtered copy in m_liste_caisses_affiches. Every sub-register detail grid receives all
        /// of m_liste_sous_caisses and filters it by register number.
        /// </summary>
        public List<Caisse> m_liste_caisses { get; set; }
        public List<Sous_caisse> m_liste_sous_caisses { get; set; }

        /// <summary>
        /// Current search text, two-way bound to the search box. TrierListe matches it against
        /// register numbers and end dates, and FermerPage resets it to empty.
        /// </summary>
        private string m_num_caisse = "";
        private bool m_colonne_pc_actif_visible { get; set; } = false;
        private bool m_modifier_champ_poste { get; set; } = false;
        /// <summary>
        /// Starts empty so the grid has a source before the first load finishes. TrierListe
        /// replaces it with a new list on each filter.
        /// </summary>
        private List<Caisse> m_liste_caisses_affiches = new List<Caisse>();
        private bool m_compteActif = true;
        private bool m_mode_edition { get; set; }
        private bool m_modification_demandee { get; set; } = false;
        private Query m_searchQuery { get; set; }
        private SfGrid<Caisse> m_grid;
        private SfTextBox m_search_textBox;
        /// <summary>
        /// Cancelled and disposed only in FermerPage, then set to null so a second close skips it.
        /// </summary>
        private CancellationTokenSource m_cancellationToken;
        /// <summary>
        /// Result handed to the dialog caller by Valider. A double click sets it, but the grid's
        /// selected record overwrites it whenever one exists.
        /// </summary>
        private Caisse m_selectedCaisse;
        /// <summary>
        /// Index of the selected row within the grid's current view, kept between 0 and the row
        /// count minus one by the arrow handlers. SelectPremiereLigne resets it to 0, and a mouse
        /// click sets it from the row's primary key.
        /// </summary>
        private int m_index_ligne_selection;
        private bool m_isloading = false;
        /// <summary>
        /// Every assignment re-renders the component, so each time ChargerPage or RecupCaisses
        /// toggles the flag, a render follows.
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
        /// <summary>
        /// Replaced on each keystroke after the previous one is cancelled, so only the pending
        /// selection of the latest keystroke survives its delay.
        /// </summary>
        private CancellationTokenSource m_searchBar_CancellationTokenSource;
        private WhereFilter m_ColumnPredicate = new WhereFilter();
        private List<WhereFilter> Predicate = new List<WhereFilter>();
        /// <summary>
        /// _lock guards only the check-and-set of isSelecting. The grid calls are awaited outside
        /// the lock, since a lock block cannot contain an await.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Lets the script registered in InitKeyboardEvents call the JSInvokable methods of this
        /// instance. DisableKeyboardEvents disposes it.
        /// </summary>
        private DotNetObjectReference<DialogCaissesCloturees> m_dotNetHelper;
        private bool isSelecting = false;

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
        [Inject] private MudBlazor.ISnackbar Snackbar { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; }
        [Inject] private IDataService DataService { get; set; }
        [Inject] private IThemeService ThemeService { get; set; }
        [Inject] private AuthService AuthService { get; set; }
        [Inject] private UtilisateurService UtilisateurService { get; set; }
        [Inject] private ParametresService ParametresService { get; set; }
        [Inject] private IUtilService UtilService { get; set; }
        [Inject] private MudBlazor.IDialogService DialogService { get; set; }
        [Inject] private ILocalStorageService LocalStorage { get; set; }
        [Inject] private HttpClient HttpClient { get; set; }
        [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject] private SfDialogService DialogSfService { get; set; }

        /// <summary>
        /// Root render: a MudDialog whose content area is built by AfficherContenu and whose action
        /// area is built by AfficherBoutons.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudBlazor.MudDialog>(0);
            builder.AddAttribute(1, "TitleClass", "background-theme texte-color-theme");
            builder.AddAttribute(2, "DialogContent", (RenderFragment)AfficherContenu);
            builder.AddAttribute(3, "DialogActions", (RenderFragment)AfficherBoutons);
            builder.CloseComponent();
        }
        private void AfficherContenu(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudBlazor.MudContainer>(0);
            builder.AddAttribute(1, "Fixed", true);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(contenu =>
            {
                // Input fires on every keystroke, while Value, ValueChanged and ValueExpression
                // bind m_num_caisse both ways. The captured reference lets later code give the box
                // focus.
                contenu.OpenComponent<SfTextBox>(0);
                contenu.AddAttribute(1, "CssClass", "m-1");
                contenu.AddAttribute(2, "Placeholder", "N° caisse");
                contenu.AddAttribute(3, "Width", "400px");
                contenu.AddAttribute(4, "Input", EventCallback.Factory.Create<InputEventArgs>(this, OnInput_Searchbar));
                contenu.AddAttribute(5, "Value", m_num_caisse);
                contenu.AddAttribute(6, "ValueChanged", EventCallback.Factory.Create<string>(this, valeur => m_num_caisse = valeur));
                contenu.AddAttribute(7, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => m_num_caisse));
                contenu.AddComponentReferenceCapture(8, reference => m_search_textBox = (SfTextBox)reference);
                contenu.CloseComponent();

                contenu.OpenElement(9, "div");
                // The region gives the grid's render code its own sequence numbers, so they cannot
                // collide with the ones used in this fragment.
                contenu.OpenRegion(10);
                AfficherGrilleCaisses(contenu);
                contenu.CloseRegion();
                contenu.CloseElement();
            }));
            builder.CloseComponent();
        }
        private void AfficherGrilleCaisses(RenderTreeBuilder builder)
        {
            // Binds to the filtered list. Valider, TrierListe, the search debounce and the arrow
            // handlers all use the captured m_grid reference, so they depend on the first render
            // having run.
            builder.OpenComponent<SfGrid<Caisse>>(0);
            builder.AddAttribute(1, "ID", "grid");
            builder.AddAttribute(2, "DataSource", m_liste_caisses_affiches);
            builder.AddAttribute(3, "AllowSorting", true);
            builder.AddAttribute(4, "SelectedRowIndex", 0);
            builder.AddAttribute(5, "GridLines", GridLine.Default);
            builder.AddAttribute(6, "RowHeight", Constantes.m_hauteur_ligne_grid_sel);
            builder.AddAttribute(7, "Height", "100%");
            builder.AddAttribute(8, "Width", "100%");
            builder.AddAttribute(9, "AllowFiltering", true);
            builder.AddAttribute(10, "AllowResizing", true);
            builder.AddAttribute(11, "AllowPaging", false);
            builder.AddAttribute(12, "EnableHover", true);
            builder.AddAttribute(13, "AllowSelection", true);
            builder.AddAttribute(14, "Query", m_searchQuery);
            // The Ids here are the keys OnContextMenuClick compares to decide which page to open.
            builder.AddAttribute(15, "ContextMenuItems", new List<ContextMenuItemModel>
            {
                new ContextMenuItemModel { Text = "Visualisation des ventes", Target = ".e-content", Id = "visu_ventes" },
                new ContextMenuItemModel { Text = "Visualisation des mouvements de caisse", Target = ".e-content", Id = "visu_mvts" },
                new ContextMenuItemModel { Text = "Visualisation du controle de caisse", Target = ".e-content", Id = "visu_cont" }
            });
            builder.AddAttribute(16, "ChildContent", (RenderFragment)AfficherParametresGrille);
            builder.AddComponentReferenceCapture(17, grille => m_grid = (SfGrid<Caisse>)grille);
            builder.CloseComponent();
        }
        private void AfficherParametresGrille(RenderTreeBuilder builder)
        {
            builder.OpenComponent<GridFilterSettings>(0);
            // Excel-style column filters act on top of the search-box filter, which has already
            // narrowed the data source.
            builder.AddAttribute(1, "Type", Syncfusion.Blazor.Grids.FilterType.Excel);
            builder.CloseComponent();

            builder.OpenComponent<GridEvents<Caisse>>(2);
            builder.AddAttribute(3, "DataBound", EventCallback.Factory.Create<object>(this, OnDataBound));
            builder.AddAttribute(4, "OnRecordClick", EventCallback.Factory.Create<RecordClickEventArgs<Caisse>>(this, RecordClickHandler));
            builder.AddAttribute(5, "OnRecordDoubleClick", EventCallback.Factory.Create<RecordDoubleClickEventArgs<Caisse>>(this, RecordDoubleClickHandler));
            builder.AddAttribute(6, "CellSelected", EventCallback.Factory.Create<CellSelectEventArgs<Caisse>>(this, CellSelectHandler));
            builder.AddAttribute(7, "ContextMenuItemClicked", EventCallback.Factory.Create<ContextMenuClickEventArgs<Caisse>>(this, OnContextMenuClick));
            builder.CloseComponent();

            builder.OpenComponent<GridSelectionSettings>(8);
            // Single cell selection; Valider still reads whole records through
            // GetSelectedRecordsAsync.
            builder.AddAttribute(9, "Mode", Syncfusion.Blazor.Grids.SelectionMode.Cell);
            builder.AddAttribute(10, "Type", Syncfusion.Blazor.Grids.SelectionType.Single);
            builder.CloseComponent();

            // Empty bindings for the grid's own up and down cell moves leave vertical movement to
            // FlecheHaut_clicked and FlecheBas_clicked. This keeps m_index_ligne_selection in step
            // with the selected row.
            builder.OpenComponent<GridKeySettings>(11);
            builder.AddAttribute(12, "MoveUpCell", "");
            builder.AddAttribute(13, "MoveDownCell", "");
            builder.CloseComponent();

            builder.OpenComponent<GridTemplates>(14);
            builder.AddAttribute(15, "EmptyRecordTemplate", (RenderFragment<EmptyRecordTemplateContext>)(contexte => modele =>
                modele.AddMarkupContent(0, "<span>Aucune caisse n'a été trouvée.</span>")));
            // Each register row expands into a nested grid of its sub-registers. The template
            // context is cast to Caisse to get the parent's number.
            builder.AddAttribute(16, "DetailTemplate", (RenderFragment<object>)(contexte => detail =>
                AfficherSousCaisses(detail, contexte as Caisse)));
            builder.CloseComponent();

            builder.OpenComponent<GridColumns>(17);
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(colonnes =>
            {
                // Cais_id is the primary key, which RecordClickHandler relies on to find a clicked
                // row's index.
                AjouterColonne(colonnes, 0, "Cais_id", "N° Caisse", "30%", clePrimaire: true);
                AjouterColonne(colonnes, 1, "Cais_fin", "Date fin", "30%", format: "dd/MM/yyyy");
                AjouterColonne(colonnes, 2, "Cais_date_cloture", "Cloture", "30%", format: "dd/MM/yyyy");
                // The user column is the only one in this grid left uncentred.
                AjouterColonne(colonnes, 3, "Cais_util_clot", "Util", "10%", centree: false);
            }));
            builder.CloseComponent();
        }
        /// <summary>
        /// Gives the sub-register grid all of m_liste_sous_caisses plus a query that keeps rows
        /// whose Sc_caisse equals the parent's Cais_id. For register 42, only sub-registers with
        /// Sc_caisse 42 show.
        /// </summary>
        private void AfficherSousCaisses(RenderTreeBuilder builder, Caisse caisse)
        {
            builder.OpenComponent<SfGrid<Sous_caisse>>(0);
            builder.AddAttribute(1, "AllowSorting", true);
            builder.AddAttribute(2, "DataSource", m_liste_sous_caisses);
            builder.AddAttribute(3, "Query", new Query().Where("Sc_caisse", "equal", caisse.Cais_id, false, false));
            builder.AddAttribute(4, "ContextMenuItems", new List<ContextMenuItemModel>
            {
                new ContextMenuItemModel { Text = "Visualisation du controle de la sous-caisse", Target = ".e-content", Id = "visu_cont" }
            });
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(contenu =>
            {
                contenu.OpenComponent<GridEvents<Sous_caisse>>(0);
                contenu.AddAttribute(1, "ContextMenuItemClicked", EventCallback.Factory.Create<ContextMenuClickEventArgs<Sous_caisse>>(this, OnContextMenuClickSousCaisse));
                contenu.CloseComponent();

                contenu.OpenComponent<GridColumns>(2);
                contenu.AddAttribute(3, "ChildContent", (RenderFragment)(colonnes =>
                {
                    AjouterColonne(colonnes, 0, "Sc_id", "N°", "60", clePrimaire: true);
                    AjouterColonne(colonnes, 1, "Sc_hdeb", "Ouverture", "160", format: "dd/MM/yyyy HH:mm");
                    AjouterColonne(colonnes, 2, "Util_login", "Util", "140");
                    AjouterColonne(colonnes, 3, "Sc_libelle", "Libelle", "180");
                    AjouterColonne(colonnes, 4, "Sc_controle", "Controle", "60");
                    AjouterColonne(colonnes, 5, "Sc_difference", "Différence", "100");
                }));
                contenu.CloseComponent();
            }));
            builder.CloseComponent();
        }
        /// <summary>
        /// Adds one grid column inside its own region, so the fixed inner sequence numbers 0 to 9
        /// stay the same whether or not the optional attributes are written, which keeps render
        /// diffing stable. A non-null format also makes the column a Date column, so only date
        /// fields should receive one. Width is passed through as given, either a percentage such as
        /// "30%" or a pixel count such as "60".
        /// </summary>
        private static void AjouterColonne(RenderTreeBuilder builder, int sequence, string champ, string entete, string largeur, bool clePrimaire = false, string format = null, bool centree = true)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<GridColumn>(0);
            builder.AddAttribute(1, "Field", champ);
            builder.AddAttribute(2, "HeaderText", entete);
            builder.AddAttribute(3, "Width", largeur);
            builder.AddAttribute(4, "Visible", true);
            if (clePrimaire)
            {
                builder.AddAttribute(5, "IsPrimaryKey", true);
            }
            if (format != null)
            {
                builder.AddAttribute(6, "Format", format);
                builder.AddAttribute(7, "Type", Syncfusion.Blazor.Grids.ColumnType.Date);
            }
            if (centree)
            {
                builder.AddAttribute(8, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                builder.AddAttribute(9, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
            }
            builder.CloseComponent();
            builder.CloseRegion();
        }
        private void AfficherBoutons(RenderTreeBuilder builder)
        {
            // Annuler calls Cancel, which closes with no result; the second button calls Valider,
            // which closes with the selected register.
            builder.OpenComponent<MudBlazor.MudButton>(0);
            builder.AddAttribute(1, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Cancel));
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(texte => texte.AddContent(0, "Annuler")));
            builder.CloseComponent();

            builder.OpenComponent<MudBlazor.MudButton>(3);
            builder.AddAttribute(4, "Color", MudBlazor.Color.Primary);
            builder.AddAttribute(5, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Valider));
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(texte => texte.AddContent(0, "Valider")));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                // Subscribed here and removed in FermerPage, so navigating away runs the close
                // steps.
                NavigationManager.LocationChanged += OnLocationChanged;

                // ChargerPage is async void and is not awaited, so initialization returns while
                // the data is still loading. The m_isLoading setter re-renders when loading starts
                // and again when it ends.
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
                // Key events and focus are set up once. The search box and grid references are
                // captured during the first render, so they exist from this point on.
                if (!firstRender) return;
                await InitKeyboardEvents();

                // Focus goes to the search box after a 500 ms pause, so the user can type a
                // register number without clicking first.
                await Task.Delay(500);
                await m_search_textBox.FocusAsync();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// Any navigation runs FermerPage. The handler stays attached until FermerPage removes it.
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
                // Dispose also runs FermerPage. Removing the LocationChanged handler a second time
                // is harmless, because removing an absent delegate from an event does nothing.
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// Close steps shared by Cancel, navigation and disposal, so they may run more than once.
        /// The handler removal has no effect after the first run, and the token source is nulled
        /// after disposal so later runs skip that part.
        /// </summary>
        private async void FermerPage()
        {
            try
            {
                NavigationManager.LocationChanged -= OnLocationChanged;

                if (m_cancellationToken != null)
                {
                    try
                    {
                        // Cancels only if not already cancelled. An ObjectDisposedException from a
                        // source already released is swallowed, so the Dispose call below still
                        // runs.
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
                        // Ignorer car le CancellationTokenSource a déjà été libéré
                    }

                    // Libérer les ressources associées au CancellationTokenSource
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }

                m_num_caisse = "";

                // Unregisters the script key handlers and disposes the .NET reference they call
                // into.
                await DisableKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }
        /// <summary>
        /// Loads the data, then reapplies any search text already present, so the grid opens
        /// filtered instead of listing every register.
        /// </summary>
        private async void ChargerPage()
        {
            m_isLoading = true;
            try
            {
                await RecupCaisses();

                if (!string.IsNullOrEmpty(m_num_caisse))
                {
                    // Going through OnInput_Searchbar means the filter, first-row selection and
                    // refocus follow the same path as typing.
                    OnInput_Searchbar(new InputEventArgs { Value = m_num_caisse });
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
        /// <summary>
        /// When the grid has a selection, its first record becomes the result. Otherwise the result
        /// is whatever m_selectedCaisse already holds, which is null if nothing was double-clicked.
        /// </summary>
        private async Task Valider()
        {
            try
            {
                List<Caisse>? listeCaissesSelected = await m_grid.GetSelectedRecordsAsync();
                if (listeCaissesSelected != null && listeCaissesSelected.Count > 0)
                {
                    m_selectedCaisse = listeCaissesSelected[0];
                }
                // Ok is returned even when the register is null, so callers must check the
                // returned data.
                MudDialog.Close(MudBlazor.DialogResult.Ok(m_selectedCaisse));

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// Releases the token source and the key handlers before the dialog reports cancellation to
        /// its caller.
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

        /// <summary>
        /// Option "R" loads pink registers and sorts them by number. Option "C", or no option (as
        /// the pages open it), loads closed ones in the order they arrive.
        /// </summary>
        private async Task RecupCaisses()
        {
            try
            {
                // Re-renders on entry and on exit through the setter. The flag is false again
                // before ChargerPage's own finally runs.
                m_isLoading = true;
                if (m_option == "R")
                {
                    m_liste_caisses = await Caisse.RecupererCaissesRoses(DataService, DialogService);
                    m_liste_sous_caisses = await Sous_caisse.RecupererSousCaissesRoses(DataService, DialogService);
                    m_liste_caisses = m_liste_caisses.OrderBy(x => x.Cais_id).ToList();
                }
                else if (string.IsNullOrEmpty(m_option) || m_option == "C")
                {
                    m_liste_caisses = await Caisse.RecupererCaissesCloturees(DataService, DialogService);
                    m_liste_sous_caisses = await Sous_caisse.RecupererSousCaissesCloturees(DataService, DialogService);
                }
                // Runs for every option. With an unrecognized option and no earlier list, the grid
                // stays as it was, because TrierListe skips a null list.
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
        /// <summary>
        /// Builds m_liste_caisses_affiches from the full list. A trimmed, non-empty search keeps
        /// registers whose number text or short end date contains it; for example, "105" keeps
        /// registers 105, 1050 and 2105. A null or empty full list leaves the displayed list
        /// untouched. The date match uses the current culture's short date format, so the same text
        /// can match differently under another culture.
        /// </summary>
        private async Task TrierListe()
        {
            try
            {
                if (m_liste_caisses != null && m_liste_caisses.Count > 0)
                {
                    var query = m_liste_caisses.AsEnumerable();
                    if (m_num_caisse.Trim().Length > 0)
                    {
                        query = query.Where(x => x.Cais_id.ToString().Contains(m_num_caisse.Trim()) || x.Cais_fin.ToShortDateString().Contains(m_num_caisse.Trim()));
                    }

                    m_liste_caisses_affiches = query.ToList();
                    // Refresh makes the grid redraw from the new list. StateHasChanged in finally
                    // re-renders the component even after an error.
                    await m_grid.Refresh();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                StateHasChanged();
            }
        }
        /// <summary>
        /// Selects row 0 only when the current view has rows, and resets the tracked index so arrow
        /// navigation starts from the top.
        /// </summary>
        private async Task SelectPremiereLigne()
        {
            try
            {
                List<Caisse>? listeCaissesModifie = await m_grid.GetCurrentViewRecordsAsync();
                if (listeCaissesModifie != null && listeCaissesModifie.Count > 0)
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
        /// Each known menu Id asks for a confirmation showing the register number and end date,
        /// then opens the matching page in a new tab through the script function OuvrirOnglet. For
        /// register 42 and visu_mvts, the URL is /mvtcaisse?num_caisse=42. The target pages take
        /// the number under different parameter names, caisse or num_caisse.
        /// </summary>
        public async void OnContextMenuClick(ContextMenuClickEventArgs<Caisse> args)
        {
            try
            {
                Caisse caisse_selectionnee = args.RowInfo.RowData;
                // A click that carries no row data does nothing.
                if (caisse_selectionnee != null)
                {
                    if (args.Item.Id == "visu_ventes")
                    {
                        // afficher un message de confirmation
                        bool questionBool = await MessageService.PoserQuestionOuiNon("Caisse " + caisse_selectionnee.Cais_id.ToString() + " du " + caisse_selectionnee.Cais_fin.ToShortDateString(), "Voulez vous afficher les ventes de la caisse ? ", "Oui", "Non");
                        if (questionBool)
                        {
                            string url = "/visuventes?caisse=" + caisse_selectionnee.Cais_id.ToString();
                            await JSRuntime.InvokeVoidAsync("OuvrirOnglet", url);
                        }
                    }
                    else if (args.Item.Id == "visu_mvts")
                    {
                        // afficher un message de confirmation
                        bool questionBool = await MessageService.PoserQuestionOuiNon("Caisse " + caisse_selectionnee.Cais_id.ToString() + " du " + caisse_selectionnee.Cais_fin.ToShortDateString(), "Voulez vous afficher les MOUVEMENTS de la caisse ? ", "Oui", "Non");
                        if (questionBool)
                        {
                            string url = "/mvtcaisse?num_caisse=" + caisse_selectionnee.Cais_id.ToString();
                            await JSRuntime.InvokeVoidAsync("OuvrirOnglet", url);
                        }
                    }
                    else if (args.Item.Id == "visu_cont")
                    {
                        // afficher un message de confirmation
                        bool questionBool = await MessageService.PoserQuestionOuiNon("Caisse " + caisse_selectionnee.Cais_id.ToString() + " du " + caisse_selectionnee.Cais_fin.ToShortDateString(), "Voulez vous afficher le CONTROLE de la caisse ? ", "Oui", "Non");
                        if (questionBool)
                        {
                            string url = "/visu_controlecaisse?caisse=" + caisse_selectionnee.Cais_id.ToString();
                            await JSRuntime.InvokeVoidAsync("OuvrirOnglet", url);
                        }
                    }
                    else
                    {
                        // An Id with no branch here is shown to the user in a message.
                        await MessageService.AfficherMessage("Argument click droit caisse non prévu", args.Item.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// Uses the same confirm-then-open pattern for the sub-register menu. The URL carries both
        /// numbers; register 42 with sub-register 7 gives
        /// /visu_controlecaisse?caisse=42&amp;sous-caisse=7.
        /// </summary>
        public async void OnContextMenuClickSousCaisse(ContextMenuClickEventArgs<Sous_caisse> args)
        {
            try
            {
                Sous_caisse sous_caisse_selectionnee = args.RowInfo.RowData;
                if (sous_caisse_selectionnee != null)
                {
                    if (args.Item.Id == "visu_cont")
                    {
                        // constituer un message de confirmation
                        var confirmBody = "Caisse " + sous_caisse_selectionnee.Sc_caisse.ToString() + " sous-caisse " + sous_caisse_selectionnee.Sc_libelle + " " + sous_caisse_selectionnee.Sc_hdeb.ToShortDateString() + " " + sous_caisse_selectionnee.Sc_hdeb.ToShortTimeString();

                        // afficher un message de confirmation
                        bool questionBool = await MessageService.PoserQuestionOuiNon(confirmBody, "Voulez vous afficher le CONTROLE de la sous-caisse n°" + sous_caisse_selectionnee.Sc_id.ToString() + " de " + sous_caisse_selectionnee.Sc_libelle + " ? ", "Oui", "Non");
                        if (questionBool)
                        {
                            string url = "/visu_controlecaisse?caisse=" + sous_caisse_selectionnee.Sc_caisse.ToString() + "&sous-caisse=" + sous_caisse_selectionnee.Sc_id.ToString();
                            await JSRuntime.InvokeVoidAsync("OuvrirOnglet", url);
                        }
                    }
                    else
                    {
                        await MessageService.AfficherMessage("Argument click droit sous-caisse non prévu", args.Item.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        private async void OnCellEdit(CellEditArgs<Caisse> args)
        {
        }
        /// <summary>
        /// Lowercases and trims the text. An empty text clears the filter and three or more
        /// characters apply it, while one or two characters skip filtering here. Typing 1, 10, 105
        /// therefore filters only at 105, and the first-row selection is scheduled after every
        /// keystroke.
        /// </summary>
        private async void OnInput_Searchbar(InputEventArgs args)
        {
            try
            {
                // Cancelling the previous source aborts the delay of the previous keystroke's
                // selection task, so fast typing runs only the last one.
                m_searchBar_CancellationTokenSource?.Cancel();
                m_searchBar_CancellationTokenSource = new CancellationTokenSource();

                string search_text = args.Value?.ToString().ToLower().Trim();

                // Si search_text est vide ou a plus de 2 caractères
                if (string.IsNullOrWhiteSpace(search_text) || search_text.Length > 2)
                {
                    m_num_caisse = search_text;
                    await TrierListe();
                }

                // Runs on the thread pool without being awaited, so the handler returns at once.
                // The task's UI calls come back through InvokeAsync.
                _ = Task.Run(async () =>
                {
                    await UpdateGridSelectionAsync();
                });
            }
            catch (TaskCanceledException ex)
            {}
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// Waits 400 ms, selects the first visible row if there is one, waits another 100 ms, then
        /// gives focus back to the search box so typing can continue.
        /// </summary>
        private async Task UpdateGridSelectionAsync()
        {
            try
            {
                // A newer keystroke cancels this delay, and the resulting TaskCanceledException
                // ends the task quietly.
                await Task.Delay(400, m_searchBar_CancellationTokenSource.Token);

                List<Caisse>? caisseDatas = await m_grid?.GetCurrentViewRecordsAsync();

                if (caisseDatas != null && caisseDatas.Count > 0)
                {
                    // Grid selection has to run on the component's dispatcher, which is why this
                    // thread-pool task goes through InvokeAsync.
                    await InvokeAsync(async () =>
                    {
                        await SelectPremiereLigne();
                    });
                }

                await Task.Delay(100, m_searchBar_CancellationTokenSource.Token);

                await InvokeAsync(async () =>
                {
                    await m_search_textBox.FocusAsync();
                });
            }
            catch (TaskCanceledException ex){}
        }
        public async void RecordClickHandler(RecordClickEventArgs<Caisse> args)
        {
            try
            {
                // Keeps the arrow-key index in step with a mouse click by looking up the clicked
                // row's position from its Cais_id, the grid's primary key.
                m_index_ligne_selection = await m_grid.GetRowIndexByPrimaryKeyAsync(args.RowData.Cais_id);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        public async void CellSavedHandler(CellSavedArgs<Caisse> args)
        {
        }
        public async void RecordDoubleClickHandler(RecordDoubleClickEventArgs<Caisse> args)
        {
            try
            {
                // A double click validates at once unless m_mode_edition is set. Valider then
                // prefers the grid's selected record if it has one.
                if (!m_mode_edition)
                {
                    m_selectedCaisse = args.RowData;
                    await Valider();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        public async Task CellSelectHandler(CellSelectEventArgs<Caisse> args)
        {
           
        }
        private async Task OnDataBound(object args)
        {
            // Runs after every data bind, including each refilter, so the grid height is applied
            // again each time.
            await Constantes.SetInitialGridHeight(JSRuntime);
        }
        private async Task InitKeyboardEvents()
        {
            // Passes a reference to this instance and the context name "dialog" to the script,
            // which calls the JSInvokable methods below on key presses.
            m_dotNetHelper = DotNetObjectReference.Create(this);
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "dialog");
        }
        private async Task DisableKeyboardEvents()
        {
            try
            {
                if (m_dotNetHelper != null)
                {
                    // Unregisters first, so the script no longer holds handlers that call into the
                    // reference disposed just after.
                    await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
                    m_dotNetHelper.Dispose();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        [JSInvokable]
        public async void OnKeyDown(string key)
        {
        }

        /// <summary>
        /// Moves the selection one row up unless it is already on the first row, then gives focus
        /// back to the search box. A key press that arrives while an earlier one is still awaiting
        /// the grid is dropped by the isSelecting flag.
        /// </summary>
        [JSInvokable]
        public async void FlecheHaut_clicked()
        {
            lock (_lock)
            {
                if (isSelecting) return;  // Empêche les appels simultanés
                isSelecting = true;
            }

            try
            {
                List<Caisse>? listeCaissesModifie = await m_grid.GetCurrentViewRecordsAsync();

                if (listeCaissesModifie != null && listeCaissesModifie.Count > 0)
                {
                    // At index 0 nothing moves, so repeated up presses stop at the first row.
                    if (m_index_ligne_selection > 0)
                    {
                        m_index_ligne_selection--;
                        await m_grid.SelectRowAsync(m_index_ligne_selection);
                        await m_search_textBox.FocusAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                // Libérer le verrou
                lock (_lock)
                {
                    isSelecting = false;
                }
            }
        }
        /// <summary>
        /// Mirrors FlecheHaut_clicked in the downward direction.
        /// </summary>
        [JSInvokable]
        public async void FlecheBas_clicked()
        {
            lock (_lock)
            {
                if (isSelecting) return;  // Empêche les appels simultanés
                isSelecting = true;
            }
            try
            {
                List<Caisse>? listeCaissesModifie = await m_grid.GetCurrentViewRecordsAsync();

                if (listeCaissesModifie != null && listeCaissesModifie.Count > 0)
                {
                    // With 5 visible rows, the index stops at 4, the last row, and further down
                    // presses change nothing.
                    if (m_index_ligne_selection < (listeCaissesModifie.Count - 1))
                    {
                        m_index_ligne_selection++;
                        await m_grid.SelectRowAsync(m_index_ligne_selection);
                        await m_search_textBox.FocusAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                // Libérer le verrou
                lock (_lock)
                {
                    isSelecting = false;
                }
            }
        }
        [JSInvokable]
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
        [JSInvokable]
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
        /// Enter validates the same way the Valider button does.
        /// </summary>
        [JSInvokable]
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
    }
}
