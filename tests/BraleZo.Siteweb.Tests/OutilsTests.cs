/*
 * Renders the tools pages under bUnit as a signed-in ADMIN user, after seeding the shared test
 * database through the fixture's Sql helper with rows shaped like those the business's programs
 * write. Each test builds its own context with Contexte and renders the page with Ouvrir, behind
 * the popover and dialog providers. It then acts as a user would (typing, clicking, picking dates)
 * and polls the rendered markup with WaitForAssertion until the expected text or grid rows appear.
 * One diagnostic test calls ErreurDiag.CherCherErreurs directly and reads its result lines. The
 * "site" collection keeps these tests from running in parallel with other tests of that
 * collection.
 */
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Pages.Divers;
using BraleZo.Siteweb.Services;
using Bunit;
using Bunit.TestDoubles;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using Syncfusion.Blazor.Popups;

namespace BraleZo.Siteweb.Tests;

/// <summary>
/// Tools pages: SQL query page, diagnostics, client/centraliser differences and the
/// update banner, on data written as the business's other programs write it.
/// </summary>
[Collection("site")]
public class OutilsTests : IClassFixture<SiteFixture>
{
    /// <summary>
    /// Upper bound for every wait and action. Assertions are retried until it runs out, because the
    /// pages load their data asynchronously after the first render.
    /// </summary>
    private static readonly TimeSpan s_delai = TimeSpan.FromSeconds(30);
    private readonly SiteFixture m_site;

    public OutilsTests(SiteFixture site) => m_site = site;

    /// <summary>
    /// Each call gives a fresh context: user "demo" in role ADMIN, the fixture's HttpContext, and a
    /// ParametresService resolved before any page renders.
    /// </summary>
    private TestContext Contexte()
    {
        TestContext contexte = m_site.CreerContexte();
        contexte.AddTestAuthorization().SetAuthorized("demo").SetRoles("ADMIN");
        // Outside a request the accessor's HttpContext is null, so the page code that reads it
        // gets the fixture's context instead.
        contexte.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = SiteFixture.ContexteHttp();
        contexte.Services.GetRequiredService<ParametresService>();
        return contexte;
    }

    /// <summary>
    /// The MudBlazor popover and dialog providers and the Syncfusion dialog provider render before
    /// the page, with distinct sequence numbers, so popups the page opens have a host. Find
    /// searches the whole fragment, providers and page alike.
    /// </summary>
    private static IRenderedFragment Ouvrir<TPage>(TestContext contexte) where TPage : IComponent => contexte.Render(b =>
    {
        b.OpenComponent<MudPopoverProvider>(0); b.CloseComponent();
        b.OpenComponent<MudDialogProvider>(1); b.CloseComponent();
        b.OpenComponent<SfDialogProvider>(2); b.CloseComponent();
        b.OpenComponent<TPage>(3); b.CloseComponent();
    });

    /// <summary>
    /// The finders are passed as functions rather than found elements, so the helpers can look them
    /// up again in the current markup.
    /// </summary>
    private static void Requete(IRenderedFragment page, string sql)
    {
        // Typed, then left for the button: the text box takes its value on change.
        page.Agir(() => page.Find("textarea"), e => { e.Input(sql); e.Change(sql); }, s_delai);
        // Single requires exactly one button labelled "Exécuter" and throws if there are none or
        // several.
        page.Cliquer(() => page.FindAll("button").Single(b => b.TextContent.Trim() == "Exécuter"), s_delai);
    }

    // ---------- 1. requêtes SQL ----------

    [Fact]
    public void LaRequeteTapeeAfficheSonResultatDansLaGrille()
    {
        // Seeds the active account 47100091. The query below filters on that number, so only this
        // row can come back.
        m_site.Sql("INSERT INTO plan_comptable (pc_poste, pc_intitule, pc_actif) VALUES (47100091, 'ATTENTE F', 'O')");
        using TestContext contexte = Contexte();
        IRenderedFragment page = Ouvrir<PageRequetes>(contexte);

        Requete(page, "SELECT pc_poste, pc_intitule FROM plan_comptable WHERE pc_poste = 47100091");

        page.WaitForAssertion(() =>
        {
            Assert.Contains("Requête exécutée avec succès.", page.Markup);
            // Data cells of the Syncfusion grid, trimmed. Exactly two cells means exactly one row
            // holding the two selected columns.
            var cellules = page.FindAll("tr.e-row td").Select(td => td.TextContent.Trim()).ToList();
            Assert.Equal(new[] { "47100091", "ATTENTE F" }, cellules);
            // Header text is trimmed of the sort marker and spaces, and only the "pc_" headers are
            // kept. Their order must match the SELECT list.
            Assert.Equal(new[] { "pc_poste", "pc_intitule" }, page.FindAll("th").Select(th => th.TextContent.Trim('▾', ' ')).Where(t => t.StartsWith("pc_")).ToArray());
        }, s_delai);
    }

