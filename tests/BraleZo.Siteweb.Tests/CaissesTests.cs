/*
 * Runs bUnit page tests of the register pages against the database of the shared SiteFixture,
 * which the collection attribute keeps serial with the other tests of that collection. The first
 * constructor seeds registers 8101 and 8102 once for the whole process, and some tests add
 * registers 8103 to 8105 of their own. Each test then builds a context through Contexte, which
 * loads the company and settings and sets the URL, renders the page under the dialog and popover
 * providers with Ouvrir, waits for the grid rows and checks the totals. Some tests also call the
 * data classes directly and compare their results.
 */
using System.Globalization;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Pages.Caisses;
using BraleZo.Siteweb.Services;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using Syncfusion.Blazor.Popups;

namespace BraleZo.Siteweb.Tests;

/// <summary>
/// Cash registers: sales, registers, control, movements and bank deposits of two
/// registers written as the till program writes them.
/// </summary>
[Collection("site")]
public class CaissesTests : IClassFixture<SiteFixture>
{
    /// <summary>
    /// Upper bound for every wait and retry in these tests.
    /// </summary>
    private static readonly TimeSpan s_delai = TimeSpan.FromSeconds(30);
    /// <summary>
    /// xUnit creates a new instance for each test, so the seeding flag and its lock are static.
    /// </summary>
    private static readonly object s_verrou = new();
    /// <summary>
    /// Set only after Donnees returns, so if seeding throws, the next constructor seeds again.
    /// </summary>
    private static bool s_donnees;
    private readonly SiteFixture m_site;

    /// <summary>Register 8101 closed two days ago, register 8102 still open (yesterday).</summary>
    private static readonly DateTime s_jour1 = DateTime.Today.AddDays(-2), s_jour2 = DateTime.Today.AddDays(-1);

    public CaissesTests(SiteFixture site)
    {
        m_site = site;
        lock (s_verrou)
        {
            if (!s_donnees)
            {
                Donnees();
                s_donnees = true;
            }
        }
    }

    // ---------- data (as the till program writes it) ----------

    private void Vente(int caisse, DateTime date, int article, int famille, string libelle, decimal qte, decimal ht, decimal tva, int? modp, long ticket, int? imput = null) =>
        m_site.Sql("INSERT INTO vente (v_caisse, v_sous_caisse, v_date, v_art, v_libelle, v_famille, v_qte, v_pruht, v_ht, v_tva, v_remise, v_ctva, v_modp, v_util, v_poste, v_imput, v_ticket, v_agence) " +
            "VALUES (@c, 1, @d, @a, @l, @f, @q, @p, @ht, @tva, 0, 1, @m, 1, 1, @i, @t, 1)",
            ("@c", caisse), ("@d", date), ("@a", article), ("@l", libelle), ("@f", famille), ("@q", qte), ("@p", Math.Round(ht * 0.8m, 2)), ("@ht", ht), ("@tva", tva), ("@m", modp), ("@i", imput), ("@t", ticket));

    /// <summary>
    /// Payment of type 'VENTE'. It is tied to the sale lines through the ticket number, so a ticket
    /// without a call here has no payment.
    /// </summary>
    private void Reglement(int caisse, DateTime date, int mode, decimal montant, long ticket) =>
        m_site.Sql("INSERT INTO reglement (regl_caisse, regl_sous_caisse, regl_mode, regl_date, regl_montant, regl_util, regl_ticket, regl_type, regl_qte, regl_agence, regl_poste) " +
            "VALUES (@c, 1, @m, @d, @mt, 1, @t, 'VENTE', 1, 1, 1)", ("@c", caisse), ("@m", mode), ("@d", date), ("@mt", montant), ("@t", ticket));

    /// <summary>
    /// Register movement with mc_ref 0. The code and the payment mode are passed as strings, for
    /// example "V" with mode "1" for a cash bank deposit.
    /// </summary>
    private void Mouvement(int caisse, DateTime date, string code, string mode, string libelle, decimal montant) =>
        m_site.Sql("INSERT INTO mvt_caisse (mc_caisse, mc_sous_caisse, mc_date_mvt, mc_util, mc_libelle, mc_montant, mc_mode_p, mc_ref, mc_code, mc_poste, mc_agence) " +
            "VALUES (@c, 1, @d, 1, @l, @m, @mp, 0, @code, 1, 1)", ("@c", caisse), ("@d", date), ("@l", libelle), ("@m", montant), ("@mp", mode), ("@code", code));

