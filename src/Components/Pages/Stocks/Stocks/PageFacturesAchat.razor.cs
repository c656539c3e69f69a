/*
 * Shows the valid purchase documents (Facture_achat) of a date period in a Syncfusion grid, with a
 * search box, row navigation by arrow keys sent from JavaScript, Excel and PDF export, and opening
 * a document in a new browser tab. OnInitializedAsync subscribes to LocationChanged and calls
 * ChargerPage, which reads the "mode" query parameter, sets the default period and loads the list.
 * The grid is bound to m_liste_Facture_achats_affiches, which holds either the whole loaded list
 * or a filtered copy of it. The search, click and arrow handlers share m_index_ligne_selection to
 * follow the selected row of the current view. Navigation away or disposal runs FermerPage, which
 * undoes the subscription and the JavaScript keyboard registration.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.IO.Compression;
using Blazored.LocalStorage;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Classe.Stocks;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;

namespace BraleZo.Siteweb.Components.Pages.Stocks.Stocks;

using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Divers;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Services;
using Stocks;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Navigations;

/// <summary>
/// A user in any one of the listed roles may open the page, which is reached at /factures_achat;
/// the "mode" query string chooses which documents are listed.
/// </summary>
[Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE")]
[Route("/factures_achat")]
public class PageFacturesAchat : ComponentBase, IDisposable
{
    /// <summary>
    /// Filled by the reference capture in BuildRenderTree. DateDebutKeyPressed uses dt_debut and
    /// dt_fin to move focus from the start picker to the end picker.
    /// </summary>
    public Syncfusion.Blazor.Calendars.SfDatePicker<DateTime> dt_debut;
    public Syncfusion.Blazor.Calendars.SfDatePicker<DateTime> dt_fin;

    /// <summary>
    /// Declared as a parameter, but ChargerPage overwrites it with the upper-cased "mode" query
    /// value. It is then passed unchanged to Facture_achat.RecupererDocsValidesPeriode.
    /// </summary>
    [Parameter]
    public string m_type { get; set; }

    /// <summary>
    /// Used for the heading, for the Excel and PDF file names, and as the PDF page header.
    /// ChargerPage replaces it with "Bons de livraison" when the mode is "B".
    /// </summary>
    private string m_titre = "Factures achat";

    /// <summary>
    /// FermerPage cancels and disposes this source only when it is set, then sets it to null so
    /// that a second FermerPage call skips the step.
    /// </summary>
    private CancellationTokenSource m_cancellationToken;

    /// <summary>
    /// The period bounds are bound two ways to the date pickers. ChargerPage sets their defaults,
    /// and each load reads them when it queries the documents.
    /// </summary>
    private DateTime m_Debut = DateTime.Today;
    private DateTime m_Fin = DateTime.Today;

    /// <summary>
    /// Full result of the last load. The search always filters this list, never the displayed one,
    /// so erasing characters widens the results again.
    /// </summary>
    public List<Facture_achat>? m_liste_docs { get; set; }
    /// <summary>
    /// The grid's DataSource. It is either the same list object as m_liste_docs or a new filtered
    /// list built by OnInput_Searchbar.
    /// </summary>
    private List<Facture_achat> m_liste_Facture_achats_affiches = new List<Facture_achat>();

    /// <summary>
    /// Last document chosen by Valider, a double-click or the context menu. Valider keeps the
    /// previous value when nothing is selected.
    /// </summary>
    private Facture_achat? m_selectedFacture_achat = null;

    private SfGrid<Facture_achat> m_grid_ecritures { get; set; }

    private bool m_force_chargement = true;
    public string m_searchString { get; set; } = "";
    /// <summary>
    /// Passed to the grid as its Query parameter in BuildRenderTree.
    /// </summary>
    private Query m_searchQuery { get; set; }
    private SfGrid<Facture_achat> m_grid { get; set; }
    private WhereFilter m_ColumnPredicate = new WhereFilter();
    private List<WhereFilter> Predicate = new List<WhereFilter>();

    /// <summary>
    /// Captured in BuildRenderTree. Focus is sent back here after the first render, after a search
    /// selection and after each arrow move, so typing can continue.
    /// </summary>
    private SfTextBox m_search_textBox { get; set; }
    /// <summary>
    /// Position of the selected row in the grid's current view. The arrow handlers keep it between
    /// 0 and the row count minus one, and clicks and searches reset it.
    /// </summary>
    private int m_index_ligne_selection = 0;
    /// <summary>
    /// When true, Valider shows an error dialog if no document has been selected.
    /// </summary>
    private bool m_forcer_selection = false;

    private bool m_isloading = false;
    /// <summary>
    /// Debounce source for the search. Each keystroke cancels the previous source and creates a new
    /// one, so only the last pending UpdateGridSelectionAsync passes its delays.
    /// </summary>
    private CancellationTokenSource m_searchBar_CancellationTokenSource;
    /// <summary>
    /// Created in InitKeyboardEvents and handed to JavaScript so that script can call the
    /// JSInvokable methods below. DisableKeyboardEvents disposes it.
    /// </summary>
    private DotNetObjectReference<PageFacturesAchat> m_dotNetHelper;

    /// <summary>
    /// Guards FlecheHaut_clicked and FlecheBas_clicked. A press that arrives while another move is
    /// still awaiting the grid returns at once; it is dropped, not queued.
    /// </summary>
    private bool isSelecting = false; // Variable pour gérer le verrou
    /// <summary>
    /// Lock object that makes the test-and-set of isSelecting atomic. The lock is released before
    /// any await, because C# does not allow await inside a lock.
    /// </summary>
    private readonly object _lock = new object();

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
    private Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage.ProtectedSessionStorage ProtectedSessionStore { get; set; }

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
    private MudBlazor.IDialogService DialogService { get; set; }

    [Inject]
    private ILocalStorageService LocalStorage { get; set; }

    [Inject]
    private HttpClient HttpClient { get; set; }

    [Inject]
    private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }

    [Inject]
    private Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider AuthenticationStateProvider { get; set; }

    [Inject]
    private Syncfusion.Blazor.Popups.SfDialogService DialogSfService { get; set; }

    /// <summary>
    /// Indique si la page est en cours de chargement.
    /// </summary>
    private bool m_isLoading
    {
        // Every assignment re-renders the page, so the loading flag is shown or hidden at once.
        // Callers set it from the component's own dispatcher context.
        get => m_isloading;
        set
        {
            m_isloading = value;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Méthode qui s'exécute lors de l'initialisation de la page.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // The LocationChanged subscription makes FermerPage run on any navigation.
            await base.OnInitializedAsync();

            NavigationManager.LocationChanged += OnLocationChanged; // S'abonner à l'événement LocationChanged

            // ChargerPage is async void, so OnInitializedAsync returns before the load ends.
            // Errors during the load are shown by ChargerPage's own catch, not by the catch below.
            ChargerPage();
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", exc.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Méthode qui s'exécute après le rendu de la page.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            // Runs only after the first render, when the grid and search box references have been
            // captured.
            if (firstRender)
            {
                // Calls the JavaScript function adjustGridContainerHeight, then registers the
                // keyboard handlers. The search box gets focus 500 ms later.
                await ResizeGrid();
                await InitKeyboardEvents();

                await Task.Delay(500);

                await m_search_textBox.FocusAsync();
            }
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Méthode qui gère l'événement LocationChanged.
    /// </summary>
    private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
    {
        try
        {
            // Any change of location, including a change of query string, runs the cleanup.
            FermerPage();
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", exc.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Méthode qui libère les ressources utilisées par la page.
    /// </summary>
    public async void Dispose()
    {
        try
        {
            // FermerPage can run twice, once on LocationChanged and once here. Removing a handler
            // that is not subscribed has no effect, and the null check on m_cancellationToken
            // skips that step the second time.
            FermerPage();
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Méthode qui ferme la page.
    /// </summary>
    private async void FermerPage()
    {
        try
        {
            // Without this removal the NavigationManager would keep calling this page after it is
            // gone.
            NavigationManager.LocationChanged -= OnLocationChanged; // Se désabonner de l'événement

            if (m_cancellationToken != null)
            {
                // An ObjectDisposedException from the token source is ignored so that disposal and
                // the rest of the cleanup still run.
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

            // Clears the bound search text.
            m_searchString = "";

            // Stops the JavaScript key forwarding and disposes the .NET reference it uses.
            await DisableKeyboardEvents();
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", exc.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Méthode qui charge la page.
    /// </summary>
    private async void ChargerPage()
    {
        // The loading flag stays set for the whole load. RecupererFacsPeriode clears it in its own
        // finally, and this method's finally clears it again.
        m_isLoading = true;

        try
        {
            Uri navigate_list = new Uri(NavigationManager.Uri);
            // QueryHelpers.ParseQuery turns the query string into a dictionary of StringValues.
            // ToString on a value joins repeated values with commas.
            var query_item_list = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(navigate_list.Query);

            // Try to get the "mode" parameter from the query string
            m_type = query_item_list.TryGetValue("mode", out var value) ? value.ToString() : string.Empty;

            if (m_type != null)
            {
                m_type = m_type.ToUpper();
            }

            if (m_type == "B")
            {
                m_titre = "Bons de livraison";
            }

            m_Fin = DateTime.Today;

            // Default period: from April onward it starts on 1 January of the current year. In
            // January, February or March it starts on 1 January of the previous year. The end is
            // always today.
            if (DateTime.Today.Month > 3)
            {
                // The string is parsed with the current culture. Day and month are both 01, so a
                // dd/MM or MM/dd culture gives the same date.
                m_Debut = Convert.ToDateTime("01/01/" + DateTime.Today.Year.ToString());
            }
            else
            {
                m_Debut = Convert.ToDateTime("01/01/" + (DateTime.Today.Year - 1).ToString());
            }

            // This is the only load at start-up. Its result replaces the grid's data source.
            await RecupererFacsPeriode();

        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
        finally
        {
            m_isLoading = false;
        }
    }

    /// <summary>
    /// Méthode qui redimensionne la grille.
    /// </summary>
    private async Task ResizeGrid()
    {
        // Calls the JavaScript function adjustGridContainerHeight, then re-renders so the grid
        // takes the new container size.
        try
        {
            await JSRuntime.InvokeVoidAsync("adjustGridContainerHeight");

            StateHasChanged();
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Méthode qui récupère les documents.
    /// </summary>
    private async Task RecupererDocs()
    {
        try
        {
            m_isLoading = true;

            // The end bound passed is the day after m_Fin. With m_Fin on the 31st of a month at
            // midnight, the call gets the 1st of the next month at midnight.
            m_liste_docs = await Facture_achat.RecupererDocsValidesPeriode(
                m_type,
                m_Debut,
                m_Fin.AddDays(1),
                DataService,
                DialogService);

            // Shows the full new result even if text is still in the search box; the filter is
            // applied again only on the next keystroke.
            m_liste_Facture_achats_affiches = m_liste_docs;

            // Refresh makes the grid take the new list.
            await m_grid.Refresh();
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
        finally
        {
            // Re-renders before the loading flag is cleared. Unlike RecupererFacsPeriode, this
            // method does not resize the grid.
            StateHasChanged();

            m_isLoading = false;
        }
    }

    /// <summary>
    /// Méthode qui récupère les factures pour une période donnée.
    /// </summary>
    private async Task RecupererFacsPeriode()
    {
        try
        {
            m_isLoading = true;

            // Same query as RecupererDocs. It reads m_Debut and m_Fin, and the end bound is moved
            // one day later for the same reason.
            m_liste_docs = await Facture_achat.RecupererDocsValidesPeriode(
                m_type,
                m_Debut,
                m_Fin.AddDays(1),
                DataService,
                DialogService);

            // Drops any search filter: the grid shows the full reloaded list.
            m_liste_Facture_achats_affiches = m_liste_docs;

            await m_grid.Refresh();
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
        finally
        {
            // The grid container is resized after every reload, whether it succeeded or failed.
            // ResizeGrid also re-renders.
            await ResizeGrid();

            m_isLoading = false;
        }
    }

    /// <summary>
    /// Méthode qui valide la sélection.
    /// </summary>
    private async void Valider()
    {
        try
        {
            // Sélection unique
            var selectedFacture_achatsAsync = await m_grid.GetSelectedRecordsAsync();
            // The grid uses single selection, so there is at most one selected record. Only the
            // first element is used.
            var selectedFacture_achats = selectedFacture_achatsAsync;

            if (selectedFacture_achats != null && selectedFacture_achats.Count > 0)
            {
                m_selectedFacture_achat = selectedFacture_achats[0];
            }

            // When no record is selected, m_selectedFacture_achat keeps any earlier choice. The
            // dialog appears only when nothing was ever chosen and m_forcer_selection is true.
            if (m_selectedFacture_achat == null && m_forcer_selection == true)
            {
                await DialogService.ShowAsync<DialogErreur>("Erreur", new DialogParameters<DialogErreur>
                {
                    { x => x.m_message, "VOUS DEVEZ SELECTIONNER UN PLAN COMPTABLE" }

                }, new DialogOptions()
                {
                    BackdropClick = false,
                    CloseButton = true
                });

                return;
            }
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Méthode qui annule la sélection.
    /// </summary>
    private async void Cancel()
    {
        try
        {
            // Cancelling runs the same cleanup as leaving the page.
            FermerPage();
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Méthode qui sélectionne la première ligne.
    /// </summary>
    private async Task SelectPremiereLigne()
    {
        try
        {
            // With paging turned off in BuildRenderTree, the current view holds every displayed
            // row in its sorted and filtered order.
            var vues = await m_grid.GetCurrentViewRecordsAsync();

            // Vérifier si la liste n'est pas null et contient des éléments
            if (vues != null && vues.Count > 0)
            {
                // Row 0 is selected and the shared index is reset to 0, so the next arrow press
                // starts from the top.
                await m_grid.SelectRowAsync(0);

                m_index_ligne_selection = 0;
            }

        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Méthode qui désactive une facture.
    /// </summary>
    private async void DesactiverFacture_achat(Facture_achat ligne)
    {

    }

    /// <summary>
    /// Méthode qui modifie une facture.
    /// </summary>
    private async void Modifier(bool afficher_colonne_actif = true)
    {
        try
        {
            // Only re-renders the page; the parameter is not read.
            StateHasChanged();

        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Méthode qui affiche toutes les factures.
    /// </summary>
    private async void VoirTout()
    {

    }

    /// <summary>
    /// Méthode qui exporte la liste vers Excel.
    /// </summary>
    private async Task ExportVersExcel()
    {
        try
        {
            // ExportType.AllPages exports every row of the grid, whose data source is the
            // displayed list. When the mode is "B" the file is named "Bons de livraison.xlsx".
            ExcelExportProperties excelExport = new ExcelExportProperties()
            {
                FileName = m_titre + ".xlsx",
                ExportType = ExportType.AllPages,
                ExcelDetailRowMode = ExcelDetailRowMode.Collapse
            };

            await m_grid.ExportToExcelAsync(excelExport);
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Méthode qui exporte la liste vers PDF.
    /// </summary>
    private async Task ExportVersPDF()
    {
        try
        {
            // Header content: the page title at X = 60 in black, size 14. It is placed inside a
            // 30-unit header band at the top of each page.
            var pdfHeaderFooterContent = new List<PdfHeaderFooterContent>()
                {
                    new PdfHeaderFooterContent
                    {
                        Type= ContentType.Text,
                        Value = m_titre,
                        Position = new PdfPosition { X = 60, Y = 0 },
                        Style = new PdfContentStyle { TextBrushColor = "#000000", FontSize= 14 }
                    }

                };

            // Landscape pages, with the file named after m_titre. IsRepeatHeader repeats the
            // grid's column header row on every PDF page.
            PdfExportProperties exportProperties = new PdfExportProperties
            {
                PageOrientation = PageOrientation.Landscape,
                FileName = m_titre + ".pdf",
                Header = new PdfHeader
                {
                    FromTop = 0,
                    Height = 30,
                    Contents = pdfHeaderFooterContent
                },
                IsRepeatHeader = true,
                AllowHorizontalOverflow = true,
            };
            await m_grid.ExportToPdfAsync(exportProperties);
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Méthode qui gère l'événement KeyPressed.
    /// </summary>
    public async void DateDebutKeyPressed(KeyboardEventArgs args)
    {
        try
        {
            // Enter in the start date moves focus to the end date without loading anything.
            if (args.Key == "Enter")
            {
                await dt_debut.FocusOutAsync();

                await dt_fin.FocusAsync();
            }
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Méthode qui gère l'événement KeyPressed.
    /// </summary>
    public async void DateFinKeyPressed(KeyboardEventArgs args)
    {
        try
        {
            if (args.Key == "Enter")
            {
                // Focus leaves the picker before the reload. The reload reads m_Fin, which the
                // picker updates through its ValueChanged binding.
                await dt_fin.FocusOutAsync();

                await RecupererFacsPeriode();
            }
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Méthode qui gère l'événement ValueChanged.
    /// </summary>
    private async Task DateValueChangeHandler(Syncfusion.Blazor.Calendars.ChangedEventArgs<DateTime> args)
    {

    }

    /// <summary>
    /// Méthode qui gère l'événement Focus.
    /// </summary>
    private async void DateTimeFocusHandler(Syncfusion.Blazor.Calendars.FocusEventArgs args, string id)
    {
        try
        {
            // The id is "date_deb" or "date_fin", as set in BuildRenderTree. It is passed to the
            // JavaScript function selectElement when a picker gets focus.
            await JSRuntime.InvokeVoidAsync("selectElement", id);
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Méthode qui gère l'événement ContextMenuClick.
    /// </summary>
    public async void OnContextMenuClick(ContextMenuClickEventArgs<Facture_achat> args)
    {
        try
        {
            // "visu" is the Id of the only context menu item defined in BuildRenderTree.
            if (args.Item.Id == "visu")
            {
                Facture_achat selectedRecord = args.RowInfo.RowData;

                // A click outside a data row gives no row data, and nothing happens.
                if (selectedRecord == null)
                {
                    return;
                }

                m_selectedFacture_achat = selectedRecord;

                // Ouvrir dans un nouvel onglet
                var url = $"/saisie_achat?id={m_selectedFacture_achat.Fa_id}&type={m_selectedFacture_achat.Fa_doc}";
                // The JavaScript function OuvrirOnglet gets the url. With Fa_id 42 the url is
                // /saisie_achat?id=42&type= followed by the Fa_doc value. This page stays open.
                await JSRuntime.InvokeVoidAsync("OuvrirOnglet", url);
            }
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Méthode qui gère l'événement OnInput_Searchbar.
    /// </summary>
    private async void OnInput_Searchbar(InputEventArgs args)
    {
        try
        {
            // Cancelling the previous source aborts any UpdateGridSelectionAsync still in its
            // delay. Only the last keystroke of a fast series selects a row.
            m_searchBar_CancellationTokenSource?.Cancel();
            m_searchBar_CancellationTokenSource = new CancellationTokenSource();

            // The search ignores case for the supplier name, the accounting number and the
            // reference. The id and date are compared as their raw ToString forms with
            // case-sensitive Contains.
            string? searchValue = args.Value?.ToString().ToLower();

            // Empty or whitespace-only input puts back the full list object, not a copy.
            if (!string.IsNullOrWhiteSpace(searchValue))
            {
                // The filter runs over m_liste_docs, so each keystroke filters the full list
                // again. The date is matched through ToString, not through the grid's dd/MM/yyyy
                // column format.
                m_liste_Facture_achats_affiches = m_liste_docs
                    .Where(x =>
                    x.Lib_fourn.ToLower().Contains(searchValue) ||
                    x.Fa_enregistrement.ToString().ToLower().Contains(searchValue) ||
                    x.Fa_id.ToString().Contains(searchValue) ||
                    x.Fa_date_facture.ToString().Contains(searchValue) ||
                    x.Fa_ref_fac.ToString().ToLower().Contains(searchValue))
                    .ToList();
            }
            else
            {
                m_liste_Facture_achats_affiches = m_liste_docs;
            }

            // Started without awaiting, so the handler returns at once. The EventCallback then
            // re-renders the grid with the new data source before the delayed selection runs. UI
            // work inside goes through InvokeAsync because this runs on a thread-pool thread.
            _ = Task.Run(async () =>
            {
                await UpdateGridSelectionAsync();
            });
        }
        catch (TaskCanceledException)
        {

        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Méthode qui lance le focus sur le premier élément de la grille des résultats de recherches
    /// </summary>
    private async Task UpdateGridSelectionAsync()
    {
        try
        {
            // Attendre une courte période pour détecter si l'utilisateur continue à taper
            await Task.Delay(500, m_searchBar_CancellationTokenSource.Token);

            // Returns the rows the grid shows after the re-render that followed the filter.
            var vues = await m_grid?.GetCurrentViewRecordsAsync();

            // Vérifier si la liste n'est pas null et contient des éléments
            if (vues != null && vues.Count > 0)
            {
                // S'assurer que les mises à jour de l'UI se font sur le thread principal
                await InvokeAsync(async () =>
                {
                    await SelectPremiereLigne();
                });
            }

            // The second delay reads the field again, so a keystroke that arrives after the row
            // selection also stops the refocus.
            await Task.Delay(100, m_searchBar_CancellationTokenSource.Token);

            await InvokeAsync(async () =>
            {
                // Focus goes back to the search box after the first row is selected, so the user
                // can keep typing.
                await m_search_textBox.FocusAsync();
            });
        }
        catch (TaskCanceledException)
        {

        }
    }

    /// <summary>
    /// Méthode qui gère l'événement RecordClickHandler.
    /// </summary>
    public async void RecordClickHandler(Syncfusion.Blazor.Grids.RecordClickEventArgs<Facture_achat> args)
    {
        try
        {
            // The index is taken from the current view so that later arrow-key moves start from
            // the clicked row.
            var vues = await m_grid.GetCurrentViewRecordsAsync();
            // IndexOf gives -1 when the clicked row is not in the view. A Down press then moves to
            // row 0 (-1 < count - 1, then ++), and an Up press does nothing.
            m_index_ligne_selection = vues.IndexOf(args.RowData);
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Méthode qui gère l'événement RecordDoubleClickHandler.
    /// </summary>
    public async void RecordDoubleClickHandler(RecordDoubleClickEventArgs<Facture_achat> args)
    {
        try
        {
            // Opens the same /saisie_achat url as the "visu" context menu item, in a new tab, for
            // the row that was double-clicked.
            m_selectedFacture_achat = args.RecordClickEventArgs.RowData;

            // Ouvrir dans un nouvel onglet
            var url = $"/saisie_achat?id={m_selectedFacture_achat.Fa_id}&type={m_selectedFacture_achat.Fa_doc}";
            await JSRuntime.InvokeVoidAsync("OuvrirOnglet", url);
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Méthode qui gère l'événement CellSelected.
    /// </summary>
    public async Task CellSelectHandler(CellSelectEventArgs<Facture_achat> args)
    {

    }

    private async Task InitKeyboardEvents()
    {
        // The reference lets the script call the JSInvokable methods on this instance. The second
        // argument passed to registerKeyEvents is the string "dialog".
        m_dotNetHelper = DotNetObjectReference.Create(this);
        await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "dialog");
    }

    private async Task DisableKeyboardEvents()
    {
        try
        {
            // Skipped when InitKeyboardEvents never ran. After Dispose, calls from JavaScript
            // through this reference no longer reach the page.
            if (m_dotNetHelper != null)
            {
                await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
                m_dotNetHelper.Dispose();
            }
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
    }

    [JSInvokable("OnKeyDown")]
    public async void OnKeyDown(string key)
    {

    }

    [JSInvokable("FlecheHaut_clicked")]
    public async void FlecheHaut_clicked()
    {
        // Only one arrow move runs at a time. The flag is set under the lock and cleared in the
        // finally block, even when an exception is thrown.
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
            var vues = await m_grid.GetCurrentViewRecordsAsync();
            // Moves up one row only when the view has rows and the index is above 0. At index 3 it
            // selects row 2; at index 0 nothing changes.
            if (vues != null && vues.Count > 0 && m_index_ligne_selection > 0)
            {
                m_index_ligne_selection--;

                await m_grid.SelectRowAsync(m_index_ligne_selection);
                // Selecting a row can take focus away from the search box, so focus is put back
                // there.
                await m_search_textBox.FocusAsync();
            }
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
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
        // Same guard as FlecheHaut_clicked. Both directions share the flag, so an Up and a Down
        // press cannot overlap either.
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
            var vues = await m_grid.GetCurrentViewRecordsAsync();
            // Moves down only while the index is below the last row. With 5 rows, index 4 stays at
            // 4, and index 2 goes to 3.
            if (vues != null && vues.Count > 0 && m_index_ligne_selection < vues.Count - 1)
            {
                m_index_ligne_selection++;

                await m_grid.SelectRowAsync(m_index_ligne_selection);
                await m_search_textBox.FocusAsync();
            }
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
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
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
    }

    [JSInvokable("FlecheDroite_clicked")]
    public async void FlecheDroite_clicked()
    {
        try
        {
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
    }

    [JSInvokable("Enter_Press")]
    public async void Enter_Press()
    {
        try
        {
            // Valider is async void and is not awaited here. Its errors are shown by its own
            // catch, and this method returns before it ends.
            Valider();
        }
        catch (Exception exc)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", exc.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Construit le rendu de la page.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The browser tab title is the fixed text "Factures achats", whatever the mode.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Factures achats")));
        builder.CloseComponent();

        // Sequence numbers are fixed constants for each position in the tree, which lets Blazor
        // match elements between renders. A new element needs a number of its own.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", Constantes.m_padding_normal);
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "id", "rowElement");

        // Menu des éditions
        builder.OpenComponent<MudMenu>(8);
        builder.AddComponentParameter(9, "ActivationEvent", MudBlazor.MouseEvent.MouseOver);
        builder.AddComponentParameter(10, "AnchorOrigin", MudBlazor.Origin.BottomCenter);
        builder.AddComponentParameter(11, "TransformOrigin", MudBlazor.Origin.TopCenter);
        builder.AddComponentParameter(12, "Dense", true);
        builder.AddAttribute(13, "ActivatorContent", (RenderFragment)(activator =>
        {
            activator.OpenComponent<MudChip<string>>(14);
            activator.AddComponentParameter(15, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>");
            activator.AddComponentParameter(16, "Color", (MudBlazor.Color?)MudBlazor.Color.Primary);
            activator.AddComponentParameter(17, "Class", "background-theme texte-color-theme");
            activator.AddAttribute(18, "ChildContent", (RenderFragment)(chip => chip.AddContent(19, "Editions")));
            activator.CloseComponent();
        }));
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<MudMenuItem>(21);
            menu.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportVersExcel));
            menu.AddAttribute(23, "ChildContent", (RenderFragment)(item => item.AddContent(24, "Exporter vers Excel")));
            menu.CloseComponent();

            menu.OpenComponent<MudMenuItem>(26);
            menu.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportVersPDF));
            menu.AddAttribute(28, "ChildContent", (RenderFragment)(item => item.AddContent(29, "Exporter vers Pdf")));
            menu.CloseComponent();
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(30, "<div class=\"separator\"></div>");

        // Titre
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "container-bralezo");
        // The heading shows m_titre, so it follows the mode chosen in ChargerPage.
        builder.OpenComponent<MudGrid>(33);
        builder.AddComponentParameter(34, "Spacing", 0);
        builder.AddComponentParameter(35, "Class", "text-center");
        builder.AddAttribute(36, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(37);
            grid.AddComponentParameter(38, "sm", 12);
            grid.AddAttribute(39, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenElement(40, "p");
                item.AddAttribute(41, "class", "fw-bold");
                item.AddContent(42, m_titre);
                item.CloseElement();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(43, "<div class=\"separator\"></div>");

        // Période
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "container-bralezo");
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "row");
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "col text-left");
        builder.AddMarkupContent(50, "<label>Période du</label>");

        // Start-date picker with a dd/MM/yyyy mask. Value, ValueChanged and ValueExpression
        // together form the two-way binding to m_Debut.
        builder.OpenComponent<Syncfusion.Blazor.Calendars.SfDatePicker<DateTime>>(51);
        builder.AddComponentParameter(52, "ID", "date_deb");
        builder.AddComponentParameter(53, "Placeholder", "Date de début");
        builder.AddComponentParameter(54, "Width", "160px");
        builder.AddComponentParameter(55, "Format", "dd/MM/yyyy");
        builder.AddComponentParameter(56, "EnableMask", true);
        // Enter in this picker is handled by DateDebutKeyPressed.
        builder.AddComponentParameter(57, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => DateDebutKeyPressed(e)));
        builder.AddComponentParameter(58, "Value", m_Debut);
        builder.AddComponentParameter(59, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, value => m_Debut = value));
        builder.AddComponentParameter(60, "ValueExpression", (System.Linq.Expressions.Expression<Func<DateTime>>)(() => m_Debut));
        builder.AddAttribute(61, "ChildContent", (RenderFragment)(picker =>
        {
            picker.OpenComponent<Syncfusion.Blazor.Calendars.DatePickerMaskPlaceholder>(62);
            picker.AddComponentParameter(63, "Day", "day");
            picker.AddComponentParameter(64, "Month", "month");
            picker.AddComponentParameter(65, "Year", "year");
            picker.CloseComponent();

            picker.OpenComponent<Syncfusion.Blazor.Calendars.DatePickerEvents<DateTime>>(67);
            // On focus, the picker's id is passed to DateTimeFocusHandler.
            picker.AddComponentParameter(68, "Focus", EventCallback.Factory.Create<Syncfusion.Blazor.Calendars.FocusEventArgs>(this, args => DateTimeFocusHandler(args, "date_deb")));
            picker.CloseComponent();
        }));
        // Stores the picker instance in dt_debut for the focus moves done by the key handlers.
        builder.AddComponentReferenceCapture(69, value => dt_debut = (Syncfusion.Blazor.Calendars.SfDatePicker<DateTime>)value);
        builder.CloseComponent();

        builder.AddMarkupContent(71, "<label class=\"mx-2\">au</label>");

        // End-date picker bound to m_Fin. Enter here reloads through DateFinKeyPressed.
        builder.OpenComponent<Syncfusion.Blazor.Calendars.SfDatePicker<DateTime>>(72);
        builder.AddComponentParameter(73, "ID", "date_fin");
        builder.AddComponentParameter(74, "Placeholder", "Date de fin");
        builder.AddComponentParameter(75, "Width", "160px");
        builder.AddComponentParameter(76, "Format", "dd/MM/yyyy");
        builder.AddComponentParameter(77, "EnableMask", true);
        builder.AddComponentParameter(78, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => DateFinKeyPressed(e)));
        builder.AddComponentParameter(79, "Value", m_Fin);
        builder.AddComponentParameter(80, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, value => m_Fin = value));
        builder.AddComponentParameter(81, "ValueExpression", (System.Linq.Expressions.Expression<Func<DateTime>>)(() => m_Fin));
        builder.AddAttribute(82, "ChildContent", (RenderFragment)(picker =>
        {
            picker.OpenComponent<Syncfusion.Blazor.Calendars.DatePickerMaskPlaceholder>(83);
            picker.AddComponentParameter(84, "Day", "jour");
            picker.AddComponentParameter(85, "Month", "mois");
            picker.AddComponentParameter(86, "Year", "année");
            picker.CloseComponent();

            picker.OpenComponent<Syncfusion.Blazor.Calendars.DatePickerEvents<DateTime>>(88);
            picker.AddComponentParameter(89, "Focus", EventCallback.Factory.Create<Syncfusion.Blazor.Calendars.FocusEventArgs>(this, args => DateTimeFocusHandler(args, "date_fin")));
            picker.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(90, value => dt_fin = (Syncfusion.Blazor.Calendars.SfDatePicker<DateTime>)value);
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(92);
        builder.AddComponentParameter(93, "Class", "btn-theme");
        // The OK button reloads the period through RecupererFacsPeriode, with the bounds currently
        // in m_Debut and m_Fin.
        builder.AddComponentParameter(94, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RecupererFacsPeriode));
        builder.AddAttribute(95, "ChildContent", (RenderFragment)(button =>
        {
            button.OpenComponent<MudIcon>(96);
            button.AddComponentParameter(97, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 9h-4V3H9v6H5l7 7 7-7zm-8 2V5h2v6h1.17L12 13.17 9.83 11H11zm-6 7h14v2H5z\"/>");
            button.CloseComponent();
            button.AddMarkupContent(98, "OK");
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(99, "<div class=\"separator\"></div>");

        // Barre de recherche
        builder.OpenComponent<SfTextBox>(100);
        builder.AddComponentParameter(101, "Placeholder", "Rechercher ...");
        builder.AddComponentParameter(102, "Width", "400px");
        builder.AddComponentParameter(103, "Input", EventCallback.Factory.Create<InputEventArgs>(this, OnInput_Searchbar));
        builder.AddComponentParameter(104, "Value", m_searchString);
        builder.AddComponentParameter(105, "ValueChanged", EventCallback.Factory.Create<string>(this, value => m_searchString = value));
        builder.AddComponentParameter(106, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => m_searchString));
        builder.AddComponentReferenceCapture(107, value => m_search_textBox = (SfTextBox)value);
        builder.CloseComponent();

        builder.CloseElement();

        // Grille des factures
        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "id", "gridContainer");
        builder.AddAttribute(111, "style", "display: flex; flex-direction: column;");

        // The grid is bound to the displayed list. Paging is off, so the view-record calls used
        // for keyboard navigation see every displayed row.
        builder.OpenComponent<SfGrid<Facture_achat>>(112);
        builder.AddComponentParameter(113, "ID", "grid");
        builder.AddComponentParameter(114, "DataSource", m_liste_Facture_achats_affiches);
        builder.AddComponentParameter(115, "Width", "100%");
        builder.AddComponentParameter(116, "Height", "100%");
        builder.AddComponentParameter(117, "AllowSorting", true);
        builder.AddComponentParameter(118, "FrozenRows", 0);
        builder.AddComponentParameter(119, "GridLines", GridLine.Default);
        builder.AddComponentParameter(120, "RowHeight", Constantes.m_hauteur_ligne_grid_sel);
        builder.AddComponentParameter(121, "AllowResizing", true);
        builder.AddComponentParameter(122, "AllowExcelExport", true);
        builder.AddComponentParameter(123, "AllowPaging", false);
        builder.AddComponentParameter(124, "AllowPdfExport", true);
        builder.AddComponentParameter(125, "Query", m_searchQuery);
        builder.AddComponentParameter(126, "AllowFiltering", true);
        // A single context menu item with Id "visu", shown on the grid content area and handled by
        // OnContextMenuClick.
        builder.AddComponentParameter(127, "ContextMenuItems", new List<ContextMenuItemModel>
        {
            new ContextMenuItemModel { Text = "Visualiser la facture", Target = ".e-content", Id = "visu" }
        });
        builder.AddAttribute(128, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<GridFilterSettings>(129);
            // Column filters use the Excel-style filter menus. They apply on top of the search
            // filter.
            grid.AddComponentParameter(130, "Type", Syncfusion.Blazor.Grids.FilterType.Excel);
            grid.CloseComponent();

            // Connects a click, a double-click and the context menu to the handlers above. The
            // click handler keeps m_index_ligne_selection in step.
            grid.OpenComponent<GridEvents<Facture_achat>>(132);
            grid.AddComponentParameter(133, "OnRecordClick", EventCallback.Factory.Create<RecordClickEventArgs<Facture_achat>>(this, RecordClickHandler));
            grid.AddComponentParameter(134, "ContextMenuItemClicked", EventCallback.Factory.Create<ContextMenuClickEventArgs<Facture_achat>>(this, OnContextMenuClick));
            grid.AddComponentParameter(135, "OnRecordDoubleClick", EventCallback.Factory.Create<RecordDoubleClickEventArgs<Facture_achat>>(this, RecordDoubleClickHandler));
            grid.AddComponentParameter(136, "CellSelected", EventCallback.Factory.Create<CellSelectEventArgs<Facture_achat>>(this, CellSelectHandler));
            grid.CloseComponent();

            // The grid is read-only: editing, adding and deleting are all turned off.
            grid.OpenComponent<GridEditSettings>(138);
            grid.AddComponentParameter(139, "AllowEditing", false);
            grid.AddComponentParameter(140, "AllowAdding", false);
            grid.AddComponentParameter(141, "AllowDeleting", false);
            grid.AddComponentParameter(142, "ShowConfirmDialog", false);
            grid.CloseComponent();

            grid.OpenComponent<GridSelectionSettings>(144);
            // Both rows and cells can be selected, one at a time. Valider therefore reads at most
            // one record.
            grid.AddComponentParameter(145, "Mode", Syncfusion.Blazor.Grids.SelectionMode.Both);
            grid.AddComponentParameter(146, "Type", Syncfusion.Blazor.Grids.SelectionType.Single);
            grid.CloseComponent();

            grid.OpenComponent<GridKeySettings>(148);
            // The grid's own up and down cell keys are set to empty strings, so row moves go
            // through FlecheHaut_clicked and FlecheBas_clicked and the shared index.
            grid.AddComponentParameter(149, "MoveUpCell", "");
            grid.AddComponentParameter(150, "MoveDownCell", "");
            grid.CloseComponent();

            grid.OpenComponent<GridTemplates>(152);
            // Shown in place of rows when the displayed list is empty, for example after a search
            // that matches nothing.
            grid.AddAttribute(153, "EmptyRecordTemplate", (RenderFragment<EmptyRecordTemplateContext>)(context => empty =>
                empty.AddMarkupContent(154, "<span>Aucune Facture_achat n'a été trouvée.</span>")));
            grid.CloseComponent();

            grid.OpenComponent<GridColumns>(156);
            grid.AddAttribute(157, "ChildContent", (RenderFragment)(columns =>
            {
                columns.OpenComponent<GridColumn>(158);
                columns.AddComponentParameter(159, "Field", "Lib_fourn");
                columns.AddComponentParameter(160, "HeaderText", "Fournisseur");
                columns.AddComponentParameter(161, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                columns.AddComponentParameter(162, "Visible", true);
                // This column is the grid's primary key.
                columns.AddComponentParameter(163, "IsPrimaryKey", true);
                columns.AddComponentParameter(164, "Width", "220");
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(166);
                // The two date columns are shown as dd/MM/yyyy.
                columns.AddComponentParameter(167, "Field", "Fa_date_facture");
                columns.AddComponentParameter(168, "HeaderText", "Date doc");
                columns.AddComponentParameter(169, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                columns.AddComponentParameter(170, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                columns.AddComponentParameter(171, "Width", "140");
                columns.AddComponentParameter(172, "Visible", true);
                columns.AddComponentParameter(173, "Format", "dd/MM/yyyy");
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(175);
                columns.AddComponentParameter(176, "Field", "Fa_date_saisie");
                columns.AddComponentParameter(177, "HeaderText", "Date saisie");
                columns.AddComponentParameter(178, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                columns.AddComponentParameter(179, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                columns.AddComponentParameter(180, "Width", "140");
                columns.AddComponentParameter(181, "Visible", true);
                columns.AddComponentParameter(182, "Format", "dd/MM/yyyy");
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(184);
                columns.AddComponentParameter(185, "Field", "Fa_ref_fac");
                columns.AddComponentParameter(186, "HeaderText", "Réf");
                columns.AddComponentParameter(187, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                columns.AddComponentParameter(188, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                columns.AddComponentParameter(189, "Width", "60");
                columns.AddComponentParameter(190, "Visible", true);
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(192);
                columns.AddComponentParameter(193, "Field", "Fa_enregistrement");
                columns.AddComponentParameter(194, "HeaderText", "N° Comptable");
                columns.AddComponentParameter(195, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                columns.AddComponentParameter(196, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                columns.AddComponentParameter(197, "Width", "120");
                columns.AddComponentParameter(198, "Visible", true);
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(200);
                columns.AddComponentParameter(201, "Field", "Fa_doc");
                columns.AddComponentParameter(202, "HeaderText", "Type");
                columns.AddComponentParameter(203, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                columns.AddComponentParameter(204, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                columns.AddComponentParameter(205, "Width", "40");
                columns.AddComponentParameter(206, "Visible", true);
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(208);
                columns.AddComponentParameter(209, "Field", "Fa_total_ht");
                columns.AddComponentParameter(210, "HeaderText", "HT");
                columns.AddComponentParameter(211, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                columns.AddComponentParameter(212, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                columns.AddComponentParameter(213, "Width", "90");
                columns.AddComponentParameter(214, "Visible", true);
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(216);
                columns.AddComponentParameter(217, "Field", "Fa_total_tva");
                columns.AddComponentParameter(218, "HeaderText", "TVA");
                columns.AddComponentParameter(219, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                columns.AddComponentParameter(220, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                columns.AddComponentParameter(221, "Width", "90");
                columns.AddComponentParameter(222, "Visible", true);
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(224);
                columns.AddComponentParameter(225, "Field", "Util_login");
                columns.AddComponentParameter(226, "HeaderText", "Util");
                columns.AddComponentParameter(227, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                columns.AddComponentParameter(228, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                columns.AddComponentParameter(229, "Width", "90");
                columns.AddComponentParameter(230, "Visible", true);
                columns.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        // Stores the grid in m_grid, which the loading, selection, navigation and export methods
        // all use.
        builder.AddComponentReferenceCapture(231, value => m_grid = (SfGrid<Facture_achat>)value);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }
}
