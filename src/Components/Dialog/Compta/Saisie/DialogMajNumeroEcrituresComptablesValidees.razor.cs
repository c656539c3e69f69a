/*
 * Shows a MudBlazor dialog that fetches accounting entries through
 * EcritureComptable.RecupererEcrituresNonValidesPourNumerotation, numbers them through
 * EcritureComptable.NumeroterEcrituresValides, and closes itself once numbering succeeds. On
 * initialization it subscribes to navigation changes and starts ChargerPage without awaiting it.
 * ChargerPage fetches the list, then numbers it at once when m_numeroter is true, or closes the
 * dialog right away when the list is empty. The numbering code reports progress through a callback
 * that updates the two counters and the circular progress bar. The fetch and the numbering share
 * one CancellationTokenSource field and the m_isLoading flag, and FermerPage, run on navigation or
 * disposal, cancels and releases that token source.
 */
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using MudBlazor;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;


namespace BraleZo.Siteweb.Components.Dialog.Compta.Saisie
{
    /// <summary>
    /// Implements IDisposable so that Blazor calls Dispose when the dialog leaves the render tree,
    /// which runs the same cleanup as a navigation.
    /// </summary>
    public class DialogMajNumeroEcrituresComptablesValidees : ComponentBase, IDisposable
    {
        #region Déclaration attributs

        /// <summary>
        /// Shared by the fetch and the numbering: each one assigns a new source with its own
        /// timeout, and FermerPage cancels, disposes and nulls whichever source is current.
        /// </summary>
        private CancellationTokenSource m_cancellationToken;

        /// <summary>
        /// Supplied by the MudBlazor dialog provider that opened this component; Valider and Cancel
        /// use it to close the dialog with an OK or a canceled result.
        /// </summary>
        [CascadingParameter]
        private MudDialogInstance MudDialog { get; set; }

        /// <summary>
        /// When true (the default), numbering starts by itself as soon as the entries are fetched.
        /// When false, the dialog only shows the count and waits for the button.
        /// </summary>
        [Parameter]
        public bool m_numeroter { get; set; } = true;

        /// <summary>
        /// Drives the progress bar's Visible parameter; it is true only while
        /// NumeroterEcrituresValides is running.
        /// </summary>
        private bool m_progressBar_visible { get; set; }

        /// <summary>
        /// Stays null until the first fetch; ChargerPage treats null as "not loaded yet" and is the
        /// only caller of the fetch.
        /// </summary>
        private System.Collections.Generic.List<EcritureComptable> liste_ecr;

        /// <summary>
        /// Set to the fetched count, then overwritten by the max that each progress callback sends;
        /// it is also the progress bar's Maximum.
        /// </summary>
        private int m_nb_ecr_a_numeroter = 0;

        /// <summary>
        /// Count already numbered, as reported by the progress callback; it is also the progress
        /// bar's Value.
        /// </summary>
        private int m_nb_ecr_num = 0;

        private bool m_isloading = false;
        /// <summary>
        /// The setter re-renders on every change so the view follows the loading state. The guard
        /// in NumeroterEcrituresValides reads the backing field directly.
        /// </summary>
        private bool m_isLoading
        {
            get { return m_isloading; }
            set { m_isloading = value; StateHasChanged(); }
        }

        #endregion

        #region Services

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
        private Blazored.LocalStorage.ILocalStorageService LocalStorage { get; set; }

        [Inject]
        private HttpClient HttpClient { get; set; }

