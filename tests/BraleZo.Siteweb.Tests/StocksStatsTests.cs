using AngleSharp.Dom;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Pages.Statistiques;
using BraleZo.Siteweb.Components.Pages.Stocks.Stocks;
using BraleZo.Siteweb.Services;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using Syncfusion.Blazor.Popups;

namespace BraleZo.Siteweb.Tests;

/// <summary>Purchase entry, purchase invoice list and sales statistics per period.</summary>
[Collection("site")]
public class StocksStatsTests : IClassFixture<SiteFixture>
{
    private static readonly TimeSpan Delai = TimeSpan.FromSeconds(20);
    private readonly SiteFixture m_site;

    public StocksStatsTests(SiteFixture site)
    {
        m_site = site;
        // Supplier, families, VAT rate, articles with their reference and stock, as the back-office writes them.
        m_site.Sql(@"IF NOT EXISTS (SELECT 1 FROM personne WHERE pers_id=9501) BEGIN
              INSERT INTO personne (pers_id, pers_nom, pers_prenom) VALUES (9501, 'FOURNI', 'EST');
              INSERT INTO fournisseur (fourn_id, fourn_pers, fourn_poste, fourn_echeance, fourn_actif) VALUES (9501, 9501, 40195010, 30, 'O');
              INSERT INTO tva (tva_id, tva_taux, tva_libelle) VALUES (95, 20, 'TVA 20');
              INSERT INTO famille (fam_id, fam_libelle, fam_poste_produit, fam_poste_charge) VALUES (951, 'EPICERIE E', 70795100, 60795100);
              INSERT INTO famille (fam_id, fam_libelle, fam_poste_produit, fam_poste_charge) VALUES (952, 'BOISSONS E', 70795200, 60795200);
              INSERT INTO article (art_id, art_libelle, art_famille, art_puaht, art_pruht, art_puvttc, art_tva, art_code_gestion, art_actif, art_type, art_valeur_stk, art_coeff_port, art_rayon, art_util, art_date_creation)
                VALUES (9511, 'CAFE E', 951, 2.5, 2.5, 5, 95, 'O', 'O', 'N', 5, 1, 0, 1, '2025-01-01');
              INSERT INTO article (art_id, art_libelle, art_famille, art_puaht, art_pruht, art_puvttc, art_tva, art_code_gestion, art_actif, art_type, art_valeur_stk, art_coeff_port, art_rayon, art_util, art_date_creation)
                VALUES (9512, 'JUS E', 952, 1, 1, 3, 95, 'O', 'O', 'N', 0, 1, 0, 1, '2025-01-01');
              INSERT INTO ref_article (ra_art, ra_id, ra_ref) VALUES (9511, 1, 'E-CAFE');
              INSERT INTO ref_article (ra_art, ra_id, ra_ref) VALUES (9512, 1, 'E-JUS');
              INSERT INTO article (art_id, art_libelle, art_famille, art_puaht, art_pruht, art_puvttc, art_tva, art_code_gestion, art_actif, art_type, art_valeur_stk, art_coeff_port, art_rayon, art_util, art_date_creation)
                VALUES (9513, 'THE E', 951, 2.5, 2.5, 5, 95, 'O', 'O', 'N', 0, 1, 0, 1, '2025-01-01');
              INSERT INTO ref_article (ra_art, ra_id, ra_ref) VALUES (9513, 1, 'E-THE');
              INSERT INTO stock_article (sa_stock, sa_art, sa_qte) VALUES (1, 9513, 0);
              INSERT INTO stock_article (sa_stock, sa_art, sa_qte) VALUES (1, 9511, 2);
              INSERT INTO stock_article (sa_stock, sa_art, sa_qte) VALUES (1, 9512, 0);
            END");
        m_site.Sql("IF NOT EXISTS (SELECT 1 FROM stock WHERE stk_id=1) INSERT INTO stock (stk_id, stk_libelle, stk_ordre) VALUES (1, 'MAGASIN', 1)");
        m_site.Sql("IF NOT EXISTS (SELECT 1 FROM exercice_comptable WHERE ec_cloture IS NULL) INSERT INTO exercice_comptable (ec_id, ec_soc, ec_debut, ec_fin) VALUES (95, 1, @d, @f)",
            ("@d", new DateTime(DateTime.Today.Year, 1, 1)), ("@f", new DateTime(DateTime.Today.Year, 12, 31)));
    }

    private object Valeur(string sql)
    {
        using var connexion = m_site.Connexion();
        return new SqlCommand(sql, connexion).ExecuteScalar();
    }

    /// <summary>The rows of <paramref name="sql"/>, fields joined with '|', numbers without trailing zeros, rows with ';'.</summary>
    private string Lignes(string sql)
    {
        using var connexion = m_site.Connexion();
        using var lecteur = new SqlCommand(sql, connexion).ExecuteReader();
        var lignes = new List<string>();
        while (lecteur.Read())
            lignes.Add(string.Join("|", Enumerable.Range(0, lecteur.FieldCount).Select(i => lecteur.GetValue(i) switch
            {
                decimal d => d.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                object o => o.ToString()
            })));
        return string.Join(";", lignes);
    }

    /// <summary>"demo" signed in, company and settings loaded as the layout does, then the page's address.</summary>
    private async Task<TestContext> Contexte(string url)
    {
        var contexte = m_site.CreerContexte();
        contexte.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = SiteFixture.ContexteHttp();
        contexte.Services.GetRequiredService<ParametresService>();
        string cle = File.ReadAllText(Path.Combine(SiteFixture.Racine, "stubs", "SqlServer", "demo_key.txt"));
        await contexte.Services.GetRequiredService<UtilisateurService>().SetUtilisateur(
            await contexte.Services.GetRequiredService<AuthService>().SignInAsync("demo", "demo", cle, CancellationToken.None));
        var donnees = contexte.Services.GetRequiredService<IDataService>();
        var dialogues = contexte.Services.GetRequiredService<IDialogService>();
        await Parametrage.RecupParametrage(donnees, dialogues);
        await Societe.RecupSociete(donnees, dialogues, CancellationToken.None);
        contexte.Services.GetRequiredService<NavigationManager>().NavigateTo(url);
        return contexte;
    }

    private static IRenderedFragment Afficher<T>(TestContext contexte) where T : IComponent => Afficher(contexte, typeof(T));

    private static IRenderedFragment Afficher(TestContext contexte, Type type) => contexte.Render(b =>
    {
        b.OpenComponent<MudPopoverProvider>(0); b.CloseComponent();
        b.OpenComponent<MudDialogProvider>(1); b.CloseComponent();
        b.OpenComponent<SfDialogProvider>(2); b.CloseComponent();
        b.OpenComponent(3, type); b.CloseComponent();
    });

    /// <summary>The purchase entry page, looked up by name: it joins the build together with DialogConfFacture (Compta area).</summary>
    private static Type PageSaisieAchat() =>
        typeof(PageFacturesAchat).Assembly.GetType("BraleZo.Siteweb.Components.Pages.Stocks.Stocks.PageSaisieAchat")
        ?? throw new InvalidOperationException("PageSaisieAchat n'est pas dans la compilation du site.");

    /// <summary>Waits for the element, then finds it again and acts on it in one renderer turn (no render in between).</summary>
    private static void Faire(IRenderedFragment page, Func<IElement> trouver, Action<IElement> action) => page.Agir(trouver, action, Delai);

    /// <summary>Answers the Syncfusion message whose text contains <paramref name="texte"/>.</summary>
    private static void Repondre(IRenderedFragment page, string texte, bool oui) => Faire(page,
        () => page.FindAll(".e-dlg-service").Last(d => d.TextContent.Contains(texte)).QuerySelector(oui ? ".e-dlg-ok" : ".e-dlg-cancel"), e => e.Click());

    private static void Choisir(IRenderedFragment page, int combo, string texte)
    {
        Faire(page, () => page.FindAll("input[role=combobox]")[combo], e => e.Input(texte));
        Faire(page, () => page.FindAll("li.e-list-item").First(li => li.TextContent.Contains(texte)), e => e.MouseDown());
    }

    /// <summary>Waits for the grid's next cell editor of <paramref name="colonne"/> (the page selects its text through JS when it
    /// opens: the n-th opening of a column is the n-th "select" call for it), types <paramref name="valeur"/> and presses Enter.</summary>
    private static void Editer(TestContext contexte, IRenderedFragment page, Dictionary<string, int> ouverts, string colonne, string valeur)
    {
        int n = ouverts[colonne] = ouverts.GetValueOrDefault(colonne) + 1;
        page.WaitForAssertion(() => Assert.True(contexte.JSInterop.Invocations.Count(i => i.Identifier == "select" && (string)i.Arguments[0] == colonne) >= n), Delai);
        if (valeur != null) page.Taper(() => page.Find("#grid input.form-control"), valeur, Delai);
        else Entree(page, "#grid input.form-control");
    }

    private static void Entree(IRenderedFragment page, string selecteur) =>
        Faire(page, () => page.Find(selecteur), e => e.KeyDown(new KeyboardEventArgs { Key = "Enter", Code = "Enter" }));

    /// <summary>Header of an invoice from the test supplier, one line (reference, quantity; HT as the page computes it unless
    /// <paramref name="htLigne"/> is typed, TTC as the page computes it), then Enter on the next empty reference, which validates the document.
    /// A further document on the same page passes the editor openings (<paramref name="ouverts"/>) of the ones before.</summary>
    private static void Saisir(TestContext contexte, IRenderedFragment page, string piece, string ht, string tva, string reference, string qte, string htLigne = null,
        Dictionary<string, int> ouverts = null)
    {
        Choisir(page, 0, "FOURNI EST");
        Choisir(page, 1, "FACTURE");
        Faire(page, () => page.Find("#num_piece"), e => e.Change(piece));
        Faire(page, () => page.Find("#ht_saisie"), e => e.Change(ht));
        Faire(page, () => page.Find("#tva_saisie"), e => e.Change(tva));
        // Enter on the TVA total opens the first line; each Enter moves to the next cell.
        Entree(page, "#tva_saisie");
        ouverts ??= new Dictionary<string, int>();
        Editer(contexte, page, ouverts, "Reference", reference);
        Editer(contexte, page, ouverts, "Qte", qte);
        Editer(contexte, page, ouverts, "HT", htLigne);
        // A typed HT gives another purchase price: the article's card keeps its own.
        if (htLigne != null) Repondre(page, "Modification prix d'achat", false);
        Editer(contexte, page, ouverts, "TTC", null);
        Editer(contexte, page, ouverts, "Reference", null);
    }

    [Fact]
    public async Task SaisieAchatEnregistreLaFactureEtLaRouvre()
    {
        using TestContext contexte = await Contexte("/saisie_achat");
        IRenderedFragment page = Afficher(contexte, PageSaisieAchat());

        Saisir(contexte, page, "0042", "10,00", "2", "E-CAFE", "4");
        Repondre(page, "FOURNI EST", true);
        Repondre(page, "Enregistrement effectué", true);
        Faire(page, () => page.FindAll("button").First(b => b.TextContent.Contains("\"F1\"")), e => e.Click());
        Repondre(page, "autres saisies", false);
        page.WaitForAssertion(() => Assert.Contains(contexte.JSInterop.Invocations, i => i.Identifier == "window.close"), Delai);

        int id = Convert.ToInt32(Valeur("SELECT fa_id FROM facture_achat WHERE fa_fournisseur=9501 AND fa_ref_fac='0042'"));
        int enr = Convert.ToInt32(Valeur($"SELECT fa_enregistrement FROM facture_achat WHERE fa_id={id}"));
        Assert.True(enr > 10000);
        Assert.Equal("F|10|2|1|1", Lignes($"SELECT fa_doc, fa_total_ht, fa_total_tva, fa_util, fa_stock FROM facture_achat WHERE fa_id={id}"));
        Assert.Equal("1|9511|4|10|2", Lignes($"SELECT ea_ligne, ea_art, ea_qte, ea_ht, ea_tva FROM elem_achat WHERE ea_fac={id}"));
        // Stock and stock value of the article move with the receipt.
        Assert.Equal("6|15", Lignes("SELECT sa_qte, art_valeur_stk FROM stock_article JOIN article ON art_id=sa_art WHERE sa_art=9511 AND sa_stock=1"));
        // Purchase journal: supplier credited with TTC, VAT and the family's charge account debited.
        Assert.Equal("40195010|C|12;44566000|D|2;60795100|D|10",
            Lignes($"SELECT ec_poste, ec_deb_cred, ec_montant FROM ecriture_comptable WHERE ec_journal='AC' AND ec_ref='{enr}' ORDER BY ec_poste"));

        // Reopened from the invoice list's link: read-only, with its title and line.
        using TestContext visu = await Contexte($"/saisie_achat?id={id}&type=F");
        IRenderedFragment page2 = Afficher(visu, PageSaisieAchat());
        page2.WaitForAssertion(() => Assert.Contains("Facture " + enr, page2.Markup), Delai);
        page2.WaitForAssertion(() => Assert.Contains("CAFE E", page2.Find("#grid tr.e-row").TextContent), Delai);
        Assert.True(page2.Find("#num_piece").HasAttribute("disabled"));
        Assert.Contains("Contre-passer", page2.Markup);
    }

    [Fact]
    public async Task SaisieAchatCalculeLeTTCDuHTTapeAvecSesDecimales()
    {
        // The site's culture (Program): amounts typed with a decimal comma.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
        using TestContext contexte = await Contexte("/saisie_achat");
        IRenderedFragment page = Afficher(contexte, PageSaisieAchat());

        // 1,25 x 2.50 gives 3.13 HT; 7,10 typed over it gives 8.52 TTC at 20 %, so the header's 1,42 of VAT matches.
        Saisir(contexte, page, "0044", "7,10", "1,42", "E-THE", "1,25", "7,10");
        Repondre(page, "FOURNI EST", true);
        Repondre(page, "Enregistrement effectué", true);

        Assert.Equal("1.25|7.1|1.42", Lignes("SELECT ea_qte, ea_ht, ea_tva FROM elem_achat JOIN facture_achat ON fa_id=ea_fac WHERE fa_ref_fac='0044'"));
    }

    /// <summary>After a validated invoice, "autres saisies" starts a new document: the next invoice is saved beside the first.</summary>
    [Fact]
    public async Task SaisieAchatEnchaineUneAutreFactureSansEcraserLaPremiere()
    {
        using TestContext contexte = await Contexte("/saisie_achat");
        IRenderedFragment page = Afficher(contexte, PageSaisieAchat());
        var ouverts = new Dictionary<string, int>();

        // Amounts no other invoice of the day has (the page warns of a likely duplicate).
        Saisir(contexte, page, "0045", "5", "1", "E-THE", "2", ouverts: ouverts);
        Repondre(page, "FOURNI EST", true);
        Repondre(page, "Enregistrement effectué", true);
        Faire(page, () => page.FindAll("button").First(b => b.TextContent.Contains("\"F1\"")), e => e.Click());
        Repondre(page, "autres saisies", true);
        Saisir(contexte, page, "0046", "15", "3", "E-THE", "6", ouverts: ouverts);
        Repondre(page, "FOURNI EST", true);
        Repondre(page, "Enregistrement effectué", true);

        Assert.Equal("0045|5;0046|15", Lignes("SELECT fa_ref_fac, fa_total_ht FROM facture_achat WHERE fa_ref_fac IN ('0045', '0046') ORDER BY fa_ref_fac"));
    }

    [Fact]
    public async Task SaisieAchatRefuseUnTotalHTDifferentDesLignes()
    {
        using TestContext contexte = await Contexte("/saisie_achat");
        IRenderedFragment page = Afficher(contexte, PageSaisieAchat());

        // 2 x 1.00 gives 2.00 HT on the lines, against 3.00 typed on the header.
        Saisir(contexte, page, "0043", "3", "0,40", "E-JUS", "2");
        Repondre(page, "FOURNI EST", true);
        Repondre(page, "Le montant HT saisi est différent du montant calculé", true);

        Assert.Equal(0, Convert.ToInt32(Valeur("SELECT COUNT(*) FROM facture_achat WHERE fa_ref_fac='0043'")));
        Assert.Equal("0", Lignes("SELECT sa_qte FROM stock_article WHERE sa_art=9512"));
    }

    [Fact]
    public async Task ListeFacturesAchatOuvreLaFactureChoisie()
    {
        m_site.Sql(@"IF NOT EXISTS (SELECT 1 FROM facture_achat WHERE fa_id=9590)
              INSERT INTO facture_achat (fa_id, fa_fournisseur, fa_date_facture, fa_date_saisie, fa_total_ht, fa_total_tva, fa_doc, fa_util, fa_ref_fac, fa_enregistrement, fa_stock)
              VALUES (9590, 9501, @d, @d, 50, 10, 'F', 1, '7777', 99590, 1)", ("@d", DateTime.Today));
        using TestContext contexte = await Contexte("/factures_achat?mode=F");
        IRenderedFragment page = Afficher<PageFacturesAchat>(contexte);

        Func<IElement> ligne = () => page.FindAll("#grid tr.e-row").Single(tr => tr.TextContent.Contains("7777"));
        page.WaitForAssertion(() => Assert.Contains("FOURNI EST", ligne().TextContent), Delai);
        Assert.Contains("99590", ligne().TextContent);
        Faire(page, () => ligne().QuerySelector("td"), e => e.DoubleClick());
        page.WaitForAssertion(() => Assert.Contains(contexte.JSInterop.Invocations,
            i => i.Identifier == "OuvrirOnglet" && (string)i.Arguments[0] == "/saisie_achat?id=9590&type=F"), Delai);
    }

    [Fact]
    public async Task StatsVentesPeriodeParFamilleEtArticle()
    {
        // Two tickets of a closed register in May 2017, as the till writes its sales.
        m_site.Sql(@"IF NOT EXISTS (SELECT 1 FROM caisse WHERE cais_id=9501) BEGIN
              INSERT INTO caisse (cais_id, cais_fin, cais_arrete) VALUES (9501, '2017-05-15T20:00:00', 'O');
              INSERT INTO vente (v_caisse, v_date, v_art, v_libelle, v_famille, v_qte, v_pruht, v_ht, v_tva, v_remise, v_ctva, v_util)
                VALUES (9501, '2017-05-15T10:00:00', 9511, 'CAFE E', 951, 2, 5, 10, 2, 0, 95, 1);
              INSERT INTO vente (v_caisse, v_date, v_art, v_libelle, v_famille, v_qte, v_pruht, v_ht, v_tva, v_remise, v_ctva, v_util)
                VALUES (9501, '2017-05-15T11:00:00', 9512, 'JUS E', 952, 1, 2, 5, 1, 0, 95, 1);
            END");
        using TestContext contexte = await Contexte("/stats_periode_1");
        IRenderedFragment page = Afficher<PageStatsVentesPeriode>(contexte);

        Faire(page, () => page.Find("#date_deb"), e => e.Change("01/05/2017"));
        Faire(page, () => page.Find("#date_fin"), e => e.Change("31/05/2017"));
        Entree(page, "#date_fin");

        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("#grid tr.e-row").Count), Delai);
        string texte = page.Markup.Replace('\u00a0', ' ').Replace('\u202f', ' ');
        Assert.Contains("CA HT : 15,00 €", texte);
        Assert.Contains("TTC : 18,00 €", texte);
        Assert.Contains("TVA : 3,00 €", texte);
        Assert.Contains("Total revient HT : 7,00 €", texte);
        Assert.Contains("Marge : 8,00 €", texte);
        Assert.Contains("% Marque (Marge/CA HT) : 53,33", texte);
        Assert.Contains("EPICERIE E", page.FindAll("#grid tr.e-row")[1].TextContent);

        // The per-article detail under each family.
        Faire(page, () => page.FindAll(".mud-chip").First(c => c.TextContent.Contains("Détail")), e => e.Click());
        page.WaitForAssertion(() => Assert.Contains("E-CAFE", page.Markup), Delai);
        Assert.Contains("E-JUS", page.Markup);
    }

    [Fact]
    public async Task StatsVentesPeriodeLaisseLesVentesEnCompteHorsDuHT()
    {
        // A register of June 2017: a cash sale and a sale charged to a company's account.
        m_site.Sql(@"IF NOT EXISTS (SELECT 1 FROM caisse WHERE cais_id=9502) BEGIN
              INSERT INTO caisse (cais_id, cais_fin, cais_arrete) VALUES (9502, '2017-06-15T20:00:00', 'O');
              INSERT INTO vente (v_caisse, v_date, v_art, v_libelle, v_famille, v_qte, v_pruht, v_ht, v_tva, v_remise, v_ctva, v_util, v_imput)
                VALUES (9502, '2017-06-15T10:00:00', 9511, 'CAFE E', 951, 2, 5, 10, 2, 0, 95, 1, NULL);
              INSERT INTO vente (v_caisse, v_date, v_art, v_libelle, v_famille, v_qte, v_pruht, v_ht, v_tva, v_remise, v_ctva, v_util, v_imput)
                VALUES (9502, '2017-06-15T11:00:00', 9511, 'CAFE E', 951, 5, 12, 62.5, 12.5, 0, 95, 1, 41100002);
            END");
        using TestContext contexte = await Contexte("/stats_periode_1");
        IRenderedFragment page = Afficher<PageStatsVentesPeriode>(contexte);

        Faire(page, () => page.Find("#date_deb"), e => e.Change("01/06/2017"));
        Faire(page, () => page.Find("#date_fin"), e => e.Change("30/06/2017"));
        Entree(page, "#date_fin");

        page.WaitForAssertion(() => Assert.Contains("CA HT : 10,00 €", page.Markup.Replace('\u00a0', ' ').Replace('\u202f', ' ')), Delai);
        Assert.Contains("TVA : 2,00 €", page.Markup.Replace('\u00a0', ' ').Replace('\u202f', ' '));
    }
}
