/*
 * Reads and saves fuel pump meter readings, a start and end index per fuel article, for a cash
 * register or one of its sub-registers. RecupererIndicesCaisse loads the readings together with
 * the article label, the tank check flag, the volume returned to tank and the quantity already
 * sold. EnregistrerIndices writes the readings back inside a transaction. For each fuel whose
 * metered litres differ from the sold quantity, it builds a sale line, then records one cash sale
 * covering all those differences. Failures are shown through the dialog service and reported as
 * null or false.
 */
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Classe.Norme;
using BraleZo.Siteweb.Classe.Stocks.Articles;
using BraleZo.Siteweb.Services;
using ClosedXML.Excel;
using Microsoft.Data.SqlClient;
using MudBlazor;
using Syncfusion.Blazor.Grids.Exports;
using System.Collections.Generic;
using System.Data;

namespace BraleZo.Siteweb.Classe.Caisses
{
    public class Indice_carburant
    {
        public int Ic_caisse { get; set; }
        public int Art_id { get; set; }
        public string Art_libelle { get; set; }
        public decimal Ic_index1 { get; set; }
        public decimal Ic_index2 { get; set; }
        /// <summary>
        /// Raw meter difference: index 1200 and 1500 give 300; it always has a value although typed
        /// nullable.
        /// </summary>
        public decimal ? Débit
        {
            get { return Ic_index2 - Ic_index1; }
        }

        public int? Ic_nb { get; set; }
        public decimal ? Icsc_volume_saisi { get; set; }
        public int ? Icsc_sous_caisse { get; set; } 

        public decimal? Remise_en_cuve { get; set; }

        /// <summary>
        /// Metered litres less the volume returned to tank: 1500 − 1200 − 20 = 280; with no return
        /// recorded it equals Débit.
        /// </summary>
        public decimal ? Litrage
        {
            get { return Remise_en_cuve == null ? Ic_index2 - Ic_index1 : Ic_index2 - Ic_index1 - Remise_en_cuve.Value; }
        }
        public decimal ? Montant { get; set; }
        public string Cuv_controle_vente { get; set; }
        /// <summary>
        /// Quantity already sold for this article in the register; the query turns a missing sum
        /// into 0.
        /// </summary>
        public decimal Qte_Ventes { get; set; }
        public decimal Montant_Ventes { get; set; }
        /// <summary>
        /// A positive sous_caisse switches to the sub-register table, whose icsc_ columns are
        /// aliased to the ic_ names so the same properties are filled; returns null after showing
        /// the error.
        /// </summary>
        public static async Task<List<Indice_carburant> ?> RecupererIndicesCaisse(int caisse, int sous_caisse, IDataService dataService, IDialogService dialogService)
        {
            try
            {
                // The Remise_en_cuve subquery is null when nothing was returned to tank, which
                // Litrage treats as zero; the where clause on ic_caisse keeps only articles that
                // have a reading row for this register.
                string st = "select i.* ,a.art_libelle,a.art_id , c.cuv_controle_vente  , (select sum(rec_qte) from remise_en_cuve where rec_caisse=ic_caisse and rec_carb=ic_article) as Remise_en_cuve" +
                    "  ,(select case when sum(v_qte) is null then 0 else  sum(v_qte)  end  from vente where v_caisse=@caisse and v_art=art_id ) as Qte_Ventes" +
                    " from  article as a left join indice_carburant as i  on art_id=ic_article and art_type='C' " +
                    "  left join cuve as c on cuv_carburant=art_id where ic_caisse=@caisse  " +
                    "  order by art_libelle asc";
                if (sous_caisse > 0)
                {
                    // Same shape as the register query, but the return-to-tank and sales
                    // subqueries are also filtered on the sub-register.
                    st = "select icsc_caisse as ic_caisse, icsc_sous_caisse,icsc_article as ic_article , c.cuv_controle_vente " +
                    "  ,icsc_index1 as ic_index1, icsc_index2 as ic_index2, icsc_nb as ic_nb,  icsc_volume_saisi " +
                    " ,a.art_libelle,a.art_id  " +
                    "  , (select sum(rec_qte) from remise_en_cuve where rec_caisse=icsc_caisse and rec_carb=icsc_article and rec_sous_caisse=icsc_sous_caisse) as Remise_en_cuve" +
                    "  ,(select case when sum(v_qte) is null then 0 else  sum(v_qte)  end  from vente where v_caisse=@caisse  and v_sous_caisse=@sc and v_art=art_id ) as Qte_Ventes" +
                    " from  article as a left join indice_carburant_sous_caisse as i  on art_id=icsc_article " +
                    " and art_type='C' " +
                    "  left join cuve as c on cuv_carburant=art_id where icsc_caisse=@caisse and icsc_sous_caisse=@sc " +
                    "  order by art_libelle asc"; ;
                }

                // Both parameters are always passed; the register-level query simply ignores sc.
                var tres = await dataService.QueryAsync<Indice_carburant>(st, new { caisse = caisse, sc = sous_caisse });
                return tres.ToList();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);

                return null;
            }

        }

