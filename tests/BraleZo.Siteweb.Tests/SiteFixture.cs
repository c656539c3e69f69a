using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Bunit;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Session;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;

namespace BraleZo.Siteweb.Tests;

/// <summary>
/// Starts the SQL Server stand-in (stubs/SqlServer/start.sh) on a free port with a fresh database
/// (schema + seed) and points the site's conf_site_web.xml (read from the working directory) at it.
/// </summary>
public sealed class SiteFixture : IAsyncLifetime
{
    public static readonly string Racine = TrouverRacine();
    private string m_dossier;
    public int Port { get; private set; }

    public string ConnectionString => new SqlConnectionStringBuilder
    {
        DataSource = $"127.0.0.1\\SQLEXPRESS,{Port}",
        InitialCatalog = "BRALEZO",
        IntegratedSecurity = true,
        MultipleActiveResultSets = true,
        TrustServerCertificate = true
    }.ConnectionString;

    public async Task InitializeAsync()
    {
        // A fresh site: no process-wide cache still holding another class's database rows.
        Classe.Compta.PlanComptable.liste_plan_comptable_static = null; Classe.Compta.GuideSaisie.Liste_GuideSaisie_static = null;
        Classe.Caisses.ModeReglement.Liste_mode_reglement_static = null; Classe.Stocks.Fournisseur.Liste_fournisseurs_static = null; Classe.Stocks.Stock.Liste_stocks_static = null;
        Classe.Stocks.Articles.Article.Liste_articles_static = null; Classe.Stocks.Articles.Ref_article.Liste_ref_articles_static = null; Classe.Stocks.Articles.Stock_article.Liste_stock_articles_static = null;
        Classe.Stocks.Articles.Famille.Liste_familles_static = null; Classe.Stocks.Articles.Elem_lot.List_elem_lot_static = null;
        Classe.Divers.Parametrage.m_parametrage = null; Classe.Divers.Societe.Societe_en_cours = null;
        // Nor the culture that a started site (Program) sets for the whole process.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = null;
        m_dossier = Directory.CreateTempSubdirectory("bralezo-tests").FullName;
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        Port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
        ecoute.Stop();

        var info = new ProcessStartInfo("bash") { UseShellExecute = false, RedirectStandardError = true };
        foreach (string argument in new[] { Path.Combine(Racine, "stubs", "SqlServer", "start.sh"), Port.ToString(), m_dossier })
        {
            info.ArgumentList.Add(argument);
        }
        using (Process demarrage = Process.Start(info))
        {
            string erreurs = await demarrage.StandardError.ReadToEndAsync();
            await demarrage.WaitForExitAsync();
            if (demarrage.ExitCode != 0)
            {
                throw new InvalidOperationException("Le serveur SQL de remplacement n'a pas démarré : " + erreurs);
            }
        }

        File.WriteAllText("conf_site_web.xml",
            $"<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><adresse_serveur>127.0.0.1</adresse_serveur><instance>SQLEXPRESS,{Port}</instance><catalogue>BRALEZO</catalogue></configuration>");
    }