    [Fact]
    public void UneRequeteFausseAfficheLErreurDuServeur()
    {
        using TestContext contexte = Contexte();
        IRenderedFragment page = Ouvrir<PageRequetes>(contexte);

        // The table does not exist, so SQL Server rejects the statement.
        Requete(page, "SELECT * FROM table_qui_n_existe_pas");

        page.WaitForAssertion(() =>
        {
            // DataService wraps the SqlException, so the page shows the server's message after "Erreur: ".
            Assert.Contains("Erreur: ", page.Markup);
            // The server's message names the missing table.
            Assert.Contains("table_qui_n_existe_pas", page.Markup);
            // On the error path the success text must not appear as well.
            Assert.DoesNotContain("Requête exécutée avec succès.", page.Markup);
        }, s_delai);
    }

    // ---------- 2. diagnostic ----------

    [Fact]
    public void LeDiagnostiqueSignaleLeJournalDesequilibre()
    {
        // A fixed day, 5 January of the current year, so both entries fall in the same journal and
        // day.
        DateTime jour = new DateTime(DateTime.Today.Year, 1, 5);
        // Journal DF gets a 100 debit and a 90 credit on the same day, so it is out of balance
        // with a debit balance of 100 − 90 = 10.
        foreach (var (poste, sens, montant) in new[] { (60700091, "D", 100m), (40100091, "C", 90m) })
        {
            m_site.Sql("INSERT INTO ecriture_comptable (ec_poste, ec_date_ecr, ec_journal, ec_libelle, ec_ref, ec_montant, ec_deb_cred, ec_util, ec_date_util, ec_exo_cpt, ec_ag) " +
                "VALUES (@p, @d, 'DF', 'ACHAT F', 'F91', @m, @s, 1, @d, NULL, 9101)", ("@p", poste), ("@d", jour), ("@m", montant), ("@s", sens));
        }
        using TestContext contexte = Contexte();
        IRenderedFragment page = Ouvrir<PageDiagnostique>(contexte);
        page.WaitForAssertion(() =>
        {
            // Keeps rows that have exactly two cells, the label and result pairs of the diagnostic
            // table. Header rows and other rows drop out.
            var lignes = page.FindAll("tr").Select(tr => tr.QuerySelectorAll("td").Select(td => td.TextContent.Trim()).ToArray()).Where(l => l.Length == 2).ToList();
            Assert.Contains(new[] { "Equilibre journaux", "KO" }, lignes);
            // The detail row reads "DF" plus the short date plus ": Solde débiteur : 10.00". Both
            // the date and the decimal are formatted in the current culture, as the page formats
            // them, and its second cell is empty.
            Assert.Contains(new[] { "DF " + jour.ToShortDateString() + " : Solde débiteur : " + 10.00m, "" }, lignes);
        }, s_delai);
    }

