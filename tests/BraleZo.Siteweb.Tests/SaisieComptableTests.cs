using AngleSharp.Dom;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Pages.Compta.Saisie;
using BraleZo.Siteweb.Services;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using Syncfusion.Blazor.Popups;

namespace BraleZo.Siteweb.Tests;

/// <summary>Saisie comptable and validation des écritures, through the pages and their dialogs.</summary>
[Collection("site")]
public class SaisieComptableTests : IClassFixture<SiteFixture>
{
    private static readonly TimeSpan Delai = TimeSpan.FromSeconds(20);
    private readonly SiteFixture m_site;

    public SaisieComptableTests(SiteFixture site) => m_site = site;

    private Task<TestContext> Contexte() => m_site.CreerContexteConnecte();

    /// <summary>The page with the dialog providers the layout gives it.</summary>
    private static IRenderedFragment Afficher<T>(TestContext contexte) where T : IComponent => contexte.Render(b =>
    {
        b.OpenComponent<MudPopoverProvider>(0); b.CloseComponent();
        b.OpenComponent<MudDialogProvider>(1); b.CloseComponent();
        b.OpenComponent<SfDialogProvider>(2); b.CloseComponent();
        b.OpenComponent<T>(3); b.CloseComponent();
    });

    private static IElement Bouton(IRenderedFragment page, string texte) =>
        page.FindAll("button").Last(b => b.TextContent.Trim().Contains(texte));

    private static void Cliquer(IRenderedFragment page, string texte) => Agir(page, () => Bouton(page, texte), e => e.Click());

    /// <summary>Waits for an element. bUnit bubbles a click to parents that the click's own handler may have
    /// re-rendered already, and reports their stale handler at the next wait: not a fault of the page.</summary>
    private static void Attendre(IRenderedFragment page, Action verification)
    {
        try { page.WaitForAssertion(verification, Delai); }
        catch (Bunit.Rendering.UnknownEventHandlerIdException) { page.WaitForAssertion(verification, Delai); }
    }

    /// <summary>Waits for the element, then finds it again and acts on it in one renderer turn (no render in between).</summary>
    private static void Agir(IRenderedFragment page, Func<IElement> element, Action<IElement> action)
    {
        Attendre(page, () => element());
        page.Agir(element, action, Delai);
    }

    private static IElement Cellule(IRenderedFragment page, string texte) => page.FindAll("td.e-rowcell").Last(c => c.TextContent.Trim() == texte);

    private static void ClicLigne(IRenderedFragment page, string texte) => Agir(page, () => Cellule(page, texte), e => e.Click());

    /// <summary>Types <paramref name="valeur"/> and presses Enter as a browser sends them: input events, then keydown (change only after it).</summary>
    private static void Entree(IRenderedFragment page, string selecteur, string valeur)
    {
        if (valeur != null) Agir(page, () => page.Find(selecteur), e => e.Input(valeur));
        Agir(page, () => page.Find(selecteur), e => e.KeyDown("Enter"));
    }

    /// <summary>F1 in the open cell saves the entry (the page's keyboard path to Enregistrer).</summary>
    private static void F1(IRenderedFragment page) => Agir(page, () => page.Find("td.e-editedbatchcell input"), e => e.KeyDown("F1"));

    /// <summary>Types a line as a user does: account search, choice in the chart of accounts, then Enter through label, reference, debit and credit.</summary>
    private static void Ligne(IRenderedFragment page, string recherche, string compte, string libelle, string debit, string credit = null)
    {
        const string edition = "td.e-editedbatchcell input";
        Entree(page, edition, recherche);

        ClicLigne(page, compte);
        Cliquer(page, "Valider");
        page.WaitForAssertion(() => Assert.Equal("6", page.Find("td.e-editedbatchcell").GetAttribute("aria-colindex")), Delai);
        Entree(page, edition, libelle);
        Entree(page, edition, null);
        Entree(page, edition, debit);
        if (debit == null) Entree(page, edition, credit);
        // The amount saved, the page adds the next line and opens its account.
        page.WaitForAssertion(() => Assert.Equal((page.FindAll("tr.e-row").Count.ToString(), "3"),
            (page.Find("td.e-editedbatchcell").ParentElement.GetAttribute("aria-rowindex"), page.Find("td.e-editedbatchcell").GetAttribute("aria-colindex"))), Delai);
    }

