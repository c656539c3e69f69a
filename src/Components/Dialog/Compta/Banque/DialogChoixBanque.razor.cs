/*
 * A Blazor dialog that lets the user pick a company bank from a Syncfusion grid and closes with
 * the chosen BanqueSociete as its MudBlazor dialog result. After the first render it loads the
 * banks through BanqueSociete.RecupererListeBanques under a timed cancellation token. It
 * preselects either the bank kept in protected session storage or the first bank in the list, and
 * it validates at once when exactly one bank exists. A row click records the row index, the
 * arrow-key callbacks from JavaScript move the grid selection from that index, and a double-click
 * or Enter validates. Navigation away or disposal cancels the pending request and unregisters the
 * keyboard listeners.
 */
using BraleZo.Siteweb.Services;
using BraleZo.Siteweb.Classe;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Providers;
using Blazored.LocalStorage;
using BraleZo.Siteweb.Components.Dialog.Divers;
using MudBlazor;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Popups;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using System.Net.Http;
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop.Infrastructure;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;

namespace BraleZo.Siteweb.Components.Dialog.Compta.Banque
{
    public partial class DialogChoixBanque : ComponentBase, IDisposable
    {
        #region services
        [Inject] ProtectedSessionStorage? ProtectedSessionStore { get; set; }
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
        [Inject] private IDialogService DialogService { get; set; } = default!;
        [Inject] private ILocalStorageService LocalStorage { get; set; } = default!;
        [Inject] private HttpClient HttpClient { get; set; } = default!;
        [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; } = default!;
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;
        [Inject] private SfDialogService DialogSfService { get; set; } = default!;
        #endregion services

        #region Initialisation
        [CascadingParameter] private MudDialogInstance MudDialog { get; set; } = default!;
        private MudTable<BanqueSociete>? mudTable;  // Référence au composant MudTable
        private IEnumerable<BanqueSociete>? m_banque = null;
        private string? m_Erreur = null;
        /// <summary>
        /// Token source for the bank request; RecupBanque replaces it on each call, and FermerPage
        /// cancels, disposes and clears it.
        /// </summary>
        private CancellationTokenSource? m_cancellationToken = null;
        /// <summary>
        /// Fallback result for Valider when the grid has no selected row; it is set by
        /// preselection, by the session-stored value or by a double-click.
        /// </summary>
        private BanqueSociete? m_selectedBanque = null;

        /// <summary>
        /// Index within the grid's current view of the row last clicked or moved to with the
        /// arrows; it starts at 0, so the first arrow press moves relative to the top row.
        /// </summary>
        private int m_index_ligne_selection; // Ajout pour garder la ligne sélectionnée
        private SfGrid<BanqueSociete>? m_grid; // Grid Syncfusion
        private bool m_isloading = false;
        private DotNetObjectReference<DialogChoixBanque>? m_dotNetHelper;
        private bool isSelecting = false;
        private readonly object _lock = new object();
        private int selectedRowNumber = -1;
        private List<string> clickedEvents = [];

        /// <summary>
        /// Every assignment through this property triggers StateHasChanged, so the loading
        /// indicator re-renders at once; writing m_isloading directly skips that re-render.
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

