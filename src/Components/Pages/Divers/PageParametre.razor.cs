/*
 * Lets a user view and save site parameters and, when allowed, enter, test and save the database
 * connection settings held by ParametresService. On initialization the page subscribes to
 * navigation changes and loads its state from ParametresService, UtilisateurService and the
 * authentication provider. Leaving the page or disposing it runs the same teardown, which
 * unsubscribes and releases the cancellation source. Testing and validating the connection both
 * require the server address, instance and catalogue to be non-empty, and raise m_showError
 * otherwise. Every failure goes to ClassErreur.AfficheErreur with a return to login requested.
 */
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Account;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Popups;
using static System.Collections.Specialized.BitVector32;
using static System.Net.WebRequestMethods;

namespace BraleZo.Siteweb.Components.Pages.Divers
{
    [AllowAnonymous]
    public partial class PageParametre : IDisposable
    {
        [Inject] HttpClient httpClient { get; set; } = default!;
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;
        [Inject] private CircuitStateService CircuitStateService { get; set; } = default!;
        [Inject] private IUpdateService UpdateService { get; set; } = default!;
        [Inject] private IMessageService MessageService { get; set; } = default!;
        [Inject] private PDFService PDFService { get; set; } = default!;
        [Inject] private ODSService ODSService { get; set; } = default!;
        [Inject] private CSVService CSVService { get; set; } = default!;
        [Inject] private ExcelService ExcelService { get; set; } = default!;
        [Inject] private IEmailService EmailService { get; set; } = default!;
        [Inject] private IFileDownloadService FileDownloadService { get; set; } = default!;
        [Inject] IJSRuntime JSRuntime { get; set; } = default!;
        [Inject] private ProtectedSessionStorage ProtectedSessionStore { get; set; } = default!;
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
        [Inject] private Blazored.LocalStorage.ILocalStorageService LocalStorage { get; set; } = default!;
        [Inject] HttpClient HttpClient { get; set; } = null!;
        [Inject] CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; } = null!;
        [Inject] private SfDialogService DialogSfService { get; set; } = default!;

        
        /// <summary>
        /// Filled from ParametresService in ChargerPage and handed back in SaveParametres; it is
        /// null until ChargerPage has run.
        /// </summary>
        private Parametres m_parametres = null!;
        /// <summary>
        /// Set true when TestConnection or ValiderParametresConnexion find any of the three
        /// connection fields empty, and cleared when all three are filled.
        /// </summary>
        private bool m_showError = false;
        /// <summary>
        /// Passed as the timeout argument of DataService.TestConnectionAsync, in whatever unit that
        /// method expects.
        /// </summary>
        private int m_timeout = 5000;
        private bool m_isTestingConnection;
        /// <summary>
        /// Has three states: null means there is no result yet or a test is running, and true or
        /// false is the outcome of the last completed test.
        /// </summary>
        private bool? m_connectionTestResult;
        /// <summary>
        /// Computed once in ChargerPage; the rule for it is explained there.
        /// </summary>
        private bool m_afficher_params_connexion = false;

        /// <summary>
        /// Only cancelled and disposed in FermerPage, which accepts it being null or already
        /// disposed.
        /// </summary>
        private CancellationTokenSource? m_cancellationToken { get; set; }
        private AuthenticationState? authState;

        private bool m_isloading = false;
        /// <summary>
        /// Every assignment triggers StateHasChanged, so setting it true before loading and false
        /// in finally re-renders the page both times.
        /// </summary>
        private bool m_isLoading
        {
            get { return m_isloading; }
            set { m_isloading = value; StateHasChanged(); }
        }

        //==== Gestionnaire d'évènement à l'initialisation de la page
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();

                // Unsubscribed in FermerPage; while the handler stays attached, the
                // NavigationManager keeps a reference to this page and goes on calling it.
                NavigationManager.LocationChanged += OnLocationChanged;