    /// <summary>The open financial year, a journal and two accounts, as the accounting software keeps them.</summary>
    private void Referentiel() => m_site.Sql(
        "IF NOT EXISTS (SELECT 1 FROM exercice_comptable WHERE ec_id = 2026) INSERT INTO exercice_comptable (ec_id, ec_soc, ec_debut, ec_fin) VALUES (2026, 1, '2026-01-01', '2026-12-31');"
        + "IF NOT EXISTS (SELECT 1 FROM journal_comptable WHERE jc_code = 'OD') INSERT INTO journal_comptable (jc_code, jc_intitule, jc_actif) VALUES ('OD', 'OPERATIONS DIVERSES', 'O');"
        + "IF NOT EXISTS (SELECT 1 FROM plan_comptable WHERE pc_poste = 60610000) INSERT INTO plan_comptable (pc_poste, pc_intitule, pc_actif) VALUES (60610000, 'CARBURANT', 'O');"
        + "IF NOT EXISTS (SELECT 1 FROM plan_comptable WHERE pc_poste = 51200000) INSERT INTO plan_comptable (pc_poste, pc_intitule, pc_actif) VALUES (51200000, 'BANQUE DEMO', 'O');");

    /// <summary>Mode "saisie libre", journal OD, today's date, as the user chooses them when the page opens.</summary>
    private static void Debuter(IRenderedFragment page)
    {
        Cliquer(page, "Saisie Libre (S)");
        ClicLigne(page, "OD");
        Cliquer(page, "Valider");
        page.WaitForAssertion(() => Assert.Contains("OD : OPERATIONS DIVERSES", page.Markup), Delai);
        Agir(page, () => page.Find("input#dt_fin"), e => e.KeyPress("Enter"));
    }

    [Fact]
    public async Task UneEcritureEquilibreeEstEnregistreeEtUneNonEquilibreeRefusee()
    {
        Referentiel();
        using var contexte = await Contexte();
        var page = Afficher<PageSaisieComptable>(contexte);

        Debuter(page);
        Ligne(page, "6061", "60610000", "Plein station", "150");
        // The second line's credit is proposed at 150: Enter keeps it.
        Ligne(page, "5120", "51200000", null, null, null);
        F1(page);
        Cliquer(page, "Oui");
        page.WaitForAssertion(() => Assert.Contains("Enregistrement effectué avec succès", page.Markup), Delai);
        Cliquer(page, "OK");
        Cliquer(page, "Oui");

        // Another entry, whose credit (30) does not match its debit (80).
        Debuter(page);
        Ligne(page, "6061", "60610000", "Autre plein", "80");
        Ligne(page, "5120", "51200000", null, null, "30");
        F1(page);
        Cliquer(page, "Oui");
        page.WaitForAssertion(() => Assert.Contains("Ecritures non équilibrées ,enregistrement annulé", page.Markup), Delai);
        Cliquer(page, "OK");

        using var connexion = m_site.Connexion();
        var lignes = new List<string>();
        using (var lecteur = new SqlCommand("SELECT ec_poste, ec_journal, ec_libelle, ec_montant, ec_deb_cred, ec_ag, CONVERT(varchar(10), ec_date_ecr, 120) FROM ecriture_comptable WHERE ec_libelle IN ('Plein station', 'Autre plein') ORDER BY ec_id", connexion).ExecuteReader())
            while (lecteur.Read()) lignes.Add(string.Join("|", Enumerable.Range(0, 7).Select(i => Convert.ToString(lecteur[i], System.Globalization.CultureInfo.InvariantCulture))));
        string jour = DateTime.Today.ToString("yyyy-MM-dd"), ag = lignes.FirstOrDefault()?.Split('|')[5];
        // One new entry number (ec_ag) shared by both lines.
        Assert.Equal(new[] { $"60610000|OD|Plein station|150.00|D|{ag}|{jour}", $"51200000|OD|Plein station|150.00|C|{ag}|{jour}" }, lignes);
        Assert.True(int.Parse(ag) > 0);
    }