    /// <summary>
    /// Families, VAT rate and payment modes are inserted only when missing, since the database may
    /// already hold them. Family 812, the articles, the tank and registers 8101 and 8102 are
    /// inserted unconditionally, which is why this runs once per process.
    /// </summary>
    private void Donnees()
    {
        // Family 1 is fuel for the till program.
        m_site.Sql("IF NOT EXISTS (SELECT 1 FROM famille WHERE fam_id=1) INSERT INTO famille (fam_id, fam_libelle, fam_poste_produit) VALUES (1, 'CARBURANT', 70710000)");
        // Shop family kept apart from fuel; the control page totals it as BOISSONS CAISSE.
        m_site.Sql("INSERT INTO famille (fam_id, fam_libelle, fam_poste_produit) VALUES (812, 'BOISSONS CAISSE', 70720000)");
        m_site.Sql("IF NOT EXISTS (SELECT 1 FROM tva WHERE tva_id=1) INSERT INTO tva (tva_id, tva_taux, tva_libelle) VALUES (1, 8.5, 'TVA 8,5')");
        foreach (var (id, libelle) in new[] { (1, "ESPECES"), (2, "CHEQUE"), (3, "CARTE BANCAIRE") })
        {
            // Modes 1, 2 and 3 get a display order equal to their id, so cash, cheque and card are
            // listed in that order.
            m_site.Sql("IF NOT EXISTS (SELECT 1 FROM mode_reglement WHERE mr_id=@i) INSERT INTO mode_reglement (mr_id, mr_libelle, mr_ordre, mr_niveau) VALUES (@i, @l, @i, 0)", ("@i", id), ("@l", libelle));
        }
        m_site.Sql("INSERT INTO article (art_id, art_libelle, art_famille, art_type, art_tva, art_actif, art_puvttc, art_pruht) VALUES (8110, 'GAZOLE CAISSE', 1, 'C', 1, 'O', 1.85, 1.20)");
        m_site.Sql("INSERT INTO article (art_id, art_libelle, art_famille, art_type, art_tva, art_actif) VALUES (8120, 'SODA CAISSE', 812, 'A', 1, 'O')");
        // Marks article 8110 as a fuel checked against its tank sales.
        m_site.Sql("INSERT INTO cuve (cuv_carburant, cuv_controle_vente) VALUES (8110, 'O')");

        // A closing date and user make 8101 a closed register. The register list at /caisses shows
        // it, while the list with option=R does not.
        m_site.Sql("INSERT INTO caisse (cais_id, cais_fin, cais_arrete, cais_date_cloture, cais_util_clot) VALUES (8101, @d, 'O', @c, 1)", ("@d", s_jour1), ("@c", s_jour1.AddHours(22)));
        // No closing date, so 8102 stays open and is listed only under option=R.
        m_site.Sql("INSERT INTO caisse (cais_id, cais_fin, cais_arrete) VALUES (8102, @d, 'O')", ("@d", s_jour2));
        // Each register gets one sub-till 1 opened at 6:00 with a float of 100.
        m_site.Sql("INSERT INTO sous_caisse (sc_caisse, sc_id, sc_util, sc_hdeb, sc_libelle, sc_num_impression, sc_fond, sc_difference) VALUES (8101, 1, 1, @d, 'MATIN', 1, 100, -2.5)", ("@d", s_jour1.AddHours(6)));
        m_site.Sql("INSERT INTO sous_caisse (sc_caisse, sc_id, sc_util, sc_hdeb, sc_libelle, sc_num_impression, sc_fond, sc_difference) VALUES (8102, 1, 1, @d, 'MATIN', 1, 100, 0)", ("@d", s_jour2.AddHours(6)));
        // Pump index 1000 to 1030 gives the 30 litres checked on the control page.
        m_site.Sql("INSERT INTO indice_carburant (ic_caisse, ic_article, ic_index1, ic_index2, ic_nb) VALUES (8101, 8110, 1000, 1030, 1)");

        // Register 8101: a fuel + drink ticket paid cash, a drink paid by card, fuel on a company account.
        Vente(8101, s_jour1.AddHours(8), 8110, 1, "GAZOLE CAISSE", 20, 27.65m, 2.35m, 1, 810101);
        // Ticket 810101 holds fuel 27.65 + 2.35 = 30 and soda 3.69 + 0.31 = 4, for 34 TTC. The
        // cost column gets 80 % of the HT, so 3.69 × 0.8 = 2.952 is stored as 2.95.
        Vente(8101, s_jour1.AddHours(8), 8120, 812, "SODA CAISSE", 2, 3.69m, 0.31m, 1, 810101);
        Vente(8101, s_jour1.AddHours(9), 8120, 812, "SODA CAISSE", 1, 4.61m, 0.39m, 3, 810102);
        // No payment mode and an account number in v_imput, with no Reglement row, make this 15
        // TTC sale a company account sale. HT over all four lines: 27.65 + 3.69 + 4.61 + 13.82 =
        // 49.77.
        Vente(8101, s_jour1.AddHours(10), 8110, 1, "GAZOLE CAISSE", 10, 13.82m, 1.18m, null, 810103, 41100001);
        Reglement(8101, s_jour1.AddHours(8), 1, 34.00m, 810101);
        Reglement(8101, s_jour1.AddHours(9), 3, 5.00m, 810102);
        // Customer cheque (code E, mode 2) of 20. It counts under CHEQUE on the control page but
        // is not a bank deposit.
        Mouvement(8101, s_jour1.AddHours(12), "E", "2", "REGLEMENT CLIENT", 20.00m);
        // Cash bank deposit (code V, mode 1) of 30. It shows as −30 on the control page and as
        // 8101's line on the deposits page.
        Mouvement(8101, s_jour1.AddHours(18), "V", "1", "VERSEMENT BANQUE", 30.00m);
        // Register 8102: one drink ticket paid cash and its deposit.
        Vente(8102, s_jour2.AddHours(8), 8120, 812, "SODA CAISSE", 3, 11.06m, 0.94m, 1, 810201);
        // 11.06 + 0.94 = 12 TTC paid cash, then deposited in full.
        Reglement(8102, s_jour2.AddHours(8), 1, 12.00m, 810201);
        Mouvement(8102, s_jour2.AddHours(18), "V", "1", "VERSEMENT BANQUE 2", 12.00m);
    }

