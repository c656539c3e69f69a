/*
 * Shows a modal dialog for mapping the local chart of accounts to server accounts. The dialog has
 * a button group, a settings accordion and a grid listing every local account with its mapping, if
 * any. On initialization the component subscribes to navigation changes and starts a query that
 * left-joins plan_comptable with mappage_compta into a static DataTable. The grid does not bind to
 * that table directly: its data manager creates the nested CustomAdaptor, which rebuilds
 * ExpandoObject rows from the table on each request and then applies search, filter, sort, skip
 * and take. Leaving the page or disposing the component unsubscribes from navigation and cancels
 * the pending query token.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Navigations;
using Syncfusion.Blazor.Popups;
using Blazored.LocalStorage;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Services;

namespace BraleZo.Siteweb.Components.Dialog.Compta.Saisie
{
    /// <summary>
    /// The whole UI is built in BuildRenderTree. Visibility depends only on
    /// m_dialog_mappage_visible, which OpenDialog, CloseDialog and the dialog's own VisibleChanged
    /// callback set.
    /// </summary>
    public class DialogMappagePlanComptable : ComponentBase, IDisposable

    {
        [Inject] private CircuitStateService CircuitStateService { get; set; }
        [Inject] private IUpdateService UpdateService { get; set; }
        [Inject] private IMessageService MessageService { get; set; }
        [Inject] private BraleZo.Siteweb.Services.PDFService PDFService { get; set; }
        [Inject] private BraleZo.Siteweb.Services.ODSService ODSService { get; set; }
        [Inject] private BraleZo.Siteweb.Services.CSVService CSVService { get; set; }
        [Inject] private BraleZo.Siteweb.Services.ExcelService ExcelService { get; set; }
        [Inject] private IEmailService EmailService { get; set; }
        [Inject] private IFileDownloadService FileDownloadService { get; set; }
        [Inject] private IJSRuntime JSRuntime { get; set; }
        [Inject] private ProtectedSessionStorage ProtectedSessionStore { get; set; }
        [Inject] private ISnackbar Snackbar { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; }
        /// <summary>
        /// Runs the SQL in RecupDonnees and returns a DataTable; the cancellation token built there
        /// is passed to it.
        /// </summary>
        [Inject] private IDataService DataService { get; set; }
        [Inject] private IThemeService ThemeService { get; set; }
        [Inject] private AuthService AuthService { get; set; }
        [Inject] private UtilisateurService UtilisateurService { get; set; }
        [Inject] private ParametresService ParametresService { get; set; }
        [Inject] private IUtilService UtilService { get; set; }
        /// <summary>
        /// MudBlazor dialog service passed to ClassErreur.AfficheErreur in each error-reporting
        /// catch block of this class.
        /// </summary>
        [Inject] private IDialogService DialogService { get; set; }
        [Inject] private ILocalStorageService LocalStorage { get; set; }
        [Inject] HttpClient HttpClient { get; set; }
        [Inject] private BraleZo.Siteweb.Providers.CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
        [Inject] private Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject] private SfDialogService DialogSfService { get; set; }

        #region declaration
        /// <summary>
        /// Created for each query in RecupDonnees with a timeout. FermerPage cancels it, disposes
        /// it and sets it to null, so it is null before the first load and after closing.
        /// </summary>
        private System.Threading.CancellationTokenSource m_cancellationToken;
        /// <summary>
        /// Passed to SfDialog's Visible parameter; VisibleChanged writes the dialog's own changes
        /// back here.
        /// </summary>
        private bool m_dialog_mappage_visible = false;
        /// <summary>
        /// Being static is what lets the nested CustomAdaptor read this table without an instance.
        /// It is therefore shared by every instance of this component in the process and holds the
        /// last table any of them loaded.
        /// </summary>
        private static DataTable m_dataTable_pc = null;
        /// <summary>
        /// Static and public working queryable. Each grid read overwrites it, for every instance.
        /// </summary>
        public static IQueryable m_dataSource_pc;
        /// <summary>
        /// Backs the "Numéro pour fusion" text box through the two-way binding set up in
        /// AjouterChampTexte.
        /// </summary>
        private string m_numero_fusion = null;
        private string m_intitule_serveur_ajout = null;
        /// <summary>
        /// The multiplier fields, one per account range shown in ContenuParametrage's labels. They
        /// hold the raw text typed in, because InputText does no numeric conversion.
        /// </summary>
        private string m_mult_1_3 = null;
        private string m_mult_401 = null;
        private string m_mult_402_41 = null;
        private string m_mult_42 = null;
        private string m_mult_43 = null;
        private string m_mult_46 = null;
        private string m_mult_47 = null;
        private string m_mult_5 = null;
        private string m_mult_6_7_8 = null;
        /// <summary>
        /// Holds the entry labelled for accounts 607, 706, 707, 708 and 701 in ContenuParametrage.
        /// </summary>
        private string m_poste_charges_produits = null;
        /// <summary>
        /// Bound two-way to the "regroupés par taux de tva" checkbox.
        /// </summary>
        private bool m_regrouper_tva = false;
        /// <summary>
        /// Filled by AddComponentReferenceCapture in ContenuDialogue; it is null until the grid has
        /// rendered once.
        /// </summary>
        private Syncfusion.Blazor.Grids.SfGrid<ExpandoObject> m_grid_pc;

        private bool m_isloading = false;

        /// <summary>
        /// The setter calls StateHasChanged, so each assignment re-renders the component. It must
        /// therefore be set on the renderer's synchronization context, which holds for ChargerPage
        /// because its awaits resume there.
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
        /// The subscription is made before loading starts, so a navigation during the query still
        /// reaches FermerPage.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                //S'abonner à l'événement LocationChanged
                NavigationManager.LocationChanged += OnLocationChanged;
                // ChargerPage is not awaited. OnInitializedAsync returns once the query has
                // started, and the first render happens while m_isLoading is true.
                ChargerPage();
            }
            catch (Exception ex)
            {
                // Reports initialization failures with the full exception text through
                // ClassErreur.
                await BraleZo.Siteweb.Services.ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), false, true, false);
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
                await BraleZo.Siteweb.Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        //Evènement rafraischissement de la page
        private async void OnLocationChanged(object sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
        {
            try
            {
                // Navigating away runs the same cleanup as disposal. FermerPage can run twice
                // without harm: removing a handler that is no longer attached does nothing, and
                // the token is checked for null.
                FermerPage();
            }
            catch (Exception ex)
            {
                await BraleZo.Siteweb.Services.ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
            }
        }
        //Evènement fermeture de page
        public async void Dispose()
        {
            try
            {
                // Disposal is the second path into the shared cleanup.
                FermerPage();
            }
            catch (Exception ex)
            {
                await BraleZo.Siteweb.Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        //Méthode le fermeture la page
        private async void FermerPage()
        {
            try
            {
                // NavigationManager lives as long as the circuit. Unsubscribing first stops it
                // from keeping this component alive and calling back after disposal.
                NavigationManager.LocationChanged -= OnLocationChanged;
                // Null when no load has started or when cleanup has already run.
                if (m_cancellationToken != null)
                {
                    try
                    {
                        // Cancel is skipped when cancellation has already been requested, for
                        // example when the timeout set in RecupDonnees has elapsed.
                        if (!m_cancellationToken.IsCancellationRequested)
                        {
                            if (!m_cancellationToken.Token.IsCancellationRequested)
                            {
                                // Signals the token that was passed to QueryDataTableAsync.
                                m_cancellationToken.Cancel();
                            }
                        }
                    }
                    catch (ObjectDisposedException) { }
                    // Disposing releases the timer the timeout constructor created. Setting the
                    // field to null makes a second FermerPage call skip this block.
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }
            }
            catch (Exception ex)
            {
                await BraleZo.Siteweb.Services.ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
            }
        }
        /// <summary>
        /// Turns the loading flag on, awaits RecupDonnees, and turns the flag off in finally, so
        /// the indicator clears even when loading throws.
        /// </summary>
        private async void ChargerPage()
        {
            m_isLoading = true;
            try
            {
                await RecupDonnees();
            }
            catch (Exception ex)
            {
                // RecupDonnees reports its own errors, so this handler only sees exceptions that
                // escape that method's catch.
                await BraleZo.Siteweb.Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                m_isLoading = false;
            }
        }
        /// <summary>
        /// Runs the chart-of-accounts query and stores the result in the static fields that
        /// CustomAdaptor reads.
        /// </summary>
        private async Task RecupDonnees()
        {
            try
            {
                // The left join keeps every local account even without a mapping; in that case
                // mc_poste_serveur and mc_libelle_serveur are DBNull. If mappage_compta holds
                // several rows for one pc_poste, that account appears once per matching row. The
                // order is by local account number.
                string sql = "SELECT pc_poste,pc_intitule,mc_poste_serveur,mc_libelle_serveur " +
                        " FROM plan_comptable " +
                        " LEFT JOIN mappage_compta " +
                        " ON pc_poste=mc_poste_local ORDER BY pc_poste ASC";


                // The token is cancelled when Constantes.m_timeOut_requete seconds have elapsed or
                // when FermerPage calls Cancel, whichever happens first.
                m_cancellationToken = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                DataTable dataTable = await DataService.QueryDataTableAsync(sql, m_cancellationToken.Token);

                // Assigned before the emptiness check, so a null or empty result still replaces
                // the table the adaptor reads.
                m_dataTable_pc = dataTable;

                // On a null or zero-row result this shows an error snackbar and returns early,
                // leaving m_dataSource_pc as it was.
                if ((m_dataTable_pc == null || m_dataTable_pc.Rows.Count <= 0))
                {
                    Snackbar.Add("Aucune donnée n'a été récupérée.", MudBlazor.Severity.Error);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                // Builds an initial queryable, although CustomAdaptor.Read rebuilds it from
                // m_dataTable_pc on every request.
                m_dataSource_pc = ToQueryableCollection(m_dataTable_pc);
            }
            catch (Exception ex)
            {
                await BraleZo.Siteweb.Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        #region evenement

        //Methode pour convertir la datatable en IQueryable
        public static IQueryable PerformDataOperation(DataTable dt, DataManagerRequest dm)
        {
            //reconstruction de la source de données car chaque ligne peut être détruite 
            m_dataSource_pc = ToQueryableCollection(dt);

            //Executes when Datasource is a DataTable
            // Searching
            if (dm.Search != null && dm.Search.Count > 0)
            {
                // The steps run as search, then filter, then sort, so sorting works only on the
                // rows that remain after the first two.
                m_dataSource_pc = DynamicObjectOperation.PerformSearching(m_dataSource_pc, dm.Search, null);
            }
            // Filtering
            if (dm.Where != null && dm.Where.Count > 0)
            {
                // Filtering
                m_dataSource_pc = DynamicObjectOperation.PerformFiltering(m_dataSource_pc, dm.Where, dm.Where[0].Operator);
            }
            // Sorting
            if (dm.Sorted != null && dm.Sorted.Count > 0)
            {
                // The sort descriptors are applied in the order the grid sends them.
                m_dataSource_pc = DynamicObjectOperation.PerformSorting(m_dataSource_pc, dm.Sorted);
            }
            // Returns the searched, filtered and sorted rows before paging. CustomAdaptor.Read
            // does the skip and take and assigns the result back to m_dataSource_pc.
            return m_dataSource_pc;
        }

        //méthode pour convertir un DataTable en un IQueryable utilisé par le composant Syncfusion
        public static IQueryable ToQueryableCollection(DataTable dt)
        {
            // Each DataRow becomes one ExpandoObject whose member names are the column names. The
            // grid's Field values must therefore match the SELECT aliases exactly.
            List<ExpandoObject> collection = new List<ExpandoObject>();
            foreach (DataRow dr in dt.Rows)
            {
                // Création d'un objet dynamique pour chaque ligne du DataTable
                IDictionary<string, object> dataItems = new ExpandoObject();
                foreach (DataColumn column in dt.Columns)
                {
                    // DBNull becomes null, so cells are blank and filters compare against null.
                    // For example, an unmapped account gets mc_poste_serveur = null.
                    var value = dr[column.ColumnName];
                    value = value == DBNull.Value ? null : value;
                    dataItems.Add(column.ToString(), value);
                }
                // The cast succeeds because the dictionary was created as an ExpandoObject.
                collection.Add((ExpandoObject)dataItems);
            }
            // Converti le tableau en IQueryable pour une requête LINQ
            return collection.AsQueryable();
        }

        private async void ImprimerMappage()
        {
        }
        private async void ExporterExcelMappage()
        {
                
        }
        private async void EnregistrerMappage()
        {

        }
        private async void CopieMappage()
        {

        }
        private async void AppliquerPostes()
        {
        }
        /// <summary>
        /// StateHasChanged is needed because a call made from other code, outside this component's
        /// own event handlers, does not re-render it by itself.
        /// </summary>
        public async void OpenDialog()
        {
            try
            {
                m_dialog_mappage_visible = true;
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await BraleZo.Siteweb.Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        /// <summary>
        /// Hides the dialog and forces a render for the same reason as OpenDialog.
        /// </summary>
        public async void CloseDialog()
        {
            try
            {
                m_dialog_mappage_visible = false;
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await BraleZo.Siteweb.Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        public void RowBound(RowDataBoundEventArgs<ExpandoObject> args)
        {
        }
        /// <summary>
        /// Cancels the grid's Delete command, so the Delete button in the Options column removes no
        /// row. Edit, Save and Cancel go ahead unchanged.
        /// </summary>
        public async Task OnCommandClicked(CommandClickEventArgs<ExpandoObject> args)
        {
            try
            {
                if (args.CommandColumn.Type == Syncfusion.Blazor.Grids.CommandButtonType.Delete)
                {
                    args.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                await BraleZo.Siteweb.Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        /// <summary>
        /// Runs after each data bind and calls the grid-height helper in Constantes through
        /// JSRuntime.
        /// </summary>
        private async Task OnDataBound(object args)
        {
            await Constantes.SetInitialGridHeight(JSRuntime);
        }
        #endregion

        #region affichage

        //Construction de la fenêtre de mappage
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Each call site uses fixed literal sequence numbers so the diffing algorithm can
            // match frames between renders. Within each builder the numbers must stay unique and
            // increasing.
            builder.OpenComponent<SfDialog>(0);
            builder.AddAttribute(1, "AllowDragging", true);
            builder.AddAttribute(2, "IsModal", true);
            builder.AddAttribute(3, "ShowCloseIcon", true);
            builder.AddAttribute(4, "Visible", m_dialog_mappage_visible);
            // Keeps the field in step when the dialog changes its own visibility, for example
            // through the close icon.
            builder.AddAttribute(5, "VisibleChanged", EventCallback.Factory.Create<bool>(this, valeur => { m_dialog_mappage_visible = valeur; }));
            // The dialog body is a DialogTemplates block, with a text header and ContenuDialogue
            // as content, followed by an empty DialogButtons block.
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(dialogue =>
            {
                dialogue.OpenComponent<DialogTemplates>(0);
                dialogue.AddAttribute(1, "Header", (RenderFragment)(entete => entete.AddContent(0, " Mappage plan comptable ")));
                // A method group converted to a RenderFragment, so the dialog content is rebuilt
                // on each render of the dialog.
                dialogue.AddAttribute(2, "Content", (RenderFragment)ContenuDialogue);
                dialogue.CloseComponent();
                dialogue.OpenComponent<DialogButtons>(3);
                dialogue.CloseComponent();
            }));
            builder.CloseComponent();
        }

        //Contenu de la fenêtre : boutons, paramétrage et grille
        private void ContenuDialogue(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Syncfusion.Blazor.SplitButtons.SfButtonGroup>(0);
            builder.AddAttribute(1, "CssClass", "e-flat");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(groupe =>
            {
                // Each button gets its own region, so AjouterBouton can reuse sequence numbers 0
                // to 2 inside it.
                AjouterBouton(groupe, 0, "Imprimer", ImprimerMappage);
                AjouterBouton(groupe, 1, "Exporter vers Excel", ExporterExcelMappage);
                AjouterBouton(groupe, 2, "Enregistrer", EnregistrerMappage);
                AjouterBouton(groupe, 3, "Copie locale vers serveur pour postes serveurs vides", CopieMappage);
            }));
            builder.CloseComponent();

            // Sequence numbers continue from 3 because the button group used 0 to 2 in this
            // builder.
            builder.OpenComponent<SfAccordion>(3);
            builder.AddAttribute(4, "ExpandMode", Syncfusion.Blazor.Navigations.ExpandMode.Single);
            builder.AddAttribute(5, "class", "m-1");
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(accordeon =>
            {
                accordeon.OpenComponent<AccordionItems>(0);
                accordeon.AddAttribute(1, "ChildContent", (RenderFragment)(elements =>
                {
                    elements.OpenComponent<AccordionItem>(0);
                    elements.AddAttribute(1, "HeaderTemplate", (RenderFragment)(entete => entete.AddMarkupContent(0, "<div>Paramétrage départ</div>")));
                    elements.AddAttribute(2, "ContentTemplate", (RenderFragment)ContenuParametrage);
                    elements.CloseComponent();
                }));
                accordeon.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<SfGrid<ExpandoObject>>(7);
            builder.AddAttribute(8, "AllowSelection", false);
            builder.AddAttribute(9, "AllowSorting", true);
            builder.AddAttribute(10, "EnableStickyHeader", true);
            builder.AddAttribute(11, "EnableAdaptiveUI", true);
            // With infinite scrolling the grid asks for rows in blocks, and each request reaches
            // CustomAdaptor.Read as Skip and Take.
            builder.AddAttribute(12, "EnableInfiniteScrolling", true);
            builder.AddAttribute(13, "GridLines", Syncfusion.Blazor.Grids.GridLine.Default);
            builder.AddAttribute(14, "Width", "100%");
            builder.AddAttribute(15, "Height", "100%");
            builder.AddAttribute(16, "ChildContent", (RenderFragment)ContenuGrille);
            // Stores the grid instance in m_grid_pc on each render.
            builder.AddComponentReferenceCapture(17, reference => m_grid_pc = (SfGrid<ExpandoObject>)reference);
            builder.CloseComponent();
        }

        //Bouton du groupe de boutons
        private void AjouterBouton(RenderTreeBuilder builder, int region, string texte, Action action)
        {
            // The region isolates this helper's fixed numbers 0 to 2 from the caller's sequence.
            builder.OpenRegion(region);
            builder.OpenComponent<Syncfusion.Blazor.SplitButtons.ButtonGroupButton>(0);
            // Wrapping the Action in an EventCallback makes this component re-render after the
            // handler runs. The mouse event arguments are ignored.
            builder.AddAttribute(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, action));
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(contenu => contenu.AddContent(0, texte)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        //Champs de paramétrage du mappage
        private void ContenuParametrage(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // Each call passes the current value, a setter lambda and a getter expression, which
            // together give InputText two-way binding. Each call also uses its own region number.
            AjouterChampTexte(builder, 1, "m_colonne_num_ecr_fec", "Numéro pour fusion: ", "1", m_numero_fusion, valeur => { m_numero_fusion = valeur; }, () => m_numero_fusion);
            // A null size argument leaves out both the size and min attributes.
            AjouterChampTexte(builder, 2, "m_intitule_serveur_ajout", "Intitulé serveur ajout: ", null, m_intitule_serveur_ajout, valeur => { m_intitule_serveur_ajout = valeur; }, () => m_intitule_serveur_ajout);
            builder.AddMarkupContent(3, "<div class=\"separator\"></div> ");
            builder.AddMarkupContent(4, "<label class=\"text-decoration-underline\">Multiplicateur</label><div class=\"separator\"></div> ");
            // The size argument becomes the input's HTML size attribute.
            AjouterChampTexte(builder, 5, "m_mult_1_3", "Comptes 1 à 3: ", "8", m_mult_1_3, valeur => { m_mult_1_3 = valeur; }, () => m_mult_1_3);
            AjouterChampTexte(builder, 6, "m_mult_42", "Comptes 42: ", "8", m_mult_42, valeur => { m_mult_42 = valeur; }, () => m_mult_42);
            AjouterChampTexte(builder, 7, "m_mult_47", "Comptes 47: ", "8", m_mult_47, valeur => { m_mult_47 = valeur; }, () => m_mult_47);
            builder.AddMarkupContent(8, "<div class=\"separator\"></div> ");
            AjouterChampTexte(builder, 9, "m_mult_401", "Comptes 401: ", "8", m_mult_401, valeur => { m_mult_401 = valeur; }, () => m_mult_401);
            AjouterChampTexte(builder, 10, "m_mult_43", "Comptes 43: ", "8", m_mult_43, valeur => { m_mult_43 = valeur; }, () => m_mult_43);
            AjouterChampTexte(builder, 11, "m_mult_5", "Comptes 5: ", "8", m_mult_5, valeur => { m_mult_5 = valeur; }, () => m_mult_5);
            builder.AddMarkupContent(12, "<div class=\"separator\"></div> ");
            AjouterChampTexte(builder, 13, "m_mult_402_41", "Comptes 402 à 41: ", "8", m_mult_402_41, valeur => { m_mult_402_41 = valeur; }, () => m_mult_402_41);
            AjouterChampTexte(builder, 14, "m_mult_46", "Comptes 46: ", "8", m_mult_46, valeur => { m_mult_46 = valeur; }, () => m_mult_46);
            builder.AddMarkupContent(15, "<div class=\"separator\"></div> ");
            AjouterChampTexte(builder, 16, "m_mult_6_7_8", "Comptes 6-7-8 sauf 607,706,707,708,701: ", "8", m_mult_6_7_8, valeur => { m_mult_6_7_8 = valeur; }, () => m_mult_6_7_8);
            AjouterChampTexte(builder, 17, "m_poste_charges_produits", "Comptes 607,706,707,708,701: ", "8", m_poste_charges_produits, valeur => { m_poste_charges_produits = valeur; }, () => m_poste_charges_produits);
            builder.AddMarkupContent(18, "<div class=\"separator\"></div> ");

            // The label wraps the checkbox, so clicking the text also toggles it.
            builder.OpenElement(19, "label");
            builder.AddAttribute(20, "class", "mr-4");
            builder.AddAttribute(21, "for", "m_regrouper_tva");
            builder.AddContent(22, "Comptes 607 et 701, 706, 707, 708 regroupés par taux de tva: ");
            builder.OpenComponent<Syncfusion.Blazor.Buttons.SfCheckBox<bool>>(23);
            builder.AddAttribute(24, "Label", "");
            // Checked, CheckedChanged and CheckedExpression together form the equivalent of
            // @bind-Checked on m_regrouper_tva.
            builder.AddAttribute(25, "Checked", m_regrouper_tva);
            builder.AddAttribute(26, "CheckedChanged", EventCallback.Factory.Create<bool>(this, valeur => { m_regrouper_tva = valeur; }));
            builder.AddAttribute(27, "CheckedExpression", (Expression<Func<bool>>)(() => m_regrouper_tva));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(28);
            // The "Appliquer" button calls AppliquerPostes.
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AppliquerPostes));
            builder.AddAttribute(30, "class", "btn-theme");
            builder.AddAttribute(31, "ChildContent", (RenderFragment)(contenu => contenu.AddContent(0, "Appliquer")));
            builder.CloseComponent();
            // Closes the div opened at the start of this method.
            builder.CloseElement();
        }

        //Champ texte précédé de son libellé
        private void AjouterChampTexte(RenderTreeBuilder builder, int region, string cible, string libelle, string taille, string valeur, Action<string> modifier, Expression<Func<string>> expression)
        {
            // The region lets every field reuse the inner sequence numbers 0 to 10.
            builder.OpenRegion(region);
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "class", "mr-4");
            builder.AddAttribute(2, "for", cible);
            builder.AddContent(3, libelle);
            builder.OpenComponent<InputText>(4);
            // The size and min attributes are only added when a size is given; otherwise numbers 5
            // and 6 are simply skipped.
            if (taille != null)
            {
                builder.AddAttribute(5, "size", taille);
                builder.AddAttribute(6, "min", "1");
            }
            builder.AddAttribute(7, "class", "border border-1 text-center");
            builder.AddAttribute(8, "Value", valeur);
            builder.AddAttribute(9, "ValueChanged", EventCallback.Factory.Create<string>(this, modifier));
            // InputText requires ValueExpression alongside Value and ValueChanged. It uses the
            // expression to identify the field it is bound to.
            builder.AddAttribute(10, "ValueExpression", expression);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        //Contenu de la grille du plan comptable
        private void ContenuGrille(RenderTreeBuilder builder)
        {
            // Only the adaptor type is given. The data manager creates the instance itself, so the
            // adaptor has no reference to this component and works from the static fields.
            builder.OpenComponent<SfDataManager>(0);
            builder.AddAttribute(1, "AdaptorInstance", typeof(CustomAdaptor));
            builder.AddAttribute(2, "Adaptor", Syncfusion.Blazor.Adaptors.CustomAdaptor);
            builder.CloseComponent();

            builder.OpenComponent<GridEvents<ExpandoObject>>(3);
            // Connects the grid's events to this component's handlers: OnDataBound for sizing,
            // OnCommandClicked for the delete block, and RowBound.
            builder.AddAttribute(4, "DataBound", EventCallback.Factory.Create<object>(this, OnDataBound));
            builder.AddAttribute(5, "CommandClicked", EventCallback.Factory.Create<CommandClickEventArgs<ExpandoObject>>(this, OnCommandClicked));
            builder.AddAttribute(6, "RowDataBound", EventCallback.Factory.Create<RowDataBoundEventArgs<ExpandoObject>>(this, RowBound));
            builder.CloseComponent();

            // Normal edit mode edits one row inline. AllowDeleting shows the Delete button, but
            // OnCommandClicked cancels that command.
            builder.OpenComponent<GridEditSettings>(7);
            builder.AddAttribute(8, "AllowEditing", true);
            builder.AddAttribute(9, "AllowDeleting", true);
            builder.AddAttribute(10, "Mode", Syncfusion.Blazor.Grids.EditMode.Normal);
            builder.CloseComponent();

            builder.OpenComponent<GridTemplates>(11);
            // Shown when a read returns no rows, for example when the query found nothing.
            builder.AddAttribute(12, "EmptyRecordTemplate", (RenderFragment<EmptyRecordTemplateContext>)(context => vide =>
                vide.AddMarkupContent(0, "<span>Liste vide. Merci de sélectionner le fichier à importer.</span>")));
            builder.CloseComponent();

            // pc_poste is the primary key the grid uses to identify a row while editing.
            AjouterColonne(builder, 13, "pc_poste", "Poste local", true);
            AjouterColonne(builder, 14, "pc_intitule", "Intitulé local", false);
            AjouterColonne(builder, 15, "mc_poste_serveur", "Poste serveur", false);
            AjouterColonne(builder, 16, "mc_libelle_serveur", "Intitulé serveur", false);

            // Unbound column that holds the four command buttons.
            builder.OpenComponent<GridColumn>(17);
            builder.AddAttribute(18, "HeaderText", "Options");
            builder.AddAttribute(19, "Width", "150");
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(colonne =>
            {
                colonne.OpenComponent<GridCommandColumns>(0);
                colonne.AddAttribute(1, "ChildContent", (RenderFragment)(commandes =>
                {
                    // Each command button goes in its own region so AjouterCommande can reuse
                    // sequence numbers 0 to 2.
                    AjouterCommande(commandes, 0, Syncfusion.Blazor.Grids.CommandButtonType.Edit, "e-icons e-edit");
                    AjouterCommande(commandes, 1, Syncfusion.Blazor.Grids.CommandButtonType.Delete, "e-icons e-delete");
                    AjouterCommande(commandes, 2, Syncfusion.Blazor.Grids.CommandButtonType.Save, "e-icons e-update");
                    AjouterCommande(commandes, 3, Syncfusion.Blazor.Grids.CommandButtonType.Cancel, "e-icons e-cancel-icon");
                }));
                colonne.CloseComponent();
            }));
            builder.CloseComponent();
        }

        //Colonne de données de la grille
        private void AjouterColonne(RenderTreeBuilder builder, int region, string champ, string entete, bool clePrimaire)
        {
            // Only the key column receives IsPrimaryKey; sequence 3 is skipped for the other
            // columns.
            builder.OpenRegion(region);
            builder.OpenComponent<GridColumn>(0);
            builder.AddAttribute(1, "Field", champ);
            builder.AddAttribute(2, "HeaderText", entete);
            if (clePrimaire)
            {
                builder.AddAttribute(3, "IsPrimaryKey", true);
            }
            builder.AddAttribute(4, "Width", "120");
            builder.CloseComponent();
            builder.CloseRegion();
        }

        //Bouton de commande de la colonne Options
        private void AjouterCommande(RenderTreeBuilder builder, int region, Syncfusion.Blazor.Grids.CommandButtonType type, string icone)
        {
            // The region keeps this helper's inner numbers separate from the surrounding command
            // list.
            builder.OpenRegion(region);
            builder.OpenComponent<GridCommandColumn>(0);
            builder.AddAttribute(1, "Type", type);
            builder.AddAttribute(2, "ButtonOption", new CommandButtonOptions() { IconCss = icone, CssClass = "e-flat" });
            builder.CloseComponent();
            builder.CloseRegion();
        }
        #endregion

        //Adaptateur de données de la grille du plan comptable
        public class CustomAdaptor : DataAdaptor
        {
            /// <summary>
            /// Builds the rows from m_dataTable_pc and applies search, filter and sort. It counts
            /// the rows at that point, then pages them. For example, with 55 rows after filtering,
            /// Skip=20 and Take=10, count is 55, the rows returned are 21 to 30, and DataResult
            /// reports 55.
            /// </summary>
            public override object Read(DataManagerRequest dm, string key = null)
            {
                m_dataSource_pc = PerformDataOperation(m_dataTable_pc, dm);
                // The count is taken before paging so the grid receives the full total, not the
                // size of the page.
                int count = m_dataSource_pc.Cast<ExpandoObject>().Count();
                // A Skip of zero skips nothing, and a Take of zero applies no limit, so all
                // remaining rows are returned.
                if (dm.Skip != 0)
                {
                    // The cast to IQueryable<object> succeeds because the underlying
                    // IQueryable<ExpandoObject> is covariant in its element type.
                    m_dataSource_pc = QueryableOperation.PerformSkip<object>((IQueryable<object>)m_dataSource_pc, dm.Skip);
                }
                if (dm.Take != 0)
                {
                    m_dataSource_pc = QueryableOperation.PerformTake<object>((IQueryable<object>)m_dataSource_pc, dm.Take);
                }
                // When the grid does not ask for a count, only the paged rows are returned,
                // without the DataResult wrapper.
                if (!dm.RequiresCounts)
                {
                    return m_dataSource_pc;
                }
                return new DataResult() { Result = m_dataSource_pc, Count = count };
            }
        }

    }
}
