/*
 * Holds per-article sales statistics for a date range and loads them with one SQL query over
 * register sales. The query returns quantity, cost, TTC and HT totals per article and family. TVA,
 * Marge, To_marge, To_marque and Coeff are derived from those totals on every read. Their setters
 * discard any value, so neither data mapping nor binding can change them. If the query fails, the
 * exception text is shown in a dialog and null is returned.
 */
using BraleZo.Siteweb.Services;
using MudBlazor;
using System.Collections.Generic;

namespace BraleZo.Siteweb.Classe.Statistiques
{
    public class StatsVentesPeriodeArticle
    {
        public int Id_fam { get; set; }
        public int Id_Art { get; set; }
        public string? Référence { get; set; }
        public string? Libelle { get; set; }
        public decimal Qte { get; set; }
        public decimal RevientHt { get; set; }
        public decimal VentesTTC { get; set; }
        public decimal VentesHT { get; set; }
        /// <summary>
        /// Backing value overwritten by each read of TVA; it holds nothing between reads.
        /// </summary>
        private decimal tva { get; set; }
        public decimal TVA
        {
            get
            {
                // TVA is the difference between the two totals, e.g. 120 TTC and 100 HT give 20.
                tva = VentesTTC - VentesHT;
                return tva;

            }
            // The empty setter ignores assignments so the value always follows the totals.
            set { }

        }
        private decimal marge { get; set; }
        public decimal Marge
        {
            get
            {
                // Gross margin in currency, e.g. 100 HT minus 80 cost gives 20.
                marge = VentesHT - RevientHt;
                return marge;

            }
            set { }
        }
        private decimal to_marge { get; set; }
        public decimal To_marge
        {
            get
            {
                // Margin as a percentage of cost, rounded to two decimals with midpoints away from
                // zero, e.g. (100 - 80) * 100 / 80 = 25.00. A zero cost returns 1 instead of
                // dividing by zero.
                to_marge = RevientHt == 0 ? 1 :
                    (decimal?)Math.Round((((VentesHT - RevientHt) * 100) / RevientHt), 2, MidpointRounding.AwayFromZero) ?? 0;
                return to_marge;
            }
            set { }
        }
        private decimal to_marque { get; set; }
        public decimal To_marque
        {
            get
            {
                // Margin as a percentage of HT sales, e.g. (100 - 80) * 100 / 100 = 20.00. Zero HT
                // sales return 1.
                to_marque = VentesHT == 0 ? 1 :
                    (decimal?)Math.Round((((VentesHT - RevientHt) * 100) / VentesHT), 2, MidpointRounding.AwayFromZero) ?? 0;
                return to_marque;
            }
            set { }
        }

        /// <summary>
        /// No column of the query below maps to this, so it stays 0 unless the caller sets it.
        /// </summary>
        public decimal Pourc_ca { get; set; }
        public decimal Coeff
        {
            get
            {
                // Sales-to-cost multiplier rounded to two decimals, e.g. 100 / 80 = 1.25. A zero
                // cost returns 1.
                decimal? coeff = RevientHt == 0 ? 1 :
                    (decimal?)Math.Round(VentesHT / RevientHt, 2, MidpointRounding.AwayFromZero) ?? 0;
                return coeff.Value;
            }
            set { }
        }


