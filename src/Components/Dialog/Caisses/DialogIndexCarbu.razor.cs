/*
 * Shows a MudBlazor dialog that loads the fuel index rows for one cash register (caisse), and
 * optionally one sub-register. It lists them in a Syncfusion batch-edit grid where Ic_index2 is
 * the only editable column, and saves them with Indice_carburant.EnregistrerIndices.
 * OnInitializedAsync starts ChargerPage and RecupIndexes, which fill m_caisse, m_sous_caisse,
 * m_titre and m_liste_Indice_carburant; the hand-written render fragments bind the grid to that
 * list. After the first render, JS key events are registered and row 0's Ic_index2 cell is opened;
 * Enter moves down one row and, on the last row, calls Valider. Navigation, Cancel and Dispose all
 * go through FermerPage, which unsubscribes from navigation, cancels the save token and
 * unregisters the JS key events.
 */
using BraleZo.Siteweb.Services;
using BraleZo.Siteweb.Providers;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;

using MudBlazor;

using Blazored.LocalStorage;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Popups;
using System.Data;
using BraleZo.Siteweb.Classe.Divers;
using Color = MudBlazor.Color;
using BraleZo.Siteweb.Classe.Caisses;

namespace BraleZo.Siteweb.Components.Dialog.Caisses;

/// <summary>
/// Implements IDisposable so that Blazor calls Dispose when the dialog is removed, which runs the
/// same teardown as leaving the page.
/// </summary>
public class DialogIndexCarbu : ComponentBase, IDisposable
{
    // Paramètres passé au composant
    [CascadingParameter]
    private MudDialogInstance MudDialog { get; set; }
    /// <summary>
    /// Register number passed to RecupererCaisseId and RecupererIndicesCaisse.
    /// </summary>
    [Parameter]
    public int m_caisse_num { get; set; }
    /// <summary>
    /// When greater than zero, the sub-register is loaded and its label added to the title; zero or
    /// below means the whole register. The value is also passed unchanged to EnregistrerIndices.
    /// </summary>
    [Parameter]
    public int m_sous_caisse_num { get; set; }

    // Services injectés
    [Inject]
    private CircuitStateService CircuitStateService { get; set; }
    [Inject]
    private IUpdateService UpdateService { get; set; }
    [Inject]
    private IMessageService MessageService { get; set; }
    [Inject]
    private PDFService PDFService { get; set; }
    [Inject]
    private ODSService ODSService { get; set; }
    [Inject]
    private CSVService CSVService { get; set; }
    [Inject]
    private ExcelService ExcelService { get; set; }
    [Inject]
    private IEmailService EmailService { get; set; }
    [Inject]
    private IFileDownloadService FileDownloadService { get; set; }
    [Inject]
    private IJSRuntime JSRuntime { get; set; }
    [Inject]
    private ProtectedSessionStorage ProtectedSessionStore { get; set; }
    [Inject]
    private ISnackbar Snackbar { get; set; }
    [Inject]
    private NavigationManager NavigationManager { get; set; }
    [Inject]
    private IHttpContextAccessor HttpContextAccessor { get; set; }
    [Inject]
    private IDataService DataService { get; set; }
    [Inject]
    private IThemeService ThemeService { get; set; }
    [Inject]
    private AuthService AuthService { get; set; }
    [Inject]
    private UtilisateurService UtilisateurService { get; set; }
    [Inject]
    private ParametresService ParametresService { get; set; }
    [Inject]
    private IUtilService UtilService { get; set; }
    [Inject]
    private IDialogService DialogService { get; set; }
    [Inject]
    private ILocalStorageService LocalStorage { get; set; }
    [Inject]
    private HttpClient HttpClient { get; set; }
    [Inject]
    private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
    [Inject]
    private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
    [Inject]
    private SfDialogService DialogSfService { get; set; }

