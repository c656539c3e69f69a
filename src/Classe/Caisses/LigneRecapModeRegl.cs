/*
 * Builds the per-payment-mode recap for a register or sub-register. Immediate payments fill
 * Ventes; deferred payments and cash movements fill Autres. Cash movements also yield a net cash
 * balance added to mode 1, followed by a credit-sales row, percentages and a totals row. Rows are
 * merged by Mr_id in a single list, with a Hashtable recording mode ids already present so that
 * movements for an unseen mode create a new row.
 */
using BraleZo.Siteweb.Classe.Norme;
using BraleZo.Siteweb.Services;
using MudBlazor;
using System.Collections;
using System.Data;

namespace BraleZo.Siteweb.Classe.Caisses 
{ 
    public class LigneRecapModeRegl
    {

        public int  Mr_id { get; set; }
        public string Mr_libelle { get; set; }
        public decimal? Ventes { get; set; }
        public decimal? Autres { get; set; }
        /// <summary>
        /// Missing parts count as zero: Ventes 100 and Autres null give 100; both null give 0.
        /// </summary>
        public decimal? Total { get { return Ventes == null && Autres == null ? 0 : Ventes == null ? Autres : Autres == null ? Ventes : Ventes + Autres; } }
        public decimal? Ratio { get; set; }