        #region requetes SQL
        /// <summary>
        /// Recupere stats ventes articles sur caisses
        /// </summary>
        /// <param name="debut"></param>
        /// <param name="fin"></param>
        /// <param name="dataService"></param>
        /// <param name="dialogService"></param>
        /// <param name="m_cancellationToken"></param>
        /// <returns></returns>
        public static async Task<List<StatsVentesPeriodeArticle>?> RecupererStatsVentesArticlessCaisses(DateTime debut, DateTime fin, IDataService dataService, IDialogService dialogService,  CancellationToken m_cancellationToken)
        {
            // Any exception, including cancellation, is turned into an error dialog and a null
            // return.
            try
            {
                // Libelle is the bare label when capacity is null or 0 or the article has no
                // packaging; otherwise label, capacity, unit and packaging label are joined with
                // spaces. That expression is repeated in GROUP BY and ORDER BY because a
                // non-aggregated select expression must be grouped. VentesHT converts the TTC
                // total back to HT with the row's rate, treating rates whose label contains NP as
                // 0, e.g. 120 at 20% gives 100. Grouping also by tva_id and art_puvttc means one
                // article sold at two rates yields two rows. Référence is the article's ra_ref
                // with the lowest ra_id. Sales with v_imput at or above 60000000 are left out.
                string req = @"SELECT        article.art_id as Id_art , vente.v_famille as Id_fam 
                                            , CASE WHEN art_capacite IS NULL
                                          THEN art_libelle
                                       WHEN art_capacite = 0 THEN art_libelle
                                      when art_conditionnement is null then art_libelle
                                          ELSE article.art_libelle + ' ' + CAST(art_capacite AS varchar(7))
                                                          + ' ' + art_unite + ' ' + cond_libelle
                                                      END AS Libelle 
                                            , SUM(vente.v_qte) AS qte
                                            , SUM(vente.v_pruht) AS RevientHt, 
                                                      SUM(vente.v_ht + v_tva)/ (1 + (select case when tva_libelle like '%NP%' then 0 else  tva_taux end )/ 100) AS VentesHT
                                            , SUM(vente.v_tva + vente.v_ht) AS VentesTTC

                                            , art_puvttc
                                            , (select  top(1) ra_ref from ref_article where ra_art = art_id order by ra_id asc) as Référence
                                         FROM caisse INNER JOIN
                                                          vente ON vente.v_caisse = caisse.cais_id 
                                                          INNER JOIN
                                                          article ON article.art_id = vente.v_art
                                                          inner join tva on v_ctva = tva_id
                                                          LEFT JOIN
                                                          conditionnement ON conditionnement.cond_id = article.art_conditionnement
                                                          WHERE(caisse.cais_fin >= @deb) 
                                                                 AND(caisse.cais_fin < @fin)
                                                                 AND((v_imput is null  or v_imput < 60000000))
                                                          GROUP BY article.art_id, vente.v_famille, CASE WHEN art_capacite IS NULL
                                                          THEN art_libelle
                                                       WHEN art_capacite = 0 THEN art_libelle
                                                      when art_conditionnement is null then art_libelle
                                                       ELSE article.art_libelle + ' ' + CAST(art_capacite AS varchar(7))
                                                          + ' ' + art_unite + ' ' + cond_libelle
                                                      END,art_puvttc,tva_id,tva_libelle,tva_taux  

                                       ORDER BY CASE WHEN art_capacite IS NULL
                                          THEN art_libelle
                                       WHEN art_capacite = 0 THEN art_libelle
                                      when art_conditionnement is null then art_libelle
                                          ELSE article.art_libelle + ' ' + CAST(art_capacite AS varchar(7))
                                                          + ' ' + art_unite + ' ' + cond_libelle
                                                      END , article.art_id  ";

                // Adding one day to fin with the strict cais_fin < @fin makes the whole end day
                // count when fin is at midnight, so a register closed in the evening of that day
                // is included.
                IEnumerable<StatsVentesPeriodeArticle>? result = await dataService.QueryAsync<StatsVentesPeriodeArticle>(req, m_cancellationToken, new { deb = debut, fin = fin.AddDays(1) });

                // A null result gives null; no matching sales give an empty list.
                if (result != null)
                    return result.ToList();
                else
                    return null;
            }
            catch (Exception ex)
            {
                //affichage de l'erreur
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                // Errors also return null, so callers see the same value as for a null result;
                // only the dialog tells them apart.
                return null;
            }
        }

        #endregion
    }
}