    public Task DisposeAsync()
    {
        try { Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(m_dossier, "sqlserver.pid")).Trim())).Kill(); } catch (Exception) { }
        return Task.CompletedTask;
    }

    /// <summary>A component host with the site's services as Program registers them.</summary>
    public TestContext CreerContexte(bool serveur = false)
    {
        var contexte = serveur ? new ContexteServeur() : new TestContext();
        contexte.JSInterop.Mode = JSRuntimeMode.Loose;
        contexte.Services.AddSiteweb();
        // Given to the site by the interactive server render mode.
        contexte.Services.AddDataProtection();
        contexte.Services.AddScoped<ProtectedSessionStorage>();
        contexte.Services.AddLogging();
        return contexte;
    }

    /// <summary>
    /// A component host signed in as the seeded user, as the login page leaves the services, with
    /// the company settings the layout loads.
    /// </summary>
    public async Task<TestContext> CreerContexteConnecte()
    {
        var contexte = CreerContexte();
        contexte.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = ContexteHttp();
        contexte.Services.GetRequiredService<Services.ParametresService>();
        string cle = File.ReadAllText(Path.Combine(Racine, "stubs", "SqlServer", "demo_key.txt"));
        var utilisateurs = contexte.Services.GetRequiredService<Services.UtilisateurService>();
        await utilisateurs.SetUtilisateur(await contexte.Services.GetRequiredService<Services.AuthService>().SignInAsync("demo", "demo", cle, CancellationToken.None));
        await utilisateurs.InitAsync();
        var donnees = contexte.Services.GetRequiredService<Services.IDataService>();
        var dialogues = contexte.Services.GetRequiredService<MudBlazor.IDialogService>();
        await Classe.Divers.Parametrage.RecupParametrage(donnees, dialogues);
        await Classe.Divers.Societe.RecupSociete(donnees, dialogues, CancellationToken.None);
        return contexte;
    }

    /// <summary>The first column of the first row a query returns.</summary>
    public object Valeur(string sql)
    {
        using var connexion = Connexion();
        return new SqlCommand(sql, connexion).ExecuteScalar();
    }

    /// <summary>The request the site's services read, with a session as UseSession gives it.</summary>
    public static DefaultHttpContext ContexteHttp()
    {
        var contexte = new DefaultHttpContext();
        var cache = new MemoryDistributedCache(Options.Create(new MemoryDistributedCacheOptions()));
        contexte.Features.Set<ISessionFeature>(new SessionFeature
        {
            Session = new DistributedSession(cache, Guid.NewGuid().ToString(), TimeSpan.FromMinutes(20), TimeSpan.FromMinutes(1), () => true, NullLoggerFactory.Instance, true)
        });
        return contexte;
    }

    public SqlConnection Connexion()
    {
        var connexion = new SqlConnection(ConnectionString);
        connexion.Open();
        return connexion;
    }

    /// <summary>Runs a parameterised statement on the test database (a null value is sent as NULL).</summary>
    public void Sql(string sql, params (string Nom, object Valeur)[] parametres)
    {
        using SqlConnection connexion = Connexion();
        using var commande = new SqlCommand(sql, connexion);
        foreach (var (nom, valeur) in parametres)
        {
            commande.Parameters.AddWithValue(nom, valeur ?? DBNull.Value);
        }
        commande.ExecuteNonQuery();
    }

    /// <summary>
    /// The SMTP stand-in (stubs/smtp/start.sh) on a free port, set in infos_mail as the back office
    /// sets it; its self-signed certificate is trusted for the user, as a real server's would be.
    /// </summary>
    public string DemarrerSmtp(out int pid, out X509Certificate2 certificat)
    {
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        int port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
        ecoute.Stop();
        string dossier = Directory.CreateTempSubdirectory("bralezo-smtp").FullName;
        var info = new ProcessStartInfo("bash") { RedirectStandardError = true };
        foreach (string argument in new[] { Path.Combine(Racine, "stubs", "smtp", "start.sh"), port.ToString(), dossier }) info.ArgumentList.Add(argument);
        using (Process demarrage = Process.Start(info))
        {
            string erreurs = demarrage.StandardError.ReadToEnd();
            demarrage.WaitForExit();
            Assert.True(demarrage.ExitCode == 0, erreurs);
        }
        pid = int.Parse(File.ReadAllText(Path.Combine(dossier, "smtp.pid")).Trim());
        certificat = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(dossier, "smtp-cert.pem")));
        using var magasin = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        magasin.Open(OpenFlags.ReadWrite);
        magasin.Add(certificat);
        Sql("UPDATE infos_mail SET if_port=@p", ("@p", port.ToString()));
        return Path.Combine(dossier, "mails");
    }

    private static string TrouverRacine() => typeof(SiteFixture).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
        .Cast<System.Reflection.AssemblyMetadataAttribute>().Single(a => a.Key == "Racine").Value;
}

/// <summary>
/// A component host rendering as the interactive server does: a render is complete (OnAfterRender)
/// once the browser has acknowledged it, a moment later, while the components go on meanwhile.
/// </summary>
public sealed class ContexteServeur : TestContext
{
    protected override Bunit.Rendering.ITestRenderer CreateTestRenderer() => new Rendu(Services.GetRequiredService<Bunit.Rendering.IRenderedComponentActivator>(), Services, Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>());