    // ---------- pages ----------

    private TestContext Contexte(string url)
    {
        TestContext contexte = m_site.CreerContexte();
        // Gives the services an HTTP context before any of them is used.
        contexte.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = SiteFixture.ContexteHttp();
        contexte.Services.GetRequiredService<ParametresService>();
        IDataService data = contexte.Services.GetRequiredService<IDataService>();
        IDialogService dialogue = contexte.Services.GetRequiredService<IDialogService>();
        // The layout loads the company and the settings after sign-in.
        Societe.RecupSociete(data, dialogue, CancellationToken.None).Wait();
        Parametrage.RecupParametrage(data, dialogue).Wait();
        // Sets the URL before rendering, so the page reads its query string from the first render
        // on.
        contexte.Services.GetRequiredService<NavigationManager>().NavigateTo(url);
        return contexte;
    }

    /// <summary>The page under the layout's dialog and popover hosts.</summary>
    private static IRenderedFragment Ouvrir<TPage>(TestContext contexte) where TPage : IComponent =>
        contexte.Render(b =>
        {
            // The providers are rendered as siblings ahead of the page so that dialogs and
            // popovers the page opens have a host. SfDialogService throws when no SfDialogProvider
            // has subscribed to it.
            b.OpenComponent<MudPopoverProvider>(0);
            b.CloseComponent();
            b.OpenComponent<MudDialogProvider>(1);
            b.CloseComponent();
            b.OpenComponent<SfDialogProvider>(2);
            b.CloseComponent();
            b.OpenComponent<TPage>(3);
            b.CloseComponent();
        });

