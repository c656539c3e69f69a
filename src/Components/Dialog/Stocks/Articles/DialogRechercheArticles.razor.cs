/*
 * Runs an article search dialog. On open it loads the article list within a timeout and hooks
 * keyboard events through JavaScript, then either returns an article whose reference equals the
 * initial search string or runs the search. Each keystroke filters an in-memory copy of the
 * article list shown in the grid. After a short pause it selects the first row and puts focus back
 * in the text box. Arrow keys move the selection and Enter or double-click closes the dialog with
 * the chosen article. Closing, navigating away or disposing cancels pending loading and
 * unregisters the keyboard hooks.
 */
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Classe.Stocks.Articles;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using System.Net.Http;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using System.Net.Mail;
using BraleZo.Siteweb.Services;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Components.Dialog.Divers;

namespace BraleZo.Siteweb.Components.Dialog.Stocks.Articles
{
    public partial class DialogRechercheArticles : ComponentBase, IDisposable
    {
        #region variables de service public render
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
        #endregion

        /// <summary>
        /// Token source for the article load; RecupArticles creates it with a timeout and
        /// FermerPage cancels, disposes and clears it.
        /// </summary>
        private CancellationTokenSource m_cancellationToken;

        [CascadingParameter] private MudDialogInstance MudDialog { get; set; }
        /// <summary>
        /// Initial search text from the caller; ChargerPage checks it against references before
        /// searching, and FermerPage resets it to an empty string.
        /// </summary>
        [Parameter] public string m_searchString { get; set; } = "";

        /// <summary>
        /// When true, Valider refuses to close the dialog without an article and shows an error
        /// instead.
        /// </summary>
        [Parameter] public bool m_forcer_selection { get; set; } = false;
        [Parameter] public bool m_affiche_id { get; set; } = true;
        /// <summary>
        /// These flags and m_stock_id are passed unchanged to Article.RecupererArticlesStatic to
        /// choose which articles are loaded.
        /// </summary>
        [Parameter] public bool m_actif { get; set; } = true;
        [Parameter] public bool m_vente { get; set; } = true;
        [Parameter] public bool m_stock { get; set; } = true;
        [Parameter] public int m_stock_id { get; set; }
        /// <summary>
        /// Article returned as the dialog result; the grid's selected row replaces it in Valider.
        /// </summary>
        private Article m_selectedArticle = null;

        /// <summary>
        /// Rows bound to the grid: a filtered or full copy of Article.Liste_articles_static, never
        /// the static list itself.
        /// </summary>
        private List<Article> m_liste_articles_affiches = new List<Article>();

        /// <summary>
        /// Index, within the grid's current view, of the row the arrow keys move from; kept in step
        /// by clicks, arrow keys and SelectPremiereLigne.
        /// </summary>
        private int m_index_ligne_selection = 0;

        private bool m_isloading = false;

        /// <summary>
        /// Replaced on each keystroke; cancelling the previous one stops a pending
        /// UpdateGridSelectionAsync during its delays.
        /// </summary>
        private CancellationTokenSource m_searchBar_CancellationTokenSource;

        /// <summary>
        /// Each assignment re-renders the component so the loading indicator follows the value at
        /// once.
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
        private Query m_searchQuery { get; set; }

        private bool m_force_chargement = true;
        /// <summary>
        /// Guards isSelecting so only one arrow-key move runs at a time.
        /// </summary>
        private readonly object _lock = new object();

        private SfGrid<Article> m_grid { get; set; }
        private SfTextBox m_search_textBox { get; set; }




        private WhereFilter m_ColumnPredicate = new WhereFilter();

        private List<WhereFilter> Predicate = new List<WhereFilter>();

        /// <summary>
        /// Subscribes to navigation so leaving the page closes the dialog cleanly, then starts
        /// loading.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();

                NavigationManager.LocationChanged += OnLocationChanged;

