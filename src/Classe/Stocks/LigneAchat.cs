/*
 * Represents one line of a purchase document, with its quantity and prices and a linked Article
 * that supplies its label, stock, VAT code and sale price. RecupererLignesDoc picks a query by
 * document type, loads the lines, then attaches each to its article from
 * Article.Liste_articles_static. That list must already be loaded and must contain every
 * referenced article. Any failure, including a missing article, is shown in the error dialog and
 * yields null.
 */
using BraleZo.Siteweb.Classe.Stocks.Articles;
using BraleZo.Siteweb.Services;
using System.Data;
using static MudBlazor.CategoryTypes;
using Dapper;


namespace BraleZo.Siteweb.Classe.Stocks
{
    public class LigneAchat
    {
        public int Num_ligne { get; set; }

        public int Art_id { get; set; }

        public Article Article { get; set; }


        public string? Reference { get; set; }


        /// <summary>
        /// Libelle, Stock, Ctva and Puvttc read through to Article and fall back to "" or 0 without
        /// it; their empty setters discard assigned values.
        /// </summary>
        public string? Libelle
        {
            get { return (Article == null) ? "" : Article.Libelle_complet; }
            set { }
        }

        public string? Prop { get; set; }
        public decimal Stock
        {
            get { return (Article == null) ? 0 : Article.Stock_global.Value; }
            set { }
        }


        public decimal? Qte { get; set; }

        public decimal? HT { get; set; }
        public int? Ctva { get { return (Article == null) ? 0 : Article.Art_tva; } set { } }

        public decimal? TTC { get; set; }
        public decimal? Marge { get; set; }
        public decimal? Coeff { get; set; }

        public decimal Puvttc
        {
            get { return (Article == null) ? 0 : Article.Art_puvttc; }
            set { }
        }



        public static async Task<List<LigneAchat>?> RecupererLignesDoc(string type,
       int id, IDataService dataService, MudBlazor.IDialogService dialogService)
        {

            try
            {

                // Any type other than "B" or "R" reads invoice lines from elem_achat; TTC is
                // computed in SQL as HT plus VAT.
                string sSQL = "select ea_ligne as Num_ligne ,ea_qte as qte, ea_ht as ht , (ea_ht+ea_tva) as ttc ,ea_art as art_id  from elem_achat where ea_fac=@id  order by ea_ligne asc";
                // "B" loads the lines of a single delivery note. "R" loads the lines of every note
                // attached to the invoice, ordered by note and then line, so Num_ligne values can
                // repeat.
                if (type == "B")
                {
                    sSQL = "select   eb_ligne as Num_ligne ,eb_qte as qte, eb_ht as ht , (eb_ht+eb_tva) as ttc ,eb_art as art_id   from elem_bon where eb_bon=@id order by eb_ligne asc ";
                }
                else if (type == "R")
                {
                    sSQL = "select   eb_ligne as Num_ligne ,eb_qte as qte, eb_ht as ht , (eb_ht+eb_tva) as ttc ,eb_art as art_id   from elem_bon where eb_bon in (select bl_id from bon_livraison where bl_fac=@id) order by eb_bon,eb_ligne asc ";
                }

                var dlist = await dataService.QueryAsync<LigneAchat>(sSQL, new { id = id });
                if (dlist == null) return null;
                foreach (LigneAchat otmp in dlist)
                {

                    // First throws when no article matches, and Where throws when the static list
                    // is null; both end in the catch below.
                    otmp.Article = Article.Liste_articles_static.Where(x => x.Art_id == otmp.Art_id).First();
                    otmp.Reference = otmp.Article.Reference;
                }

                // Reference is copied from the article here, unlike the read-through properties.
                return dlist.ToList();

            }
            catch (Exception ex)
            {
                await BraleZo.Siteweb.Services.ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true);
                return null;
            }

        }

    }

}