    [Fact]
    public async Task EntreeSurUnCompteVideLaisseLaCelluleALaPageQuiLaRouvreApresSonMessage()
    {
        Referentiel();
        using var contexte = await Contexte();
        var page = Afficher<PageSaisieComptable>(contexte);
        Debuter(page);
        int Selections() => contexte.JSInterop.Invocations.Count(i => i.Identifier == "select" && (string)i.Arguments[0] == "Ec_poste");
        page.WaitForAssertion(() => Assert.Equal(1, Selections()), Delai);

        // Enter on the empty account of an empty entry: the page's message...
        Entree(page, "td.e-editedbatchcell input", null);
        Attendre(page, () => Bouton(page, "OK"));
        // ...and the grid, to which a browser hands the same keydown after the page, leaves the account cell to the page.
        Agir(page, () => page.Find("div.e-gridcontent"), e => e.KeyDown("Enter"));
        Assert.Equal("3", page.Find("td.e-editedbatchcell").GetAttribute("aria-colindex"));
        // Once the message is read, the page opens the account again for the user to type it.
        Cliquer(page, "OK");
        page.WaitForAssertion(() => Assert.Equal(2, Selections()), Delai);
    }

    [Fact]
    public async Task LaValidationDateLesEcrituresDuJournalPuisLesNumerote()
    {
        Referentiel();
        m_site.Sql("INSERT INTO journal_comptable (jc_code, jc_intitule, jc_actif) VALUES ('VT', 'VENTES TEST', 'O');"
            + "INSERT INTO ecriture_comptable (ec_poste, ec_date_ecr, ec_journal, ec_libelle, ec_ref, ec_montant, ec_deb_cred, ec_ag, ec_util) VALUES "
            + "(51200000, '2026-03-10', 'VT', 'Vente jour 10', 'V10', 120, 'D', 900001, 1), (60610000, '2026-03-10', 'VT', 'Vente jour 10', 'V10', 120, 'C', 900001, 1),"
            + "(51200000, '2026-03-11', 'VT', 'Vente jour 11', 'V11', 45.5, 'D', 900002, 1), (60610000, '2026-03-11', 'VT', 'Vente jour 11', 'V11', 45.5, 'C', 900002, 1);");
        using var contexte = await Contexte();
        var page = Afficher<PageValidationEcrituresComptables>(contexte);

        // The dialog lists the journals with entries not validated up to today.
        Cliquer(page, "OK");
        Attendre(page, () => Cellule(page, "VT"));
        ClicLigne(page, "VT");
        Cliquer(page, "Valider");
        page.WaitForAssertion(() => Assert.Contains("VT : VENTES TEST", page.Markup), Delai);
        page.WaitForAssertion(() => Assert.Equal(4, page.FindAll("td").Count(c => c.TextContent.Contains("Vente jour"))), Delai);

        // The VALIDER chip's own click handler (bUnit's bubbling to the menu around it would find it re-rendered).
        _ = page.InvokeAsync(() => page.FindComponents<MudChip<string>>().Single(c => c.Markup.Contains("VALIDER")).Instance.OnClick.InvokeAsync());
        page.WaitForAssertion(() => Assert.Contains("Les modifications ont été enregistrées avec succès.", page.Markup), Delai);
        Cliquer(page, "OK");
        Assert.Equal(4, (int)m_site.Valeur($"SELECT COUNT(*) FROM ecriture_comptable WHERE ec_journal = 'VT' AND ec_date_valid = '{DateTime.Today:yyyy-MM-dd}'"));

        // The journal dialog opens again: number the validated entries.
        Cliquer(page, "Numéroter les écritures validées");
        Cliquer(page, "Numéroter");
        page.WaitForAssertion(() => Assert.Equal(0, (int)m_site.Valeur("SELECT COUNT(*) FROM ecriture_comptable WHERE ec_journal = 'VT' AND ec_num_ecr IS NULL")), Delai);
        using var connexion = m_site.Connexion();
        var numeros = new List<string>();
        using (var lecteur = new SqlCommand("SELECT ec_ref, ec_num_ecr FROM ecriture_comptable WHERE ec_journal = 'VT' ORDER BY ec_id", connexion).ExecuteReader())
            while (lecteur.Read()) numeros.Add(lecteur.GetString(0) + "=" + lecteur.GetInt32(1));
        Assert.Equal(new[] { "V10=26000001", "V10=26000001", "V11=26000002", "V11=26000002" }, numeros);
    }

