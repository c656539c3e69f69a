/*
 * UI tests that drive three accounting pages, rendered with bUnit, against a shared SQL database:
 * payment entry, general expense and fixed asset entry, and ledger file import. Each test seeds
 * the rows it needs through the fixture. Contexte then signs "demo" in and loads settings,
 * Afficher renders the page under the MudBlazor and Syncfusion dialog hosts, and the helpers wait
 * for an element and act on it. Finally Lignes reads back the written rows as pipe-joined strings.
 * Tests share one database through the "site" collection, so seeding is guarded by IF NOT EXISTS
 * or undone in a finally block, and amounts, references and journals differ per test.
 */
using AngleSharp.Dom;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Compta.Banque;
using BraleZo.Siteweb.Components.Pages.Compta.Banque;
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

/// <summary>Saisie FG/immos, saisie règlement and importation de fichier, through the pages and their dialogs.</summary>
[Collection("site")]
public class SaisieFGReglementImportTests : IClassFixture<SiteFixture>
{
    /// <summary>
    /// One timeout for every wait and every element lookup in these tests.
    /// </summary>
    private static readonly TimeSpan Delai = TimeSpan.FromSeconds(20);
    private readonly SiteFixture m_site;

    public SaisieFGReglementImportTests(SiteFixture site) => m_site = site;

    /// <summary>
    /// Opens a new connection for each call and reads every row. Columns are joined with "|" in
    /// invariant culture, so decimals keep a dot even after a test switches to fr-FR, e.g. a row
    /// (51200000, 'BQ', …, 125.00, 'C') becomes "51200000|BQ|…|125.00|C".
    /// </summary>
    private List<string> Lignes(string sql)
    {
        using var connexion = m_site.Connexion();
        var lignes = new List<string>();
        using var lecteur = new SqlCommand(sql, connexion).ExecuteReader();
        while (lecteur.Read()) lignes.Add(string.Join("|", Enumerable.Range(0, lecteur.FieldCount).Select(i => Convert.ToString(lecteur[i], System.Globalization.CultureInfo.InvariantCulture))));
        return lignes;
    }

    /// <summary>An open financial year for the current year, unless another test already made one.</summary>
    private void Exercice() => m_site.Sql($"IF NOT EXISTS (SELECT * FROM exercice_comptable WHERE ec_cloture IS NULL) INSERT INTO exercice_comptable (ec_id, ec_soc, ec_debut, ec_fin) VALUES (20, 1, '{DateTime.Today.Year}-01-01', '{DateTime.Today.Year}-12-31');");

    /// <summary>The site's services with "demo" signed in and the company settings loaded, as the layout does.</summary>
    private async Task<TestContext> Contexte(bool serveur = false)
    {
        var contexte = m_site.CreerContexte(serveur);
        // The HTTP context must be in place before sign-in and the settings loaders run on this
        // container.
        contexte.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = SiteFixture.ContexteHttp();
        // The result is discarded; only the service's construction happens here.
        contexte.Services.GetRequiredService<ParametresService>();
        // The sign-in key comes from a file under the fixture's root and is passed through as
        // read.
        string cle = File.ReadAllText(Path.Combine(SiteFixture.Racine, "stubs", "SqlServer", "demo_key.txt"));
        // Sign-in completes first and its result becomes the current user, so the settings reads
        // below run as "demo".
        await contexte.Services.GetRequiredService<UtilisateurService>().SetUtilisateur(
            await contexte.Services.GetRequiredService<AuthService>().SignInAsync("demo", "demo", cle, CancellationToken.None));
        var donnees = contexte.Services.GetRequiredService<IDataService>();
        var dialogues = contexte.Services.GetRequiredService<IDialogService>();
        await Parametrage.RecupParametrage(donnees, dialogues);
        await Societe.RecupSociete(donnees, dialogues, CancellationToken.None);
        // The site keeps the chart of accounts in memory once read; the accounts a test adds are read again.
        await BraleZo.Siteweb.Classe.Compta.PlanComptable.RecupererPlanComptableStatic(true, donnees, dialogues);
        return contexte;
    }

