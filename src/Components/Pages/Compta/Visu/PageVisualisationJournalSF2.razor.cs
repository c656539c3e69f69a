/*
 * Shows the accounting entries of one journal over a date range inside a fiscal year, lets the
 * user re-date or move selected entries, and exports the list to Excel or PDF. Loading runs in a
 * fixed order: ChargerPage asks for the fiscal year, which seeds m_Debut and m_Fin, and then for
 * the journal. RecupererEcritures is started by the OK button or by Enter in the end-date picker;
 * it fills m_Ecritures_Comptables, recomputes m_deb and m_cred, and refreshes the grid. The render
 * tree is written by hand and reads that shared state on each render. Each dialog method
 * unregisters the JavaScript key listener first and registers it again when done.
 */
using Blazored.LocalStorage;

using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Compta;
using BraleZo.Siteweb.Components.Dialog.Divers;
using BraleZo.Siteweb.Components.Pages.Compta.Saisie;
using BraleZo.Siteweb.Helper;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;

using iTextSharp.text;
using iTextSharp.text.pdf;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;

using MudBlazor;

using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Popups;

using System.Data;
using System.Globalization;
using System.Linq.Expressions;
using System.Text;

namespace BraleZo.Siteweb.Components.Pages.Compta.Visu
{
    /// <summary>
    /// Only users holding one of the listed roles can open the page at /visu_journal_sf.
    /// Implementing IDisposable makes Blazor call Dispose when the component leaves the tree, and
    /// Dispose runs FermerPage.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE,EMPLOYE_AUX_ECRITURES")]
    [Microsoft.AspNetCore.Components.Route("/visu_journal_sf")]
    public class PageVisualisationJournalSF2 : ComponentBase, IDisposable
    {
        #region INJECTIONS

        /// <summary>
        /// Properties filled by the Blazor container before OnInitializedAsync. The page mainly
        /// relies on DialogService for selection and error dialogs, DataService for queries and
        /// transactions, MessageService for messages and yes/no questions, and JSRuntime for the
        /// key listener, focus selection and grid sizing.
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
        [Inject] private ILocalStorageService LocalStorage { get; set; }
        [Inject] private HttpClient HttpClient { get; set; }
        [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject] private SfDialogService DialogSfService { get; set; }

        #endregion

        #region GRID

        /// <summary>
        /// Set by the reference capture in BuildRenderTree, so it stays null until the first
        /// render. Refresh, SelectedRecords and the cell methods used below all go through it.
        /// </summary>
        private SfGrid<EcritureComptable> m_grid_ecritures { get; set; }

        #endregion

        #region VARIABLES

        /// <summary>
        /// The grid's DataSource. RecupererEcritures swaps in a new list, while Raz empties the
        /// list in place. The list is handed to the grid as a render attribute, so a swapped list
        /// only reaches the grid after the next render; this is why the fetch ends with
        /// StateHasChanged.
        /// </summary>
        private List<EcritureComptable> m_Ecritures_Comptables = new();
        private EcritureComptable m_EcrSel = null;
        /// <summary>
        /// Written by RecupDebutExercice with the start date of the open fiscal year.
        /// </summary>
        private DateTime m_Date_Debut_Exercice = DateTime.Today;
        /// <summary>
        /// Two-way bound to the start and end date pickers through Value, ValueChanged and
        /// ValueExpression. ChoixExercice resets both, and RecupererEcritures passes them as the
        /// query bounds.
        /// </summary>
        private DateTime m_Debut = DateTime.Today;
        private DateTime m_Fin = DateTime.Today;
        /// <summary>
        /// Text shown in the header and reused in the export titles and file names. It is either
        /// "Exercice courant" or "Exercice cloturé au" followed by the end date.
        /// </summary>
        private string m_exo_lib = "";

        /// <summary>
        /// Fiscal year returned by the selection dialog; it is null until ChoixExercice completes.
        /// An empty Ec_cloture makes the Outils menu offer the editing items and makes
        /// RecupererEcritures drop the year filter.
        /// </summary>
        private ExerciceComptable m_exo = null;
        private bool m_exo_courant = false;
        /// <summary>
        /// Journal text in the form "code : intitulé", for example "VT : Ventes". It is shown in
        /// the header and used in export titles.
        /// </summary>
        private string m_journal_lib_code = "";

        /// <summary>
        /// Drives the Visible flag of the last four grid columns and adds the same four columns to
        /// the Excel export. AfficherInfosSaisies switches it on.
        /// </summary>
        private bool m_affiche_dates_saisie = false;
        private bool m_cacher_colonnes = true;
        private string m_stblocage = "bloc";

        private bool m_showCloseIcon;
        private bool m_flag_select_cell;
        /// <summary>
        /// Each request or update creates a fresh source with a timeout of
        /// Constantes.m_timeOut_requete seconds and stores it here. FermerPage cancels and disposes
        /// whichever source is current.
        /// </summary>
        private CancellationTokenSource m_cancellationToken;
        private bool m_isloading;
        private bool m_selection_en_cours;
        /// <summary>
        /// Handle passed to the JavaScript listener so that it can call OnKeyDown on this
        /// component. InitKeyboardEvents creates it and DisableKeyboardEvents disposes it.
        /// </summary>
        private DotNetObjectReference<PageVisualisationJournalSF2> m_dotNetHelper;
        private bool isSelecting;

        /// <summary>
        /// Last key name reported by the JavaScript listener through OnKeyDown.
        /// </summary>
        public string pressedKey { get; set; }

        /// <summary>
        /// Setting the flag also calls StateHasChanged, so a change is drawn at once instead of
        /// waiting for the end of the handler.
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

        /// <summary>
        /// Journal sélectionné au niveau Page.
        /// </summary>
        private JournalComptable m_journalSelectionne;

        /// <summary>
        /// Sums of the credit and debit amounts over the loaded lines that have a poste, shown in
        /// the period bar. The balance label is m_deb - m_cred, so debits of 1500 and credits of
        /// 1200 show a balance of 300,00 €.
        /// </summary>
        private decimal m_cred = 0;
        private decimal m_deb = 0;

        private readonly object _lock = new object();

        #region SFDATEPICKER   

        /// <summary>
        /// References captured during rendering. The key handlers and the load steps use them to
        /// move the focus.
        /// </summary>
        public SfDatePicker<DateTime> dt_debut;
        public SfDatePicker<DateTime> dt_fin;

        #endregion

        #region RENDU

        /// <summary>
        /// Writes the markup by hand instead of from a Razor template. The sequence numbers are
        /// literal constants so that Blazor's diffing can match the same frames between two
        /// renders. They must stay constant and increasing within each fragment.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sets the browser tab title through PageTitle.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Visualisation journal")));
            builder.CloseComponent();

            // Outer container holding the top bar (rowElement) and the grid container.
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", Constantes.m_padding_normal);
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "id", "rowElement");

            // Menu des éditions
            AjouterMenu(builder, 7, MouseEvent.RightClick,
                Puce("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>", "Editions", false, null),
                b =>
                {
                    // The Editions chip opens on a right click. Each item's click handler is one
                    // of the export methods.
                    AjouterElementMenu(b, 0, "Exporter vers Excel", ExportVersExcel);
                    AjouterElementMenu(b, 1, "Exporter vers Pdf", ExportVersPDF);
                });

            // Menu des outils
            AjouterMenu(builder, 8, MouseEvent.RightClick,
                Puce("<path clip-rule=\"evenodd\" d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M22.7 19l-9.1-9.1c.9-2.3.4-5-1.5-6.9-2-2-5-2.4-7.4-1.3L9 6 6 9 1.6 4.7C.4 7.1.9 10.1 2.9 12.1c1.9 1.9 4.6 2.4 6.9 1.5l9.1 9.1c.4.4 1 .4 1.4 0l2.3-2.3c.5-.4.5-1.1.1-1.4z\"/>", "Outils", false, null),
                b =>
                {
                    // Date change, journal change and entry editing are listed only while the
                    // selected fiscal year has no closing value. The entry-info item is listed in
                    // both cases.
                    if (string.IsNullOrEmpty(m_exo.Ec_cloture))
                    {
                        AjouterElementMenu(b, 0, "Changer la date des écritures sélectionnées", ModifDateEcriture);
                        AjouterElementMenu(b, 1, "Changer de journal les écritures sélectionnées", ModifJournal);
                        AjouterElementMenu(b, 2, "Modifier les écritures du journal de la ligne sélectionnée", ModifEcritures);
                    }
                    AjouterElementMenu(b, 3, "Afficher infos saisies", AfficherInfosSaisies);
                });

            // This chip is filled and carries ChangerExercice as its own click handler. No content
            // is passed, so AjouterMenu adds no menu items, and a left click on the chip simply
            // runs the handler.
            AjouterMenu(builder, 9, MouseEvent.LeftClick,
                Puce("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>", "Changer d'exercice", true, ChangerExercice),
                null);

