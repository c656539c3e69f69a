/*
 * Shows the immobilisation families in a grid inside a MudBlazor dialog and returns the one the
 * user picks. On initialization the component subscribes to navigation changes and loads the
 * families. On first render it registers key events through JS interop and focuses the search box.
 * Typing builds a label filter and, after a debounce, selects the first visible row. Arrow keys,
 * clicks and that first-row selection all share one row index. Valider turns the grid selection
 * into the dialog result, while navigation, Dispose and Cancel share one teardown path,
 * FermerPage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Blazored.LocalStorage;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Divers;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using ExcelDataReader;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;

namespace BraleZo.Siteweb.Components.Dialog.Compta.Saisie
{
    public partial class DialogFamillesImmos : ComponentBase, IDisposable
    {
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
        [Inject] NavigationManager NavigationManager { get; set; }
        [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; }
        [Inject] IDataService DataService { get; set; }
        [Inject] private IThemeService ThemeService { get; set; }
        [Inject] AuthService AuthService { get; set; }
        [Inject] UtilisateurService UtilisateurService { get; set; }
        [Inject] ParametresService ParametresService { get; set; }
        [Inject] IUtilService UtilService { get; set; }
        [Inject] IDialogService DialogService { get; set; }
        [Inject] ILocalStorageService LocalStorage { get; set; }
        [Inject] HttpClient HttpClient { get; set; }
        [Inject] CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
        [Inject] AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject] SfDialogService DialogSfService { get; set; }

        /// <summary>
        /// Dialog instance supplied by the enclosing MudBlazor dialog; Valider closes it with a
        /// result and Cancel closes it without one.
        /// </summary>
        [CascadingParameter] private MudDialogInstance MudDialog { get; set; }
        private SfGrid<FamilleImmo> m_grid_familles_immos { get; set; }
        private SfTextBox m_search_textBox { get; set; }
        /// <summary>
        /// When true, Valider refuses to close until a family is selected; when false it may close
        /// with a null result.
        /// </summary>
        [Parameter] public bool m_forcer_selection { get; set; } = true;
        /// <summary>
        /// Full list filled by ChargerPage.
        /// </summary>
        private List<FamilleImmo> m_liste_familles_immos = new List<FamilleImmo>();
        /// <summary>
        /// ChargerPage assigns it the same list instance as m_liste_familles_immos, not a copy.
        /// </summary>
        private List<FamilleImmo> m_liste_familles_immos_filtree = new List<FamilleImmo>();
        private bool m_afficher_familles_immos_actif { get; set; } = true;
        private WhereFilter m_ColumnPredicate = new WhereFilter();
        private List<WhereFilter> Predicate = new List<WhereFilter>();
        /// <summary>
        /// FermerPage cancels this source if needed, disposes it and sets it to null, so a later
        /// teardown skips it.
        /// </summary>
        private CancellationTokenSource m_cancellationToken;
        private FamilleImmo m_FamilleImmo_selectionnee;
        /// <summary>
        /// Position of the selected row within the grid's current view; click, arrow-key and
        /// first-row handlers keep it between 0 and the view count minus one.
        /// </summary>
        private int m_index_ligne_selection = 0;
        private bool m_isloading = false;
        /// <summary>
        /// Guards isSelecting, because the arrow handlers are called from script and can overlap.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// A new source is created on each keystroke and the previous one is cancelled, which ends
        /// that keystroke's pending delays.
        /// </summary>
        private CancellationTokenSource m_searchBar_CancellationTokenSource;
        /// <summary>
        /// Null means no search filter is set.
        /// </summary>
        private Query m_searchQuery;
        /// <summary>
        /// Handed to the script so it can call the JSInvokable methods below; DisableKeyboardEvents
        /// disposes it.
        /// </summary>
        private DotNetObjectReference<DialogFamillesImmos> m_dotNetHelper;

        /// <summary>
        /// True while an arrow handler is running; an arrow press that arrives meanwhile is dropped
        /// rather than queued.
        /// </summary>
        private bool isSelecting = false;
        /// <summary>
        /// Every assignment calls StateHasChanged, so the loading state re-renders right away.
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
        protected async override Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                // Leaving the page tears the dialog down through OnLocationChanged; FermerPage
                // removes this handler.
                NavigationManager.LocationChanged += OnLocationChanged;
                // ChargerPage is async void, so initialization does not wait for the data;
                // ChargerPage re-renders itself once the list arrives.
                ChargerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString());
            }
        }
        protected async override Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                    // JS interop is only usable after rendering, and checking firstRender
                    // registers the key events only once.
                    await InitKeyboardEvents();
                    await m_search_textBox.FocusAsync();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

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

        #region Divers
        /// <summary>
        /// Shares teardown with navigation and Cancel, so FermerPage can run more than once; a
        /// repeat call finds the token already null.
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
        private async void FermerPage()
        {
            try
            {
                // Unsubscribing first stops a later navigation from calling the teardown again.
                NavigationManager.LocationChanged -= OnLocationChanged;

                if (m_cancellationToken != null)
                {
                    try
                    {
                        // Cancels only when no cancellation has been requested yet; if the source
                        // was already disposed, the exception is ignored and disposal still goes
                        // ahead.
                        if (!m_cancellationToken.IsCancellationRequested)
                        {
                            if (!m_cancellationToken.Token.IsCancellationRequested)
                            {
                                m_cancellationToken.Cancel();
                            }
                        }
                    }
                    catch (ObjectDisposedException) { }

                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }

                await DisableKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }
        private async void ChargerPage()
        {
            // Set before the fetch so the loading state shows while it runs; the finally block
            // clears it even when loading fails.
            m_isLoading = true;
            try
            {
                // Liste des familles d'immobilisations
                m_liste_familles_immos = await FamilleImmo.RecupererListeFamilleImmo(DataService, DialogService);
                m_liste_familles_immos_filtree = m_liste_familles_immos;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                m_isLoading = false;
                StateHasChanged();
            }
        }
        #endregion
        #region Boutons
        /// <summary>
        /// A record selected in the grid overrides any stored selection. If the grid has none, the
        /// value stored by the double-click handler is kept. With nothing at all and
        /// m_forcer_selection false, the dialog closes with Ok(null).
        /// </summary>
        private async Task Valider()
        {
            try
            {
                // Vérification si la grille a un ou plusieurs éléments sélectionnés
                List<FamilleImmo> liste_FamilleImmo = await m_grid_familles_immos.GetSelectedRecordsAsync();
                if (liste_FamilleImmo != null && liste_FamilleImmo.Count > 0)
                {
                    // Only the first selected record is used.
                    m_FamilleImmo_selectionnee = liste_FamilleImmo[0];
                }
                if (m_FamilleImmo_selectionnee == null && m_forcer_selection)
                {
                    await DialogService.ShowAsync<DialogErreur>("Erreur", new DialogParameters<DialogErreur> { { x => x.m_message, "VOUS DEVEZ OBLIGATOIREMENT SELECTIONNER UNE FAMILLE D'IMMOBILISATION" } }, new MudBlazor.DialogOptions { BackdropClick = false, CloseButton = true });
                }
                else
                {
                    MudDialog.Close(DialogResult.Ok(m_FamilleImmo_selectionnee));
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// Clears the selection and tears down before cancelling, so the caller receives a
        /// cancelled result.
        /// </summary>
        private async void Cancel()
        {
            try
            {
                m_FamilleImmo_selectionnee = null;
                FermerPage();
                MudDialog.Cancel();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        #endregion
        #region Grid
        /// <summary>
        /// Selects row 0 of the current view and resets the shared index to match; with an empty
        /// view nothing changes.
        /// </summary>
        private async Task SelectPremiereLigne()
        {
            try
            {
                List<FamilleImmo> liste_familles_immos = await m_grid_familles_immos.GetCurrentViewRecordsAsync();
                if (liste_familles_immos != null && liste_familles_immos.Count > 0)
                {
                    await m_grid_familles_immos.SelectRowAsync(0);
                    m_index_ligne_selection = 0;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        public async void RecordClickHandler(RecordClickEventArgs<FamilleImmo> args)
        {
            try
            {
                // Converts the clicked row's key into its row index so the arrow keys continue
                // from the clicked row.
                m_index_ligne_selection = await m_grid_familles_immos.GetRowIndexByPrimaryKeyAsync(args.RowData.Fam_immo_id);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        #endregion
        #region Searchbar
        /// <summary>
        /// Each keystroke lowercases the text, for example "Mat" becomes "mat". It stores a
        /// case-insensitive "contains" filter on Fam_immo_libelle_immo in m_searchQuery and then
        /// starts a debounced update of the selection.
        /// </summary>
        private async void OnInput_Searchbar(InputEventArgs args)
        {
            try
            {
                m_searchBar_CancellationTokenSource?.Cancel();
                m_searchBar_CancellationTokenSource = new CancellationTokenSource();

                var searchText = args.Value?.ToString().ToLower();

                if (!string.IsNullOrWhiteSpace(searchText))
                {
                    // Liste des predicates pour la recherche
                    var predicates = new List<WhereFilter>
                    {
                        new WhereFilter { Field = "Fam_immo_libelle_immo", Operator = "contains", value = searchText, IgnoreCase = true }
                    };

                    // Création OR
                    var combinedPredicate = WhereFilter.Or(predicates);

                    // Assignation du filtre de recherche à la requête de recherche
                    m_searchQuery = new Query().Where(combinedPredicate);
                }
                else
                {
                    // Réinitialiser le filtre de recherche
                    m_searchQuery = null;
                    // Empty or blank text removes the search from the grid.
                    await m_grid_familles_immos.SearchAsync("");
                }

                // Mettre à jour la grille en arrière-plan
                _ = Task.Run(async () =>
                {
                    await UpdateGridSelectionAsync();
                });

            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        private async Task UpdateGridSelectionAsync()
        {
            try
            {
                // Debounce: a keystroke within 500 ms cancels this delay, and the
                // TaskCanceledException is caught below. When typing "ab" quickly, the update
                // started by "a" stops here and only the one started by "b" selects a row.
                await Task.Delay(500, m_searchBar_CancellationTokenSource.Token); // Attendre 500 ms

                // S'il n'y a aucun résultat on ne met pas à jour la sélection
                List<FamilleImmo> liste_familles_immos = await m_grid_familles_immos?.GetCurrentViewRecordsAsync();
                if (liste_familles_immos != null && liste_familles_immos.Count > 0)
                {

                    // Mettre à jour le thread principal (UI)
                    await InvokeAsync(async () =>
                    {
                        // Sélectionner la première ligne dans la grille (de façon asynchrone)
                        await SelectPremiereLigne();
                    });
                }

                // After the selection has changed, focus returns to the search box so the user can
                // keep typing.
                await Task.Delay(100, m_searchBar_CancellationTokenSource.Token); // Attendre 100 ms
                await InvokeAsync(async () =>
                {
                    await m_search_textBox.FocusAsync();
                });
            }
            catch (TaskCanceledException)
            {
                // Tâche annulée, ignorer
            }
        }
        #endregion
        /// <summary>
        /// Stores the double-clicked row and validates straight away; a record already selected in
        /// the grid still takes precedence inside Valider.
        /// </summary>
        public async void RecordDoubleClickHandler(RecordDoubleClickEventArgs<FamilleImmo> args)
        {
            try
            {
                m_FamilleImmo_selectionnee = args.RowData;
                await Valider();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// After each data bind, the grid height is set through the shared helper.
        /// </summary>
        private async Task OnDataBound(object args)
        {
            await Constantes.SetInitialGridHeight(JSRuntime);
        }
        private async Task InitKeyboardEvents()
        {
            m_dotNetHelper = DotNetObjectReference.Create(this);
            // The "dialog" argument is passed to the script, which calls back the methods below by
            // their JSInvokable names.
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "dialog");
        }
        private async Task DisableKeyboardEvents()
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
                m_dotNetHelper?.Dispose();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// Moves the selection up one row and stops at the top. For example, index 2 becomes 1,
        /// while at index 0 nothing happens.
        /// </summary>
        [JSInvokable("FlecheHaut_clicked")]
        public async Task FlecheHaut_clicked()
        {
            // Vérifier si un traitement est déjà en cours
            lock (_lock)
            {
                if (isSelecting)
                    return;

                // Marquer que le traitement est en cours
                isSelecting = true;
            }

            try
            {
                List<FamilleImmo> liste_FamilleImmo = await m_grid_familles_immos.GetCurrentViewRecordsAsync();
                if (liste_FamilleImmo != null && liste_FamilleImmo.Count > 0)
                {
                    if (m_index_ligne_selection > 0)
                    {
                        m_index_ligne_selection--;
                        await m_grid_familles_immos.SelectRowAsync(m_index_ligne_selection);
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                // Réinitialiser l'indicateur de traitement en cours
                lock (_lock)
                {
                    isSelecting = false;
                }
            }
        }
        /// <summary>
        /// Moves the selection down one row and stops at the last one. With 5 rows, the index never
        /// goes past 4.
        /// </summary>
        [JSInvokable("FlecheBas_clicked")]
        public async Task FlecheBas_clicked()
        {
            // Vérifier si un traitement est déjà en cours
            lock (_lock)
            {
                if (isSelecting)
                    return;

                // Marquer que le traitement est en cours
                isSelecting = true;
            }

            try
            {
                List<FamilleImmo> liste_FamilleImmo = await m_grid_familles_immos.GetCurrentViewRecordsAsync();
                if (liste_FamilleImmo != null && liste_FamilleImmo.Count > 0)
                {
                    if (m_index_ligne_selection < liste_FamilleImmo.Count - 1)
                    {
                        m_index_ligne_selection++;
                        await m_grid_familles_immos.SelectRowAsync(m_index_ligne_selection);
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                // Réinitialiser l'indicateur de traitement en cours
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// Enter validates the same way as the button, using the current grid selection.
        /// </summary>
        [JSInvokable("Enter_Press")]
        public async Task Enter_Press()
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
