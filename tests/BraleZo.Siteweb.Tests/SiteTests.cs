/*
 * Exercises the site in two ways: over HTTP through the host that WebApplicationFactory<Program>
 * starts, posting the sign-in form as a browser would, and in process through bUnit contexts from
 * SiteFixture that render components and call the site's services directly. Both ways reach the
 * same per-class database, which the tests read and write through the fixture to check what the
 * site stored. The factory builds its host on the first client, after the fixture has written
 * conf_site_web.xml, so the HTTP site reads the test database's address. Rows a test inserts stay
 * for the class's later tests, so each test uses its own marker values and user ids.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.RegularExpressions;
using BraleZo.Siteweb.Classe.Caisses;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Account.Pages;
using BraleZo.Siteweb.Components.Dialog.Divers;
using BraleZo.Siteweb.Components.Layout;
using BraleZo.Siteweb.Components.Pages.Divers;
using BraleZo.Siteweb.Services;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace BraleZo.Siteweb.Tests;

/// <summary>Start, sign-in page, sign-in and the data layer, through the site as Program joins it.</summary>
[Collection("site")]
public class SiteTests : IClassFixture<SiteFixture>, IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// One database for the whole class. Tests see each other's rows, which is why they count
    /// before and after or use distinct markers.
    /// </summary>
    private readonly SiteFixture m_site;
    /// <summary>
    /// Started once per class on the first Client() call. Every client it creates talks to the same
    /// in-memory host.
    /// </summary>
    private readonly WebApplicationFactory<Program> m_factory;

    public SiteTests(SiteFixture site, WebApplicationFactory<Program> factory)
    {
        m_site = site;
        m_factory = factory;
    }

    /// <summary>
    /// Redirects are not followed, so tests can assert the 302 and its Location header. The
    /// factory's client keeps cookies by default, so a sign-in cookie is sent with the same
    /// client's later requests.
    /// </summary>
    private HttpClient Client() => m_factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>
    /// Signs in the way the browser form does. The GET supplies the antiforgery token from the
    /// hidden field, and the client keeps the matching cookie for the POST. The body is multipart
    /// because the key travels as an uploaded file.
    /// </summary>
    private static async Task<HttpResponseMessage> Connecter(HttpClient client, string mdp, string cle, string login = "demo")
    {
        string page = await client.GetStringAsync("/Account/Login");
        // If the page has no token field, the group is empty and an empty token is posted.
        string jeton = Regex.Match(page, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;
        // The m_input.* names bind to the login page's input model, and _handler names the form
        // that receives the post.
        var formulaire = new MultipartFormDataContent
        {
            { new StringContent(jeton), "__RequestVerificationToken" },
            { new StringContent("Login"), "_handler" },
            { new StringContent(login), "m_input.m_identifiant" },
            { new StringContent(mdp), "m_input.m_mdp" }
        };
        // The key file's text is sent as the upload content under a file name, as the page's file
        // input would send it.
        var fichier = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(cle));
        fichier.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
        formulaire.Add(fichier, "m_input.m_fichiers", "cle.txt");
        return await client.PostAsync("/Account/Login", formulaire);
    }

    [Fact]
    public async Task LaPageDeConnexionAfficheSonFormulaire()
    {
        // An anonymous GET of the sign-in page, checked for the company name and the identifier,
        // password, key and submit fields.
        string page = await Client().GetStringAsync("/Account/Login");

        Assert.Contains("STATION DEMO", page);
        Assert.Contains("name=\"m_input.m_identifiant\"", page);
        Assert.Contains("type=\"password\"", page);
        Assert.Contains("type=\"file\"", page);
        Assert.Contains("SE CONNECTER", page);
    }

    [Fact]
    public async Task LaConnexionOuvreLaSessionEtEcritLeJournal()
    {
        string cle = File.ReadAllText(Path.Combine(SiteFixture.Racine, "stubs", "SqlServer", "demo_key.txt"));
        using var connexion = m_site.Connexion();
        // Counted before signing in, because other tests in the class may already have added rows
        // to this shared table.
        int avant = (int)new SqlCommand("SELECT COUNT(*) FROM journal_connexion_siteweb", connexion).ExecuteScalar();

        HttpResponseMessage reponse = await Connecter(Client(), "demo", cle);

        Assert.Equal(HttpStatusCode.Redirect, reponse.StatusCode);
        Assert.Equal("/accueil", reponse.Headers.Location.OriginalString.Replace("http://localhost", ""));
        // ".AspNetCore.Cookies" is the cookie authentication handler's default cookie name.
        Assert.Contains(reponse.Headers.GetValues("Set-Cookie"), c => c.StartsWith(".AspNetCore.Cookies"));
        // A successful sign-in adds exactly one journal row.
        Assert.Equal(avant + 1, (int)new SqlCommand("SELECT COUNT(*) FROM journal_connexion_siteweb", connexion).ExecuteScalar());
    }

    [Fact]
    public async Task LaConnexionRefuseUnMauvaisMotDePasseOuUneMauvaiseCle()
    {
        string cle = File.ReadAllText(Path.Combine(SiteFixture.Racine, "stubs", "SqlServer", "demo_key.txt"));
        using var contexte = m_site.CreerContexte();
        contexte.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = SiteFixture.ContexteHttp();
        // Every component injects ParametresService, which points the data layer at the database.
        contexte.Services.GetRequiredService<ParametresService>();
        var auth = contexte.Services.GetRequiredService<AuthService>();

        // The service-level check: the right password and key yield a user, and a wrong password
        // or a wrong key ("0000") each yield null.
        Assert.NotNull(await auth.SignInAsync("demo", "demo", cle, CancellationToken.None));
        Assert.Null(await auth.SignInAsync("demo", "faux", cle, CancellationToken.None));
        Assert.Null(await auth.SignInAsync("demo", "demo", "0000", CancellationToken.None));

        // A refused sign-in re-renders the page with 200 and an error box instead of redirecting.
        HttpResponseMessage reponse = await Connecter(Client(), "faux", cle);
        Assert.Equal(HttpStatusCode.OK, reponse.StatusCode);
        string page = await reponse.Content.ReadAsStringAsync();
        Assert.Contains("alert-danger", page);
        // Only the start of the message is matched, so the check does not depend on how the rest
        // is encoded in the HTML.
        Assert.Contains("Identifiants ou cl", page);
    }

    [Fact]
    public async Task UneTransactionAnnuleeNeLaisseAucuneLigne()
    {
        using var contexte = m_site.CreerContexte();
        // Resolved before IDataService so the data layer has its connection settings before the
        // first statement.
        var donnees = contexte.Services.GetRequiredService<ParametresService>();
        var dataService = contexte.Services.GetRequiredService<IDataService>();

        await dataService.BeginTransactionAsync();
        // 999 marks this test's row. The insert is enlisted in the open transaction so the
        // rollback removes it.
        await dataService.ExecuteAsync("INSERT INTO journal_connexion_siteweb (journal_conn_util_id, journal_conn_date, journal_conn_connexion, journal_conn_index_session) VALUES (@id, @date, 1, 999)",
            new { id = 1, date = DateTime.Now }, dataService.m_currentTransaction);
        dataService.RollbackTransaction();

        // Queried after the rollback, outside any transaction, so an empty result proves nothing
        // was committed.
        Assert.Empty(await dataService.QueryAsync<int>("SELECT journal_conn_index_session FROM journal_connexion_siteweb WHERE journal_conn_index_session = 999"));
    }

    /// <summary>Without a transaction, a write on a fresh data service and a read after it both go through.</summary>
    [Fact]
    public async Task UneEcritureHorsTransactionPuisUneLectureAboutissent()
    {
        using var contexte = m_site.CreerContexte();
        contexte.Services.GetRequiredService<ParametresService>();
        var dataService = contexte.Services.GetRequiredService<IDataService>();

        // This overload takes the token before the parameters. The 998 marker is distinct from the
        // rolled-back 999.
        await dataService.ExecuteAsync("INSERT INTO journal_connexion_siteweb (journal_conn_util_id, journal_conn_date, journal_conn_connexion, journal_conn_index_session) VALUES (@id, @date, 1, 998)",
            CancellationToken.None, new { id = 1, date = DateTime.Now });
        var lignes = await dataService.RunSqlQueryAsync("SELECT journal_conn_index_session FROM journal_connexion_siteweb WHERE journal_conn_index_session = 998", CancellationToken.None);

        // The database is fresh per class and nothing else writes 998, so exactly one row is
        // expected.
        Assert.Single(lignes.Rows);
    }

    [Fact]
    public async Task LaPageParametreTesteLaConnexionPourUnAdministrateur()
    {
        using var contexte = await m_site.CreerContexteConnecte();
        var dialogues = contexte.RenderComponent<MudDialogProvider>();
        var page = contexte.RenderComponent<PageParametre>();
        var parametres = contexte.Services.GetRequiredService<ParametresService>();
        // Shows that the settings service took its instance from the conf_site_web.xml the fixture
        // wrote.
        Assert.Equal($"SQLEXPRESS,{m_site.Port}", parametres.Bdd_Instance);

        page.Cliquer(() => page.FindAll("button").First(b => b.TextContent.Contains("Tester la connexion")), TimeSpan.FromSeconds(20));
        page.WaitForAssertion(() => Assert.Contains("Connexion réussie!", page.Markup), TimeSpan.FromSeconds(20));

        // Pointed at port 1 on the same host, where the connection test is expected to fail.
        parametres.Bdd_Instance = "SQLEXPRESS,1";
        page.Cliquer(() => page.FindAll("button").First(b => b.TextContent.Contains("Tester la connexion")), TimeSpan.FromSeconds(20));
        // The failure appears in a dialog, so it is awaited in the dialog provider's markup rather
        // than the page's.
        dialogues.WaitForAssertion(() => Assert.Contains("Erreur SQL lors de la tentative de connexion", dialogues.Markup), TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task LaCouleurChoisieEstEnregistreePourLUtilisateur()
    {
        using var contexte = await m_site.CreerContexteConnecte();
        var dialogues = contexte.RenderComponent<MudDialogProvider>();
        // Shown through the provider's InvokeAsync so the dialog opens on the renderer's
        // dispatcher.
        await dialogues.InvokeAsync(() => contexte.Services.GetRequiredService<IDialogService>().ShowAsync<DialogTheme>("Changer la couleur du thème"));
        // The colour is set on the theme service directly, standing for a pick in the dialog.
        contexte.Services.GetRequiredService<IThemeService>().Couleur = "#1A2B3C";

        dialogues.Cliquer(() => dialogues.FindAll("button").First(b => b.TextContent.Contains("Valider")), TimeSpan.FromSeconds(20));

        // The dialog closes before it saves: the row is read until the save is done.
        using var connexion = m_site.Connexion();
        object couleur = DBNull.Value;
        // Polls up to 50 times at 200 ms, about 10 seconds, until the column is no longer NULL.
        for (int essai = 0; essai < 50 && couleur is DBNull; essai++)
        {
            await Task.Delay(200);
            couleur = new SqlCommand("SELECT util_coul2 FROM utilisateur_siteweb WHERE util_site_id = 1", connexion).ExecuteScalar();
        }
        // The hex colour is stored as one integer. For 0x1A2B3C that is 26×65536 + 43×256 + 60 =
        // 1,715,004.
        Assert.Equal(1715004, Convert.ToInt32(couleur));
    }

    /// <summary>A colour changed in another tab reaches the theme of this tab's circuit, not another user's.</summary>
    [Fact]
    public async Task LaCouleurDUnAutreOngletNeVaQuAuCircuitDeCetOnglet()
    {
        // Each context has its own service provider, standing for two separate circuits.
        using var onglet = m_site.CreerContexte();
        using var autreUtilisateur = m_site.CreerContexte();
        IThemeService theme = onglet.Services.GetRequiredService<IThemeService>();
        IThemeService autreTheme = autreUtilisateur.Services.GetRequiredService<IThemeService>();

        // The tab's storage listener calls the service its circuit registered.
        var service = (Microsoft.JSInterop.DotNetObjectReference<ThemeService>)onglet.JSInterop.Invocations["enregistrerThemeService"].Single().Arguments[0];
        // Calling the registered reference directly plays the part of the JS storage event.
        await service.Value.OnColorChanged("#1A2B3C");

        Assert.Equal("#1A2B3C", theme.Couleur);
        // The other circuit's theme service must keep its own colour.
        Assert.NotEqual("#1A2B3C", autreTheme.Couleur);
    }

    /// <summary>A user with the seeded user's password and key, of the given level, and an util_acces row refusing the cash registers.</summary>
    private void Utilisateur(short id, string login, short niveau) =>
        m_site.Sql("INSERT INTO utilisateur (util_id, util_login, util_pass, util_niveau) VALUES (@i, @l, 'rqjjyyptsr', @n);"
            + "INSERT INTO utilisateur_siteweb (util_site_id, util_cle) VALUES (@i, (SELECT util_cle FROM utilisateur_siteweb WHERE util_site_id = 1));"
            + "INSERT INTO util_acces (ua_util, ua_caisse, ua_caisse_stat) VALUES (@i, 0, 1)", ("@i", id), ("@l", login), ("@n", niveau));

    [Fact]
    public async Task LesMontantsOntDeuxDecimalesEtUnSeparateurQueLesPdfDessinent()
    {
        // The site started as Program starts it, then a cash register's control lines.
        Client();
        // A payment of 1200 on register 7 with mode 1, which the assertion below expects under the
        // line starting "Ventes en esp".
        m_site.Sql("INSERT INTO reglement (regl_caisse, regl_mode, regl_montant) VALUES (7, 1, 1200)");
        using var contexte = await m_site.CreerContexteConnecte();

        var lignes = await new ControleCaisse { caisse = 7 }.RecupererControleCaisse(contexte.Services.GetRequiredService<IDataService>(), contexte.Services.GetRequiredService<IDialogService>(), CancellationToken.None);

        // 1200 is formatted with a no-break space between thousands and a comma before two
        // decimals: "1 200,00".
        Assert.Equal("1\u00A0200,00", lignes.First(l => l.Libelle.StartsWith("Ventes en esp")).Montant);
    }

    [Fact]
    public async Task UneAdresseInconnueChargeeMontreLaPageIntrouvableDuSite()
    {
        HttpResponseMessage reponse = await Client().GetAsync("/ceci-nexiste-pas");

        // An unknown path returns 404, but its body is still a page of the site that loads the
        // Blazor script.
        Assert.Equal(HttpStatusCode.NotFound, reponse.StatusCode);
        Assert.Contains("_framework/blazor.web.js", await reponse.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task UnePageRefuseeMeneALaPageDeConnexion()
    {
        // A level-2 user named gerant, with the seeded password and key.
        Utilisateur(2, "gerant", 2);
        HttpClient client = Client();
        await Connecter(client, "demo", File.ReadAllText(Path.Combine(SiteFixture.Racine, "stubs", "SqlServer", "demo_key.txt")), "gerant");

        // The client still carries gerant's sign-in cookie, so the refusal comes from the page's
        // access rule, not from a missing sign-in.
        HttpResponseMessage reponse = await client.GetAsync("/requetes");

        Assert.Equal(HttpStatusCode.Redirect, reponse.StatusCode);
        // The refused request is sent to the sign-in page with a query string.
        Assert.StartsWith("/Account/Login?", reponse.Headers.Location.PathAndQuery);
    }

    [Fact]
    public async Task LesDroitsLusALaConnexionSontCeuxQueLeSiteApplique()
    {
        // Id 3, not 2, so this insert does not collide with the other test's user whichever test
        // runs first.
        Utilisateur(3, "vendeur", 2);
        string cle = File.ReadAllText(Path.Combine(SiteFixture.Racine, "stubs", "SqlServer", "demo_key.txt"));
        DefaultHttpContext requete = SiteFixture.ContexteHttp();
        // The sign-in request, through the login page.
        using var connexion = m_site.CreerContexte();
        requete.RequestServices = connexion.Services;
        connexion.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = requete;
        var login = connexion.RenderComponent<Login>();
        // m_input is not public, so the login page's bound model is reached by reflection and
        // filled as the form post would fill it.
        var saisie = (Login.InputModel)typeof(Login).GetProperty("m_input", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(login.Instance);
        (saisie.m_identifiant, saisie.m_mdp) = ("vendeur", "demo");
        saisie.m_fichiers = new FormFileCollection { new FormFile(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(cle)), 0, cle.Length, "m_input.m_fichiers", "cle.txt") };
        // Submitting runs the page's sign-in handler against the request set up above.
        await login.Find("form").SubmitAsync();
        Assert.EndsWith("/accueil", connexion.Services.GetRequiredService<NavigationManager>().Uri);

        // The next page: a new request with the sign-in cookie and the same session, and a new circuit whose layout reads the user back.
        using var site = m_site.CreerContexte();
        // Given by the site's host, where bunit puts placeholders.
        site.Services.AddSingleton<Microsoft.Extensions.Configuration.IConfiguration>(new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build());
        site.Services.AddTransient<Microsoft.AspNetCore.Authorization.IAuthorizationService, Microsoft.AspNetCore.Authorization.DefaultAuthorizationService>();
        var suivante = new DefaultHttpContext { RequestServices = site.Services };
        // The second request shares the first one's session feature, so whatever the sign-in
        // stored in the session is visible to it.
        suivante.Features.Set(requete.Features.Get<Microsoft.AspNetCore.Http.Features.ISessionFeature>());
        // Only the name=value pair before the first ';' is kept, as a browser sends a cookie back
        // without its attributes.
        suivante.Request.Headers.Cookie = requete.Response.Headers.SetCookie.ToString().Split(';')[0];
        site.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = suivante;
        site.Services.GetRequiredService<ParametresService>();
        // Settings another company's user left in the process are read again from this database.
        Parametrage.m_parametrage = new Parametrage { Param_caisse = "N" };
        // The layout is rendered around a plain text body; only its menu and theme are checked.
        var layout = site.RenderComponent<MainLayout>(p => p.Add(l => l.Body, b => b.AddContent(0, "page")));

        // The level-2 user's menu shows the statistics entry, while the util_acces row refusing
        // the cash registers hides "Caisses".
        layout.WaitForAssertion(() => Assert.Contains("Statistiques ventes", layout.Markup), TimeSpan.FromSeconds(20));
        Assert.DoesNotContain("Caisses", layout.Markup);
        // The layout reloads the settings, replacing the stale "N" with this database's "O".
        layout.WaitForAssertion(() => Assert.Equal("O", Parametrage.m_parametrage.Param_caisse), TimeSpan.FromSeconds(20));

        // A colour chosen in another tab reaches this circuit's layout through its storage listener.
        var theme = (Microsoft.JSInterop.DotNetObjectReference<ThemeService>)site.JSInterop.Invocations["enregistrerThemeService"].Single().Arguments[0];
        // Run on the renderer's dispatcher because the colour change re-renders the layout.
        await layout.InvokeAsync(() => theme.Value.OnColorChanged("#1A2B3C"));
        Assert.Contains("#1A2B3C", layout.Markup);
    }

    [Fact]
    public async Task LesReglagesRestentLisiblesPendantQuUneAutreSessionLesRecharge()
    {
        using var contexte = await m_site.CreerContexteConnecte();
        var donnees = contexte.Services.GetRequiredService<IDataService>();
        var dialogues = contexte.Services.GetRequiredService<IDialogService>();

        // Started but not awaited, so the next assertion runs while the reload may still be in
        // flight. The shared settings must not be null during that time.
        Task<Parametrage> rechargement = Parametrage.RecupParametrage(donnees, dialogues);

        Assert.NotNull(Parametrage.m_parametrage);
        Assert.NotNull(await rechargement);
    }
}
