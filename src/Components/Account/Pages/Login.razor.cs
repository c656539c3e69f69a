/*
 * Serves the anonymous sign-in page at /Account/Login. It checks a login, a password and a key
 * read from an uploaded text file, then issues an authentication cookie. On initialisation it
 * sends the user to /parametre when connection parameters are not ready. It reads returnUrl from
 * the query string and reloads already-authenticated users onto /accueil. Otherwise it loads the
 * company name. A valid submit runs ValideConnexion, which signs in, loads rights and access
 * through RecupDonneesUtil, writes a connection journal row through envoieJourn, stores the user,
 * sets theme colours and redirects. The shared m_cancellationToken is cancelled and disposed by
 * FermerPage on the first location change or on disposal.
 */
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Account.Shared;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq.Expressions;
using System.Security.Claims;

namespace BraleZo.Siteweb.Components.Account.Pages
{
    /// <summary>
    /// AllowAnonymous lets users without a cookie reach the page, which is rendered inside
    /// AccountLayout.
    /// </summary>
    [AllowAnonymous]
    [Layout(typeof(Shared.AccountLayout))]
    [Route("/Account/Login")]
    public class Login : ComponentBase, IDisposable
    {
        #region proprietes

#pragma warning disable NonNull // Avertissement sur valeurs potentiellement nulles
#pragma warning disable IDE0051

        /// <summary>
        /// These properties are filled by dependency injection before OnInitializedAsync runs,
        /// which is why the nullable warnings around them are disabled.
        /// </summary>
        [Inject]
        private IDataService DataService { get; set; }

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
        private MudBlazor.ISnackbar Snackbar { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        [Inject]
        private IHttpContextAccessor HttpContextAccessor { get; set; }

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
        private Blazored.LocalStorage.ILocalStorageService LocalStorage { get; set; }

        [Inject]
        private HttpClient HttpClient { get; set; }

        [Inject]
        private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }

        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; }

        [Inject]
        private IdentityRedirectManager m_redirectManager { get; set; }

        [Inject]
        private Syncfusion.Blazor.Popups.SfDialogService DialogSfService { get; set; }

        [Inject]
        private SocieteService SocieteService { get; set; }

        /// <summary>
        /// When the form is posted, this model is bound from the posted fields. The initializer
        /// gives a non-null empty model on a plain GET.
        /// </summary>
        [SupplyParameterFromForm] private InputModel m_input { get; set; } = new();
        /// <summary>
        /// Set by each failure path and handed to StatusMessage on the next render.
        /// </summary>
        private string? m_messageErreur;
        /// <summary>
        /// Raised before fetching the company name and lowered in the finally block of
        /// RecupNomSocieteAsync, whether or not a fetch ran.
        /// </summary>
        private bool m_isLoading = true;
        /// <summary>
        /// OnInitializedAsync declares a local with the same name, which shadows this cascaded
        /// value there.
        /// </summary>
        [CascadingParameter] public Task<AuthenticationState>? authState { get; set; }
        /// <summary>
        /// Shared by RecupNomSocieteAsync, RecupDonneesUtil and envoieJourn. Each assigns a new
        /// source to it, and FermerPage cancels and disposes whichever one it holds at the time.
        /// </summary>
        private CancellationTokenSource m_cancellationToken;

        [CascadingParameter]
        public HttpContext? HttpContext { get; set; }

        public string? m_nom_societe { get; set; } = null;
        /// <summary>
        /// The raw query value, used as a redirect target only after EstUrlLocale accepts it.
        /// </summary>
        private string? m_returnUrl;
        #endregion

#pragma warning restore NonNull // Restaure avertissement sur valeurs potentiellement nulles
#pragma warning restore IDE0051

