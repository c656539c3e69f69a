/*
 * Article rows are loaded from the article and famille tables into one shared static cache, each
 * linked to its Ref_article and, on request, Stock_article entries taken from those classes' own
 * static caches. Both loaders fill that cache only when it is empty or a reload is forced, and
 * otherwise return it as it is. The writers (price updates, save, add or remove a reference) each
 * run their SQL in a dataService transaction, commit, and only then patch the cached objects, so
 * the cache must already hold the article concerned. Any exception is shown through
 * ClassErreur.AfficheErreur and turned into a sentinel return (null, false, -1 or (-1, -1)).
 */
using BraleZo.Siteweb.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BraleZo.Siteweb.Classe.Stocks.Articles
{
    /// <summary>
    /// One article row, plus the family columns from the join and the reference and stock lists
    /// attached by the loaders.
    /// </summary>
    public class Article
    {
        public Int32 Art_id { get; set; }
        public String Art_libelle { get; set; }
        public Int32 Art_famille { get; set; }
        public Nullable<Int32> Art_conditionnement { get; set; }
        public Nullable<Decimal> Art_capacite { get; set; }
        public String Art_unite { get; set; }
        public Int32 Art_rayon { get; set; }
        public Nullable<Decimal> Art_puaht { get; set; }
        public Nullable<Decimal> Art_pruht { get; set; }
        public Decimal Art_puvttc { get; set; }
        public Int32 Art_tva { get; set; }
        public String Art_code_gestion { get; set; }
        public String Art_valorisation_stock { get; set; }
        public Nullable<Int32> Art_stock_min { get; set; }
        public Nullable<Int32> Art_unite_commande { get; set; }
        public DateTime Art_date_creation { get; set; }
        public Int32 Art_util { get; set; }
        public String Art_edition { get; set; }
        /// <summary>
        /// The loaders' active filter treats only "N" as inactive; null or any other value counts
        /// as active.
        /// </summary>
        public String Art_actif { get; set; }
        public String Art_controler { get; set; }
        public Nullable<Decimal> Art_majoration { get; set; }
        public Nullable<Decimal> Art_promo { get; set; }
        public String Art_type { get; set; }
        public Nullable<Int32> Art_fournisseur { get; set; }
        public Decimal Art_coeff_port { get; set; }
        public Nullable<Decimal> Art_valeur_stk { get; set; }
        public Nullable<Decimal> Art_ecotaxe { get; set; }
        public String Art_ref_fourn { get; set; }
        /// <summary>
        /// Read-only display label; the empty setter lets code and data mapping assign it without
        /// effect.
        /// </summary>
        public String Libelle_complet
        {
            get
            {
                // Both branches build the same text, so the result depends only on capacity and
                // unit being set, e.g. "Eau", 1.5, "L" gives "Eau 1.5 L"; if either is null only
                // the label is returned.
                if (this.Art_capacite != null && this.Art_unite != null && this.Art_conditionnement != null)
                    return this.Art_libelle + " " + this.Art_capacite.ToString() + " " + this.Art_unite + "";
                if (this.Art_capacite != null && this.Art_unite != null && this.Art_conditionnement == null)
                    return this.Art_libelle + " " + this.Art_capacite.ToString() + " " + this.Art_unite + "";

                return this.Art_libelle;
            }
            set { }
        }
        /// <summary>
        /// Filled only by the loaders' join on famille.
        /// </summary>
        public String Fam_libelle { get; set; }
        /// <summary>
        /// The vente filter keeps only articles whose family has a non-null value here.
        /// </summary>
        public String Fam_poste_produit { get; set; }

        /// <summary>
        /// Holds the same instances as Ref_article.Liste_ref_articles_static, which lets
        /// SupprimerReference remove an entry from both lists with one object.
        /// </summary>
        public List<Ref_article> Liste_ref_article { get; set; }

        public List<Stock_article> Liste_stock_article { get; set; }
        /// <summary>
        /// Sum of quantities over all stock lines, e.g. lines of 3 and 5 give 8; an empty list
        /// gives 0, and a list never loaded gives null.
        /// </summary>
        public Nullable<Decimal> Stock_global
        {
            get
            {
                if (this.Liste_stock_article != null)
                    return this.Liste_stock_article.Select(x => x.Sa_qte).Sum();
                else
                    return null;
            }
            set
            { }
        }
        /// <summary>
        /// First reference in list order, or an empty string when the list is null or empty.
        /// </summary>
        public string Reference
        {
            get
            {
                if (this.Liste_ref_article != null && this.Liste_ref_article.Count > 0)
                    return this.Liste_ref_article.First().Ra_ref;
                else
                    return "";
            }
            set
            { }
        }

        /// <summary>
        /// Shared cache read and patched by every method in this class; all users of the class see
        /// the same list.
        /// </summary>
        public static List<Article> Liste_articles_static { get; set; }
        /// <summary>
        /// Loads every article column and applies the active and vente filters in memory after the
        /// query.
        /// </summary>
        public static async Task<List<Article>> _RecupererArticlesStatic(bool force, 
            bool actif_uniqt, bool stock, int stockid, bool vente, IDataService dataService, global::MudBlazor.IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {                
                // When the cache already has items and force is false, the filters and stock flag
                // are ignored and the cached list is returned unchanged.
                if (force == true || Liste_articles_static == null || Liste_articles_static.Count() == 0)
                {
                    // The reference cache is filled first because the loop below reads
                    // Ref_article.Liste_ref_articles_static directly.
                    await Ref_article.RecupererRefArticlesStatic(force, false, dataService, dialogService, m_cancellationToken);
                    if (stock == true)
                    {
                        // Without stock, articles keep a null stock list and Stock_global returns
                        // null.
                        await Stock_article.RecupererStockArticleStatic(force, false, dataService, dialogService, m_cancellationToken);
                    }

                    String requete = "select a.*,f.fam_libelle,f.fam_poste_produit   ";


                    requete += "from article as a " +
                        " join famille as f ";
                    requete += " on fam_id=art_famille ";
                    requete += " order by  art_libelle ,art_id asc";


                    var liste2 = await dataService.QueryAsync<Article>(requete, 
                        m_cancellationToken, new
                    {

                    });
                    var liste = liste2;
                    // A null result leaves the existing cache untouched and returns null.
                    if (liste != null)
                    {
                        if (actif_uniqt == true)
                            liste = liste.Where(
                            x => x.Art_actif == null || (x.Art_actif != null && x.Art_actif != "N"));
                        if (vente == true)
                            liste = liste.Where(
                                                   x => x.Fam_poste_produit != null);
                        foreach (var art in liste)
                        {

                            // Every article here gets a list, empty when it has no reference,
                            // unlike the other loader.
                            art.Liste_ref_article = Ref_article.Liste_ref_articles_static.Where(x => x.Ra_art == art.Art_id).ToList();
                            if (stock == true)
                                art.Liste_stock_article = Stock_article.Liste_stock_articles_static.Where(x => x.Sa_art == art.Art_id).ToList();
                        }
                        // The filtered list replaces the cache, so a later call with different
                        // filters reuses it until force is set.
                        Liste_articles_static = liste.ToList();

                    }
                    else
                    {
                        return null;
                    }
                }
                return Liste_articles_static;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }

        /// <summary>
        /// Loader used with filters in SQL. Only id, label, active flag, selling and cost prices
        /// and family columns are selected, so the other fields stay at their defaults on cached
        /// items. Same caching rule as above: filters apply only when the cache is rebuilt.
        /// </summary>
        public static async Task<List<Article>> RecupererArticlesStatic(bool force, bool actif_uniqt,
            bool stock, int stockid, bool vente, IDataService dataService, global::MudBlazor.IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                // Filters apply only when this branch runs; an existing cache is returned as it
                // was built.
                if (force == true || Liste_articles_static == null || !Liste_articles_static.Any())
                {
                    // Lancer les requêtes de référence article de manière asynchrone
                    var refArticlesTask = Ref_article.RecupererRefArticlesStatic(force, false, dataService, dialogService, m_cancellationToken);
                    // Completed null task so stockArticlesTask can be awaited uniformly when stock
                    // is false.
                    var stockArticlesTask = Task.FromResult<List<Stock_article>>(null); // Valeur par défaut

                    if (stock)
                    {
                        stockArticlesTask = Stock_article.RecupererStockArticleStatic(force, false, dataService, dialogService, m_cancellationToken);
                    }

                    // Construire la requête pour récupérer les articles
                    var requeteBuilder = new System.Text.StringBuilder("SELECT a.Art_id, a.Art_libelle, a.Art_actif, a.Art_famille, a.Art_puvttc, a.Art_pruht, f.fam_libelle, f.fam_poste_produit ")
                        .Append("FROM article AS a JOIN famille AS f ON f.fam_id = a.Art_famille ");

                    if (actif_uniqt)
                    {
                        // Same rule as the in-memory filter: null or anything other than 'N' is
                        // active.
                        requeteBuilder.Append("WHERE (a.Art_actif IS NULL OR a.Art_actif <> 'N') ");
                    }
                    if (vente)
                    {
                        // The second condition joins with AND only when the first one already
                        // opened the WHERE clause.
                        requeteBuilder.Append(actif_uniqt ? "AND " : "WHERE ")
                            .Append("f.fam_poste_produit IS NOT NULL ");
                    }
                    requeteBuilder.Append("ORDER BY a.Art_libelle, a.Art_id ASC;");

                    // Only the selected columns are mapped; other properties keep their default
                    // values on these objects.
                    var articles = await dataService.QueryAsync<Article>(requeteBuilder.ToString(), m_cancellationToken, null);

                    if (articles != null)
                    {
                        // Attendre les résultats des requêtes pour les références
                        await refArticlesTask;

                        // Convertir la liste de références en dictionnaire pour accès rapide
                        var refArticlesDict = Ref_article.Liste_ref_articles_static
                            .GroupBy(ra => ra.Ra_art)
                            .ToDictionary(g => g.Key, g => g.ToList());

                        // Attendre les résultats des stocks
                        List<Stock_article> listeStockArticle = null;
                        if (stock)
                        {
                            listeStockArticle = await stockArticlesTask;
                        }
                        var stockArticlesDict = listeStockArticle?.GroupBy(sa => sa.Sa_art)
                            .ToDictionary(g => g.Key, g => g.ToList()) ?? null;

                        // Associer les références et stocks aux articles
                        foreach (var art in articles)
                        {
                            // Associer les références
                            if (refArticlesDict.TryGetValue(art.Art_id, out var refs))
                            {
                                // Articles without a reference are skipped here and keep a null
                                // list, which Reference handles by returning "".
                                art.Liste_ref_article = refs;
                            }

                            // Associer les stocks
                            if (stock && stockArticlesDict != null && stockArticlesDict.TryGetValue(art.Art_id, out var stocks))
                            {
                                art.Liste_stock_article = stocks;
                            }
                        }

                        // Mettre à jour la liste statique
                        Liste_articles_static = articles.ToList();
                    }
                    else
                    {
                        return null;
                    }
                }

                // Returned list is the shared cache itself, not a copy, so callers' changes affect
                // every user.
                return Liste_articles_static;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }

        /// <summary>
        /// Writes a new purchase price to the database, then mirrors it onto the cached article;
        /// returns true only when both steps succeed.
        /// </summary>
        public static async Task<Boolean> MettreAJourPuaht(Article art, Decimal nvo_puaht, IDataService dataService, global::MudBlazor.IDialogService dialogService)
        {
            try
            {


                await dataService.BeginTransactionAsync();

                String requete = "Update article set art_puaht=@puaht where art_id=@id";

                Dictionary<string, object> paramis = new Dictionary<string, object>
                {
                    { "puaht", nvo_puaht },
                    { "id", art.Art_id }
                };

                await dataService.ExecuteAsync(requete, paramis, dataService.m_currentTransaction);

                // The cache is patched only after the commit; First throws if the article is not
                // cached, and that exception ends in the catch and returns false.
                dataService.CommitTransaction();
                (from c in Article.Liste_articles_static
                            where c.Art_id == art.Art_id
                            select c).First().Art_puaht = nvo_puaht;
                return true;
            }
            catch (Exception ex)
            {
                // Rolls back only when a transaction is still open on dataService.
                if (dataService.m_currentTransaction != null)
                {
                    dataService.RollbackTransaction();
                }

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return false;
            }
        }
        /// <summary>
        /// Same sequence as MettreAJourPuaht, applied to the selling price including tax.
        /// </summary>
        public static async Task<Boolean> MettreAJourPuvttc(Article art, Decimal nvo_puv, IDataService dataService, global::MudBlazor.IDialogService dialogService)
        {
            try
            {


                await dataService.BeginTransactionAsync();

                String requete = "Update article set art_puvttc=@puv where art_id=@id";

                Dictionary<string, object> paramis = new Dictionary<string, object>
                {
                    { "puv", nvo_puv },
                    { "id", art.Art_id }
                };

                await dataService.ExecuteAsync(requete, paramis, dataService.m_currentTransaction);

                dataService.CommitTransaction();
                (from c in Article.Liste_articles_static
                            where c.Art_id == art.Art_id
                            select c).First().Art_puvttc = nvo_puv;
                return true;
            }
            catch (Exception ex)
            {
                if (dataService.m_currentTransaction != null)
                {
                    dataService.RollbackTransaction();
                }

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return false;
            }
        }






        /// <summary>
        /// Starts from the cached prices of the article and replaces them with a prix_vente row
        /// valid on the given date, if exactly one exists.
        /// </summary>
        public static async Task<(Decimal puvttc, Decimal pruht)> ChercherPrixVenteArticle(int art_id, DateTime date, IDataService dataService, global::MudBlazor.IDialogService dialogService)
        {
            try
            {
                // First throws when the article is not cached, and Art_pruht.Value throws when it
                // is null; both end in the catch and return (-1, -1).
                var puvttc = (from cc in Liste_articles_static where cc.Art_id == art_id
                              select cc).First().Art_puvttc;
                decimal pruht = (from cc in Liste_articles_static
                                 where cc.Art_id == art_id
                                 select cc).First().Art_pruht.Value;

                // A row applies when its start date is on or before the date and its end date is
                // null or after it, so the end date itself is excluded.
                string requete = @"select  * from prix_vente where  pv_art=@art_id and pv_date_application<=@date and (pv_date_fin is null or pv_date_fin>@date) ";


                var resu = await dataService.QueryDataTableAsync(requete, new
                {
                    art_id,
                    date
                });
                // With exactly one row, its pv_ttc and pv_paht replace both cached values.
                if (resu != null && resu.Rows.Count == 1)
                {
                    puvttc = Convert.ToDecimal(resu.Rows[0]["pv_ttc"]);
                    pruht =Convert.ToDecimal(resu.Rows[0]["pv_paht"]);
                }
                else if(resu.Rows.Count>1)
                {
                    // Several matching rows show an error but still return the cached prices.
                    await ClassErreur.AfficheErreur(dialogService, "Erreur", "Plusieurs prix de vente trouvés pour l'article id="+art_id.ToString()+" pour la date du "+date.ToShortDateString(), false, true, false);

                }
                return (puvttc, pruht);
            }
            catch (Exception ex)
            {

                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return (-1, -1);
            }
        }
        /// <summary>
        /// Inserts or updates this article and its related rows in one transaction, then updates
        /// the caches; returns the article id, or -1 when aborted or on error.
        /// </summary>
        public async Task<Int32> EnregistrerArticle(IDataService dataService, global::MudBlazor.IDialogService dialogService)
        {
            try
            {
                // Only articles with an empty or blank Art_type are saved; "V" and any other
                // non-blank type stop with a message before a transaction opens, and a null type
                // throws and returns -1.
                if (this.Art_type == "V")
                {
                    await dialogService.ShowMessageBox("Abandon enregistrement", "Traitement vetement à faire ...", "OK");
                    return -1;

                }
                if (this.Art_type.Trim().Length > 0)
                {
                    await dialogService.ShowMessageBox("Abandon enregistrement", "Traitement type article non basique à faire ...", "OK");
                    return -1;

                }


                await dataService.BeginTransactionAsync();
                string start = "";
                // Recorded before Art_id is assigned below, since the id is no longer 0
                // afterwards.
                Boolean nvo = this.Art_id == 0;
                if (this.Art_id == 0)
                {
                    // New id is the highest existing id plus one, e.g. 41 gives 42 and an empty
                    // table gives 1.
                    var recup = "select case when max(art_id) is null then 0 else max(art_id) end from article ";

                    var optart = await dataService.QueryAsync<int>(recup);

                    this.Art_id = optart.First() + 1;
                    // The insert always stores 0 for art_valeur_stk, whatever the object holds.
                    start = " insert into article(art_id,art_libelle,art_famille,art_conditionnement, art_capacite,art_unite,art_rayon,art_puaht,art_pruht,art_puvttc,art_tva, art_code_gestion,art_valorisation_stock,art_stock_min,art_unite_commande, art_date_creation,art_util,art_edition, art_actif,art_controler,art_majoration,art_ecotaxe, art_promo,art_type,art_coeff_port,art_fournisseur,art_valeur_stk  ,art_ref_fourn ) values(@cccart_id,@cccart_libelle,@cccart_famille,@cccart_conditionnement,@cccart_capacite, @cccart_unite,@cccart_rayon,@cccart_puaht,@cccart_pruht,@cccart_puvttc,@cccart_tva, @cccart_code_gestion,@cccart_valorisation_stock,@cccart_stock_min, @cccart_unite_commande,@cccart_date_creation, @cccart_util,@cccart_edition,@cccart_actif, @cccart_controler,@cccart_majoration,@cccart_ecotaxe, @cccart_promo,@cccart_type,@cccart_coeff_port,@cccart_fournisseur,0  ,@cccart_ref_fourn  )";
                }
                else
                {
                    // The update leaves art_date_creation and art_valeur_stk unchanged, so the
                    // creation date parameter is used only by the insert.
                    start = "update article set  art_libelle=@cccart_libelle,art_famille=@cccart_famille, art_conditionnement=@cccart_conditionnement,art_capacite=@cccart_capacite, art_unite=@cccart_unite,art_rayon=@cccart_rayon,art_puaht=@cccart_puaht, art_pruht=@cccart_pruht,art_puvttc=@cccart_puvttc,art_tva=@cccart_tva, art_code_gestion=@cccart_code_gestion, art_valorisation_stock=@cccart_valorisation_stock,art_stock_min=@cccart_stock_min, art_unite_commande=@cccart_unite_commande, art_util=@cccart_util,art_edition=@cccart_edition, art_actif=@cccart_actif,art_controler=@cccart_controler, art_majoration=@cccart_majoration,art_promo=@cccart_promo,art_coeff_port=@cccart_coeff_port, art_fournisseur=@cccart_fournisseur,art_ecotaxe=@cccart_ecotaxe  ,art_ref_fourn=@cccart_ref_fourn,art_type=@cccart_type  where art_id=@cccart_id";


                }
                // ra_ref and ra_id are declared with null here so the reference insert below can
                // reuse this dictionary by overwriting those two keys.
                Dictionary<string, object> paramis = new Dictionary<string, object>
                {
                    {"cccart_id",this.Art_id },
                        {"cccart_libelle",this.Art_libelle },
                        {"cccart_famille",this.Art_famille },
                        {"cccart_conditionnement",this.Art_conditionnement },
                        { "cccart_capacite",this.Art_capacite },
                        {"cccart_unite",this.Art_unite  },
                        {"cccart_rayon",this.Art_rayon },
                        {"cccart_puaht",this.Art_puaht  },
                        {"cccart_pruht",this.Art_pruht  },
                        { "cccart_puvttc",this.Art_puvttc },
                        {"cccart_tva",this.Art_tva  },
                        { "cccart_code_gestion",this.Art_code_gestion},
                        { "cccart_valorisation_stock",this.Art_valorisation_stock  },
                        {"cccart_stock_min",this.Art_stock_min },
                        {"cccart_unite_commande",this.Art_unite_commande  },
                        {"cccart_date_creation",DateTime.Now  },
                        {"cccart_util",this.Art_util },
                        {"cccart_edition",this.Art_edition },
                        {"cccart_actif",this.Art_actif},
                        { "cccart_controler", this.Art_controler},
                        {"cccart_majoration",this.Art_majoration},
                        {  "cccart_ecotaxe",this.Art_ecotaxe},
                        { "cccart_promo",this.Art_promo},
                        {"cccart_type",this.Art_type },
                        { "cccart_coeff_port",this.Art_coeff_port},
                        {"cccart_fournisseur",this.Art_fournisseur},
                        {"cccart_ref_fourn",this.Art_ref_fourn},
                          { "ra_ref", null},
                            { "ra_id", null},
                };
                await dataService.ExecuteAsync(start, paramis, dataService.m_currentTransaction);
                if (nvo == true)
                {
                    // Records the creator only when no createur_article row exists for this
                    // article yet.
                    start = " if not exists ( select ca_article from createur_article where ca_article=@cccart_id )  insert into createur_article (ca_article,ca_util) values (@cccart_id,@cccart_util)  ";
                    await dataService.ExecuteAsync(start, paramis, dataService.m_currentTransaction);
                    // Creates one stock line with quantity 0 for each row in the stock table.
                    start = "insert into stock_article (sa_stock,sa_art,sa_qte) select stk_id,@cccart_id,0 from stock ";
                    await dataService.ExecuteAsync(start, paramis, dataService.m_currentTransaction);
                    start = "insert into ref_article (ra_art,ra_id,ra_ref) values (@cccart_id,@ra_id,@ra_ref) ";
                    // References of a new article are numbered 1, 2, 3 in list order;
                    // Liste_ref_article must not be null here, or the foreach throws and the
                    // transaction is rolled back.
                    int raid = 0;
                    foreach (var cc in this.Liste_ref_article)
                    {
                        raid += 1;
                        paramis["ra_ref"] = cc.Ra_ref;
                        paramis["ra_id"] = raid;
                        await dataService.ExecuteAsync(start, paramis, dataService.m_currentTransaction);
                    }
                }

                dataService.CommitTransaction();

                if (nvo == true)
                {
                    // The cached stock lines mirror the zero-quantity rows inserted above, built
                    // from the stock cache rather than read back from the database.
                    this.Liste_stock_article = new List<Stock_article>();
                    foreach (var cc in Stock.Liste_stocks_static)
                    {
                        this.Liste_stock_article.Add(new Stock_article { Sa_art = this.Art_id, Sa_qte = 0, Sa_stock = cc.Stk_id });
                    }
                    Liste_articles_static.Add(this);
                    Ref_article.Liste_ref_articles_static.AddRange(this.Liste_ref_article);
                }
                else
                {
                    // The cached entry with the same id is replaced by this object, which is added
                    // at the end, so the cache is no longer in label order.
                    Liste_articles_static.Remove((from c in Liste_articles_static
                                                  where c.Art_id == this.Art_id
                                                  select c).First());
                    Liste_articles_static.Add(this);
                }

                return this.Art_id;
            }
            catch (Exception ex)
            {
                if (dataService.m_currentTransaction != null)
                {
                    dataService.RollbackTransaction();
                }
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return -1;
            }



        }



        /// <summary>
        /// Deletes a reference, then removes it from both the global reference cache and the
        /// article's own list; returns art_id or -1.
        /// </summary>
        public static async Task<Int32> SupprimerReference(int art_id, string refer, IDataService dataService, global::MudBlazor.IDialogService dialogService)
        {
            try
            {
                await dataService.BeginTransactionAsync();
                Dictionary<string, object> paramis = new Dictionary<string, object>
                {
                    { "ra_ref", refer},
                    {"ra_art", art_id },
                     { "ra_id", null},
                };
                // The delete matches on the reference text alone, so every row with that text is
                // removed whatever its article.
                var requete = "delete from ref_article where ra_ref=@ra_ref ";
                await dataService.ExecuteAsync(requete, paramis, dataService.m_currentTransaction);
                dataService.CommitTransaction();
                // The cached object is looked up once and removed by instance from both lists;
                // First throws if the reference is not cached.
                var refart = (from cc in Ref_article.Liste_ref_articles_static
                              where cc.Ra_ref == refer
                              select cc).First();
                Classe.Stocks.Articles.Ref_article.Liste_ref_articles_static.Remove(refart);
                (from cc in Article.Liste_articles_static
                 where cc.Art_id == art_id
                 select cc).First().Liste_ref_article.Remove(refart);
                return art_id;
            }
            catch (Exception ex)
            {
                if (dataService.m_currentTransaction != null)
                {
                    dataService.RollbackTransaction();
                }
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return -1;
            }
        }

        /// <summary>
        /// Adds a reference to an article after checking it is not already used, and returns its
        /// new per-article number or -1.
        /// </summary>
        public static async Task<Int32> AjouterReference(int art_id, string refer, IDataService dataService, global::MudBlazor.IDialogService dialogService)
        {
            try
            {
                Dictionary<string, object> paramis = new Dictionary<string, object>
                {
                    { "ra_ref", refer},
                    {"ra_art", art_id },
                     { "ra_id", null},
                };

                // A true result, meaning the reference exists or the check failed, stops here
                // before any transaction opens.
                Boolean exisrefer=await VerifierExistenceReference(refer, dataService, dialogService);
                if (exisrefer == true)
                    return -1;
                await dataService.BeginTransactionAsync();


                // Numbering is per article: with references 1 and 2 on the article the new one
                // gets 3, and a first reference gets 1.
                var recup = "select case when max(ra_id) is null then 0 else max(ra_id) end from ref_article where ra_art=@ra_art ";

                var optart = await dataService.QueryAsync<int>(recup, paramis);

                var raid = optart.First() + 1;
                paramis["ra_id"] = raid;
                recup = "insert into ref_article (ra_art,ra_id,ra_ref) values (@ra_art,@ra_id,@ra_ref) ";
                await dataService.ExecuteAsync(recup, paramis, dataService.m_currentTransaction);



                dataService.CommitTransaction();

                    // Cache is patched after the commit. A missing reference list is created
                    // first.
                    Ref_article ra = new Ref_article { Ra_art=art_id,Ra_ref=refer,Ra_id=raid };
                    // The same instance goes into both caches, which SupprimerReference relies on.
                    Ref_article.Liste_ref_articles_static.Add(ra);
                    var artCache = (from c in Liste_articles_static
                     where c.Art_id == art_id
                     select c).First();
                    if (artCache.Liste_ref_article == null)
                        artCache.Liste_ref_article = new List<Ref_article>();
                    artCache.Liste_ref_article.Add(ra);


                return raid;
            }
            catch (Exception ex)
            {
                if (dataService.m_currentTransaction != null)
                {
                    dataService.RollbackTransaction();
                }
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return -1;
            }
        }
        /// <summary>
        /// Returns true when the reference text is already used, after showing which article owns
        /// it; also returns true on error, so callers treat a failure as an existing reference.
        /// </summary>
        public static async Task<Boolean> VerifierExistenceReference(string refer, IDataService dataService, global::MudBlazor.IDialogService dialogService)
        {
            try
            {
                Dictionary<string, object> paramis = new Dictionary<string, object>
                {
                    { "ra_ref", refer},
                };
                string requete = "select ra_art from ref_article where  ra_ref=@ra_ref";

                // Querying int? lets FirstOrDefault return null when there is no row, which tells
                // absence apart from a real id.
                var resu = await dataService.QueryAsync<int?>(requete, paramis);
                if (resu != null)
                {
                    if (resu.FirstOrDefault() != null)
                    {
                        // Owner details come from the cache, so the owning article must be cached
                        // or First throws and the catch returns true.
                        var art = (from c in Liste_articles_static
                                   where c.Art_id == resu.First()
                                   select c).First();
                        await dialogService.ShowMessageBox("Référence existante", "La référence : " + refer + " existe déjà pour l'article " + art.Libelle_complet + " ( id=" + art.Art_id + ")", "OK");
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {

                if (dataService.m_currentTransaction != null)
                {
                    dataService.RollbackTransaction();
                }
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return true;
            }
        }
    }
}