        [Inject]
        private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }

        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; }

        [Inject]
        private Syncfusion.Blazor.Popups.SfDialogService DialogSfService { get; set; }

        #endregion

        #region Initialisation


        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();

                // Unsubscribed in FermerPage; without that, the NavigationManager would keep
                // calling this component after it is gone.
                NavigationManager.LocationChanged += OnLocationChanged;
                // ChargerPage is async void, so initialization finishes before loading does. The
                // first render shows zero counts, and exceptions from loading are caught inside
                // ChargerPage rather than by the catch below.
                ChargerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,
                    "Erreur lors de l'initialisation de la page", ex.ToString(),
                    false, true, false);
            }
            return;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {

                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,
                    "Erreur", ex.ToString(), false, true, false);
            }
            return;
        }

        /// <summary>
        /// Leaving the page runs the cleanup even when the dialog itself has not been disposed yet.
        /// </summary>
        private async void OnLocationChanged(object sender,
            LocationChangedEventArgs e)
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,
                    "Erreur lors de la fermeture de page", ex.ToString(),
                    false, true, false);
            }
            return;
        }

        public async void Dispose()
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,
                    "Erreur", ex.ToString(), false, true, false);
            }
            return;
        }

        /// <summary>
        /// Can run more than once (navigation, then disposal). Removing an absent handler does
        /// nothing, and the null check skips the token source once it has been released.
        /// </summary>
        private async void FermerPage()
        {
            try
            {
                NavigationManager.LocationChanged -= OnLocationChanged;

                // Annule les tâches async
                if (m_cancellationToken != null)
                {
                    try
                    {
                        if (!m_cancellationToken.IsCancellationRequested)
                        {
                            if (!m_cancellationToken.Token.IsCancellationRequested)
                            {
                                // Cancelling makes the pending fetch or numbering observe its
                                // token and stop early instead of waiting for its timeout.
                                m_cancellationToken.Cancel();
                            }
                        }
                    }
                    catch (ObjectDisposedException)
                    {

                    }
                    // Disposed even when Cancel threw ObjectDisposedException, then nulled so that
                    // a later call skips this block.
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,
                    "Erreur lors de la fermeture de page", ex.ToString(),
                    false, true, false);
            }
            return;
        }


        #endregion


        #region Affichage

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The dialog's body and footer are passed as RenderFragment parameters built by the
            // two methods below; the title area gets the theme CSS classes.
            builder.OpenComponent<MudBlazor.MudDialog>(0);
            builder.AddComponentParameter(1, "TitleClass", "background-theme texte-color-theme");
            builder.AddComponentParameter(2, "DialogContent", new RenderFragment(ContenuDialogue));
            builder.AddComponentParameter(3, "DialogActions", new RenderFragment(ActionsDialogue));
            builder.CloseComponent();
        }

        /// <summary>
        /// Nests a fixed MudContainer and a MudGrid without spacing around the items written by
        /// GrilleDialogue.
        /// </summary>
        private void ContenuDialogue(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudContainer>(0);
            builder.AddComponentParameter(1, "Fixed", true);
            builder.AddComponentParameter(2, "ChildContent", new RenderFragment(contenu =>
            {
                contenu.OpenComponent<MudGrid>(3);
                contenu.AddComponentParameter(4, "Spacing", 0);
                contenu.AddComponentParameter(5, "ChildContent", new RenderFragment(GrilleDialogue));
                contenu.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Each MudItem uses its own block of sequence numbers (0, 10, 20 and so on) so every frame
        /// keeps a fixed, distinct sequence number for Blazor's diffing.
        /// </summary>
        private void GrilleDialogue(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudItem>(0);
            builder.AddComponentParameter(1, "sm", 12);
            builder.AddComponentParameter(2, "ChildContent", new RenderFragment(item =>
                item.AddMarkupContent(3, "<p class=\"fw-bold\">MISE A JOUR DES NUMEROS DES ECRITURES COMPTABLES</p>")));
            builder.CloseComponent();

            builder.OpenComponent<MudItem>(10);
            builder.AddComponentParameter(11, "sm", 6);
            builder.AddComponentParameter(12, "ChildContent", new RenderFragment(item =>
                item.AddMarkupContent(13, "<p>Nombre d'écritures à numéroter :</p>")));
            builder.CloseComponent();

            builder.OpenComponent<MudItem>(20);
            builder.AddComponentParameter(21, "sm", 6);
            builder.AddComponentParameter(22, "ChildContent", new RenderFragment(item =>
            {
                item.OpenElement(23, "p");
                // Read on every render, so each StateHasChanged from the progress callback
                // refreshes this number.
                item.AddContent(24, m_nb_ecr_a_numeroter);
                item.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudItem>(30);
            builder.AddComponentParameter(31, "sm", 6);
            builder.AddComponentParameter(32, "ChildContent", new RenderFragment(item =>
                item.AddMarkupContent(33, "<p>Nombre d'écritures numérotées :</p>")));
            builder.CloseComponent();

            builder.OpenComponent<MudItem>(40);
            builder.AddComponentParameter(41, "sm", 6);
            builder.AddComponentParameter(42, "ChildContent", new RenderFragment(item =>
            {
                item.OpenElement(43, "p");
                item.AddContent(44, m_nb_ecr_num);
                item.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudItem>(50);
            builder.AddComponentParameter(51, "xs", 12);
            builder.AddComponentParameter(52, "sm", 12);
            builder.AddComponentParameter(53, "style", "align-content: end;");
            builder.AddComponentParameter(54, "ChildContent", new RenderFragment(item =>
            {
                item.OpenComponent<MudButton>(55);
                item.AddComponentParameter(56, "Variant", Variant.Filled);
                item.AddComponentParameter(57, "Class", "btn-theme");
                // A click runs the same numbering as the automatic start; the m_isloading guard
                // ignores clicks while a fetch or a numbering is running.
                item.AddComponentParameter(58, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, NumeroterEcrituresValides));
                item.AddComponentParameter(59, "ChildContent", new RenderFragment(bouton =>
                {
                    bouton.OpenElement(60, "span");
                    bouton.AddAttribute(61, "class", "icon-with-space");
                    bouton.OpenComponent<MudIcon>(62);
                    bouton.AddComponentParameter(63, "Icon", "<g><rect fill=\"none\" height=\"24\" width=\"24\" x=\"0\"/></g><g><g><g><path d=\"M21,10.12h-6.78l2.74-2.82c-2.73-2.7-7.150-2.8-9.88-0.1c-2.73,2.71-2.73,7.08,0,9.79s7.15,2.71,9.88,0 C18.32,15.65,19,14.08,19,12.1h2c0,1.98-0.88,4.55-2.64,6.29c-3.51,3.48-9.21,3.48-12.72,0c-3.5-3.47-3.53-9.11-0.02-12.58 s9.14-3.47,12.65,0L21,3V10.12z M12.5,8v4.25l3.5,2.08l-0.72,1.21L11,13V8H12.5z\"/></g></g></g>");
                    bouton.AddComponentParameter(64, "Size", Size.Small);
                    bouton.CloseComponent();
                    bouton.CloseElement();
                    bouton.AddMarkupContent(65, "<p>Numéroter les écritures validées</p>");
                }));
                item.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudItem>(70);
            builder.AddComponentParameter(71, "sm", 12);
            builder.AddComponentParameter(72, "ChildContent", new RenderFragment(item =>
            {
                item.OpenComponent<Syncfusion.Blazor.ProgressBar.SfProgressBar>(73);
                item.AddComponentParameter(74, "Type", Syncfusion.Blazor.ProgressBar.ProgressType.Circular);
                // The counters are cast to double to match the progress bar's double parameters.
                // For example, with 80 entries and 20 numbered, the bar shows 20 on a 0 to 80
                // range.
                item.AddComponentParameter(75, "Value", (double)m_nb_ecr_num);
                item.AddComponentParameter(76, "Minimum", 0d);
                item.AddComponentParameter(77, "Maximum", (double)m_nb_ecr_a_numeroter);
                item.AddComponentParameter(78, "TrackThickness", 12d);
                item.AddComponentParameter(79, "ProgressThickness", 12d);
                item.AddComponentParameter(80, "Visible", m_progressBar_visible);
                item.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The footer holds only the "Annuler" button, which closes the dialog as canceled through
        /// Cancel.
        /// </summary>
        private void ActionsDialogue(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddComponentParameter(1, "Class", "btn-theme");
            builder.AddComponentParameter(2, "Color", Color.Primary);
            builder.AddComponentParameter(3, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddComponentParameter(4, "ChildContent", new RenderFragment(bouton =>
                bouton.AddContent(5, "Annuler")));
            builder.CloseComponent();
        }

        #endregion


        #region Evènements

        /// <summary>
        /// Called only from OnInitializedAsync; being async void, any exception that is not caught
        /// here would not reach the caller.
        /// </summary>
        private async void ChargerPage()
        {
            this.m_isLoading = true;

            try
            {
                if (liste_ecr == null)
                {
                    await this.RecupEcrituresValides();
                    if (this.m_numeroter)
                    {
                        if (this.liste_ecr.Count == 0)
                        {
                            // Nothing is left to number, so the dialog closes with an OK result.
                            // The task is discarded, and Valider catches errors from Close itself.
                            _ = this.Valider();
                        }
                        else
                        {
                            // Awaited so that the finally below clears m_isLoading only after
                            // numbering has ended. RecupEcrituresValides has already reset the
                            // flag, which lets the guard in NumeroterEcrituresValides pass.
                            await this.NumeroterEcrituresValides();
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,
                    "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                this.m_isLoading = false;
            }

            return;
        }

        private async Task RecupEcrituresValides()
        {
            try
            {
                this.m_isLoading = true;
                m_cancellationToken = new CancellationTokenSource();
                // The fetch is cancelled after 30 seconds, or earlier if FermerPage cancels the
                // source.
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(30));

                this.liste_ecr = await EcritureComptable.RecupererEcrituresNonValidesPourNumerotation
                    (DataService, DialogService, m_cancellationToken.Token);


                // Shown as "Nombre d'écritures à numéroter" until the first progress callback
                // replaces it.
                this.m_nb_ecr_a_numeroter = this.liste_ecr.Count;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,
                    "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                this.m_isLoading = false;
                // Renders once more so the fetched count appears, even when the flag was already
                // false.
                StateHasChanged();
            }

            return;
        }

        private async Task NumeroterEcrituresValides()
        {
            // Kept in a variable because removing a delegate needs an equal one; a second lambda
            // written in finally would be a different delegate and would stay subscribed.
            Action<int, int> majProgression = (max, progress) => UpdateProgress(max, progress);

            // Rejects a second run while loading is in progress, for example a click during the
            // automatic numbering started by ChargerPage.
            if (this.m_isloading)
            {
                return;
            }

            try
            {
                this.m_isLoading = true;
                this.m_progressBar_visible = true;
                m_cancellationToken = new CancellationTokenSource();
                // Numbering gets a 300-second limit, ten times the fetch timeout.
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(300));

                // OnProgressUpdate on EcritureComptable holds this flow's subscriber until it is
                // removed, so the removal in finally must run on success, error and cancellation
                // alike.
                EcritureComptable.OnProgressUpdate.Value += majProgression;

                // Numbers the list fetched earlier. While it runs, the subscribed callback updates
                // the counters through UpdateProgress.
                await EcritureComptable.NumeroterEcrituresValides(this.liste_ecr, DataService,
                    DialogService, m_cancellationToken.Token);

                // Reached only when numbering finished without throwing; on an error the dialog
                // stays open and shows the message instead.
                await this.Valider();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,
                    "Erreur", ex.ToString(), false, true, false);
            }
            finally
            {
                EcritureComptable.OnProgressUpdate.Value -= majProgression;
                this.m_isLoading = false;
                this.m_progressBar_visible = false;
                // Renders once more so the hidden progress bar and the final counts appear.
                StateHasChanged();
            }

            return;
        }

        /// <summary>
        /// Called from the numbering code through its progress callback. Example: (120, 45) shows 45 of
        /// 120 and draws the bar at 37.5 %.
        /// </summary>
        private async void UpdateProgress(int max, int progress)
        {
            try
            {
                this.m_nb_ecr_a_numeroter = max;
                this.m_nb_ecr_num = progress;
                // The callback may come from outside the component's render flow, and this
                // re-render shows the new counts and the new bar position.
                this.StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,
                    "Erreur", ex.ToString(), false, true, false);
            }

            return;
        }

        private async Task Valider()
        {
            try
            {
                // Close gives the caller an OK result, unlike Cancel, which marks the dialog as
                // canceled.
                MudDialog.Close();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,
                    "Erreur", ex.ToString(), false, true, false);
            }
            return;
        }

        private async void Cancel()
        {
            try
            {
                // Marks the dialog result as canceled. The token source is cancelled later by
                // Dispose when the dialog is removed.
                MudDialog.Cancel();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,
                    "Erreur", ex.ToString(), false, true, false);
            }
            return;
        }

        #endregion
    }
}