    /// <summary>
    /// The popover and dialog providers come before the page in the same tree, so any dialog or
    /// combo popup the page opens has a host. Sequence numbers 0–3 only order the four components.
    /// </summary>
    private static IRenderedFragment Afficher<T>(TestContext contexte) where T : IComponent => contexte.Render(b =>
    {
        b.OpenComponent<MudPopoverProvider>(0); b.CloseComponent();
        b.OpenComponent<MudDialogProvider>(1); b.CloseComponent();
        b.OpenComponent<SfDialogProvider>(2); b.CloseComponent();
        b.OpenComponent<T>(3); b.CloseComponent();
    });

    /// <summary>Waits for the element, then finds it again and acts on it in one renderer turn (no render in between).</summary>
    private static void Agir(IRenderedFragment page, Func<IElement> element, Action<IElement> action) => page.Agir(element, action, Delai);

    /// <summary>Clicks a button of the topmost dialog, or of the page when no dialog is open.</summary>
    private static void Cliquer(IRenderedFragment page, string texte) =>
        Agir(page, () => (page.FindAll(".mud-dialog-container, .e-dlg-container").LastOrDefault()?.QuerySelectorAll("button").AsEnumerable() ?? page.FindAll("button")).Last(b => b.TextContent.Trim().Contains(texte)), e => e.Click());

    /// <summary>
    /// Exact match on the trimmed cell text, so "40130000" cannot hit a longer number; the last
    /// match in document order is clicked.
    /// </summary>
    private static void ClicLigne(IRenderedFragment page, string texte) =>
        Agir(page, () => page.FindAll("td.e-rowcell").Last(c => c.TextContent.Trim() == texte), e => e.Click());

    /// <summary>
    /// Raises a change event with the whole value at once, unlike Cellule, which types key by key.
    /// </summary>
    private static void Champ(IRenderedFragment page, string selecteur, string valeur) =>
        Agir(page, () => page.Find(selecteur), e => e.Change(valeur));

    /// <summary>
    /// Payment of 125 for invoice 0042 by cheque 1001. Two rows must result: the bank credited and
    /// the supplier debited, both with the supplier name padded and followed by "Fa 0042".
    /// </summary>
    [Fact]
    public async Task UnReglementEstEnregistreSurLaBanqueChoisie()
    {
        Exercice();
        m_site.Sql("INSERT INTO plan_comptable (pc_poste, pc_intitule, pc_actif) VALUES (40130000, 'FOURNISSEUR REGL', 'O');");
        using var contexte = await Contexte();
        // The company's only bank (seed) is taken without asking.
        var page = Afficher<PageSaisieReglement>(contexte);
        // Picks the new supplier account in the chart of accounts list, then confirms it.
        ClicLigne(page, "40130000");
        Cliquer(page, "Valider");
        // Waiting for the bank label ensures the bank is set before any amount is typed.
        page.WaitForAssertion(() => Assert.Contains("BANQUE DEMO 51200000", page.Markup), Delai);
        Champ(page, "input#m_champ_montant", "125");
        Champ(page, "input#m_champ_fac", "0042");
        Champ(page, "input#m_champ_num_cheq", "1001");
        Cliquer(page, "Enregistrer");
        page.WaitForAssertion(() => Assert.Contains("Voulez vous saisir d'autres règlements", page.Markup), Delai);
        // Answers the "more payments?" question; the rows are read only after that answer.
        Cliquer(page, "Non");
        // Ordered by ec_id, so the bank line is written before the supplier line.
        Assert.Equal(new[] { "51200000|BQ|FOURNISSEUR REGL       Fa 0042|1001|125.00|C", "40130000|BQ|FOURNISSEUR REGL       Fa 0042|1001|125.00|D" },
            Lignes("SELECT ec_poste, ec_journal, ec_libelle, ec_ref, ec_montant, ec_deb_cred FROM ecriture_comptable WHERE ec_ref = '1001' ORDER BY ec_id"));
    }

    [Fact]
    public async Task LaSeuleBanqueEstPriseUneFoisLeChoixAffiche()
    {
        using var contexte = await Contexte(serveur: true);
        // No page here, only the two MudBlazor hosts; the dialog is opened directly through the
        // dialog service.
        var page = contexte.Render(b => { b.OpenComponent<MudPopoverProvider>(0); b.CloseComponent(); b.OpenComponent<MudDialogProvider>(1); b.CloseComponent(); });
        // Run through InvokeAsync so ShowAsync executes on the renderer's dispatcher.
        var choix = await page.InvokeAsync(() => contexte.Services.GetRequiredService<IDialogService>().ShowAsync<DialogChoixBanque>("Selection de la banque"));
        // The dialog closes by itself with the single bank as its result data; WaitAsync fails the
        // test after Delai instead of hanging.
        Assert.Equal("BANQUE DEMO", ((Classe.BanqueSociete)(await choix.Result.WaitAsync(Delai)).Data).Bs_nom);
        // Its render was complete (it took the keyboard) before it validated the only bank.
        Assert.Contains(contexte.JSInterop.Invocations["registerKeyEvents"], i => i.Arguments[0] is Microsoft.JSInterop.DotNetObjectReference<DialogChoixBanque>);
    }