        /// <summary>
        /// Chargement de la page
        /// </summary>
        /// <returns></returns>
        protected override async Task OnInitializedAsync()
        {
            // Enregistrer l'événement
            NavigationManager.LocationChanged += OnLocationChanged;

            // Récupération des paramètres de connexion
            if (!ParametresService.m_params_connexion_ok)
            {
                // The LocationChanged handler is already attached at this point, so FermerPage
                // still detaches it after this redirect.
                m_redirectManager.RedirectTo("/parametre");
                return;
            }

            // Récupérer le returnUrl depuis les paramètres de requête
            var uri = new Uri(NavigationManager.Uri);
            // ParseQueryString URL-decodes values, so "?returnUrl=%2Fcomptes" yields "/comptes". A
            // missing key yields null.
            var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
            m_returnUrl = query["returnUrl"];

            // Reads the custom provider directly instead of awaiting the cascaded authState.
            var authState = await CustomAuthenticationStateProvider.GetAuthenticationStateAsync();
            var user = authState.User;

            Console.WriteLine($"[Login] Utilisateur authentifié: {user.Identity?.IsAuthenticated}");

            // Si utilisateur déjà connecté, rediriger
            if (user.Identity?.IsAuthenticated == true)
            {
                // Forcer une mise à jour de l'état d'authentification
                Console.WriteLine("[Login] Mise à jour de l'état d'authentification...");
                // The provider is notified before leaving, then the code waits 500 ms.
                await CustomAuthenticationStateProvider.NotifyAuthenticationStateChangedAsync();

                await Task.Delay(500); // Petite pause pour assurer la synchronisation

                Console.WriteLine("[Login] Redirection vers /accueil");
                // forceLoad makes the browser request /accueil from the server instead of
                // navigating client-side.
                NavigationManager.NavigateTo("/accueil", forceLoad: true);

                return;
            }

            // Reached only by users who are not authenticated.
            await RecupNomSocieteAsync();
        }