        /// <summary>
        /// Subscribing here lets navigation away tear the dialog down through FermerPage, which
        /// removes the handler again.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                NavigationManager.LocationChanged += OnLocationChanged;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), false, true, false);
            }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                // The load and the JavaScript key registration must happen once per instance, so
                // every render after the first returns immediately.
                if (!firstRender)
                {
                    return;
                }
                // The load runs without being awaited once the dialog has rendered: a single bank
                // validates and closes the dialog, which must not happen before it is shown.
                ChargerPage();
                // Registers a DotNetObjectReference under the "dialog" tag so the script can call
                // back the JSInvokable methods below.
                await InitKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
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
        /// Dispose and OnLocationChanged both lead to FermerPage, so it may run twice; clearing the
        /// token source lets the second run skip the cancel block.
        /// </summary>
        public async void Dispose()
        {
            try
            {
                FermerPage();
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
                NavigationManager.LocationChanged -= OnLocationChanged;
                // Cancels a request that is still in flight before disposing its source, so
                // RecupBanque's awaited call can stop early rather than finish on a closed dialog.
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
                    }
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }
                await DisableKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// With a bank stored in the session, the list loads without a default and the stored bank
        /// becomes the selection; otherwise the first bank is preselected. With exactly one bank,
        /// RecupBanque has already validated and closed the dialog before the assignment below
        /// runs.
        /// </summary>
        private async void ChargerPage()
        {
            m_isLoading = true;
            try
            {
                // Récupérer la dernière saisie stockée pour les sociétés
                var resultBanqueSociete = await ProtectedSessionStore.GetAsync<BanqueSociete>("BanqueSociete");
                // Success is false when the session holds no value under "BanqueSociete", such as
                // on the first opening in a session.
                if (resultBanqueSociete.Success)
                {
                    // on récupère les banques
                    await RecupBanque(false);
                    m_selectedBanque = resultBanqueSociete.Value;
                }
                else
                {
                    await RecupBanque(true);
                }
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
        /// A row selected in the grid takes priority and is the only value written back to the
        /// session; if no row is selected, the bank already in m_selectedBanque is returned
        /// unchanged. If both are missing, an error dialog appears and this dialog stays open.
        /// </summary>
        private async Task Valider()
        {
            try
            {
                // Relies on the grid reference having been captured by rendering before any
                // validation path runs.
                List<BanqueSociete> selectedRecords = await m_grid!.GetSelectedRecordsAsync();

                if (selectedRecords != null && selectedRecords.Count > 0)
                {
                    m_selectedBanque = selectedRecords[0];
                    await ProtectedSessionStore.SetAsync("BanqueSociete", m_selectedBanque);
                }
                if (m_selectedBanque == null)
                {
                    await DialogService.ShowAsync<DialogErreur>("Erreur", new DialogParameters<DialogErreur>() { { x => x.m_message, "VOUS DEVEZ SELECTIONNER UNE BANQUE" } }, new MudBlazor.DialogOptions { BackdropClick = false, CloseButton = true });
                    return;
                }
                MudDialog.Close(DialogResult.Ok(m_selectedBanque));
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        #endregion Initialisation

        #region Chargement Api
        /// <summary>
        /// Each call creates a new token source that times out after Constantes.m_timeOut_requete
        /// seconds. For example, with three banks and defValeur true, the first bank is preselected
        /// and the grid re-renders. With one bank, that bank is validated immediately. An empty or
        /// null list leaves m_banque untouched and only sets m_Erreur.
        /// </summary>
        public async Task RecupBanque(bool defValeur)
        {
            m_isLoading = true;
            try
            {
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                List<BanqueSociete>? listeBanques = await BanqueSociete.RecupererListeBanques(DataService, DialogService, m_cancellationToken.Token);
                if (listeBanques != null && listeBanques.Any())
                {
                    m_banque = listeBanques;
                    // Preselecting the first bank gives Valider a fallback when the user confirms
                    // without touching the grid.
                    if (defValeur == true)
                    {
                        m_selectedBanque = m_banque.FirstOrDefault();
                    }
                    // A single bank needs no choice, so the dialog closes with it at once; this is
                    // why ChargerPage runs only after the first render.
                    if (m_banque.Count() == 1)
                    {
                        m_selectedBanque = m_banque.First();
                        await Valider();
                    }
                    else
                    {
                        StateHasChanged();
                    }
                }
                else
                {
                    m_Erreur = "Aucune banque trouvée.";
                }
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
        #endregion Chargement Api

        #region Gestion écran
        /// <summary>
        /// Marks with the "selected" CSS class the row equal to m_selectedBanque, using
        /// BanqueSociete's Equals; every other row, or every row when nothing is selected, gets an
        /// empty class.
        /// </summary>
        private string GestionLigne(BanqueSociete element, int row)
        {
            if (m_selectedBanque == null || !m_selectedBanque.Equals(element))
            {
                return string.Empty;
            }
            else
            {
                return "selected";
            }
        }

        /// <summary>
        /// Looks up the clicked row's index by its Bs_id key so that later arrow presses move from
        /// that row.
        /// </summary>
        public async void RecordClickHandler(RecordClickEventArgs<BanqueSociete> args)
        {
            try
            {
                m_index_ligne_selection = await m_grid!.GetRowIndexByPrimaryKeyAsync(args.RowData.Bs_id);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Sets the fallback bank before validating, but Valider still returns the grid's selected
        /// record when one exists.
        /// </summary>
        public async void RecordDoubleClickHandler(RecordDoubleClickEventArgs<BanqueSociete> args)
        {
            try
            {
                m_selectedBanque = args.RowData; // Enregistrer l'enregistrement double-cliqué comme un enregistrement sélectionné
                await Valider();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Runs after every data bind so the grid height is recomputed by the JavaScript helper
        /// whenever rows change.
        /// </summary>
        private async Task OnDataBound(object args)
        {
            await Constantes.SetInitialGridHeight(JSRuntime);
        }
        #endregion Gestion écran

        #region Gestion touches clavier
        private async Task InitKeyboardEvents()
        {
            try
            {
                // The reference is kept in a field so DisableKeyboardEvents can dispose it when
                // the dialog closes.
                m_dotNetHelper = DotNetObjectReference.Create(this);
                await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "dialog");
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        private async Task DisableKeyboardEvents()
        {
            try
            {
                if (m_dotNetHelper != null)
                {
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
        public async void OnKeyDown(string key)
        {
        }

        /// <summary>
        /// The lock and isSelecting flag drop a key press that arrives while an earlier move is
        /// still awaiting the grid, so rapid repeats cannot interleave index changes; the flag is
        /// reset in finally even on error. For example, index 2 becomes 1 and row 1 is selected,
        /// and at index 0 the press does nothing.
        /// </summary>
        [JSInvokable("FlecheHaut_clicked")]
        public async void FlecheHaut_clicked()
        {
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
                List<BanqueSociete> currentViewRecords = await m_grid!.GetCurrentViewRecordsAsync();
                if (currentViewRecords != null && currentViewRecords.Count > 0)
                {
                    if (m_index_ligne_selection > 0)
                    {
                        m_index_ligne_selection--;
                        await m_grid!.SelectRowAsync(m_index_ligne_selection);
                    }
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

        /// <summary>
        /// Same guard as the up arrow; the index stops at the last row of the current view. For
        /// example, with 3 rows index 2 is the last, so a further press is ignored.
        /// </summary>
        [JSInvokable("FlecheBas_clicked")]
        public async void FlecheBas_clicked()
        {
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
                List<BanqueSociete> currentViewRecords = await m_grid!.GetCurrentViewRecordsAsync();
                if (currentViewRecords != null && currentViewRecords.Count > 0)
                {
                    if (m_index_ligne_selection < currentViewRecords.Count - 1)
                    {
                        m_index_ligne_selection++;
                        await m_grid!.SelectRowAsync(m_index_ligne_selection);
                    }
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

        /// <summary>
        /// Enter validates like a double-click; Valider is not awaited here, and its own try/catch
        /// reports its errors.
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
        #endregion Gestion touches clavier
    }
}
