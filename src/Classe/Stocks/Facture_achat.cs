/*
 * Loads, saves, reverses and re-assigns supplier purchase documents. Invoices and credit notes
 * live in facture_achat; delivery notes live in bon_livraison, and the queries alias their bl_
 * columns onto the same fa_ names. Each static finder builds one SQL text per document type, and
 * on failure shows an error dialog and returns null. Enregistrer and ContrePasser each run in one
 * data-service transaction: they write the header and lines, then move stock and post balanced
 * entries in the AC journal. Both need Lignes filled and the static family list available, and
 * ChangerFourn later moves the posted supplier entry to another supplier's account.
 */
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Stocks.Articles;
using BraleZo.Siteweb.Services;
using ClosedXML.Excel;
using Dapper;
using ExcelDataReader;
using Microsoft.Data.SqlClient;
using MudBlazor;
using System.Collections;
using System.Data;
using System.Reflection.Emit;
using static iTextSharp.text.pdf.events.IndexEvents;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace BraleZo.Siteweb.Classe.Stocks
{
    /// <summary>
    /// One purchase document header with its lines. The same shape also carries delivery notes,
    /// whose bl_ columns the queries below alias to the fa_ names.
    /// </summary>
    public class Facture_achat
    {
        /// <summary>
        /// Key in facture_achat, or in bon_livraison when Fa_doc is "B". A value of zero or below
        /// makes Enregistrer allocate the highest existing id plus one.
        /// </summary>
        public int Fa_id { get; set; }
        public int Fa_fournisseur { get; set; }
        /// <summary>
        /// Supplier display name, filled only by the queries as the person's last name, a space and
        /// the first name.
        /// </summary>
        public string Lib_fourn { get; set; }
        /// <summary>
        /// Must be set before Enregistrer validates a document that gets accounting entries,
        /// because the supplier entry takes its account and name from here. ContrePasser reloads it
        /// from the static supplier list itself.
        /// </summary>
        public Fournisseur Fourn { get; set; }
        public DateTime Fa_date_facture { get; set; }
        public DateTime Fa_date_saisie { get; set; }
        /// <summary>
        /// Expected total excluding tax. On validation, the per-bucket line totals must add up to
        /// exactly this value or the whole transaction is rolled back.
        /// </summary>
        public decimal Fa_total_ht { get; set; }
        /// <summary>
        /// Tax total, posted on its own to account 44566000 when nonzero. Added to Fa_total_ht it
        /// gives the amount posted on the supplier's account.
        /// </summary>
        public decimal Fa_total_tva { get; set; }
        /// <summary>
        /// Document type code. "B" selects the delivery-note tables and "A" reverses stock and
        /// account sides. "P", "R" and "I" move no stock, and "B", "P" and "I" post no accounting.
        /// </summary>
        public string Fa_doc { get; set; }
        public int Fa_util { get; set; }
        /// <summary>
        /// Login of Fa_util, filled only by the queries that return validated documents.
        /// </summary>
        public string Util_login { get; set; }
        public string Fa_ref_fac { get; set; }
        /// <summary>
        /// Registration number. It is null or 0 when unassigned, negative for drafts saved by
        /// Enregistrer, and taken from Calculer_num_fac_achat once validated. The list queries
        /// treat values above 10000 as validated, and its text form becomes the ec_ref of the
        /// accounting entries.
        /// </summary>
        public int? Fa_enregistrement { get; set; }
        /// <summary>
        /// Stock id, matched against sa_stock and ps_stock whenever quantities move.
        /// </summary>
        public int Fa_stock { get; set; }
        /// <summary>
        /// Enregistrer writes null to fa_tva whatever this property holds.
        /// </summary>
        public string Fa_tva { get; set; }

        /// <summary>
        /// Lines stored in elem_achat or elem_bon. Entries whose Article is null are skipped by
        /// every loop, and ContrePasser needs at least one entry to read the highest line number.
        /// </summary>
        public List<LigneAchat> Lignes { get; set; }
        /// <summary>
        /// Récupérer toutes les factures ou BL non validé
        /// </summary>
        /// <returns></returns>
        public static async Task<List<Facture_achat>> RecupererDocsNonValides(string type, IDataService dataService, IDialogService dialogService)
        {
            // Picks one of three SQL texts by type. "B" reads unvalidated delivery notes, "F"
            // reads unregistered invoices and credit notes, and any other value uses the first
            // text with its @type filter. Results are sorted oldest first; on any exception the
            // error dialog is shown and null is returned.
            try
            {
                // Default text, used for every type other than "B" and "F".
                string stentete = "select f.* , p.pers_nom+' '+p.pers_prenom as Lib_fourn from facture_achat as f " +
                    " join fournisseur on fa_fournisseur=fourn_id join personne as p on pers_id=fourn_pers " +
                    " where fa_enregistrement is null or fa_enregistrement<10000 " +
                    " and fa_doc=@type  " +
                    "  order by fa_date_facture asc ";
                if (type == "B")
                {
                    // Delivery notes hold the same data under bl_ names, so each column is aliased
                    // to its fa_ name to fill Facture_achat, with fa_doc forced to "B". A note
                    // counts as unvalidated while bl_saisi is null or anything but 'O', the value
                    // Enregistrer writes on validation. No registration number is selected, so
                    // Fa_enregistrement stays null.
                    stentete = "select   " +
                        "  bl_id as fa_id ,bl_fournisseur as fa_fournisseur,bl_date_bon as fa_date_facture,bl_date_saisie as fa_date_saisie " +
                        " ,bl_total_ht as fa_total_ht ,bl_total_tva as fa_total_tva ,bl_util as fa_util ,bl_ref_bon as fa_ref_fac ,bl_stock as fa_stock " +
                        " , p.pers_nom+' '+p.pers_prenom as Lib_fourn" +
                        " , 'B'  as fa_doc from bon_livraison  " +
                        "  join fournisseur on bl_fournisseur=fourn_id join personne as p on pers_id=fourn_pers " +
                        " where bl_saisi is null or bl_saisi<>'O'  " +
                        "  order  by bl_date_bon asc ";
                }
                if (type == "F")
                {
                    // Invoices ("F") and credit notes ("A") together, kept while fa_enregistrement
                    // is null or below 10000. That range includes the negative draft numbers
                    // Enregistrer hands out.
                    stentete = "select f.* , p.pers_nom+' '+p.pers_prenom as Lib_fourn from facture_achat as f " +
                    " join fournisseur on fa_fournisseur=fourn_id join personne as p on pers_id=fourn_pers " +
                    " where (fa_enregistrement is null or fa_enregistrement<10000) " +
                    " and ( fa_doc='F' or fa_doc='A')  " +
                    "  " +
                    "  order by fa_date_facture asc ";
                }
                // The anonymous object always supplies @type, even to the texts that do not
                // reference it.
                IEnumerable<Facture_achat> lst = await dataService.QueryAsync<Facture_achat>(stentete, new
                {
                    type
                });
                // A null result from the data service is passed on as null rather than an empty
                // list.
                if (lst == null) return null;
                return lst.ToList();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, ("Erreur"), ex.ToString(), false, true);
                return null;
            }

        }
        /// <summary>
        /// Récupérer toutes les factures / BL  validé
        /// </summary>
        /// <returns></returns>
        public static async Task<List<Facture_achat>> RecupererDocsValides(string type, IDataService dataService, IDialogService dialogService)
        {
            // Counterpart of RecupererDocsNonValides for validated documents, sorted newest first,
            // with the user login joined in from utilisateur. Only "B" changes the text: every
            // other type reads all facture_achat rows numbered above 10000, whatever their fa_doc.
            try
            {
                string stentete = "select f.* , p.pers_nom+' '+p.pers_prenom as Lib_fourn, util_login from facture_achat as f  " +
                    " join fournisseur on fa_fournisseur=fourn_id join personne as p on pers_id=fourn_pers " +
                    " join utilisateur on util_id=fa_util " +
                    " where fa_enregistrement > 10000    " +
                    " " +
                    "  order by fa_date_facture desc ";

                if (type == "B")
                {
                    // Validated delivery notes are those with bl_saisi = 'O'. The inner join on
                    // utilisateur leaves out any note whose bl_util matches no user, and the same
                    // holds for fa_util in the default text.
                    stentete = "select   " +
                        "  bl_id as fa_id ,bl_fournisseur as fa_fournisseur,bl_date_bon as fa_date_facture,bl_date_saisie as fa_date_saisie " +
                        " ,bl_total_ht as fa_total_ht ,bl_total_tva as fa_total_tva ,bl_util as fa_util ,bl_ref_bon as fa_ref_fac ,bl_stock as fa_stock " +
                        " , p.pers_nom+' '+p.pers_prenom as Lib_fourn" +
                        ",util_login " +
                        " , 'B'  as fa_doc from bon_livraison  " +
                        "  join fournisseur on bl_fournisseur=fourn_id join personne as p on pers_id=fourn_pers " +
                        " join utilisateur on util_id=bl_util " +
                        " where  bl_saisi='O'   " +
                        "  order  by bl_date_bon desc ";
                }
                IEnumerable<Facture_achat> lst = await dataService.QueryAsync<Facture_achat>(stentete, new
                {
                    type
                });
                if (lst == null) return null;
                return lst.ToList();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, ("Erreur"), ex.ToString(), false, true);
                return null;
            }

        }
        /// <summary>
        /// Récupérer les factures / BL de la période validé
        /// </summary>
        /// <returns></returns>
        public static async Task<List<Facture_achat>> RecupererDocsValidesPeriode(string type, DateTime debut, DateTime fin, IDataService dataService, IDialogService dialogService)
        {
            // Same selection as RecupererDocsValides, limited to a window on the document date.
            // The window is half-open: rows at or after debut and strictly before fin are kept. To
            // cover a whole month, pass midnight of its first day and midnight of the next month's
            // first day; a row stamped late on the last day is then still included.
            try
            {
                string stentete = "select f.* , p.pers_nom+' '+p.pers_prenom as Lib_fourn , u.util_login from facture_achat as f  " +
                    " join fournisseur on fa_fournisseur=fourn_id join personne as p on pers_id=fourn_pers  " +
                    " join utilisateur as u on util_id=fa_util " +
                    " where fa_enregistrement > 10000 " +
                    " and  fa_date_facture>=@deb and fa_date_facture<@fin  " +
                    "  order by fa_date_facture desc ";

                if (type == "B")
                {
                    stentete = "select   " +
                        "  bl_id as fa_id ,bl_fournisseur as fa_fournisseur,bl_date_bon as fa_date_facture,bl_date_saisie as fa_date_saisie " +
                        " ,u.util_login " +
                        " ,bl_total_ht as fa_total_ht ,bl_total_tva as fa_total_tva ,bl_util as fa_util ,bl_ref_bon as fa_ref_fac ,bl_stock as fa_stock " +
                        " , p.pers_nom+' '+p.pers_prenom as Lib_fourn" +
                        " , 'B'  as fa_doc from bon_livraison  " +
                        "  join fournisseur on bl_fournisseur=fourn_id join personne as p on pers_id=fourn_pers " +
                        " join utilisateur  as u on util_id=bl_util " +
                        " where  bl_saisi='O'  and bl_date_bon>=@deb and bl_date_bon<@fin   " +
                        "  order  by bl_date_bon desc ";
                }
                // deb is the SQL name for debut. type is sent, but neither text references it.
                IEnumerable<Facture_achat> lst = await dataService.QueryAsync<Facture_achat>(stentete, new
                {
                    type,
                    deb = debut,
                    fin
                });
                if (lst == null) return null;
                return lst.ToList();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, ("Erreur"), ex.ToString(), false, true);
                return null;
            }

        }
        /// <summary>
        /// Méthode pour enregistrer la facture  : Retour un tuple  avec  ok  true  si tout est ok false sinon   et le code des tables stocks et factures après enregistrement
        /// </summary>
        /// <param name="valider"></param>
        /// <returns></returns>
        public async Task<(bool ok, int ref_doc, int? num_doc_fac)> Enregistrer(bool valider, IDataService dataService,
            IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            // Saves the document, and also validates it when valider is true. Numbering happens
            // before any write: a new id if needed, then either a final registration number or a
            // negative draft number. One transaction then upserts the header and replaces the
            // lines, and on validation adds stock moves and AC journal entries, committing only if
            // the bucket totals match Fa_total_ht. Returns ok, the id and the registration number,
            // and every failure path shows a dialog.
            try
            {
                bool ok = true;
                if (!ok) { return (false, Fa_id, Fa_enregistrement); }
                string stentete = "";
                string st = "";
                string stdellignes = "";
                string stinsligne = "";
                // A new document takes the highest id in its own table plus one. With ids up to 41
                // the next is 42; for an empty table the case expression turns a null max into 0,
                // giving 1. This read runs before the transaction begins below.
                if (Fa_id <= 0)
                {
                    if (Fa_doc == "B")
                    {
                        st = "select case when max(bl_id) is null then 0 else max(bl_id) end from Bon_livraison ";
                    }
                    else
                    {
                        st = "select case when max(fa_id) is null then 0 else max(fa_id) end from facture_achat ";
                    }

                    IEnumerable<int> result = await dataService.QueryAsync<int>(st, null);
                    Fa_id = result.First() + 1;
                }
                // Upsert on the id: the first save inserts the row and later saves overwrite every
                // header column. bl_fac is left null on insert and untouched on update.
                if (Fa_doc == "B")
                {
                    stentete = " if not exists (select bl_id from  bon_livraison where bl_id=@id ) " +
                        " insert into bon_livraison (bl_id,bl_fournisseur,bl_date_bon,bl_date_saisie,bl_total_ht ,bl_total_tva,bl_util,bl_ref_bon,bl_fac,bl_saisi,bl_stock) " +
                        " values (@id,@fourn,@date_doc,@date_saisie,@total_ht,@total_tva,@util,@ref_doc,null,@bl_saisi,@stock) " +
                        "  else " +
                        " update bon_livraison set   bl_fournisseur=@fourn,bl_date_bon=@date_doc,bl_date_saisie=@date_saisie,bl_total_ht=@total_ht, " +
                        " bl_total_tva=@total_tva,bl_util=@util,bl_ref_bon=@ref_doc,bl_saisi=@bl_saisi,bl_stock=@stock where  bl_id=@id ";
                }
                else
                {
                    // Same upsert on facture_achat. fa_enregistrement takes the value settled in
                    // the valider branch below, because the header statement only runs after that
                    // branch.
                    stentete = " if not exists (select fa_id from facture_achat where fa_id=@id ) " +
                        " insert into facture_achat (fa_id,fa_fournisseur,fa_date_facture,fa_date_saisie,fa_total_ht, " +
                        " fa_total_tva,fa_doc,fa_util,fa_ref_fac,fa_enregistrement,fa_stock,fa_tva) " +
                        " values (@id,@fourn,@date_doc,@date_saisie,@total_ht, @total_tva,@fa_doc,@util,@ref_doc,@fa_enregistrement,@stock,@fa_tva) " +
                        "  else " +
                        " update  facture_achat  set  fa_fournisseur=@fourn,fa_date_facture=@date_doc,fa_date_saisie=@date_saisie,fa_total_ht=@total_ht, " +
                        " fa_total_tva=@total_tva,fa_util=@util,fa_ref_fac=@ref_doc,fa_enregistrement=@fa_enregistrement,fa_stock=@stock,fa_tva=@fa_tva " +
                        " where fa_id=@id ";
                }
                // Validating anything but a delivery note takes the final number from
                // Calculer_num_fac_achat for the invoice date. A zero or negative result stops
                // here with (false, Fa_id, 0). Nothing has been written to the database yet, but
                // Fa_id and Fa_enregistrement on this object already hold the new values.
                if (valider)
                {
                    if (Fa_doc != "B")
                    {
                        int result = await EcritureComptable.Calculer_num_fac_achat((DateTime)Fa_date_facture, dataService, dialogService);
                        Fa_enregistrement = result;
                        if (Fa_enregistrement == null || Fa_enregistrement <= 0)
                        {
                            await ClassErreur.AfficheErreur(dialogService, ("Erreur"), "Probleme calcul numéro facture Achat . Enregistrement annulé...", false, true);
                            return (false, Fa_id, 0);
                        }
                    }
                }
                else
                {
                    if (Fa_doc != "B")
                    {
                        // An unvalidated save keeps any number it already has; otherwise it takes
                        // one below the lowest negative number in use. With -5 and -3 present the
                        // draft gets -6. With none, the case expression yields -1 and the draft
                        // gets -2.
                        if (Fa_enregistrement == null || Fa_enregistrement == 0)
                        {
                            st = "select case when min(fa_enregistrement) is null then -1 else min(fa_enregistrement) end from facture_achat where fa_enregistrement<0  ";
                            IEnumerable<int> result = await dataService.QueryAsync<int>(st, null);
                            Fa_enregistrement = result.First() - 1;
                        }
                    }
                }
                // Lines are saved by deleting every row of the document and inserting the current
                // list. A removed line therefore disappears, and line numbers are taken from
                // Num_ligne as they stand.
                if (Fa_doc == "B")
                {
                    stdellignes = "delete from elem_bon where eb_bon=@id";
                    stinsligne = " insert into elem_bon (eb_bon,eb_qte,eb_ht,eb_tva,eb_art,eb_ref,eb_ligne,eb_ecotaxe,eb_colis) " +
                                 " values (@id,@qte,@ht,@tva,@art,@ref,@ligne,@ecotaxe,@colis) ";
                }
                else
                {
                    stdellignes = "delete from elem_achat where ea_fac=@id";
                    stinsligne = "insert into elem_achat (ea_fac,ea_qte,ea_ht,ea_tva,ea_art,ea_ref,ea_ligne,ea_ecotaxe,ea_colis) " +
                                 " values (@id,@qte,@ht,@tva,@art,@ref,@ligne,@ecotaxe,@colis) ";
                }
                // One parameter set shared by the header upsert and the line delete, each of which
                // uses a subset of these names. bl_saisi becomes 'O' only when validating, which
                // is what moves a delivery note into the validated queries.
                Dictionary<string, object> params_entete = new Dictionary<string, object>
                    {
                        { "id", Fa_id },
                        { "fourn", Fa_fournisseur },
                        { "date_doc", Fa_date_facture },
                        { "date_saisie", Fa_date_saisie },
                        { "total_ht", Fa_total_ht },
                        { "total_tva", Fa_total_tva },
                        { "util", Fa_util },
                        { "ref_doc", Fa_ref_fac },
                        { "bl_saisi", valider ? "O" : null },
                        { "stock", Fa_stock },
                         { "fa_enregistrement", Fa_enregistrement },
                         { "fa_tva", null },
                         {"fa_doc",  Fa_doc },
                    };
                // Reused for every line and stock statement. The loops overwrite art, qte, ht and
                // the other per-line keys before each call, while id, stock and datef stay fixed.
                // valht and puaht are filled only when an article's stock value is reset.
                Dictionary<string, object> params_ligne = new Dictionary<string, object>
                    {
                        { "id", Fa_id },
                        { "ligne", null},
                        {"art" ,null },
                        {"ref" ,null },
                        {"qte" ,null },
                        {"ht" ,null },
                        {"tva" ,null },
                        {"ecotaxe" ,null },
                        {"colis" ,null },
                        { "stock", Fa_stock },
                        { "datef", Fa_date_facture },
                        {"valht" ,null },
                        {"puaht" ,null }
                    };
                // From here on every write passes m_currentTransaction, so the header, lines,
                // stock moves and entries commit or roll back together.
                await dataService.BeginTransactionAsync();
                await dataService.ExecuteAsync(stentete, m_cancellationToken, params_entete, dataService.m_currentTransaction);
                await dataService.ExecuteAsync(stdellignes, m_cancellationToken, params_entete, dataService.m_currentTransaction);
                foreach (LigneAchat l in Lignes)
                {
                    if (l.Article != null)
                    {
                        params_ligne["ligne"] = l.Num_ligne;
                        params_ligne["art"] = l.Article.Art_id;
                        params_ligne["ref"] = null;
                        params_ligne["qte"] = l.Qte;
                        params_ligne["ht"] = l.HT;
                        // Line tax is derived as TTC minus HT, so a line of 120 TTC on 100 HT
                        // stores 20.
                        params_ligne["tva"] = l.TTC - l.HT;
                        params_ligne["ecotaxe"] = null;
                        params_ligne["colis"] = null;
                        await dataService.ExecuteAsync(stinsligne, m_cancellationToken, params_ligne, dataService.m_currentTransaction);
                    }
                }
                if (valider)
                {
                    // HT totals per accounting bucket. The key joins the article family and tax
                    // code with "_": family 12 with code 1 gives "12_1", and lines of 100 and 50
                    // in it sum to 150. An article of type "C" uses its label as key instead. The
                    // table is filled only for types other than "P", "R" and "I".
                    Hashtable tab_familles = new Hashtable();
                    if (Fa_doc != "P" && Fa_doc != "R" && Fa_doc != "I")
                    {
                        foreach (LigneAchat l in Lignes)
                        {
                            if (l.Article != null)
                            {
                                string st_l = l.Article.Art_famille + "_" + l.Article.Art_tva;
                                if (l.Article.Art_type == "C") { st_l = l.Article.Art_libelle; }
                                if (tab_familles.ContainsKey(st_l))
                                {
                                    tab_familles[st_l] = Convert.ToDecimal(tab_familles[st_l]) + l.HT;
                                }
                                else { tab_familles.Add(st_l, l.HT); }
                                params_ligne["art"] = l.Article.Art_id;
                                params_ligne["qte"] = l.Qte;
                                params_ligne["ht"] = l.HT;
                                // Articles whose code gestion is "N" still feed the buckets but
                                // move no stock.
                                if (l.Article.Art_code_gestion != "N")
                                {
                                    // For documents other than credit notes, stock value normally
                                    // grows by the line HT. The article's total quantity over all
                                    // stocks is read first, to decide whether to revalue it
                                    // instead.
                                    if (Fa_doc != "A")
                                    {
                                        string stock_article = "select sum(sa_qte) as nb from stock_article where sa_art=@art";
                                        IEnumerable<decimal> l_stock = await dataService.QueryAsync<decimal>(stock_article, new { art = l.Article.Art_id });
                                        decimal somme = 0;
                                        if (l_stock != null)
                                        {
                                            somme = l_stock.First();
                                        }
                                        string st_sql = "update article set art_valeur_stk=art_valeur_stk+@ht where art_id=@art";
                                        // Type "C" articles, and any article whose total stock is
                                        // zero or below, get a fresh unit price and stock value.
                                        // The price is HT over Qte, rounded to 6 places away from
                                        // zero; the value is that price times the quantity after
                                        // receipt. Example: HT 100 for Qte 8 gives 12.5, and with
                                        // -2 already in stock the value becomes (8 - 2) × 12.5 =
                                        // 75. A zero Qte makes the division throw, ending in the
                                        // catch and its rollback.
                                        if (l.Article.Art_type == "C" || somme <= 0)
                                        {
                                            st_sql = "update article set art_valeur_stk=@valht,art_pruht=@puaht where art_id=@art";
                                            Decimal puaht = (Decimal)l.HT;
                                            puaht = Math.Round((Decimal)puaht / (Decimal)l.Qte, 6, MidpointRounding.AwayFromZero);
                                            params_ligne["valht"] = (l.Qte + somme) * puaht;
                                            params_ligne["puaht"] = puaht;
                                        }
                                        await dataService.ExecuteAsync(st_sql, m_cancellationToken, params_ligne, dataService.m_currentTransaction);
                                        // The quantity is added to this stock only. The
                                        // position_stock rows for this article and stock dated on
                                        // or after the invoice date also gain the quantity and the
                                        // HT; if no such row exists, nothing changes there.
                                        string st_sql2 = "update stock_article set sa_qte=sa_qte+@qte where sa_art=@art and sa_stock=@stock";
                                        await dataService.ExecuteAsync(st_sql2, m_cancellationToken, params_ligne, dataService.m_currentTransaction);
                                        string st_sql5 = " update position_stock set ps_qte=ps_qte+@qte,ps_valeur=ps_valeur+@ht where ps_art=@art and ps_stock=@stock and ps_date>=@datef";
                                        await dataService.ExecuteAsync(st_sql5, m_cancellationToken, params_ligne, dataService.m_currentTransaction);
                                    }
                                    else
                                    {
                                        // A credit note returns goods, so quantity and stock value
                                        // go down by the line amounts. The position row dated on
                                        // or after the invoice date is decreased, or created with
                                        // a negative quantity and value when none exists.
                                        string st_sql = "update stock_article set sa_qte=sa_qte-@qte where sa_art=@art and sa_stock=@stock";
                                        await dataService.ExecuteAsync(st_sql, m_cancellationToken, params_ligne, dataService.m_currentTransaction);
                                        string st_sql2 = "update article set art_valeur_stk=art_valeur_stk-@ht where art_id=@art";
                                        await dataService.ExecuteAsync(st_sql2, m_cancellationToken, params_ligne, dataService.m_currentTransaction);
                                        string st_sql5 = " if exists (select ps_art from position_stock where ps_art=@art and ps_stock=@stock and ps_date>=@datef) " +
                                            " update position_stock set ps_qte=ps_qte-@qte,ps_valeur=ps_valeur-@ht where ps_art=@art and ps_stock=@stock and ps_date>=@datef " +
                                            " else insert into position_stock (ps_art,ps_stock,ps_qte,ps_valeur) values (@art,@stock,-@qte,-@ht) ";
                                        await dataService.ExecuteAsync(st_sql5, m_cancellationToken, params_ligne, dataService.m_currentTransaction);
                                    }
                                }
                            }
                        }
                    }
                    // Accounting is posted for every type except "B", "P" and "I". A type "R"
                    // document reaches here with an empty bucket table, because its lines were
                    // skipped above, so the check against Fa_total_ht passes only when that total
                    // is zero.
                    if (Fa_doc != "B" && Fa_doc != "P" && Fa_doc != "I")
                    {
                        // Refreshes Famille.Liste_familles_static, which the bucket loop reads for
                        // each family's label and charge account.
                        await Famille.RecupererFamillesStatic(false, dataService, dialogService);
                        // One insert reused for every entry of this document; ec_date_piece
                        // receives the same value as ec_date_ecr.
                        string st_gene = "insert into ecriture_comptable  (ec_poste,ec_date_ecr,ec_journal,ec_code_ana,ec_libelle, " +
                            " ec_ref,ec_montant,ec_deb_cred,ec_lettrage,ec_date_let,ec_util, " +
                            " ec_date_util,ec_exo_cpt,ec_ag,ec_lt,ec_date_valid,ec_num_ecr,ec_date_piece ) " +
                            " values (@ec_poste,@ec_date_ecr,@ec_journal,@ec_code_ana,@ec_libelle, " +
                            " @ec_ref,@ec_montant,@ec_deb_cred,@ec_lettrage,@ec_date_let,@ec_util, " +
                            " @ec_date_util,@ec_exo_cpt,@ec_ag,@ec_lt,@ec_date_valid,@ec_num_ecr,@ec_date_ecr )";

                        // Creates the chart-of-accounts row the first time an account is posted,
                        // using intitule as its title.
                        string stplan = "if not exists( select pc_poste from plan_comptable  where pc_poste=@ec_poste) begin " +
                            "insert into plan_comptable (pc_poste, pc_intitule) values(@ec_poste,@intitule) end";
                        // Fields shared by every entry of this document: journal AC, the invoice
                        // date, the user and the current time. poste, libelle, montant and
                        // deb_cred are set before each insert.
                        Dictionary<string, object> params_ecr = new Dictionary<string, object>
                            {
                                { "ec_journal", "AC" },
                                { "ec_date_ecr", Fa_date_facture },
                                { "ec_ag", null },
                                { "ec_poste", null },
                                { "ec_code_ana", null },
                                { "ec_libelle", null },
                                { "ec_ref", null },
                                { "ec_montant", null },
                                { "ec_deb_cred",null },
                                { "ec_lettrage", null },
                                { "ec_date_let", null },
                                { "ec_util", Fa_util },
                                { "ec_date_util", DateTime.Now },
                                { "ec_exo_cpt", null },
                                { "ec_lt", null },
                                { "ec_date_valid", null },
                                { "ec_num_ecr", null },
                                { "ec_id", null },
                                { "intitule", null },
                        };
                        // Every entry carries the registration number as text in ec_ref and shares
                        // one ec_ag group number, which ties the supplier, tax and bucket lines
                        // together. ChangerFourn finds the supplier entry again through this
                        // ec_ref.
                        params_ecr["ec_ref"] = Fa_enregistrement.ToString();
                        int id = await EcritureComptable.Calculer_num_ecriture_Ec_ag(dataService, dialogService);
                        params_ecr["ec_ag"] = id;
                        // The supplier entry carries the total including tax, posted on the
                        // supplier's own account.
                        decimal montant = Fa_total_ht + Fa_total_tva;
                        params_ecr["ec_poste"] = Fourn.Fourn_poste;
                        // The label is the supplier name, cut to 22 characters when a reference
                        // follows, then " Fa " and the reference. Fa_ref_fac must not be null,
                        // because Trim is called on it.
                        string st_lib = Fourn.Nom_fourn;
                        if (Fa_ref_fac.Trim().Length > 0)
                        {
                            if (st_lib.Length > 22) { st_lib = st_lib.Substring(0, 22); }
                            st_lib += " Fa " + Fa_ref_fac;
                        }
                        params_ecr["ec_libelle"] = st_lib;
                        // The stored amount is always positive and the sign only picks the side.
                        // An invoice of 100 HT plus 20 tax credits the supplier 120 and a credit
                        // note debits it; an invoice totalling -120 debits 120 instead.
                        if (montant >= 0)
                        {
                            if (Fa_doc == "A")
                            {
                                params_ecr["ec_deb_cred"] = "D";
                                params_ecr["ec_montant"] = montant;
                            }
                            else
                            {
                                params_ecr["ec_deb_cred"] = "C";
                                params_ecr["ec_montant"] = montant;
                            }
                        }
                        else
                        {
                            if (Fa_doc == "A")
                            {
                                params_ecr["ec_deb_cred"] = "C";
                                params_ecr["ec_montant"] = -montant;
                            }
                            else
                            {
                                params_ecr["ec_deb_cred"] = "D";
                                params_ecr["ec_montant"] = -montant;
                            }
                        }
                        await dataService.ExecuteAsync(st_gene, m_cancellationToken, params_ecr, dataService.m_currentTransaction);
                        // Tax is posted on the side opposite the supplier. 20 of tax is a debit on
                        // an invoice and a credit on a credit note, and a negative tax flips the
                        // side with a positive amount. No tax entry is made when the tax is zero.
                        if (Fa_total_tva != 0)
                        {
                            params_ecr["ec_poste"] = 44566000;
                            if (Fa_total_tva > 0)
                            {
                                if (Fa_doc == "A")
                                {
                                    params_ecr["ec_deb_cred"] = "C";
                                    params_ecr["ec_montant"] = Fa_total_tva;
                                }
                                else
                                {
                                    params_ecr["ec_deb_cred"] = "D";
                                    params_ecr["ec_montant"] = Fa_total_tva;
                                }
                            }
                            else
                            {
                                if (Fa_doc == "A")
                                {
                                    params_ecr["ec_deb_cred"] = "D";
                                    params_ecr["ec_montant"] = -Fa_total_tva;
                                }
                                else
                                {
                                    params_ecr["ec_deb_cred"] = "C";
                                    params_ecr["ec_montant"] = -Fa_total_tva;
                                }
                            }
                            await dataService.ExecuteAsync(st_gene, m_cancellationToken, params_ecr, dataService.m_currentTransaction);
                        }
                        // Each nonzero bucket becomes one entry on the side opposite the supplier:
                        // debit for invoices and credit for credit notes, swapped for negative
                        // sums. Its signed sum is also added to totht for the final check.
                        decimal totht = 0;
                        foreach (string cle in tab_familles.Keys)
                        {
                            if (Convert.ToDecimal(tab_familles[cle]) != 0)
                            {
                                totht += Convert.ToDecimal(tab_familles[cle]);
                                if (Convert.ToDecimal(tab_familles[cle]) < 0)
                                {
                                    if (Fa_doc != "A")
                                    {
                                        params_ecr["ec_montant"] = (-Convert.ToDecimal(tab_familles[cle]));
                                        params_ecr["ec_deb_cred"] = "C";
                                    }
                                    else
                                    {
                                        params_ecr["ec_montant"] = (-Convert.ToDecimal(tab_familles[cle]));
                                        params_ecr["ec_deb_cred"] = "D";
                                    }
                                }
                                else
                                {
                                    if (Fa_doc != "A")
                                    {
                                        params_ecr["ec_montant"] = (Convert.ToDecimal(tab_familles[cle]));
                                        params_ecr["ec_deb_cred"] = "D";
                                    }
                                    else
                                    {
                                        params_ecr["ec_montant"] = (Convert.ToDecimal(tab_familles[cle]));
                                        params_ecr["ec_deb_cred"] = "C";
                                    }
                                }
                                // The key, cut to 30 characters, becomes the entry title. Keys
                                // equal to one of the labels listed next get a fixed account. Only
                                // type "C" articles can produce such keys, since every other key
                                // contains "_".
                                st_lib = cle;
                                st_lib = st_lib.Substring(0, Math.Min(30, st_lib.Length));
                                // à supprimer plus tard après modif des certains carburants dans les libelle famille
                                if (st_lib == "GAZOLE")
                                { params_ecr["ec_poste"] = 60700102; }
                                else if (st_lib == "SANS PLOMB")
                                { params_ecr["ec_poste"] = 60700103; }
                                else if (st_lib == "GAZOLE NON ROUTIER" || st_lib == "GNR")
                                { params_ecr["ec_poste"] = 60700106; }
                                else if (st_lib == "ADBLUE")
                                { params_ecr["ec_poste"] = 60700109; }
                                else if (st_lib == "GO BLEU")
                                { params_ecr["ec_poste"] = 60700107; }
                                else if (st_lib == "SP BLEU")
                                { params_ecr["ec_poste"] = 60700108; }
                                else
                                {
                                    // Any other key is split at its first "_" into family id and
                                    // tax code. A key without "_", such as a type "C" label
                                    // missing from the list above, makes Substring throw and ends
                                    // in the catch. The family must also exist in the static list,
                                    // or First throws in the same way.
                                    int cpt = cle.IndexOf("_");
                                    string st_fam = cle.Substring(0, cpt);
                                    string st_tva = cle.Substring(cpt + 1, cle.Length - cpt - 1);
                                    st_lib = Famille.Liste_familles_static.Where(x => x.Fam_id == Convert.ToInt32(st_fam)).First().Fam_libelle;
                                    st_lib = st_lib.Substring(0, Math.Min(30, st_lib.Length));
                                    // A family with no charge account aborts validation. The
                                    // transaction is rolled back, the dialog names the family, and
                                    // (false, Fa_id, 0) is returned.
                                    int? num = Famille.Liste_familles_static.Where(x => x.Fam_id == Convert.ToInt32(st_fam)).First().Fam_poste_charge;
                                    if (num == null)
                                    {
                                        if (dataService.m_currentTransaction != null) { dataService.RollbackTransaction(); }
                                        await ClassErreur.AfficheErreur(dialogService, ("Erreur"), "Un article  est de la famille : " + st_lib + " et il n'y a pas de poste de charge définie sur celle-ci.\nEnregistrement en compta annulé !", false, true);
                                        return (false, Fa_id, 0);
                                    }
                                    // The first digit of the charge account gates the tax code. An
                                    // account starting with a digit below 6 is accepted only with
                                    // tax code 0: one beginning with 2 and code 1 is refused,
                                    // while one beginning with 6 takes any code.
                                    string st_conv = num.ToString();
                                    if (st_conv.Trim() != "")
                                    {
                                        int l = Convert.ToInt32(st_conv.Substring(0, 1));
                                        if (l < 6 && Convert.ToInt16(st_tva) != 0)
                                        {
                                            if (dataService.m_currentTransaction != null) { dataService.RollbackTransaction(); }
                                            await ClassErreur.AfficheErreur(dialogService, ("Erreur"), "Vous ne pouvez avoir un article avec code TVA différent de EXO pour un poste de charge différent de 6 !", false, true);
                                            return (false, Fa_id, 0);
                                        }
                                        params_ecr["ec_poste"] = Convert.ToInt32(st_conv);
                                    }
                                    else
                                    {
                                        if (dataService.m_currentTransaction != null) { dataService.RollbackTransaction(); }
                                        await ClassErreur.AfficheErreur(dialogService, ("Erreur"), "Un article  est de la famille : " + st_lib + " et il n'y a pas de poste de charge définie sur celle-ci.\nEnregistrement en compta annulé !", false, true);
                                        return (false, Fa_id, 0);
                                    }
                                }
                                // intitule is read only by the chart-of-accounts insert; it holds
                                // the family label, or the key itself for the fixed-label
                                // accounts.
                                params_ecr["intitule"] = st_lib;
                                await dataService.ExecuteAsync(stplan, m_cancellationToken, params_ecr, dataService.m_currentTransaction);
                                await dataService.ExecuteAsync(st_gene, m_cancellationToken, params_ecr, dataService.m_currentTransaction);
                            }
                        }
                        // Balance check: the bucket sums must equal Fa_total_ht exactly, for
                        // example buckets of 150 and 30 against a header of 180. Otherwise
                        // everything written in this transaction is undone.
                        if (totht != Fa_total_ht)
                        {
                            dataService.RollbackTransaction();
                            await ClassErreur.AfficheErreur(dialogService, ("Erreur"), "Problème calcul totaux HT différent du total HT saisi !", false, true);
                            return (false, Fa_id, 0);
                        }
                    }
                    else
                    {
                        // Documents without accounting take their id as registration number. This
                        // happens after the header was written, so the value reaches the caller
                        // only through the returned tuple.
                        Fa_enregistrement= Fa_id;
                    }
                }
                // Reached when not validating, or when validation passed every check.
                dataService.CommitTransaction();
                return (true, Fa_id, Fa_enregistrement);
            }
            catch (Exception e)
            {
                // Any exception, including a failed SQL statement, rolls back, shows the full
                // exception text, and returns the current id and number.
                dataService.RollbackTransaction();
                await ClassErreur.AfficheErreur(dialogService, ("Erreur"), e.ToString(), false, true);
                return (false, Fa_id, Fa_enregistrement);
            }

        }
        /// <summary>
        /// Récupérer la facture num enregistrement
        /// </summary>
        /// <returns></returns>
        public static async Task<Facture_achat> RecupererFacNumEnregistrement(int num_enr, IDataService dataService, IDialogService dialogService)
        {
            // Looks up a document by registration number in facture_achat only; delivery notes are
            // not searched. No match gives null through FirstOrDefault, and if several rows share
            // the number, the first row the query returns is kept.
            try
            {
                string stentete = "select f.* , p.pers_nom+' '+p.pers_prenom as Lib_fourn from facture_achat as f " +
                    " join fournisseur on fa_fournisseur=fourn_id join personne as p on pers_id=fourn_pers " +
                    " where fa_enregistrement=@enr ";
                IEnumerable<Facture_achat> lst = await dataService.QueryAsync<Facture_achat>(stentete, new { enr = num_enr });
                if (lst == null) return null;
                return lst.FirstOrDefault();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, ("Erreur"), ex.ToString(), false, true);
                return null;
            }
        }
        /// <summary>
        /// Récupérer la facture ou le BL par son id
        /// </summary>
        /// <returns></returns>
        public static async Task<Facture_achat> RecupererFacId(int id, string type, IDataService dataService, IDialogService dialogService)
        {
            // Loads one header by id from facture_achat, or from bon_livraison with the same
            // column aliases when type is "B". Lignes is not filled, and an unknown id yields
            // null.
            try
            {
                string stentete = "select f.* , p.pers_nom+' '+p.pers_prenom as Lib_fourn from facture_achat as f " +
                    " join fournisseur on fa_fournisseur=fourn_id join personne as p on pers_id=fourn_pers " +
                    " where fa_id=@id ";
                if (type == "B")
                {
                    stentete = "select   " +
                        "  bl_id as fa_id ,bl_fournisseur as fa_fournisseur,bl_date_bon as fa_date_facture,bl_date_saisie as fa_date_saisie " +
                        " ,bl_total_ht as fa_total_ht ,bl_total_tva as fa_total_tva ,bl_util as fa_util ,bl_ref_bon as fa_ref_fac ,bl_stock as fa_stock " +
                        " , p.pers_nom+' '+p.pers_prenom as Lib_fourn , 'B'  as fa_doc from bon_livraison  " +
                        "  join fournisseur on bl_fournisseur=fourn_id join personne as p on pers_id=fourn_pers " +
                        " where bl_id=@id ";
                }
                IEnumerable<Facture_achat> lst = await dataService.QueryAsync<Facture_achat>(stentete, new { id });
                if (lst == null) return null;
                return lst.FirstOrDefault();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, ("Erreur"), ex.ToString(), false, true);
                return null;
            }
        }
        /// <summary>
        /// Méthode pour contre passer la facture
        /// </summary>
        /// <returns></returns>
        public async Task<bool> ContrePasser(IDataService dataService,
            IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            // Reverses a document in one transaction: header totals set to zero, negated copies of
            // the lines appended, stock moves undone, and mirror entries posted in the AC journal.
            // Fa_total_ht and Fa_total_tva on this object still hold the original totals, so the
            // entries repeat the original amounts on the opposite sides. Returns true after commit
            // and false after any rollback.
            try
            {
                bool ok = true;
                if (!ok) { return (false); }
                string stentete = "";
                string st = "";
                string stinsligne = "";
                // Only the totals and the user change on the header. Supplier, dates and
                // registration number keep their values, and bl_saisi is not touched.
                if (Fa_doc == "B")
                {
                    stentete = " update bon_livraison set   bl_total_ht=0, " +
                        " bl_total_tva=0,bl_util=@util where  bl_id=@id ";
                }
                else
                {
                    stentete = "   update  facture_achat  set  fa_total_ht=0, " +
                        " fa_total_tva=0,fa_util=@util  where fa_id=@id ";
                }
                if (Fa_doc == "B")
                {
                    stinsligne = " insert into elem_bon (eb_bon,eb_qte,eb_ht,eb_tva,eb_art,eb_ref,eb_ligne,eb_ecotaxe,eb_colis) " +
                       " values (@id,@qte,@ht,@tva,@art,@ref,@ligne,@ecotaxe,@colis) ";
                }
                else
                {
                    stinsligne = "insert into elem_achat (ea_fac,ea_qte,ea_ht,ea_tva,ea_art,ea_ref,ea_ligne,ea_ecotaxe,ea_colis) " +
                                 " values (@id,@qte,@ht,@tva,@art,@ref,@ligne,@ecotaxe,@colis) ";
                }
                // Same parameter set as in Enregistrer, though the zeroing update uses only id and
                // util.
                Dictionary<string, object> params_entete = new Dictionary<string, object>
                    {
                        { "id", Fa_id },
                        { "fourn", Fa_fournisseur },
                        { "date_doc", Fa_date_facture },
                        { "date_saisie", Fa_date_saisie },
                        { "total_ht", Fa_total_ht },
                        { "total_tva", Fa_total_tva },
                        { "util", Fa_util },
                        { "ref_doc", Fa_ref_fac },
                        { "bl_saisi", "O" },
                        { "stock", Fa_stock },
                         { "fa_enregistrement", Fa_enregistrement },
                         { "fa_tva", null },
                         {"fa_doc",  Fa_doc },
                    };
                Dictionary<string, object> params_ligne = new Dictionary<string, object>
                    {
                        { "id", Fa_id },
                        { "ligne", null},
                        {"art" ,null },
                        {"ref" ,null },
                        {"qte" ,null },
                        {"ht" ,null },
                        {"tva" ,null },
                        {"ecotaxe" ,null },
                        {"colis" ,null },
                        { "stock", Fa_stock },
                        { "datef", Fa_date_facture },
                        {"valht" ,null },
                        {"puaht" ,null }
                    };
                await dataService.BeginTransactionAsync();
                await dataService.ExecuteAsync(stentete, m_cancellationToken, params_entete, dataService.m_currentTransaction);
                // on recup le max ligne
                int nbl = Lignes.Max(x => x.Num_ligne);
                foreach (LigneAchat l in Lignes)
                {
                    if (l.Article != null)
                    {
                        nbl++;
                        params_ligne["ligne"] = nbl;
                        params_ligne["art"] = l.Article.Art_id;
                        params_ligne["ref"] = null;
                        // Quantity, HT and tax are all negated, so the copies cancel the original
                        // lines.
                        params_ligne["qte"] = -l.Qte;
                        params_ligne["ht"] = -l.HT;
                        params_ligne["tva"] = -(l.TTC - l.HT);
                        params_ligne["ecotaxe"] = null;
                        params_ligne["colis"] = null;
                        await dataService.ExecuteAsync(stinsligne, m_cancellationToken, params_ligne, dataService.m_currentTransaction);
                    }
                }
                // Buckets are filled with the lines' positive HT, exactly as in Enregistrer, so
                // the balance check against the unchanged Fa_total_ht still holds; only the entry
                // sides are swapped below.
                Hashtable tab_familles = new Hashtable();
                if (Fa_doc != "P" && Fa_doc != "R" && Fa_doc != "I")
                {
                    foreach (LigneAchat l in Lignes)
                    {
                        if (l.Article != null)
                        {
                            string st_l = l.Article.Art_famille + "_" + l.Article.Art_tva;
                            if (l.Article.Art_type == "C") { st_l = l.Article.Art_libelle; }
                            if (tab_familles.ContainsKey(st_l))
                            {
                                tab_familles[st_l] = Convert.ToDecimal(tab_familles[st_l]) + l.HT;
                            }
                            else { tab_familles.Add(st_l, l.HT); }
                            // With qte and ht negated, the same stock statements as in Enregistrer
                            // run backwards: an invoice line now lowers quantity and value, and a
                            // credit-note line raises them.
                            params_ligne["art"] = l.Article.Art_id;
                            params_ligne["qte"] = -l.Qte;
                            params_ligne["ht"] = -l.HT;
                            if (l.Article.Art_code_gestion != "N")
                            {
                                if (Fa_doc != "A")
                                {
                                    string stock_article = "select sum(sa_qte) as nb from stock_article where sa_art=@art";
                                    IEnumerable<decimal> l_stock = await dataService.QueryAsync<decimal>(stock_article, new { art = l.Article.Art_id });
                                    decimal somme = 0;
                                    if (l_stock != null)
                                    {
                                        somme = l_stock.First();
                                    }
                                    // No revaluation happens here. The stock value of every
                                    // managed article simply moves by the negated HT, including
                                    // type "C" articles and articles with empty stock.
                                    string st_sql = "update article set art_valeur_stk=art_valeur_stk+@ht where art_id=@art";
                                    await dataService.ExecuteAsync(st_sql, m_cancellationToken, params_ligne, dataService.m_currentTransaction);
                                    string st_sql2 = "update stock_article set sa_qte=sa_qte+@qte where sa_art=@art and sa_stock=@stock";
                                    await dataService.ExecuteAsync(st_sql2, m_cancellationToken, params_ligne, dataService.m_currentTransaction);
                                    string st_sql5 = " update position_stock set ps_qte=ps_qte+@qte,ps_valeur=ps_valeur+@ht where ps_art=@art and ps_stock=@stock and ps_date>=@datef";
                                    await dataService.ExecuteAsync(st_sql5, m_cancellationToken, params_ligne, dataService.m_currentTransaction);
                                }
                                else
                                {
                                    string st_sql = "update stock_article set sa_qte=sa_qte-@qte where sa_art=@art and sa_stock=@stock";
                                    await dataService.ExecuteAsync(st_sql, m_cancellationToken, params_ligne, dataService.m_currentTransaction);
                                    string st_sql2 = "update article set art_valeur_stk=art_valeur_stk-@ht where art_id=@art";
                                    await dataService.ExecuteAsync(st_sql2, m_cancellationToken, params_ligne, dataService.m_currentTransaction);
                                    // For a credit note, subtracting the negated amounts adds them
                                    // back. A missing position row is created with a positive
                                    // quantity and value.
                                    string st_sql5 = " if exists (select ps_art from position_stock where ps_art=@art and ps_stock=@stock and ps_date>=@datef) " +
                                        " update position_stock set ps_qte=ps_qte-@qte,ps_valeur=ps_valeur-@ht where ps_art=@art and ps_stock=@stock and ps_date>=@datef " +
                                        " else insert into position_stock (ps_art,ps_stock,ps_qte,ps_valeur) values (@art,@stock,-@qte,-@ht) ";
                                    await dataService.ExecuteAsync(st_sql5, m_cancellationToken, params_ligne, dataService.m_currentTransaction);
                                }
                            }
                        }
                    }
                }
                // Same accounting scope as Enregistrer but with no valider condition, so the
                // reversal is posted for every type except "B", "P" and "I".
                if (Fa_doc != "B" && Fa_doc != "P" && Fa_doc != "I")
                {
                    await Famille.RecupererFamillesStatic(false, dataService, dialogService);
                    string st_gene = "insert into ecriture_comptable  (ec_poste,ec_date_ecr,ec_journal,ec_code_ana,ec_libelle, " +
                        " ec_ref,ec_montant,ec_deb_cred,ec_lettrage,ec_date_let,ec_util, " +
                        " ec_date_util,ec_exo_cpt,ec_ag,ec_lt,ec_date_valid,ec_num_ecr,ec_date_piece ) " +
                        " values (@ec_poste,@ec_date_ecr,@ec_journal,@ec_code_ana,@ec_libelle, " +
                        " @ec_ref,@ec_montant,@ec_deb_cred,@ec_lettrage,@ec_date_let,@ec_util, " +
                        " @ec_date_util,@ec_exo_cpt,@ec_ag,@ec_lt,@ec_date_valid,@ec_num_ecr,@ec_date_ecr )";
                    string stplan = "if not exists( select pc_poste from plan_comptable  where pc_poste=@ec_poste) begin " +
                            "insert into plan_comptable (pc_poste, pc_intitule) values(@ec_poste,@intitule) end";
                    Dictionary<string, object> params_ecr = new Dictionary<string, object>
                            {
                                { "ec_journal", "AC" },
                                { "ec_date_ecr", Fa_date_facture },
                                { "ec_ag", null },
                                { "ec_poste", null },
                                { "ec_code_ana", null },
                                { "ec_libelle", null },
                                { "ec_ref", null },
                                { "ec_montant", null },
                                { "ec_deb_cred",null },
                                { "ec_lettrage", null },
                                { "ec_date_let", null },
                                { "ec_util", Fa_util },
                                { "ec_date_util", DateTime.Now },
                                { "ec_exo_cpt", null },
                                { "ec_lt", null },
                                { "ec_date_valid", null },
                                { "ec_num_ecr", null },
                                { "ec_id", null },
                                { "intitule", null },
                        };
                    // ec_ref reuses the original registration number, so the reversal is filed
                    // under the same reference; ec_ag is a new group number.
                    params_ecr["ec_ref"] = Fa_enregistrement.ToString();
                    int id = await EcritureComptable.Calculer_num_ecriture_Ec_ag(dataService, dialogService);
                    params_ecr["ec_ag"] = id;
                    // Fourn is reloaded from the static supplier list by Fa_fournisseur. The list
                    // must already hold this supplier, or First throws.
                    Fourn = Fournisseur.Liste_fournisseurs_static.Where(x => x.Fourn_id == Fa_fournisseur).First();
                    decimal montant = Fa_total_ht + Fa_total_tva;
                    params_ecr["ec_poste"] = Fourn.Fourn_poste;
                    string st_lib = Fourn.Nom_fourn;
                    if (Fa_ref_fac.Trim().Length > 0)
                    {
                        if (st_lib.Length > 22) { st_lib = st_lib.Substring(0, 22); }
                        st_lib += " Fa " + Fa_ref_fac;
                    }
                    params_ecr["ec_libelle"] = st_lib;
                    // Sides mirror Enregistrer: for 120 including tax, an invoice now debits the
                    // supplier and a credit note credits it.
                    if (montant >= 0)
                    {
                        if (Fa_doc == "A")
                        {
                            params_ecr["ec_deb_cred"] = "C";
                            params_ecr["ec_montant"] = montant;
                        }
                        else
                        {
                            params_ecr["ec_deb_cred"] = "D";
                            params_ecr["ec_montant"] = montant;
                        }
                    }
                    else
                    {
                        if (Fa_doc == "A")
                        {
                            params_ecr["ec_deb_cred"] = "D";
                            params_ecr["ec_montant"] = -montant;
                        }
                        else
                        {
                            params_ecr["ec_deb_cred"] = "C";
                            params_ecr["ec_montant"] = -montant;
                        }
                    }
                    await dataService.ExecuteAsync(st_gene, m_cancellationToken, params_ecr, dataService.m_currentTransaction);
                    // Tax is credited on an invoice and debited on a credit note, undoing the
                    // original tax entry.
                    if (Fa_total_tva != 0)
                    {
                        params_ecr["ec_poste"] = 44566000;
                        if (Fa_total_tva > 0)
                        {
                            if (Fa_doc == "A")
                            {
                                params_ecr["ec_deb_cred"] = "D";
                                params_ecr["ec_montant"] = Fa_total_tva;
                            }
                            else
                            {
                                params_ecr["ec_deb_cred"] = "C";
                                params_ecr["ec_montant"] = Fa_total_tva;
                            }
                        }
                        else
                        {
                            if (Fa_doc == "A")
                            {
                                params_ecr["ec_deb_cred"] = "C";
                                params_ecr["ec_montant"] = -Fa_total_tva;
                            }
                            else
                            {
                                params_ecr["ec_deb_cred"] = "D";
                                params_ecr["ec_montant"] = -Fa_total_tva;
                            }
                        }
                        await dataService.ExecuteAsync(st_gene, m_cancellationToken, params_ecr, dataService.m_currentTransaction);
                    }
                    decimal totht = 0;
                    // Each bucket is now credited for invoices and debited for credit notes, with
                    // negative sums swapped as before.
                    foreach (string cle in tab_familles.Keys)
                    {
                        if (Convert.ToDecimal(tab_familles[cle]) != 0)
                        {
                            totht += Convert.ToDecimal(tab_familles[cle]);
                            if (Convert.ToDecimal(tab_familles[cle]) < 0)
                            {
                                if (Fa_doc != "A")
                                {
                                    params_ecr["ec_montant"] = (-Convert.ToDecimal(tab_familles[cle]));
                                    params_ecr["ec_deb_cred"] = "D";
                                }
                                else
                                {
                                    params_ecr["ec_montant"] = (-Convert.ToDecimal(tab_familles[cle]));
                                    params_ecr["ec_deb_cred"] = "C";
                                }
                            }
                            else
                            {
                                if (Fa_doc != "A")
                                {
                                    params_ecr["ec_montant"] = (Convert.ToDecimal(tab_familles[cle]));
                                    params_ecr["ec_deb_cred"] = "C";
                                }
                                else
                                {
                                    params_ecr["ec_montant"] = (Convert.ToDecimal(tab_familles[cle]));
                                    params_ecr["ec_deb_cred"] = "D";
                                }
                            }
                            st_lib = cle;
                            st_lib = st_lib.Substring(0, Math.Min(30, st_lib.Length));
                            // à supprimer plus tard après modif des certains carburants dans les libelle famille
                            if (st_lib == "GAZOLE")
                            { params_ecr["ec_poste"] = 60700102; }
                            else if (st_lib == "SANS PLOMB")
                            { params_ecr["ec_poste"] = 60700103; }
                            else if (st_lib == "GAZOLE NON ROUTIER" || st_lib == "GNR")
                            { params_ecr["ec_poste"] = 60700106; }
                            else if (st_lib == "ADBLUE")
                            { params_ecr["ec_poste"] = 60700109; }
                            else if (st_lib == "GO BLEU")
                            { params_ecr["ec_poste"] = 60700107; }
                            else if (st_lib == "SP BLEU")
                            { params_ecr["ec_poste"] = 60700108; }
                            else
                            {
                                int cpt = cle.IndexOf("_");
                                string st_fam = cle.Substring(0, cpt);
                                string st_tva = cle.Substring(cpt + 1, cle.Length - cpt - 1);
                                st_lib = Famille.Liste_familles_static.Where(x => x.Fam_id == Convert.ToInt32(st_fam)).First().Fam_libelle;
                                st_lib = st_lib.Substring(0, Math.Min(30, st_lib.Length));
                                int? num = Famille.Liste_familles_static.Where(x => x.Fam_id == Convert.ToInt32(st_fam)).First().Fam_poste_charge;
                                if (num == null)
                                {
                                    if (dataService.m_currentTransaction != null) { dataService.RollbackTransaction(); }
                                    await ClassErreur.AfficheErreur(dialogService, ("Erreur"), "Un article  est de la famille : " + st_lib + " et il n'y a pas de poste de charge définie sur celle-ci.\nEnregistrement en compta annulé !", false, true);
                                    return (false);
                                }
                                string st_conv = num.ToString();
                                if (st_conv.Trim() != "")
                                {
                                    int l = Convert.ToInt32(st_conv.Substring(0, 1));
                                    if (l < 6 && Convert.ToInt16(st_tva) != 0)
                                    {
                                        if (dataService.m_currentTransaction != null) { dataService.RollbackTransaction(); }
                                        await ClassErreur.AfficheErreur(dialogService, ("Erreur"), "Vous ne pouvez avoir un article avec code TVA différent de EXO pour un poste de charge différent de 6 !", false, true);
                                        return (false);
                                    }
                                    params_ecr["ec_poste"] = Convert.ToInt32(st_conv);
                                }
                                else
                                {
                                    if (dataService.m_currentTransaction != null) { dataService.RollbackTransaction(); }
                                    await ClassErreur.AfficheErreur(dialogService, ("Erreur"), "Un article  est de la famille : " + st_lib + " et il n'y a pas de poste de charge définie sur celle-ci.\nEnregistrement en compta annulé !", false, true);
                                    return (false);
                                }
                            }
                            params_ecr["intitule"] = st_lib;
                            await dataService.ExecuteAsync(stplan, m_cancellationToken, params_ecr, dataService.m_currentTransaction);
                            await dataService.ExecuteAsync(st_gene, m_cancellationToken, params_ecr, dataService.m_currentTransaction);
                        }
                    }
                    // totht sums the positive HT buckets, and the zeroing update above did not
                    // change Fa_total_ht on this object, so this is the same check as at
                    // validation.
                    if (totht != Fa_total_ht)
                    {
                        dataService.RollbackTransaction();
                        await ClassErreur.AfficheErreur(dialogService, ("Erreur"), "Problème calcul totaux HT différent du total HT saisi !", false, true);
                        return (false);
                    }
                }
                else
                {
                    // As in Enregistrer, documents without accounting only get their id copied
                    // into Fa_enregistrement on this object.
                    Fa_enregistrement = Fa_id;
                }
                dataService.CommitTransaction();
                return (true);
            }
            catch (Exception e)
            {
                dataService.RollbackTransaction();
                await ClassErreur.AfficheErreur(dialogService, ("Erreur"), e.ToString(), false, true);
                return (false);
            }

        }
        /// <summary>
        /// Moves a document to another supplier in one transaction. The header's supplier id is
        /// always updated; for a registered invoice or credit note, the supplier entry also moves
        /// from the old supplier's account to the new one. Fa_fournisseur and Fourn on this object
        /// keep their old values after the call.
        /// </summary>
        public async Task<bool> ChangerFourn(Fournisseur nvo_fourn, IDataService dataService,
            IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                bool ok = true;
                if (!ok) { return (false); }
                string stentete = "update facture_achat set fa_fournisseur=@fourn where fa_id=@id";
                if (Fa_doc == "B")
                {
                    stentete = "update bon_livraison set bl_fournisseur=@fourn where bl_id=@id";
                }
                // The old account comes from the static supplier list through the current
                // Fa_fournisseur. That list must hold this supplier, or First throws before the
                // transaction starts.
                int anc_poste= Fournisseur.Liste_fournisseurs_static.Where(x => x.Fourn_id == Fa_fournisseur).First().Fourn_poste;

                // montant is the total including tax, the amount the supplier entry was posted
                // with. The number is passed as text because ec_ref stores it as text.
                Dictionary<string, object> params_entete = new Dictionary<string, object>
                    {
                        { "id", Fa_id },
                        { "fourn", nvo_fourn.Fourn_id },
                        { "date_doc", Fa_date_facture },
                        { "montant", Fa_total_ht + Fa_total_tva },
                        { "util", Fa_util },
                         { "fa_enregistrement", Fa_enregistrement.ToString() },
                        { "nvo_poste", nvo_fourn.Fourn_poste },
                        { "anc_poste", anc_poste }
                    };
                await dataService.BeginTransactionAsync();
                await dataService.ExecuteAsync(stentete, m_cancellationToken, params_entete, dataService.m_currentTransaction);
                if (Fa_doc != "B")
                {
                    if (Fa_enregistrement != null)
                    {
                        // Entries are moved only for numbers above 1000, which excludes negative
                        // draft numbers and null or zero ones.
                        if (Fa_enregistrement > 1000)
                        {
                            // The supplier entry is matched on old account, reference, date and
                            // total; for example the old supplier's account, ref "12345", the
                            // invoice date and 120. Tax and bucket entries use other accounts and
                            // stay where they are. A ContrePasser supplier entry with the same
                            // amount matches too, because it shares the ec_ref and date.
                            string stecr = "update ecriture_comptable set ec_poste=@nvo_poste where ec_poste=@anc_poste and ec_ref=@fa_enregistrement and ec_date_ecr=@date_doc and ec_montant=@montant";
                            int n = await dataService.ExecuteAsync(stecr, m_cancellationToken, params_entete, dataService.m_currentTransaction);
                        }
                    }
                }
                dataService.CommitTransaction();
                return (true);
            }
            catch (Exception e)
            {
                // Any failure undoes both updates and shows the exception text.
                dataService.RollbackTransaction();
                await ClassErreur.AfficheErreur(dialogService, ("Erreur"), e.ToString(), false, true);
                return (false);
            }
        }

    }
}