    // Variables
    private CancellationTokenSource? m_cancellationToken;
    /// <summary>
    /// Default title, shown until RecupIndexes replaces it with one built from the loaded register.
    /// </summary>
    private string m_titre { get; set; } = "Indexes carburants";
    private string m_st_num_Sous_caisse = "";
    private int m_index_ligne_selection = 0;
    private bool m_isloading = false;
    private bool m_selection_en_cours = false;
    /// <summary>
    /// Reference handed to the JS script in InitKeyboardEvents so it can call the JSInvokable
    /// methods; it is disposed in DisableKeyboardEvents.
    /// </summary>
    private DotNetObjectReference<DialogIndexCarbu>? m_dotNetHelper;
    private Sous_caisse? m_sous_caisse { get; set; } = null;
    private Caisse? m_caisse { get; set; } = null;
    /// <summary>
    /// Grid data source and list saved by Valider; it stays null until RecupIndexes returns, so the
    /// first render can show the empty-record template.
    /// </summary>
    public List<Indice_carburant>? m_liste_Indice_carburant { get; set; } = null;
    /// <summary>
    /// Set by the component reference capture in RenduGrille, so it is null before the first
    /// render; grid calls are therefore made only from OnAfterRenderAsync and grid events.
    /// </summary>
    private SfGrid<Indice_carburant> m_grid { get; set; }
    /// <summary>
    /// Wraps m_isloading (note the different case) so that each assignment also re-renders the
    /// component.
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
    // Initialisation / fermeture composant
    protected override async Task OnInitializedAsync()
    {
        try
        {
            await base.OnInitializedAsync();

            // Abonnez-vous à l'événement de changement de route
            NavigationManager.LocationChanged += OnLocationChanged;

            // ChargerPage is async void and is not awaited, so initialization returns while
            // loading continues, and load errors are reported inside ChargerPage rather than by
            // this catch.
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
            if (firstRender)
            {
                // installer un gestionnaire global d'événement sur la touche F1
                await InitKeyboardEvents();

                // ChargerPage runs un-awaited, so this pause gives the list time to reach the grid
                // before row 0 is opened; with no rows, EditCellAsync fails and the error is shown
                // by the catch.
                await Task.Delay(500);
                await m_grid.EditCellAsync(0, "Ic_index2");
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
        }
    }
    /// <summary>
    /// Raised by any navigation while the dialog is open; tears the dialog down through FermerPage.
    /// </summary>
    private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
    {
        // Cette méthode sera appelée lorsque l'utilisateur quitte la page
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
        // Méthode appelée lorsque le composant est sur le point d'être détruit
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
    /// Can run more than once, for example from Cancel and then from Dispose. Removing the handler
    /// is harmless when it is not subscribed, and nulling the token makes later passes skip the
    /// cancel step.
    /// </summary>
    private async void FermerPage()
    {
        try
        {
            // Supprimez l'abonnement à l'événement de changement de route
            NavigationManager.LocationChanged -= OnLocationChanged;

            //annuler les taches en cours
            if (m_cancellationToken != null)
            {
                try
                {
                    if (!m_cancellationToken.IsCancellationRequested)
                    {
                        if (!m_cancellationToken.Token.IsCancellationRequested)
                        {
                            // Both flags are checked so that a token already cancelled, for
                            // example by its CancelAfter timeout, is not cancelled again; a token
                            // disposed elsewhere raises ObjectDisposedException, which is ignored
                            // below.
                            m_cancellationToken.Cancel();
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    // Ignorer cette exception, car nous voulions annuler de toute façon
                }
                // Dispose and then null the token, so the next FermerPage call or the next Valider
                // starts from a clean state.
                m_cancellationToken.Dispose();
                m_cancellationToken = null;
            }
            //réactivation des touches de fonctions Chrome
            await DisableKeyboardEvents();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
        }
    }
    private async void ChargerPage()
    {
        // RecupIndexes also sets and clears the flag; each assignment re-renders through the
        // m_isLoading setter.
        m_isLoading = true;
        try
        {
            await RecupIndexes();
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

    // Evenement composant
    private async void Valider()
    {
        try
        {
            // Commits the cell being edited first, so its value passes through CellSaved into
            // m_liste_Indice_carburant before the list is saved.
            await m_grid.EndEditAsync();

            // Each validation gets a new token that times out after Constantes.m_timeOut_requete
            // seconds. It is kept in the field so FermerPage can cancel the save if the dialog is
            // closed.
            m_cancellationToken = new CancellationTokenSource();
            m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(@Constantes.m_timeOut_requete));

            // Falls back to site 0 when there is no current user or the user has no site.
            int? site_id = 0;
            if (UtilisateurService.utilisateur != null)
                if (UtilisateurService.utilisateur.util_site_id.HasValue)
                    site_id = UtilisateurService.utilisateur.util_site_id;
            bool? res = await Indice_carburant.EnregistrerIndices(m_liste_Indice_carburant, m_caisse, m_sous_caisse_num, site_id.Value,
                DataService, DialogService, UpdateService, m_cancellationToken.Token);
            // The dialog closes with Ok(true) only when the save returns true; false or null
            // leaves it open for corrections.
            if (res == true)
                MudDialog.Close(DialogResult.Ok(true));
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
        }
    }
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

    // Métohdes
    // gérer grid
    private async Task RecupIndexes()
    {
        try
        {
            m_isLoading = true;
            m_caisse = await Caisse.RecupererCaisseId(m_caisse_num, DataService, DialogService);
            if(m_sous_caisse_num > 0)
            {
                m_sous_caisse = await Sous_caisse.RecupererSousCaissesCaisse(m_caisse_num, m_sous_caisse_num, DataService, DialogService);
                // Builds the title, for example "Indexes carburants caisse 12 du " plus Cais_fin
                // as a short date, then " - Sous caisse 3 de " plus the sub-register label; a null
                // sub-register leaves the label part empty.
                m_titre = "Indexes carburants caisse " + m_caisse_num + " du " + m_caisse.Cais_fin.ToShortDateString() + " - Sous caisse " + m_sous_caisse_num + " de " + m_sous_caisse?.Sc_libelle;
            }
            else
                m_titre = "Indexes carburants caisse " + m_caisse_num + " du " + m_caisse.Cais_fin.ToShortDateString();
            // Replacing the list makes the next render rebind the grid's DataSource.
            m_liste_Indice_carburant = await Indice_carburant.RecupererIndicesCaisse(m_caisse_num, m_sous_caisse_num, DataService, DialogService);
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
    /// Only the Ic_index2 column reacts to Enter: the edit is committed, and after a 100 ms pause
    /// the next row is opened. With 4 rows, Enter on row 2 opens row 3, while Enter on row 3 (3 is
    /// not below 4 - 1) calls Valider, which runs un-awaited; finally still re-renders after the
    /// return.
    /// </summary>
    private async Task TraiterColonneToucheEntree(Indice_carburant ecr, int rowIndex, string nom_colonne_actuelle)
    {
        try
        {
            if (nom_colonne_actuelle == "Ic_index2")
            {
                await m_grid.EndEditAsync();

                await Task.Delay(100);

                if (rowIndex < m_grid.TotalItemCount - 1)
                    await m_grid.EditCellAsync(++rowIndex, "Ic_index2");
                else
                {
                    Valider();
                    return;
                }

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
    private async Task AssignerDataElementListe(Indice_carburant data)
    {
        try
        {
            // Matches on Art_id, the grid's primary key; First throws when no row matches, and the
            // error is shown by the catch.
            Indice_carburant ecr = m_liste_Indice_carburant.Where(x => x.Art_id == data.Art_id).First();
            ecr.Ic_index2 = data.Ic_index2;

            // For a controlled fuel (Cuv_controle_vente equal to "O", any case), Litrage must be
            // within 1 of Qte_Ventes. For example, 1000.8 against 1000 passes, but 1002.5 against
            // 1000 shows the message and closes the dialog as cancelled.
            if(ecr.Cuv_controle_vente != null && ecr.Cuv_controle_vente.ToUpper() == "O")
                if (Math.Abs(ecr.Litrage.Value - ecr.Qte_Ventes) > 1)
                {
                    await MessageService.AfficherMessage("Erreur sur carburant controlé : " + ecr.Art_libelle, "Le volume saisi " + ecr.Litrage + " ne correspond pas au total des ventes : " + ecr.Qte_Ventes);
                    MudDialog.Close(DialogResult.Cancel());
                    return;
                }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
        }
    }
    /// <summary>
    /// Its only effect is to re-render, so the grid shows the value copied by
    /// AssignerDataElementListe.
    /// </summary>
    private async Task CalculerTot()
    {
        try
        {
           
        }
        finally
        {
            StateHasChanged();
        }
    }


    // Evenement composant grid
    public async void KeyDownHandler(KeyboardEventArgs args, Indice_carburant ecr, string nom_colonne_actuelle)
    {
        try
        {
            if (m_grid.IsEdit)
                if (args.Key == "Enter")
                {
                    if (string.IsNullOrEmpty(nom_colonne_actuelle))
                        return;

                    int rowIndex = await m_grid.GetRowIndexByPrimaryKey(ecr.Art_id);
                    await TraiterColonneToucheEntree(ecr, rowIndex, nom_colonne_actuelle);
                }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
        }
    }
    /// <summary>
    /// Calls the page's JS function "select" with the edited column name when a cell enters edit
    /// mode.
    /// </summary>
    private async void OnCellEdit(CellEditArgs<Indice_carburant> args)
    {
        // Emitted when the editing has been initiated.
        try
        {
            int rowIndex = await m_grid.GetRowIndexByPrimaryKeyAsync(args.Data.Art_id);
            // se rendre à la première cellule en écriture
            await JSRuntime.InvokeVoidAsync("select", args.ColumnName);
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
        }
    }
    /// <summary>
    /// m_selection_en_cours blocks re-entry: a CellSaved raised while one is still being handled is
    /// dropped, and finally clears the flag even when an error occurs.
    /// </summary>
    private async Task CellSavedHandler(CellSavedArgs<Indice_carburant> args)
    {
        // remplacer la donnée modifiée
        try
        {
            if (m_selection_en_cours)
                return;
            m_selection_en_cours = true;

            int rowIndex = await m_grid.GetRowIndexByPrimaryKeyAsync(args.RowData.Art_id);
            await AssignerDataElementListe(args.Data);
            await CalculerTot();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
        }
        finally
        {
            m_selection_en_cours = false;
        }
    }
    public async void RecordDoubleClickHandler(RecordDoubleClickEventArgs<Sous_caisse> args)
    {
    }
    /// <summary>
    /// Takes the first selected (row, column index) pair, maps the column index to a field name
    /// with GetColumnFieldNames and opens that cell for editing; an empty selection throws into the
    /// catch.
    /// </summary>
    public async Task CellSelectHandler(CellSelectEventArgs<Indice_carburant> args)
    {
        try
        {
            // remplacer la donnée modifiée
            List<(int, int)> rowCellIndexes = await m_grid.GetSelectedRowCellIndexes();
            int CurrentEditRowIndex = rowCellIndexes[0].Item1;
            int CurrentEditCellIndex = rowCellIndexes[0].Item2;
            List<string> colonnes = await m_grid.GetColumnFieldNames();
            await m_grid.EditCell(CurrentEditRowIndex, colonnes[CurrentEditCellIndex]);
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
        }
    }
    /// <summary>
    /// Returns early when the event or its row data is null.
    /// </summary>
    private async void CustomizeCell(QueryCellInfoEventArgs<Indice_carburant> args)
    {
        try
        {
            if (args == null)
                return;

            var data = args.Data;
            if (data == null)
                return;
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
        }
    }
    /// <summary>
    /// Recomputes the grid height through Constantes each time the grid finishes binding data.
    /// </summary>
    private async Task OnDataBound(object args)
    {
        // Calculez la hauteur en fonction de la hauteur de la fenêtre moins une valeur de padding par exemple
        await Constantes.SetInitialGridHeight(JSRuntime);
    }


    // initialisation clavier - gestionnaire des touches clavier
    // https://www.sfeir.dev/front/4-facons-de-gerer-les-touches-fleches-avec-chrome-en-blazor/
    private async Task InitKeyboardEvents()
    {
        // Initialiser le helper .NET pour passer des objets complexes à JS
        m_dotNetHelper = DotNetObjectReference.Create(this);

        // Appeler la fonction JS pour désactiver F1 dans Chrome et enregistrer les événements clavier
        await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "dialog");
    }
    /// <summary>
    /// Unregisters only if InitKeyboardEvents created the helper. The JS side is unregistered
    /// before the reference is disposed, so the script stops calling into the component before the
    /// reference is released.
    /// </summary>
    private async Task DisableKeyboardEvents()
    {
        try
        {
            if (m_dotNetHelper != null)
            {
                await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
                m_dotNetHelper.Dispose(); // Libérer la référence .NET
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
        }
    }
    // Fonction disponible pour JS
    readonly object _lock = new(); // objet utilisé pour le verrouillage
    [JSInvokable]
    public async void OnKeyDown(string key)
    {
    }
    /// <summary>
    /// Guarded by _lock so that arrow-key calls from JS that arrive while one is being handled are
    /// dropped instead of running at the same time.
    /// </summary>
    private bool isSelecting = false; // Indicateur de sélection en cours
    [JSInvokable]
    public async void FlecheHaut_clicked()
    {
        // The check and the set happen under one lock, so two concurrent calls cannot both see
        // false.
        lock (_lock)
        {
            if (isSelecting)
                return; isSelecting = true;
        }

        try
        {
        }
        finally
        {
            // Cleared in finally under the same lock, so the next arrow press is accepted even
            // after an error.
            lock (_lock)
            {
                isSelecting = false;
            }
        }
    }
    [JSInvokable]
    public async void FlecheBas_clicked()
    {
        // Same check-and-set guard as FlecheHaut_clicked, sharing the isSelecting flag, so up and
        // down presses exclude each other.
        lock (_lock)
        {
            if (isSelecting)
                return;
            isSelecting = true;
        }

        try
        {
        }
        finally
        {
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
    [JSInvokable]
    public async void Enter_Press()
    {
    }

    // Rendu du composant
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The tree is built by hand, so each sequence number must stay constant for its call site;
        // Blazor uses these numbers to match elements between renders.
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "TitleClass", "background-theme texte-color-theme");
        builder.AddAttribute(2, "DialogContent", (RenderFragment)RenduContenu);
        builder.AddAttribute(3, "DialogActions", (RenderFragment)RenduActions);
        builder.CloseComponent();
    }
    private void RenduContenu(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudContainer>(0);
        builder.AddAttribute(1, "Fixed", true);
        // Renders the title label, then a separator, then the grid fragment.
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(contenu =>
        {
            contenu.OpenElement(0, "div");
            contenu.AddAttribute(1, "class", "container-bralezo");
            contenu.OpenElement(2, "div");
            contenu.AddAttribute(3, "class", "m-1 row");
            contenu.OpenElement(4, "div");
            contenu.AddAttribute(5, "class", "col");
            contenu.OpenElement(6, "label");
            contenu.AddAttribute(7, "class", "mx-2 text-center");
            contenu.AddContent(8, m_titre);
            contenu.CloseElement();
            contenu.CloseElement();
            contenu.CloseElement();
            contenu.CloseElement();
            contenu.AddMarkupContent(9, "<div class=\"separator\"></div>");
            contenu.OpenElement(10, "div");
            contenu.AddContent(11, (RenderFragment)RenduGrille);
            contenu.CloseElement();
        }));
        builder.CloseComponent();
    }
    private void RenduGrille(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfGrid<Indice_carburant>>(0);
        builder.AddAttribute(1, "ID", "grid");
        // Binds the grid to the current list; when RecupIndexes assigns a new list, the next
        // render rebinds it.
        builder.AddAttribute(2, "DataSource", m_liste_Indice_carburant);
        builder.AddAttribute(3, "AllowSelection", true);
        builder.AddAttribute(4, "GridLines", GridLine.Default);
        builder.AddAttribute(5, "RowHeight", Constantes.m_hauteur_ligne_grid_sel);
        builder.AddAttribute(6, "Height", "100%");
        builder.AddAttribute(7, "Width", "100%");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)RenduParametresGrille);
        // Captures the grid instance into m_grid on each render.
        builder.AddComponentReferenceCapture(9, reference => m_grid = (SfGrid<Indice_carburant>)reference);
        builder.CloseComponent();
    }
    private void RenduParametresGrille(RenderTreeBuilder builder)
    {
        builder.OpenComponent<GridEditSettings>(0);
        builder.AddAttribute(1, "ShowConfirmDialog", false);
        builder.AddAttribute(2, "AllowEditing", true);
        // Batch mode keeps cell edits in the grid until they are committed, for example by
        // EndEditAsync; with ShowConfirmDialog false, commits happen without a prompt.
        builder.AddAttribute(3, "Mode", Syncfusion.Blazor.Grids.EditMode.Batch);
        builder.CloseComponent();

        builder.OpenComponent<GridEvents<Indice_carburant>>(4);
        builder.AddAttribute(5, "DataBound", EventCallback.Factory.Create<object>(this, OnDataBound));
        builder.AddAttribute(6, "QueryCellInfo", EventCallback.Factory.Create<QueryCellInfoEventArgs<Indice_carburant>>(this, CustomizeCell));
        builder.AddAttribute(7, "OnCellEdit", EventCallback.Factory.Create<CellEditArgs<Indice_carburant>>(this, OnCellEdit));
        builder.AddAttribute(8, "CellSaved", EventCallback.Factory.Create<CellSavedArgs<Indice_carburant>>(this, CellSavedHandler));
        builder.AddAttribute(9, "CellSelected", EventCallback.Factory.Create<CellSelectEventArgs<Indice_carburant>>(this, CellSelectHandler));
        builder.CloseComponent();

        builder.OpenComponent<GridSelectionSettings>(10);
        builder.AddAttribute(11, "Mode", Syncfusion.Blazor.Grids.SelectionMode.Row);
        builder.AddAttribute(12, "Type", SelectionType.Single);
        builder.CloseComponent();

        builder.OpenComponent<GridKeySettings>(13);
        // Both moves are set to empty, so these two grid moves get no keys assigned.
        builder.AddAttribute(14, "MoveUpCell", "");
        builder.AddAttribute(15, "MoveDownCell", "");
        builder.CloseComponent();

        builder.OpenComponent<GridTemplates>(16);
        // Shown when the list is null or has no rows.
        builder.AddAttribute(17, "EmptyRecordTemplate", (RenderFragment<EmptyRecordTemplateContext>)(context => vide =>
        {
            vide.AddMarkupContent(0, "<span>Aucun Index n'a été trouvée.</span>");
        }));
        builder.CloseComponent();

        builder.OpenComponent<GridColumns>(18);
        builder.AddAttribute(19, "ChildContent", (RenderFragment)RenduColonnes);
        builder.CloseComponent();
    }
    private void RenduColonnes(RenderTreeBuilder builder)
    {
        builder.OpenComponent<GridColumn>(0);
        // Hidden primary key used by the GetRowIndexByPrimaryKey lookups and by
        // AssignerDataElementListe.
        builder.AddAttribute(1, "Field", "Art_id");
        builder.AddAttribute(2, "HeaderText", "Id");
        builder.AddAttribute(3, "IsPrimaryKey", true);
        builder.AddAttribute(4, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
        builder.AddAttribute(5, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Left);
        builder.AddAttribute(6, "Width", "200");
        builder.AddAttribute(7, "AllowEditing", false);
        builder.AddAttribute(8, "Visible", false);
        builder.CloseComponent();

        builder.OpenComponent<GridColumn>(9);
        builder.AddAttribute(10, "Field", "Art_libelle");
        builder.AddAttribute(11, "HeaderText", "Carburant");
        builder.AddAttribute(12, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
        builder.AddAttribute(13, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Left);
        builder.AddAttribute(14, "Width", "200");
        builder.AddAttribute(15, "AllowEditing", false);
        builder.CloseComponent();

        builder.OpenComponent<GridColumn>(16);
        builder.AddAttribute(17, "Field", "Ic_index2");
        builder.AddAttribute(18, "HeaderText", "Débit");
        builder.AddAttribute(19, "Format", "N2");
        builder.AddAttribute(20, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
        builder.AddAttribute(21, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
        builder.AddAttribute(22, "Width", "100");
        // Custom editor for Ic_index2: its keydown events go to KeyDownHandler for Enter
        // navigation, and its change events write the parsed value straight into the row object.
        builder.AddAttribute(23, "EditTemplate", (RenderFragment<object>)(context => saisie =>
        {
            if (context is Indice_carburant ecr)
            {
                saisie.OpenElement(0, "input");
                saisie.AddAttribute(1, "type", "text");
                saisie.AddAttribute(2, "class", "form-control");
                saisie.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => KeyDownHandler(e, ecr, "Ic_index2")));
                saisie.AddAttribute(4, "value", BindConverter.FormatValue(ecr.Ic_index2, culture: null));
                // With culture null, the binder parses using the current culture, the same culture
                // the value attribute was formatted with.
                saisie.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, valeur => ecr.Ic_index2 = valeur, ecr.Ic_index2, culture: null));
                // Tells Blazor that onchange updates the value attribute, so re-rendering keeps
                // the text the user typed.
                saisie.SetUpdatesAttributeName("value");
                saisie.CloseElement();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<GridColumn>(24);
        builder.AddAttribute(25, "Field", "Remise_en_cuve");
        builder.AddAttribute(26, "HeaderText", "Vérif");
        builder.AddAttribute(27, "Format", "N2");
        builder.AddAttribute(28, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
        builder.AddAttribute(29, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
        builder.AddAttribute(30, "Width", "80");
        builder.AddAttribute(31, "AllowEditing", false);
        builder.CloseComponent();

        builder.OpenComponent<GridColumn>(32);
        builder.AddAttribute(33, "Field", "Litrage");
        builder.AddAttribute(34, "HeaderText", "Litrage");
        builder.AddAttribute(35, "Format", "N2");
        builder.AddAttribute(36, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
        builder.AddAttribute(37, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
        builder.AddAttribute(38, "Width", "100");
        builder.AddAttribute(39, "AllowEditing", false);
        builder.CloseComponent();
    }
    /// <summary>
    /// Annuler runs Cancel, which tears down and cancels the dialog; Valider saves and closes only
    /// on success.
    /// </summary>
    private void RenduActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddAttribute(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(texte => texte.AddContent(0, "Annuler")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(3);
        builder.AddAttribute(4, "Color", Color.Primary);
        builder.AddAttribute(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Valider));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(texte => texte.AddContent(0, "Valider")));
        builder.CloseComponent();
    }
}