    /// <summary>
    /// Matches trimmed text exactly among buttons, list items, chips and li elements. First throws
    /// when nothing matches.
    /// </summary>
    private static AngleSharp.Dom.IElement Bouton(IRenderedFragment rendu, string texte) =>
        rendu.FindAll("button, .mud-list-item, .mud-chip, li").First(b => b.TextContent.Trim() == texte);

    private static void Cliquer(IRenderedFragment rendu, string texte) => rendu.Cliquer(() => Bouton(rendu, texte), s_delai);

    /// <summary>Opens a page menu (its chip) and clicks one of its items.</summary>
    private static void Menu(IRenderedFragment rendu, string menu, string choix)
    {
        // The menu opens on pointer enter rather than on click.
        rendu.Agir(() => rendu.FindAll(".mud-menu").First(a => a.TextContent.Trim() == menu), e => e.TriggerEvent("onpointerenter", new Microsoft.AspNetCore.Components.Web.PointerEventArgs()), s_delai);
        Cliquer(rendu, choix);
    }

    /// <summary>Clicks the chooser's row once it is listed (found and clicked in one renderer turn).</summary>
    private static void ChoisirLigne(IRenderedFragment rendu, string texte) =>
        rendu.Cliquer(() => rendu.FindAll("tr.e-row").First(tr => tr.TextContent.Contains(texte)).QuerySelector("td.e-rowcell"), s_delai);

    /// <summary>
    /// One array of trimmed cell texts per grid row. Tests index these by column, for example l[0]
    /// for the label and l[3] for the control page's mode total.
    /// </summary>
    private static List<string[]> Lignes(IRenderedFragment rendu) =>
        rendu.FindAll("tr.e-row").Select(tr => tr.QuerySelectorAll("td").Select(td => td.TextContent.Trim()).ToArray()).ToList();

    /// <summary>
    /// Formats like the page in the current culture, for example 34 as "34.00" or "34,00". The
    /// literal labels at 576 assume comma decimals.
    /// </summary>
    private static string N(decimal montant) => montant.ToString("N2", CultureInfo.CurrentCulture);

    // ---------- 1. sales of a register ----------

    [Fact]
    public void LesVentesDUneCaisseSAffichentAvecLeursTotauxEtSExportent()
    {
        using TestContext contexte = Contexte("/visuventes?caisse=8101");
        IRenderedFragment page = Ouvrir<PageVisuVentes>(contexte);
        // Three tickets of 8101 make four sale lines.
        page.WaitForAssertion(() => Assert.Equal(4, Lignes(page).Count), s_delai);

        // The ticket total sits on the last line of each ticket; cash 34 + card 5 + company account 15.
        Assert.Contains(Lignes(page), l => l.Contains("SODA CAISSE") && l.Contains(N(34)) && l.Contains("ESPECES"));
        Assert.Contains(Lignes(page), l => l.Contains("SODA CAISSE") && l.Contains(N(5)) && l.Contains("CARTE BANCAIRE"));
        // Cash sales are 34 + 5 = 39, the company account is 15, and 39 + 15 = 54 TTC over 3
        // tickets.
        foreach (string total in new[] { "CA HT : 49,77 €", "TTC : 54,00 €", "Ventes au comptant : 39,00 €", "Compte société : 15,00 €", "Nb transactions : 3" })
        {
            Assert.Contains(total, page.Markup);
        }
        Menu(page, "Editions", "Exporter vers Excel");
        // Checks only that an .xlsx download was produced and is not empty.
        page.WaitForAssertion(() => Assert.NotEmpty(Rendus.Telechargement(contexte, ".xlsx")), s_delai);
    }

    [Fact]
    public void LesComptesSocieteSAffichentPourLaPeriode()
    {
        using TestContext contexte = Contexte("/visuventes?type=S");
        IRenderedFragment page = Ouvrir<PageVisuVentes>(contexte);
        // The period runs from the day 8101 was closed to today, so it covers both registers.
        page.Agir(() => page.Find("#date_deb"), e => e.Change(s_jour1.ToString("dd/MM/yyyy")), s_delai);
        page.Agir(() => page.Find("#date_fin"), e => e.Change(DateTime.Today.ToString("dd/MM/yyyy")), s_delai);
        Cliquer(page, "OK");
        // Only the fuel sale on account is listed; the paid drinks are not.
        page.WaitForAssertion(() => Assert.Contains(Lignes(page), l => l.Contains("8101") && l.Contains("GAZOLE CAISSE") && l.Contains(N(15))), s_delai);
        Assert.DoesNotContain(Lignes(page), l => l.Contains("SODA CAISSE"));
    }