                // ChargerPage is async void and is not awaited, so initialization ends while the
                // articles are still loading.
                ChargerPage();

            }
            catch (Exception e)
            {
                //erreur
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", e.ToString());
            }
        }


        //evenement initialisation apres chargement de la page
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {

                //on englobe toute la methode dans un if firstRender
                if (firstRender)
                {
                    // Done only on the first render, so the JavaScript key handlers are registered
                    // once per dialog instance.
                    await InitKeyboardEvents();

                    // Waits 500 ms before moving focus to the search box so typing can start right
                    // away.
                    await Task.Delay(500);
                    //focus sur la grid
                    await m_search_textBox.FocusAsync();

                }
            }
            catch (Exception e)
            {
                //erreur
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }

        }

        //evenement de changement de page
        private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
        {
            try
            {
                // Any navigation closes the dialog's resources: unsubscribe, cancel loading,
                // unregister keys.
                FermerPage();

            }
            catch (Exception ex)
            {
                //erreur
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }


        //evenement de fermeture de la page
        public async void Dispose()
        {
            try
            {
                // FermerPage can also run from OnLocationChanged and Cancel; its null check on the
                // token keeps the cancel and dispose step to one pass.
                FermerPage();

            }
            catch (Exception ex)
            {
                //erreur
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        //fermer proprement la page
        private async void FermerPage()
        {
            try
            {
                // Unsubscribing first stops later navigation events from reaching a closed dialog.
                NavigationManager.LocationChanged -= OnLocationChanged;

                // Cancels the load only if it is not already cancelled; an ObjectDisposedException
                // from a source already disposed is ignored.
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
                    // Clearing the field after disposing makes later calls skip this block.
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }
                m_searchString = "";
                // Removes the JavaScript key handlers so keys stop calling back into this
                // component.
                await DisableKeyboardEvents();
            }
            catch (Exception e)
            {
                //erreur
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", e.ToString());
            }


        }

        //fonction de chargement de la page appelee a l'initialisation
        private async void ChargerPage()
        {
            // The setter re-renders, so the loading state is visible during RecupArticles.
            m_isLoading = true;

            try
            {
                await RecupArticles();

                //si on a une valeur de recherche on lance la recherche
                if (!string.IsNullOrEmpty(m_searchString))
                {


                    // Exact, case-sensitive match of the whole search string against the article
                    // references; a partial match falls through to the normal search.
                    Ref_article refart = Ref_article.Liste_ref_articles_static.Where(x => x.Ra_ref == m_searchString).FirstOrDefault();
                    //on verifie si ce n'est pas une reference d'article
                    if (refart != null)
                    {

                        //on cherche l'article
                        Article art = Article.Liste_articles_static.Where(x => x.Art_id == refart.Ra_art).FirstOrDefault();
                        // A reference pointing to a missing article or to one whose Art_actif is
                        // "n" or "N" shows a message and then searches with the same text.
                        if (art == null || art.Art_actif.ToLower() == "n")
                        {
                            await MessageService.AfficherMessage("Article désactivé", "La référence " + m_searchString + " fait appel à un article désactivé");
                            //on lance la recherche
                            OnInput_Searchbar(new InputEventArgs() { Value = m_searchString });

                        }
                        else
                        {
                            // A reference to an active article closes the dialog at once with that
                            // article, without showing the grid to the user.
                            m_selectedArticle = art;
                            //on valide le choix
                            MudDialog.Close(DialogResult.Ok(m_selectedArticle));
                        }

                    }
                    else
                    {
                        //on lance la recherche
                        OnInput_Searchbar(new InputEventArgs() { Value = m_searchString });
                    }
                }


            }
            catch (Exception e)
            {
                //erreur
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
            finally
            {
                m_isLoading = false;
            }
        }


        //fonction de validation, on passe l'article selectionné en résultat du dialogue
        private async Task Valider()
        {
            try
            {
                // The grid's current selection takes priority over m_selectedArticle, so a row
                // picked with the arrow keys or a click wins.
                List<Article> rows = await m_grid.GetSelectedRecordsAsync();
                if (rows != null && rows.Count > 0)
                {
                    m_selectedArticle = rows[0];
                }
                // With nothing selected and m_forcer_selection false, the dialog still closes,
                // returning a null article as an Ok result.
                if (m_selectedArticle == null && m_forcer_selection)
                {
                    await DialogService.ShowAsync<DialogErreur>("Erreur", new DialogParameters<DialogErreur> { { x => x.m_message, "VOUS DEVEZ SELECTIONNER UN ARTICLE" } }, new MudBlazor.DialogOptions { BackdropClick = false, CloseButton = true });
                }
                else
                {
                    // Closes the MudBlazor dialog; the caller receives m_selectedArticle as the
                    // result data.
                    MudDialog.Close(DialogResult.Ok(m_selectedArticle));
                }




            }
            catch (Exception e)
            {
                //erreur
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
        }

        //fonction d'annulation, on ferme le dialogue sans renvoyer de résultat
        private async void Cancel()
        {
            try
            {
                // Releases the token and key handlers before the dialog is cancelled.
                FermerPage();
                MudDialog.Cancel();

            }
            catch (Exception e)
            {
                //erreur
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
        }

        //recupere les articles
        private async Task RecupArticles()
        {
            try
            {

                m_isLoading = true;
                // The load is cancelled after Constantes.m_timeOut_requete seconds, or earlier by
                // FermerPage.
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                // Fills the static Article.Liste_articles_static, which the search, the reference
                // lookup and TrierListe all read afterwards.
                await Article.RecupererArticlesStatic(false, m_actif, m_stock, m_stock_id, m_vente, DataService, DialogService, m_cancellationToken.Token);

                //on met à jour la liste des articles
                await TrierListe();
            }
            catch (Exception e)
            {
                //erreur
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
            finally
            {
                m_isLoading = false;
            }
        }

        /// <summary>
        /// Copies the full static list into the displayed list without reordering it; a null or
        /// empty source leaves the displayed list as it was.
        /// </summary>
        private async Task TrierListe()
        {
            try
            {
                if (Article.Liste_articles_static != null && Article.Liste_articles_static.Count > 0)
                {
                    var groups = Article.Liste_articles_static;

                    // ToList makes a separate list, so later filtering replaces
                    // m_liste_articles_affiches without changing the static source.
                    m_liste_articles_affiches = groups.ToList();


                }





            }
            catch (Exception e)
            {
                //erreur
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
        }


        //fontion qui vas selectionner la premiere ligne de la grille
        private async Task SelectPremiereLigne()
        {
            try
            {
                // Selects row 0 only when the current view has rows, and resets the arrow-key
                // index to match.
                List<Article> rows = await m_grid.GetCurrentViewRecordsAsync();
                if (rows != null && rows.Count > 0)
                {
                    await m_grid.SelectRowAsync(0);
                    m_index_ligne_selection = 0;

                }
            }
            catch (Exception e)
            {
                //erreur
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }

        }


        /*
         * 
         * 
         * FONCTIONS LIEES A LA GRILLE
         * 
         * 
         */

        private async void DesactiverArticle(Article ligne) { }

        private async void Modifier(bool afficher_colonne_actif = true)
        {
            try
            {
                StateHasChanged();

            }
            catch (Exception e)
            {
                //erreur
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
        }
        private async void VoirTout()
        {

        }



        public async void OnContextMenuClick(ContextMenuClickEventArgs<Article> args)
        {

        }

        //champ de recherche au keyup
        private async void OnInput_Searchbar(InputEventArgs args)
        {
            try
            {
                // Cancelling the previous source aborts its pending selection update, so only the
                // last keystroke in quick typing moves selection and focus.
                m_searchBar_CancellationTokenSource?.Cancel();
                m_searchBar_CancellationTokenSource = new CancellationTokenSource();
                // The value is lowercased so matching ignores case. A null or blank value restores
                // the full list.
                var searchValue = args.Value?.ToString().ToLower();

                if (!string.IsNullOrWhiteSpace(searchValue))
                {
                    // Several words: every word must appear in the lowercased label, in any order;
                    // references and ids are not searched here. Example: "vis 8" keeps labels
                    // containing both "vis" and "8".
                    if (searchValue.Contains(" "))
                    {
                        String[] listeMots = searchValue.Split(' ');
                        // Contains("") is true for any label, so this starts the query with every
                        // article for the word filters below to narrow.
                        var filteredData = Article.Liste_articles_static.Where(x => x.Libelle_complet.ToLower().Contains(""));
                        foreach (String mot in listeMots)
                        {

                            // Each Where adds one more condition. Consecutive spaces give empty
                            // words, which match every label and so do not narrow the result.
                            filteredData = filteredData.Where(x => x.Libelle_complet.ToLower().Contains(mot));


                        }
                        m_liste_articles_affiches = filteredData.ToList();
                    }
                    else
                    {
                        // A single word matches the label, any reference, or the id as text.
                        // Example: "12" finds id 112, a reference "AB12" or a label containing
                        // "12".
                        m_liste_articles_affiches = Article.Liste_articles_static.Where(x => x.Libelle_complet.ToLower().Contains(searchValue) || x.Liste_ref_article.Any(a => a.Ra_ref.ToLower().Contains(searchValue)) || x.Art_id.ToString().Contains(searchValue)).ToList();
                    }

                }
                else
                {
                    await TrierListe();
                }
                // Started in the background and not awaited, so the filter result is displayed
                // without waiting for the selection update.
                _ = Task.Run(async () =>
                {
                    await UpdateGridSelectionAsync();
                });
            }
            catch (TaskCanceledException)
            {
                // La tâche a été annulée, ne rien faire

            }
            catch (Exception ex)
            {
                //erreur
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async Task UpdateGridSelectionAsync()
        {

            try
            {
                // A 500 ms pause lets the grid render the new rows before reading its view; a
                // newer keystroke cancels it with TaskCanceledException, which is ignored.
                await Task.Delay(500, m_searchBar_CancellationTokenSource.Token);



                List<Article> rows = await m_grid?.GetCurrentViewRecordsAsync();
                if (rows != null && rows.Count > 0)
                {
                    // Grid selection and focus are marshalled through InvokeAsync onto the
                    // component's dispatcher because this runs inside Task.Run.
                    await InvokeAsync(async () =>
                    {
                        await SelectPremiereLigne();
                    });


                }
                await Task.Delay(100, m_searchBar_CancellationTokenSource.Token);
                // Focus goes back to the search box after selecting, so the user can keep typing.
                await InvokeAsync(async () =>
                {
                    await m_search_textBox.FocusAsync();
                });
            }
            catch (TaskCanceledException)
            {
            }

        }

        public async void RecordClickHandler(RecordClickEventArgs<Article> args)
        {
            try
            {
                // Stores the clicked row's index, looked up by its Art_id, so the arrow keys
                // continue from the row the user clicked.
                m_index_ligne_selection = await m_grid.GetRowIndexByPrimaryKeyAsync(args.RowData.Art_id);


            }
            catch (Exception ex)
            {
                //erreur
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        public async void RecordDoubleClickHandler(RecordDoubleClickEventArgs<Article> args)
        {
            try
            {
                // Valider still prefers the grid's selected row over this value when the grid
                // reports one.
                m_selectedArticle = args.RowData;
                await Valider();


            }
            catch (Exception ex)
            {
                //erreur
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        public async Task CellSelectHandler(CellSelectEventArgs<Article> args)
        {

        }



        /*
         * 
         * 
         * FONCTIONS LIEE AUX EVENEMENTS CLAVIER
         * 
         * 
         */
        private async Task InitKeyboardEvents()
        {
            // The reference lets the JavaScript handler call the JSInvokable methods below by
            // name; the "dialog" argument is passed to registerKeyEvents with it.
            m_dotNetHelper = DotNetObjectReference.Create(this);
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "dialog");
        }

        // évènements donc dispose

        private async Task DisableKeyboardEvents()
        {
            try
            {
                // Runs only if handlers were registered; the reference is disposed after the
                // JavaScript side is told to stop.
                if (m_dotNetHelper != null)
                {
                    await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
                    m_dotNetHelper.Dispose();
                }
            }
            catch (Exception e)
            {
                //erreur
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString());
            }
        }
        [JSInvokable]
        public async void OnKeyDown(string key)
        {

        }

        /// <summary>
        /// Created in InitKeyboardEvents and disposed in DisableKeyboardEvents.
        /// </summary>
        private DotNetObjectReference<DialogRechercheArticles> m_dotNetHelper;

        /// <summary>
        /// True while an arrow-key move is awaiting the grid; key events arriving in that time are
        /// dropped, not queued.
        /// </summary>
        private bool isSelecting = false;

        [JSInvokable("FlecheHaut_clicked")]
        public async void FlecheHaut_clicked()
        {
            // These async void handlers can overlap across awaits, so a second key press returns
            // at once while a move is in progress.
            lock (_lock)
            {
                if (isSelecting)
                    return;
                isSelecting = true;
            }

            try
            {
                List<Article> rows = await m_grid.GetCurrentViewRecordsAsync();
                if (rows != null && rows.Count > 0)
                {


                    // Stops at the first row: with index 0 nothing happens.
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
                //erreur
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                // Released in finally so an exception does not leave arrow keys blocked.
                lock (_lock)
                {
                    isSelecting = false;
                }
            }
        }

        [JSInvokable("FlecheBas_clicked")]
        public async void FlecheBas_clicked()
        {
            lock (_lock)
            {
                if (isSelecting)
                    return;
                isSelecting = true;
            }

            try
            {
                List<Article> rows = await m_grid.GetCurrentViewRecordsAsync();
                if (rows != null && rows.Count > 0)
                {

                    //numero de la ligne courante
                    if (m_index_ligne_selection < rows.Count - 1)
                    {
                        // Stops at the last row: with 5 rows the index stops at 4.
                        m_index_ligne_selection++;
                        await m_grid.SelectRowAsync(m_index_ligne_selection);
                        await m_search_textBox.FocusAsync();
                    }


                }
            }
            catch (Exception ex)
            {
                //erreur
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

        [JSInvokable("FlecheGauche_clicked")]
        public async void FlecheGauche_clicked()
        {
            try
            {

            }
            catch (Exception ex)
            {
                //erreur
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
                //erreur
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Enter from the JavaScript handler validates the current grid selection, as a
        /// double-click would.
        /// </summary>
        [JSInvokable("Enter_Press")]
        public async void Enter_Press()
        {
            try
            {
                // Valider is started here without being awaited.
                Valider();
            }
            catch (Exception ex)
            {
                //erreur
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
    }

}