    [Fact]
    public async Task LeDiagnostiqueTrouveLaFactureDAchatEnDoubleEtLeMontantMalPasse()
    {
        DateTime jour = DateTime.Today;
        // Two invoices from supplier 9102 with the same date and document type, and references
        // R91021 and R91022. Each has one line of 100 HT plus 20 VAT, a total of 120.
        foreach (int fac in new[] { 91021, 91022 })
        {
            m_site.Sql("INSERT INTO facture_achat (fa_id, fa_fournisseur, fa_date_facture, fa_doc, fa_ref_fac, fa_enregistrement) VALUES (@f, 9102, @d, 'F', @r, @f);" +
                "INSERT INTO elem_achat (ea_fac, ea_ligne, ea_ht, ea_tva) VALUES (@f, 1, 100, 20)", ("@f", fac), ("@d", jour), ("@r", "R" + fac));
        }
        // The first invoice is posted with its amount, the second with 100 instead of 120.
        m_site.Sql("INSERT INTO ecriture_comptable (ec_poste, ec_date_ecr, ec_journal, ec_ref, ec_montant, ec_deb_cred) VALUES (60700000, @d, 'AC', '91021', 120, 'D'), (60700000, @d, 'AC', '91022', 100, 'D')", ("@d", jour));
        using TestContext contexte = Contexte();

        // The diagnostics are read from ErreurDiag.CherCherErreurs with the context's services
        // instead of the page. Each result becomes "label|result" so it can be compared as a
        // single string.
        var lignes = (await ErreurDiag.CherCherErreurs(contexte.Services.GetRequiredService<IDataService>(), contexte.Services.GetRequiredService<IDialogService>()))
            .Select(e => e.Libelle.Trim() + "|" + e.Resultat).ToList();

        // IndexOf returns -1 when a line is missing. The assertion needs both KO headers, with the
        // amounts section after the duplicates section.
        int doubles = lignes.IndexOf("Factures d'achats en double|KO");
        int montants = lignes.IndexOf("Montants Factures d'achats et Compta|KO");
        Assert.True(doubles >= 0 && montants > doubles);
        // Detail lines are searched only from the duplicates header onward, so a match cannot come
        // from an earlier section.
        Assert.Contains(lignes.Skip(doubles), l => l.Contains("N° compta  91021 et 91022 ; ref fac = R91021 (type=F) et R91022 (type=F)"));
        // 100 + 20 = 120 on the purchase side against 100 posted gives a difference of 20. The
        // line ends with "|" because its result is empty, and a null result concatenates as empty
        // too.
        Assert.Contains("Facture n° 91022 (R91022) du " + jour.ToShortDateString() + " ACHATS : " + 120.00m + " ; COMPTA : " + 100.00m + " ; Diff : " + 20.00m + "|", lignes.Skip(montants));
        // Invoice 91021 was posted at its full 120, so it must not be listed as a mismatch.
        Assert.DoesNotContain(lignes.Skip(montants), l => l.StartsWith("Facture n° 91021 "));
    }

    /// <summary>Rows of the page's data grid that follows the given title.</summary>
    private static List<string[]> Grille(IRenderedFragment page, string titre)
    {
        // Finds the title paragraph by its exact trimmed text. First throws while the title is
        // absent, which inside WaitForAssertion just causes a retry.
        var p = page.FindAll("p.fw-bold, p.m-2").First(e => e.TextContent.Trim() == titre);
        // The grid is taken to be the element right after its title.
        var grille = p.NextElementSibling;
        // Rows with a single cell are dropped, so only rows of real data are returned.
        return grille.QuerySelectorAll("tbody tr").Select(tr => tr.QuerySelectorAll("td").Select(td => td.TextContent.Trim()).ToArray()).Where(l => l.Length > 1).ToList();
    }

