/*
 * Tests of the accounting consultation pages, rendered with bUnit against the SQL database that
 * SiteFixture provides. Each test seeds its rows through Sql, Exercice and Ecriture. It then
 * builds a context with Contexte, where parameters and company are loaded before navigation, and
 * renders the page with Ouvrir next to the dialog providers. It drives the page through Choisir,
 * Menu, Mode, Cliquer and Confirmer, which all retry their lookup for up to s_delai. Results are
 * checked on both sides: the grid rows read by Lignes, the downloaded exports and the database.
 * The tests share one database and one exercise, so inserts are guarded by existence checks, and
 * codes, accounts and ids differ from test to test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AngleSharp.Dom;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Pages.Compta.Visu;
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
/// Accounting consultation: account view with lettering, journal view,
/// entry search and the table per journal, each on entries written as the entry page writes them.
/// </summary>
[Collection("site")]
public class VisuComptaTests : IClassFixture<SiteFixture>
{
    /// <summary>
    /// Every wait and retried lookup uses this bound. The pages load their entries asynchronously,
    /// so assertions are retried until they pass or 30 seconds run out.
    /// </summary>
    private static readonly TimeSpan s_delai = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Shared across the class's tests. It supplies the database connections, the bUnit contexts
    /// and the SMTP helper used by the export test.
    /// </summary>
    private readonly SiteFixture m_site;

    public VisuComptaTests(SiteFixture site) => m_site = site;

    /// <summary>
    /// Runs one statement on its own connection and returns the first column of the first row.
    /// Statements that return no row, such as a plain INSERT or UPDATE, give null.
    /// </summary>
    private object Sql(string sql, params (string Nom, object Valeur)[] parametres)
    {
        using SqlConnection connexion = m_site.Connexion();
        using var commande = new SqlCommand(sql, connexion);
        foreach (var (nom, valeur) in parametres)
        {
            // A null value carries no SQL type, so DBNull.Value is passed in its place and a
            // nullable column can be written.
            commande.Parameters.AddWithValue(nom, valeur ?? DBNull.Value);
        }
        return commande.ExecuteScalar();
    }

    /// <summary>The open exercise (created if none is open), a journal and the accounts given; returns the exercise start.</summary>
    private DateTime Exercice(string journal, params (int Poste, string Intitule)[] comptes)
    {
        // Creates an exercise only when none is open, spanning the current calendar year. The id
        // 70 is used only in that case, so repeated calls from several tests keep whichever open
        // exercise already exists.
        Sql("IF NOT EXISTS (SELECT 1 FROM exercice_comptable WHERE ec_cloture IS NULL) INSERT INTO exercice_comptable (ec_id, ec_soc, ec_debut, ec_fin) VALUES (70, 1, @d, @f)",
            ("@d", new DateTime(DateTime.Today.Year, 1, 1)), ("@f", new DateTime(DateTime.Today.Year, 12, 31)));
        // The journal code doubles as its label. The existence guard lets several tests ask for
        // the same journal or account without a duplicate key error.
        Sql("IF NOT EXISTS (SELECT 1 FROM journal_comptable WHERE jc_code=@c) INSERT INTO journal_comptable (jc_code, jc_intitule, jc_actif) VALUES (@c, @c, 'O')", ("@c", journal));
        foreach (var (poste, intitule) in comptes)
        {
            Sql("IF NOT EXISTS (SELECT 1 FROM plan_comptable WHERE pc_poste=@p) INSERT INTO plan_comptable (pc_poste, pc_intitule, pc_actif) VALUES (@p, @i, 'O')", ("@p", poste), ("@i", intitule));
        }
        // If several exercises are open, the earliest start is returned. Callers derive every
        // entry date from it, for example debut.AddDays(3).
        return (DateTime)Sql("SELECT MIN(ec_debut) FROM exercice_comptable WHERE ec_cloture IS NULL");
    }

    /// <summary>One entry line of the open exercise, not yet validated, as the entry page writes it; returns its id.</summary>
    private long Ecriture(DateTime date, string journal, int poste, string libelle, string reference, decimal montant, string sens, int groupe)
    {
        // SCOPE_IDENTITY returns numeric, which ADO.NET reads as decimal, so it is cast to bigint
        // for the (long) unboxing to succeed. The entry date also fills ec_date_util. The tests
        // give both lines of one entry the same groupe, written to ec_ag.
        return (long)Sql("INSERT INTO ecriture_comptable (ec_poste, ec_date_ecr, ec_journal, ec_libelle, ec_ref, ec_montant, ec_deb_cred, ec_util, ec_date_util, ec_exo_cpt, ec_ag) " +
            "VALUES (@p, @d, @j, @l, @r, @m, @s, 1, @d, NULL, @g); SELECT CAST(SCOPE_IDENTITY() AS bigint)",
            ("@p", poste), ("@d", date), ("@j", journal), ("@l", libelle), ("@r", reference), ("@m", montant), ("@s", sens), ("@g", groupe));
    }

    /// <summary>
    /// Unlike the pages under test, nothing here signs a user in. The method is synchronous, so the
    /// parameter and company loads are awaited with Wait() before the address is set and the page
    /// renders.
    /// </summary>
    private TestContext Contexte(string adresse)
    {
        TestContext contexte = m_site.CreerContexte();
        contexte.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = SiteFixture.ContexteHttp();
        // The service is resolved and the instance discarded; only its creation by the container
        // is wanted before the loads below.
        contexte.Services.GetRequiredService<ParametresService>();
        var donnees = contexte.Services.GetRequiredService<IDataService>();
        var dialogues = contexte.Services.GetRequiredService<IDialogService>();
        Parametrage.RecupParametrage(donnees, dialogues).Wait();
        Societe.RecupSociete(donnees, dialogues, CancellationToken.None).Wait();
        // The query string, such as mode=F for suppliers or mode=C for clients, is in place before
        // Ouvrir renders the page, so the first render already sees it.
        contexte.Services.GetRequiredService<NavigationManager>().NavigateTo(adresse);
        return contexte;
    }

    /// <summary>
    /// The MudBlazor popover and dialog providers and the Syncfusion dialog provider are rendered
    /// beside the page with sequence numbers 0 to 3. Without them, dialogs and menus opened by the
    /// page would have no host in the markup for the helpers to find.
    /// </summary>
    private static IRenderedFragment Ouvrir<TPage>(TestContext contexte) where TPage : IComponent => contexte.Render(b =>
    {
        b.OpenComponent<MudPopoverProvider>(0); b.CloseComponent();
        b.OpenComponent<MudDialogProvider>(1); b.CloseComponent();
        b.OpenComponent<SfDialogProvider>(2); b.CloseComponent();
        b.OpenComponent<TPage>(3); b.CloseComponent();
    });

    /// <summary>
    /// Matches the trimmed text exactly among buttons, list items and chips, taking the last match
    /// in document order. Last throws when nothing matches, which lets the retrying callers try
    /// again.
    /// </summary>
    private static IElement Bouton(IRenderedFragment rendu, string texte) =>
        rendu.FindAll("button, .mud-list-item, .mud-chip").Last(b => b.TextContent.Trim() == texte);

    /// <summary>
    /// The lookup is repeated with the click until it succeeds or s_delai runs out.
    /// </summary>
    private static void Cliquer(IRenderedFragment rendu, string texte) => rendu.Cliquer(() => Bouton(rendu, texte), s_delai);

    /// <summary>Opens a menu of the page's bar (on hover or right click, as each menu is set) and clicks one of its items.</summary>
    private static void Menu(IRenderedFragment rendu, string menu, string element)
    {
        // The menu is chosen by its activator's trimmed text; the ?. skips menus without an
        // activator instead of throwing.
        rendu.Agir(() => rendu.FindAll(".mud-menu").Last(m => m.QuerySelector(".mud-menu-activator")?.TextContent.Trim() == menu), racine =>
        {
            // A menu that cancels the browser's context menu opens on right click, so Button = 2
            // is sent; any other menu opens on pointer enter.
            if (!racine.HasAttribute("blazor:oncontextmenu:preventDefault")) racine.TriggerEvent("onpointerenter", new Microsoft.AspNetCore.Components.Web.PointerEventArgs());
            else racine.TriggerEvent("oncontextmenu", new Microsoft.AspNetCore.Components.Web.MouseEventArgs { Button = 2 });
        }, s_delai);
        // The item is clicked only after the menu's opening event, through the same exact-text
        // lookup as the buttons.
        Cliquer(rendu, element);
    }

    /// <summary>
    /// Switches the page's Syncfusion mode dropdown: the icon opens the popup, and the item is
    /// chosen on mouse-down rather than click.
    /// </summary>
    private static void Mode(IRenderedFragment rendu, string mode)
    {
        rendu.Cliquer(() => rendu.Find("span.e-ddl-icon"), s_delai);
        rendu.Agir(() => rendu.FindAll("li.e-list-item").First(li => li.TextContent.Trim() == mode), e => e.MouseDown(), s_delai);
    }

    /// <summary>The first button (OK, Oui) of the message on top.</summary>
    private static void Confirmer(IRenderedFragment rendu) =>
        rendu.Cliquer(() => rendu.FindAll(".e-dialog button.e-dlg-ok").Last(), s_delai);

    /// <summary>
    /// The whole trimmed cell text must match. With duplicates, such as the two lines of an entry
    /// sharing a reference, the last cell in the markup is returned.
    /// </summary>
    private static IElement Cellule(IRenderedFragment rendu, string texte) =>
        rendu.FindAll("td.e-rowcell").Last(c => c.TextContent.Trim() == texte);

    /// <summary>Picks a row of the dialog's grid by one of its cells, then "Valider".</summary>
    private static void Choisir(IRenderedFragment rendu, string titre, string cellule)
    {
        // The dialog's title must be present before its grid is searched, otherwise a same-text
        // cell of the page behind could be clicked.
        rendu.WaitForAssertion(() => Assert.Contains(titre, rendu.Markup), s_delai);
        // A single click selects the row; "Valider" then takes that selection.
        rendu.Cliquer(() => Cellule(rendu, cellule), s_delai);
        Cliquer(rendu, "Valider");
        // Waiting for the title to disappear keeps the next step from acting on a dialog that is
        // still closing.
        rendu.WaitForAssertion(() => Assert.DoesNotContain(titre, rendu.Markup), s_delai);
    }

    /// <summary>
    /// Each grid row becomes its trimmed cell texts. Tests index columns by position (6 for
    /// lettering, 7 for the running balance, 4 for the label or reference), so these depend on the
    /// page's column order.
    /// </summary>
    private static List<string[]> Lignes(IRenderedFragment rendu) =>
        rendu.FindAll("tr.e-row").Select(tr => tr.QuerySelectorAll("td").Select(td => td.TextContent.Trim()).ToArray()).ToList();

    /// <summary>
    /// Opens the .xlsx bytes that Rendus.Telechargement returns for the context with ClosedXML, so
    /// cell values can be read.
    /// </summary>
    private static ClosedXML.Excel.XLWorkbook Classeur(TestContext contexte) => new(new MemoryStream(Rendus.Telechargement(contexte, ".xlsx")));

    // ---------- 1. visualisation d'un compte ----------

    /// <summary>The running balances once the page has loaded the entries and computed its totals (the last step of the load).</summary>
    private static void Soldes(IRenderedFragment page, params string[] soldes) =>
        page.WaitForAssertion(() => Assert.Equal(soldes, Lignes(page).Select(l => l[7]).ToArray()), s_delai);

    /// <summary>
    /// Traced balances: A70 C 30 and D 30 (already lettered AB), F71 C 120, R71 D 120, A71 D 50.
    /// The debit-minus-credit running sum is -30, 0, -120, 0, 50. Lettering mode keeps only the
    /// three unlettered lines, which gives -120, 0, 50.
    /// </summary>
    [Fact]
    public async Task LeCompteFournisseurSeLettreSeDelettreEtChangeDeCompte()
    {
        // The second account exists only as the target of the account change further down.
        DateTime debut = Exercice("HB1", (40100071, "FOURNISSEUR B1"), (40100072, "FOURNISSEUR B1 BIS"));
        DateTime jour = debut.AddDays(3);
        Ecriture(debut, "HB1", 40100071, "ANCIEN B1", "A70", 30m, "C", 7100);
        Ecriture(debut, "HB1", 40100071, "ANCIEN B1", "A70", 30m, "D", 7100);
        // A pair already lettered AB makes the next letter handed out AC, which the later
        // assertions rely on.
        Sql("UPDATE ecriture_comptable SET ec_lettrage='AB' WHERE ec_ref='A70'");
        long facture = Ecriture(jour, "HB1", 40100071, "FACTURE B1", "F71", 120m, "C", 7101);
        long reglement = Ecriture(jour.AddDays(1), "HB1", 40100071, "REGLEMENT B1", "R71", 120m, "D", 7102);
        long avoir = Ecriture(jour.AddDays(2), "HB1", 40100071, "AVOIR B1", "A71", 50m, "D", 7103);

        using TestContext contexte = Contexte("visu_compte_sf?mode=F");
        IRenderedFragment page = Ouvrir<PageVisualisationCompteSF2>(contexte);
        // The exercise must be chosen before the account dialog opens.
        Choisir(page, "Selection d'exercice comptable", "Exercice en cours");
        Choisir(page, "Selection de plan comptable", "40100071");
        page.WaitForAssertion(() => Assert.Contains("40100071  FOURNISSEUR B1", page.Markup), s_delai);

        // Entries with running balance, and their exports.
        Cliquer(page, "OK");
        Menu(page, "Outils", "Afficher colonne solde");
        // The balance column is hidden until turned on in the Outils menu; Soldes reads column 7.
        Soldes(page, "-30.00", "0.00", "-120.00", "0.00", "50.00");
        Menu(page, "Editions", "Exporter vers Excel");
        // Column 3 of the first sheet holds the entry labels.
        page.WaitForAssertion(() => Assert.Contains("REGLEMENT B1", Classeur(contexte).Worksheet(1).Column(3).CellsUsed().Select(c => c.GetString())), s_delai);
        Menu(page, "Editions", "Exporter vers Pdf");
        // The PDF export asks a confirmation first. The check reads the first four bytes, which
        // must be the PDF signature.
        Confirmer(page);
        page.WaitForAssertion(() => Assert.StartsWith("%PDF", Encoding.ASCII.GetString(Rendus.Telechargement(contexte, ".pdf"), 0, 4)), s_delai);

        // Lettering mode shows the unlettered entries; a double-click letters (after the last letter saved), save writes.
        Mode(page, "Lettrage Pointage");
        Cliquer(page, "OK");
        // Only the unlettered lines remain: F71, R71 and A71.
        Soldes(page, "-120.00", "0.00", "50.00");
        page.Agir(() => Cellule(page, "FACTURE B1"), e => e.DoubleClick(), s_delai);
        page.Agir(() => Cellule(page, "REGLEMENT B1"), e => e.DoubleClick(), s_delai);
        // F71 and R71 have equal and opposite amounts (120 C, 120 D). After the two double-clicks
        // both carry AC on screen, but nothing is written yet.
        page.WaitForAssertion(() => Assert.Equal(new[] { "AC", "AC", "" }, Lignes(page).Select(l => l[6]).ToArray()), s_delai);
        Cliquer(page, "Enregistrer");
        // Once saved, the reload in lettering mode leaves only AVOIR B1 with its 50 debit.
        Soldes(page, "50.00");
        // COUNT returns an int, so the boxed scalar unboxes to int directly.
        Assert.Equal(2, (int)Sql("SELECT COUNT(*) FROM ecriture_comptable WHERE ec_lettrage='AC' AND ec_id IN (@f, @r)", ("@f", facture), ("@r", reglement)));

        // Account change of the selected entry.
        page.Cliquer(() => Cellule(page, "AVOIR B1"), s_delai);
        // Moves the selected AVOIR line to 40100072 through the account dialog, then confirms the
        // change.
        Menu(page, "Outils", "Modifier le compte des écritures sélectionnées");
        Choisir(page, "Selection de plan comptable", "40100072");
        Confirmer(page);
        page.WaitForAssertion(() => Assert.Equal(40100072, Sql("SELECT ec_poste FROM ecriture_comptable WHERE ec_id=@i", ("@i", avoir))), s_delai);
        // After the next message is dismissed, the reload in lettering mode finds no unlettered
        // line left on 40100071, since AVOIR has moved away; that is the message checked.
        Confirmer(page);
        page.WaitForAssertion(() => Assert.Contains("Pas d'écriture trouvée", page.Find(".e-dialog").TextContent), s_delai);
        Confirmer(page);

        // Correction mode: a lettered entry keeps its account; unlettering both entries saves.
        Mode(page, "Correction lettrage");
        // Correction mode lists only lettered lines: the AB pair and the AC pair, giving -30, 0,
        // -120, 0.
        Cliquer(page, "OK");
        Soldes(page, "-30.00", "0.00", "-120.00", "0.00");
        // Up to ten attempts, 200 ms apart. The loop stops on the message asking to unletter,
        // which shows that a lettered line cannot change account. Any other message after the
        // tenth attempt fails the test with that message.
        for (int essai = 0; ; essai++)  // again while the end of the load resets the selection
        {
            page.Cliquer(() => Cellule(page, "REGLEMENT B1"), s_delai);
            Menu(page, "Outils", "Modifier le compte des écritures sélectionnées");
            string message = page.WaitForElement(".e-dialog", s_delai).TextContent;
            Confirmer(page);
            if (message.Contains("vous devez les délettrer")) break;
            Assert.True(essai < 10, message);
            await Task.Delay(200);
        }
        // In correction mode a double-click removes the line's letter. Both lines of AC are
        // cleared, which the assertion below sees as empty cells.
        page.Agir(() => Cellule(page, "REGLEMENT B1"), e => e.DoubleClick(), s_delai);
        page.Agir(() => Cellule(page, "FACTURE B1"), e => e.DoubleClick(), s_delai);
        // Only the AB pair keeps its letter on screen.
        page.WaitForAssertion(() => Assert.Equal(new[] { "AB", "AB", "", "" }, Lignes(page).Select(l => l[6]).ToArray()), s_delai);
        Cliquer(page, "Enregistrer");
        page.WaitForAssertion(() => Assert.Equal(0, (int)Sql("SELECT COUNT(*) FROM ecriture_comptable WHERE ec_lettrage IS NOT NULL AND ec_id IN (@f, @r)", ("@f", facture), ("@r", reglement))), s_delai);
        // The AB pair seeded at the start is untouched by the unlettering.
        Assert.Equal(2, (int)Sql("SELECT COUNT(*) FROM ecriture_comptable WHERE ec_lettrage='AB'"));
    }

    /// <summary>
    /// Client accounts are lettered in ecriture_client, not ecriture_comptable. The first letter
    /// for a client with no letter yet is AA.
    /// </summary>
    [Fact]
    public async Task LeCompteClientSeLettreDansLesEcrituresClients()
    {
        DateTime debut = Exercice("VB1");
        // The client_credit row ties person 7601 to account 41100000, which makes 7601 selectable
        // in the client dialog.
        Sql("INSERT INTO personne (pers_id, pers_nom, pers_prenom) VALUES (7601, 'CLIENTB1', 'PAUL'); INSERT INTO client_credit (cc_id, cc_pers, cc_poste, cc_actif) VALUES (7601, 7601, 41100000, 'O')");
        foreach (var (libelle, sens) in new[] { ("BON B1", "D"), ("PAIEMENT B1", "C") })
        {
            // The debit line is dated two days after the exercise start and the credit line four
            // days after.
            Sql("INSERT INTO ecriture_client (ec_client, ec_date_ecr, ec_journal, ec_libelle, ec_ref, ec_montant, ec_deb_cred, ec_util, ec_date_util) VALUES (7601, @d, 'VB1', @l, 'C76', 80, @s, 1, @d)",
                ("@d", debut.AddDays(sens == "D" ? 2 : 4)), ("@l", libelle), ("@s", sens));
        }

        using TestContext contexte = Contexte("visu_compte_sf?mode=C");
        IRenderedFragment page = Ouvrir<PageVisualisationCompteSF2>(contexte);
        Choisir(page, "Selection d'exercice comptable", "Exercice en cours");
        Choisir(page, "Sélection d'un client", "7601");
        page.WaitForAssertion(() => Assert.Contains("7601  CLIENTB1 PAUL", page.Markup), s_delai);
        Mode(page, "Lettrage Pointage");
        Cliquer(page, "OK");
        page.WaitForAssertion(() => Assert.Equal(2, Lignes(page).Count), s_delai);
        page.Agir(() => Cellule(page, "BON B1"), e => e.DoubleClick(), s_delai);
        page.Agir(() => Cellule(page, "PAIEMENT B1"), e => e.DoubleClick(), s_delai);
        Cliquer(page, "Enregistrer");
        page.WaitForAssertion(() => Assert.Equal(2, (int)Sql("SELECT COUNT(*) FROM ecriture_client WHERE ec_client=7601 AND ec_lettrage='AA'")), s_delai);
    }

    /// <summary>
    /// Traced totals: debits 1200 + 360 = 1560, credits 1200, so the balance is 360 on the debit
    /// side.
    /// </summary>
    [Fact]
    public void LeCompteClientTotaliseSesEcritures()
    {
        DateTime debut = Exercice("VB2");
        Sql("INSERT INTO personne (pers_id, pers_nom, pers_prenom) VALUES (7602, 'CLIENTB2', 'LUC'); INSERT INTO client_credit (cc_id, cc_pers, cc_poste, cc_actif) VALUES (7602, 7602, 41100000, 'O')");
        foreach (var (montant, sens) in new[] { (1200m, "D"), (1200m, "C"), (360m, "D") })
        {
            Sql("INSERT INTO ecriture_client (ec_client, ec_date_ecr, ec_journal, ec_libelle, ec_ref, ec_montant, ec_deb_cred, ec_util, ec_date_util) VALUES (7602, @d, 'VB2', 'BON B2', 'C77', @m, @s, 1, @d)",
                ("@d", debut.AddDays(3)), ("@m", montant), ("@s", sens));
        }

        using TestContext contexte = Contexte("visu_compte_sf?mode=C");
        IRenderedFragment page = Ouvrir<PageVisualisationCompteSF2>(contexte);
        Choisir(page, "Selection d'exercice comptable", "Exercice en cours");
        Choisir(page, "Sélection d'un client", "7602");
        Cliquer(page, "OK");
        // The top line: the displayed entries' totals.
        var fr = new System.Globalization.CultureInfo("fr-FR");
        // Amounts are formatted with fr-FR currency so the expected text has the same separators
        // as the page. The three labels are the first three starting at "Solde (Db)".
        page.WaitForAssertion(() => Assert.Equal(new[] { $"Solde (Db) : {360m.ToString("C2", fr)}", $"Db : {1560m.ToString("C2", fr)}", $"Cr : {1200m.ToString("C2", fr)}" },
            page.FindAll("label").SkipWhile(l => !l.TextContent.StartsWith("Solde (Db)")).Take(3).Select(l => l.TextContent)), s_delai);
    }

    /// <summary>"Compte suivant" when no account has entries in the period: the search stops and the loader goes.</summary>
    [Fact]
    public void LeCompteSuivantSansEcritureDansLaPeriodeRendLaMain()
    {
        // The account dialog keeps the chart it loaded first in a static list. Clearing it before
        // and after the test makes it load again with 40100079 present.
        DateTime debut = Exercice("HB6", (40100079, "FOURNISSEUR B6"));
        // The account dialog keeps the chart it loads first: it is loaded again with this account, and again by the next test.
        BraleZo.Siteweb.Classe.Compta.PlanComptable.liste_plan_comptable_static = null;
        using TestContext contexte = Contexte("visu_compte_sf?mode=F");
        IRenderedFragment page = Ouvrir<PageVisualisationCompteSF2>(contexte);
        Choisir(page, "Selection d'exercice comptable", "Exercice en cours");
        Choisir(page, "Selection de plan comptable", "40100079");
        page.WaitForAssertion(() => Assert.Contains("40100079  FOURNISSEUR B6", page.Markup), s_delai);

        // A day on which no account has an entry.
        page.Agir(() => page.Find("#date_deb"), e => e.Change(debut.AddDays(1).ToString("dd/MM/yyyy")), s_delai);
        // Start and end are the same day, one day after the exercise start, and the tests place no
        // entry on that day.
        page.Agir(() => page.Find("#date_fin"), e => e.Change(debut.AddDays(1).ToString("dd/MM/yyyy")), s_delai);
        Cliquer(page, "Compte suivant");
        // The progress indicator leaving shows that the search returned instead of looping.
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".mud-progress-circular")), s_delai);
        // With no next account found, the page stays on the current one.
        Assert.Contains("40100079  FOURNISSEUR B6", page.Markup);
        BraleZo.Siteweb.Classe.Compta.PlanComptable.liste_plan_comptable_static = null;
    }

    // ---------- 2. visualisation d'un journal ----------

    [Fact]
    public async Task LeJournalSAfficheEtSesEcrituresChangentDeDateEtDeJournal()
    {
        // Two entries of two lines each, J731 and J732, balanced between the purchase and supplier
        // accounts, with one groupe per entry.
        DateTime debut = Exercice("JB1", (60100073, "ACHATS B1"), (40100073, "FOURNISSEUR JB1"));
        // Only creates journal JB2, the target of the journal change.
        Exercice("JB2");
        DateTime jour = debut.AddDays(5);
        long[] ids =
        {
            Ecriture(jour, "JB1", 60100073, "ACHAT JB1", "J731", 100m, "D", 7301),
            Ecriture(jour, "JB1", 40100073, "ACHAT JB1", "J731", 100m, "C", 7301),
            Ecriture(jour.AddDays(1), "JB1", 60100073, "ACHAT JB1 BIS", "J732", 200m, "D", 7302),
            Ecriture(jour.AddDays(1), "JB1", 40100073, "ACHAT JB1 BIS", "J732", 200m, "C", 7302),
        };

        using TestContext contexte = Contexte("visu_journal_sf");
        IRenderedFragment page = Ouvrir<PageVisualisationJournalSF2>(contexte);
        Choisir(page, "Selection d'exercice comptable", "Exercice en cours");
        Choisir(page, "Selection du journal", "JB1");
        page.WaitForAssertion(() => Assert.Contains("JB1 : JB1", page.Markup), s_delai);
        Cliquer(page, "OK");
        page.WaitForAssertion(() => Assert.Equal(4, Lignes(page).Count), s_delai);
        Menu(page, "Outils", "Afficher infos saisies");
        // "Afficher infos saisies" adds columns that include the entry id, so ids[0] appears in a
        // row.
        page.WaitForAssertion(() => Assert.Contains(Lignes(page), l => l.Contains(ids[0].ToString())), s_delai);
        Menu(page, "Editions", "Exporter vers Excel");
        page.WaitForAssertion(() => Assert.Contains("J731", Classeur(contexte).Worksheet(1).CellsUsed().Select(c => c.GetString())), s_delai);
        Menu(page, "Editions", "Exporter vers Pdf");
        page.WaitForAssertion(() => Assert.StartsWith("%PDF", Encoding.ASCII.GetString(Rendus.Telechargement(contexte, ".pdf"), 0, 4)), s_delai);

        // New date for the first entry (both its lines selected).
        page.Cliquer(() => Cellule(page, "J731"), s_delai);
        // The first click selects the last J731 cell; the Ctrl-click on the first one adds the
        // other line, so both lines of the entry are selected.
        page.Agir(() => page.FindAll("td.e-rowcell").First(c => c.TextContent.Trim() == "J731"), e => e.Click(new Microsoft.AspNetCore.Components.Web.MouseEventArgs { CtrlKey = true }), s_delai);
        Menu(page, "Outils", "Changer la date des écritures sélectionnées");
        page.WaitForAssertion(() => Assert.Contains("Sélection de date", page.Markup), s_delai);
        page.Agir(() => page.Find(".mud-dialog input#date_deb"), e => e.Change(jour.AddDays(9).ToString("dd/MM/yyyy")), s_delai);
        Cliquer(page, "Valider");
        // Two messages follow the date change, and both are accepted.
        Confirmer(page);
        Confirmer(page);
        page.WaitForAssertion(() => Assert.Equal(jour.AddDays(9), Sql("SELECT ec_date_ecr FROM ecriture_comptable WHERE ec_id=@i", ("@i", ids[1]))), s_delai);

        // The second entry moves to journal JB2.
        page.WaitForAssertion(() => Assert.Equal("J732", Lignes(page)[0][4]), s_delai);
        page.Cliquer(() => Cellule(page, "J732"), s_delai);
        page.Agir(() => page.FindAll("td.e-rowcell").First(c => c.TextContent.Trim() == "J732"), e => e.Click(new Microsoft.AspNetCore.Components.Web.MouseEventArgs { CtrlKey = true }), s_delai);
        Menu(page, "Outils", "Changer de journal les écritures sélectionnées");
        Choisir(page, "Selection du journal", "JB2");
        Confirmer(page);
        Confirmer(page);
        // JB1 keeps only the two J731 lines once J732 has left.
        page.WaitForAssertion(() => Assert.Equal(2, Lignes(page).Count), s_delai);
        // ids[3] is J732's credit line, which shows that both of its lines moved, not only the
        // clicked one.
        Assert.Equal("JB2", Sql("SELECT ec_journal FROM ecriture_comptable WHERE ec_id=@i", ("@i", ids[3])));

        // The other journal shows the moved entry.
        Cliquer(page, "Changer de journal");
        Choisir(page, "Selection du journal", "JB2");
        Cliquer(page, "OK");
        page.WaitForAssertion(() => Assert.Equal(2, Lignes(page).Count(l => l.Contains("J732"))), s_delai);
        // The debit total of JB2 is the 200 debit line of J732.
        page.WaitForAssertion(() => Assert.Contains("Débit : 200,00 €", page.Markup), s_delai);

        // The selected line opens the entry page on its journal and date.
        page.Cliquer(() => Cellule(page, "J732"), s_delai);
        // Waits until exactly one row carries the selection marker before the menu acts on it.
        page.WaitForAssertion(() => Assert.Single(page.FindAll("tr.e-row").Where(tr => tr.InnerHtml.Contains("selection"))), s_delai);
        Menu(page, "Outils", "Modifier les écritures du journal de la ligne sélectionnée");
        // The entry page opens inside a dialog titled with this text.
        page.WaitForAssertion(() => Assert.Contains("Modification écritures comptables", page.Markup), s_delai);
    }

    // ---------- 3. recherche d'écritures ----------

    private static void Saisir(IRenderedFragment rendu, string libelle, string valeur) =>
        rendu.Agir(() => rendu.FindAll(".mud-input-control").First(c => c.QuerySelector("label")?.TextContent.Trim() == libelle).QuerySelector("input"), e => e.Change(valeur), s_delai);

    /// <summary>
    /// Seeds three lines: two of TIMBRES RB1 at 77.70 and one of COLIS RB1 at 31.40, which only the
    /// search criteria tell apart.
    /// </summary>
    [Fact]
    public async Task LaRechercheTrouveParLibelleReferenceEtMontantEtEnvoieLExport()
    {
        DateTime debut = Exercice("RB1", (62600074, "FRAIS POSTAUX B1"), (40100074, "FOURNISSEUR RB1"));
        Ecriture(debut.AddDays(8), "RB1", 62600074, "TIMBRES RB1", "RB741", 77.70m, "D", 7401);
        Ecriture(debut.AddDays(8), "RB1", 40100074, "TIMBRES RB1", "RB741", 77.70m, "C", 7401);
        Ecriture(debut.AddDays(9), "RB1", 62600074, "COLIS RB1", "RB742", 31.40m, "D", 7402);

        using TestContext contexte = Contexte("recherche_ecriture");
        IRenderedFragment page = Ouvrir<PageRechercheEcriture>(contexte);
        // A partial label is enough: "TIMBRES RB" finds both lines of RB741, on accounts 40100074
        // and 62600074.
        Saisir(page, "Libellé :", "TIMBRES RB");
        Cliquer(page, "Charger");
        page.WaitForAssertion(() => Assert.Equal(new[] { "40100074", "62600074" }, Lignes(page).Select(l => l[1]).OrderBy(x => x).ToArray()), s_delai);

        // Each criterion is cleared before the next so that results come from one criterion at a
        // time.
        Saisir(page, "Libellé :", "");
        Saisir(page, "Référence :", "RB742");
        Cliquer(page, "Charger");
        page.WaitForAssertion(() => Assert.Equal("COLIS RB1", Assert.Single(Lignes(page))[4]), s_delai);

        Saisir(page, "Référence :", "");
        // With only the lower bound, lines of 77.70 and above qualify, so the 31.40 line is out.
        Saisir(page, "Montant compris entre :", "77,70");
        Cliquer(page, "Charger");
        page.WaitForAssertion(() => Assert.Equal(2, Lignes(page).Count(l => l[4] == "TIMBRES RB1")), s_delai);
        // An upper bound of 80 still holds 77.70; both TIMBRES lines remain.
        Saisir(page, "et:", "80");
        Cliquer(page, "Charger");
        page.WaitForAssertion(() => Assert.Equal(2, Lignes(page).Count(l => l[4] == "TIMBRES RB1")), s_delai);

        // The CSV export downloads the file, then sends it by mail (option of the parameters page).
        contexte.Services.GetRequiredService<ParametresService>().m_Parametres.m_comptabilite_demander_envoi_par_mail = true;
        // Starts a local SMTP process that writes each received mail as an .eml file into the
        // returned folder. It yields the process id and a certificate that the finally block
        // cleans up.
        string dossier = m_site.DemarrerSmtp(out int pid, out X509Certificate2 certificat);
        try
        {
            // The "OUI" answer asks for the mail; the CSV is downloaded before the address dialog
            // appears.
            Menu(page, "Editions", "Exporter vers CSV");
            Cliquer(page, "OUI");
            string csv = Encoding.UTF8.GetString(Rendus.Telechargement(contexte, ".csv"));
            Assert.Contains("TIMBRES RB1", csv);
            page.Agir(() => page.Find(".mud-dialog input"), e => e.Input("compta@example.com"), s_delai);
            Cliquer(page, "OK");
            page.WaitForAssertion(() => Assert.Single(Directory.GetFiles(dossier, "*.eml")), s_delai);
            // Line breaks are removed so the base64 body can be searched as one string, whatever
            // its wrapping.
            string mail = File.ReadAllText(Directory.GetFiles(dossier, "*.eml")[0]).Replace("\r\n", "");
            Assert.Contains("X-Stand-In-Rcpt-To: compta@example.com", mail);
            // 57 bytes encode to exactly 76 base64 characters with no padding, so this prefix
            // matches the start of the attachment's body.
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes(csv).Take(57).ToArray()), mail);
        }
        finally
        {
            // Runs even when an assertion fails: the certificate comes out of the current user's
            // root store and the SMTP process is killed.
            using var magasin = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            magasin.Open(OpenFlags.ReadWrite);
            magasin.Remove(certificat);
            Process.GetProcessById(pid).Kill();
        }
    }

    // ---------- 4. tableau des écritures par journal ----------

    [Fact]
    public async Task LeTableauCompteLesEcrituresParJournalEtParMois()
    {
        // Counts per month over the last months, per journal; TB1 gets one movement this month and
        // one two months back.
        Exercice("TB1", (62600075, "FRAIS TB1"));
        DateTime mois = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        Ecriture(mois, "TB1", 62600075, "TB1 A", "T751", 10m, "D", 7501);
        Ecriture(mois, "TB1", 62600075, "TB1 B", "T751", 10m, "C", 7501);
        // Example: with today on 15 March, the date is 1 January plus 27 days, i.e. 28 January.
        // Every month has at least 28 days, so it stays in the month two months back.
        Ecriture(mois.AddMonths(-2).AddDays(27), "TB1", 62600075, "TB1 C", "T752", 5m, "D", 7502);
        // A balance-justification line is not a movement.
        Sql("UPDATE ecriture_comptable SET ec_lt='J' WHERE ec_libelle='TB1 B'");

        using TestContext contexte = Contexte("ecritures_par_journaux");
        IRenderedFragment page = Ouvrir<PageTableauEcrituresJournaux>(contexte);
        page.WaitForAssertion(() => Assert.Contains(Lignes(page), l => l[0] == "TB1 : TB1"), s_delai);
        string[] entetes = page.FindAll("th").Select(th => th.TextContent.Trim('▾', ' ')).ToArray();
        Dictionary<string, string> ligne = entetes.Zip(Lignes(page).Single(l => l[0] == "TB1 : TB1")).ToDictionary(x => x.First, x => x.Second);
        // Headers and cells are paired by position; the "▾" of the sort icon is trimmed from the
        // header text.
        Assert.Equal("1", ligne[DateTime.Today.ToString("MM/yyyy")]);
        Assert.Equal("0", ligne[DateTime.Today.AddMonths(-1).ToString("MM/yyyy")]);
        Assert.Equal("1", ligne[DateTime.Today.AddMonths(-2).ToString("MM/yyyy")]);
        // TB1 B carries ec_lt 'J', which is excluded, so only A and C count: 2.
        Assert.Equal("2", ligne["Nb Mouvements"]);
        // The overall total row must equal MouvementsTotaux, which counts every journal's
        // movements in the database and not just TB1's.
        Assert.Equal(MouvementsTotaux().ToString(), entetes.Zip(Lignes(page).Single(l => l[0] == "Nb Mouvements total")).Single(x => x.First == "Nb Mouvements").Second);
    }

    /// <summary>
    /// Counts movements in the same window as the default table. Example: on 15 March 2025 the
    /// window runs from 1 September 2024 up to 1 April 2025, exclusive. Journals marked 'N' are
    /// left out, as are lines whose ec_lt is J or X.
    /// </summary>
    private int MouvementsTotaux()
    {
        DateTime debut = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-6);
        return (int)Sql("SELECT COUNT(1) FROM ecriture_comptable JOIN journal_comptable ON jc_code=ec_journal WHERE (jc_actif IS NULL OR jc_actif <> 'N') AND ec_date_ecr>=@d AND ec_date_ecr<@f AND (ec_lt IS NULL OR ec_lt NOT IN ('J','X'))",
            ("@d", debut), ("@f", new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1)));
    }

    /// <summary>
    /// Checks the column layout only: the journal first, month columns next, and "Nb Mouvements"
    /// always last.
    /// </summary>
    [Fact]
    public void LeTotalDuTableauParJournalSuitLesMois()
    {
        using TestContext contexte = Contexte("ecritures_par_journaux");
        IRenderedFragment page = Ouvrir<PageTableauEcrituresJournaux>(contexte);
        void TotalApresLesMois(string mois) => page.WaitForAssertion(() =>
        {
            string[] entetes = page.FindAll("th").Select(th => th.TextContent.Trim('▾', ' ')).ToArray();
            Assert.Contains(mois, entetes);
            Assert.Equal("Nb Mouvements", entetes[^1]);
            // ParseExact throws on any header that isn't a month, which fails Assert.All.
            Assert.All(entetes[1..^1], e => DateTime.ParseExact(e, "MM/yyyy", null));
        }, s_delai);
        // The default period reaches back six months, so that month's column must be shown.
        TotalApresLesMois(DateTime.Today.AddMonths(-6).ToString("MM/yyyy"));
        // Another period: more month columns than shown.
        page.Agir(() => page.Find("#date_deb"), e => e.Change("01/01/2025"), s_delai);
        page.Agir(() => page.Find("#date_fin"), e => e.Change("31/12/2025"), s_delai);
        // The new dates apply only once OK reloads the table.
        Cliquer(page, "OK");
        TotalApresLesMois("06/2025");
        // A period ending on a month's last day stops at that month.
        Assert.DoesNotContain("01/2026", page.FindAll("th").Select(th => th.TextContent.Trim('▾', ' ')));
    }
}