    /// <summary>The bank picked in the bank guide settings stays picked, with its own guide and not the first bank's.</summary>
    [Fact]
    public async Task LeModeleDeBanqueSuitLaBanqueChoisie()
    {
        // A second bank 961 with its own guide. Guide 960 (bank 1) reads the label from column 3
        // and guide 961 from column 7, so the label field tells which guide is shown.
        m_site.Sql("INSERT INTO banque_societe (bs_id, bs_nom, bs_poste, bs_journal, bs_nom_complet) VALUES (961, 'BANQUE GUIDE', 51200961, 'BQ', 'BANQUE GUIDE');"
            + "INSERT INTO plan_comptable (pc_poste, pc_intitule, pc_actif) VALUES (51200961, 'BANQUE GUIDE', 'O');"
            + "INSERT INTO guide_saisie_banque (gsb_id, gsb_banque, gsb_compte, gsb_col_date, gsb_col_libelle, gsb_col_debit, gsb_col_credit, gsb_col_detail) VALUES (960, 1, 51200000, 2, 3, 4, 5, -1), (961, 961, 51200961, 2, 7, 8, 9, -1);");
        using var contexte = await Contexte();
        var page = contexte.Render(b => { b.OpenComponent<MudPopoverProvider>(0); b.CloseComponent(); b.OpenComponent<MudDialogProvider>(1); b.CloseComponent(); });
        await page.InvokeAsync(() => contexte.Services.GetRequiredService<IDialogService>().ShowAsync<DialogParamGuideBanque>("Modèle banque"));
        // The first bank is shown on opening; StartsWith because the field holds more than the
        // bank name.
        page.WaitForAssertion(() => Assert.StartsWith("BANQUE DEMO SAINT-DENIS", page.Find("input[placeholder='Sélectionner modèle banque']").GetAttribute("value")), Delai);
        // The finally block removes the second bank and both guides even when an assertion fails.
        try
        {
            Combo(page, "Sélectionner modèle banque", "BANQUE GUIDE", "BANQUE GUIDE");
            // "7" is guide 961's label column; guide 960 would show "3".
            page.WaitForAssertion(() => Assert.Equal("7", page.Find("#input_libelle").GetAttribute("value")), Delai);
            Assert.StartsWith("BANQUE GUIDE", page.Find("input[placeholder='Sélectionner modèle banque']").GetAttribute("value"));
        }
        // The other tests count on the company's only bank.
        finally { m_site.Sql("DELETE FROM guide_saisie_banque WHERE gsb_id IN (960, 961); DELETE FROM banque_societe WHERE bs_id = 961;"); }
    }

    /// <summary>Types <paramref name="valeur"/> key by key in the open cell and presses Enter, as a user moves along a line.</summary>
    private static void Cellule(IRenderedFragment page, string valeur)
    {
        // The input of the grid cell currently in batch edit.
        const string edition = "td.e-editedbatchcell input";
        // An empty string still goes through Taper and commits an empty cell, while null only
        // presses Enter, leaving the cell's current content.
        if (valeur != null) page.Taper(() => page.Find(edition), valeur, Delai);
        else Agir(page, () => page.Find(edition), e => e.KeyDown("Enter"));
    }

    /// <summary>Picks <paramref name="texte"/> in the combo box whose placeholder is <paramref name="champ"/>.</summary>
    private static void Combo(IRenderedFragment page, string champ, string saisie, string texte)
    {
        // Typing filters the list, so saisie can be part of the item, e.g. "Frais" to reach "Frais
        // généraux".
        Agir(page, () => page.Find($"input[placeholder='{champ}']"), e => e.Input(saisie));
        // The first item whose trimmed text equals texte is chosen by mouse-down.
        Agir(page, () => page.FindAll("li.e-list-item").First(l => l.TextContent.Trim() == texte), e => e.MouseDown());
    }