    [Fact]
    public async Task LesDifferencesClientsCentralisateurSontListeesSurLaPeriode()
    {
        using TestContext contexte = Contexte();
        var donnees = contexte.Services.GetRequiredService<IDataService>();
        // Loads the parameters so that Parametrage.Poste_client_centralisateur holds the account
        // the seeded entries below are posted to.
        await Parametrage.RecupParametrage(donnees, contexte.Services.GetRequiredService<IDialogService>());
        int centr = Parametrage.Poste_client_centralisateur;
        // Client 9101 is credited on the centraliser account. Till 91 closes on 13 March and till
        // 92 on 28 February, so only till 91's sales fall inside March.
        m_site.Sql("INSERT INTO personne (pers_id, pers_nom, pers_prenom) VALUES (9101, 'CLIENT', 'F'); INSERT INTO client_credit (cc_id, cc_pers, cc_poste, cc_actif) VALUES (9101, 9101, @c, 'O');" +
            "INSERT INTO caisse (cais_id, cais_fin, cais_date_cloture) VALUES (91, '2019-03-12', '2019-03-13'), (92, '2019-02-27', '2019-02-28');" +
            // sales of till 91 (110) posted 120 in VE; invoice 9101 of a February sale (120), dated in March, posted 130 to the client
            "INSERT INTO vente (v_caisse, v_date, v_art, v_libelle, v_ht, v_tva, v_bl, v_fac) VALUES (91, '2019-03-12', 1, 'GAZOLE', 100, 10, 1, NULL), (92, '2019-02-27', 2, 'LAVAGE', 100, 20, NULL, 9101);" +
            "INSERT INTO facture_vente (fv_id, fv_date, fv_cli, fv_fac_num) VALUES (9101, '2019-03-20', 9101, 9101);" +
            "INSERT INTO ecriture_comptable (ec_poste, ec_date_ecr, ec_journal, ec_libelle, ec_ref, ec_montant, ec_deb_cred) VALUES (@c, '2019-03-10', 'BQ', 'REGLEMENT F', 'R91', 50, 'C'), (@c, '2019-03-12', 'VE', 'CAISSE 91', '91', 120, 'D');" +
            "INSERT INTO ecriture_client (ec_client, ec_date_ecr, ec_journal, ec_libelle, ec_ref, ec_montant, ec_deb_cred) VALUES (9101, '2019-03-10', 'BQ', 'REGLEMENT F', 'R91', 45, 'C'), (9101, '2019-03-20', 'VE', 'FACTURE 9101', '9101', 130, 'D')", ("@c", centr));

        IRenderedFragment page = Ouvrir<PageDiffCliCentr>(contexte);
        // Waits for the first load, whose month grid already lists March 2019, before the period
        // is narrowed.
        page.WaitForAssertion(() => Assert.Contains(Grille(page, "Compare géné/clients mois/mois"), l => l[0] == "2019" && l[1] == "3"), s_delai);
        // The first picker is the start of the period and the second the end. DateChanged is
        // invoked on the renderer's thread, as a user's pick would be.
        var dates = page.FindComponents<MudDatePicker>();
        await page.InvokeAsync(() => dates[0].Instance.DateChanged.InvokeAsync(new DateTime(2019, 3, 1)));
        await page.InvokeAsync(() => dates[1].Instance.DateChanged.InvokeAsync(new DateTime(2019, 3, 31)));
        // Reloads for 1 to 31 March 2019.
        page.Cliquer(() => page.FindAll("button").Single(b => b.TextContent.Trim() == "Charger"), s_delai);

        page.WaitForAssertion(() =>
        {
            // Debits: 130 on the client side against 120 in the general ledger gives 120 − 130 =
            // -10. Credits: 45 on the client side against 50 gives 50 − 45 = 5.
            Assert.Equal(new[] { "2019", "3", "130.00", "120.00", "-10.00", "45.00", "50.00", "5.00" }, Grille(page, "Compare géné/clients mois/mois").Single(l => l[0] == "2019" && l[1] == "3"));
            // Only 10 March differs on credits. Cells 1 to 4 are the account, 50 general, 45
            // client and a difference of 5.
            var jour = Grille(page, "Compare Crédit Géné/Auxi/ventes jour par jour").Single();
            Assert.Equal(new[] { centr.ToString(), "50.00", "45.00", "5.00" }, jour[1..5]);
            // Till 91 sold 100 + 10 = 110 but 120 was posted in VE, giving -10.
            Assert.Equal(new[] { "91", "120.00", "110.00", "-10.00" }, Grille(page, "Compare Ventes/Géné jour par jour").Single()[1..]);
            // Invoice 9101 is worth 100 + 20 = 120, while 130 was posted to the client, giving
            // -10.
            Assert.Equal(new[] { "130.00", "120.00", "-10.00", "9101", "9101" }, Grille(page, "Compare AUXI / FAC").Single()[1..]);
            // The BQ payment R91 appears on both sides, 50 and 45. Sorting in reverse gives a
            // fixed order to compare.
            Assert.Equal(new[] { "R91 50.00 C", "R91 45.00 C" }, Grille(page, "Ecritures non VE différentes").Select(l => l[0] + " " + l[2] + " " + l[5]).OrderBy(x => x).Reverse().ToArray());
            // Till 92's February sale is invoiced on 9101, which is dated 20 March.
            var vente = Grille(page, "Ventes avec dates factures différentes").Single();
            Assert.Equal(new[] { "2", "LAVAGE", "100.00", "20.00", "120.00", "9101" }, vente[..6]);
        }, s_delai);
    }

    // ---------- 3. mise à jour du site ----------

    [Fact]
    public void LaBanniereDeMiseAJourLanceLaMiseAJourAnnoncee()
    {
        // The check itself asks the update site on the internet, which no test reaches: a
        // version is announced as the check would, and the update stops at the missing Windows updater.
        using TestContext contexte = Contexte();
        // Marks an update as available, as a successful check would, so the banner offers it.
        contexte.Services.GetRequiredService<IUpdateService>().m_maj_dispo = true;
        IRenderedFragment page = Ouvrir<BraleZo.Siteweb.Components.Layout.PageUpdateSite>(contexte);
        page.Cliquer(() => page.FindAll("button").Single(b => b.TextContent.Trim() == "Mettre à jour"), s_delai);
        // The update stops with a message that names the updater the test machine lacks.
        page.WaitForAssertion(() => Assert.Contains("Le logiciel MAJ_Webapi", page.Markup), s_delai);
    }
}
