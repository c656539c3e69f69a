/*
 * Holds sales statistics per product family, or per fuel article, and loads them three ways. It
 * can load them over a date range of registers. For one register, optionally narrowed to a
 * sub-register, it can load them split by VAT rate, or give the same breakdown for fuel articles.
 * The derived figures are recalculated on each read exactly as in the article statistics. Each
 * query gets VentesHT from a correlated subquery that converts TTC to HT rate by rate, and the
 * per-register queries add a Crédit total. Failures show the exception in a dialog and return
 * null.
 */
using BraleZo.Siteweb.Classe.Caisses;
using BraleZo.Siteweb.Services;
using MudBlazor;
using System.Collections.Generic;

namespace BraleZo.Siteweb.Classe.Statistiques
{
    public class StatsVentesPeriodeFamille
    {
        public int Id_fam { get; set; }
        public string? Libelle { get; set; }
        public decimal Qte { get; set; }
        public decimal RevientHt { get; set; }
        public decimal VentesTTC { get; set; }
        public decimal VentesHT { get; set; }
        /// <summary>
        /// Backing value rewritten on each read of TVA.
        /// </summary>
        private decimal tva { get; set; }
        public decimal TVA
        {
            get
            {
                // e.g. 230 TTC and 200 HT give 20 of tax.
                tva = VentesTTC - VentesHT;
                return tva;

            }
            set { }

        }
        private decimal marge { get; set; }
        public decimal Marge
        {
            get
            {
                // e.g. 200 HT minus 150 cost gives 50.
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
                // Percentage of cost, e.g. 50 * 100 / 150 = 33.333… rounded to 33.33. Zero cost
                // returns 1.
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
                // Percentage of HT sales, e.g. 50 * 100 / 200 = 25.00. Zero HT sales return 1.
                to_marque = VentesHT == 0 ? 1 :
                    (decimal?)Math.Round((((VentesHT - RevientHt) * 100) / VentesHT), 2, MidpointRounding.AwayFromZero) ?? 0;
                return to_marque;
            }
            set { }
        }

        /// <summary>
        /// Not produced by any query here; it stays 0 unless set by the caller.
        /// </summary>
        public decimal Pourc_ca { get; set; }
        public decimal Coeff
        {
            get
            {
                // e.g. 200 / 150 = 1.333… rounded to 1.33; zero cost returns 1.
                decimal? coeff = RevientHt == 0 ? 1 :
                    (decimal?)Math.Round(VentesHT / RevientHt, 2, MidpointRounding.AwayFromZero) ?? 0;
                return coeff.Value;
            }
            set { }
        }

        /// <summary>
        /// Filled by the two per-register queries, which select tva_libelle; the date-range query
        /// leaves it null.
        /// </summary>
        public string? Tva_libelle { get; set; }
        /// <summary>
        /// Filled by the per-register queries with the TTC total of matching sales that carry a
        /// delivery note or invoice reference (v_bl or v_fac set); null when there are none.
        /// </summary>
        public decimal? Crédit { get; set; }
        /// <summary>
        /// No query here fills this value.
        /// </summary>
        public decimal? Ratio { get; set; }




