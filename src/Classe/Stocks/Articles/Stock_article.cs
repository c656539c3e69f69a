/*
 * Maps a stock line (article, stock, quantity, last control and movement dates, minimum) and loads
 * stock lines with a sales adjustment. Quantities sold on registers that have no closing date yet
 * are subtracted, unless Param_caisse is "N" in any case. It can read one article without
 * adjustment, read all lines with the adjustment through a DataTable, or fill a static cache with
 * the adjustment and optionally push lines to the articles. It can also refresh a given list of
 * article ids in Article.Liste_articles_static. The open sales total is per article and is
 * subtracted from each of that article's stock lines.
 */
using BraleZo.Siteweb.Services;
using MudBlazor;
using System.Data;

namespace BraleZo.Siteweb.Classe.Stocks.Articles
{
    public class Stock_article
    {
        public int Sa_id { get; set; }
        public int Sa_stock { get; set; }
        public int Sa_art { get; set; }
        public int? Sa_ref { get; set; }
        public decimal? Sa_qte { get; set; }
        public DateTime? Sa_date_control { get; set; }
        public DateTime? Sa_dernier_mvt { get; set; }
        public int? Sa_mini { get; set; }

        /// <summary>
        /// Static cache shared by every caller; its quantities are already net of open register
        /// sales.
        /// </summary>
        public static List<Stock_article>? Liste_stock_articles_static { get; set; } = null;

        #region requêtes sql

        /// <summary>
        /// recupere le stock sur un article
        /// </summary>
        /// <param name="art_id"></param>
        /// <param name="dataService"></param>
        /// <param name="dialogService"></param>
        /// <param name="m_cancellationToken"></param>
        /// <returns></returns>
        public static async Task<List<Stock_article>?> RecupererStockArticleIdArt(int art_id, IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                // Returns stored quantities as they are, with no deduction of open register sales.
                string req = $"select * from stock_article " +
                    " where sa_art = @art " +
                    "  order by  sa_id asc"; ;

                IEnumerable<Stock_article>? result = await dataService.QueryAsync<Stock_article>(req, m_cancellationToken, new { art = art_id });

                if (result != null)
                    return result.ToList();
                else
                    return null;
            }
            catch (Exception ex)
            {
                //affichage de l'erreur
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }


        public static async Task<List<Stock_article>?> RecupererStockArticleTous(IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                string req = $"select * from stock_article " +
                     "  order by  sa_id asc"; ;

                IEnumerable<Stock_article>? result = await dataService.QueryAsync<Stock_article>(req, m_cancellationToken, new { });

                //prendre en compte les ventes non consolidées
                if (result != null)
                {
                    // Any Param_caisse other than "N" or "n" turns the deduction on.
                    if (Classe.Divers.Parametrage.m_parametrage.Param_caisse.ToUpper() != "N")
                    {
                        // Totals sold quantity per article over all sales on registers with no
                        // closing date, leaving out articles whose art_code_gestion is 'N'.
                        req = " select v_art,sum(v_qte) as qte from vente " +
                            " join article on v_art=art_id " +
                            " and art_code_gestion<>'N' " +
                            " where v_caisse in (select cais_id from caisse where cais_date_cloture is null) " +
                            " group by v_art";
                        DataTable? data = await dataService.QueryDataTableAsync(req, m_cancellationToken);
                        if (data != null)
                        {
                            foreach (Stock_article stock in result!)
                            {
                                // DataTable.Select finds the article's total. For example, Sa_qte
                                // 50 with 12 sold on open registers gives 38. A null Sa_qte stays
                                // null because null minus a number is null.
                                if (data.Select("v_art=" + stock.Sa_art.ToString()).Count() > 0)
                                {
                                    stock.Sa_qte = stock.Sa_qte - Convert.ToDecimal(data.Select("v_art=" + stock.Sa_art.ToString())[0]["qte"]);
                                }
                            }
                        }
                    }

                    // No matching lines give an empty list; a null result gives null.
                    return result.ToList();
                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                //affichage de l'erreur
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }


        public static async Task<List<Stock_article>?> RecupererStockArticleStatic(bool force, bool maj_article, IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                // Reloads when forced or when the cache is null or empty.
                if (force || Liste_stock_articles_static == null || Liste_stock_articles_static.Count() == 0)
                {
                    string req = @"SELECT * FROM stock_article ORDER BY sa_id ASC";
                    IEnumerable<Stock_article>? stockArticles = await dataService.QueryAsync<Stock_article>(req, m_cancellationToken);

                    if (stockArticles != null)
                    {
                        if (Classe.Divers.Parametrage.m_parametrage.Param_caisse.ToUpper() != "N")
                        {
                            req = @" select v_art, sum(v_qte) as v_qte from vente
                                      join article on v_art = art_id and art_code_gestion<>'N'
                       where v_caisse in (select cais_id from caisse where cais_date_cloture is null) group by v_art ";

                            // Each grouped row is mapped onto a Vente, using only its v_art and
                            // v_qte.
                            IEnumerable<Classe.Caisses.Vente>? ventes = await dataService.QueryAsync<Classe.Caisses.Vente>(req, m_cancellationToken);

                            if (ventes != null)
                            {
                                // Création d’un dictionnaire des quantités vendues par article
                                var qteParArticle = ventes.ToDictionary(s => s.v_art, s => s.v_qte);

                                foreach (Stock_article stock in stockArticles)
                                {
                                    if (qteParArticle.TryGetValue(stock.Sa_art, out var qte))
                                    {
                                        // Same deduction as above, e.g. 50 - 12 = 38; a null
                                        // quantity stays null.
                                        stock.Sa_qte -= qte;
                                    }
                                }
                            }
                        }
                        // The cache is stored only after the deduction, so later reads without
                        // force already include it.
                        Liste_stock_articles_static = stockArticles.ToList();
                    }
                    else
                    {
                        // A null result returns null and leaves the previous cache in place.
                        return null;
                    }


                }
                //mise à jour des stocks articles
                if (maj_article && Classe.Stocks.Articles.Article.Liste_articles_static != null)
                {
                    // Groups the cached lines by article once so each article is found by key
                    // instead of scanning the whole list.
                    var lookup = Liste_stock_articles_static
                                .GroupBy(s => s.Sa_art)
                                .ToDictionary(g => g.Key, g => g.ToList());

                    foreach (var art in Article.Liste_articles_static)
                    {
                        // The list given to an article is a new list, but its items are the same
                        // Stock_article objects as in the cache.
                        if (lookup.TryGetValue(art.Art_id, out var stocks))
                        {
                            art.Liste_stock_article = stocks;
                        }
                        else
                        {
                            // Articles with no stock line get an empty list rather than keeping an
                            // old one.
                            art.Liste_stock_article = new List<Stock_article> { };
                        }

                    }
                }
                return Liste_stock_articles_static;
            }
            catch (Exception ex)
            {
                //affichage de l'erreur
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }

        /// <summary>
        /// Refreshes stock lines for the given article ids and assigns them to those articles.
        /// Liste_stock_articles_static itself is not updated here.
        /// </summary>
        public static async Task MajStockArticleStatic(List<int> listart, IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                // Builds the id list for the IN clause, e.g. [3, 7, 9] gives "3 , 7 , 9". An empty
                // list gives "in ( )", which the database rejects, so the error dialog shows and
                // nothing is updated.
                string inst = "";
                foreach (var item in listart)
                {


                    if (!String.IsNullOrEmpty(inst)) inst += " , "; //séparateur
                    inst += item.ToString();
                }

                //recupere les stocks articles dont l'id est dans la liste fournie
                string req = "select * from stock_article " +
                    " where sa_art in (" + inst + " ) ";

                var result = await dataService.QueryAsync<Stock_article>(req, m_cancellationToken, new { });

                if (result != null)
                {
                    //mise à jour quantité caisses
                    if (Classe.Divers.Parametrage.m_parametrage.Param_caisse.ToUpper() != "N")
                    {
                        // Same open-sales total as in RecupererStockArticleTous, limited to the
                        // requested articles.
                        req = " select v_art,sum(v_qte) as qte from vente " +
                            " join article on v_art=art_id " +
                            " and art_code_gestion<>'N' " +
                            " where v_caisse in (select cais_id from caisse where cais_date_cloture is null) " +
                            " and v_art in ( " + inst + ")" +
                            " group by v_art";
                        DataTable? data = await dataService.QueryDataTableAsync(req, m_cancellationToken);
                        if (data != null)
                        {
                            foreach (Stock_article stock in result!)
                            {
                                if (data.Select("v_art=" + stock.Sa_art.ToString()).Count() > 0)
                                {
                                    // e.g. 50 in stock and 12 sold on open registers leaves 38.
                                    stock.Sa_qte = stock.Sa_qte - Convert.ToDecimal(data.Select("v_art=" + stock.Sa_art.ToString())[0]["qte"]);
                                }
                            }
                        }
                    }


                    //mise à jour des listes d'articles
                    if (Article.Liste_articles_static != null)
                    {
                        // First throws if an id is missing from the cached articles; the exception
                        // is caught, and ids after it are not updated.
                        foreach (var artid in listart)
                        {
                            var artenregistre = Article.Liste_articles_static.Where(x => x.Art_id == artid).First();
                            // An article with no stock line gets an empty list.
                            var listestocket = result.Where(x => x.Sa_art == artid).ToList();
                            artenregistre.Liste_stock_article = listestocket;

                        }
                    }
                }

            }
            catch (Exception ex)
            {
                //affichage de l'erreur
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                // Errors are reported in the dialog only; the method returns nothing either way.
                return;
            }
        }


        #endregion
    }
}