    /// <summary>From one register's sales to the company accounts, on the same page: the page follows the menu's link.</summary>
    [Fact]
    public void LesVentesSuiventLeLienSurLaMemePage()
    {
        using TestContext contexte = Contexte("/visuventes?caisse=8101");
        IRenderedFragment page = Ouvrir<PageVisuVentes>(contexte);
        page.WaitForAssertion(() => Assert.Equal(4, Lignes(page).Count), s_delai);
        // Navigates on the renderer's dispatcher, as a link from the menu would.
        page.InvokeAsync(() => contexte.Services.GetRequiredService<NavigationManager>().NavigateTo("/visuventes?type=S")).Wait();
        page.WaitForAssertion(() => Assert.Contains("Visualisation des comptes société", page.Markup), s_delai);
        // Company accounts are listed only after a period is entered, so the list starts empty.
        Assert.Empty(Lignes(page));
        // The keyboard handler was not unregistered, so the page kept running instead of being
        // torn down.
        Assert.DoesNotContain(contexte.JSInterop.Invocations, i => i.Identifier == "unregisterKeyEvents");
    }

    // ---------- 2. registers ----------

    [Fact]
    public void LesCaissesClotureesEtEnCoursOuvrentLeursVentes()
    {
        using (TestContext contexte = Contexte("/caisses?option=R"))
        {
            IRenderedFragment page = Ouvrir<PageCaisses>(contexte);
            page.WaitForAssertion(() => Assert.Contains(Lignes(page), l => l.Contains("8102")), s_delai);
            Assert.DoesNotContain(Lignes(page), l => l.Contains("8101"));
        }
        using (TestContext contexte = Contexte("/caisses"))
        {
            IRenderedFragment page = Ouvrir<PageCaisses>(contexte);
            page.WaitForAssertion(() => Assert.Contains(Lignes(page), l => l.Contains("8101")), s_delai);
            Assert.DoesNotContain(Lignes(page), l => l.Contains("8102"));

            // Found and right-clicked in one renderer turn, so no render comes in between.
            page.InvokeAsync(() => page.FindAll("tr.e-row").First(tr => tr.TextContent.Contains("8101")).TriggerEventAsync("oncontextmenu", new Microsoft.AspNetCore.Components.Web.MouseEventArgs())).Wait();
            // Context menu item that opens the register's control.
            page.Cliquer(() => page.Find("li#visu_cont"), s_delai);
            Cliquer(page, "Oui");
            // Answering "Oui" opens the control in a new tab through the OuvrirOnglet JS call with
            // the register's URL.
            page.WaitForAssertion(() => Assert.Contains(contexte.JSInterop.Invocations["OuvrirOnglet"], i => (string)i.Arguments[0] == "/visu_controlecaisse?caisse=8101"), s_delai);
        }
    }

    /// <summary>The menu's other register list opens on the same page: the list is reloaded and the keys stay.</summary>
    [Fact]
    public void LaListeDesCaissesSuitLOptionSurLaMemePage()
    {
        using TestContext contexte = Contexte("/caisses?option=R");
        IRenderedFragment page = Ouvrir<PageCaisses>(contexte);
        page.WaitForAssertion(() => Assert.Contains(Lignes(page), l => l.Contains("8102")), s_delai);
        // Read on the renderer's dispatcher, where the page records its JS calls.
        Assert.True(SpinWait.SpinUntil(() => page.InvokeAsync(() => contexte.JSInterop.Invocations.Any(i => i.Identifier == "registerKeyEvents")).Result, s_delai));
        page.InvokeAsync(() => contexte.Services.GetRequiredService<NavigationManager>().NavigateTo("/caisses")).Wait();
        page.WaitForAssertion(() => Assert.Contains(Lignes(page), l => l.Contains("8101")), s_delai);
        Assert.DoesNotContain(Lignes(page), l => l.Contains("8102"));
        // The page heading follows the option now in the URL.
        Assert.Contains("Caisses cloturées", page.Markup);
        Assert.DoesNotContain(contexte.JSInterop.Invocations, i => i.Identifier == "unregisterKeyEvents");
    }