    /// <summary>
    /// Expense invoice 0042 with HT 120,50 and VAT 10,24; the supplier is credited 120.50 + 10.24 =
    /// 130.74.
    /// </summary>
    [Fact]
    public async Task UneFactureDeFraisGenerauxEstEnregistreeAvecSaTva()
    {
        Exercice();
        // VAT rate 1 is created only if no other test made it already.
        m_site.Sql("INSERT INTO plan_comptable (pc_poste, pc_intitule, pc_actif) VALUES (40150000, 'FOURNISSEUR FG', 'O'), (60630000, 'PETIT EQUIPEMENT', 'O');"
            + "IF NOT EXISTS (SELECT * FROM tva WHERE tva_id = 1) INSERT INTO tva (tva_id, tva_taux, tva_libelle) VALUES (1, 8.5, 'TVA 8,5');");
        // The site's culture (Program): amounts typed with a decimal comma.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
        using var contexte = await Contexte();
        // Supplier, entry type and piece number are set before "OK" opens the entry grid.
        var page = Afficher<PageSaisieFGImmo>(contexte);
        Combo(page, "Sélectionner le fournisseur", "FOURNISSEUR FG", "FOURNISSEUR FG");
        Combo(page, "Type de saisie", "Frais", "Frais généraux");
        Champ(page, "#num_piece", "0042");
        Cliquer(page, "OK");
        Cellule(page, "Perceuse atelier");
        // The expense account is picked in the chart of accounts dialog that the label cell opens.
        ClicLigne(page, "60630000");
        Cliquer(page, "Valider");
        Cellule(page, null);      // coefficient
        Cellule(page, "2");       // secteur: TVA récupérable
        Cellule(page, "120,50");  // HT
        Cellule(page, "10,24");   // TVA
        Cellule(page, "");        // libellé vide sur la nouvelle ligne : enregistrement
        // Confirms saving the line.
        Cliquer(page, "Oui");
        page.WaitForAssertion(() => Assert.Contains("Enregistrement effectué avec succès", page.Markup), Delai);
        Cliquer(page, "OK");
        Cliquer(page, "Enregistrer la facture");
        Cliquer(page, "Non");
        // The page numbers the entry itself, so its reference is read first and used to select
        // every line of the invoice.
        string num = Lignes("SELECT ec_ref FROM ecriture_comptable WHERE ec_journal = 'FG' AND ec_poste = 40150000")[0];
        // Label is the typed text plus piece number; the VAT line goes to 44566000 with "TVA " in
        // front.
        Assert.Equal(new[] { "40150000|Perceuse atelier 0042|130.74|C", "60630000|Perceuse atelier 0042|120.50|D", "44566000|TVA Perceuse atelier 0042|10.24|D" },
            Lignes($"SELECT ec_poste, ec_libelle, ec_montant, ec_deb_cred FROM ecriture_comptable WHERE ec_journal = 'FG' AND ec_ref = '{num}' ORDER BY ec_id"));
    }

