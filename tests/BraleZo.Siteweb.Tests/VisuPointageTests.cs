/*
 * Drives the entries view and the bank reconciliation page with bUnit, signed in, on validated
 * rows seeded by SQL through the fixture. Contexte writes the open exercise to protected session
 * storage, then replays the protected value through the JS interop mock so the page reads the same
 * exercise back. Pointage creates the bank and its account, picks the bank when a dialog asks, and
 * loads the lines. The tests check totals in the markup, downloads, JS calls and the rows the page
 * writes back.
 */
using System.Globalization;
using System.Text;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Pages.Compta.Banque;
using BraleZo.Siteweb.Components.Pages.Compta.Visu;
using BraleZo.Siteweb.Services;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using MudBlazor;

namespace BraleZo.Siteweb.Tests;

/// <summary>
/// Account entries view (/visualisation_ecritures) and bank reconciliation (/pointage_banque),
/// driven through the pages against entries written as the entry page writes them.
/// </summary>
[Collection("site")]
public class VisuPointageTests : IClassFixture<SiteFixture>
{
    /// <summary>
    /// The same bound for every wait, since the pages load and re-render asynchronously.
    /// </summary>
    private static readonly TimeSpan s_delai = TimeSpan.FromSeconds(30);
    private readonly SiteFixture m_site;

    public VisuPointageTests(SiteFixture site)
    {
        m_site = site;
    }

    /// <summary>
    /// Inserts the chart account only when missing, so tests can call it for accounts that earlier
    /// runs left in the database.
    /// </summary>
    private void Compte(int poste, string intitule) =>
        m_site.Sql("IF NOT EXISTS (SELECT 1 FROM plan_comptable WHERE pc_poste=@p) INSERT INTO plan_comptable (pc_poste, pc_intitule, pc_actif) VALUES (@p, @i, 'O')", ("@p", poste), ("@i", intitule));

    /// <summary>One validated entry line, as the entry page writes it (exo null = open exercise).</summary>
    private void Ecriture(DateTime date, string journal, int poste, string libelle, decimal montant, string sens, int? exo = null) =>
        m_site.Sql("INSERT INTO ecriture_comptable (ec_poste, ec_date_ecr, ec_journal, ec_libelle, ec_ref, ec_montant, ec_deb_cred, ec_util, ec_date_util, ec_exo_cpt, ec_ag, ec_lt, ec_date_valid, ec_num_ecr, ec_date_piece) " +
            "VALUES (@p, @d, @j, @l, 'B2', @m, @s, 1, @d, @x, 1, NULL, @d, 1, @d)",
            ("@p", poste), ("@d", date), ("@j", journal), ("@l", libelle), ("@m", montant), ("@s", sens), ("@x", exo));

    /// <summary>The site's services, signed in; the open exercise (year = ec_id, as the page reads it) is already in the session.</summary>
    private TestContext Contexte()
    {
        // Blocks on the fixture's asynchronous signed-in context, since the tests themselves are
        // synchronous.
        TestContext contexte = m_site.CreerContexteConnecte().GetAwaiter().GetResult();
        int annee = DateTime.Today.Year;
        // Ec_id holds the year, cast to short, covering 1 January to 31 December of the current
        // year.
        var exercice = new ExerciceComptable { Ec_id = (short)annee, Ec_debut = new DateTime(annee, 1, 1), Ec_fin = new DateTime(annee, 12, 31) };
        // SetAsync protects the value and stores it through the sessionStorage.setItem JS call.
        // Reading that call's second argument gives the protected string, and getItem for the same
        // key is set to return it. Without this the page's read would find no exercise.
        contexte.Services.GetRequiredService<ProtectedSessionStorage>().SetAsync("ExerciceComptable", exercice).AsTask().Wait();
        string protege = (string)contexte.JSInterop.Invocations["sessionStorage.setItem"].Last().Arguments[1];
        contexte.JSInterop.Setup<string>("sessionStorage.getItem", "ExerciceComptable").SetResult(protege);
        return contexte;
    }