    /// <summary>Validated lines with no group (ec_ag NULL) of one date, journal and validation date share one entry number.</summary>
    [Fact]
    public async Task LesLignesValideesSansGroupeDuMemeJourPartagentLeurNumero()
    {
        Referentiel();
        m_site.Sql("INSERT INTO ecriture_comptable (ec_poste, ec_date_ecr, ec_journal, ec_libelle, ec_ref, ec_montant, ec_deb_cred, ec_ag, ec_util, ec_date_valid) VALUES "
            + "(51200000, '2026-04-02', 'NG', 'Sans groupe', 'NG1', 30, 'D', NULL, 1, '2026-04-03'), (60610000, '2026-04-02', 'NG', 'Sans groupe', 'NG1', 30, 'C', NULL, 1, '2026-04-03');");
        try
        {
            using var contexte = await Contexte();
            // This session's dialog gets its progress; another session's, listening meanwhile, gets none.
            var cetteSession = new List<int>();
            BraleZo.Siteweb.Classe.Compta.EcritureComptable.OnProgressUpdate.Value = (total, faites) => cetteSession.Add(faites);
            var autreSession = new List<int>();
            await Task.Run(() => BraleZo.Siteweb.Classe.Compta.EcritureComptable.OnProgressUpdate.Value += (total, faites) => autreSession.Add(faites));
            await BraleZo.Siteweb.Classe.Compta.EcritureComptable.NumeroterEcrituresValides(null, contexte.Services.GetRequiredService<IDataService>(),
                contexte.Services.GetRequiredService<IDialogService>(), CancellationToken.None);
            Assert.Equal(0, (int)m_site.Valeur("SELECT COUNT(*) FROM ecriture_comptable WHERE ec_journal = 'NG' AND ec_num_ecr IS NULL"));
            Assert.Equal(1, (int)m_site.Valeur("SELECT COUNT(DISTINCT ec_num_ecr) FROM ecriture_comptable WHERE ec_journal = 'NG'"));
            Assert.NotEmpty(cetteSession);
            Assert.Empty(autreSession);
        }
        finally
        {
            // Their numbers would be taken from the year's band that the validation test numbers from.
            m_site.Sql("DELETE FROM ecriture_comptable WHERE ec_journal = 'NG'");
        }
    }

    [Fact]
    public async Task UnGuideSansReferenceRemplitLesLignesSansErreur()
    {
        // A guide as DialogGuideSaisie saves it when its reference columns are left empty.
        m_site.Sql("INSERT INTO guide_saisie (gs_id, gs_libelle) VALUES (501, 'GUIDE EDF');"
            + "INSERT INTO elem_guide (eg_guide, eg_num_ligne, eg_journal, eg_cpt_code, eg_cpt_val, eg_lib_code, eg_lib_val, eg_mt_cod, eg_deb_cred) VALUES "
            + "(501, 1, 'OD', 'V', 60610000, 'V', 'FACTURE EDF', 'S', 'D'), (501, 2, 'OD', 'V', 51200000, 'V', 'FACTURE EDF', 'S', 'C');");
        using var contexte = await Contexte();
        var page = Afficher<PageSaisieComptable>(contexte);

        Cliquer(page, "Saisie Guidée (G)");
        ClicLigne(page, "GUIDE EDF");
        Cliquer(page, "Valider");
        Agir(page, () => page.Find("input#dt_fin"), e => e.KeyPress("Enter"));
        // Account and label come from the guide: the reference is asked for.
        page.WaitForAssertion(() => Assert.Equal("7", page.Find("td.e-editedbatchcell").GetAttribute("aria-colindex")), Delai);
        Assert.Equal(2, page.FindAll("td.e-rowcell").Count(c => c.TextContent.Trim() == "FACTURE EDF"));
        Assert.DoesNotContain("Exception", page.Markup);
    }