    /// <summary>
    /// Fixed asset of HT 1000 and VAT 85 (8.5 % of 1000), TTC 1085, then paid through the payment
    /// dialog.
    /// </summary>
    [Fact]
    public async Task UneImmobilisationEstEnregistreeAvecSaFamillePuisSonReglement()
    {
        // The open year, the families, the VAT rates, the bank and the chart of accounts are the company's (seed).
        m_site.Sql("INSERT INTO plan_comptable (pc_poste, pc_intitule, pc_actif) VALUES (40160000, 'FOURNISSEUR IMMO', 'O');");
        using var contexte = await Contexte();
        var page = Afficher<PageSaisieFGImmo>(contexte);
        Combo(page, "Sélectionner le fournisseur", "FOURNISSEUR IMMO", "FOURNISSEUR IMMO");
        Combo(page, "Type de saisie", "Immo", "Immobilisation");
        Champ(page, "#num_piece", "0777");
        Cliquer(page, "OK");
        Cellule(page, "Ordinateur portable");
        ClicLigne(page, "MATERIEL INFORMATIQUE");
        Cliquer(page, "Valider");
        Cellule(page, null);      // coefficient
        Cellule(page, "2");       // secteur
        // The VAT cell is a combo: the rate is chosen in its list, then Enter on the combo commits
        // it.
        Agir(page, () => page.FindAll("li.e-list-item").First(l => l.TextContent.Trim() == "TVA 8,5"), e => e.MouseDown());
        Agir(page, () => page.Find("td.e-editedbatchcell .e-combobox"), e => e.KeyDown("Enter"));
        Cellule(page, "1000");    // HT
        Cellule(page, "85");      // TVA
        // Enter keeps the duration and code the family proposes; the immobilisation row below
        // expects duration 3 and code "Ordinateur".
        Cellule(page, null);      // durée de la famille
        Cellule(page, null);      // code immo proposé
        Cellule(page, "");        // ligne vide : enregistrement
        Cliquer(page, "Oui");
        page.WaitForAssertion(() => Assert.Contains("Enregistrement effectué avec succès", page.Markup), Delai);
        Cliquer(page, "OK");
        // F2: the invoice's payment, entered in the payment page opened as a dialog.
        Cliquer(page, "Enreg. + Saisie règlement");
        // The payment dialog opens already on the invoice's supplier.
        page.WaitForAssertion(() => Assert.Contains("40160000 : FOURNISSEUR IMMO", page.Markup), Delai);
        Champ(page, "input#m_champ_montant", "1085");
        Cliquer(page, "Enregistrer");
        page.WaitForAssertion(() => Assert.Contains("Le règlement a été enregistré avec succès.", page.Markup), Delai);
        Cliquer(page, "OK");
        Cliquer(page, "Non");
        string num = Lignes("SELECT ec_ref FROM ecriture_comptable WHERE ec_journal = 'FG' AND ec_poste = 40160000")[0];
        // The asset account 21830000 comes from the chosen family; its VAT goes to 44562000.
        Assert.Equal(new[] { "40160000|Ordinateur portable 0777|1085.00|C", "21830000|Ordinateur portable 0777|1000.00|D", "44562000|TVA Ordinateur portable 0777|85.00|D" },
            Lignes($"SELECT ec_poste, ec_libelle, ec_montant, ec_deb_cred FROM ecriture_comptable WHERE ec_journal = 'FG' AND ec_ref = '{num}' ORDER BY ec_id"));
        // TTC 1085, depreciable base 1000 (the HT), duration 3, VAT rate id 1 and the same
        // reference as the ledger entry.
        Assert.Equal(new[] { $"Ordinateur|Ordinateur portable|1085.00|1000.00|3|21830000|1|{num}" },
            Lignes("SELECT immo_code, immo_libelle_immo, immo_valeur_achat_ttc, immo_valeur_a_amortir, immo_duree, immo_imputation, immo_taux_tva, immo_reference FROM immobilisation WHERE immo_imputation = 21830000"));
        // The payment: bank credited and supplier debited for the full 1085.
        Assert.Equal(new[] { "51200000|1085.00|C", "40160000|1085.00|D" }, Lignes("SELECT ec_poste, ec_montant, ec_deb_cred FROM ecriture_comptable WHERE ec_journal = 'BQ' AND ec_libelle LIKE 'FOURNISSEUR IMMO%' ORDER BY ec_id"));
    }