    /// <summary>
    /// The same providers as in the other consultation tests, so the page's popovers, dialogs and
    /// Syncfusion messages have a host.
    /// </summary>
    private static IRenderedFragment Ouvrir<TPage>(TestContext contexte) where TPage : IComponent => contexte.Render(b =>
    {
        b.OpenComponent<MudPopoverProvider>(0);
        b.CloseComponent();
        b.OpenComponent<MudDialogProvider>(1);
        b.CloseComponent();
        b.OpenComponent<Syncfusion.Blazor.Popups.SfDialogProvider>(2);
        b.CloseComponent();
        b.OpenComponent<TPage>(3);
        b.CloseComponent();
    });

    /// <summary>The reconciliation page on a bank of the company (chosen in the dialog when there are several), its lines loaded.</summary>
    private IRenderedFragment Pointage(TestContext contexte, int id, string nom, int poste)
    {
        // The bank's bs_compte reuses its id. Its entries belong to journal BQ on the given
        // account.
        Compte(poste, nom);
        m_site.Sql("IF NOT EXISTS (SELECT 1 FROM banque_societe WHERE bs_id=@i) INSERT INTO banque_societe (bs_id, bs_nom, bs_agence, bs_compte, bs_poste, bs_journal) VALUES (@i, @n, 'CENTRE', @i, @p, 'BQ')", ("@i", id), ("@n", nom), ("@p", poste));
        IRenderedFragment page = Ouvrir<PagePointageBanque>(contexte);
        // Either the bank choice dialog opens or, when only one bank exists, the header already
        // names the bank and its account.
        page.WaitForAssertion(() => Assert.True(page.Markup.Contains("Sélection de la banque") || page.Markup.Contains($"{nom} {poste}")), s_delai);
        if (!page.Markup.Contains($"{nom} {poste}"))
        {
            // Once the dialog has selected its first row, as it does when its list is loaded; a double click clicks first.
            page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll("tr.e-row .e-selectionbackground")), s_delai);
            // The double click is preceded by a plain click on the same cell, both found again at
            // each try.
            page.Cliquer(() => page.FindAll("tr.e-row td").First(td => td.TextContent.Trim() == nom), s_delai);
            page.Agir(() => page.FindAll("tr.e-row td").First(td => td.TextContent.Trim() == nom), e => e.DoubleClick(), s_delai);
        }
        page.WaitForAssertion(() => Assert.Contains($"{nom} {poste}", page.Markup), s_delai);
        // The grid is empty until Charger loads the lines of the chosen bank.
        Cliquer(page, "Charger");
        return page;
    }

    /// <summary>
    /// The first element with exactly this trimmed text, among buttons, list items and chips.
    /// </summary>
    private static AngleSharp.Dom.IElement Bouton(IRenderedFragment rendu, string texte) =>
        rendu.FindAll("button, .mud-list-item, .mud-chip").First(b => b.TextContent.Trim() == texte);

    private static void Cliquer(IRenderedFragment rendu, string texte) => rendu.Cliquer(() => Bouton(rendu, texte), s_delai);

    /// <summary>Opens the menu showing the text by the event it listens to (its ActivationEvent).</summary>
    private static void Menu(IRenderedFragment rendu, string texte, string evenement) =>
        rendu.Agir(() => rendu.FindAll(".mud-menu").First(m => m.TextContent.Contains(texte)),
            e => e.TriggerEvent(evenement, evenement == "onpointerenter" ? new PointerEventArgs() : new MouseEventArgs { Button = 2 }), s_delai);

    /// <summary>
    /// Formats with group separators and two decimals in the current culture, so expected texts
    /// follow the culture the tests run under. For example 300 becomes "300.00" in an English
    /// culture.
    /// </summary>
    private static string N(decimal montant) => montant.ToString("N", CultureInfo.CurrentCulture);

    // ---------- 5. visualisation des écritures ----------

    [Fact]
    public void UnCompteChoisiDansLePlanComptableSOuvreEnOngletAvecSesTotauxEtSExporte()
    {
        int annee = DateTime.Today.Year;
        Compte(41100952, "CLIENT VISU B2");
        // Current exercise: debit 500 and credit 200, balance 300 debit. The third row belongs to
        // the previous year's exercise.
        Ecriture(new DateTime(annee, 1, 10), "VT", 41100952, "FACTURE VISU", 500m, "D");
        Ecriture(new DateTime(annee, 1, 20), "OD", 41100952, "REGLEMENT VISU", 200m, "C");
        Ecriture(new DateTime(annee - 1, 6, 1), "VT", 41100952, "FACTURE N-1", 80m, "D", annee - 1);
        using TestContext contexte = Contexte();
        IRenderedFragment page = Ouvrir<PageVisualisationEcritures>(contexte);

        // The account chart dialog opens first: search the account, pick its row, validate.
        page.WaitForAssertion(() => Assert.Contains("CLIENT VISU B2", page.Markup), s_delai);
        // Validating with no row chosen shows the refusal, which is closed before searching.
        Cliquer(page, "Valider");
        page.WaitForAssertion(() => Assert.Contains("VOUS DEVEZ SELECTIONNER UN PLAN COMPTABLE", page.Markup), s_delai);
        Cliquer(page, "Fermer");
        // The search narrows the table to one row, which is then clicked and validated.
        page.Agir(() => page.FindAll("input").First(i => i.GetAttribute("placeholder") == "Recherche"), e => e.Input("41100952"), s_delai);
        page.Cliquer(() => page.FindAll("tr.mud-table-row").Single(r => r.TextContent.Contains("41100952")), s_delai);
        Cliquer(page, "Valider");

        page.WaitForAssertion(() => Assert.Contains("41100952 CLIENT VISU B2", page.Markup), s_delai);
        // Totals of the current exercise (500 DB, 200 CR, balance 300 DB) and of the previous one
        // (80 DB) are shown together.
        page.WaitForAssertion(() =>
        {
            Assert.Contains(N(500m) + " DB", page.Markup);
            Assert.Contains(N(200m) + " CR", page.Markup);
            Assert.Contains(N(300m) + " DB", page.Markup);
            Assert.Contains(N(80m) + " DB", page.Markup); // totals of the previous exercise
        }, s_delai);

        // This page's Outils menu opens on a right click.
        Menu(page, "Outils", "oncontextmenu");
        Cliquer(page, "Exporter en CSV");
        // The download goes through the downloadFile JS call, with the file name as its first
        // argument.
        page.WaitForAssertion(() => Assert.Contains(contexte.JSInterop.Invocations["downloadFile"], i => ((string)i.Arguments[0]).EndsWith(".csv")), s_delai);
        string csv = Encoding.UTF8.GetString(Rendus.Telechargement(contexte, ".csv"));
        Assert.Contains("FACTURE VISU", csv);
        Assert.Contains("REGLEMENT VISU", csv);
        // The previous exercise's row stays out of the export.
        Assert.DoesNotContain("FACTURE N-1", csv);

        Menu(page, "Outils", "oncontextmenu");
        Cliquer(page, "Exporter vers Excel");
        // An .xlsx file is a zip archive, so its bytes start with PK.
        page.WaitForAssertion(() => Assert.Equal("PK", Encoding.ASCII.GetString(Rendus.Telechargement(contexte, ".xlsx"), 0, 2)), s_delai);
    }

    [Fact]
    public void EnModeClientLeClientChoisiSOuvreEnOngletSansErreur()
    {
        // Inserted only when missing. The client row is written without user or validation
        // columns.
        m_site.Sql("IF NOT EXISTS (SELECT 1 FROM personne WHERE pers_id=952) INSERT INTO personne (pers_id, pers_nom, pers_prenom) VALUES (952, 'DUPONT', 'B2')");
        m_site.Sql("IF NOT EXISTS (SELECT 1 FROM client_credit WHERE cc_id=952) INSERT INTO client_credit (cc_id, cc_pers, cc_poste, cc_actif) VALUES (952, 952, 41100000, 'O')");
        m_site.Sql("INSERT INTO ecriture_client (ec_client, ec_date_ecr, ec_journal, ec_libelle, ec_ref, ec_montant, ec_deb_cred) VALUES (952, @d, 'VT', 'BL CLIENT B2', 'R1', 120, 'D')", ("@d", new DateTime(DateTime.Today.Year, 2, 3)));
        using TestContext contexte = Contexte();
        // The CLIENT mode is in the address before the first render, where the page reads it.
        contexte.Services.GetRequiredService<NavigationManager>().NavigateTo("/visualisation_ecritures?mode=CLIENT");
        IRenderedFragment page = Ouvrir<PageVisualisationEcritures>(contexte);

        // The client display dialog: pick the client by its number, validate. The row appears while the
        // list still loads and re-renders, so it is found again and clicked on the renderer, not in the wait.
        AngleSharp.Dom.IElement Client() => page.FindAll("tr.mud-table-row").Single(r => r.QuerySelector("td[data-label=\"N°\"]")?.TextContent == "952");
        // The finder is passed, not the element, so each try looks up the row as currently
        // rendered.
        page.Cliquer(Client, s_delai);
        Cliquer(page, "Valider");
        page.WaitForAssertion(() => Assert.Contains("952 DUPONT B2", page.Markup), s_delai);
        page.WaitForAssertion(() => Assert.Contains(N(120m) + " DB", page.Markup), s_delai);
        // The page's own message for a failed tab must not appear.
        Assert.DoesNotContain("Erreur lors de l'ajout de la tab", page.Markup);
    }

    // ---------- 6. pointage banque ----------

    [Fact]
    public void LesLignesPointeesSontTotaliseesEtEnregistreesALaDateDePointage()
    {
        DateTime jour = DateTime.Today;
        // Debit 1000, credit 300 and credit 150 on the bank account, three to five days before
        // today.
        Ecriture(jour.AddDays(-5), "BQ", 51200952, "REMISE B2", 1000m, "D");
        Ecriture(jour.AddDays(-4), "BQ", 51200952, "CHEQUE B2", 300m, "C");
        Ecriture(jour.AddDays(-3), "BQ", 51200952, "PRELEVEMENT B2", 150m, "C");
        using TestContext contexte = Contexte();
        IRenderedFragment page = Pointage(contexte, 952, "BANQUE B2", 51200952);
        page.WaitForAssertion(() => Assert.Equal(3, page.FindAll("tr.e-row").Count), s_delai);
        // A line ticked at the pointing date is unticked by a second click.
        foreach (string libelle in new[] { "REMISE B2", "PRELEVEMENT B2", "CHEQUE B2", "PRELEVEMENT B2" })
        {
            // The second cell of a row toggles its tick for today. PRELEVEMENT is clicked twice,
            // so only REMISE and CHEQUE end up ticked.
            page.Cliquer(() => page.FindAll("tr.e-row").First(r => r.TextContent.Contains(libelle)).QuerySelectorAll("td")[1], s_delai);
        }
        // Statement balance 700 = 1000 - 300 for the two ticked lines, so the difference is 0.
        page.Agir(() => page.Find("#input_solde_pntg"), e => e.Change("700"), s_delai);
        page.WaitForAssertion(() =>
        {
            Assert.Contains("Db: " + N(1000m), page.Markup);
            Assert.Contains("Cr : " + N(300m), page.Markup);
            Assert.Contains("Diff (Db) :  " + N(0m), page.Markup);
            // Ticked rows carry the pointé class.
            Assert.Equal(2, page.FindAll("tr.e-row.pointé").Count);
        }, s_delai);

        Cliquer(page, "Enregistrer");
        page.WaitForAssertion(() => Assert.Contains("Les modifications ont été enregistrées avec succès.", page.Markup), s_delai);
        // Reads the bank account's rows back in date order. The ticked rows get 'P' and today's
        // date, and the unticked row keeps both empty.
        using (SqlConnection connexion = m_site.Connexion())
        using (SqlDataReader lecture = new SqlCommand("SELECT ec_libelle, ec_lettrage, ec_date_let FROM ecriture_comptable WHERE ec_poste = 51200952 ORDER BY ec_date_ecr", connexion).ExecuteReader())
        {
            var lignes = new List<string>();
            while (lecture.Read())
            {
                lignes.Add($"{lecture.GetString(0)}|{(lecture.IsDBNull(1) ? "" : lecture.GetString(1))}|{(lecture.IsDBNull(2) ? "" : lecture.GetDateTime(2).ToString("yyyy-MM-dd"))}");
            }
            Assert.Equal(new[] { $"REMISE B2|P|{jour:yyyy-MM-dd}", $"CHEQUE B2|P|{jour:yyyy-MM-dd}", "PRELEVEMENT B2||" }, lignes);
        }
        // Closes the success message.
        Cliquer(page, "OK");

        // Totals per pointing date: the balance of the two lines ticked today.
        Menu(page, "Outils", "onpointerenter");
        Cliquer(page, "Totaux Pointage (F5)");
        // The two lines ticked today add up to 700, shown as fr-FR currency.
        page.WaitForAssertion(() => Assert.Contains(700m.ToString("C2", new CultureInfo("fr-FR")), page.Markup), s_delai);

        // The reconciliation report lists the line still open and downloads as a PDF.
        Menu(page, "Outils", "onpointerenter");
        Cliquer(page, "Imprimer rapprochement (F1)");
        page.WaitForAssertion(() => Assert.Equal("%PDF", Encoding.ASCII.GetString(Rendus.Telechargement(contexte, ".pdf"), 0, 4)), s_delai);

        // A statement balance that is not a number is refused with the page's message.
        page.Agir(() => page.Find("#input_solde_pntg"), e => e.Change("7OO"), s_delai);
        page.WaitForAssertion(() => Assert.Contains("Impossible de récupérer le 'solde pointage'", page.Markup), s_delai);
    }

    /// <summary>Unticking every line of the pointing date is a change the page asks about before reloading.</summary>
    [Fact]
    public void LeDepointageEstUneModificationNonEnregistree()
    {
        // One row pre-ticked for today by SQL, so the page loads it ticked.
        Ecriture(DateTime.Today.AddDays(-2), "BQ", 51200956, "REMISE B6", 400m, "D");
        m_site.Sql("UPDATE ecriture_comptable SET ec_lettrage = 'P', ec_date_let = @d WHERE ec_poste = 51200956", ("@d", DateTime.Today));
        using TestContext contexte = Contexte();
        IRenderedFragment page = Pointage(contexte, 956, "BANQUE B6", 51200956);
        page.WaitForAssertion(() => Assert.Single(page.FindAll("tr.e-row.pointé")), s_delai);
        Menu(page, "Outils", "onpointerenter");
        // Unticks every line of the pointing date.
        Cliquer(page, "Dépointer");
        page.WaitForAssertion(() => Assert.Empty(page.FindAll("tr.e-row.pointé")), s_delai);
        // Reloading with the unsaved untick asks before the change is dropped.
        Cliquer(page, "Actualiser");
        page.WaitForAssertion(() => Assert.Contains("Confirmation abandon modifications", page.Markup), s_delai);
    }

    [Fact]
    public void LesTouchesVontAuxDialoguesOuvertsSurLePointage()
    {
        // A single bank, taken without the choice dialog.
        Compte(51200954, "BANQUE B4");
        // Every bank of the company is deleted so only this one remains, and the page takes it
        // without the choice dialog.
        m_site.Sql("DELETE FROM banque_societe; INSERT INTO banque_societe (bs_id, bs_nom, bs_poste, bs_journal) VALUES (954, 'BANQUE B4', 51200954, 'BQ')");
        using TestContext contexte = Contexte();
        // As in the browser, the bank is read before the first render's script call returns.
        JSRuntimeInvocationHandler hauteur = contexte.JSInterop.SetupVoid("adjustGridContainerHeight");
        // The site's script sends the keys (Enter ticks a line) to the handler registered last.
        JSRuntimeInvocationHandler touches = contexte.JSInterop.SetupVoid(i => i.Identifier is "registerKeyEvents" or "unregisterKeyEvents");
        // Both calls complete at once, so registrations never block.
        touches.SetVoidResult();
        // Replays the register and unregister calls as a stack: a register pushes its first
        // argument and an unregister pops. The keys reach the page only when the top is the page's
        // own reference.
        bool ClavierAuPointage()
        {
            var pile = new List<object>();
            foreach (var appel in touches.Invocations.ToList())
            {
                if (appel.Identifier == "registerKeyEvents") pile.Add(appel.Arguments[0]);
                else pile.RemoveAt(pile.Count - 1);
            }
            return pile.LastOrDefault() is DotNetObjectReference<PagePointageBanque>;
        }
        IRenderedFragment page = Ouvrir<PagePointageBanque>(contexte);
        page.WaitForAssertion(() => Assert.Contains("BANQUE B4 51200954", page.Markup), s_delai);
        // Released only once the bank header shows, so the bank is read before the first render's
        // call completes.
        hauteur.SetVoidResult();
        // After the load, the page's handler must be on top.
        page.WaitForAssertion(() => Assert.True(ClavierAuPointage()), s_delai);

        Menu(page, "Outils", "onpointerenter");
        Cliquer(page, "Totaux Pointage (F5)");
        // The totals dialog registers its own handler on top of the page's.
        page.WaitForAssertion(() => { Assert.Contains("Totaux pointages", page.Markup); Assert.False(ClavierAuPointage()); }, s_delai);
        page.Cliquer(() => page.Find(".mud-dialog .mud-button-close"), s_delai);
        // Closing it unregisters that handler, and the keys go back to the page.
        page.WaitForAssertion(() => Assert.True(ClavierAuPointage()), s_delai);

        // The payment form, left open once its account picker is closed.
        Menu(page, "Outils", "onpointerenter");
        Cliquer(page, "Saisie chèque/règlement (F7)");
        page.WaitForAssertion(() => Assert.Contains("Selection de plan comptable", page.Markup), s_delai);
        // Closes the account picker, the last dialog open, leaving the payment form behind it.
        page.Cliquer(() => page.FindAll(".mud-dialog .mud-button-close").Last(), s_delai);
        // The payment form still holds the keys.
        page.WaitForAssertion(() => { Assert.DoesNotContain("Selection de plan comptable", page.Markup); Assert.False(ClavierAuPointage()); }, s_delai);
    }

    [Fact]
    public void UnReglementSaisiDepuisLePointageSAfficheAussitot()
    {
        // The supplier account that the picker offers for the payment.
        Compte(40100955, "FOURNISSEUR B5");
        using TestContext contexte = Contexte();
        IRenderedFragment page = Pointage(contexte, 955, "BANQUE B5", 51200955);
        Menu(page, "Outils", "onpointerenter");
        Cliquer(page, "Saisie chèque/règlement (F7)");
        page.WaitForAssertion(() => Assert.Contains("Selection de plan comptable", page.Markup), s_delai);
        // Picks the account row by its number cell, then validates the picker.
        page.Cliquer(() => page.FindAll("td.e-rowcell").Last(c => c.TextContent.Trim() == "40100955"), s_delai);
        Cliquer(page, "Valider");
        // Amount 85, typed into the form's Montant field.
        page.Agir(() => page.FindAll(".mud-input-control").First(c => c.QuerySelector("label")?.TextContent.Trim() == "Montant").QuerySelector("input"), e => e.Change("85"), s_delai);
        Cliquer(page, "Enregistrer");
        // Confirms the message shown after saving.
        page.Cliquer(() => page.Find(".e-dialog button.e-dlg-ok"), s_delai);

        // The payment's row appears in the grid without another Charger.
        page.WaitForAssertion(() => Assert.Contains(page.FindAll("tr.e-row"), r => r.TextContent.Contains("FOURNISSEUR B5")), s_delai);
    }
}