        #region requetes SQL
        /// <summary>
        /// Recupere stats ventes famille sur caisses
        /// </summary>
        /// <param name="debut"></param>
        /// <param name="fin"></param>
        /// <param name="dataService"></param>
        /// <param name="dialogService"></param>
        /// <param name="m_cancellationToken"></param>
        /// <returns></returns>
        public static async Task<List<StatsVentesPeriodeFamille>?> RecupererStatsVentesFamillesCaisses(DateTime debut, DateTime fin, IDataService dataService, IDialogService dialogService,  CancellationToken m_cancellationToken)
        {
            try
            {
                // Only families with fam_poste_produit set and sales whose v_imput is null or
                // below 10000000 are counted. VentesHT groups the family's sales in the period by
                // VAT rate, converts each group to HT and sums them. For example, 120 TTC at 20%
                // and 110 TTC at 10% give 100 + 100 = 200. An NP rate counts as 0%.
                string req = "select  fam_id as Id_fam "
                           + " , fam_libelle as Libelle "
                             + "  , sum(v_qte) as qte "
                            + " , sum(v_ht+v_tva) as VentesTTC "
                           + " ,sum(v_pruht) as RevientHt "
                            + " , (select sum(ht) from(  select sum(v_ht + v_tva) / (1 + (select case when tva_libelle like '%NP%' then 0 else  tva_taux end) / 100) as ht from caisse as c2 "
                            + "  join vente as V2 on c2.cais_id = V2.v_caisse "
                            + "  and  c2.cais_fin >= @deb AND c2.cais_fin < @fin  and V2.v_famille = V1.v_famille "
                            + "  and (V2.v_imput is null or V2.v_imput<10000000) "
                            + "  join tva on v_ctva = tva_id  "
                            + "  group by tva_taux,tva_libelle "
                            + "  ) as HT) as VentesHT "
                            + "  from vente as V1 "
                            + "  join famille on v_famille=fam_id "
                            + "  and fam_poste_produit is not null  AND ((v_imput is null  or v_imput<10000000) ) "
                            + "  join caisse on cais_id=v_caisse and cais_fin>=@deb and cais_fin<@fin " +
                            "  GROUP BY fam_id, fam_libelle,v_famille  " +
                            "  order by fam_libelle,fam_id ";

                // As in the article statistics, fin plus one day with a strict comparison includes
                // the whole end day.
                IEnumerable<StatsVentesPeriodeFamille>? result = await dataService.QueryAsync<StatsVentesPeriodeFamille>(req, m_cancellationToken, new { deb = debut, fin = fin.AddDays(1) });

                // Null result gives null; no matching sales give an empty list.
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

        /// <summary>
        /// recupere stats vente famille par tva sur caisse et sous caisse
        /// </summary>
        /// <param name="caisse"></param>
        /// <param name="sous_caisse"></param>
        /// <param name="dataService"></param>
        /// <param name="dialogService"></param>
        /// <param name="m_cancellationToken"></param>
        /// <returns></returns>
        public static async Task<List<StatsVentesPeriodeFamille>?> RecupererStatsVentesFamillesTvaCaisseSouscaisse(int caisse, int sous_caisse, IDataService dataService, IDialogService dialogService,  CancellationToken m_cancellationToken)
        {
            try
            {
                // Rows are grouped by family and VAT code, so a family sold at two rates appears
                // twice. The HT subquery is matched on the same family, rate and register so each
                // row converts only its own sales.
                string req = "select  fam_id as Id_fam "
                           + " , fam_libelle as Libelle "
                             + "  , sum(v_qte) as qte "
                            + " , sum(v_ht+v_tva) as VentesTTC "
                           + " ,sum(v_pruht) as RevientHt,tva_libelle "
                            + " , (select sum(ht) from(  select sum(v_ht + v_tva) / (1 + (select case when tva_libelle like '%NP%' then 0 else  tva_taux end) / 100) as ht from vente as v2 "
                               + "  join tva on v_ctva = tva_id and v2.v_caisse=@caisse  and V2.v_famille = V1.v_famille and v2.v_ctva=v1.v_ctva and (V2.v_imput is null or V2.v_imput<10000000) ";
                // A sub-register above 0 narrows the HT subquery; 0 or less covers the whole
                // register.
                if (sous_caisse > 0)
                    req += " and v2.v_sous_caisse=@sc ";

                // The Crédit subquery is tied to the same family, VAT code and register as the
                // outer row.
                req += "  group by tva_taux,tva_libelle "
                            + "  ) as HT) as VentesHT "
                            + "  , (select sum(v_ht+v_tva) from vente as v3 "
                            + " where  V3.v_famille = V1.v_famille  and v3.v_ctva=v1.v_ctva and (v_bl is not null or v_fac is not null) and v3.v_caisse=@caisse " ;
                // The same sub-register filter is appended to all three parts so VentesHT, Crédit
                // and the main totals cover the same sales.
                if (sous_caisse > 0)
                    req += " and v3.v_sous_caisse=@sc ";

                req += " ) as Crédit "
                            + "  from vente as V1 "
                            + "  join famille on v_famille=fam_id "
                            + "  and fam_poste_produit is not null "
                            + "  AND ((v_imput is null  or v_imput<10000000) ) "
                            + "  join tva on v_ctva=tva_id "
                            + "  where v_caisse =@caisse " ;
                // Main-query filter, matching the two subquery filters above.
                if (sous_caisse>0)
                    req += " and v_sous_caisse=@sc " ;

                req += "  GROUP BY fam_id, fam_libelle,v_famille,tva_libelle,v_ctva " +
                            "  order by fam_libelle,fam_id ";

                // sc is always passed but only referenced in the SQL when sous_caisse is above 0.
                IEnumerable<StatsVentesPeriodeFamille>? result = await dataService.QueryAsync<StatsVentesPeriodeFamille>(req, m_cancellationToken, new { caisse = caisse, sc = sous_caisse });

                if (result != null)
                    return result.ToList();
                else
                    return null;
            }
            catch (Exception ex)
            {
                //affichage de l'erreur
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                // Errors return null after the dialog, like an empty database answer.
                return null;
            }
        }

        /// <summary>
        /// recupere stats vente carburant par tva sur caisse et sous caisse
        /// </summary>
        /// <param name="caisse"></param>
        /// <param name="sous_caisse"></param>
        /// <param name="dataService"></param>
        /// <param name="dialogService"></param>
        /// <param name="m_cancellationToken"></param>
        /// <returns></returns>
        public static async Task<List<StatsVentesPeriodeFamille>?> RecupererStatsVentesCarbuCaisseSouscaisse(int caisse, int sous_caisse, IDataService dataService, IDialogService dialogService,  CancellationToken m_cancellationToken)
        {
            try
            {
                // Same layout as the family breakdown but per article of type 'C'. Id_fam receives
                // the article id and Libelle the article label. The HT subquery is matched on the
                // article instead of the family.
                string req = @"select  art_id as Id_fam , art_libelle as Libelle  , sum(v_qte) as qte , sum(v_ht+v_tva) as VentesTTC ,sum(v_pruht) as RevientHt,tva_libelle 
                            , (select sum(ht) from(  select sum(v_ht + v_tva) / (1 + (select case when tva_libelle like '%NP%' then 0 else  tva_taux end) / 100) as ht 
                                from vente as v2  join tva on v_ctva = tva_id and v2.v_caisse=@caisse  and V2.v_art = V1.v_art and v2.v_ctva=v1.v_ctva ";
                // Sub-register filter for the HT subquery; 0 or less means the whole register.
                if (sous_caisse > 0)
                    req += " and v2.v_sous_caisse=@sc ";

                req += @"  group by tva_taux,tva_libelle  ) as HT) as VentesHT  
                            , (select sum(v_ht+v_tva) from vente as v3 
                           where  V3.v_art = V1.v_art  and v3.v_ctva=v1.v_ctva and (v_bl is not null or v_fac is not null) and v3.v_caisse=@caisse " ;
                // Same filter for the Crédit subquery so it matches the main totals.
                if (sous_caisse > 0)
                    req += " and v3.v_sous_caisse=@sc ";

                // The type 'C' and v_imput conditions sit in the join, so they restrict the outer
                // rows.
                req += "  ) as Crédit" +
                            @"  from vente as V1 
                             join article on v_art=art_id and art_type='C'
                             AND ((v_imput is null  or v_imput<10000000) ) 
                             join tva on v_ctva=tva_id 
                             where v_caisse =@caisse ";
                if (sous_caisse > 0)
                    req += " and v_sous_caisse=@sc ";

                // v_famille is part of the grouping, so one fuel article recorded under two
                // families gives two rows.
                req += @"  GROUP BY art_id, art_libelle,v_famille,tva_libelle,v_art,v_ctva  
                           order by  art_libelle,art_id ";

                // The anonymous object's names must match @caisse and @sc in the SQL.
                IEnumerable<StatsVentesPeriodeFamille>? result = await dataService.QueryAsync<StatsVentesPeriodeFamille>(req, m_cancellationToken, new { caisse = caisse, sc = sous_caisse });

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
        #endregion
    }
}