    /// <summary>Settings without a till: the pages ask for a period, the cursor on its start, with no error.</summary>
    [Fact]
    public void SansCaisseLesPagesDemandentUnePeriode()
    {
        foreach (string url in new[] { "/controlecaisse", "/mvtcaisse", "/visu_controlecaisse", "/ventesold" })
        {
            using TestContext contexte = Contexte(url);
            // Changes the shared static settings after Contexte loaded them and before the page
            // renders.
            Parametrage.m_parametrage.Param_caisse = "N";
            // /visu_controlecaisse falls to the default arm of the switch.
            IRenderedFragment page = url switch { "/controlecaisse" => Ouvrir<PageControleCaisse>(contexte), "/mvtcaisse" => Ouvrir<PageMvtsCaisse>(contexte), "/ventesold" => Ouvrir<PageVentesOld>(contexte), _ => Ouvrir<PageVisuControleCaisse>(contexte) };
            // Waits for any JS call ending in "focus", which puts the cursor on the period's
            // start.
            page.WaitForAssertion(() => Assert.Contains(contexte.JSInterop.Invocations, i => i.Identifier.EndsWith("focus")), s_delai);
            Assert.Single(page.FindAll("#date_deb"));
            Assert.DoesNotContain("NullReferenceException", page.Markup);
        }
    }

    // ---------- 3. control of a register ----------

    [Fact]
    public void LeControleDeCaisseRapprocheModesCarburantEtFamilles()
    {
        using TestContext contexte = Contexte("/visu_controlecaisse?caisse=8101");
        IRenderedFragment page = Ouvrir<PageVisuControleCaisse>(contexte);
        page.WaitForAssertion(() => Assert.Contains("CUMUL BOUTIQUE", page.Markup), s_delai);

        List<string[]> lignes = Lignes(page);
        // Cash in: sales 34 + customer cheque 20; out: bank deposit 30.
        Assert.Contains(lignes, l => l.Contains("Ventes en espèces :") && l.Contains(N(34)));
        Assert.Contains(lignes, l => l.Contains("Encaissements clients crédit en chèques :") && l.Contains(N(20)));
        Assert.Contains(lignes, l => l.Contains("Versements Banque Espèces :") && l.Contains(N(-30)));
        // Per payment mode: sales + other takings, and the register has no credit sale.
        Assert.Contains(lignes, l => l[0] == "ESPECES" && l[3] == N(34));
        Assert.Contains(lignes, l => l[0] == "CHEQUE" && l[3] == N(20));
        Assert.Contains(lignes, l => l[0] == "TOTAUX" && l[3] == N(59));
        // Fuel: the pump index gives 30 litres; the shop families leave fuel out.
        Assert.Contains(lignes, l => l[0] == "GAZOLE CAISSE" && l[1] == N(30));
        // The drinks total 4 + 5 = 9 TTC, and fuel is not part of the shop families.
        Assert.Contains(lignes, l => l[0] == "BOISSONS CAISSE" && l.Contains(N(9)));
    }

    /// <summary>Cheques moved to unpaid leave the drawer of a register closed since such moves are kept; the daily total reads the same twice.</summary>
    [Fact]
    public async Task LesChequesImpayesSortentDuTiroirEtLeTotalDuJourSeRelit()
    {
        // Register 8105 is created by this test alone, so its figures are not mixed with those of
        // 8101.
        m_site.Sql("INSERT INTO caisse (cais_id, cais_fin, cais_arrete) VALUES (8105, @d, 'O')", ("@d", s_jour2));
        Mouvement(8105, s_jour2.AddHours(9), "E", "2", "CHEQUE CLIENT 8105", 40.00m);
        Mouvement(8105, s_jour2.AddHours(11), "I", "2", "CHEQUE IMPAYE 8105", 15.00m);
        using TestContext contexte = Contexte("/visu_controlecaisse?caisse=8105");
        IRenderedFragment page = Ouvrir<PageVisuControleCaisse>(contexte);
        page.WaitForAssertion(() => Assert.Contains(Lignes(page), l => l.Contains("Chèques portefeuille -> Impayés :") && l.Contains(N(-15))), s_delai);

        // Runs the same control twice on one object; both reads must give the same day total.
        var controle = new Classe.Caisses.ControleCaisse { caisse = 8105 };
        IDataService data = contexte.Services.GetRequiredService<IDataService>();
        IDialogService dialogue = contexte.Services.GetRequiredService<IDialogService>();
        string TotalDuJour(List<Classe.Caisses.LigneControleCaisse> lignes) => lignes.Single(l => l.Libelle == "TOTAL CAISSE DU JOUR : ").Montant;
        string premier = TotalDuJour(await controle.RecupererControleCaisse(data, dialogue, CancellationToken.None));
        Assert.Equal(premier, TotalDuJour(await controle.RecupererControleCaisse(data, dialogue, CancellationToken.None)));
    }