    /// <summary>The import page with its columns mapped (A journal, B date, C libellé, D référence, E compte, F débit, G crédit) and <paramref name="lignes"/> imported as a file of that format.</summary>
    private static void Importer(IRenderedFragment page, string lignes, string format = "csv")
    {
        // Maps each field to a column letter; partie, intitule and let get an empty letter.
        foreach (var (champ, lettre) in new[] { ("journal", "A"), ("date", "B"), ("libelle", "C"), ("ref", "D"), ("compte", "E"), ("debit", "F"), ("credit", "G"), ("partie", ""), ("intitule", ""), ("let", "") })
            Champ(page, "#input_" + champ, lettre);
        // Adds a header row, then splits into lines and cells; empty lines, such as after a
        // trailing "\n", are dropped. Two data lines give 3 rows of 7 cells.
        var cellules = ("journal;date;libelle;ref;compte;debit;credit\n" + lignes).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(';')).ToList();
        var fichier = new MemoryStream();
        // Encoding.UTF8.GetBytes writes no byte-order mark.
        if (format == "csv") fichier.Write(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", cellules.Select(l => string.Join(";", l)))));
        else if (format == "xlsx")
        {
            using var classeur = new ClosedXML.Excel.XLWorkbook();
            var feuille = classeur.AddWorksheet("Ecritures");
            for (int l = 0; l < cellules.Count; l++)
                for (int c = 0; c < 7; c++) feuille.Cell(l + 1, c + 1).Value = l > 0 && c == 1 ? DateTime.Parse(cellules[l][c]) : l > 0 && c >= 4 ? double.Parse(cellules[l][c]) : cellules[l][c];
            // The stream is left at its end; ToArray below reads the whole buffer regardless.
            classeur.SaveAs(fichier);
        }
        else
        {
            // leaveOpen is true, so fichier stays usable once the archive is disposed. Disposal at
            // the end of this block runs writer first, then archive, which completes the entry
            // before ToArray.
            using var zip = new System.IO.Compression.ZipArchive(fichier, System.IO.Compression.ZipArchiveMode.Create, true);
            using var contenu = new StreamWriter(zip.CreateEntry("content.xml").Open());
            // Same typing rule as the xlsx branch: office date cells for column B and float cells
            // from column E on in data rows, text paragraphs otherwise.
            string Cellule(int l, int c, string v) => l > 0 && c == 1 ? $"<table:table-cell office:value-type=\"date\" office:date-value=\"{v}\"/>"
                : l > 0 && c >= 4 ? $"<table:table-cell office:value-type=\"float\" office:value=\"{v}\"/>" : $"<table:table-cell><text:p>{v}</text:p></table:table-cell>";
            contenu.Write("<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\"><office:body><office:spreadsheet><table:table>"
                + string.Concat(cellules.Select((ligne, l) => "<table:table-row>" + string.Concat(ligne.Select((v, c) => Cellule(l, c, v))) + "</table:table-row>"))
                + "<table:table-row table:number-rows-repeated=\"1000\"><table:table-cell table:number-columns-repeated=\"7\"/></table:table-row></table:table></office:spreadsheet></office:body></office:document-content>");
        }
        // The bytes are uploaded as "ecritures." followed by the format, e.g. ecritures.ods.
        page.FindComponent<Microsoft.AspNetCore.Components.Forms.InputFile>().UploadFiles(InputFileContent.CreateFromBinary(fichier.ToArray(), "ecritures." + format));
    }

    /// <summary>
    /// Each format has its own amount and uses the format as reference, so the rows of one run are
    /// found apart from the others'.
    /// </summary>
    [Theory]
    [InlineData("csv", 250)]
    [InlineData("xlsx", 260)]
    [InlineData("ods", 270)]
    public async Task UnFichierEquilibreEstImporteEtEnregistre(string format, int montant)
    {
        Exercice();
        // Journal IP and both accounts are created only by the first run.
        m_site.Sql("IF NOT EXISTS (SELECT * FROM journal_comptable WHERE jc_code = 'IP') INSERT INTO journal_comptable (jc_code, jc_intitule, jc_actif) VALUES ('IP', 'IMPORT', 'O');"
            + "IF NOT EXISTS (SELECT * FROM plan_comptable WHERE pc_poste = 62260000) INSERT INTO plan_comptable (pc_poste, pc_intitule, pc_actif) VALUES (62260000, 'HONORAIRES IMPORT', 'O'), (40170000, 'FOURNISSEUR IMPORT', 'O');");
        using var contexte = await Contexte();
        var page = Afficher<PageImportationFichierCSV>(contexte);
        string jour = DateTime.Today.ToString("yyyy-MM-dd");
        // One debit and one credit of the same amount, so the file balances.
        Importer(page, $"IP;{jour};Honoraires {format};{format};6226;{montant};0\nIP;{jour};Honoraires {format};{format};4017;0;{montant}\n", format);
        page.WaitForAssertion(() => Assert.Contains("2 lignes importées: 0 erreurs trouvées", page.Markup), Delai);
        Cliquer(page, "OK");
        Cliquer(page, "Enregistrer les lignes");
        Cliquer(page, "OUI");
        page.WaitForAssertion(() => Assert.Contains("Enregistrement effectué avec succès", page.Markup), Delai);
        // Short accounts are stored on eight digits: 6226 becomes 62260000.
        Assert.Equal(new[] { $"62260000|Honoraires {format}|{montant}.00|D", $"40170000|Honoraires {format}|{montant}.00|C" },
            Lignes($"SELECT ec_poste, ec_libelle, ec_montant, ec_deb_cred FROM ecriture_comptable WHERE ec_journal = 'IP' AND ec_ref = '{format}' ORDER BY ec_id"));
    }