        /// <summary>
        /// Saves every reading in liste, then turns each difference between metered and sold litres
        /// into a sale line; returns false on a price problem, a failed sale or any exception.
        /// </summary>
        public static async Task<bool> EnregistrerIndices(List<Indice_carburant > liste, Caisse caisse, int sous_caisse,
                                                            int util_id, IDataService dataService, IDialogService dialogService, IUpdateService updateService, CancellationToken cts)
        {
            bool res = true;
            try
            {
              // Refreshes the static TVA and article lists read below with First, so an article or
              // rate missing from them throws and ends in the catch.
              await Tva.RecupererTvaStatic(false, dataService, dialogService);
              await Article.RecupererArticlesStatic(false, false, true, 1,false,dataService, dialogService,cts);

                string st1 = "";
                // Every write below passes m_currentTransaction, so readings and the resulting
                // sale are bound to this transaction.
                await dataService.BeginTransactionAsync();
                if (sous_caisse > 0)
                {
                    // Insert-or-update per article and sub-register; the update branch leaves
                    // icsc_volume_saisi unchanged, so that value is only written when the row is
                    // created.
                    st1 = " if not exists (select icsc_caisse from indice_carburant_sous_caisse where icsc_caisse=@caisse "+
                            " and icsc_sous_caisse=@sous_caisse and icsc_article=@article) insert into indice_carburant_sous_caisse "+
                            " (icsc_caisse,icsc_article,icsc_index1,icsc_index2,icsc_sous_caisse,icsc_nb,icsc_volume_saisi ) "+
                            " values (@caisse,@article,@index1,@index2,@sous_caisse,@ic_nb,@icsc_volume_saisi ) else update indice_carburant_sous_caisse "+
                            " set icsc_index1=@index1,icsc_index2=@index2,icsc_nb=@ic_nb where  icsc_caisse=@caisse and icsc_sous_caisse=@sous_caisse "+
                            " and icsc_article=@article ";
                }
                else
                {
                    // At register level all existing readings are deleted first and each row
                    // re-inserted, so articles missing from liste lose their reading.
                    string bf = "delete from indice_carburant where ic_caisse=" + caisse.Cais_id;
                    await dataService.ExecuteAsync(bf, cts, dataService.m_currentTransaction);
                    st1 = "insert into indice_carburant  (ic_caisse,ic_article,ic_index1,ic_index2,ic_nb ) values (@caisse,@article,@index1,@index2,@ic_nb )";
                }


                // One parameter set reused for every row, its values overwritten at each
                // iteration.
                Dictionary<string, object?> parind = new()
                {
                    {"caisse",caisse.Cais_id},
                    {"sous_caisse",sous_caisse },
                    {"article",null },
                    {"index1",null },
                    {"index2",null },
                    {"ic_nb",null },
                    {"icsc_volume_saisi",null }
                };

                List<Class_ligne_vente> liste_vente= new List<Class_ligne_vente>();

                decimal totTTC = 0;
                int nbl_vente = 0;

                foreach (Indice_carburant ind in liste)
                {
                    // The entered volume is only stored at sub-register level.
                    if (sous_caisse > 0)
                    { parind["icsc_volume_saisi"] = ind.Icsc_volume_saisi; }
                    parind["article"]= ind.Art_id;
                    parind["index1"]=ind.Ic_index1 == null ? null: ind.Ic_index1;
                    parind["ic_nb"] = ind.Ic_nb == null ? (object) null: ind.Ic_nb  ;
                    parind["index2"] = ind.Ic_index2 ;
                    await dataService.ExecuteAsync(st1, cts, parind, dataService.m_currentTransaction);
                    // Litres left to sell: Litrage 280 with Qte_Ventes 250 gives 30; a negative
                    // difference produces a negative sale line.
                    var diffqte = ind.Litrage.Value - ind.Qte_Ventes;
                    if (diffqte != 0 )
                    {
                        nbl_vente += 1;
                        ( decimal prix_ht_tva100, decimal rem_100) = await Article.ChercherPrixVenteArticle(ind.Art_id, caisse.Cais_fin, dataService, dialogService);
                        // A negative price is the failure signal from ChercherPrixVenteArticle;
                        // the whole transaction is rolled back.
                        if( prix_ht_tva100< 0 )
                        {
                            await ClassErreur.AfficheErreur(dialogService, "Erreur", "Probleme dans le calcul du prix du carburant !", false, true, false);
                          
                           dataService.RollbackTransaction();
                            return false;

                        }

                        // Tax-included amount for the difference, rounded to cents: 30 × 1.789 =
                        // 53.67.
                        var montant = Math.Round(diffqte * prix_ht_tva100, 2, MidpointRounding.AwayFromZero);
                        totTTC += montant;


                        Article arti= Article.Liste_articles_static.Where(x => x.Art_id == ind.Art_id).First();
                        // Holds the amount with tax removed: at a 20 rate, 53.67 / 1.20 = 44.725,
                        // rounded away from zero to 44.73; montant − mont_tva = 8.94 is passed
                        // after it.
                        var mont_tva = Math.Round(montant / (1 + Tva.Liste_tva_static.Where(x => x.Tva_id == arti.Art_tva).First().Tva_taux / 100)
                                                           , 2, MidpointRounding.AwayFromZero);
                        // nbl_vente numbers the lines from 1 in creation order.
                        Class_ligne_vente lig_v = new Class_ligne_vente(dataService, dialogService, ind.Art_id,
                            0, arti.Libelle_complet, arti.Art_famille, diffqte,
                            diffqte * rem_100, mont_tva, montant - mont_tva, arti.Art_tva,
                            0, -1, -1, 0, nbl_vente, arti.Art_type, prix_ht_tva100 );

                        liste_vente.Add(lig_v);

                    }
                }
                // All lines go into one sale settled by a single cash payment of totTTC, dated
                // today.
                if (liste_vente != null && liste_vente.Count > 0)
                {

                    List<Reglement > liste_reg = new List<Reglement>();
                    liste_reg.Add(new Reglement(1, totTTC, "ESPECES", false, 1, 0));

                   ClassVente.stockVenteId = 1;
                    int nbr = 1;
                    int tdt = 0;
                    int mrid = 0;
               var (result, _, _, _, _, _) = await ClassVente.CreerVente(dataService,null, dialogService, false, util_id, caisse.Cais_id, sous_caisse, 0,
                             0, "", 00, DateTime.Today, false
                             , 0, 0, 0, nbr, liste_vente
                             , liste_reg, null, null, 0, null, null, "", 0, totTTC, 0, 0, "", 0, 0, 0,
                             false, 0, 0, "", "", 0, "", 0, null, "", tdt, mrid,
                             Societe.Societe_en_cours.Soc_Nom_Courant + " " + updateService.m_currentVersion);

                        // Returns the result of CreerVente; the commit below is only reached when
                        // no sale line was created.
                        if ( !result )
                        {   return false ;     }
                    return true;
                }
                dataService.CommitTransaction();
                    return res;
            }
            catch (Exception ex)
            {
                // Rolls back only when a transaction is still open, since the exception may come
                // before BeginTransactionAsync.
                if (dataService.m_currentTransaction != null)
                {
                    dataService.RollbackTransaction();
                }
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
        
                return false;

            }

        }
    }


    /// <summary>
    /// Display row for register control, with the amount held as text.
    /// </summary>
    public class LigneControleCaisse
    {

        public string Libelle { get; set; }
        public string Montant { get; set; }
        public string Divers { get; set; }
    }

  
}