        /// <summary>
        /// Returns the recap rows in build order, ending with TOTAUX, or null after showing the
        /// error.
        /// </summary>
        public static async Task<List<LigneRecapModeRegl>?> RecupererRecapModeReglementCaisse(int caisse, int sous_caisse,IDataService dataService, IDialogService dialogService)
        {
            try
            {
                // Payments count as sales unless regl_immediat is 'N'; a null flag counts as a
                // sale.
                string st = "select  sum(regl_montant) as Ventes, mr_id,mr_libelle  from reglement join "+
                    " mode_reglement on mr_id=regl_mode  where regl_caisse=@caisse and (regl_immediat is null or regl_immediat<>'N') ";
                if (sous_caisse > 0)
                { st += " and regl_sous_caisse=@sc "; }
                st += " group by mr_id,mr_libelle order by mr_id asc ";
                var tres = await dataService.QueryAsync<LigneRecapModeRegl>(st, new { caisse = caisse, sc = sous_caisse });
                var dtt = tres.ToList();

                // Only payments whose flag is set and differs from 'O'; SQL drops null flags here.
                st = "select  sum(regl_montant) as Autres, mr_id,mr_libelle  from reglement join "+
                    " mode_reglement on mr_id=regl_mode  where regl_caisse=@caisse "+ 
                    " and ( regl_immediat<>'O') ";
                if (sous_caisse > 0)
                { st += " and regl_sous_caisse=@sc "; }
                st += " group by mr_id,mr_libelle order by mr_id asc ";
                var tres1 = await dataService.QueryAsync<LigneRecapModeRegl>(st, new { caisse = caisse, sc = sous_caisse });
                // Merges by mode: an existing row gets its Autres replaced, while an unseen mode
                // is added with Ventes null.
                foreach (LigneRecapModeRegl eng in tres1)
                {
                    var ancart = dtt.Where(x => x.Mr_id == eng.Mr_id).FirstOrDefault();
                    if (ancart != null) { 
                        ancart.Autres  = eng.Autres  ;
                    }
                    else {
                        dtt.Add(eng);
                    }
                }

                 // Cash movements excluding codes I, T, V and Z, grouped by mode, code and
                 // account, kept as a DataTable so they can be filtered with Select.
                 st = " Select sum(mc_montant) as Autres,mc_mode_p,mc_code ,mc_imput_cpt  from mvt_caisse " + 
                    "  where mc_caisse =@caisse";
                if (sous_caisse > 0)
                { st += " and mc_sous_caisse=@sc "; }
                st += " and (mc_code<>'I' and mc_code<>'T'  and mc_code<>'V' and mc_code<>'Z') " + 
                    " group by mc_mode_p,mc_code ,mc_imput_cpt " ;
               var dtm = await dataService.QueryDataTableAsync(st, new { caisse = caisse, sc = sous_caisse });
               Hashtable tab_codes = new Hashtable();
                foreach (LigneRecapModeRegl lign in dtt)
                {
                    tab_codes.Add(lign.Mr_id.ToString().Trim() , 1);
                    // Movements are added to Autres only for modes above 1; mode 1 is handled by
                    // the cash balance below.
                    if ( dtm.Select("mc_mode_p='" + lign.Mr_id.ToString().Trim() + "'").Length != 0 && lign.Mr_id > 1)
                    {

                        foreach (DataRow rap_cpt in dtm.Select("mc_mode_p='" + lign.Mr_id.ToString().Trim() + "'"))
                        {
                            decimal mont_cpt = Convert.ToDecimal(rap_cpt["Autres"]);
                            if (lign.Autres == null) { 
                                lign.Autres = mont_cpt;
                            }
                            else { 
                                lign.Autres += mont_cpt ;
                            }
                        }

                    }
                }
                await ModeReglement.RecupererListeModeReglementStatic(false, dataService, dialogService);
                // Movements for modes neither '1' nor 'E' that have no row yet become new rows.
                foreach (DataRow tab_rap_cpt in dtm.Select(" mc_mode_p<>'1'  and mc_mode_p<>'E' "))
                {
                    // Only the first character is tested for a digit.
                    if (char.IsNumber(tab_rap_cpt["mc_mode_p"].ToString().Trim(),0))
                    {
                        if (!tab_codes.Contains(tab_rap_cpt["mc_mode_p"].ToString().Trim()))
                        {

                            // The row's Autres sums every movement of that mode, and its label
                            // comes from the mode list loaded just above.
                            LigneRecapModeRegl lauti = new LigneRecapModeRegl()
                            {
                                Mr_id = Convert.ToInt32(tab_rap_cpt["mc_mode_p"])
                            ,
                                Ventes = 0
                            ,
                                Autres = dtm.Select("mc_mode_p='" + tab_rap_cpt["mc_mode_p"].ToString().Trim() + "'").Sum(r => Convert.ToDecimal(r["Autres"]))
                            };
                            lauti.Mr_libelle = ModeReglement.Liste_mode_reglement_static.Where(x => x.Mr_id == lauti.Mr_id).First().Mr_libelle;
                            dtt.Add(lauti);
                            tab_codes.Add(tab_rap_cpt["mc_mode_p"].ToString().Trim(), 1);
                        }
                    }
                    else if (tab_rap_cpt["mc_mode_p"].ToString().Trim()=="V" )
                    {
                        if (!tab_codes.Contains(tab_rap_cpt["mc_mode_p"].ToString().Trim()))
                        {
                            // Each 'V' movement adds its own VIREMENTS row, keyed by mc_imput_cpt,
                            // since the code is never added to tab_codes.
                            LigneRecapModeRegl lauti = new LigneRecapModeRegl()
                            {
                                Mr_id = Convert.ToInt32(tab_rap_cpt["mc_imput_cpt"])
                            ,
                                Mr_libelle = "VIREMENTS"
                            ,
                                Ventes = 0
                            ,
                                Autres = Convert.ToDecimal(tab_rap_cpt["Autres"])
                            };
                            dtt.Add(lauti);
                        }
                    }
                }


                // Net cash: codes F, L and A subtract, P and J add, and other codes add only when
                // paid in mode 1; P 500 and F 120 give 380.
                decimal solde_cai=0;
             foreach (DataRow lig in dtm.Rows  )
                {
                    if (lig["mc_code"].ToString().Trim() == "F" || lig["mc_code"].ToString().Trim() == "L" || lig["mc_code"].ToString().Trim() == "A")
                    {
                        solde_cai = solde_cai - Convert.ToDecimal(lig["Autres"]);
                    }
                    else if (lig["mc_code"].ToString().Trim() == "P" || lig["mc_code"].ToString().Trim() == "J")
                    {
                        solde_cai = solde_cai + Convert.ToDecimal(lig["Autres"]);
                    }
                    else if (lig["mc_mode_p"].ToString().Trim()== "1")
                    {
                        solde_cai = solde_cai + Convert.ToDecimal(lig["Autres"]);
                     }
                }
               
                // The balance is added to the existing mode 1 row, or to a new Espèces row when
                // none exists.
                LigneRecapModeRegl lesp = dtt.Where(x => x.Mr_id == 1).FirstOrDefault();
                if (lesp != null)
                {
                    if (lesp.Autres == null) { 
                        lesp.Autres = solde_cai;
                    }
                    else { 
                        lesp.Autres = lesp.Autres + solde_cai;
                    }
                }
                else
                { 
                LigneRecapModeRegl lesp1 = new LigneRecapModeRegl()
                    {
                        Mr_id = 1
                        ,Mr_libelle = "Espèces"
                        ,Ventes = 0
                        ,Autres = solde_cai
                    };
                    dtt.Add(lesp1);
                }
              
                // Credit sales are sales with no payment mode tied to a delivery note or invoice,
                // taken with tax; a null sum becomes 0 and the row keeps Mr_id 0.
                st = "select sum (v_ht+v_tva) as cred from vente where v_modp is null and ( v_bl is not null or v_fac is not null) "
                       +" and v_caisse=@caisse ";
                if (sous_caisse > 0)
                { st += " and v_sous_caisse=@sc "; }
                var cred = await dataService.QueryAsync<decimal?>(st, new { caisse = caisse, sc=sous_caisse });
                if (cred != null)
                {
                    decimal cred1 = cred.First() ?? 0;
                    LigneRecapModeRegl lcr = new LigneRecapModeRegl()
                    { 
                        Mr_libelle = "Ventes à crédit"
                        ,Ventes= cred1
                    };
                    dtt.Add(lcr);
                }

                // Share of each row in the grand total, rounded to two decimals: 250 out of 1000
                // gives 25.00; when the total is 0, Ratio stays null.
                decimal total =(decimal) dtt.Sum(x=> x.Total);
                if (total != 0) { 
                    foreach ( LigneRecapModeRegl lig in dtt)
                    {

                        lig.Ratio = Math.Round( (decimal)lig.Total *100 / total , 2, MidpointRounding.AwayFromZero);
                    }
                }
                // Added after the ratios, so it is left out of the total and has no Ratio; null
                // Ventes or Autres are ignored by Sum.
                LigneRecapModeRegl key = new LigneRecapModeRegl()
                    { 
                        Mr_libelle= "TOTAUX",
                        Ventes= (decimal) dtt.Sum(x=>x.Ventes),
                        Autres = (decimal)dtt.Sum(x => x.Autres)
                    };
                dtt.Add(key);



                return dtt;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);

                return null;
            }

        }



    }
}