    [Fact]
    public async Task LeGuideDeSaisieProposeLesJournauxParLeurIntitule()
    {
        using var contexte = await Contexte();
        var page = Afficher<PageGuideSaisie>(contexte);
        Agir(page, () => page.Find(".e-ddl-icon"), e => e.Click());
        page.WaitForAssertion(() => Assert.Contains("OPERATIONS DIVERSES", page.FindAll("li.e-list-item").Select(l => l.TextContent.Trim())), Delai);
    }

    [Fact]
    public async Task UnClientChoisiSurLeCompteCollectifEstEnregistreAvecSonEcritureClient()
    {
        Referentiel();
        // The collective client account and a credit client, as the back office keeps them.
        m_site.Sql("IF NOT EXISTS (SELECT 1 FROM plan_comptable WHERE pc_poste = 41100000) INSERT INTO plan_comptable (pc_poste, pc_intitule, pc_actif) VALUES (41100000, 'CLIENTS', 'O');"
            + "INSERT INTO personne (pers_id, pers_nom, pers_prenom) VALUES (9101, 'DURAND', 'Paul');"
            + "INSERT INTO client_credit (cc_id, cc_pers, cc_poste, cc_actif) VALUES (7301, 9101, 41100000, 'O');");
        // The chart of accounts is cached process-wide: read it again with the new account.
        Classe.Compta.PlanComptable.liste_plan_comptable_static = null;
        using var contexte = await Contexte();
        var page = Afficher<PageSaisieComptable>(contexte);

        Debuter(page);
        const string edition = "td.e-editedbatchcell input";
        Entree(page, edition, "4110");
        ClicLigne(page, "41100000");
        Cliquer(page, "Valider");
        // The page asks for the client of the collective account.
        ClicLigne(page, "DURAND Paul");
        Cliquer(page, "Valider");
        page.WaitForAssertion(() => Assert.Equal("6", page.Find("td.e-editedbatchcell").GetAttribute("aria-colindex")), Delai);
        Entree(page, edition, "Facture Durand");
        Entree(page, edition, null);
        Entree(page, edition, "200");
        page.WaitForAssertion(() => Assert.Equal((page.FindAll("tr.e-row").Count.ToString(), "3"),
            (page.Find("td.e-editedbatchcell").ParentElement.GetAttribute("aria-rowindex"), page.Find("td.e-editedbatchcell").GetAttribute("aria-colindex"))), Delai);
        Ligne(page, "5120", "51200000", null, null, null);
        F1(page);
        Cliquer(page, "Oui");
        page.WaitForAssertion(() => Assert.Contains("Enregistrement effectué avec succès", page.Markup), Delai);
        Cliquer(page, "OK");

        using var connexion = m_site.Connexion();
        List<string> Lire(string sql)
        {
            var lignes = new List<string>();
            using var lecteur = new SqlCommand(sql, connexion).ExecuteReader();
            while (lecteur.Read()) lignes.Add(string.Join("|", Enumerable.Range(0, lecteur.FieldCount).Select(i => Convert.ToString(lecteur[i], System.Globalization.CultureInfo.InvariantCulture))));
            return lignes;
        }
        var generales = Lire("SELECT ec_poste, ec_journal, ec_libelle, ec_montant, ec_deb_cred, ec_ag, CONVERT(varchar(10), ec_date_ecr, 120) FROM ecriture_comptable WHERE ec_libelle = 'Facture Durand' ORDER BY ec_id");
        string jour = DateTime.Today.ToString("yyyy-MM-dd"), ag = generales.FirstOrDefault()?.Split('|')[5];
        Assert.Equal(new[] { $"41100000|OD|Facture Durand|200.00|D|{ag}|{jour}", $"51200000|OD|Facture Durand|200.00|C|{ag}|{jour}" }, generales);
        Assert.True(int.Parse(ag) > 0);
        // The client line only is copied to the client ledger, with the client picked.
        Assert.Equal(new[] { $"7301|OD|Facture Durand|200.00|D|{ag}|{jour}" },
            Lire("SELECT ec_client, ec_journal, ec_libelle, ec_montant, ec_deb_cred, ec_ag, CONVERT(varchar(10), ec_date_ecr, 120) FROM ecriture_client ORDER BY ec_id"));
    }
}
