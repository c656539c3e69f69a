using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Bunit;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;

namespace BraleZo.Siteweb.Tests;

/// <summary>
/// Starts the SQL Server stand-in on a free port with a fresh database (schema + seed) and points
/// the site's conf_site_web.xml (read from the working directory) at it.
/// </summary>
public sealed class SiteFixture : IAsyncLifetime
{
    public static readonly string Racine = TrouverRacine();
    private Process m_process;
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
        m_dossier = Directory.CreateTempSubdirectory("bralezo-tests").FullName;
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        Port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
        ecoute.Stop();

        string standIn = Directory.GetFiles(Path.Combine(Racine, "stubs", "SqlServer", "bin"), "SqlServerStandIn.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        foreach (string argument in new[] { standIn, "--port", Port.ToString(), "--db", Path.Combine(m_dossier, "bralezo.db"),
            "--schema", Path.Combine(Racine, "db", "schema.sql"), "--seed", Path.Combine(Racine, "stubs", "SqlServer", "seed.sql") })
        {
            info.ArgumentList.Add(argument);
        }
        m_process = Process.Start(info);
        var pret = new TaskCompletionSource();
        m_process.OutputDataReceived += (_, e) => { if (e.Data?.Contains("listening") == true) pret.TrySetResult(); };
        m_process.ErrorDataReceived += (_, e) => { if (e.Data != null) Console.Error.WriteLine(e.Data); };
        m_process.BeginOutputReadLine();
        m_process.BeginErrorReadLine();
        if (await Task.WhenAny(pret.Task, Task.Delay(60000)) != pret.Task)
        {
            throw new TimeoutException("Le serveur SQL de remplacement n'a pas démarré.");
        }

        File.WriteAllText("conf_site_web.xml",
            $"<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><adresse_serveur>127.0.0.1</adresse_serveur><instance>SQLEXPRESS,{Port}</instance><catalogue>BRALEZO</catalogue></configuration>");
    }

    public Task DisposeAsync()
    {
        try { m_process?.Kill(true); } catch (InvalidOperationException) { }
        return Task.CompletedTask;
    }

    /// <summary>A component host with the site's services as Program registers them.</summary>
    public TestContext CreerContexte()
    {
        var contexte = new TestContext();
        contexte.JSInterop.Mode = JSRuntimeMode.Loose;
        contexte.Services.AddSiteweb();
        contexte.Services.AddLogging();
        return contexte;
    }

    public SqlConnection Connexion()
    {
        var connexion = new SqlConnection(ConnectionString);
        connexion.Open();
        return connexion;
    }

    private static string TrouverRacine()
    {
        var dossier = new DirectoryInfo(AppContext.BaseDirectory);
        while (dossier != null && !Directory.Exists(Path.Combine(dossier.FullName, "stubs")))
        {
            dossier = dossier.Parent;
        }
        return dossier?.FullName ?? throw new DirectoryNotFoundException("stubs/");
    }
}

[CollectionDefinition("site")]
public sealed class SiteCollection : ICollectionFixture<SiteFixture>
{
}
