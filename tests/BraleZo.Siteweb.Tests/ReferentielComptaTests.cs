/*
 * Tests that drive the accounting reference dialogs in bUnit (chart of accounts, journals,
 * financial years and entry guides) against the fixture's database. Each test seeds or clears its
 * own rows with SQL. It then renders the layout's three dialog providers and opens the dialog
 * through IDialogService. From there it clicks chips, buttons, grid cells and menu items and types
 * into batch-edit cells the way a user does. Every helper first waits up to Delai for its element,
 * then acts inside InvokeAsync on the renderer's thread. Results are checked by polling the
 * database with AttendreSql, or by waiting on the rendered markup.
 */
using AngleSharp.Dom;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Compta;
using BraleZo.Siteweb.Components.Dialog.Compta.Saisie;
using BraleZo.Siteweb.Services;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using Syncfusion.Blazor.Popups;

namespace BraleZo.Siteweb.Tests;

/// <summary>Reference data of the entry page: accounts, journals, financial years and entry guides, kept through their dialogs.</summary>
[Collection("site")]
public class ReferentielComptaTests : IClassFixture<SiteFixture>
{
    /// <summary>
    /// Upper bound for every wait here: the WaitForAssertion calls, the SQL polling loop and the
    /// dialog results awaited with WaitAsync.
    /// </summary>
    private static readonly TimeSpan Delai = TimeSpan.FromSeconds(20);
    private readonly SiteFixture m_site;

    public ReferentielComptaTests(SiteFixture site) => m_site = site;

    /// <summary>
    /// A fresh connected context for each test; each test disposes it with using, so no dialog or
    /// JS interop state leaks between tests.
    /// </summary>
    private Task<TestContext> Contexte() => m_site.CreerContexteConnecte();

    /// <summary>The dialog providers of the layout, then the dialog shown through IDialogService as the pages do.</summary>
    private static IRenderedFragment Dialogue<T>(TestContext contexte, DialogParameters parametres = null) where T : IComponent =>
        Dialogue<T>(contexte, parametres, out _);

    /// <summary>
    /// The providers are rendered before ShowAsync, since a shown dialog is drawn inside
    /// MudDialogProvider; SfDialogProvider serves the Syncfusion dialogs that the dialogs open in
    /// turn.
    /// </summary>
    private static IRenderedFragment Dialogue<T>(TestContext contexte, DialogParameters parametres, out IDialogReference reference) where T : IComponent
    {
        var page = contexte.Render(b =>
        {
            b.OpenComponent<MudPopoverProvider>(0); b.CloseComponent();
            b.OpenComponent<MudDialogProvider>(1); b.CloseComponent();
            b.OpenComponent<SfDialogProvider>(2); b.CloseComponent();
        });
        var dialogues = contexte.Services.GetRequiredService<IDialogService>();
        // ShowAsync runs on the renderer's thread and .Result blocks until it returns;
        // BackdropClick = false keeps a click outside the dialog from closing it.
        reference = page.InvokeAsync(() => dialogues.ShowAsync<T>("Test", parametres ?? new DialogParameters(), new MudBlazor.DialogOptions { BackdropClick = false })).Result;
        return page;
    }

    /// <summary>Waits for the element, then clicks it once on the renderer's thread.</summary>
    private static void Clic(IRenderedFragment page, Func<IElement> element)
    {
        // The lambda throws until the element exists (Last finds no match), and WaitForAssertion
        // retries it until it stops throwing or Delai runs out.
        page.WaitForAssertion(() => element(), Delai);
        // The element is found again inside InvokeAsync because a render since the wait may have
        // replaced the node that was waited for.
        page.InvokeAsync(() => element().Click()).Wait();
    }

    /// <summary>
    /// Exact match on the trimmed text; when several elements match, the last in document order is
    /// taken.
    /// </summary>
    private static Func<IElement> Texte(IRenderedFragment page, string selecteur, string texte) =>
        () => page.FindAll(selecteur).Last(e => e.TextContent.Trim() == texte);

    /// <summary>
    /// Shorthands for MudBlazor chips, plain buttons and Syncfusion grid data cells, each matched
    /// by its exact text.
    /// </summary>
    private static void Chip(IRenderedFragment page, string texte) => Clic(page, Texte(page, ".mud-chip", texte));
    private static void Bouton(IRenderedFragment page, string texte) => Clic(page, Texte(page, "button", texte));
    private static void Cellule(IRenderedFragment page, string texte) => Clic(page, Texte(page, "td.e-rowcell", texte));