                // ChargerPage is async void, so this call is not awaited. Initialization continues
                // once ChargerPage reaches its first await, and ChargerPage's own catch handles
                // its errors, not the catch below.
                ChargerPage();
            }
            catch (Exception ex) { await ClassErreur.AfficheErreur(this.DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), traiteErreur: false, retour_login: true); }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (firstRender)
                {
                }
            }
            catch (System.Exception e) { await ClassErreur.AfficheErreur(this.DialogService, "Erreur", e.ToString(), traiteErreur: false, retour_login: true); }
        }

        //==== Gestionnaire d'évènement lors de la fermeture de la page
        private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        {
            try
            {
                // The same teardown also runs from Dispose. FermerPage can run more than once,
                // because removing an absent handler does nothing and the token is nulled after
                // disposal.
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(this.DialogService, "Erreur lors de la fermeture de page", ex.ToString(), traiteErreur: false, retour_login: true);
            }
        }

        //==== Destruction de la page
        public async void Dispose()
        {
            try
            {
                FermerPage();
            }
            catch (Exception e) { await ClassErreur.AfficheErreur(this.DialogService, "Erreur", e.ToString(), traiteErreur: false, retour_login: true); }
        }

        //==== Fermer la page
        private async void FermerPage()
        {
            try
            {
                // Désinscrire du gestionnaire d'évènement
                NavigationManager.LocationChanged -= OnLocationChanged;

                // Null either because no source was ever set here or because an earlier FermerPage
                // call already released it.
                if (m_cancellationToken != null)
                {
                    try
                    {
                        // Cancels only if the source is not already cancelled. An
                        // ObjectDisposedException from a source disposed elsewhere is swallowed,
                        // so the dispose and null-out below still run.
                        if (!m_cancellationToken.IsCancellationRequested && !m_cancellationToken.Token.IsCancellationRequested)
                            m_cancellationToken.Cancel();
                    }
                    catch (ObjectDisposedException) { }
                    m_cancellationToken.Dispose();
                    // Nulling the field makes a second FermerPage call skip this block.
                    m_cancellationToken = null;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(this.DialogService, "Erreur lors de la fermeture de page", ex.ToString(), traiteErreur: false, retour_login: true);
            }
        }

        #region "Méthodes"

        //==== Initialiser les parametres par defaut
        private async void ChargerPage()
        {
            try
            {
                // Assigns through the property so the loading state is shown before any work
                // starts.
                m_isLoading = true;
                // The next statement works like this when the connection parameters are already
                // valid: a user whose Util_niveau is 0 or 1 still sees the connection fields, and
                // a user at level 2 does not. If util_site_utilisateur is null, the lifted
                // comparison is false, so only m_params_connexion_ok == false can show the fields.
                m_parametres = ParametresService.m_Parametres;

                // Affiche les parametres de connexion si :
                // Les parametres de connexion n'ont pas été saisi ou l'utilisateur est admin
                this.m_afficher_params_connexion = (ParametresService.m_params_connexion_ok == false || (UtilisateurService.utilisateur != null && UtilisateurService.utilisateur.util_site_utilisateur?.Util_niveau <= 1));

                // Stored for ValiderParametresConnexion, which reads it to decide whether to send
                // an authenticated user to the login page.
                this.authState = await this.AuthenticationStateProvider.GetAuthenticationStateAsync();

            }
            catch (Exception ex) { await ClassErreur.AfficheErreur(this.DialogService, "Erreur", ex.ToString(), traiteErreur: false, retour_login: true); }
            finally { m_isLoading = false; }
        }

        //==== Tester la connexion
        private async Task TestConnection()
        {
            try
            {
                // All three values are read directly from ParametresService, not from
                // m_parametres.
                if (!string.IsNullOrEmpty(ParametresService.Bdd_adresse_serveur) && !string.IsNullOrEmpty(ParametresService.Bdd_Instance) && !string.IsNullOrEmpty(ParametresService.Bdd_Catalogue))
                {
                    this.m_showError = false;
                    m_isTestingConnection = true;
                    // Clears the previous result before the call, so no stale outcome is shown
                    // while the test runs.
                    m_connectionTestResult = null;

                    try
                    {
                        m_connectionTestResult = await DataService.TestConnectionAsync(ParametresService.Bdd_adresse_serveur, ParametresService.Bdd_Instance, ParametresService.Bdd_Catalogue, m_timeout);
                    }
                    finally
                    {
                        // Placed in finally so the testing flag is reset even when
                        // TestConnectionAsync throws; the exception then reaches the outer catch.
                        m_isTestingConnection = false;
                    }
                }
                else { this.m_showError = true; }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(this.DialogService, "Erreur", ex.ToString(), traiteErreur: false, retour_login: true);
            }
        }

        //==== Valider les parametres de connexion
        private async void ValiderParametresConnexion()
        {
            try
            {
                if (!string.IsNullOrEmpty(ParametresService.Bdd_adresse_serveur) && !string.IsNullOrEmpty(ParametresService.Bdd_Instance) && !string.IsNullOrEmpty(ParametresService.Bdd_Catalogue))
                {
                    // authState is still null if ChargerPage has not yet finished its await or has
                    // failed, and in that case no redirect happens.
                    if (this.authState != null && authState.User.Identity.IsAuthenticated)
                    {
                        // The navigation is requested before the configuration is written by the
                        // statements that follow.
                        NavigationManager.NavigateTo("/Account/Login", false, false);
                    }
                    this.m_showError = false;
                    // Saves the same three values that were checked above.
                    ParametresService.Sauvegarder_Fichier_Configuration(ParametresService.Bdd_adresse_serveur, ParametresService.Bdd_Instance, ParametresService.Bdd_Catalogue);
                }
                else { this.m_showError = true; }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(this.DialogService, "Erreur", ex.ToString(), traiteErreur: false, retour_login: true);
            }
        }

        //==== Gestionnaire d'évènement pour sauvegarder les parametres
        private void SaveParametres()
        {
            // Has no check or error handling of its own, so any exception from the service
            // propagates to the caller.
            ParametresService.SaveParametres(m_parametres);
        }

        #endregion "Méthodes"
    }
}
