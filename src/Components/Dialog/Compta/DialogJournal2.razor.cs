/*
 * Shows accounting journals in a Syncfusion grid inside a MudBlazor dialog and returns the one the
 * user picks, by the Valider button, Enter or a double-click. Users whose level is 2 or below can
 * also add, edit, deactivate or delete journals. On start, ChargerPage loads the journals from the
 * database only when the caller passed no list, and Filtre then builds the displayed list that the
 * grid binds to. The search box builds a Query that the grid applies on top of that list. Cell
 * edits in batch mode mark rows as modified, and Enregistrer writes the marked rows with INSERT or
 * UPDATE. After the first render, a DotNetObjectReference lets JavaScript call the arrow and Enter
 * handlers, and FermerPage releases it when the dialog closes.
 */
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Divers;
using BraleZo.Siteweb.Services;
using BraleZo.Siteweb.Providers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Navigations;
using System.Data;

namespace BraleZo.Siteweb.Components.Dialog.Compta
{
    /// <summary>
    /// Implementing IDisposable makes Blazor call Dispose when the dialog is removed. Dispose, a
    /// navigation event and the Annuler button all end in FermerPage, so FermerPage can run more
    /// than once for the same instance.
    /// </summary>
    public class DialogJournal2 : ComponentBase, IDisposable
    {
        #region Parameters
        /// <summary>
        /// Supplied by the enclosing MudDialog. Valider and RecordDoubleClickHandler close it with
        /// the chosen journal as an Ok result, and Cancel closes it with no result.
        /// </summary>
        [CascadingParameter] MudDialogInstance MudDialog { get; set; }

        /// <summary>
        /// The text box binds to this value in both directions. When it is not empty after loading,
        /// ChargerPage replays it as a search, and FermerPage sets it back to empty.
        /// </summary>
        [Parameter] public string m_searchString { get; set; } = "";
        /// <summary>
        /// When true, Valider shows an error and keeps the dialog open if no journal is selected.
        /// When false, the dialog can close with Ok(null).
        /// </summary>
        [Parameter] public bool m_forcer_selection { get; set; } = true;
        [Parameter] public int m_poste_filtre { get; set; }

        /// <summary>
        /// A list the caller may preload. RecupJournalCompta queries the database only when this
        /// list is null or empty. AjouterLigne inserts into it and SupprimerJournalComptable
        /// removes from it. Enregistrer and DesactiverJournalComptable look rows up in it by
        /// Jc_code.
        /// </summary>
        [Parameter] public List<Classe.Compta.JournalComptable> m_liste_journauxComptables { get; set; }
        /// <summary>
        /// Rows bound to the grid. Filtre builds it as a new list from m_liste_journauxComptables,
        /// so the rows are always the same objects in both.
        /// </summary>
        List<Classe.Compta.JournalComptable> m_liste_journauxComptables_affiches = new List<Classe.Compta.JournalComptable>();
        #endregion Parameters

        #region Dependency injection
        /// <summary>
        /// Of these services, the code below uses DataService for SQL, DialogService for error
        /// dialogs, MessageService for yes/no questions, Snackbar, JSRuntime, NavigationManager,
        /// and UtilisateurService for the user's level.
        /// </summary>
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
        [Inject] private IDialogService DialogService { get; set; }
        [Inject] private Blazored.LocalStorage.ILocalStorageService LocalStorage { get; set; }
        [Inject] private HttpClient HttpClient { get; set; }
        [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject] private Syncfusion.Blazor.Popups.SfDialogService DialogSfService { get; set; }
        #endregion Dependency injection

        #region Variables
        /// <summary>
        /// Valider sets this from the grid selection and the double-click handler sets it from the
        /// clicked row. Nothing clears it, so a Valider with an empty grid selection returns the
        /// last journal stored here.
        /// </summary>
        private Classe.Compta.JournalComptable m_selectedJournal;
        /// <summary>
        /// Each database method replaces this with a new source that cancels after
        /// Constantes.m_timeOut_requete seconds. FermerPage cancels and disposes whichever source
        /// is current when the dialog closes.
        /// </summary>
        CancellationTokenSource m_cancellationToken = null;
        /// <summary>
        /// A row index in the grid's current view, which is the list after the search filter, not
        /// an index into either list. Row clicks, the arrow handlers and SelectPremiereLigne keep
        /// it up to date, and Supp reads it. It starts at 0, matching the grid's SelectedRowIndex.
        /// </summary>
        private int m_index_ligne_selection = 0;
        private bool m_isloading;

        // flag pour l'affichage de la colonne 'Actif'
        private bool m_colonne_pc_actif_visible { get; set; }

        // flag pour la modification du champ code du journal
        private bool m_modifier_champ_poste { get; set; }

        // flag pour l'edition dans la grid (sélection/modification)
        private bool m_mode_edition { get; set; }

        // flag pour la demande d'édition
        private bool m_modification_demandee { get; set; }
        
        /// <summary>
        /// When true, Filtre keeps only journals whose Jc_actif is null or anything other than "N".
        /// VoirTout sets it to false, and nothing in this class sets it back, so the dialog shows
        /// every journal from then on.
        /// </summary>
        bool m_compteActif = true;
        Syncfusion.Blazor.Data.WhereFilter m_ColumnPredicate = new Syncfusion.Blazor.Data.WhereFilter();
        List<WhereFilter> Predicate = new();
        /// <summary>
        /// Passed to the grid as its Query on every render. Null means no search filter.
        /// OnInput_Searchbar replaces it on each keystroke.
        /// </summary>
        private Query m_searchQuery { get; set; }
        /// <summary>
        /// Each keystroke cancels the previous source and creates a new one.
        /// UpdateGridSelectionAsync waits on this token, so only the last keystroke in a burst gets
        /// through its 500 ms wait.
        /// </summary>
        private CancellationTokenSource m_searchBar_CancellationTokenSource;

        /// <summary>
        /// Guards isSelecting. Arrow callbacks from JavaScript can arrive while an earlier one is
        /// still awaiting the grid, and the flag makes such calls return at once instead of moving
        /// the selection twice.
        /// </summary>
        private readonly object _lock = new object();

        // flag pour la navigation dans la grid
        private bool isSelecting = false;

        // Utilisé pour les évenements sur keydown dans la gridview
        private DotNetObjectReference<DialogJournal2> m_dotNetHelper;
        #endregion Variables

        #region Grid declaration
        /// <summary>
        /// Filled in by the reference capture in ConstruireGrille, so it is null until the first
        /// render. Every grid call below depends on that render having happened.
        /// </summary>
        private SfGrid<Siteweb.Classe.Compta.JournalComptable> m_grid { get; set; }
        /// <summary>
        /// Captured when the content is rendered. Focus is put back here after each selection
        /// change, so the user can keep typing in the search box while the arrow keys move through
        /// the rows.
        /// </summary>
        Syncfusion.Blazor.Inputs.SfTextBox m_search_textBox { get; set; }
        #endregion Grid declaration