    /// <summary>Types in the open cell editor, then Enter (or Tab) as the user does.</summary>
    private static void Saisir(IRenderedFragment page, string selecteur, string valeur, string touche = "Enter")
    {
        // The editor appears only after the previous click or key has rendered, so it is awaited
        // before typing.
        page.WaitForAssertion(() => page.Find(selecteur), Delai);
        // As a browser sends them: input events, then the key (the guide's name, an InputText, takes its value on change).
        page.InvokeAsync(() => { var e = page.Find(selecteur); if (e.Id == "lib") e.Change(valeur); else e.Input(valeur); }).Wait();
        // A null key only types, leaving focus and commit to the next action, as the guide's label
        // fields need.
        if (touche != null) page.InvokeAsync(() => page.Find(selecteur).KeyDown(touche)).Wait();
    }

    private void AttendreSql(IRenderedFragment page, string sql, object attendu)
    {
        // Polls every 100 ms, because the dialogs save asynchronously after the click returns.
        // Equals compares boxed values, so an expected int 0 matches a COUNT(*) of 0.
        for (var fin = DateTime.Now + Delai; !Equals(attendu, m_site.Valeur(sql)) && DateTime.Now < fin;) Thread.Sleep(100);
        // Runs the query once more so that a timeout fails with the expected and actual values.
        Assert.Equal(attendu, m_site.Valeur(sql));
    }

    [Fact]
    public async Task UnCompteEstAjouteModifieDesactiveEtSupprime()
    {
        // The company's chart of accounts (seed): the dialog adds to it.
        m_site.Sql("DELETE FROM ecriture_comptable WHERE ec_poste = 47100001; DELETE FROM plan_comptable WHERE pc_poste = 47100001;");
        // Starts from a clean state because the statement before it removes account 47100001 and
        // its entries.
        using var contexte = await Contexte();
        var page = Dialogue<DialogPlanComptable2>(contexte, new DialogParameters { { "m_searchString", "" }, { "m_forcer_selection", false } });
        // Label and active flag are joined into one value so that a single poll checks both, e.g.
        // "COMPTE ATTENTE|O".
        const string compte = "SELECT pc_intitule + '|' + pc_actif FROM plan_comptable WHERE pc_poste = 47100001";

        Chip(page, "Ajouter");
        // The account number goes into the new row's first editor; Tab moves on to the label cell,
        // and Enter then commits the label.
        Saisir(page, "td.e-editedbatchcell input.form-control", "47100001", "Tab");
        Saisir(page, "td.e-editedbatchcell input", "COMPTE ATTENTE");
        Chip(page, "Enregistrer");
        AttendreSql(page, compte, "COMPTE ATTENTE|O");

        // Leaves add mode, then enters modification mode, so the next cell click opens that cell
        // for editing.
        Chip(page, "Sélection");
        Chip(page, "Modification");
        Cellule(page, "COMPTE ATTENTE");
        Saisir(page, "td.e-editedbatchcell input", "COMPTE D'ATTENTE");
        Chip(page, "Enregistrer");
        AttendreSql(page, compte, "COMPTE D'ATTENTE|O");

        // An account with entries is only deactivated.
        m_site.Sql("INSERT INTO ecriture_comptable (ec_poste, ec_journal, ec_montant, ec_deb_cred) VALUES (47100001, 'OD', 10, 'D')");
        Cellule(page, "COMPTE D'ATTENTE");
        Chip(page, "Supprimer/Désactiver");
        Bouton(page, "Oui");
        // The row stays in plan_comptable with pc_actif turned to 'N'.
        AttendreSql(page, compte, "COMPTE D'ATTENTE|N");

        // Without entries, it is deleted.
        m_site.Sql("DELETE FROM ecriture_comptable WHERE ec_poste = 47100001");
        // With its entries gone, the now inactive account is brought back into the list through
        // Voir tout before it is clicked again.
        Chip(page, "Voir tout");
        Cellule(page, "COMPTE D'ATTENTE");
        Chip(page, "Supprimer/Désactiver");
        Bouton(page, "Oui");
        // With no entries left, the same action removes the row entirely.
        AttendreSql(page, "SELECT COUNT(*) FROM plan_comptable WHERE pc_poste = 47100001", 0);
    }