    private sealed class Rendu(Bunit.Rendering.IRenderedComponentActivator activateur, TestServiceProvider services, Microsoft.Extensions.Logging.ILoggerFactory journaux)
        : Bunit.Rendering.WebTestRenderer(activateur, services, journaux)
    {
        protected override Task UpdateDisplayAsync(in Microsoft.AspNetCore.Components.RenderTree.RenderBatch lot)
        {
            base.UpdateDisplayAsync(in lot);
            return Task.Delay(500);
        }
    }
}

/// <summary>
/// The test classes run one after the other: each has its own database (a SiteFixture per class),
/// and the site keeps its settings file and some caches process-wide.
/// </summary>
[CollectionDefinition("site", DisableParallelization = true)]
public sealed class SiteCollection
{
}

/// <summary>Acting on a rendered page without racing its renders.</summary>
public static class Rendus
{
    /// <summary>
    /// Waits until <paramref name="trouver"/> finds the element (the state the action needs), then finds it again
    /// and acts on it in one renderer turn, so no render comes between finding it and firing its handler.
    /// </summary>
    public static void Agir(this IRenderedFragment page, Func<AngleSharp.Dom.IElement> trouver, Action<AngleSharp.Dom.IElement> action, TimeSpan delai)
    {
        DateTime fin = DateTime.UtcNow + delai;
        while (true)
        {
            page.WaitForAssertion(() => Assert.NotNull(trouver()), delai);
            bool fait = page.InvokeAsync(() =>
            {
                AngleSharp.Dom.IElement element = null;
                try { element = trouver(); } catch (Exception) when (DateTime.UtcNow < fin) { }
                if (element == null && DateTime.UtcNow < fin) return false;
                action(element);
                return true;
            }).GetAwaiter().GetResult();
            if (fait) return;
            // Gone again in the render after the wait: waited for once more.
            Thread.Sleep(20);
        }
    }

    public static void Cliquer(this IRenderedFragment page, Func<AngleSharp.Dom.IElement> trouver, TimeSpan delai) =>
        page.Agir(trouver, e => e.Click(), delai);

    /// <summary>
    /// Types <paramref name="texte"/> key by key in the field (its text selected), then presses Enter, as the browser sends
    /// them: keydown, input, keyup for each key, with the renders they cause in between. As in the browser, a render writes
    /// its value over the typed text when it differs from the one Blazor last rendered or received from the field.
    /// On Enter, the grid's script commits the text (change) before the keydown.
    /// </summary>
    public static void Taper(this IRenderedFragment page, Func<AngleSharp.Dom.IElement> trouver, string texte, TimeSpan delai)
    {
        string saisi = "", connu = null;
        page.Agir(trouver, e => connu = e.GetAttribute("value"), delai);
        void Evenement(Action<AngleSharp.Dom.IElement> action, string envoye)
        {
            int rendus = page.RenderCount;
            page.Agir(trouver, e =>
            {
                try { action(e); } catch (MissingEventHandlerException) { return; }
                if (envoye != null) connu = envoye;
            }, delai);
            if (page.RenderCount != rendus) page.Agir(trouver, e => { string rendu = e.GetAttribute("value"); if (rendu != connu) saisi = rendu; connu = rendu; }, delai);
        }
        foreach (char touche in texte)
        {
            saisi += touche;
            Evenement(e => e.KeyDown(touche.ToString()), null);
            Evenement(e => e.Input(saisi), saisi);
            Evenement(e => e.KeyUp(touche.ToString()), null);
        }
        Evenement(e => e.Change(saisi), saisi);
        page.Agir(trouver, e => e.KeyDown("Enter"), delai);
    }

    /// <summary>The bytes of the last file given to the site's JS downloadFile under a name with that ending.</summary>
    public static byte[] Telechargement(TestContext contexte, string extension)
    {
        var appel = contexte.JSInterop.Invocations["downloadFile"].Last(i => ((string)i.Arguments[0]).EndsWith(extension));
        return appel.Arguments[1] is string texte ? Encoding.UTF8.GetBytes(texte) : (byte[])appel.Arguments[1];
    }
}
