/*
 * Maps an article reference row, linking Ra_ref to article Ra_art, and reads references for one
 * article, for all articles, or through a static cache. Every query orders by ra_id ascending, the
 * same order the article statistics use to pick Référence. The cached load can also copy each
 * article's references into the entries of Article.Liste_articles_static.
 */
using MudBlazor;
using BraleZo.Siteweb.Services;

namespace BraleZo.Siteweb.Classe.Stocks.Articles
{
    public class Ref_article
    {
        /// <summary>
        /// la liste des réferences articles
        /// </summary>
        public static List<Ref_article>? Liste_ref_articles_static { get; set; } = null;

        public Ref_article() { }

        public int Ra_art { get; set; }
        public int Ra_id { get; set; }
        public string? Ra_ref { get; set; }


        #region requetes SQL

        public static async Task<List<Ref_article>?> RecupererRefArticleIdArt(int art_id, IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                string req = "select * from ref_article " +
                    " where ra_art = @art " +
                    " order by  ra_id asc";

                // Null result gives null; an article without references gives an empty list.
                IEnumerable<Ref_article>? result = await dataService.QueryAsync<Ref_article>(req, m_cancellationToken, new { art = art_id });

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

       public static async Task<List<Ref_article>?> RecupererRefArticleToutes(IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                string req = "select * from ref_article " +                   
                    " order by  ra_id asc";

                // The empty anonymous object passes no parameters, since the query has none.
                IEnumerable<Ref_article>? result = await dataService.QueryAsync<Ref_article>(req, m_cancellationToken, new {});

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

        public static async Task<List<Ref_article>?> RecupererRefArticlesStatic(bool force, bool maj_articles, IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                // Reloads when forced or when the cache is null or empty; an empty table therefore
                // means a query on each call.
                if (force || Liste_ref_articles_static == null || Liste_ref_articles_static.Count() == 0)
                {
                    string req = "select * from ref_article " +
                        " order by  ra_id asc";

                    IEnumerable<Ref_article>? result = await dataService.QueryAsync<Ref_article>(req, m_cancellationToken, new { });

                    // An empty result is stored as an empty list here, whereas a null result
                    // returns null and keeps the old cache.
                    if (result != null)
                        Liste_ref_articles_static = result.ToList();
                    else
                        return null;
                }

                //maj de la liste article interne
                if (maj_articles && Article.Liste_articles_static != null)
                {
                    foreach (Article art in Article.Liste_articles_static)
                    {
                        art.Liste_ref_article = Liste_ref_articles_static.Where(x => x.Ra_art == art.Art_id).ToList();
                    }
                }


                return Liste_ref_articles_static;
            }
            catch (Exception ex)
            {

                //affichage de l'erreur
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                // Errors return null after the dialog; article lists already relinked before the
                // error keep their new lists.
                return null;
            }
        }

        #endregion

    }
}