    [Fact]
    public async Task UnJournalEstAjouteModifieDesactiveEtSupprime()
    {
        // The company's journals (seed): the dialog adds to them.
        m_site.Sql("DELETE FROM ecriture_client WHERE ec_journal = 'ZZ'; DELETE FROM journal_comptable WHERE jc_code = 'ZZ';");
        using var contexte = await Contexte();
        var page = Dialogue<DialogJournal2>(contexte);
        // Same label|flag check as the account test, on journal code 'ZZ'.
        const string journal = "SELECT jc_intitule + '|' + jc_actif FROM journal_comptable WHERE jc_code = 'ZZ'";

        Chip(page, "Ajouter");
        Saisir(page, "td.e-editedbatchcell input", "ZZ", "Tab");
        Saisir(page, "td.e-editedbatchcell input", "JOURNAL ESSAI");
        Chip(page, "Enregistrer");
        AttendreSql(page, journal, "JOURNAL ESSAI|O");

        Chip(page, "Sélection");
        Chip(page, "Modification");
        Cellule(page, "JOURNAL ESSAI");
        Saisir(page, "td.e-editedbatchcell input", "JOURNAL D'ESSAI");
        Chip(page, "Enregistrer");
        AttendreSql(page, journal, "JOURNAL D'ESSAI|O");

        // A journal with entries is only deactivated.
        m_site.Sql("INSERT INTO ecriture_client (ec_journal, ec_montant) VALUES ('ZZ', 10)");
        Cellule(page, "JOURNAL D'ESSAI");
        Chip(page, "Supprimer/Désactiver");
        Bouton(page, "Oui");
        AttendreSql(page, journal, "JOURNAL D'ESSAI|N");

        m_site.Sql("DELETE FROM ecriture_client WHERE ec_journal = 'ZZ'");
        Chip(page, "Voir tout");
        Cellule(page, "JOURNAL D'ESSAI");
        Chip(page, "Supprimer/Désactiver");
        Bouton(page, "Oui");
        AttendreSql(page, "SELECT COUNT(*) FROM journal_comptable WHERE jc_code = 'ZZ'", 0);
    }

    [Fact]
    public async Task LaSuppressionPorteSurLaLigneChoisieDansLaRecherche()
    {
        using (var contexte = await Contexte())
        {
            // The search leaves one row, first of the view but not of the list.
            var page = Dialogue<DialogPlanComptable2>(contexte, new DialogParameters { { "m_searchString", "6061" }, { "m_forcer_selection", false } });
            // The search string passed in as a parameter leaves exactly one visible row before the
            // cell is clicked.
            page.WaitForAssertion(() => Assert.Single(page.FindAll("tr.e-row")), Delai);
            Cellule(page, "60610000");
            Chip(page, "Supprimer/Désactiver");
            // The confirmation must name the searched account, not whichever row is first in the
            // unfiltered list.
            page.WaitForAssertion(() => Assert.Contains("SUPPRIMER le Plan Comptable '60610000 - EAU ET ENERGIE'", page.Markup), Delai);
        }
        // Opened after the first context is disposed, so the journal dialog starts with its own
        // providers and search.
        using var contexte2 = await Contexte();
        var page2 = Dialogue<DialogJournal2>(contexte2, new DialogParameters { { "m_searchString", "VENTES" } });
        page2.WaitForAssertion(() => Assert.Single(page2.FindAll("tr.e-row")), Delai);
        Cellule(page2, "VE");
        Chip(page2, "Supprimer/Désactiver");
        page2.WaitForAssertion(() => Assert.Contains("SUPPRIMER le journal Comptable 'VENTES'", page2.Markup), Delai);
    }