        #region Propriétés
        // Gérer l'état de l'indicateur en utilisant IsLoading en tant que propriété
        private bool m_isLoading
        {
            get { return m_isloading; }
            // The setter calls StateHasChanged, so every change to the loading flag triggers a
            // render. RecupJournalCompta and ChargerPage each set the flag to true and then back
            // to false.
            set
            {
                m_isloading = value;

                StateHasChanged();
            }
        }
        #endregion Propriétés

        #region Affichage
        /// <summary>
        /// Builds the render tree by hand: a MudDialog whose content is a fixed MudContainer filled
        /// by ConstruireContenu, and two action buttons, Annuler for Cancel and Valider for
        /// Valider. Sequence numbers count within each builder, so each lambda starts again at 0.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Sequence numbers are literal constants tied to their position in the code. Blazor's
            // diff uses them to match frames between renders, so they must not be computed or
            // reused within the same builder.
            __builder.OpenComponent<MudBlazor.MudDialog>(0);
            __builder.AddComponentParameter(1, "TitleClass", "background-theme texte-color-theme");
            __builder.AddAttribute(2, "DialogContent", (RenderFragment)(contenu =>
            {
                contenu.OpenComponent<MudContainer>(0);
                contenu.AddComponentParameter(1, "Fixed", true);
                contenu.AddAttribute(2, "ChildContent", (RenderFragment)ConstruireContenu);
                contenu.CloseComponent();
            }));
            __builder.AddAttribute(3, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(0);
                actions.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Cancel));
                actions.AddAttribute(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Annuler")));
                actions.CloseComponent();

                actions.OpenComponent<MudButton>(3);
                actions.AddComponentParameter(4, "Color", Color.Primary);
                actions.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Valider));
                actions.AddAttribute(6, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Valider")));
                actions.CloseComponent();
            }));
            __builder.CloseComponent();
        }

        /// <summary>
        /// Draws the chip bar, the search box and the grid. What the chip bar holds depends on the
        /// user's level and on the current mode. Modification appears only in selection mode and
        /// Sélection only in edit mode, so each click toggles between the two. Voir tout is shown
        /// to every user.
        /// </summary>
        private void ConstruireContenu(RenderTreeBuilder builder)
        {
            // Comparing a lifted nullable short gives false when the level is null. So levels 1
            // and 2 are allowed, while level 3 or a user with no level gets only Voir tout and the
            // search box.
            short? niveau = UtilisateurService.utilisateur?.util_site_utilisateur?.Util_niveau;
            bool niveauAutorise = niveau <= 2;

            builder.OpenElement(0, "div");
            if (niveauAutorise)
            {
                builder.AddContent(1, MenuChip("Ajouter", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, AjouterLigne)));

                if (!m_mode_edition)
                    builder.AddContent(2, MenuChip("Modification", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Modifier(true))));

                if (m_mode_edition)
                    builder.AddContent(3, MenuChip("Sélection", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Selection)));

                builder.AddContent(4, MenuChip("Supprimer/Désactiver", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Supp)));
            }

            builder.AddContent(5, MenuChip("Voir tout", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, VoirTout)));

            // Only Modifier sets m_modification_demandee, and always to true, so once the user has
            // entered edit mode the Enregistrer chip stays visible even after returning to
            // selection mode.
            if (niveauAutorise && m_modification_demandee)
                builder.AddContent(6, MenuChip("Enregistrer", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Enregistrer)));
            builder.CloseElement();

            // Input fires on every keystroke and drives the search. Value, ValueChanged and
            // ValueExpression form the usual two-way binding to m_searchString. The reference
            // capture fills m_search_textBox so other handlers can give it focus.
            builder.OpenComponent<SfTextBox>(7);
            builder.AddComponentParameter(8, "CssClass", "m-1");
            builder.AddComponentParameter(9, "Placeholder", "Rechercher un journal");
            builder.AddComponentParameter(10, "Width", "400px");
            builder.AddComponentParameter(11, "Input", EventCallback.Factory.Create<InputEventArgs>(this, OnInput_Searchbar));
            builder.AddComponentParameter(12, "Value", m_searchString);
            builder.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<string>(this, (Action<string>)(valeur => m_searchString = valeur)));
            builder.AddComponentParameter(14, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => m_searchString));
            builder.AddComponentReferenceCapture(15, reference => m_search_textBox = (SfTextBox)reference);
            builder.CloseComponent();

            // This wrapper is a flex column that holds the grid. The grid itself is drawn by
            // ConstruireGrille.
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "id", "gridContainer");
            builder.AddAttribute(18, "style", "display: flex; flex-direction: column;");
            builder.AddContent(19, (RenderFragment)ConstruireGrille);
            builder.CloseElement();
        }

        /// <summary>
        /// Returns a fragment that draws a MudMenu anchored below a filled chip. The action runs
        /// from the chip's OnClick, and no menu items are added, so the menu only supplies the
        /// placement settings.
        /// </summary>
        private RenderFragment MenuChip(string texte, EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs> onClick) => builder =>
        {
            builder.OpenComponent<MudMenu>(0);
            builder.AddComponentParameter(1, "ActivationEvent", MouseEvent.LeftClick);
            builder.AddComponentParameter(2, "AnchorOrigin", Origin.BottomCenter);
            builder.AddComponentParameter(3, "TransformOrigin", Origin.TopCenter);
            builder.AddComponentParameter(4, "Dense", true);
            builder.AddAttribute(5, "ActivatorContent", (RenderFragment)(activateur =>
            {
                activateur.OpenComponent<MudChip<string>>(0);
                activateur.AddComponentParameter(1, "Variant", (Variant?)Variant.Filled);
                activateur.AddComponentParameter(2, "Color", (Color?)Color.Primary);
                activateur.AddComponentParameter(3, "Class", "background-theme texte-color-theme");
                activateur.AddComponentParameter(4, "OnClick", onClick);
                activateur.AddAttribute(5, "ChildContent", (RenderFragment)(b => b.AddContent(0, texte)));
                activateur.CloseComponent();
            }));
            builder.CloseComponent();
        };

        /// <summary>
        /// The grid binds to m_liste_journauxComptables_affiches and applies m_searchQuery on top
        /// of it. Batch edit mode holds each cell edit in the grid until EndEditAsync, so the
        /// handlers below call EndEditAsync before they read rows or change mode.
        /// </summary>
        private void ConstruireGrille(RenderTreeBuilder builder)
        {
            // OnContextMenuClick uses the Id "supp" to recognise this item and runs the same
            // delete-or-deactivate choice as Supp, but on the row that was right-clicked.
            List<ContextMenuItemModel> menuContextuel = new List<ContextMenuItemModel>
            {
                new ContextMenuItemModel { Text = "Supprimer/désactiver le plan comptable", Target = ".e-content", Id = "supp" }
            };

            builder.OpenComponent<SfGrid<Classe.Compta.JournalComptable>>(0);
            builder.AddComponentParameter(1, "ID", "grid");
            builder.AddComponentParameter(2, "DataSource", m_liste_journauxComptables_affiches);
            builder.AddComponentParameter(3, "AllowSelection", true);
            // Selects the first row when the grid appears, which matches the starting value 0 of
            // m_index_ligne_selection.
            builder.AddComponentParameter(4, "SelectedRowIndex", 0);
            builder.AddComponentParameter(5, "GridLines", GridLine.Default);
            builder.AddComponentParameter(6, "RowHeight", Constantes.m_hauteur_ligne_grid_sel);
            builder.AddComponentParameter(7, "Height", "100%");
            builder.AddComponentParameter(8, "Width", "100%");
            builder.AddComponentParameter(9, "AllowSorting", true);
            builder.AddComponentParameter(10, "AllowFiltering", true);
            builder.AddComponentParameter(11, "AllowPaging", false);
            builder.AddComponentParameter(12, "EnableVirtualization", true);
            // A null Query leaves the rows unfiltered. A Query built from the search text limits
            // the current view, and that view is what m_index_ligne_selection indexes.
            builder.AddComponentParameter(13, "Query", m_searchQuery);
            builder.AddComponentParameter(14, "ContextMenuItems", menuContextuel);
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(grille =>
            {
                grille.OpenComponent<GridFilterSettings>(0);
                grille.AddComponentParameter(1, "Type", Syncfusion.Blazor.Grids.FilterType.Excel);
                grille.CloseComponent();

                grille.OpenComponent<GridEvents<Classe.Compta.JournalComptable>>(2);
                grille.AddComponentParameter(3, "DataBound", EventCallback.Factory.Create<object>(this, OnDataBound));
                grille.AddComponentParameter(4, "OnCellEdit", EventCallback.Factory.Create<CellEditArgs<Classe.Compta.JournalComptable>>(this, OnCellEdit));
                grille.AddComponentParameter(5, "OnRecordClick", EventCallback.Factory.Create<RecordClickEventArgs<Classe.Compta.JournalComptable>>(this, RecordClickHandler));
                grille.AddComponentParameter(6, "ContextMenuItemClicked", EventCallback.Factory.Create<ContextMenuClickEventArgs<Classe.Compta.JournalComptable>>(this, OnContextMenuClick));
                grille.AddComponentParameter(7, "CellSaved", EventCallback.Factory.Create<CellSavedArgs<Classe.Compta.JournalComptable>>(this, CellSavedHandler));
                grille.AddComponentParameter(8, "OnRecordDoubleClick", EventCallback.Factory.Create<RecordDoubleClickEventArgs<Classe.Compta.JournalComptable>>(this, RecordDoubleClickHandler));
                grille.AddComponentParameter(9, "CellSelected", EventCallback.Factory.Create<CellSelectEventArgs<Classe.Compta.JournalComptable>>(this, CellSelectHandler));
                grille.CloseComponent();

                grille.OpenComponent<GridEditSettings>(10);
                grille.AddComponentParameter(11, "AllowEditing", true);
                grille.AddComponentParameter(12, "AllowAdding", true);
                grille.AddComponentParameter(13, "AllowDeleting", true);
                // With batch mode and no confirmation dialog, EndEditAsync saves the pending cell
                // without asking the user. CellSavedHandler then marks the row for Enregistrer.
                grille.AddComponentParameter(14, "Mode", Syncfusion.Blazor.Grids.EditMode.Batch);
                grille.AddComponentParameter(15, "ShowConfirmDialog", false);
                grille.CloseComponent();

                grille.OpenComponent<GridSelectionSettings>(16);
                // Selecting both rows and cells lets a single click select a cell. In edit mode,
                // CellSelectHandler then opens that cell's editor.
                grille.AddComponentParameter(17, "Mode", Syncfusion.Blazor.Grids.SelectionMode.Both);
                grille.AddComponentParameter(18, "Type", Syncfusion.Blazor.Grids.SelectionType.Single);
                grille.CloseComponent();

                // Empty key bindings for moving up and down keep the grid from handling those keys
                // itself. Row movement then comes only from FlecheHaut_clicked and
                // FlecheBas_clicked, called from JavaScript.
                grille.OpenComponent<GridKeySettings>(19);
                grille.AddComponentParameter(20, "MoveUpCell", "");
                grille.AddComponentParameter(21, "MoveDownCell", "");
                grille.CloseComponent();

                grille.OpenComponent<GridTemplates>(22);
                grille.AddAttribute(23, "EmptyRecordTemplate", (RenderFragment<EmptyRecordTemplateContext>)(context => b =>
                {
                    b.AddMarkupContent(0, "<span>Aucune journal n'a été trouvé.</span>");
                }));
                grille.CloseComponent();

                grille.OpenComponent<GridColumns>(24);
                grille.AddAttribute(25, "ChildContent", (RenderFragment)(colonnes =>
                {
                    // A hidden column that serves as the primary key. RecordClickHandler turns a
                    // clicked row's Num_ligne into its view index. AjouterLigne gives each new row
                    // the current maximum plus one, so the key stays unique.
                    colonnes.OpenComponent<GridColumn>(0);
                    colonnes.AddComponentParameter(1, "Field", "Num_ligne");
                    colonnes.AddComponentParameter(2, "Visible", false);
                    colonnes.AddComponentParameter(3, "IsPrimaryKey", true);
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(4);
                    colonnes.AddComponentParameter(5, "Field", "EstActif");
                    colonnes.AddComponentParameter(6, "DisplayAsCheckBox", true);
                    colonnes.AddComponentParameter(7, "HeaderText", "Actif");
                    colonnes.AddComponentParameter(8, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddComponentParameter(9, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddComponentParameter(10, "Width", "100");
                    // Modifier(true) and VoirTout show this column. Selection and AjouterLigne,
                    // which calls Modifier(false), hide it.
                    colonnes.AddComponentParameter(11, "Visible", m_colonne_pc_actif_visible);
                    // The check box writes straight to EstActif on the row object instead of going
                    // through the grid's batch editor. It is disabled outside edit mode. Changing
                    // it does not mark the row, so CellSelectHandler marks the row when the
                    // EstActif cell is selected.
                    colonnes.AddAttribute(12, "Template", (RenderFragment<object>)(context => b =>
                    {
                        Classe.Compta.JournalComptable journal = context as Classe.Compta.JournalComptable;

                        b.OpenElement(0, "div");
                        // Stops keydown events inside the check box from bubbling to the grid and
                        // page key handlers, so pressing keys while the check box has focus does
                        // not also move the row selection.
                        Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(b, 1, "onkeydown", true);
                        b.OpenComponent<Syncfusion.Blazor.Buttons.SfCheckBox<bool>>(2);
                        b.AddComponentParameter(3, "Disabled", !m_mode_edition);
                        b.AddComponentParameter(4, "Checked", journal.EstActif);
                        b.AddComponentParameter(5, "CheckedChanged", EventCallback.Factory.Create<bool>(this, (Action<bool>)(valeur => journal.EstActif = valeur)));
                        b.AddComponentParameter(6, "CheckedExpression", (System.Linq.Expressions.Expression<Func<bool>>)(() => journal.EstActif));
                        b.CloseComponent();
                        b.CloseElement();
                    }));
                    colonnes.CloseComponent();

                    // OnCellEdit cancels edits to this column for journals already in the
                    // database, so Jc_code stays the key that UpdateBD and SupprimerBD use in
                    // their WHERE clauses.
                    colonnes.OpenComponent<GridColumn>(13);
                    colonnes.AddComponentParameter(14, "Field", "Jc_code");
                    colonnes.AddComponentParameter(15, "HeaderText", "Journal");
                    colonnes.AddComponentParameter(16, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddComponentParameter(17, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    colonnes.AddComponentParameter(18, "Width", "100");
                    colonnes.CloseComponent();

                    colonnes.OpenComponent<GridColumn>(19);
                    colonnes.AddComponentParameter(20, "Field", "Jc_intitule");
                    colonnes.AddComponentParameter(21, "HeaderText", "Intitulé");
                    colonnes.AddComponentParameter(22, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Left);
                    colonnes.AddComponentParameter(23, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Left);
                    colonnes.AddComponentParameter(24, "Width", "200");
                    colonnes.CloseComponent();
                }));
                grille.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(16, reference => m_grid = (SfGrid<Classe.Compta.JournalComptable>)reference);
            builder.CloseComponent();
        }
        #endregion Affichage

        #region Méthodes événementielles
        /// <summary>
        /// Subscribes to navigation so that leaving the page closes the dialog, then starts
        /// ChargerPage. ChargerPage is async void and is not awaited, so initialisation finishes
        /// before the data arrives, and Filtre's StateHasChanged draws the rows later.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();

                // Ajoute un événement lorsque la page perd le focus
                NavigationManager.LocationChanged += OnLocationChanged;

                ChargerPage();
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString());
            }
        }

        /// <summary>
        /// Runs only after the first render, because m_search_textBox and m_grid exist only from
        /// then on. It registers the JavaScript key handlers, then gives focus to the search box
        /// after a 100 ms pause.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (!firstRender)
                    return;

                // Activer les touches 'haut' et 'bas'
                await InitKeyboardEvents();

                await Task.Delay(100);
                await m_search_textBox.FocusAsync();
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// An async void event handler, so the catch is the only place where a failure can be
        /// reported.
        /// </summary>
        private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }

        /// <summary>
        /// Dispose can run after Cancel has already called FermerPage. The second run is harmless:
        /// unsubscribing again does nothing, m_cancellationToken is already null, and
        /// DisableKeyboardEvents finds no reference to release.
        /// </summary>
        public async void Dispose()
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Cleans up in this order: unsubscribe from navigation, cancel and dispose any pending
        /// request timeout, clear the search text, and unregister the JavaScript key handlers.
        /// </summary>
        private async void FermerPage()
        {
            try
            {
                // Se désabonner lors du Dispose pour éviter les fuites de mémoire
                NavigationManager.LocationChanged -= OnLocationChanged;

                // Cancels only when no cancellation has been requested yet. A source that was
                // already disposed throws ObjectDisposedException, which the inner catch ignores
                // so the cleanup can continue.
                if (m_cancellationToken != null)
                {
                    try
                    {
                        if (m_cancellationToken.IsCancellationRequested == false)
                            if (m_cancellationToken.Token.IsCancellationRequested == false)
                                m_cancellationToken.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                        // Ne pas essayer d'accéder à des propriétés du CancellationTokenSource
                    }

                    // Set to null after disposal, so a second FermerPage skips this block.
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }

                m_searchString = "";

                // Désactiver les touches 'haut' et 'bas'
                await DisableKeyboardEvents();
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }

        /// <summary>
        /// Loads the data with the loading flag on. If the caller opened the dialog with search
        /// text, it then feeds that text to OnInput_Searchbar as if the user had typed it.
        /// </summary>
        private async void ChargerPage()
        {
            m_isLoading = true;  // Afficher l'indicateur de chargement

            try
            {
                await RecupJournalCompta();

                if (!string.IsNullOrEmpty(m_searchString))
                {
                    // For example, with "Ve" the handler lowercases it to "ve" and builds the
                    // filter "Jc_code starts with ve OR Jc_intitule contains ve", ignoring case.
                    OnInput_Searchbar(new InputEventArgs() { Value = m_searchString });
                }
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                m_isLoading = false;  // Cacher l'indicateur de chargement
            }
        }

        /// <summary>
        /// Reads the grid's own selection first. With single selection it holds at most one record.
        /// If it is empty, the earlier m_selectedJournal is kept.
        /// </summary>
        private async void Valider()
        {
            try
            {
                var listSelectedRecords = await m_grid.GetSelectedRecordsAsync();

                if (listSelectedRecords != null && listSelectedRecords.Count > 0)
                    m_selectedJournal = listSelectedRecords[0];

                // Only a forced selection blocks an empty result. The error dialog leaves this
                // dialog open for the user to pick a journal.
                if (m_selectedJournal == null && m_forcer_selection == true)
                {
                    await DialogService.ShowAsync<DialogErreur>("Erreur", new DialogParameters<DialogErreur>
                        {   { x => x.m_message, "VOUS DEVEZ SELECTIONNER UN JOURNAL" } },
                        new DialogOptions { BackdropClick = false, CloseButton = true });
                    return;
                }

                // The caller receives the journal as the Data of an Ok DialogResult.
                MudDialog.Close(DialogResult.Ok(m_selectedJournal));
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Calls FermerPage before closing, so the key handlers are unregistered even before Blazor
        /// disposes the component.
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
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        #endregion Méthodes événementielles

        #region Méthodes privées
        /// <summary>
        /// Runs the query only when the caller passed no rows, using a timeout token. Filtre runs
        /// in either case to build the displayed list.
        /// </summary>
        private async Task RecupJournalCompta()
        {
            try
            {
                m_isLoading = true;

                if (m_liste_journauxComptables == null || m_liste_journauxComptables.Count <= 0)
                {
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                    // The returned list replaces the parameter list and becomes the source for
                    // Filtre, Enregistrer and the add and delete methods.
                    m_liste_journauxComptables = await Classe.Compta.JournalComptable.RecupJournalCompta(false, DataService, DialogService, m_cancellationToken.Token);
                }

                await Filtre();
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                m_isLoading = false;
            }
        }

        /// <summary>
        /// Rebuilds the displayed list from the source list. For example, journals with Jc_actif
        /// "O", null and "N" give two rows while only active journals are shown, and all three
        /// after VoirTout.
        /// </summary>
        private async Task Filtre()
        {
            try
            {
                if (m_compteActif)
                    m_liste_journauxComptables_affiches = m_liste_journauxComptables.Where(pc => pc.Jc_actif == null || pc.Jc_actif != "N")
                                                                                .ToList();
                else
                    m_liste_journauxComptables_affiches = m_liste_journauxComptables.ToList();

                // The grid gets a new list instance as its DataSource, so a render is needed for
                // it to show.
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Writes a single jc_actif value in its own transaction with a timeout. An error is rolled
        /// back and shown here and is not passed on, so the method returns normally either way.
        /// </summary>
        private async Task modifActif(string valeur, string id)
        {
            try
            {
                string sql_commande_update = @"UPDATE journal_comptable SET jc_actif = @valeur WHERE jc_code = @ID";

                try
                {
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                    await DataService.BeginTransactionAsync();

                    // The anonymous object supplies @valeur and @ID, and passing the current
                    // transaction places the update inside the transaction opened just above.
                    await DataService.ExecuteAsync(sql_commande_update, m_cancellationToken.Token, new { valeur, id }, DataService.m_currentTransaction);

                    DataService.CommitTransaction();
                }
                catch (Exception ex)
                {
                    DataService.RollbackTransaction();
                    await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                }
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async Task ModifNom(string nom, string id)
        {
            try
            {
                string sql_commande_update = @"UPDATE journal_comptable SET jc_intitule = @valeur WHERE jc_code = @ID";

                try
                {
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                    await DataService.BeginTransactionAsync();

                    await DataService.ExecuteAsync(sql_commande_update, m_cancellationToken.Token, new { valeur = nom, id }, DataService.m_currentTransaction);

                    DataService.CommitTransaction();
                }
                catch (Exception ex)
                {
                    DataService.RollbackTransaction();
                    await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                }
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Saves one journal's name, then shows a success snackbar at the bottom right. ModifNom
        /// reports its own errors and does not throw them.
        /// </summary>
        private async void ValiderChangementNom(Classe.Compta.JournalComptable item)
        {
            try
            {
                await ModifNom(item.Jc_intitule, item.Jc_code);

                Snackbar.Add("Le nom du poste " + item.Jc_code + " a bien été modifié", Severity.Success);
                // The position is set after Add, so it affects this snackbar and later ones that
                // keep the same configuration.
                Snackbar.Configuration.PositionClass = Defaults.Classes.Position.BottomEnd;
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        ////////////// UPDATE /////////////////
        private async Task<bool> UpdateBD(Classe.Compta.JournalComptable journal)
        {
            try
            {
                // Updates the name and the active flag, keyed on the code. The code itself is
                // never written, which matches OnCellEdit refusing Jc_code edits for saved
                // journals.
                string sql_commande_update = @"UPDATE journal_comptable SET jc_intitule = @intitule, jc_actif = @actif WHERE jc_code = @poste";

                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                await DataService.BeginTransactionAsync();

                await DataService.ExecuteAsync(sql_commande_update, m_cancellationToken.Token, new { intitule = journal.Jc_intitule, actif = journal.Jc_actif, poste = journal.Jc_code }, DataService.m_currentTransaction);

                DataService.CommitTransaction();

                // True lets Enregistrer go on to the next modified row.
                return true;
            }
            catch (Exception ex)
            {
                // Rolls back, shows the error and returns false, which makes Enregistrer put the
                // row's flags back and stop.
                DataService.RollbackTransaction();
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return false;
            }
        }

        ////////////// INSERT /////////////////
        private async Task<bool> CreerPlanBD(Classe.Compta.JournalComptable journal)
        {
            try
            {
                // Inserts the code typed into the new row together with its name and its active
                // flag, which AjouterLigne sets to "O".
                string sql_command_insert = @"INSERT INTO journal_comptable (jc_code, jc_intitule, jc_actif) 
                                          VALUES (@poste, @intitule, @actif)";

                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                await DataService.BeginTransactionAsync();

                await DataService.ExecuteAsync(sql_command_insert, m_cancellationToken.Token, new { poste = journal.Jc_code, intitule = journal.Jc_intitule, actif = journal.Jc_actif }, DataService.m_currentTransaction);

                DataService.CommitTransaction();

                return true;
            }
            catch (Exception ex)
            {
                DataService.RollbackTransaction();
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Saves every displayed row marked as modified, each in its own transaction, and stops at
        /// the first failure. For example, with three marked rows where the second UpdateBD fails,
        /// the first is committed, the second is marked again, the third keeps its mark unsaved,
        /// and no success message appears.
        /// </summary>
        private async void Enregistrer()
        {
            try
            {
                // sauvegarder la ligne en cours de modification
                await m_grid?.EndEditAsync();

                // Récupérer chaque enregistrement de la grille avec le flag m_modification_en_cours = true
                List<Classe.Compta.JournalComptable> liste_elems_modifies = m_liste_journauxComptables_affiches.Where(x => x.m_modification_en_cours == true).ToList();

                // Traiter les lignes modifiées
                if (liste_elems_modifies == null || liste_elems_modifies.Count <= 0)
                {
                    // Reached when no row carries the modification mark, for example after a save
                    // that already went through.
                    Snackbar.Add("Aucune modification n'a été trouvée. Enregistrement annulé.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                for (int i = 0; i < liste_elems_modifies.Count; i++)
                {
                    Classe.Compta.JournalComptable journal_modifie = liste_elems_modifies[i];
                    // The lookup only confirms that the code is present in the source list. The
                    // displayed row object is what gets written.
                    var item = m_liste_journauxComptables.FirstOrDefault(x => x.Jc_code == journal_modifie.Jc_code);

                    if (item == null)
                    {
                        await MessageService.AfficherMessage("ERREUR", "Impossible de récupérer le journal comptable dans la liste d'originie.");
                        return;
                    }

                    item = journal_modifie;
                    // The flag is cleared before the write; a failed write sets it again, so the
                    // next save retries it, and the save stops without the success message.
                    item.m_modification_en_cours = false;

                    // The row is inserted the first time and updated afterwards, because the
                    // new-journal flag is cleared here, and set again if the insert fails.
                    if (journal_modifie.m_nouveau_journal == true)
                    {
                        journal_modifie.m_nouveau_journal = false;
                        if (!await CreerPlanBD(item))
                        {
                            journal_modifie.m_nouveau_journal = item.m_modification_en_cours = true;
                            return;
                        }
                    }
                    else if (!await UpdateBD(item))
                    {
                        item.m_modification_en_cours = true;
                        return;
                    }
                }

                // Reached only when every marked row has been inserted or updated.
                Snackbar.Add("Enregistrement effectué avec succés.", Severity.Success);
                Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Deletes the journal row by code in its own transaction. An error is rolled back and
        /// shown but not passed on, so SupprimerJournalComptable still shows its success snackbar.
        /// </summary>
        private async Task SupprimerBD(string code_journal)
        {
            try
            {
                string sql_commande_update = @"DELETE from journal_comptable WHERE jc_code = @code";

                try
                {
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                    await DataService.BeginTransactionAsync();

                    await DataService.ExecuteAsync(sql_commande_update, m_cancellationToken.Token, new { code = code_journal }, DataService.m_currentTransaction);

                    DataService.CommitTransaction();
                }
                catch (Exception ex)
                {
                    DataService.RollbackTransaction();
                    await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                }
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Selects row 0 of the current view and resets the shared index. When the view is empty,
        /// both the selection and the index stay as they were.
        /// </summary>
        private async Task SelectPremiereLigne()
        {
            try
            {
                var listOfData = await m_grid.GetCurrentViewRecordsAsync();

                if (listOfData != null && listOfData.Count > 0)
                {
                    await m_grid.SelectRowAsync(0);
                    m_index_ligne_selection = 0;
                }
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Enters edit mode without the Actif column, adds a blank active journal at the top of
        /// both lists, then selects it and opens the Jc_code editor. Modifier is async void and is
        /// not awaited.
        /// </summary>
        private async Task AjouterLigne()
        {
            try
            {
                Modifier(false);

                m_modifier_champ_poste = true;

                // Num_ligne is the current maximum plus one. For example, rows numbered 1 to 5
                // give the new row 6, so the hidden primary key stays unique.
                Classe.Compta.JournalComptable journal = new Classe.Compta.JournalComptable
                {
                    Jc_actif = "O",
                    Jc_intitule = "",
                    Jc_code = "",
                    Num_ligne = m_liste_journauxComptables.Select(x => x.Num_ligne).Max() + 1,
                    m_nouveau_journal = true
                };

                // The journal is added to both lists, because Filtre made the displayed list a
                // separate copy. Without the insert into the source list, Enregistrer's lookup
                // would not find the new row.
                m_liste_journauxComptables.Insert(0, journal);
                m_liste_journauxComptables_affiches.Insert(0, journal);

                await m_grid.Refresh();

                await m_grid.SelectRowAsync(0, true);
                // OnCellEdit allows this edit even though the code column is otherwise locked,
                // because m_nouveau_journal is true.
                await m_grid.EditCellAsync(0, "Jc_code");
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Supp and the context menu call this only when ContientEcritures found no entries. It
        /// asks for confirmation, removes the row from both lists, refreshes the grid, then deletes
        /// the row from the database.
        /// </summary>
        private async void SupprimerJournalComptable(Classe.Compta.JournalComptable ligne)
        {
            try
            {
                if (ligne == null)
                {
                    Snackbar.Add("Suppression du journal comptable. Aucun objet de type 'JournalComptable' n'a été trouvé.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                // Commits any pending cell edit before the confirmation dialog opens.
                await m_grid.EndEditAsync();

                bool confirmer_suppression = await MessageService.PoserQuestionOuiNon("SUPPRESSION", "Etes-vous sur de vouloir SUPPRIMER le journal Comptable '" + ligne.Jc_intitule + "' ?", "Oui", "Non");

                if (!confirmer_suppression)
                {
                    Snackbar.Add("Vous avez annulé la suppression du journal comptable.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                // The row leaves both the displayed list and the source list that Filtre reads.
                m_liste_journauxComptables_affiches.Remove(ligne);
                m_liste_journauxComptables.Remove(ligne);

                // Avant de supprimer la ligne, il faut la retirer de la gridview pour éviter une erreur à l'actualisation
                await m_grid.Refresh();
                await m_grid.SetRowDataAsync(ligne, null);

                // The database delete runs after the row has left the lists and the grid.
                await SupprimerBD(ligne.Jc_code);

                Snackbar.Add("Suppression effectuée avec succès.", Severity.Success);
                Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;

                await m_grid.EndEditAsync();
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Supp and the context menu call this when the journal has entries. It asks for
        /// confirmation, sets Jc_actif to "N" on the source object, removes the row from the
        /// display when only active journals are shown, writes the flag with modifActif, and
        /// refreshes the grid.
        /// </summary>
        private async void DesactiverJournalComptable(Classe.Compta.JournalComptable ligne)
        {
            try
            {
                if (ligne == null)
                {
                    Snackbar.Add("Désactivation du journal comptable. Aucun objet de type 'JournalComptable' n'a été trouvé.", Severity.Error);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                await m_grid.EndEditAsync();

                bool confirmer_desactivation = await MessageService.PoserQuestionOuiNon("DÉSACTIVATION", "Etes-vous sur de vouloir DÉSACTIVER le journal Comptable '" + ligne.Jc_intitule + "' ?", "Oui", "Non");

                if (!confirmer_desactivation)
                {
                    Snackbar.Add("Vous avez annulé la désactivation du journal comptable.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                // The source row is found by code, and the change made to that object is what
                // Filtre and later saves will see.
                var journal = m_liste_journauxComptables.FirstOrDefault(x => x.Jc_code == ligne.Jc_code);

                if (journal == null)
                {
                    Snackbar.Add("Impossible de récupérer le journal comptable dans la liste.", Severity.Error);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                journal.Jc_actif = "N";

                // When all journals are shown, the row stays visible with its new state. Otherwise
                // it leaves the displayed list so that it matches Filtre's rule.
                if (m_compteActif)
                {
                    m_liste_journauxComptables_affiches.Remove(journal);
                    await m_grid.SetRowDataAsync(ligne, null); // Assurez-vous de notifier la grille du changement
                }

                await modifActif(journal.Jc_actif, journal.Jc_code);

                await m_grid.Refresh();

                Snackbar.Add("Désactivation effectuée avec succès.", Severity.Success);
                Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;

                await m_grid.EndEditAsync();
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Returns true when at least one ecriture_client row references the journal's code. On a
        /// query error it shows the error and returns false, which the callers treat as no entries.
        /// </summary>
        private async Task<bool> ContientEcritures(string code_journal)
        {
            try
            {
                // Only checks whether at least one entry exists; TOP (1) stops at the first match.
                string query = @"SELECT TOP (1) 1 FROM ecriture_client WHERE ec_journal = @id";

                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                DataTable dataTable = await DataService.QueryDataTableAsync(query, m_cancellationToken.Token, new { id = code_journal });
                // A null table or one with no rows means no entries reference the journal.
                return dataTable != null && dataTable.Rows.Count > 0;
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Switches to edit mode. The argument decides whether the Actif column is shown, and
        /// m_modification_demandee makes the Enregistrer chip appear. The render then swaps the
        /// Modification chip for Sélection.
        /// </summary>
        private async void Modifier(bool afficher_colonne_actif = true)
        {
            try
            {
                // sauvegarder la ligne en cours de modification
                await m_grid.EndEditAsync();

                m_colonne_pc_actif_visible = afficher_colonne_actif;
                m_mode_edition = true;

                m_modification_demandee = true;

                StateHasChanged();
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Returns to selection mode and hides the Actif column. m_modification_demandee is left as
        /// it is, so the Enregistrer chip stays visible.
        /// </summary>
        private async void Selection()
        {
            try
            {
                // sauvegarder la ligne en cours de modification
                await m_grid.EndEditAsync();

                m_colonne_pc_actif_visible = false;
                m_mode_edition = false;

                StateHasChanged();
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        // Supprimer le journal en cours
        private async void Supp()
        {
            try
            {
                // Guards against an index that points past the list, for example after a delete or
                // a new search. The action is then cancelled with a warning. The index is a row of
                // the grid's view, which the search filters.
                var lignes_affichees = await m_grid.GetCurrentViewRecordsAsync();
                if (m_index_ligne_selection < 0 || m_index_ligne_selection >= lignes_affichees.Count)
                {
                    Snackbar.Add("Suppression de la ligne sélectionnée annulée. Aucun objet de type 'JournalComptable' n'a été trouvé.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                // A journal referenced by entries is only deactivated, while one with no entries
                // is deleted. Both targets are async void and are not awaited, so Supp returns
                // before the confirmation dialog closes.
                var selectedRecord = lignes_affichees[m_index_ligne_selection];
                if (await ContientEcritures(selectedRecord.Jc_code) == false)
                    SupprimerJournalComptable(selectedRecord);
                else
                    DesactiverJournalComptable(selectedRecord);
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Shows every journal, inactive ones included, with the Actif column visible in selection
        /// mode. It then selects the first row and gives focus back to the search box.
        /// </summary>
        private async void VoirTout()
        {
            try
            {
                await m_grid.EndEditAsync();

                m_colonne_pc_actif_visible = true;
                m_mode_edition = false;

                m_compteActif = false;

                // Filtre reads m_compteActif, so the flag must change before this call.
                await Filtre();

                // sélectionner la première ligne de la grille
                await SelectPremiereLigne();

                await Task.Delay(100);
                await m_search_textBox.FocusAsync();
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        // Cell editing
        private async void OnCellEdit(CellEditArgs<Classe.Compta.JournalComptable> args)
        {
            // In selection mode, only a new row can be edited, so a click on a saved journal only
            // selects it. In edit mode, a saved journal can have every column edited except
            // Jc_code. When an edit is allowed, the key handlers are unregistered so the arrow
            // keys work inside the editor, and the JavaScript "select" function is called with the
            // column name. CellSavedHandler registers the key handlers again.
            try
            {
                // Si on veut juste sélectionner une ligne, pas besoin de modifier les données
                if (m_mode_edition == false && args.Data.m_nouveau_journal == false)
                {
                    args.Cancel = true;
                    return;
                }

                // si le journal est déjà dans la BD, seuls le champs intitulé et actif peuvent être modifiés
                if (!string.IsNullOrEmpty(args.ColumnName) && args.ColumnName == "Jc_code" && args.Data.m_nouveau_journal == false)
                {
                    args.Cancel = true;
                    return;
                }

                // Désactivation des événements de navigation dans la gridview le temps de l'edition de la cellule
                await DisableKeyboardEvents();

                // Pour sélectionner le texte dans le champ en cours d'édition
                await JSRuntime.InvokeVoidAsync("select", args.ColumnName);
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Applies the same choice as Supp between deleting and deactivating, but to the
        /// right-clicked row taken from RowInfo, so it does not depend on m_index_ligne_selection.
        /// </summary>
        public async void OnContextMenuClick(ContextMenuClickEventArgs<Classe.Compta.JournalComptable> args)
        {
            try
            {
                if (args.Item.Id == "supp")
                {
                    // Récupérer les données liées à la ligne du menu contextuel
                    Classe.Compta.JournalComptable item = args.RowInfo.RowData;

                    if (item == null)
                        return;

                    if (await ContientEcritures(item.Jc_code) == false)
                        SupprimerJournalComptable(item);
                    else
                        DesactiverJournalComptable(item);
                }
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Cancels the previous debounce, then builds or clears the grid Query. Clearing also calls
        /// SearchAsync with an empty string to reset the grid's own search. It then starts
        /// UpdateGridSelectionAsync on the thread pool without awaiting it, so the rows refresh at
        /// once and the first row is selected after the pause.
        /// </summary>
        private async void OnInput_Searchbar(InputEventArgs args)
        {
            try
            {
                // Cancelling the previous source ends its pending UpdateGridSelectionAsync while
                // that task is still waiting.
                m_searchBar_CancellationTokenSource?.Cancel();
                m_searchBar_CancellationTokenSource = new CancellationTokenSource();

                // The text is lowercased here, and IgnoreCase is also set on both filters.
                var searchString = args.Value?.ToString().ToLower();

                if (!string.IsNullOrWhiteSpace(searchString))
                {
                    // Multiple conditions using OR
                    var orConditions = new List<WhereFilter>
                    {
                        new WhereFilter { Field = "Jc_code", Operator = "startswith", value = searchString, IgnoreCase = true },
                        new WhereFilter { Field = "Jc_intitule", Operator = "contains", value = searchString, IgnoreCase = true }
                    };

                    // The two conditions are joined with OR, so a journal matches on either its
                    // code or its name.
                    var combinedCondition = WhereFilter.Or(orConditions);

                    // Apply the condition to the query
                    m_searchQuery = new Query().Where(combinedCondition);
                }
                else
                {
                    // If the search string is empty, show all records
                    m_searchQuery = null;

                    await m_grid.SearchAsync("");
                }

                // Update the grid selection in a background task
                _ = Task.Run(async () => { await UpdateGridSelectionAsync(); });
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Runs on the thread pool, so the selection and focus calls go through InvokeAsync to
        /// reach the component's renderer context. For example, with keystrokes at 0 ms and 300 ms,
        /// the first task's wait is cancelled at 300 ms and only the second one selects a row, at
        /// about 800 ms.
        /// </summary>
        private async Task UpdateGridSelectionAsync()
        {
            try
            {
                // Attendre avant de lancer les requêtes de la gridview pour n'en faire qu'une 
                await Task.Delay(500, m_searchBar_CancellationTokenSource.Token);

                var listOfData = await m_grid?.GetCurrentViewRecordsAsync();

                if (listOfData != null && listOfData.Count > 0)
                    await InvokeAsync(async () =>
                    {
                        await SelectPremiereLigne();
                    });

                // Waits again on the same token, so a keystroke in this window also ends the task
                // before focus moves.
                await Task.Delay(100, m_searchBar_CancellationTokenSource.Token);

                // Interagir avec la grille (toujours dans InvokeAsync)
                await InvokeAsync(async () =>
                {
                    await m_search_textBox.FocusAsync();
                });
            }
            catch (TaskCanceledException)
            {
                // Gérer l'annulation, si nécessaire
            }
        }

        /// <summary>
        /// Turns the clicked row's primary key into its position in the current view, so the arrow
        /// keys and Supp start from the row that was clicked.
        /// </summary>
        public async void RecordClickHandler(RecordClickEventArgs<Classe.Compta.JournalComptable> args)
        {
            try
            {
                m_index_ligne_selection = await m_grid.GetRowIndexByPrimaryKeyAsync(args.RowData.Num_ligne);
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        // Dans le cas d'une sélection de cellule, l'utilisateur peut modifier le champ
        public async void CellSavedHandler(CellSavedArgs<Classe.Compta.JournalComptable> args)
        {
            // Marks the saved row so that Enregistrer includes it, then registers the key handlers
            // that OnCellEdit unregistered. Because DisableKeyboardEvents set the reference to
            // null, InitKeyboardEvents creates a new one.
            try
            {
                Classe.Compta.JournalComptable? journal = args.Data;
                if (journal != null)
                    journal.m_modification_en_cours = true;

                // Activation des événements de navigation dans la gridview après l'edition de la cellule
                await InitKeyboardEvents();
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// In selection mode, a double-click returns the row at once without going through Valider.
        /// In edit mode, a double-click does nothing here.
        /// </summary>
        public async void RecordDoubleClickHandler(RecordDoubleClickEventArgs<Classe.Compta.JournalComptable> args)
        {
            try
            {
                if (m_mode_edition == false)
                {
                    m_selectedJournal = args.RowData;
                    MudDialog.Close(DialogResult.Ok(m_selectedJournal));
                }
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        // Avoir la valeur de la cellule sélectionné
        public async Task CellSelectHandler(CellSelectEventArgs<Classe.Compta.JournalComptable> args)
        {
            // Only in edit mode, this opens the editor on the cell the user selected. The cell
            // index serves directly as an index into the list of field names, so both must count
            // columns the same way. A selected EstActif cell only marks the row, because its check
            // box edits the row directly.
            try
            {
                if (!m_mode_edition)
                    return;

                // on récupère la cellule en cours
                var cellIndexes = await m_grid.GetSelectedRowCellIndexes();
                var CurrentEditRowIndex = cellIndexes[0].Item1;
                var CurrentEditCellIndex = cellIndexes[0].Item2;

                var fieldNames = await m_grid.GetColumnFieldNames();
                var fieldName = fieldNames[CurrentEditCellIndex];

                if (fieldName == "EstActif")
                {
                    args.Data.m_modification_en_cours = true;
                    return;
                }

                // on affiche l'éditeur de cellule
                await m_grid.EditCellAsync(CurrentEditRowIndex, fieldName);
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Runs after each data binding and calls the shared JavaScript helper that sets the grid's
        /// height.
        /// </summary>
        async Task OnDataBound(object args)
        {
            await Constantes.SetInitialGridHeight(JSRuntime);
        }

        /// <summary>
        /// Activer les touches fleches haut et bas
        /// </summary>
        private async Task InitKeyboardEvents()
        {
            // Registers only when no reference exists, which makes repeated calls harmless.
            // JavaScript receives the reference with the mode "dialog" and calls back the
            // JSInvokable methods below by name.
            if (m_dotNetHelper == null)
            {
                m_dotNetHelper = DotNetObjectReference.Create(this);
                await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "dialog");
            }
        }

        /// <summary>
        /// Desactiver les touches fleches haut, bas, gauche, droite
        /// </summary>
        private async Task DisableKeyboardEvents()
        {
            // Takes the reference and sets the field to null before awaiting, then unregisters in
            // JavaScript and disposes the reference so JavaScript can no longer call into this
            // component through it.
            try
            {
                if (m_dotNetHelper != null)
                {
                    // Taken before the await: a second close (Cancel, then Dispose) finds it gone.
                    var reference = m_dotNetHelper;
                    m_dotNetHelper = null;
                    await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
                    reference.Dispose(); // Disposer la référence ici
                }
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        // pour scroller la liste avec les touches haut et bas
        [JSInvokable("FlecheHaut_clicked")]
        public async void FlecheHaut_clicked()
        {
            // The lock protects only the check and the setting of the flag, because the awaits
            // that follow cannot run inside a lock. A call that arrives while the flag is set
            // returns without moving the selection.
            lock (_lock)
            {
                if (isSelecting) return;
                isSelecting = true;
            }

            try
            {
                var listOfData = await m_grid.GetCurrentViewRecordsAsync();

                // Moves up one row when the index is above 0. For example, from index 3 it selects
                // row 2, and at index 0 nothing changes.
                if (listOfData != null && listOfData.Count > 0 && m_index_ligne_selection > 0)
                {
                    m_index_ligne_selection--;

                    await m_grid.SelectRowAsync(m_index_ligne_selection);

                    // pour mettre le focus le searchbar
                    await m_search_textBox.FocusAsync();
                }
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                // Clearing the flag in finally means an exception cannot leave the arrow keys
                // blocked.
                lock (_lock)
                {
                    isSelecting = false;
                }
            }
        }

        // pour scroller la liste avec les touches haut et bas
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
                var listOfData = await m_grid.GetCurrentViewRecordsAsync();

                // Moves down one row when the index is below the last one. For example, with 5
                // rows it goes from index 2 to 3 and stays at 4.
                if (listOfData != null && listOfData.Count > 0 && m_index_ligne_selection < listOfData.Count - 1)
                {
                    m_index_ligne_selection++;

                    await m_grid.SelectRowAsync(m_index_ligne_selection);

                    // pour mettre le focus le searchbar
                    await m_search_textBox.FocusAsync();
                }
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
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
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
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
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Behaves like the Valider button. Valider is async void and handles its own errors, so
        /// this catch only sees an exception thrown before Valider's first await.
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
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        #endregion MethodesPrivees
    }
}
