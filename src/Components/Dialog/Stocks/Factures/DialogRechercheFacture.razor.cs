/*
 * Shows a caller-supplied list of purchase invoices in a Syncfusion grid inside a MudBlazor
 * dialog, and returns the chosen invoice as the dialog result. On initialization the caller's list
 * becomes the displayed list. After the first render, JavaScript keyboard handlers are registered
 * against this instance and the search box takes focus. Typing starts a debounced background task
 * that selects the first visible row and refocuses the search box, while arrow-key callbacks from
 * JavaScript move the selection one row at a time through a shared row index. Cancel, navigation
 * away and disposal all run the same teardown, which cancels the token and unregisters the
 * keyboard handlers.
 */
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Classe.Stocks;
using BraleZo.Siteweb.Components.Dialog.Divers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Navigations;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;



namespace BraleZo.Siteweb.Components.Dialog.Stocks.Factures;
public partial class DialogRechercheFacture : IDisposable
{
    /// <summary>
    /// Reset to an empty string by FermerPage during teardown.
    /// </summary>
    [Parameter] public string m_searchString { get; set; } = "";
    /// <summary>
    /// Receives the same list instance as m_liste_docs in RecupFacture_achats, so it is not a copy
    /// of the caller's list.
    /// </summary>
    private List<Facture_achat> m_liste_Facture_achats_affiches = new();
    /// <summary>
    /// Cancelled and disposed during teardown, then set to null so a later teardown skips this
    /// block.
    /// </summary>
    private CancellationTokenSource m_cancellationToken;
    private WhereFilter m_ColumnPredicate = new WhereFilter();
    List<WhereFilter> Predicate = new List<WhereFilter>();
    [CascadingParameter] MudDialogInstance MudDialog { get; set; }
    [Parameter] public List<Facture_achat> m_liste_docs { get; set; }
    Facture_achat m_selectedFacture_achat = null;
    /// <summary>
    /// Position of the selected row within the grid's current view. SelectPremiereLigne,
    /// RecordClickHandler and the arrow callbacks keep it in step, and the arrow callbacks keep it
    /// between 0 and the row count minus one.
    /// </summary>
    int m_index_ligne_selection = 0;
    /// <summary>
    /// When true, Valider refuses to close without a selection; when false, the dialog may close
    /// with a null invoice.
    /// </summary>
    bool m_forcer_selection = false;
    bool m_force_chargement = true;
    bool m_isloading = false;
    /// <summary>
    /// The setter calls StateHasChanged, so every change of the loading flag re-renders the dialog.
    /// </summary>
    bool m_isLoading
    {
        get { return m_isloading; }
        set
        {
            m_isloading = value;
            StateHasChanged();
        }
    }
    /// <summary>
    /// A new source is created for each keystroke, and the previous one is cancelled so that
    /// keystroke's pending delays abort.
    /// </summary>
    private CancellationTokenSource m_searchBar_CancellationTokenSource;
    Query m_searchQuery { get; set; }
    SfGrid<Facture_achat> m_grid { get; set; }
    SfTextBox m_search_textBox { get; set; }
    protected override async Task OnInitializedAsync()
    {
        try
        {
            await base.OnInitializedAsync();
            // Navigating away runs the teardown; FermerPage removes this subscription again.
            NavigationManager.LocationChanged += OnLocationChanged;
            // ChargerPage is async void, so initialization does not wait for it, and ChargerPage
            // handles its own errors.
            ChargerPage();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), false, true, false);
        }
    }
    private DotNetObjectReference<DialogRechercheFacture> m_dotNetHelper;
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            // Keyboard registration and focusing happen only once, after the first render, when
            // m_search_textBox and m_grid have been assigned.
            if (!firstRender)
            {
                return;
            }
            await InitKeyboardEvents();
            await Task.Delay(500);
            await m_search_textBox.FocusAsync();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }
    private async void OnLocationChanged(object sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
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
    /// FermerPage is async void, so Dispose returns before the JavaScript unregistration completes.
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
    /// <summary>
    /// Shared teardown for Cancel, Dispose and navigation, so it can run more than once. Removing
    /// an event handler that is not attached does nothing, and the null check skips the token once
    /// it has been cleared.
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
                    // Assurez-vous que le token existe et n'est pas déjà annulé
                    if (m_cancellationToken.IsCancellationRequested == false)
                    {
                        if (m_cancellationToken.Token.IsCancellationRequested == false)
                        {
                            m_cancellationToken.Cancel();
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    // Ignorer si le token a déjà été disposé
                }
                m_cancellationToken.Dispose();
                m_cancellationToken = null; // Éviter les appels ultérieurs à un token disposé
            }
            m_searchString = "";
            await DisableKeyboardEvents();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
        }
    }
    private async void ChargerPage()
    {
        m_isLoading = true;
        try
        {
            await RecupFacture_achats();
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
    /// The grid's current selection, when present, replaces any row stored by a double-click. With
    /// m_forcer_selection false and no row selected, the dialog closes with DialogResult.Ok(null).
    /// </summary>
    private async Task Valider()
    {
        try
        {
            List<Facture_achat> liste_facture_achat = await m_grid.GetSelectedRecordsAsync();
            if (liste_facture_achat != null && liste_facture_achat.Count > 0)
            {
                m_selectedFacture_achat = liste_facture_achat[0];
            }
            if (m_selectedFacture_achat == null && m_forcer_selection == true)
            {
                // Shows an error dialog and returns, so this dialog stays open for another choice.
                await DialogService.ShowAsync<DialogErreur>("Erreur", new DialogParameters<DialogErreur>
                {
                    { x => x.m_message, "VOUS DEVEZ SELECTIONNER UNE FACTURE" }
                }, new DialogOptions
                {
                    BackdropClick = false,
                    CloseButton = true,
                });
                return;
            }
            // The caller reads the chosen invoice from the result's Data.
            MudDialog.Close(DialogResult.Ok(m_selectedFacture_achat));
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }
    private async void Cancel()
    {
        try
        {
            // Teardown runs before the dialog is cancelled, so keyboard handlers are unregistered
            // while this instance still exists.
            FermerPage();
            MudDialog.Cancel();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }
    private async Task RecupFacture_achats()
    {
        try
        {
            m_isLoading = true;
            // With a null parameter, the displayed list keeps its initial empty list.
            if (m_liste_docs != null)
            {
                m_liste_Facture_achats_affiches = m_liste_docs;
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
    private async Task SelectPremiereLigne()
    {
        try
        {
            List<Facture_achat> list_records = await m_grid.GetCurrentViewRecordsAsync();
            if (list_records != null && list_records.Count > 0)
            {
                // Resets the index with the selection, so the arrow keys continue from the top
                // row.
                await m_grid.SelectRowAsync(0);
                m_index_ligne_selection = 0;
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }
    private async void DesactiverFacture_achat(Facture_achat ligne)
    {

    }
    private async void Modifier(bool afficher_colonne_actif = true)
    {
        try
        {
            StateHasChanged();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }
    private async void VoirTout()
    {
    }

    public async void OnContextMenuClick(ContextMenuClickEventArgs<Facture_achat> args)
    {
    }
    private async void OnInput_Searchbar(InputEventArgs args)
    {
        try
        {
            // Annule la recherche précédente si elle est encore en cours
            m_searchBar_CancellationTokenSource?.Cancel();
            // Crée un nouveau jeton d'annulation pour la recherche actuelle
            m_searchBar_CancellationTokenSource = new CancellationTokenSource();

            string searchText = args.Value?.ToString().ToLower();
            // Runs on the thread pool without being awaited, so the input handler returns at once.
            // The grid and focus calls inside are marshalled back to the renderer with
            // InvokeAsync.
            _ = Task.Run(async () =>
            {
                await UpdateGridSelectionAsync();
            });
        }
        catch (TaskCanceledException)
        {
            // Ignorer l'annulation, politique de mise à jour de dernière volonté
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }
    /// <summary>
    /// Debounces search input. For keys typed at 0 ms and 200 ms, the second keystroke cancels the
    /// first source, so the first task's delay throws TaskCanceledException. Only the second task
    /// selects the first row, about 500 ms after the last key.
    /// </summary>
    private async Task UpdateGridSelectionAsync()
    {
        try
        {
            // Attendez un éventuel débounce
            await Task.Delay(500, m_searchBar_CancellationTokenSource.Token);

            // Vérifiez que des données sont affichées
            List<Facture_achat> list_records = await m_grid?.GetCurrentViewRecordsAsync();
            if (list_records != null && list_records.Count > 0)
            {
                // Retourner sur le thread UI pour mettre à jour l'état
                await InvokeAsync(async () =>
                {
                    // Sélectionnez la première ligne
                    await SelectPremiereLigne();
                });
            }
            // Petite pause pour éviter les conflits de synchronisation
            await Task.Delay(100, m_searchBar_CancellationTokenSource.Token);

            // Retourner sur le thread UI pour reprendre le focus
            await InvokeAsync(async () =>
            {
                await m_search_textBox.FocusAsync();
            });
        }
        catch (TaskCanceledException)
        {
            // Ignorer si la tâche est annulée
        }
    }
    public async void RecordClickHandler(Syncfusion.Blazor.Grids.RecordClickEventArgs<Facture_achat> args)
    {
        try
        {
            // Finds the clicked row by Fa_id in the current view. If it is absent, FindIndex gives
            // -1: the up arrow then does nothing, and the down arrow moves to row 0.
            m_index_ligne_selection = (await m_grid.GetCurrentViewRecordsAsync()).FindIndex(x => x.Fa_id == args.RowData.Fa_id);
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }
    public async void RecordDoubleClickHandler(RecordDoubleClickEventArgs<Facture_achat> args)
    {
        try
        {
            // Valider still prefers the grid's selected records, so this row is used only when the
            // grid reports no selection.
            m_selectedFacture_achat = args.RowData;
            await Valider();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }
    public async Task CellSelectHandler(CellSelectEventArgs<Facture_achat> args)
    {

    }

    private async Task InitKeyboardEvents()
    {
        // JavaScript receives this reference under the "dialog" scope and calls back the
        // JSInvokable methods below by their names.
        m_dotNetHelper = DotNetObjectReference.Create(this);
        await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "dialog");
    }
    private async Task DisableKeyboardEvents()
    {
        try
        {
            if (m_dotNetHelper != null)
            {
                // Unregisters before disposing the reference, so JavaScript stops calling into
                // this instance first.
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
    /// Lock object and flag shared by the up and down callbacks, so only one selection move runs at
    /// a time.
    /// </summary>
    private readonly object _lock = new object();
    private bool isSelecting = false; // Variable pour bloquer plusieurs appels simultanés

    [JSInvokable("FlecheHaut_clicked")]
    public async void FlecheHaut_clicked()
    {
        // The lock covers only the check-and-set, because awaits cannot occur inside a lock. A
        // call that arrives while another move is in progress is dropped, not queued.
        lock (_lock)
        {
            if (isSelecting)
                return; // Empêche les appels simultanés en arrière-plan
            isSelecting = true;
        }
        try
        {

            var listRecords = await m_grid.GetCurrentViewRecordsAsync();
            // The index must be above zero, so the selection stops at the first row.
            if (listRecords != null && listRecords.Count > 0 && m_index_ligne_selection > 0)
            {
                m_index_ligne_selection--;
                await m_grid.SelectRowAsync(m_index_ligne_selection);
                // Focus dans la barre de recherche
                await m_search_textBox.FocusAsync();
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
                isSelecting = false; // Libérer pour les prochains appels
            }
        }
    }

    [JSInvokable("FlecheBas_clicked")]
    public async void FlecheBas_clicked()
    {
        lock (_lock)
        {
            if (isSelecting)
                return; // Empêche les appels simultanés en arrière-plan
            isSelecting = true;
        }
        try
        {

            var listRecords = await m_grid.GetCurrentViewRecordsAsync();
            // With 5 rows and index 4, the test 4 < 4 fails and the selection stays on the last
            // row.
            if (listRecords != null && listRecords.Count > 0 && m_index_ligne_selection < listRecords.Count - 1)
            {
                m_index_ligne_selection++;
                await m_grid.SelectRowAsync(m_index_ligne_selection);
                // Focus dans la barre de recherche
                await m_search_textBox.FocusAsync();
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
                isSelecting = false; // Libérer pour les prochains appels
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
    /// The Enter key from JavaScript goes through the same validation as a double-click, using the
    /// grid's current selection.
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
}