    [Fact]
    public async Task LesJournauxAjoutesEnUneOuvertureRestentDistincts()
    {
        using var contexte = await Contexte();
        var page = Dialogue<DialogJournal2>(contexte);
        // Both journals are added during one opening of the dialog, and a single Enregistrer saves
        // them.
        foreach (var (code, intitule) in new[] { ("XA", "JOURNAL ESSAI A"), ("XB", "JOURNAL ESSAI B") })
        {
            Chip(page, "Ajouter");
            Saisir(page, "td.e-editedbatchcell input", code, "Tab");
            Saisir(page, "td.e-editedbatchcell input", intitule);
        }
        Chip(page, "Enregistrer");
        // Two rows prove that the second addition did not overwrite the first.
        AttendreSql(page, "SELECT COUNT(*) FROM journal_comptable WHERE jc_code IN ('XA', 'XB')", 2);

        // Typing in the search box narrows the grid to the two journals whose labels contain
        // "ESSAI".
        page.InvokeAsync(() => page.Find("input[placeholder='Rechercher un journal']").Input("essai")).Wait();
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("tr.e-row").Count), Delai);
        Cellule(page, "XA");
        Chip(page, "Supprimer/Désactiver");
        // The confirmation names journal A, the clicked row, showing that the two added rows
        // stayed separate objects.
        page.WaitForAssertion(() => Assert.Contains("SUPPRIMER le journal Comptable 'JOURNAL ESSAI A'", page.Markup), Delai);
    }

    /// <summary>"Voir tout" lists the journals as the database holds them, and a journal added then is one row.</summary>
    [Fact]
    public async Task VoirToutMontreLesJournauxDeLaBaseEtUnAjoutUneFois()
    {
        // XD is created directly in the database and then deleted through the dialog, so the list
        // must drop it.
        m_site.Sql("DELETE FROM journal_comptable WHERE jc_code = 'XD'; INSERT INTO journal_comptable (jc_code, jc_intitule, jc_actif) VALUES ('XD', 'JOURNAL SUPPRIME', 'O');");
        using var contexte = await Contexte();
        var page = Dialogue<DialogJournal2>(contexte);
        Cellule(page, "XD");
        Chip(page, "Supprimer/Désactiver");
        Bouton(page, "Oui");
        AttendreSql(page, "SELECT COUNT(*) FROM journal_comptable WHERE jc_code = 'XD'", 0);

        Chip(page, "Voir tout");
        // The Actif column header marks that the full view has rendered.
        page.WaitForAssertion(() => Assert.Contains(page.FindAll("th"), t => t.TextContent.Contains("Actif")), Delai);
        Assert.DoesNotContain(page.FindAll("td.e-rowcell"), c => c.TextContent.Trim() == "XD");
        // Row count before Ajouter; exactly one more row must appear afterwards.
        int lignes = page.FindAll("tr.e-row").Count;
        Chip(page, "Ajouter");
        page.WaitForAssertion(() => Assert.NotNull(page.Find("td.e-editedbatchcell input")), Delai);
        Assert.Equal(lignes + 1, page.FindAll("tr.e-row").Count);
    }

    /// <summary>An account the database refuses stays to be saved: corrected, it is then created.</summary>
    [Fact]
    public async Task UnCompteRefuseResteAEnregistrer()
    {
        using var contexte = await Contexte();
        var page = Dialogue<DialogPlanComptable2>(contexte, new DialogParameters { { "m_searchString", "" }, { "m_forcer_selection", false } });
        Chip(page, "Ajouter");
        // 60610000 already exists in the seed data, so the database rejects this addition.
        Saisir(page, "td.e-editedbatchcell input.form-control", "60610000", "Tab");
        Saisir(page, "td.e-editedbatchcell input", "COMPTE EN DOUBLE");
        Chip(page, "Enregistrer");
        // The account exists already: the error is read, then the number is corrected.
        Bouton(page, "Fermer");
        // The first cell of the row holding the rejected label is the account number, which is
        // opened and retyped.
        Clic(page, () => page.FindAll("tr.e-row").First(l => l.TextContent.Contains("COMPTE EN DOUBLE")).QuerySelector("td.e-rowcell"));
        Saisir(page, "td.e-editedbatchcell input.form-control", "47100031", "Tab");
        Chip(page, "Enregistrer");
        // Saving again creates the corrected account, proving the refused row stayed pending.
        AttendreSql(page, "SELECT COUNT(*) FROM plan_comptable WHERE pc_poste = 47100031", 1);
    }

    [Fact]
    public async Task AnnulerApresUnAjoutFermeSansErreur()
    {
        using var contexte = await Contexte();
        var page = Dialogue<DialogJournal2>(contexte);
        Chip(page, "Ajouter");
        Saisir(page, "td.e-editedbatchcell input", "XC", "Tab");
        Saisir(page, "td.e-editedbatchcell input", "JOURNAL FERME");
        Chip(page, "Enregistrer");
        AttendreSql(page, "SELECT COUNT(*) FROM journal_comptable WHERE jc_code = 'XC'", 1);

        // The browser answers the key handler's removal later: Annuler and the dialog's disposal both wait for it.
        var retrait = contexte.JSInterop.SetupVoid("unregisterKeyEvents");
        Bouton(page, "Annuler");
        page.WaitForAssertion(() => Assert.DoesNotContain("JOURNAL FERME", page.Markup), Delai);
        // Removed once: the second close finds nothing left to release.
        Assert.Single(retrait.Invocations);
        // Completing the pending call after the dialog has closed must not make the page render a
        // NullReferenceException.
        page.InvokeAsync(retrait.SetVoidResult).Wait();
        page.WaitForAssertion(() => Assert.DoesNotContain("NullReferenceException", page.Markup), Delai);
    }

    [Fact]
    public async Task PlusieursComptesSontCreesEnUnEnregistrement()
    {
        using var contexte = await Contexte();
        var page = Dialogue<DialogPlanComptable2>(contexte, new DialogParameters { { "m_searchString", "" }, { "m_forcer_selection", false } });
        foreach (var (poste, intitule) in new[] { ("47100011", "ATTENTE UN"), ("47100012", "ATTENTE DEUX") })
        {
            Chip(page, "Ajouter");
            Saisir(page, "td.e-editedbatchcell input.form-control", poste, "Tab");
            Saisir(page, "td.e-editedbatchcell input", intitule);
        }
        Chip(page, "Enregistrer");
        // Both accounts must exist after a single Enregistrer.
        AttendreSql(page, "SELECT COUNT(*) FROM plan_comptable WHERE pc_poste IN (47100011, 47100012)", 2);
    }

    [Fact]
    public async Task UnExerciceEstChoisi()
    {
        // Ensures that a closed 2024 year and an open 2026 year exist, inserting each only if
        // absent.
        m_site.Sql("IF NOT EXISTS (SELECT 1 FROM exercice_comptable WHERE ec_id = 2024) INSERT INTO exercice_comptable (ec_id, ec_soc, ec_debut, ec_fin, ec_cloture) VALUES (2024, 1, '2024-01-01', '2024-12-31', 'O');"
            + "IF NOT EXISTS (SELECT 1 FROM exercice_comptable WHERE ec_id = 2026) INSERT INTO exercice_comptable (ec_id, ec_soc, ec_debut, ec_fin) VALUES (2026, 1, '2026-01-01', '2026-12-31');");
        using var contexte = await Contexte();
        var page = Dialogue<DialogExerciceComptable>(contexte, null, out var reference);

        // The dialog first selects the last year, once loaded.
        page.WaitForAssertion(() => Assert.Contains(page.FindAll("td.e-selectionbackground"), c => c.TextContent.Trim() == "Exercice en cours"), Delai);
        Cellule(page, "Exercice clos en 2024");
        Bouton(page, "Valider");
        // The dialog's result is awaited with a bound, so a dialog that never closes fails the
        // test instead of hanging it.
        var resultat = await reference.Result.WaitAsync(Delai);
        // Ec_id is a short, hence the cast on the expected value.
        Assert.Equal((short)2024, ((BraleZo.Siteweb.Classe.Compta.ExerciceComptable)resultat.Data).Ec_id);
    }

    /// <summary>The exercise already chosen (kept in the session) is the one the dialog selects and Valider returns.</summary>
    [Fact]
    public async Task LExerciceDejaChoisiEstSelectionne()
    {
        m_site.Sql("IF NOT EXISTS (SELECT 1 FROM exercice_comptable WHERE ec_id = 2024) INSERT INTO exercice_comptable (ec_id, ec_soc, ec_debut, ec_fin, ec_cloture) VALUES (2024, 1, '2024-01-01', '2024-12-31', 'O');");
        using var contexte = await Contexte();
        var choisi = new BraleZo.Siteweb.Classe.Compta.ExerciceComptable { Ec_id = 2024, Ec_soc = 1, Ec_debut = new DateTime(2024, 1, 1), Ec_fin = new DateTime(2024, 12, 31), Ec_cloture = "O" };
        // Stores the year through ProtectedSessionStorage, which goes through bUnit's JS interop
        // as a sessionStorage.setItem call.
        await contexte.Services.GetRequiredService<Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage.ProtectedSessionStorage>().SetAsync("ExerciceComptable", choisi);
        // The protected payload passed to setItem is replayed as getItem's result, so the dialog
        // reads back exactly what was stored.
        contexte.JSInterop.Setup<string>("sessionStorage.getItem", "ExerciceComptable").SetResult((string)contexte.JSInterop.Invocations["sessionStorage.setItem"].Last().Arguments[1]);
        var page = Dialogue<DialogExerciceComptable>(contexte, null, out var reference);

        // The selection follows the stored year instead of the last one.
        page.WaitForAssertion(() => Assert.Contains(page.FindAll("td.e-selectionbackground"), c => c.TextContent.Trim() == "Exercice clos en 2024"), Delai);
        Bouton(page, "Valider");
        var resultat = await reference.Result.WaitAsync(Delai);
        Assert.Equal((short)2024, ((BraleZo.Siteweb.Classe.Compta.ExerciceComptable)resultat.Data).Ec_id);
    }

    /// <summary>Right click on the guide's row, then the menu item and "Oui" to the question.</summary>
    private static void Menu(IRenderedFragment page, string guide, string item)
    {
        // The row is the parent of the cell with the guide's label; it is looked up afresh on each
        // call, since renders replace it.
        Func<IElement> ligne = () => Texte(page, "td.e-rowcell", guide)().ParentElement;
        page.WaitForAssertion(() => ligne(), Delai);
        // A contextmenu event on the row opens the grid's context menu.
        page.InvokeAsync(() => ligne().ContextMenu()).Wait();
        Clic(page, Texte(page, ".e-menu-item", item));
        Bouton(page, "Oui");
    }

    [Fact]
    public async Task UnGuideEstCreeModifieEtSupprime()
    {
        // Guide lines are removed before their guides, then journal OD is ensured for the
        // dropdown.
        m_site.Sql("DELETE FROM elem_guide WHERE eg_guide IN (SELECT gs_id FROM guide_saisie WHERE gs_libelle LIKE 'GUIDE ESSAI%'); DELETE FROM guide_saisie WHERE gs_libelle LIKE 'GUIDE ESSAI%';"
            + "IF NOT EXISTS (SELECT 1 FROM journal_comptable WHERE jc_code = 'OD') INSERT INTO journal_comptable (jc_code, jc_intitule, jc_actif) VALUES ('OD', 'OPERATIONS DIVERSES', 'O');");
        using var contexte = await Contexte();
        var page = Dialogue<DialogListeGuideSaisie>(contexte);
        // Yields label|line count|account code of the test guide, e.g. "GUIDE ESSAI|1|V" after
        // creation.
        const string guide = "SELECT MAX(gs_libelle) + '|' + CAST(COUNT(eg_num_ligne) AS nvarchar(5)) + '|' + MAX(eg_cpt_code) FROM guide_saisie JOIN elem_guide ON eg_guide = gs_id WHERE gs_libelle LIKE 'GUIDE ESSAI%'";

        Bouton(page, "Nouveau guide");
        Saisir(page, "input#lib", "GUIDE ESSAI", null);
        // Opens the journal dropdown through the icon next to the #journal input.
        Clic(page, () => page.Find("#journal").ParentElement.QuerySelector(".e-ddl-icon"));
        page.WaitForAssertion(() => Texte(page, "li.e-list-item", "OPERATIONS DIVERSES")(), Delai);
        // The list item is chosen with a mousedown event.
        page.InvokeAsync(() => Texte(page, "li.e-list-item", "OPERATIONS DIVERSES")().MouseDown()).Wait();
        Bouton(page, "OK");
        // The value typed here is "v"; the expected row stores it as "V".
        Saisir(page, "td.e-editedbatchcell input.form-control", "v", "Tab");
        Bouton(page, "Enregistrer");
        Bouton(page, "Oui");
        // One saved line confirms that the guide and its element were written together.
        AttendreSql(page, guide, "GUIDE ESSAI|1|V");

        Menu(page, "GUIDE ESSAI", "Modifier le guide sélectionné");
        Saisir(page, "input#lib", "GUIDE ESSAI MODIFIE", null);
        Bouton(page, "Enregistrer");
        Bouton(page, "Oui");
        // The label changes while the line count and code stay the same.
        AttendreSql(page, guide, "GUIDE ESSAI MODIFIE|1|V");

        Menu(page, "GUIDE ESSAI MODIFIE", "Supprimer le guide sélectionné");
        // Deleting the guide leaves no row with the test label.
        AttendreSql(page, "SELECT COUNT(*) FROM guide_saisie WHERE gs_libelle LIKE 'GUIDE ESSAI%'", 0);
    }
}