    /// <summary>The main till's fuel meter readings (sub-till 0) are saved where the till's readings are read back, also after a sale they made was refused.</summary>
    [Fact]
    public async Task LesIndexDeLaCaissePrincipaleSontRelus()
    {
        using TestContext contexte = Contexte("/visu_controlecaisse?caisse=8103");
        IDataService data = contexte.Services.GetRequiredService<IDataService>();
        IDialogService dialogue = contexte.Services.GetRequiredService<IDialogService>();
        // 8103 has no sub-till row, and its readings are saved for sub-till 0.
        m_site.Sql("INSERT INTO caisse (cais_id, cais_fin, cais_arrete) VALUES (8103, @d, 'O')", ("@d", s_jour2));
        // Saved as the readings dialog does, each error shown being closed as the operator does.
        IRenderedFragment dialogues = contexte.RenderComponent<MudDialogProvider>();
        async Task<bool> Enregistrer(decimal vendus)
        {
            var indices = new List<Classe.Caisses.Indice_carburant> { new() { Ic_caisse = 8103, Art_id = 8110, Ic_index1 = 2000, Ic_index2 = 2040, Ic_nb = 1, Qte_Ventes = vendus } };
            Task<bool> enregistrement = dialogues.InvokeAsync(() => Classe.Caisses.Indice_carburant.EnregistrerIndices(indices, new Classe.Caisses.Caisse { Cais_id = 8103, Cais_fin = s_jour2 }, 0, 1,
                data, dialogue, contexte.Services.GetRequiredService<IUpdateService>(), CancellationToken.None));
            // Every 200 ms, while saving is not finished, clicks "Fermer" on any open dialog so
            // that the awaited dialog returns.
            while (await Task.WhenAny(enregistrement, Task.Delay(200)) != enregistrement)
            {
                await dialogues.InvokeAsync(() => dialogues.FindAll("button").FirstOrDefault(b => b.TextContent.Trim() == "Fermer")?.Click());
            }
            return await enregistrement;
        }
        // 10 litres not sold make a sale, which this till (no ticket counter) refuses; the refusal ends its transaction.
        Assert.False(await Enregistrer(30));
        // 40 litres through the pump and 40 already sold: only the readings are written, no sale.
        Assert.True(await Enregistrer(40));

        // Read back with sub-till 0, the same one passed when saving.
        var relus = await Classe.Caisses.Indice_carburant.RecupererIndicesCaisse(8103, 0, data, dialogue);
        Assert.Contains(relus, i => i.Art_id == 8110 && i.Ic_index1 == 2000 && i.Ic_index2 == 2040);
    }

    /// <summary>A payment mode with no sale, whose movements carry two codes, is one line of the summary with their sum.</summary>
    [Fact]
    public async Task UnModeSansReglementNeFaitQuUneLigneDuRecapitulatif()
    {
        // No register row is inserted for 8104; only its movements exist.
        Mouvement(8104, s_jour2.AddHours(9), "E", "2", "CHEQUE CLIENT 8104", 20.00m);
        Mouvement(8104, s_jour2.AddHours(10), "B", "2", "CHEQUE DIVERS 8104", 15.00m);
        using TestContext contexte = Contexte("/visu_controlecaisse?caisse=8104");
        var recap = await Classe.Caisses.LigneRecapModeRegl.RecupererRecapModeReglementCaisse(8104, 0,
            contexte.Services.GetRequiredService<IDataService>(), contexte.Services.GetRequiredService<IDialogService>());
        // Cheque movements E 20 + B 15 = 35 on one line. Assert.Single fails if mode 2 came out as
        // two lines.
        Assert.Equal(35.00m, Assert.Single(recap, l => l.Mr_id == 2).Autres);
    }