    /// <summary>With "D" as the C/D setting, every line is a debit read from the mapped debit column.</summary>
    [Fact]
    public async Task LeSensImposeLitLeMontantDansSaColonne()
    {
        Exercice();
        using var contexte = await Contexte();
        var page = Afficher<PageImportationFichierCSV>(contexte);
        string jour = DateTime.Today.ToString("yyyy-MM-dd");
        // "D" in the C/D field makes every line a debit; the two debits 90 + 35 against no credit
        // give the difference of 125.
        Champ(page, "#input_cd", "D");
        Importer(page, $"IR;{jour};Frais debit;R1;6227;90;0\nIR;{jour};Frais debit;R1;6226;35;0\n");
        // The finally block clears the C/D field even when the wait fails.
        try { page.WaitForAssertion(() => Assert.Contains("Différence =125", page.Markup), Delai); }
        finally { Champ(page, "#input_cd", ""); }
    }

    /// <summary>
    /// Two problems are found at different steps. The debit 90 against the credit 80 is caught on
    /// import, while account 4999 is only reported when saving.
    /// </summary>
    [Fact]
    public async Task UnFichierDesequilibreAvecUnCompteInconnuEstSignale()
    {
        Exercice();
        m_site.Sql("IF NOT EXISTS (SELECT * FROM plan_comptable WHERE pc_poste = 62270000) INSERT INTO plan_comptable (pc_poste, pc_intitule, pc_actif) VALUES (62270000, 'FRAIS ACTES', 'O'), (40180000, 'FOURNISSEUR ACTES', 'O');");
        using var contexte = await Contexte();
        var page = Afficher<PageImportationFichierCSV>(contexte);
        string jour = DateTime.Today.ToString("yyyy-MM-dd");
        Importer(page, $"IQ;{jour};Frais actes;A1;6227;90;0\nIQ;{jour};Frais actes;A1;4999;0;80\n");

        // 90 − 80 = 10, shown first, before the import count.
        page.WaitForAssertion(() => Assert.Contains("Différence =10", page.Markup), Delai);
        Cliquer(page, "OK");
        page.WaitForAssertion(() => Assert.Contains("2 lignes importées: 1 erreurs trouvées", page.Markup), Delai);
        Cliquer(page, "OK");
        // Saving is refused with the balance message.
        Cliquer(page, "Enregistrer les lignes");
        Cliquer(page, "OUI");
        // The refusal comes from the difference, before any account check.
        page.WaitForAssertion(() => Assert.Contains("PROBLEME EQUILIBRE ECRITURES", page.Markup), Delai);
        Cliquer(page, "OK");
        // Balanced, the unknown account is then reported.
        Importer(page, $"IQ;{jour};Frais actes;A1;6227;90;0\nIQ;{jour};Frais actes;A1;4999;0;90\n");
        page.WaitForAssertion(() => Assert.Contains("2 lignes importées: 0 erreurs trouvées", page.Markup), Delai);
        Cliquer(page, "OK");
        Cliquer(page, "Enregistrer les lignes");
        Cliquer(page, "OUI");
        page.WaitForAssertion(() => Assert.Contains("Erreur numero de compte inexistant au plan comptable :  Compte: 49990000 ligne: 2", page.Markup), Delai);
        Cliquer(page, "OK");
        // Both refusals left nothing written to journal IQ.
        Assert.Empty(Lignes("SELECT ec_id FROM ecriture_comptable WHERE ec_journal = 'IQ'"));
        // The account is corrected in the grid through the chart of accounts, then the file saves.
        Agir(page, () => page.FindAll("td.e-rowcell").Last(c => c.TextContent.Trim() == "49990000"), e => e.DoubleClick());
        Cellule(page, "4018");
        ClicLigne(page, "40180000");
        Cliquer(page, "Valider");
        Cliquer(page, "Enregistrer les lignes");
        Cliquer(page, "OUI");
        page.WaitForAssertion(() => Assert.Contains("Enregistrement effectué avec succès", page.Markup), Delai);
        // Saved at last: the expense debited and the corrected supplier credited for 90 each.
        Assert.Equal(new[] { "62270000|90.00|D", "40180000|90.00|C" }, Lignes("SELECT ec_poste, ec_montant, ec_deb_cred FROM ecriture_comptable WHERE ec_journal = 'IQ' ORDER BY ec_id"));

    }
}