        /// <summary>
        /// After the first location change, including the redirect at the end of ValideConnexion,
        /// FermerPage detaches this handler, so later changes do not reach it.
        /// </summary>
        private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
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
        /// Calls FermerPage a second time. Removing an event handler that is no longer attached
        /// does nothing, and the token field is already null after a first run, so the repeat has
        /// no further effect.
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
        /// Detaches the event first, then cancels and releases any pending token. The field is set
        /// to null so a later call skips the token block.
        /// </summary>
        private async void FermerPage()
        {
            try
            {
                // Désenregistrer l'événement
                NavigationManager.LocationChanged -= OnLocationChanged;

                // Annulation de la recherche
                if (m_cancellationToken != null)
                {
                    // envoieJourn disposes its source in a using block but leaves the field
                    // pointing at it. Cancel on that disposed source throws
                    // ObjectDisposedException, which is ignored here. Dispose can be called again
                    // without error.
                    try
                    {
                        if (!m_cancellationToken.IsCancellationRequested)
                        {
                            m_cancellationToken.Cancel();
                        }
                    }
                    catch (ObjectDisposedException)
                    {

                    }
                    finally
                    {
                        m_cancellationToken.Dispose();
                        m_cancellationToken = null;
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Fetches only when SocieteService has no name yet and the parameters are loaded with a
        /// valid connection. Otherwise nothing is fetched, but the finally block still lowers
        /// m_isLoading and re-renders.
        /// </summary>
        private async Task RecupNomSocieteAsync()
        {
            try
            {
                // Charger le nom de la société depuis le service
                if (string.IsNullOrEmpty(SocieteService.m_NomSociete)) // Ne charger que si pas déjà fait
                {
                    m_isLoading = true;
                    // Récupérer les infos de la société
                    if (ParametresService.m_Parametres != null && ParametresService.m_params_connexion_ok)
                    {
                        // The source cancels itself after Constantes.m_timeOut_requete seconds.
                        // For example, a value of 30 bounds the fetch to 30 seconds.
                        m_cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                        SocieteService.InvalidateCache();
                        await SocieteService.RecupNomSocieteAsync(m_cancellationToken.Token);

                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is kept here. The data helpers further down keep the
                // full exception text.
                m_messageErreur = $"Erreur: {ex.Message}";
            }
            finally
            {
                m_isLoading = false;
                // Re-renders so the company heading in ConstruireFormulaire appears once the name
                // is known.
                StateHasChanged();
            }
        }


        /// <summary>
        /// Runs through OnValidSubmit, so the Required checks on login and password have already
        /// passed. The file has no validation attribute, hence the explicit check below.
        /// </summary>
        private async Task ValideConnexion()
        {
            try
            {
                if (m_input.m_fichiers == null || m_input.m_fichiers.Count == 0)
                {
                    m_messageErreur = "Erreur: Merci de sélectionner le fichier contenant votre clé de sécurité.";
                    return;
                }

                // Any further selected files are ignored.
                var fichier = m_input.m_fichiers[0];

                using (var reader = new StreamReader(fichier.OpenReadStream()))
                {
                    // The whole file content, including any trailing newline, is passed as the key
                    // without trimming.
                    string m_cle = await reader.ReadToEndAsync();

                    // A local source separate from m_cancellationToken, so FermerPage cannot
                    // cancel the sign-in call. It is disposed when the block ends.
                    using (var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(Constantes.m_timeOut_requete)))
                    {
                        Classe.Divers.Utilisateur_siteweb? utilisateur = await AuthService.SignInAsync(m_input.m_identifiant, m_input.m_mdp, m_cle, cancellationTokenSource.Token);

                        // A null user covers any rejected part. The message deliberately does not
                        // say whether the login, password or key was wrong.
                        if (utilisateur == null)
                        {
                            m_messageErreur = "Erreur: Identifiants ou clé de sécurité incorrects. Merci de vérifier vos informations et votre fichier contenant la clé de sécurité.";
                            return;
                        }

                        // Création des claims de l'utilisateur
                        var claims = new List<Claim>
                        {
                            new Claim(ClaimTypes.Name, utilisateur.util_site_utilisateur.Util_login),
                            new Claim(ClaimTypes.Role, Enum.GetName(typeof(Constantes.UTILISATEUR_ROLE), utilisateur.util_site_utilisateur.Util_niveau)!),
                            new Claim("niveau", utilisateur.util_site_utilisateur.Util_niveau.ToString()!),
                            new Claim("util_coul", utilisateur.util_coul2.ToString()!)
                        };

                        // Giving the identity an authentication type (the cookie scheme) makes
                        // IsAuthenticated true for the resulting principal.
                        var claimsIdentity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);

                        // A persistent cookie survives browser restarts. ExpiresUtc is now plus
                        // Constantes.m_duree_validation_cookie_util hours, so a value of 8 gives
                        // UtcNow + 8 h. AllowRefresh permits the handler to renew it. Enum.GetName
                        // returns null when Util_niveau matches no named role, and the Claim
                        // constructor then throws, which lands in the general catch below.
                        var authProperties = new AuthenticationProperties
                        {
                            IsPersistent = true,
                            AllowRefresh = true,
                            ExpiresUtc = DateTimeOffset.UtcNow.AddHours(Constantes.m_duree_validation_cookie_util)
                        };

                        // Set authentication cookie
                        await HttpContextAccessor.HttpContext!.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme,
                            new ClaimsPrincipal(claimsIdentity), authProperties);

                        // Writing the cookie needs a live HTTP response, as with this form's
                        // multipart post. The null-forgiving operator on HttpContext suppresses
                        // only the warning, so a null context would raise an exception into the
                        // general catch.
                        CustomAuthenticationStateProvider.ForceUpdateAuthenticationState();

                        // Held for RecupDonneesUtil and envoieJourn, and stored once they have filled it
                        UtilisateurService.utilisateur = utilisateur;

                        // Datas Util : duc ua
                        await RecupDonneesUtil();

                        //Envoie du journal de conxion

                        await envoieJourn();

                        // Store user info
                        await UtilisateurService.SetUtilisateur(utilisateur);

                        // Apply theme
                        ThemeService.Couleur = (utilisateur.util_coul2.HasValue ? Constantes.RgbIntVersHex(utilisateur.util_coul2.Value) : Constantes.Couleur_defaut);
                        // A missing background colour falls back to Constantes.Couleur_defaut, and
                        // a missing text colour falls back to white. RecupDonneesUtil and
                        // envoieJourn catch their own exceptions and report through
                        // m_messageErreur, so the sign-in reaches the redirect even when they
                        // fail.
                        ThemeService.Couleur_texte = (utilisateur.util_coul2_texte.HasValue ? Constantes.RgbIntVersHex(utilisateur.util_coul2_texte.Value) : "#FFFFFF");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Covers cancellations that escape the sign-in call. The data helpers handle their
                // own. Returning here skips the redirect so the message is shown.
                m_messageErreur = "Erreur: Temps de réponse dépassé. Veuillez réessayer.";
                return;
            }
            catch (Exception ex)
            {
                m_messageErreur = $"Erreur: {ex.Message}";
                return;
            }

            // Rediriger vers la page demandée ou accueil par défaut
            string destination = string.IsNullOrEmpty(m_returnUrl) || !EstUrlLocale(m_returnUrl) ? "/accueil" : m_returnUrl;
            NavigationManager.NavigateTo(destination, forceLoad: false, replace: false);
        }

        /// <summary>
        /// Resolves the value against the site base and requires the result to start with that
        /// base, ignoring case. With a base ending in "/app/", "/x" resolves to the host root and
        /// fails, "x" stays under /app/ and passes, and "//other-host/x" resolves to another host
        /// and fails.
        /// </summary>
        private bool EstUrlLocale(string url)
        {
            // L'adresse doit rester sous l'adresse de base du site
            if (!Uri.TryCreate(new Uri(NavigationManager.BaseUri), url, out Uri? absolue))
            {
                return false;
            }

            return absolue.AbsoluteUri.StartsWith(NavigationManager.BaseUri, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both queries go out in one batch inside a transaction, and their result sets must be
        /// read in the order of the SQL statements. Rights are replaced only when at least one row
        /// comes back. Access is set only when a row exists. Otherwise the previous values stay.
        /// </summary>
        public async Task RecupDonneesUtil()
        {
            try
            {
                if (UtilisateurService.utilisateur == null)
                {
                    throw new Exception("L'utilisateur ne peut pas être null pour récupérer les données.");
                }

                // The same identifier is matched against duc_id in the first query and ua_util in
                // the second.
                short? utilisateurId = UtilisateurService.utilisateur.util_site_id;

                string sql_combined = 
                                        @"
                                        SELECT duc_cpt_debut, duc_cpt_fin
                                        FROM droit_util_compta
                                        WHERE duc_id = @utilisateurId;

                                        SELECT *
                                        FROM util_acces
                                        WHERE ua_util = @utilisateurId;
                                        ";

                var param = new { utilisateurId };

                // Créer le token d'annulation pour le timeout
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                await DataService.BeginTransactionAsync();

                // The current transaction is passed explicitly so the batch runs inside the
                // transaction begun above.
                var currentTransaction = DataService.m_currentTransaction;

                using (var multi = await DataService.QueryMultipleAsync(sql_combined, m_cancellationToken.Token, param, currentTransaction))
                {
                    // Traiter les résultats du premier ensemble de résultats
                    var droits = await multi.ReadAsync<Droit_Util_Compta>();
                    if (droits != null && droits.Any())
                    {
                        UtilisateurService.utilisateur.Droit = droits.ToList();
                    }

                    // Traiter les résultats du second ensemble de résultats
                    var utilAccess = await multi.ReadSingleOrDefaultAsync<Util_acces>();
                    if (utilAccess != null)
                    {
                        UtilisateurService.utilisateur.m_util_acces = utilAccess;
                    }
                }

                DataService.CommitTransaction();

                StateHasChanged();
            }
            catch (Exception ex)
            {
                DataService.RollbackTransaction();

                // The full exception text, stack trace included, is shown to the user after
                // rollback.
                m_messageErreur = "Erreur lors de la récupération des données utilisateur: " + ex.ToString();
            }
        }

        /// <summary>
        /// Inserts a connection row whose session index is the table maximum plus one, then reads
        /// the maximum back as this user's session index. For example, a maximum of 41 gives an
        /// inserted 42, and 42 is read back. On an empty table COALESCE makes it 0 + 1 = 1.
        /// </summary>
        private async Task envoieJourn()
        {
            if (UtilisateurService.utilisateur == null)
            {
                m_messageErreur = "Aucun utilisateur n'a été trouvé. Envoi du journal de suivi des connexions annulé.";
                return;
            }

            string sql_command_insert = @"INSERT INTO journal_connexion_siteweb (journal_conn_util_id, journal_conn_date, journal_conn_connexion, journal_conn_index_session)
                                  VALUES (@conn_util_id, @conn_date, 1, COALESCE((SELECT MAX(journal_conn_index_session) FROM journal_connexion_siteweb), 0) + 1)";

            string sql_command_select = 
                                "SELECT MAX(journal_conn_index_session)  AS next_conn_index_session FROM journal_connexion_siteweb";

            try
            {
                // The using disposes the source at the end of the block but leaves the field set.
                // FermerPage tolerates that state.
                using (m_cancellationToken = new CancellationTokenSource())
                {
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                    await DataService.BeginTransactionAsync();

                    // journal_conn_connexion is written as 1, and the date is the server's local
                    // time.
                    await DataService.ExecuteAsync(sql_command_insert, m_cancellationToken.Token, new { conn_util_id = UtilisateurService.utilisateur.util_site_id, conn_date = DateTime.Now }, DataService.m_currentTransaction);

                    DataTable? dataTable = await DataService.QueryDataTableAsync(sql_command_select, m_cancellationToken.Token);

                    // Without a row the session index cannot be set, so the exception triggers the
                    // rollback below.
                    if (dataTable == null || dataTable.Rows.Count <= 0)
                    {
                        throw new Exception("Impossible de récupérer l'id de session utilisateur");
                    }

                    UtilisateurService.utilisateur.journal_conn_index_session = Convert.ToInt32(dataTable.Rows[0]["next_conn_index_session"].ToString());

                    // Subscribers are notified of the new session index before the commit.
                    UtilisateurService.NotifyStateChanged();

                    DataService.CommitTransaction();
                }
            }
            catch (Exception ex)
            {
                m_messageErreur = "Erreur lors de l'envoi du journal : " + ex.ToString();
                DataService.RollbackTransaction();

                StateHasChanged();
            }
        }

        /// <summary>
        /// Builds the page by hand with RenderTreeBuilder. Each sequence number is a fixed literal
        /// so the renderer can match frames between renders. ConstruireFormulaire uses its own
        /// range starting at 20.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titre => titre.AddContent(2, "Connexion")));
            builder.CloseComponent();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "row justify-content-center");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "col-lg-5");
            builder.OpenElement(7, "section");

            builder.OpenComponent<StatusMessage>(8);
            builder.AddAttribute(9, "Message", m_messageErreur);
            builder.CloseComponent();

            builder.OpenComponent<EditForm>(10);
            builder.AddAttribute(11, "class", "mt-5 form-connexion");
            builder.AddAttribute(12, "Model", m_input);
            builder.AddAttribute(13, "FormName", "Login");
            // Validation runs before ValideConnexion is invoked. FormName "Login" names the form
            // so a post can be routed to it and bound to m_input.
            builder.AddAttribute(14, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, new Func<Task>(ValideConnexion)));
            builder.AddAttribute(15, "method", "post");
            // multipart/form-data is needed for the key file to be included in the post.
            builder.AddAttribute(16, "enctype", "multipart/form-data");
            // The EditContext passed to the child content is not used. The form body comes from
            // ConstruireFormulaire.
            builder.AddAttribute(17, "ChildContent", (RenderFragment<EditContext>)(context => formulaire => ConstruireFormulaire(formulaire)));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Styles for the form panel, the submit button and the tall dotted file drop zone.
            builder.AddMarkupContent(18, @"<style>
    .form-connexion
    {
        background-color: white !important;
        border-radius: 20px !important;
        padding: 5px;
    }

    .btn-conn
    {
        font-size: 22px;
    }

    .zone-fichier
    {
        height: 200px !important;
        border: 3px dotted;
    }
</style>");
        }

        /// <summary>
        /// DataAnnotationsValidator applies the Required attributes of InputModel. The company
        /// heading is added only when a name is known.
        /// </summary>
        private void ConstruireFormulaire(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DataAnnotationsValidator>(20);
            builder.CloseComponent();

            if (!string.IsNullOrEmpty(SocieteService.m_NomSociete))
            {
                builder.OpenElement(21, "h1");
                builder.AddAttribute(22, "class", "text-center");
                builder.AddContent(23, SocieteService.m_NomSociete);
                builder.CloseElement();
            }

            builder.AddMarkupContent(24, "<h2 class=\"text-center m-4\">Connexion utilisateur</h2>\r\n<hr>");

            builder.OpenComponent<ValidationSummary>(25);
            builder.AddAttribute(26, "class", "text-danger");
            builder.AddAttribute(27, "role", "alert");
            builder.CloseComponent();

            // Identifiant
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "form-floating mb-3");
            builder.OpenComponent<InputText>(30);
            builder.AddAttribute(31, "class", "form-control");
            builder.AddAttribute(32, "autocomplete", "username");
            builder.AddAttribute(33, "aria-required", "true");
            builder.AddAttribute(34, "placeholder", "Identifiant");
            builder.AddAttribute(35, "Value", m_input.m_identifiant);
            // ValueChanged writes edits back into m_input, and ValueExpression identifies the
            // field so ValidationMessage can show its errors.
            builder.AddAttribute(36, "ValueChanged", EventCallback.Factory.Create<string>(this, valeur => m_input.m_identifiant = valeur));
            builder.AddAttribute(37, "ValueExpression", (Expression<Func<string>>)(() => m_input.m_identifiant));
            builder.CloseComponent();
            builder.AddMarkupContent(38, "<label class=\"form-label\">Login</label>");
            builder.OpenComponent<ValidationMessage<string>>(39);
            builder.AddAttribute(40, "For", (Expression<Func<string>>)(() => m_input.m_identifiant));
            builder.AddAttribute(41, "class", "text-danger");
            builder.CloseComponent();
            builder.CloseElement();

            // Mot de passe
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "form-floating mb-3");
            builder.OpenComponent<InputText>(44);
            builder.AddAttribute(45, "type", "password");
            builder.AddAttribute(46, "class", "form-control");
            builder.AddAttribute(47, "autocomplete", "current-password");
            builder.AddAttribute(48, "aria-required", "true");
            builder.AddAttribute(49, "placeholder", "Mot de passe");
            builder.AddAttribute(50, "Value", m_input.m_mdp);
            builder.AddAttribute(51, "ValueChanged", EventCallback.Factory.Create<string>(this, valeur => m_input.m_mdp = valeur));
            builder.AddAttribute(52, "ValueExpression", (Expression<Func<string>>)(() => m_input.m_mdp));
            builder.CloseComponent();
            builder.AddMarkupContent(53, "<label for=\"password\" class=\"form-label\">Mot de passe</label>");
            builder.OpenComponent<ValidationMessage<string>>(54);
            builder.AddAttribute(55, "For", (Expression<Func<string>>)(() => m_input.m_mdp));
            builder.AddAttribute(56, "class", "text-danger");
            builder.CloseComponent();
            builder.CloseElement();

            // Fichier de la clé de sécurité
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "form-floating mb-3");
            builder.AddMarkupContent(59, "<p>Sélectionnez le fichier comportant votre clé de sécurité</p>");
            builder.OpenComponent<InputFile>(60);
            builder.AddAttribute(61, "class", "form-control mb-4 zone-fichier");
            builder.AddAttribute(62, "placeholder", "Fichier");
            // The name matches the model path so the posted file binds to m_fichiers. The accept
            // filter limits only the browser's file picker.
            builder.AddAttribute(63, "name", "m_input.m_fichiers");
            builder.AddAttribute(64, "accept", ".txt");
            builder.AddAttribute(65, "Value", m_input.m_fichiers);
            builder.AddAttribute(66, "ValueChanged", EventCallback.Factory.Create<IFormFileCollection>(this, valeur => m_input.m_fichiers = valeur));
            builder.CloseComponent();
            builder.CloseElement();

            // Bouton de connexion
            builder.OpenElement(67, "div");
            builder.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(68);
            builder.AddAttribute(69, "type", "submit");
            builder.AddAttribute(70, "CssClass", "w-100 btn btn-lg btn-theme mt-5 btn-conn");
            builder.AddAttribute(71, "title", "Valider la connexion");
            builder.AddAttribute(72, "ChildContent", (RenderFragment)(bouton => bouton.AddContent(73, "Connexion")));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Required rejects null, empty and whitespace-only strings by default. m_fichiers carries
        /// no attribute and is checked in ValideConnexion instead.
        /// </summary>
        public sealed class InputModel
        {
            [Required(ErrorMessage = "Vous devez obligatoirement renseigner le champ 'Identifiant'.")]
            public string m_identifiant { get; set; }

            [Required(ErrorMessage = "Vous devez obligatoirement renseigner le champ 'Mot de passe'.")]
            public string m_mdp { get; set; }

            public IFormFileCollection? m_fichiers { get; set; }
        }
    }
}
