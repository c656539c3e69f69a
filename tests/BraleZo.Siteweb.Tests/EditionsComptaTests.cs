/*
 * Integration tests for the accounting report pages: balance, general ledger, FEC, VAT return and
 * fixed assets. Each test first seeds rows straight into SQL through the shared fixture: an open
 * exercise, journals, accounts and balanced entries. It then renders the page with bUnit under the
 * dialog hosts, picks the exercise or period and clicks Charger. Assertions read grid rows as
 * trimmed cell text. Exports are caught from recorded downloadFile interop calls and parsed as
 * CSV, text or xlsx. Seeding skips rows that already exist, so tests sharing the database can
 * reuse an exercise, journal or account; amounts are therefore checked as differences or filtered
 * by account where other data could interfere.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Pages.Compta.Edition;
using BraleZo.Siteweb.Components.Pages.Compta.Immos;
using BraleZo.Siteweb.Components.Pages.Compta.TVA;
using BraleZo.Siteweb.Services;
using Bunit;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace BraleZo.Siteweb.Tests;

/// <summary>Accounting reports, each page driven over entries written as the entry page writes them.</summary>
[Collection("site")]
public class EditionsComptaTests(SiteFixture site) : IClassFixture<SiteFixture>
{
    /// <summary>
    /// Upper bound for every wait: render, dialog, grid load, download and mail delivery.
    /// </summary>
    private static readonly TimeSpan s_delai = TimeSpan.FromSeconds(30);

    /// <summary>The open exercise (created if none is), the journals and the accounts given; returns its start.</summary>
    private DateTime Exercice(params (int Poste, string Intitule)[] comptes)
    {
        // Inserts exercise 70 only when no exercise is open (ec_cloture null), running from 1
        // January of the current year to the day before the next one, e.g. 2025-01-01 to
        // 2025-12-31.
        site.Sql("IF NOT EXISTS (SELECT 1 FROM exercice_comptable WHERE ec_cloture IS NULL) INSERT INTO exercice_comptable (ec_id, ec_soc, ec_debut, ec_fin) VALUES (70, 1, @d, DATEADD(day, -1, DATEADD(year, 1, @d)))",
            ("@d", new DateTime(DateTime.Today.Year, 1, 1)));
        // The three journals Piece is called with, flagged 'O', added only if their code is
        // missing.
        foreach (var (code, intitule) in new[] { ("HA", "ACHATS"), ("VT", "VENTES"), ("OD", "OPERATIONS DIVERSES") })
            site.Sql("IF NOT EXISTS (SELECT 1 FROM journal_comptable WHERE jc_code=@c) INSERT INTO journal_comptable VALUES (@c, @i, 'O')", ("@c", code), ("@i", intitule));
        // An existing account keeps its stored label, so labels asserted later come from whichever
        // insert ran first.
        foreach (var (poste, intitule) in comptes)
            site.Sql("IF NOT EXISTS (SELECT 1 FROM plan_comptable WHERE pc_poste=@p) INSERT INTO plan_comptable VALUES (@p, @i, 'O')", ("@p", poste), ("@i", intitule));
        using SqlConnection connexion = site.Connexion();
        // The earliest start among open exercises, which may be an exercise other tests created;
        // callers date their entries relative to it.
        return (DateTime)new SqlCommand("SELECT MIN(ec_debut) FROM exercice_comptable WHERE ec_cloture IS NULL", connexion).ExecuteScalar();
    }

    /// <summary>An entry (validated, open exercise) as the entry page writes its lines.</summary>
    private void Piece(DateTime date, string journal, int numero, string reference, string libelle, params (int Poste, decimal Montant, string Sens)[] lignes)
    {
        // One row per line, all sharing date, journal, number, reference and label. The date also
        // fills the user, validation and piece dates, so each entry counts as validated on its own
        // day. The number goes in both ec_ag and ec_num_ecr. Nothing checks that debits equal
        // credits; callers pass balanced lines.
        foreach (var (poste, montant, sens) in lignes)
            site.Sql("INSERT INTO ecriture_comptable (ec_poste, ec_date_ecr, ec_journal, ec_libelle, ec_ref, ec_montant, ec_deb_cred, ec_util, ec_date_util, ec_ag, ec_date_valid, ec_num_ecr, ec_date_piece) " +
                "VALUES (@p, @d, @j, @l, @r, @m, @s, 1, @d, @n, @d, @n, @d)", ("@p", poste), ("@d", date), ("@j", journal), ("@l", libelle), ("@r", reference), ("@m", montant), ("@s", sens), ("@n", numero));
    }

    private TestContext Contexte()
    {
        TestContext contexte = site.CreerContexte();
        // Gives code that reads the current request through the accessor a context before any page
        // renders.
        contexte.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = SiteFixture.ContexteHttp();
        // Resolved ahead of the page; the mail test later changes a setting on the instance this
        // container hands out.
        contexte.Services.GetRequiredService<ParametresService>();
        // Loaded by the home page after sign-in; the reports print the company's name.
        Societe.RecupSociete(contexte.Services.GetRequiredService<IDataService>(), contexte.Services.GetRequiredService<IDialogService>(), CancellationToken.None).Wait();
        return contexte;
    }

    /// <summary>The page under the layout's popover and dialog hosts.</summary>
    private static IRenderedFragment Hote<TPage>(TestContext contexte) where TPage : IComponent => contexte.Render(b =>
    {
        // The hosts come before the page (sequence 0 to 2), so MudBlazor popovers and dialogs and
        // Syncfusion dialogs the page opens render inside this fragment where FindAll can reach
        // them.
        b.OpenComponent<MudPopoverProvider>(0);
        b.CloseComponent();
        b.OpenComponent<MudDialogProvider>(1);
        b.CloseComponent();
        b.OpenComponent<Syncfusion.Blazor.Popups.SfDialogProvider>(2);
        b.CloseComponent();
        b.OpenComponent<TPage>(3);
        b.CloseComponent();
    });

    /// <summary>The page, with the open exercise (the dialog's default) chosen.</summary>
    private static IRenderedFragment Ouvrir<TPage>(TestContext contexte) where TPage : IComponent
    {
        IRenderedFragment page = Hote<TPage>(contexte);
        // The page first asks for an exercise in a dialog; nothing loads until it is validated.
        page.WaitForAssertion(() => Assert.Contains("Selection d'exercice comptable", page.Markup), s_delai);
        // The dialog selects the open exercise once its list is loaded; Valider reads that selection.
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll("tr.e-row .e-selectionbackground")), s_delai);
        // The click runs on the renderer's dispatcher through InvokeAsync; Wait blocks until its
        // handler returns.
        page.InvokeAsync(() => Bouton(page, "Valider").Click()).Wait();
        // This text appears only once the page has taken the chosen exercise.
        page.WaitForAssertion(() => Assert.Contains("Exercice courant", page.Markup), s_delai);
        return page;
    }

    /// <summary>
    /// Exact match on trimmed text across buttons and MudBlazor list items such as menu entries.
    /// First throws when nothing matches, so callers reach it only after a wait or through Cliquer
    /// with a timeout.
    /// </summary>
    private static AngleSharp.Dom.IElement Bouton(IRenderedFragment page, string texte) =>
        page.FindAll("button, .mud-list-item").First(b => b.TextContent.Trim() == texte);

    /// <summary>Opens a menu of the page (as hovering or clicking it does) and clicks one of its items.</summary>
    private static void Menu(IRenderedFragment page, string menu, string element)
    {
        // Last picks the last menu whose activator shows that text. The menu is opened by calling
        // OpenMenuAsync directly rather than through pointer events.
        var composant = page.FindComponents<MudMenu>().Last(m => m.Find(".mud-menu-activator").TextContent.Trim() == menu);
        page.InvokeAsync(() => composant.Instance.OpenMenuAsync(EventArgs.Empty)).Wait();
        page.Cliquer(() => Bouton(page, element), s_delai);
    }

    /// <summary>
    /// Only data rows of the grid (tr.e-row) are kept, header rows excluded. Cell indices used in
    /// the tests follow the grid's column order.
    /// </summary>
    private static List<string[]> Lignes(IRenderedFragment page) =>
        page.FindAll("tr.e-row").Select(tr => tr.QuerySelectorAll("td").Select(td => td.TextContent.Trim()).ToArray()).ToList();

    /// <summary>A balance amount ("1 200,00 €", always fr-FR) as a number.</summary>
    private static decimal Montant(string texte) =>
        decimal.Parse("0" + new string(texte.Where(c => char.IsDigit(c) || c == ',').ToArray()), new CultureInfo("fr-FR")) * (texte.StartsWith('-') ? -1 : 1);

    /// <summary>The bytes of the last file given to the site's JS downloadFile under that name ending.</summary>
    private static byte[] Telechargement(IRenderedFragment page, TestContext contexte, string fin)
    {
        // Assigned inside the retried assertion, so it holds the match from the pass that
        // succeeded.
        JSRuntimeInvocation appel = default;
        // bUnit records each JS call. This retries until a downloadFile call whose first argument,
        // the file name, ends with the suffix; Last takes the newest one.
        page.WaitForAssertion(() => appel = contexte.JSInterop.Invocations["downloadFile"].Last(i => ((string)i.Arguments[0]).EndsWith(fin)), s_delai);
        // The content argument arrives either as a string, re-encoded here as UTF-8, or as a byte
        // array.
        return appel.Arguments[1] is string texte ? Encoding.UTF8.GetBytes(texte) : (byte[])appel.Arguments[1];
    }

    /// <summary>
    /// First worksheet of the newest .xlsx download.
    /// </summary>
    private static IXLWorksheet Classeur(IRenderedFragment page, TestContext contexte) =>
        new XLWorkbook(new MemoryStream(Telechargement(page, contexte, ".xlsx"))).Worksheet(1);

    [Fact]
    public async Task LaBalanceTotaliseLaClasseEtSEnvoieParMail()
    {
        DateTime debut = Exercice((21540000, "MATERIEL INDUSTRIEL"), (28154000, "AMORT MATERIEL"), (40100951, "FOURNISSEUR MATERIEL"), (68112000, "DOTATIONS AMORT"));
        // Dated before the first load, so it is already in the "before" totals. It also gives
        // class 2 a row by crediting 28154000.
        Piece(debut.AddDays(10), "OD", 9500, "D950", "DOTATION OUTILLAGE", (68112000, 150m, "D"), (28154000, 150m, "C"));
        using TestContext contexte = Contexte();
        IRenderedFragment page = Ouvrir<PageBalance>(contexte);
        async Task<decimal[]> Classe2()
        {
            await page.InvokeAsync(() => Bouton(page, "Charger").ClickAsync(new())).WaitAsync(s_delai);
            // Row "2" is the class 2 subtotal; when it is missing, blank cells make Montant return
            // zeros.
            string[] ligne = Lignes(page).FirstOrDefault(l => l[0] == "2") ?? new[] { "", "", "", "", "" };
            // Columns 2, 3 and 4 are debits, credits and balance, as in the CSV header checked
            // below.
            return new[] { Montant(ligne[2]), Montant(ligne[3]), Montant(ligne[4]) };
        }
        // Other areas' entries may share the exercise: the class total is compared before and after.
        decimal[] avant = await Classe2();
        Piece(debut.AddDays(20), "HA", 9501, "F951", "PRESSE", (21540000, 1200m, "D"), (40100951, 1200m, "C"));
        Piece(debut.AddDays(40), "OD", 9502, "D951", "DOTATION PRESSE", (68112000, 300m, "D"), (28154000, 300m, "C"));
        decimal[] apres = await Classe2();

        // Only class 2 lines count: 1200 debit on 21540000 and 300 credit on 28154000, so the
        // balance grows by 1200 - 300 = 900. The class 4 and 6 lines are left out.
        Assert.Equal(new[] { 1200m, 300m, 900m }, apres.Zip(avant, (a, b) => a - b));
        // 21540000 has no other entries in this test, so its debit and its balance are both 1200.
        Assert.Contains(Lignes(page), l => l[0] == "21540000" && Montant(l[2]) == 1200m && Montant(l[4]) == 1200m);

        // Each export downloads its file, then offers it by mail (an option of the parameters page).
        contexte.Services.GetRequiredService<ParametresService>().m_Parametres.m_comptabilite_demander_envoi_par_mail = true;
        // Returns the folder where the mail server drops .eml files, along with its process id and
        // the certificate it installed. The finally block removes the certificate from the user's
        // root store and kills the process even when an assertion fails.
        string dossier = site.DemarrerSmtp(out int pid, out X509Certificate2 certificat);
        try
        {
            Menu(page, "Outils", "Exporter vers CSV");
            // Answering OUI leads to the address prompt filled below.
            page.Cliquer(() => Bouton(page, "OUI"), s_delai);
            byte[] csv = Telechargement(page, contexte, ".csv");
            // Semicolon separated, with a dot as decimal mark; a zero amount is written as "0",
            // without decimals.
            Assert.StartsWith("COMPTE;INTITULÉ;DÉBITS;CRÉDITS;SOLDE DB;SOLDE DB N-1", Encoding.UTF8.GetString(csv));
            Assert.Contains("21540000;MATERIEL INDUSTRIEL;1200.00;0;1200.00;0", Encoding.UTF8.GetString(csv));

            page.Agir(() => page.Find("input"), e => e.Input("compta@example.com"), s_delai);
            page.Cliquer(() => Bouton(page, "OK"), s_delai);
            // Exactly one message is expected, so the folder starts empty on each run.
            page.WaitForAssertion(() => Assert.Single(Directory.GetFiles(dossier, "*.eml")), s_delai);
            // Line breaks are removed, so the wrapped base64 body reads as one string.
            string mail = File.ReadAllText(Directory.GetFiles(dossier, "*.eml")[0]).Replace("\r\n", "");
            Assert.Contains("X-Stand-In-Rcpt-To: compta@example.com", mail);
            // 57 bytes encode to exactly 76 base64 characters without padding, one full MIME line.
            // The attachment's first line therefore matches whatever the wrapping of the rest.
            Assert.Contains(Convert.ToBase64String(csv.Take(57).ToArray()), mail);
        }
        finally
        {
            using var magasin = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            magasin.Open(OpenFlags.ReadWrite);
            magasin.Remove(certificat);
            Process.GetProcessById(pid).Kill();
        }
    }

    [Fact]
    public async Task LaBalanceSousTotaliseAussiLaDerniereClasse()
    {
        DateTime debut = Exercice((41100955, "CLIENT PRESTATION"), (70600955, "PRESTATIONS"));
        // The last account here may not be the last in the balance; the checks use whatever
        // 8-digit account is listed last.
        Piece(debut.AddDays(15), "VT", 9551, "V955", "PRESTATION", (41100955, 480m, "D"), (70600955, 480m, "C"));
        using TestContext contexte = Contexte();
        IRenderedFragment page = Ouvrir<PageBalance>(contexte);
        await page.InvokeAsync(() => Bouton(page, "Charger").ClickAsync(new())).WaitAsync(s_delai);

        // The last account's group gets its two-digit and one-digit subtotals, as the others do.
        List<string[]> lignes = Lignes(page);
        // Account rows have 8 digits; subtotal rows carry the 2-digit or 1-digit prefix.
        string dernier = lignes.Last(l => l[0].Length == 8)[0];
        // Credits summed over the 8-digit rows under a prefix. For 70600955 the prefixes are "70"
        // and "7".
        decimal Credits(string debut) => lignes.Where(l => l[0].Length == 8 && l[0].StartsWith(debut)).Sum(l => Montant(l[3]));
        Assert.Contains(lignes, l => l[0] == dernier[..2] && Montant(l[3]) == Credits(dernier[..2]));
        Assert.Contains(lignes, l => l[0] == dernier[..1] && Montant(l[3]) == Credits(dernier[..1]));
    }

    [Fact]
    public async Task LaBalanceDUnJourSansEcritureNAfficheQueLesTotaux()
    {
        // The day after the exercise starts. No accounts are seeded, and the entries in these
        // tests fall on day 5 or later.
        DateTime jour = Exercice().AddDays(1);
        using TestContext contexte = Contexte();
        IRenderedFragment page = Ouvrir<PageBalance>(contexte);
        // Both bounds are typed as the same day in dd/MM/yyyy.
        page.Agir(() => page.Find("#date_deb"), e => e.Change(jour.ToString("dd/MM/yyyy")), s_delai);
        page.Agir(() => page.Find("#date_fin"), e => e.Change(jour.ToString("dd/MM/yyyy")), s_delai);
        await page.InvokeAsync(() => Bouton(page, "Charger").ClickAsync(new())).WaitAsync(s_delai);

        // An empty period must still render, showing the grand total row.
        Assert.DoesNotContain("Exception", page.Markup);
        Assert.Contains(Lignes(page), l => l[1] == "TOTAUX GENERAUX");
    }

    [Fact]
    public async Task LeGrandLivreFiltreLesComptesEtSExporteEnExcel()
    {
        DateTime debut = Exercice((21830000, "MATERIEL DE BUREAU ET INFORMATIQUE"), (40100952, "FOURNISSEUR BUREAU"));
        Piece(debut.AddDays(5), "HA", 9521, "F952", "ORDINATEUR", (21830000, 900m, "D"), (40100952, 900m, "C"));
        // A credit note on day 9 reverses 150 of the day 5 purchase.
        Piece(debut.AddDays(9), "OD", 9522, "A952", "AVOIR ORDINATEUR", (21830000, 150m, "C"), (40100952, 150m, "D"));
        using TestContext contexte = Contexte();
        IRenderedFragment page = Ouvrir<PageGrandLivre>(contexte);

        // Accounts "2183" to "2183": padded to 21830000 inclusive, 21840000 exclusive.
        for (int i = 0; i < page.FindComponents<MudTextField<int>>().Count; i++) page.Agir(() => page.FindComponents<MudTextField<int>>()[i].Find("input"), e => e.Change("2183"), s_delai);
        await page.InvokeAsync(() => Bouton(page, "Charger").ClickAsync(new())).WaitAsync(s_delai);

        // The heading shows both bounds after padding.
        Assert.Contains("( postes 21830000 à 21830000 )", page.Markup);
        // Columns 1, 3, 4, 7 and 8 are account, journal, label, debit and credit. A blank amount
        // leaves an empty field: a trailing space after the debit line, and a double space inside
        // the credit note's line.
        Assert.Equal(new[] { "21830000 HA ORDINATEUR 900.00 ", "21830000 OD AVOIR ORDINATEUR  150.00" },
            Lignes(page).Select(l => string.Join(" ", l[1], l[3], l[4], l[7], l[8])));

        Menu(page, "Editions", "Exporter vers Excel");
        IXLWorksheet feuille = Classeur(page, contexte);
        // Nine columns, matching the grid, with labels in the header row.
        Assert.Equal("Poste;Intitulé;Date;JO.;Libellé;Référence;Débit;Crédit;Lettrage", string.Join(";", feuille.Row(1).Cells(1, 9).Select(c => c.GetString())));
        // Row 2 is the first entry: account, account label, 900.00 debit and a blank credit.
        Assert.Equal("21830000;MATERIEL DE BUREAU ET INFORMATIQUE;900.00;", string.Join(";", new[] { 1, 2, 7, 8 }.Select(c => feuille.Cell(2, c).GetString())));
        // Row 3 repeats the account number; its debit is blank and its credit is 150.00.
        Assert.Equal("21830000;;150.00", string.Join(";", new[] { 1, 7, 8 }.Select(c => feuille.Cell(3, c).GetString())));
    }

    [Fact]
    public async Task LeGrandLivreDUnePlageFinissantParDesNeufCouvreSesComptes()
    {
        // 21840000 lies outside the previous test's 2183 range; here it must fall inside 2 to 9.
        DateTime debut = Exercice((21840000, "MOBILIER"), (40100952, "FOURNISSEUR BUREAU"));
        Piece(debut.AddDays(6), "HA", 9524, "E952", "BUREAU", (21840000, 200m, "D"), (40100952, 200m, "C"));
        using TestContext contexte = Contexte();
        IRenderedFragment page = Ouvrir<PageGrandLivre>(contexte);

        // Accounts "2" to "9": 20000000 inclusive, 100000000 exclusive.
        page.Agir(() => page.FindComponents<MudTextField<int>>()[0].Find("input"), e => e.Change("2"), s_delai);
        page.Agir(() => page.FindComponents<MudTextField<int>>()[1].Find("input"), e => e.Change("9"), s_delai);
        await page.InvokeAsync(() => Bouton(page, "Charger").ClickAsync(new())).WaitAsync(s_delai);

        Assert.Contains(Lignes(page), l => l[1] == "21840000" && l[4] == "BUREAU");
    }

    [Fact]
    public void LeFecNeChargeQueLaPeriodeChoisie()
    {
        DateTime debut = Exercice((60640000, "FOURNITURES ADMINISTRATIVES"), (40100953, "FOURNISSEUR FEC"));
        Piece(debut.AddDays(13), "HA", 9532, "F956", "PAPIER", (60640000, 25m, "D"), (40100953, 25m, "C"));
        Piece(debut.AddDays(40), "HA", 9533, "F957", "TONER", (60640000, 75m, "D"), (40100953, 75m, "C"));
        using TestContext contexte = Contexte();
        IRenderedFragment page = Ouvrir<PageFec>(contexte);
        // Only day 13 is chosen, so PAPIER falls inside the period and TONER on day 40 falls
        // outside it.
        string jour = debut.AddDays(13).ToString("dd/MM/yyyy");
        page.Agir(() => page.Find("#date_deb"), e => e.Change(jour), s_delai);
        page.Agir(() => page.Find("#date_fin"), e => e.Change(jour), s_delai);

        page.Cliquer(() => Bouton(page, "Charger"), s_delai);
        // Ok closes the notice the page shows after Charger.
        page.Cliquer(() => Bouton(page, "Ok"), s_delai);
        // l.Contains matches a whole cell equal to the label, not a substring.
        page.WaitForAssertion(() => Assert.Contains(Lignes(page), l => l.Contains("PAPIER")), s_delai);
        Assert.DoesNotContain(Lignes(page), l => l.Contains("TONER"));
    }

    [Fact]
    public void LeFecAuxiliariseLesFournisseursEtSeTelecharge()
    {
        DateTime debut = Exercice((60640000, "FOURNITURES ADMINISTRATIVES"), (40100953, "FOURNISSEUR FEC"));
        // Same accounts as the previous test; the seeding keeps whichever labels were stored
        // first.
        Piece(debut.AddDays(12), "HA", 9531, "F953", "CARTOUCHES", (60640000, 60m, "D"), (40100953, 60m, "C"));
        using TestContext contexte = Contexte();
        IRenderedFragment page = Ouvrir<PageFec>(contexte);

        // For the open exercise only entries not yet exported are offered, which the page says first.
        page.Cliquer(() => Bouton(page, "Charger"), s_delai);
        page.Cliquer(() => Bouton(page, "Ok"), s_delai);
        // Column 6 holds the auxiliary number; supplier 40100953 appears as F0100953.
        page.WaitForAssertion(() => Assert.Contains(Lignes(page), l => l[6] == "F0100953"), s_delai);

        // The chip is a menu's activator: its own handler is called, without bubbling to the menu.
        var puce = page.FindComponents<MudChip<string>>().First(c => c.Markup.Contains("Exporter au format texte FEC"));
        page.InvokeAsync(() => puce.Instance.OnClick.InvokeAsync(new MouseEventArgs()));
        // Named after the SIRET's first 9 digits and the exercise's end.
        string nom = "000000000FEC" + debut.AddYears(1).AddDays(-1).ToString("yyyyMMdd") + ".txt", d = debut.AddDays(12).ToString("yyyyMMdd");
        // Line endings are normalised, so a file written with CRLF or LF splits the same way.
        string[] fec = Encoding.UTF8.GetString(Telechargement(page, contexte, nom)).ReplaceLineEndings("\n").Split('\n');
        // Eighteen pipe-separated columns, in this order.
        Assert.Equal("JournalCode|JournalLib|EcritureNum|EcritureDate|CompteNum|CompteLib|CompAuxNum|CompAuxLib|PieceRef|PieceDate|EcritureLib|Debit|Credit|EcritureLet|DateLet|ValidDate|MontantDevise|Idevise", fec[0]);
        // The expense line has no auxiliary fields: debit 60.00, blank credit and lettering, and
        // ValidDate equal to the entry date because Piece validates on that day.
        Assert.Contains($"HA|ACHATS|9531|{d}|60640000|FOURNITURES ADMINISTRATIVES|||F953|{d}|CARTOUCHES|60.00||||{d}||", fec);
        // The supplier line moves to collective account 40100000 FOURNISSEURS and keeps 40100953's
        // own label as the auxiliary label.
        Assert.Contains($"HA|ACHATS|9531|{d}|40100000|FOURNISSEURS|F0100953|FOURNISSEUR FEC|F953|{d}|CARTOUCHES||60.00|||{d}||", fec);
    }

    /// <summary>
    /// Monthly returns, the VAT accounts and the rates with their return lines (the exempt one on
    /// "05"), as the back office sets them; rates other areas added get a line of their own.
    /// </summary>
    private void ParametrerTva()
    {
        // Monthly periodicity, set only if none is stored.
        site.Sql("IF NOT EXISTS (SELECT 1 FROM periodicite_decl) INSERT INTO periodicite_decl VALUES ('M')");
        // The VAT account row 665 is added only if missing.
        site.Sql("IF NOT EXISTS (SELECT 1 FROM compte_tva_decl WHERE ctva_num=665) INSERT INTO compte_tva_decl VALUES (665)");
        // Rates 0, 1 and 2 are forced to these rates and return codes even if they already exist.
        // The label is written only on insert.
        foreach (var (id, taux, code) in new[] { (0, 0m, "05"), (1, 8.5m, "08"), (2, 2.1m, "09") })
            site.Sql("IF EXISTS (SELECT 1 FROM tva WHERE tva_id=@i) UPDATE tva SET tva_taux=@t, tva_code_decl=@c WHERE tva_id=@i ELSE INSERT INTO tva VALUES (@i, @t, @l, @c)",
                ("@i", id), ("@t", taux), ("@l", "TVA " + code), ("@c", code));
        // Any rate without a return code gets "L" plus its id, e.g. id 7 gives "L7", so it has a
        // line of its own.
        site.Sql("UPDATE tva SET tva_code_decl='L' + CAST(tva_id AS nvarchar(10)) WHERE tva_code_decl IS NULL OR tva_code_decl=''");
    }

    /// <summary>The VAT return page, with the period typed in its date dialog.</summary>
    private static IRenderedFragment OuvrirTva(TestContext contexte, string debut, string fin)
    {
        // This page asks for dates instead of an exercise, so Ouvrir is not used.
        IRenderedFragment page = Hote<PageDeclarationTVA>(contexte);
        page.Agir(() => page.Find("#date_deb"), e => e.Change(debut), s_delai);
        page.Agir(() => page.Find("#date_fin"), e => e.Change(fin), s_delai);
        page.Cliquer(() => Bouton(page, "Valider"), s_delai);
        return page;
    }

    [Fact]
    public void LaDeclarationDeTvaCalculeLesLignesParTauxEtSExporte()
    {
        ParametrerTva();
        Exercice((70710010, "VENTES 8,5"), (70710020, "VENTES 2,1"), (70710000, "VENTES EXONEREES"), (44571000, "TVA COLLECTEE"), (41100000, "CLIENTS"),
            (60610010, "ACHATS 8,5"), (44566000, "TVA DEDUCTIBLE"), (40100954, "FOURNISSEUR TVA"));
        // February 2021: after the company's creation (2020), before the other areas' entries, as
        // the return adds the VAT accounts up from the start. The account's 7th digit is the rate.
        var date = new DateTime(2021, 2, 10);
        // 1000 + 200 + 50 + 89.20 = 1339.20, with 89.20 VAT = 85 at 8.5% plus 4.20 at 2.1%.
        Piece(date, "VT", 9541, "V954", "VENTES FEVRIER", (41100000, 1339.20m, "D"), (70710010, 1000m, "C"), (70710020, 200m, "C"), (70710000, 50m, "C"), (44571000, 89.20m, "C"));
        // 400 + 34 = 434; the 34 is deductible VAT.
        Piece(date, "HA", 9542, "F954", "ACHATS FEVRIER", (60610010, 400m, "D"), (44566000, 34m, "D"), (40100954, 434m, "C"));
        using TestContext contexte = Contexte();
        IRenderedFragment page = OuvrirTva(contexte, "01/02/2021", "28/02/2021");
        page.WaitForAssertion(() => Assert.Contains(Lignes(page), l => l[0].StartsWith("32")), s_delai);

        // Base, rate, VAT per line, "N2" in the server's culture.
        var lignes = Lignes(page).Where(l => l[0] != "").GroupBy(l => l[0]).ToDictionary(g => g.Key,
            g => g.First()[1..4].Select(c => c == "" ? (decimal?)null : decimal.Parse(c, CultureInfo.CurrentCulture)).ToArray());
        // Only the taxed sales make up A1 (1000 + 200); the exempt 50 goes to E2.
        Assert.Equal(new decimal?[] { 1200, null, null }, lignes["A1   Ventes, prestations de services"]);
        Assert.Equal(new decimal?[] { 50, null, null }, lignes["E2   Autres opérations non imposables"]);
        // 8.5% of 1000 is 85.
        Assert.Equal(new decimal?[] { 1000, 8.5m, 85 }, lignes[$"08   Taux {8.5m:N2} %"]);
        // 2.1% of 200 is 4.20, shown here as 4.
        Assert.Equal(new decimal?[] { 200, 2.1m, 4 }, lignes[$"09   Taux {2.1m:N2} %"]);
        // Gross VAT 85 + 4 = 89, minus deductible 34, leaves 55 to pay.
        Assert.Equal(new decimal?[] { 89, 34, 55 }, new[] { "16   Total de la TVA brute due ( lignes 08 à 5B)", "20   Autres biens et services", "32   Total à payer" }.Select(c => lignes[c][2]));

        Menu(page, "Outils", "Exporter vers Excel");
        // The export keeps the return's labels in column 1 and writes amounts with a dot as
        // decimal mark.
        IXLRow total = Classeur(page, contexte).RowsUsed().Single(r => r.Cell(1).GetString() == "32   Total à payer");
        Assert.Equal(55m, decimal.Parse(total.Cell(4).GetString(), CultureInfo.InvariantCulture));
    }

    [Fact]
    public void LaDeclarationDeTvaRefuseUnDebutApresLaFin()
    {
        ParametrerTva();
        using TestContext contexte = Contexte();
        // Start and end are swapped.
        IRenderedFragment page = OuvrirTva(contexte, "28/02/2021", "01/02/2021");

        page.WaitForAssertion(() => Assert.Contains("LA DATE DE DEBUT DOIT ETRE INFERIEURE A LA DATE DE FIN", page.Markup), s_delai);
        // The refusal leaves the grid empty.
        Assert.Empty(Lignes(page));
    }

    [Fact]
    public void LesImmobilisationsDonnentLeurValeurResiduelleEtSExportent()
    {
        Exercice((21570000, "AGENCEMENTS MATERIEL"));
        // 12000 to depreciate, 4000 already depreciated and 2400 as the last charge give a
        // residual value of 12000 - 4000 - 2400 = 5600.
        site.Sql("INSERT INTO immobilisation (immo_code, immo_libelle_immo, immo_date_acquis, immo_valeur_achat_ttc, immo_valeur_a_amortir, immo_type_amort, immo_duree, immo_amorti, immo_dern_dot, immo_imputation, immo_taux_tva) " +
            "VALUES ('IMMC01', 'PONT ELEVATEUR', '2024-03-01', 13020, 12000, 'L', 5, 4000, 2400, 21570000, 1)");
        using TestContext contexte = Contexte();
        IRenderedFragment page = Ouvrir<PageImmos>(contexte);

        page.WaitForAssertion(() => Assert.Contains(Lignes(page), l => l[0] == "IMMC01"), s_delai);
        // Cells 1 to 9: label, account, account label from the chart of accounts, acquisition
        // date, amount to depreciate, duration, amount depreciated, last charge and residual
        // value, with amounts in N2 for the current culture.
        Assert.Equal(new[] { "PONT ELEVATEUR", "21570000", "AGENCEMENTS MATERIEL", "01/03/2024", $"{12000m:N2}", "5", $"{4000m:N2}", $"{2400m:N2}", $"{5600m:N2}" },
            Lignes(page).Single(l => l[0] == "IMMC01")[1..10]);

        Menu(page, "Editions", "Exporter vers Excel");
        IXLRow immo = Classeur(page, contexte).RowsUsed().Single(r => r.Cell(1).GetString() == "IMMC01");
        // Column 10 holds the residual value, with a dot as decimal mark; column 14 holds the
        // stored immo_taux_tva value, 1.
        Assert.Equal(new[] { "5600.00", "1" }, new[] { immo.Cell(10).GetString(), immo.Cell(14).GetString() });
    }
}