    // ---------- 4. movements ----------

    [Fact]
    public void LesMouvementsDUneCaisseSAffichentEtSExportent()
    {
        using TestContext contexte = Contexte("/mvtcaisse?num_caisse=8101");
        IRenderedFragment page = Ouvrir<PageMvtsCaisse>(contexte);
        // Only the customer cheque and the bank deposit are movements of 8101.
        page.WaitForAssertion(() => Assert.Equal(2, Lignes(page).Count), s_delai);
        Assert.Contains(Lignes(page), l => l.Contains("Versement en banque") && l.Contains(N(30)) && l.Contains("ESPECES"));
        Assert.Contains(Lignes(page), l => l.Contains("Encaissement client crédit") && l.Contains(N(20)) && l.Contains("CHEQUE"));
        Menu(page, "Editions", "Exporter vers Excel");
        page.WaitForAssertion(() => Assert.NotEmpty(Rendus.Telechargement(contexte, ".xlsx")), s_delai);
    }

    /// <summary>Opened without a register, the page asks for a closed one (the chooser's default list).</summary>
    [Fact]
    public void SansCaisseLesMouvementsDemandentUneCaisseCloturee()
    {
        using TestContext contexte = Contexte("/mvtcaisse");
        IRenderedFragment page = Ouvrir<PageMvtsCaisse>(contexte);
        // The chooser lists closed registers by default, so 8101 is there and 8102 is not.
        ChoisirLigne(page, "8101");
        Cliquer(page, "Valider");
        page.WaitForAssertion(() => Assert.Contains(Lignes(page), l => l.Contains("VERSEMENT BANQUE")), s_delai);
        // The heading names the register taken from the chooser.
        Assert.Contains("Détail des mouvements de caisse 8101", page.Markup);
    }

    // ---------- 5. bank deposits ----------

    [Fact]
    public void LesVersementsEnBanqueDeLaSemaineEtLeurPdf()
    {
        using TestContext contexte = Contexte("/versements");
        IRenderedFragment page = Ouvrir<PageVersementsBanque>(contexte);
        // Accepts the default period, which covers both registers' deposits.
        Cliquer(page, "OK");
        page.WaitForAssertion(() => Assert.Contains(Lignes(page), l => l[0] == "8101" && l.Contains(N(30))), s_delai);
        Assert.Contains(Lignes(page), l => l[0] == "8102" && l.Contains(N(12)));
        // Only deposits (code V) are listed; the customer cheque of 8101 is not.
        Assert.DoesNotContain(Lignes(page), l => l.Contains("REGLEMENT CLIENT"));

        Menu(page, "Editions", "Exporter vers Pdf");
        // The download must start with the PDF signature "%PDF".
        page.WaitForAssertion(() => Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(Rendus.Telechargement(contexte, ".pdf"), 0, 4)), s_delai);
    }

    // ---------- older pages ----------

    [Fact]
    public void LesAnciennesPagesSOuvrent()
    {
        using (TestContext contexte = Contexte("/ventesold?caisse=8102"))
        {
            IRenderedFragment page = Ouvrir<PageVentesOld>(contexte);
            // 8102's one ticket totals 12.
            page.WaitForAssertion(() => Assert.Contains(Lignes(page), l => l.Contains("SODA CAISSE") && l.Contains(N(12))), s_delai);
        }
        using (TestContext contexte = Contexte("/controlecaisse"))
        {
            IRenderedFragment page = Ouvrir<PageControleCaisse>(contexte);
            // Without a register in the URL the page asks for one; 8101's control shows cash sales
            // of 34.
            ChoisirLigne(page, "8101");
            Cliquer(page, "Valider");
            page.WaitForAssertion(() => Assert.Contains(Lignes(page), l => l.Contains("Ventes en espèces :") && l.Contains(N(34))), s_delai);
        }
    }
}