            // Same pattern as the year chip; a left click runs ChangerJournal.
            AjouterMenu(builder, 10, MouseEvent.LeftClick,
                Puce("<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm6 10c0 3.31-2.69 6-6 6s-6-2.69-6-6h2c0 2.21 1.79 4 4 4s4-1.79 4-4-1.79-4-4-4v3L8 7l4-4v3c3.31 0 6 2.69 6 6z\" fill-rule=\"evenodd\"/>", "Changer de journal", true, ChangerJournal),
                null);

            builder.AddMarkupContent(11, "<div class=\"separator\"></div>");

            // Journal et exercice
            builder.OpenElement(12, "div");
            // Header row: three equal MudItem columns, each 4 of 12 wide, hold the journal text,
            // the year text and an empty paragraph.
            builder.AddAttribute(13, "class", "container-bralezo");
            builder.OpenComponent<MudGrid>(14);
            builder.AddAttribute(15, "Spacing", 0);
            builder.AddAttribute(16, "Class", "align-content-center");
            // Nested fragments restart their sequence numbers at zero. This is allowed because
            // each fragment is rendered by the component that receives it, with its own frame
            // numbering.
            builder.AddAttribute(17, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudItem>(0);
                b.AddAttribute(1, "sm", 4);
                b.AddAttribute(2, "ChildContent", (RenderFragment)(b2 =>
                {
                    b2.OpenElement(3, "p");
                    b2.AddAttribute(4, "class", "fw-bold");
                    b2.AddContent(5, m_journal_lib_code);
                    b2.CloseElement();
                }));
                b.CloseComponent();

                b.OpenComponent<MudItem>(6);
                b.AddAttribute(7, "sm", 4);
                b.AddAttribute(8, "ChildContent", (RenderFragment)(b2 =>
                {
                    b2.OpenElement(9, "p");
                    b2.AddAttribute(10, "class", "fw-bold");
                    b2.AddContent(11, m_exo_lib);
                    b2.CloseElement();
                }));
                b.CloseComponent();

                b.OpenComponent<MudItem>(12);
                b.AddAttribute(13, "sm", 4);
                b.AddAttribute(14, "ChildContent", (RenderFragment)(b2 => b2.AddMarkupContent(15, "<p class=\"fw-bold\"></p>")));
                b.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(18, "<div class=\"separator\"></div>");

            // Période et soldes
            builder.OpenElement(19, "div");
            // Period row: the two date pickers, the OK button and the three amount labels share
            // one full-width item.
            builder.AddAttribute(20, "class", "container-bralezo");
            builder.OpenComponent<MudGrid>(21);
            builder.AddAttribute(22, "Spacing", 0);
            builder.AddAttribute(23, "Class", "pa-n3 mr-n3");
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudItem>(0);
                b.AddAttribute(1, "sm", 12);
                b.AddAttribute(2, "Class", "pa-0 mr-0");
                b.AddAttribute(3, "ChildContent", (RenderFragment)(b2 =>
                {
                    b2.AddMarkupContent(4, "<label class=\"mr-2\">Période du</label>");

                    // Start date picker with a masked dd/MM/yyyy input. Its ID is the one passed
                    // to DateTimeFocusHandler.
                    b2.OpenComponent<SfDatePicker<DateTime>>(5);
                    b2.AddAttribute(6, "ID", "date_deb");
                    b2.AddAttribute(7, "Placeholder", "Date de début");
                    b2.AddAttribute(8, "Width", "160px");
                    b2.AddAttribute(9, "Format", "dd/MM/yyyy");
                    b2.AddAttribute(10, "EnableMask", true);
                    // Enter in the start picker moves the focus to the end picker through
                    // DateDebutKeyPressed.
                    b2.AddAttribute(11, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, new Action<KeyboardEventArgs>(e => DateDebutKeyPressed(e))));
                    // Value, ValueChanged and ValueExpression together are what @bind-Value would
                    // generate. The picker shows m_Debut and writes each new date back to it.
                    b2.AddAttribute(12, "Value", m_Debut);
                    b2.AddAttribute(13, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, new Action<DateTime>(valeur => m_Debut = valeur)));
                    b2.AddAttribute(14, "ValueExpression", (Expression<Func<DateTime>>)(() => m_Debut));
                    b2.AddAttribute(15, "ChildContent", (RenderFragment)(b3 =>
                    {
                        b3.OpenComponent<DatePickerMaskPlaceholder>(16);
                        b3.AddAttribute(17, "Day", "day");
                        b3.AddAttribute(18, "Month", "month");
                        b3.AddAttribute(19, "Year", "year");
                        b3.CloseComponent();
                        b3.OpenComponent<DatePickerEvents<DateTime>>(20);
                        // When the picker gains focus, its id goes to the selectElement JavaScript
                        // function.
                        b3.AddAttribute(21, "Focus", EventCallback.Factory.Create<Syncfusion.Blazor.Calendars.FocusEventArgs>(this, new Action<Syncfusion.Blazor.Calendars.FocusEventArgs>(args => DateTimeFocusHandler(args, "date_deb"))));
                        b3.CloseComponent();
                    }));
                    // Keeps dt_debut pointing at the live picker instance after each render.
                    b2.AddComponentReferenceCapture(22, valeur => dt_debut = (SfDatePicker<DateTime>)valeur);
                    b2.CloseComponent();

                    b2.AddMarkupContent(23, "<label class=\"mx-2\">au</label>");

                    b2.OpenComponent<SfDatePicker<DateTime>>(24);
                    b2.AddAttribute(25, "ID", "date_fin");
                    b2.AddAttribute(26, "Placeholder", "Date de fin");
                    b2.AddAttribute(27, "Width", "160px");
                    b2.AddAttribute(28, "Format", "dd/MM/yyyy");
                    b2.AddAttribute(29, "EnableMask", true);
                    // Enter in the end picker leaves the picker and starts the search through
                    // DateFinKeyPressed. It is the keyboard equivalent of the OK button.
                    b2.AddAttribute(30, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, new Action<KeyboardEventArgs>(e => DateFinKeyPressed(e))));
                    b2.AddAttribute(31, "Value", m_Fin);
                    b2.AddAttribute(32, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, new Action<DateTime>(valeur => m_Fin = valeur)));
                    b2.AddAttribute(33, "ValueExpression", (Expression<Func<DateTime>>)(() => m_Fin));
                    b2.AddAttribute(34, "ChildContent", (RenderFragment)(b3 =>
                    {
                        b3.OpenComponent<DatePickerMaskPlaceholder>(35);
                        b3.AddAttribute(36, "Day", "jour");
                        b3.AddAttribute(37, "Month", "mois");
                        b3.AddAttribute(38, "Year", "année");
                        b3.CloseComponent();
                        b3.OpenComponent<DatePickerEvents<DateTime>>(39);
                        b3.AddAttribute(40, "Focus", EventCallback.Factory.Create<Syncfusion.Blazor.Calendars.FocusEventArgs>(this, new Action<Syncfusion.Blazor.Calendars.FocusEventArgs>(args => DateTimeFocusHandler(args, "date_fin"))));
                        b3.CloseComponent();
                    }));
                    b2.AddComponentReferenceCapture(41, valeur => dt_fin = (SfDatePicker<DateTime>)valeur);
                    b2.CloseComponent();

                    b2.OpenComponent<MudButton>(42);
                    b2.AddAttribute(43, "Class", "btn-theme");
                    // The OK button loads the entries for the current journal and for the dates
                    // now in m_Debut and m_Fin.
                    b2.AddAttribute(44, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RecupererEcritures));
                    b2.AddAttribute(45, "ChildContent", (RenderFragment)(b3 =>
                    {
                        b3.OpenComponent<MudIcon>(46);
                        b3.AddAttribute(47, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 9h-4V3H9v6H5l7 7 7-7zm-8 2V5h2v6h1.17L12 13.17 9.83 11H11zm-6 7h14v2H5z\"/>");
                        b3.CloseComponent();
                        b3.AddMarkupContent(48, "OK");
                    }));
                    b2.CloseComponent();

                    b2.OpenElement(49, "label");
                    b2.AddAttribute(50, "class", "ml-10");
                    b2.AddContent(51, "Solde (Db) : ");
                    // The balance is debit minus credit, formatted as euros with the French
                    // culture. A negative value means credits exceed debits.
                    b2.AddContent(52, (m_deb - m_cred).ToString("C2", new CultureInfo("fr-FR")));
                    b2.CloseElement();

                    b2.OpenElement(53, "label");
                    b2.AddAttribute(54, "class", "ml-10");
                    b2.AddContent(55, "Débit : ");
                    b2.AddContent(56, m_deb.ToString("C2", new CultureInfo("fr-FR")));
                    b2.CloseElement();

                    b2.OpenElement(57, "label");
                    b2.AddAttribute(58, "class", "ml-10");
                    b2.AddContent(59, "Crédit : ");
                    b2.AddContent(60, m_cred.ToString("C2", new CultureInfo("fr-FR")));
                    b2.CloseElement();
                }));
                b.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            // Closes rowElement, so the grid container below is a sibling of the top bar inside
            // the outer div.
            builder.CloseElement();

            // Tableau des écritures
            builder.OpenElement(25, "div");
            // The flex column layout lets the grid take the height given to this container.
            builder.AddAttribute(26, "id", "gridContainer");
            builder.AddAttribute(27, "style", "display: flex; flex-direction: column;");
            builder.OpenComponent<SfGrid<EcritureComptable>>(28);
            builder.AddAttribute(29, "ID", "grid");
            // Keyboard events on the grid are routed to GridOnKeyDown, GridOnKeyup and
            // GridOnKeyPress.
            builder.AddAttribute(30, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, GridOnKeyDown));
            builder.AddAttribute(31, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, GridOnKeyup));
            builder.AddAttribute(32, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, GridOnKeyPress));
            // This is the list instance current at render time; see m_Ecritures_Comptables for why
            // a fetch must be followed by a re-render.
            builder.AddAttribute(33, "DataSource", m_Ecritures_Comptables);
            // Virtual scrolling renders only the rows in view. It needs the fixed RowHeight and a
            // bounded height, here 100% of the container.
            builder.AddAttribute(34, "EnableVirtualization", true);
            builder.AddAttribute(35, "RowHeight", Constantes.m_hauteur_ligne_grid_sf);
            builder.AddAttribute(36, "Height", "100%");
            builder.AddAttribute(37, "Width", "100%");
            builder.AddAttribute(38, "AllowFiltering", true);
            builder.AddAttribute(39, "AllowSorting", true);
            builder.AddAttribute(40, "AllowResizing", true);
            builder.AddAttribute(41, "AllowPaging", false);
            builder.AddAttribute(42, "GridLines", Syncfusion.Blazor.Grids.GridLine.Default);
            builder.AddAttribute(43, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<GridKeySettings>(0);
                // ArrowDown is bound to moving the selection one cell down.
                b.AddAttribute(1, "MoveDownCell", "ArrowDown");
                b.CloseComponent();

                b.OpenComponent<GridFilterSettings>(2);
                // Column filters use Excel-style checkbox menus.
                b.AddAttribute(3, "Type", Syncfusion.Blazor.Grids.FilterType.Excel);
                b.CloseComponent();

                b.OpenComponent<GridEditSettings>(4);
                b.AddAttribute(5, "ShowConfirmDialog", false);
                // Editing and deleting through the grid are switched off; changes go through the
                // Outils menu methods instead.
                b.AddAttribute(6, "AllowEditing", false);
                b.AddAttribute(7, "AllowDeleting", false);
                b.CloseComponent();

                b.OpenComponent<GridEvents<EcritureComptable>>(8);
                // Row and cell events are wired to RowBound, CustomizeCell and CellSelectHandler.
                b.AddAttribute(9, "RowDataBound", EventCallback.Factory.Create<RowDataBoundEventArgs<EcritureComptable>>(this, new Action<RowDataBoundEventArgs<EcritureComptable>>(RowBound)));
                b.AddAttribute(10, "QueryCellInfo", EventCallback.Factory.Create<QueryCellInfoEventArgs<EcritureComptable>>(this, new Action<QueryCellInfoEventArgs<EcritureComptable>>(CustomizeCell)));
                b.AddAttribute(11, "CellSelected", EventCallback.Factory.Create<CellSelectEventArgs<EcritureComptable>>(this, new Action<CellSelectEventArgs<EcritureComptable>>(CellSelectHandler)));
                b.CloseComponent();

                b.OpenComponent<GridSelectionSettings>(12);
                // Cell mode with multiple selection. SelectedRecords, used by the Outils methods,
                // returns the entries behind the selected cells.
                b.AddAttribute(13, "Mode", Syncfusion.Blazor.Grids.SelectionMode.Cell);
                b.AddAttribute(14, "Type", Syncfusion.Blazor.Grids.SelectionType.Multiple);
                b.CloseComponent();

                b.OpenComponent<GridColumns>(15);
                b.AddAttribute(16, "ChildContent", (RenderFragment)(b2 =>
                {
                    // The column order here sets the column indexes that CellSelectHandler turns
                    // back into field names. The last four columns are visible only when
                    // m_affiche_dates_saisie is true. The first column passes no type and no
                    // Visible value, so the grid defaults apply.
                    AjouterColonne(b2, 0, "Ec_poste", "Poste", null, Syncfusion.Blazor.Grids.TextAlign.Center, "7%", null, null);
                    AjouterColonne(b2, 1, "Pc_intitule", "Intitulé", Syncfusion.Blazor.Grids.ColumnType.String, Syncfusion.Blazor.Grids.TextAlign.Center, "15%", null, true, false);
                    AjouterColonne(b2, 2, "Ec_date_ecr", "Date", Syncfusion.Blazor.Grids.ColumnType.Date, Syncfusion.Blazor.Grids.TextAlign.Center, "7%", "dd/MM/yyyy", true);
                    AjouterColonne(b2, 3, "Ec_libelle", "Libellé", Syncfusion.Blazor.Grids.ColumnType.String, Syncfusion.Blazor.Grids.TextAlign.Left, "20%", null, true);
                    AjouterColonne(b2, 4, "Ec_ref", "Référence", Syncfusion.Blazor.Grids.ColumnType.String, Syncfusion.Blazor.Grids.TextAlign.Center, "8%", null, true);
                    AjouterColonne(b2, 5, "Ec_montant_debit", "Débit", Syncfusion.Blazor.Grids.ColumnType.Decimal, Syncfusion.Blazor.Grids.TextAlign.Right, "8%", "N2", true);
                    AjouterColonne(b2, 6, "Ec_montant_credit", "Crédit", Syncfusion.Blazor.Grids.ColumnType.Decimal, Syncfusion.Blazor.Grids.TextAlign.Right, "8%", "N2", true);
                    AjouterColonne(b2, 7, "Ec_lettrage", "LL", Syncfusion.Blazor.Grids.ColumnType.String, Syncfusion.Blazor.Grids.TextAlign.Center, "4%", null, true);
                    AjouterColonne(b2, 8, "Ec_date_util", "Date saisie", Syncfusion.Blazor.Grids.ColumnType.Date, Syncfusion.Blazor.Grids.TextAlign.Center, "7%", "dd/MM/yyyy", m_affiche_dates_saisie);
                    AjouterColonne(b2, 9, "Ec_util", "Util", Syncfusion.Blazor.Grids.ColumnType.Integer, Syncfusion.Blazor.Grids.TextAlign.Center, "3%", null, m_affiche_dates_saisie);
                    AjouterColonne(b2, 10, "Ec_id", "ID", Syncfusion.Blazor.Grids.ColumnType.Integer, Syncfusion.Blazor.Grids.TextAlign.Center, "3%", null, m_affiche_dates_saisie);
                    AjouterColonne(b2, 11, "Ec_date_valid", "Date valid", Syncfusion.Blazor.Grids.ColumnType.Date, Syncfusion.Blazor.Grids.TextAlign.Center, "7%", "dd/MM/yyyy", m_affiche_dates_saisie);
                }));
                b.CloseComponent();
            }));
            // Keeps m_grid_ecritures in step with the SfGrid instance.
            builder.AddComponentReferenceCapture(44, valeur => m_grid_ecritures = (SfGrid<EcritureComptable>)valeur);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();

            // Page CSS sent as raw markup on each render. It sets spacing overrides and several
            // highlight classes for rows and cells.
            builder.AddMarkupContent(45, @"<style>

    .mud-grid-custom-spacing {
        margin-top: 0px !important;
        margin-left: -4px !important;
        padding-left: 4px !important;
        padding-top: 0px !important;
    }

        .mud-grid-custom-spacing > .mud-grid-item {
            padding-left: 4px !important;
            padding-top: 0px !important;
        }

    h1 {
        color: black;
        text-align: center;
    }

    .pointé {
        background-color: #ffff33 !important;
        color: black !important;
    }

    .pointe_apres {
        background-color: #871ee5 !important;
        color: black !important;
    }

    .text-right {
        text-align: right;
    }

    @media (max-width: 600px) {
        .text-right {
            text-align: left !important;
        }
    }

    .MaMudDatePicker {
        min-width: 135px;
    }

    .coul_bloq {
        background-color: slategray !important;
    }

    .coul_ref {
        background-color: lightcoral !important;
    }

</style>");
        }

        /// <summary>
        /// Ajoute un menu déroulant avec son activateur.
        /// </summary>
        private static void AjouterMenu(RenderTreeBuilder builder, int sequence, MouseEvent activation, RenderFragment activateur, RenderFragment contenu)
        {
            // OpenRegion gives the menu its own sequence space, so the fixed numbers 0 to 6 inside
            // do not clash with the caller's numbering. This lets the method be called several
            // times from one builder. ChildContent is added only when contenu is given; a null
            // contenu leaves a chip with no menu items.
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudMenu>(0);
            builder.AddAttribute(1, "ActivationEvent", activation);
            builder.AddAttribute(2, "AnchorOrigin", Origin.BottomCenter);
            builder.AddAttribute(3, "TransformOrigin", Origin.TopCenter);
            builder.AddAttribute(4, "Dense", true);
            builder.AddAttribute(5, "ActivatorContent", activateur);
            if (contenu != null)
            {
                builder.AddAttribute(6, "ChildContent", contenu);
            }
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Crée la puce servant d'activateur d'un menu.
        /// </summary>
        private RenderFragment Puce(string icone, string texte, bool rempli, Func<Task> clic) => builder =>
        {
            // The fragment runs at render time, not when Puce is called. Variant is set only for
            // filled chips, and OnClick only when a handler is given. The menu chips pass no
            // handler, so the menu's own activation handles them.
            builder.OpenComponent<MudChip<string>>(0);
            if (rempli)
            {
                builder.AddAttribute(1, "Variant", Variant.Filled);
            }
            builder.AddAttribute(2, "Icon", icone);
            builder.AddAttribute(3, "Color", MudBlazor.Color.Primary);
            builder.AddAttribute(4, "Class", "background-theme texte-color-theme");
            if (clic != null)
            {
                // Using this page as the receiver makes Blazor re-render it after the handler's
                // task completes.
                builder.AddAttribute(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, clic));
            }
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(b => b.AddContent(7, texte)));
            builder.CloseComponent();
        };

        /// <summary>
        /// Ajoute un élément de menu.
        /// </summary>
        private void AjouterElementMenu(RenderTreeBuilder builder, int sequence, string texte, Func<Task> clic)
        {
            // Each item gets its own region for the same reason as in AjouterMenu. Its click
            // handler is bound with this page as the receiver.
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudMenuItem>(0);
            builder.AddAttribute(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, clic));
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(b => b.AddContent(3, texte)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Ajoute une colonne au tableau des écritures.
        /// </summary>
        private static void AjouterColonne(RenderTreeBuilder builder, int sequence, string champ, string entete, Syncfusion.Blazor.Grids.ColumnType? type,
            Syncfusion.Blazor.Grids.TextAlign alignement, string largeur, string format, bool? visible, bool? edition = null)
        {
            // Optional settings are added only when supplied, so a null format, type, visibility
            // or editing flag leaves the grid default. For example, the Poste column is added
            // without Type, Format or Visible.
            builder.OpenRegion(sequence);
            builder.OpenComponent<GridColumn>(0);
            builder.AddAttribute(1, "Field", champ);
            if (format != null)
            {
                builder.AddAttribute(2, "Format", format);
            }
            builder.AddAttribute(3, "HeaderText", entete);
            builder.AddAttribute(4, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
            if (type.HasValue)
            {
                builder.AddAttribute(5, "Type", type.Value);
            }
            builder.AddAttribute(6, "TextAlign", alignement);
            builder.AddAttribute(7, "Width", largeur);
            if (visible.HasValue)
            {
                builder.AddAttribute(8, "Visible", visible.Value);
            }
            if (edition.HasValue)
            {
                builder.AddAttribute(9, "AllowEditing", edition.Value);
            }
            builder.CloseComponent();
            builder.CloseRegion();
        }

        #endregion

        #region OnInitializedAsync

        /// <summary>
        /// Initialisation du composant.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                // ChargerPage is async void and is not awaited. Initialization therefore ends at
                // its first await, and the page renders while the year and journal dialogs wait
                // for the user.
                await base.OnInitializedAsync();
                // Navigating away triggers FermerPage through OnLocationChanged, and FermerPage
                // removes this subscription again.
                NavigationManager.LocationChanged += OnLocationChanged;
                ChargerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), false, true);
            }
        }

        #endregion

        #region OnAfterRenderAsync

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                // Key listener registration and grid sizing need the rendered DOM, so they are
                // done once here. Later registrations come from the finally blocks of the dialog
                // methods.
                if (!firstRender)
                {
                    return;
                }

                await InitKeyboardEvents();
                await ResizeGrid();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }

        #endregion

        #region OnLocationChanged

        private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        {
            try
            {
                // Leaving the page runs the same cleanup as Dispose, so FermerPage can run twice.
                // It removes the handler, and after disposing the token source it sets the field
                // to null, so the second run skips that step.
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true);
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// IDisposable.Dispose is synchronous, so this is written as async void in order to await
        /// the error dialog; callers do not wait for it.
        /// </summary>
        public async void Dispose()
        {
            try
            {
                FermerPage();
            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString(), false, true);
            }
        }

        #endregion

        #region FermerPage

        private async void FermerPage()
        {
            try
            {
                NavigationManager.LocationChanged -= OnLocationChanged;

                // A source already cancelled or timed out is not cancelled again. A source
                // disposed elsewhere raises ObjectDisposedException, which is ignored. The source
                // is then disposed and the field cleared.
                if (m_cancellationToken is not null)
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
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }

                // Releases the JavaScript key listener and the handle it holds on this component.
                await DisableKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true);
            }
        }

        #endregion

        #region ChargerPage

        /// <summary>
        /// Chargement des données de la page.
        /// </summary>
        /// <remarks>
        /// Aucune exception ne sera lancée.
        /// </remarks>
        private async void ChargerPage()
        {
            // The loading flag is set through the property, so the change is rendered before the
            // dialogs open. The finally block clears the flag even on error.
            m_isLoading = true;
            try
            {
                // Fresh token source with the configured timeout; FermerPage cancels it if the
                // user leaves during loading.
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                // The year is chosen first because it sets m_Debut and m_Fin, then the journal.
                // The focus then goes to the start date, so the user can adjust the period and
                // press Enter twice to load.
                await ChoixExercice();
                await ChoixJournal();
                await dt_debut.FocusAsync();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
            finally
            {
                m_isLoading = false;
            }
        }

        #endregion

        #region Raz

        private async Task Raz()
        {
            try
            {
                // The list is cleared in place rather than replaced, so the grid's current
                // DataSource becomes empty. The totals are then recomputed; on an empty list both
                // are zero, because Sum over no values returns 0.
                if (m_Ecritures_Comptables != null)
                {
                    m_Ecritures_Comptables.Clear();
                }
                await m_grid_ecritures.Refresh();
                await CalculerSoldes();
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur ", ex.ToString(), false, true);
            }
            finally
            {
                // Registered again in finally, so the key listener is back even when the refresh
                // fails.
                await InitKeyboardEvents();
            }
        }

        #endregion

        #region ChangerExercice

        private async Task ChangerExercice()
        {
            try
            {
                // Emptying the grid first keeps the old year's entries and totals from showing
                // next to the new year label. Entries are not reloaded here; the user confirms the
                // period with OK or Enter.
                await Raz();
                await ChoixExercice();
                await dt_debut.FocusAsync();
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur ", ex.ToString(), false, true);
            }
            finally
            {
                await InitKeyboardEvents();
            }
        }

        #endregion

        #region ChangerJournal

        private async Task ChangerJournal()
        {
            try
            {
                await Raz();
                // Same sequence as ChangerExercice, but for the journal; the period dates are left
                // as they were.
                await ChoixJournal();
                await dt_debut.FocusAsync();
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur ", ex.ToString(), false, true);
            }
            finally
            {
                await InitKeyboardEvents();
            }
        }

        #endregion

        #region RecupDebutExercice

        /// <summary>
        /// Récupérer la première date de l'exercice comptable ouvert puis met à jour la variable m_Date_Debut_Exercice. 
        /// </summary>
        /// <returns>Première date de l'exercice comptable ouvert sinon la date du jour.</returns>
        private async Task<DateTime> RecupDebutExercice()
        {
            // Today is the fallback when the query fails. When rows come back, the date part of
            // the first row's ec_debut becomes the result and is stored in m_Date_Debut_Exercice.
            DateTime date = DateTime.Today;
            try
            {
                // Start dates of each fiscal year whose ec_cloture is null, that is, the open
                // ones.
                string requete = "SELECT ec_debut from exercice_comptable where ec_cloture is null";
                IEnumerable<DateTime> enumerable;
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                IEnumerable<DateTime> liste_retour = await DataService.QueryAsync<DateTime>(requete, m_cancellationToken.Token);
                if ((enumerable = liste_retour) != null)
                {
                    List<DateTime> liste = enumerable.ToList();
                    date = liste.FirstOrDefault().Date;
                    m_Date_Debut_Exercice = date;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);

            }
            finally
            {
                StateHasChanged();
            }

            return date;
        }

        #endregion

        #region ChoixExercice

        private async Task ChoixExercice()
        {
            try
            {
                await DisableKeyboardEvents();
                // No backdrop click, close button or Escape key, so the dialog can only be left
                // through its own buttons.
                var options = new MudBlazor.DialogOptions() { BackdropClick = false, CloseButton = false, CloseOnEscapeKey = false, MaxWidth = MaxWidth.ExtraSmall, FullWidth = true };
                IDialogReference dialogReference = DialogService.Show<DialogExerciceComptable>("Selection d'exercice comptable", options);
                DialogResult result = await dialogReference.Result;
                // A null result or null data leaves the previous year, dates and label untouched.
                if (result != null && result.Data != null)
                {
                    m_exo = (ExerciceComptable)result.Data;
                    // The period starts at the year's first day and ends at its last day, clamped
                    // to today. An open year (null Ec_cloture) always ends today. For a closed
                    // year that ended in the past, m_Fin keeps that end date and the label shows
                    // it.
                    m_Debut = m_exo.Ec_debut;
                    m_Fin = m_exo.Ec_fin;
                    if (m_Fin > DateTime.Today)
                        m_Fin = DateTime.Today;
                    if (m_exo.Ec_cloture == null)
                    {
                        m_exo_lib = "Exercice courant";
                        m_Fin = DateTime.Today;
                    }
                    else
                    {
                        m_exo_lib = "Exercice cloturé au " + m_exo.Ec_fin.ToShortDateString();
                    }
                }
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur ", ex.ToString(), false, true);

            }
            finally
            {
                await InitKeyboardEvents();
            }

        }

        #endregion

        #region ChoixJournal

        /// <summary>
        /// Permet de sélectionner le journal voulu. Attend que le journal soit renvoyé pour changer les écritures en fonction du journal choisi.
        /// </summary>
        private async Task ChoixJournal()
        {
            try
            {
                // The key listener is removed while the dialog is open and restored in finally.
                await DisableKeyboardEvents();
                // CloseButton is true here, so unlike the year dialog, this one can be closed
                // without choosing.
                IDialogReference dialogReference = await DialogService.ShowAsync<DialogJournal2>("Selection du journal",
                new MudBlazor.DialogOptions()
                {
                    BackdropClick = false,
                    CloseButton = true,
                    MaxWidth = MaxWidth.ExtraLarge,
                    FullWidth = true
                });

                // A dialog closed without a choice gives null. The previous journal then stays
                // selected and a message is shown.
                Classe.Compta.JournalComptable journal = await dialogReference.GetReturnValueAsync<Siteweb.Classe.Compta.JournalComptable>();
                if (journal != null)
                {
                    if (journal != null)
                    {
                        m_journalSelectionne = journal;
                        // Builds the header text from the code and the title; for example, code VT
                        // and title Ventes give "VT : Ventes".
                        m_journal_lib_code = m_journalSelectionne.Jc_code + " : " + m_journalSelectionne.Jc_intitule;
                    }
                    else
                    {
                        await MessageService.AfficherMessage("Sélection obligatoire", " Vous devez absolument sélectionner un journal");
                        await ChoixJournal();
                    }
                }
                else
                {
                    await MessageService.AfficherMessage("Sélection obligatoire", " Probleme retour journal null a revoir");
                }
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des journaux", ex.ToString(), false, true);
            }
            finally
            {
                await InitKeyboardEvents();
            }
        }


        #endregion

        #region SupprimerEcritureSeletionnee

        private async void SupprimerEcritureSeletionnee()
        {
        }

        #endregion

        #region RecupererEcritures

        /// <summary>
        /// Permet de récupérer les écritures et les affiche dans le datagrid. Récupère les écritures en fonction du journal choisi entre les dates sélectionnées.
        /// </summary>
        private async Task RecupererEcritures()
        {
            try
            {
                m_Ecritures_Comptables = new();
                int? id_exercice = string.IsNullOrEmpty(m_exo.Ec_cloture) ? null : (int)m_exo.Ec_id; // Si l'exercice en cours est cloturé on prend en compte l'id de l'exercice sinon (si l'exercice est courant) on prend tout 
                // Fetches by year id (or none), journal code and the two dates. m_exo and
                // m_journalSelectionne must be set; otherwise the null reference is caught and
                // shown as an error.
                m_Ecritures_Comptables = await EcritureComptable.RecupererEcrituresParJournalExoDates(id_exercice, m_journalSelectionne.Jc_code, m_Debut, m_Fin, DataService, DialogService);


                // On an empty result the totals are reset to zero, so the debit, credit and
                // balance labels do not keep the values of the previous search.
                if (m_Ecritures_Comptables == null || m_Ecritures_Comptables.Count == 0)
                {
                    m_deb = 0;
                    m_cred = 0;
                    await MessageService.AfficherMessage("Aucune écriture trouvée", "Pas d'écriture trouvée à ces dates dans ce journal");
                }
                else
                {
                    // A non-empty result gets fresh totals from CalculerSoldes.
                    await CalculerSoldes();
                }

                // Refresh redraws the grid. The finally block then resizes it and re-renders the
                // page, so the DataSource attribute carries the newly assigned list.
                await m_grid_ecritures.Refresh();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des journaux", ex.ToString(), false, true);
            }
            finally
            {
                await ResizeGrid();
                StateHasChanged();
            }
        }

        #endregion

        #region CalculerSoldes

        private async Task CalculerSoldes()
        {
            try
            {
                // Lines whose Ec_poste is null are left out of both totals. Sum over nullable
                // decimals skips null amounts and returns 0 for an empty sequence, so .Value does
                // not fail on an empty list. For example, two lines with debits 100 and null and
                // credits null and 40 give m_deb 100 and m_cred 40, shown as a balance of 60,00 €.
                m_cred = m_Ecritures_Comptables.Where(x => x.Ec_poste != null).Select(x => x.Ec_montant_credit).Sum()!.Value;
                m_deb = m_Ecritures_Comptables.Where(x => x.Ec_poste != null).Select(x => x.Ec_montant_debit).Sum()!.Value;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
            finally
            {
                StateHasChanged();

            }
        }

        #endregion

        #region AfficherInfosSaisies

        private async Task AfficherInfosSaisies()
        {
            try
            {
                // Turning the flag on makes the four hidden columns visible on the next render,
                // which StateHasChanged in finally triggers. It also adds them to the Excel
                // export.
                m_affiche_dates_saisie = true;
                await m_grid_ecritures.Refresh();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
            finally
            {
                StateHasChanged();
            }
        }

        #endregion

        #region VerifierModifOK

        private async Task<bool> VerifierModifOK(List<EcritureComptable> liste, bool equilibre)
        {
            try
            {
                // The checks run in order, and the first failure shows its message and returns
                // false. They reject an empty selection, any validated entry, an earliest date
                // before a lock date, and, when equilibre is true, unequal credit and debit sums.
                // Any exception is shown and also returns false.
                if (liste == null || liste.Count <= 0)
                {
                    await MessageService.AfficherMessage("Erreur", "La liste de sélection est vide !\nOpération annulée...");
                    return false;
                }

                // A single entry with a validation date blocks the whole operation.
                if (liste.Where(x => x.Ec_date_valid != null).FirstOrDefault() != null)
                {
                    await MessageService.AfficherMessage("Erreur", "Des écritures validées ne peuvent être modifiées !\nOpération annulée...");
                    return false;
                }

                // Only the earliest date is tested. The message treats the lock as a lower bound,
                // so if the oldest entry passes, the later ones do too.
                DateTime date_min = liste.Select(x => x.Ec_date_ecr).Min();
                if (!await Classe.VerificationComptable.VerifierDate(date_min, DataService, DialogService))
                {
                    await MessageService.AfficherMessage("Erreur", "Des écritures dont la date est inférieure à une date de verrou ne peuvent être modifiées !\nOpération annulée...");
                    return false;
                }

                if (equilibre == true)
                {
                    // Null amounts count as zero. For example, a selection with a debit of 100 and
                    // a credit of 60 is refused; adding a credit of 40 brings both sums to 100,
                    // and it passes.
                    decimal somme_cred = liste.Select(x => x.Ec_montant_credit).Sum()!.Value;
                    decimal somme_deb = liste.Select(x => x.Ec_montant_debit).Sum()!.Value;
                    if (somme_cred != somme_deb)
                    {
                        await MessageService.AfficherMessage("Erreur", "Le solde des écritures sélectionnées n'est pas équilibré !\nOpération annulée...");
                        return false;
                    }
                }
                return true;

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
                return false;
            }
        }

        #endregion

        #region ModifDateEcriture

        /// <summary>
        /// Modifie la date des écritures sélectionnées.
        /// </summary>
        private async Task ModifDateEcriture()
        {
            try
            {
                // Records behind the selected cells. A date change requires a balanced selection
                // (equilibre true).
                List<EcritureComptable> liste = m_grid_ecritures.SelectedRecords;
                if (await VerifierModifOK(liste, true) == false)
                {
                    return;
                }

                IDialogReference dialogReference = await DialogService.ShowAsync<DialogSelectionDate>("Changement de date",
                new MudBlazor.DialogOptions()
                {
                    BackdropClick = false,
                    CloseButton = true
                });
                // Null when the dialog is closed without a date, which leads to the cancellation
                // message below.
                DateTime? date = await dialogReference.GetReturnValueAsync<DateTime?>();
                if (date != null)
                {
                    // The new date goes through the same lock check as the existing ones, and a
                    // refusal ends the operation before the confirmation question.
                    if (await Classe.VerificationComptable.VerifierDate(date.Value, DataService, DialogService) == false)
                        return;

                    if (await MessageService.PoserQuestionOuiNon("Confirmation", $"Êtes vous sûr(e) de vouloir modifier les dates des {liste.Count.ToString()} lignes sélectionnées pour le {date.Value.ToShortDateString()} ?", "Oui", "Non") == false)
                        return;
                    // New token source with the request timeout, used by every update in this
                    // batch.
                    m_cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                    // All updates share one transaction. Each row is updated by Ec_id, and its
                    // in-memory copy gets the new date. The transaction is committed only after
                    // the loop; an exception at any step reaches the catch, which rolls it back.
                    await DataService.BeginTransactionAsync();
                    var sqlCommandeUpdate = @"UPDATE ecriture_comptable SET ec_date_ecr = @date WHERE ec_id = @id";

                    foreach (EcritureComptable ecriture in liste)
                    {
                        await DataService.ExecuteAsync(sqlCommandeUpdate, m_cancellationToken.Token, new { date = date.Value, id = ecriture.Ec_id }, DataService.m_currentTransaction);
                        ecriture.Ec_date_ecr = date.Value;
                    }
                    DataService.CommitTransaction();
                    await MessageService.AfficherMessage("Succès !", "Les écritures ont bien été changées de date !");
                    // Reloads from the database and replaces the list, so an entry whose new date
                    // falls outside m_Debut to m_Fin no longer appears.
                    await RecupererEcritures();
                }
                else
                {
                    await MessageService.AfficherMessage("Erreur", "Pas de date sélectionnée !\nOpération annulée...");
                }
            }
            catch (Exception ex)
            {
                DataService.RollbackTransaction();
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la modification de la date des écritures", ex.ToString(), false, true);
            }
        }

        #endregion

        #region ModifJournal

        /// <summary>
        /// Modifie le journal des écritures sélectionnées.
        /// </summary>
        private async Task ModifJournal()
        {
            try
            {
                // Moving entries also requires a non-empty, unvalidated, unlocked and balanced
                // selection.
                List<EcritureComptable> liste = m_grid_ecritures.SelectedRecords;
                if (await VerifierModifOK(liste, true) == false)
                {
                    return;
                }

                IDialogReference dialogReference = await DialogService.ShowAsync<DialogJournal2>("Selection du journal",
                new MudBlazor.DialogOptions()
                {
                    BackdropClick = false,
                    CloseButton = true,
                    MaxWidth = MaxWidth.ExtraLarge,
                    FullWidth = true
                });

                // Closing the journal dialog without a choice cancels the move.
                JournalComptable dialogJournal = await dialogReference.GetReturnValueAsync<JournalComptable>();
                if (dialogJournal == null)
                {
                    await MessageService.AfficherMessage("Erreur", "Pas de journal sélectionné !\nOpération annulée...");
                    return;
                }

                JournalComptable journal = dialogJournal;
                if (await MessageService.PoserQuestionOuiNon("Confirmation", $"Êtes vous sûr(e) de vouloir modifier lejournal des {liste.Count.ToString()} lignes sélectionnées  pour le journal  {journal.Jc_code} : {journal.Jc_intitule} ?", "Oui", "Non") == false)
                {
                    return;
                }

                // Same transaction pattern as ModifDateEcriture, here writing the journal code.
                m_cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                await DataService.BeginTransactionAsync();
                var sqlCommandeUpdate = @"UPDATE ecriture_comptable SET ec_journal = @journal WHERE ec_id = @id";

                foreach (EcritureComptable ecriture in liste)
                {
                    await DataService.ExecuteAsync(sqlCommandeUpdate, m_cancellationToken.Token, new { journal = journal.Jc_code, id = ecriture.Ec_id }, DataService.m_currentTransaction);
                    ecriture.Ec_journal = journal.Jc_code;
                }
                DataService.CommitTransaction();
                await MessageService.AfficherMessage("Succès !", "Les écritures ont bien été déplacées vers le journal " + journal.Jc_code + " !");
                StateHasChanged();
                // The reload filters by m_journalSelectionne, so entries moved to another journal
                // drop out of the grid and the totals shrink accordingly.
                await RecupererEcritures();
            }
            catch (Exception ex)
            {
                DataService.RollbackTransaction();
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors du changement de journal", ex.ToString(), false, true);
            }
        }

        #endregion

        #region ModifEcritures

        /// <summary>
        /// Modifie les écritures sélectionnées.
        /// </summary>
        private async Task ModifEcritures()
        {
            try
            {
                List<EcritureComptable> liste = m_grid_ecritures.SelectedRecords;
                // Exactly one selected record is accepted; zero or several stop with the same
                // message.
                if ((liste == null) || (liste.Count == 0) || (liste.Count > 1))
                {
                    await MessageService.AfficherMessage("Erreur", "Vous devez sélectionner une ligne !\nOpération annulée...");
                    return;
                }

                // There is no balance check for a single line (equilibre false), but the
                // validation and lock checks still apply.
                if (await VerifierModifOK(liste, false) == false)
                {
                    return;
                }

                // The entry page opens as a dialog, with the selected line's date as _datemodif
                // and the page journal as _journalmodif.
                IDialogReference dialogReference = await DialogService.ShowAsync<PageSaisieComptable>("Modification écritures comptables", new DialogParameters<PageSaisieComptable>
                    {
                        {
                            "_datemodif",
                            liste.First().Ec_date_ecr
                        },
                        {
                            "_journalmodif",
                            m_journalSelectionne
                        }
                    }, new MudBlazor.DialogOptions()
                    {
                        BackdropClick = false,
                        CloseButton = true,
                        MaxWidth = MaxWidth.Small,
                        FullWidth = true
                    });
                DialogResult res = await dialogReference.Result;
                // The list is reloaded only when the dialog returns uncancelled and with data.
                if (res.Canceled == false && res.Data != null)
                {
                    await MessageService.AfficherMessage("Succès !", "Ecritures modifiées");
                    StateHasChanged();
                    await RecupererEcritures();
                }
            }
            catch (Exception ex)
            {
                DataService.RollbackTransaction();
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la modification des écritures", ex.ToString(), false, true);
            }
        }

        #endregion

        #region ExportVersCSVPASFAIT

        /// <summary>
        /// Export des écritures vers un fichier csv.
        /// </summary>
        private async Task ExportVersCSVPASFAIT(Tab_EcrituresComptables tab)
        {
            try
            {
                List<EcritureData> donnees = null;
                string nom_fichier = "";
                // A null or empty list stops with a warning snackbar instead of producing an empty
                // file.
                if (tab.m_Ecritures_Comptable == null || tab.m_Ecritures_Comptable.Count <= 0)
                {
                    Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                // Each entry becomes one row. The single amount goes to Debit when Ec_deb_cred is
                // "D" and to Credit otherwise, including a null sense. For example, an amount of
                // 250 with sense "C" gives an empty Debit and a Credit of "250".
                donnees = tab.m_Ecritures_Comptable.Select(e => new EcritureData
                {
                    Date = e.Ec_date_ecr,
                    JO = e.Ec_journal,
                    Libelle = e.Ec_libelle,
                    Reference = e.Ec_ref,
                    Debit = e.Ec_deb_cred == "D" ? e.Ec_montant.ToString() : "",
                    Credit = e.Ec_deb_cred != "D" ? e.Ec_montant.ToString() : "",
                    Lettrage = e.Ec_lettrage
                }).ToList();
                // The file name joins the account poste, the account name and a
                // dd-MM-yyyy_HH-mm-ss timestamp.
                nom_fichier = $"{tab.m_poste_plan_comptable}_{tab.m_nom_compte}_{DateTime.Now:dd-MM-yyyy_HH-mm-ss}.csv";

                // Keys are EcritureData property names; values are the column headers written to
                // the file.
                Dictionary<string, ColonneExcel> entetes_mappés = new()
                {
                    { nameof(EcritureData.Date), new ColonneExcel{ Entete = "Date"} },
                    { nameof(EcritureData.JO), new ColonneExcel{ Entete = "JO."} },
                    { nameof(EcritureData.Libelle), new ColonneExcel{ Entete = "Libellé" } },
                    { nameof(EcritureData.Reference), new ColonneExcel{ Entete = "Référence"} },
                    { nameof(EcritureData.Debit), new ColonneExcel{Entete = "Débit"} },
                    { nameof(EcritureData.Credit), new ColonneExcel{Entete = "Crédit"} },
                    { nameof(EcritureData.Lettrage), new ColonneExcel{Entete = "Lettrage"} }
                };

                // Appeler la méthode d'export
                string csvContent = await CSVService.ExportToCsvAsync(donnees, nom_fichier, entetes_mappés);
                if (csvContent == null)
                    return;

                List<(byte[] content_bytes, string file_name, string mime_type)> fichiers =
                [
                    (Encoding.UTF8.GetBytes(csvContent), nom_fichier, "text/csv"),
                    ];
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }



        #endregion

        #region ExportVersExcel

        /// <summary>
        /// Export des comptes vers un fichier excel.
        /// </summary>
        private async Task ExportVersExcel()
        {
            try
            {
                string nom_fichier = $"Journal {m_journal_lib_code}_{m_exo_lib}_{DateTime.Now:dd/MM/yyyy HH:mm:ss}.xlsx";
                // Nothing is exported when the grid list is null or empty; a warning snackbar is
                // shown instead.
                if (m_Ecritures_Comptables == null || m_Ecritures_Comptables.Count <= 0)
                {
                    Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                // Définir les colonnes manuellement
                var entetes_mappés = new Dictionary<string, ColonneExcel>
                    {
                        { nameof(EcritureComptable.Ec_poste), new ColonneExcel { Entete = "Poste", Largeur = 12 } },
                        { nameof(EcritureComptable.Pc_intitule), new ColonneExcel { Entete = "Intitulé", Largeur = 30 } },
                        { nameof(EcritureComptable.Ec_date_ecr), new ColonneExcel { Entete = "Date", Largeur = 12 } },
                        { nameof(EcritureComptable.Ec_libelle), new ColonneExcel { Entete = "Libellé", Largeur = 30 } },
                        { nameof(EcritureComptable.Ec_ref), new ColonneExcel { Entete = "Référence", Largeur = 12 } },
                        { nameof(EcritureComptable.Ec_montant_debit), new ColonneExcel { Entete = "Débit", Largeur = 20 } },
                        { nameof(EcritureComptable.Ec_montant_credit), new ColonneExcel { Entete = "Credit", Largeur = 20 } },
                        { nameof(EcritureComptable.Ec_lettrage), new ColonneExcel { Entete = "Lettrage", Largeur = 10 } }
                    };

                // The four entry-info columns are appended only when they are visible in the grid.
                // The export therefore has 8 columns, or 12 after AfficherInfosSaisies.
                if (m_affiche_dates_saisie)
                {
                    entetes_mappés.Add(nameof(EcritureComptable.Ec_date_util), new ColonneExcel { Entete = "Date saisie", Largeur = 12 });
                    entetes_mappés.Add(nameof(EcritureComptable.Ec_util), new ColonneExcel { Entete = "Util", Largeur = 5 });
                    entetes_mappés.Add(nameof(EcritureComptable.Ec_id), new ColonneExcel { Entete = "ID", Largeur = 10 });
                    entetes_mappés.Add(nameof(EcritureComptable.Ec_date_valid), new ColonneExcel { Entete = "Date valid", Largeur = 12 });
                }

                // Appeler la méthode d'export
                byte[] fichier = await ExcelService.ExportToExcelAsync<EcritureComptable>(m_Ecritures_Comptables, nom_fichier, entetes_mappés);
                if (fichier == null)
                    return;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }

        #endregion

        #region ExportVersPDF

        /// <summary>
        /// Export des comptes vers un fichier pdf.
        /// </summary>
        private async Task ExportVersPDF()
        {
            try
            {
                // Title shared with the PDF header: the journal text followed by the year label.
                string title = "Journal " + m_journal_lib_code + " " + m_exo_lib;
                // Slashes are replaced by underscores because a closed year's label contains a
                // short date, which would otherwise put path separators in the file name.
                string nom_fichier = (title + " " + Societe.Societe_en_cours.Soc_raison_sociale).Replace("/", "_") + ".pdf";
                if (m_Ecritures_Comptables == null || m_Ecritures_Comptables.Count <= 0)
                {
                    Snackbar.Add("Impression annulée car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                // Export du tableau :
                byte[] fichier = await GenerateTableau_PDFAsync(nom_fichier, m_Ecritures_Comptables);
                if (fichier == null)
                    return;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }


        /// <summary>
        /// Générateur de fichier pdf
        /// </summary>
        /// <param name="nom_fichier">Nom du fichier généré</param>
        /// <param name="donnees">Données à inscrire dans le fichier</param>
        /// <returns>Fichier pdf généré (object byte[])</returns>
        public async Task<byte[]> GenerateTableau_PDFAsync(string nom_fichier, List<EcritureComptable> donnees)
        {
            try
            {
                // The PDF is written into memory on A4 pages, with 10-point left and right margins
                // and 20-point top and bottom margins. PdfEventHelper is attached as the writer's
                // page event handler.
                using (MemoryStream memoryStream = new())
                {
                    Document document = new(PageSize.A4, 10f, 10f, 20f, 20f);
                    PdfWriter writer = PdfWriter.GetInstance(document, memoryStream);
                    writer.PageEvent = new PdfEventHelper();
                    document.Open();

                    // Première colonne
                    Phrase phrase_1 = new Phrase();
                    phrase_1.Add(new Chunk("Journal " + m_journal_lib_code + " " + m_exo_lib, PDFService.m_font_bold));
                    phrase_1.Add(new Chunk(Environment.NewLine));
                    Societe soc = Societe.Societe_en_cours;
                    // The company line is added only when a current company is set.
                    if (soc != null)
                    {
                        phrase_1.Add(new Chunk($"{soc.Soc_Nom_Courant} ( {soc.Soc_raison_sociale} ) ", PDFService.m_font_bold));
                    }
                    phrase_1.Add(new Chunk(Environment.NewLine));
                    // Header table spanning the printable width. Its single cell has Colspan 3 and
                    // covers all three relative columns (70, 15, 15), so the title and company
                    // lines are centred over the whole width.
                    PdfPTable enTeteTable = new PdfPTable(3)
                    {
                        SpacingAfter = 10f,
                        TotalWidth = document.PageSize.Width - document.LeftMargin - document.RightMargin
                    };
                    enTeteTable.SetWidths(new float[] { 70, 15, 15 }); // 70 %, 15 %, 15 %
                    PdfPCell enTeteCell = new PdfPCell(phrase_1)
                    {
                        Border = 0,
                        HorizontalAlignment = Element.ALIGN_CENTER,
                        Colspan = 3
                    };
                    enTeteTable.AddCell(enTeteCell);
                    document.Add(enTeteTable);

                    // Libellé du PDF : 
                    string label = "Edité le " + DateTime.Today.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
                    // Print stamp with today's short date and the current short time.
                    Paragraph para = new Paragraph(label, PDFService.m_font_normal)
                    {
                        Alignment = Element.ALIGN_LEFT
                    };
                    document.Add(para);

                    // Dictionnaire de correspondance entre les clés et leurs libellés
                    var columnMappings = new Dictionary<string, string>
                    {
                        { nameof(EcritureComptable.Ec_poste), "Poste" },
                        { nameof(EcritureComptable.Pc_intitule), "Intitulé" },
                        { nameof(EcritureComptable.Ec_date_ecr), "Date" },
                        { nameof(EcritureComptable.Ec_libelle), "Libellé" },
                        { nameof(EcritureComptable.Ec_ref), "Référence" },
                        { nameof(EcritureComptable.Ec_montant_debit), "Débit" },
                        { nameof(EcritureComptable.Ec_montant_credit), "Credit" },
                        { nameof(EcritureComptable.Ec_lettrage), "LL" }
                    };

                    // Table des données
                    PdfPTable dataTable = new PdfPTable(columnMappings.Count)
                    {
                        WidthPercentage = 100,
                        SpacingBefore = 10f,
                        SpacingAfter = 10f
                    };
                    // Définir les largeurs des colonnes
                    float[] dataColumnWidths = new float[] { 12, 30, 12, 30, 12, 20, 20, 5 };
                    // Relative widths in the insertion order of columnMappings, 141 units in
                    // total. The two text columns of 30 get about 21% of the width each, and the
                    // LL column of 5 gets about 3.5%.
                    dataTable.SetWidths(dataColumnWidths);

                    // Ajouter les entêtes en utilisant les clés + libellés
                    for (int i = 0; i < columnMappings.Count; i++)
                    {
                        var columnHeader = columnMappings.ElementAt(i);
                        // Header cells are taken from columnMappings in the same order as the
                        // widths.
                        dataTable.AddCell(new PdfPCell(new Phrase(columnHeader.Value, PDFService.m_font_normal)) { HorizontalAlignment = Element.ALIGN_CENTER, VerticalAlignment = Element.ALIGN_MIDDLE });
                    }

                    // Lignes des données            
                    foreach (EcritureComptable ecr in donnees)
                    {
                        foreach (var columnKVP in columnMappings)
                        {
                            // The value is read by property name through reflection; a missing
                            // property or a null value gives an empty string.
                            string cellValue = typeof(EcritureComptable).GetProperty(columnKVP.Key)?.GetValue(ecr, null)?.ToString() ?? "";


                            // 0 is Element.ALIGN_LEFT. Intitulé, Libellé and Référence, which the
                            // switch does not list, keep this alignment.
                            int align_h_cell = 0;
                            switch (columnKVP.Key.Trim())
                            {
                                case nameof(EcritureComptable.Ec_poste):
                                case nameof(EcritureComptable.Ec_lettrage):
                                    {
                                        align_h_cell = Element.ALIGN_CENTER;
                                    }
                                    break;
                                case nameof(EcritureComptable.Ec_montant_debit):
                                    {
                                        align_h_cell = Element.ALIGN_RIGHT;
                                        // Amounts use the "N" format in the current culture, so
                                        // 1234.5 prints as 1 234,50 under French settings; a null
                                        // amount prints nothing.
                                        if (ecr.Ec_montant_debit.HasValue)
                                            cellValue = ecr.Ec_montant_debit.Value.ToString("N", CultureInfo.CurrentCulture);
                                        else
                                            cellValue = "";
                                    }
                                    break;
                                case nameof(EcritureComptable.Ec_montant_credit):
                                    {
                                        align_h_cell = Element.ALIGN_RIGHT;
                                        if (ecr.Ec_montant_credit.HasValue)
                                            cellValue = ecr.Ec_montant_credit.Value.ToString("N", CultureInfo.CurrentCulture);
                                        else
                                            cellValue = "";
                                    }
                                    break;
                                case nameof(EcritureComptable.Ec_date_ecr):
                                    {
                                        align_h_cell = Element.ALIGN_CENTER;
                                        // The date uses the short date string, which drops the
                                        // time part that the reflected ToString would include.
                                        cellValue = ecr.Ec_date_ecr.ToShortDateString();
                                    }
                                    break;
                            }
                            // Calcul des espaces :
                            float space = 0.4f;
                            float height = 20;
                            // Padding is added only when the font size plus 1.6 points exceeds the
                            // fixed 20-point row height. With a 10-point font the need is 11.6, so
                            // the padding stays 0.
                            float needed_space = PDFService.m_font_normal.Size + space * 4;
                            float space_top_bottom = 0;
                            if (height < needed_space)
                                space_top_bottom = (needed_space - height) / 2;

                            // Each data cell has a 0.4-point black border and the fixed 20-point
                            // height.
                            dataTable.AddCell(new PdfPCell(new Phrase(cellValue, PDFService.m_font_normal))
                            {
                                BorderWidth = space,
                                BorderColor = BaseColor.Black,
                                HorizontalAlignment = align_h_cell,
                                VerticalAlignment = Element.ALIGN_MIDDLE,
                                PaddingTop = space_top_bottom,
                                PaddingBottom = space_top_bottom,
                                FixedHeight = height
                            });
                        }
                    }

                    document.Add(dataTable);

                    // Close must come before ToArray so that the writer has flushed the finished
                    // document into the memory stream.
                    document.Close();
                    byte[] bytes_fichier_pdf = memoryStream.ToArray();
                    // The bytes are sent to the browser through PDFService's download service and
                    // also returned to the caller.
                    await PDFService.m_fileDownloadService.TelechargerFichierPDF(nom_fichier, bytes_fichier_pdf);
                    return bytes_fichier_pdf;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
                return null;
            }
        }

        #endregion

        #region SyncfusionGrid

        private async void RowBound(RowDataBoundEventArgs<EcritureComptable> args)
        {
        }

        private async void CustomizeCell(QueryCellInfoEventArgs<EcritureComptable> args)
        {
        }


        #endregion

        #region DateDebutKeyPressed

        /// <summary>
        /// Enter leaves the start picker and focuses the end picker, so two presses of Enter go
        /// from the start date to the search; other keys are ignored.
        /// </summary>
        public async void DateDebutKeyPressed(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    await dt_debut.FocusOutAsync();
                    await dt_fin.FocusAsync();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);

            }

        }

        #endregion

        #region DateFinKeyPressed

        /// <summary>
        /// async void because it is invoked through an Action from the render tree; nothing awaits
        /// it, so its errors are caught here.
        /// </summary>
        public async void DateFinKeyPressed(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    await dt_fin.FocusOutAsync();

                    // Runs the same search as the OK button, after leaving the picker.
                    await RecupererEcritures();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);

            }

        }

        #endregion

        #region DateValueChangeHandler
        /// <summary>
        /// Changement d'une date en fonction de ce qui a été saisi.
        /// </summary>
        /// <param name="args">Semblable à une variable de type DateTime.</param>
        private async Task DateValueChangeHandler(ChangedEventArgs<DateTime> args)
        {
        }

        #endregion

        #region DateTimeFocusHandler

        /// <summary>
        /// Sélection du texte en mode entête dans les autres modes.
        /// </summary>
        /// <param name="args"></param>
        /// <remarks>
        /// Aucune exception ne sera lancée.
        /// </remarks>
        private async void DateTimeFocusHandler(Syncfusion.Blazor.Calendars.FocusEventArgs args, string id)
        {
            try
            {
                // Passes the picker id (date_deb or date_fin) to the selectElement JavaScript
                // function when the picker gains focus.
                await JSRuntime.InvokeVoidAsync("selectElement", id);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
        #endregion

        #region JS

        private async Task ResizeGrid()
        {
            try
            {
                // Called after the first render and after each fetch. StateHasChanged follows, so
                // the page re-renders after the JavaScript call.
                await JSRuntime.InvokeVoidAsync("adjustGridContainerHeight");

                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);

            }

        }

        #endregion

        #region KeyDownHandler

        /// <summary>
        /// Gère le déplacement dans le DatagridCell selon les touches enfoncées.
        /// </summary>
        /// <param name="args"></param>
        /// <remarks>
        /// Aucune exception ne sera envoyée.
        /// </remarks>
        public async void KeyDownHandler(KeyboardEventArgs args, EcritureComptable ecr, string nom_colonne_actuelle)
        {
        }

        #endregion

        #region m_grid_ecritures_CellSelectHandler

        /// <summary>
        /// async void because the grid event is wired through an Action. When the grid is not
        /// already editing, the first selected cell's row and column indexes are turned into a
        /// field name through the column list and passed to EditCell. For example, selecting column
        /// index 2 on row 5 asks to edit Ec_date_ecr on that row.
        /// </summary>
        public async void CellSelectHandler(CellSelectEventArgs<EcritureComptable> args)
        {
            try
            {
                if (m_grid_ecritures.IsEdit)
                    return;
                // An empty index list makes [0] throw, and the catch reports the exception.
                List<(int, int)> index_cellules = await m_grid_ecritures.GetSelectedRowCellIndexes();
                int CurrentEditRowIndex = index_cellules[0].Item1;
                int CurrentEditCellIndex = index_cellules[0].Item2;
                List<string> columns = await m_grid_ecritures.GetColumnFieldNames();
                await m_grid_ecritures.EditCell(CurrentEditRowIndex, columns[CurrentEditCellIndex]);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }

        #endregion

        #region GridOnKeyup

        public async Task GridOnKeyup(KeyboardEventArgs args)
        {
            try
            {
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
        #endregion

        #region GridOnKeyDown

        public async Task GridOnKeyDown(KeyboardEventArgs args)
        {
            try
            {
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
        #endregion

        #region GridOnKeyPress

        public async Task GridOnKeyPress(KeyboardEventArgs args)
        {
            try
            {
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }

        #endregion

        #region KeyboardEvents

        /// <summary>
        /// Enregistre les events de keydown en mappant à ce component.
        /// </summary>
        /// <remarks>
        /// Aucune exception ne sera lancée.
        /// </remarks>
        private async Task InitKeyboardEvents()
        {
            // A new handle is created on each call and passed with the "page" argument to
            // registerKeyEvents. This runs after the first render and in the finally block of each
            // dialog method and of Raz.
            m_dotNetHelper = DotNetObjectReference.Create(this);

            // Enregistrer l'écoute des events dans ce component.
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "page");
        }

        /// <summary>
        /// Désenregistre les events de keydown en remit le mapping à null.
        /// </summary>
        /// <remarks>
        /// Aucune exception ne sera lancée.
        /// </remarks>
        private async Task DisableKeyboardEvents()
        {
            try
            {
                // Nothing is unregistered before the first InitKeyboardEvents, when no handle
                // exists yet. Otherwise the JavaScript listener is removed and the handle is then
                // disposed.
                if (m_dotNetHelper != null)
                {
                    await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
                    m_dotNetHelper.Dispose();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);

            }
        }

        /// <summary>
        /// Permet de récupérer la touche entré par l'utilisateur.
        /// </summary>
        /// <param name="key">Touche entré par l'utilisateur.</param>
        /// <remarks>
        /// Aucune exception ne sera lancée.
        /// </remarks>
        /// <remarks>
        /// Inspiré de: https://stackoverflow.com/questions/59836477/keypress-event-in-blazor
        /// </remarks>
        [JSInvokable("OnKeyDown")]
        public async void OnKeyDown(string key)
        {
            try
            {
                // JavaScript calls this through the handle under the name OnKeyDown. The key is
                // only stored, and no re-render happens.
                pressedKey = key;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }

        #endregion

    }
}
