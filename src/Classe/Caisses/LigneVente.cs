/*
 * Loads sale lines from vente with their product family, user and payment mode, for one register,
 * for its credit sales, for a period, or for sales booked to an account. The per-register loaders
 * also total each ticket by walking the rows in date order; the period loaders don't, so
 * Total_trans stays null there. The customer name is built in SQL from the delivery note or,
 * failing that, from the invoice. The period loaders read Parametrage.m_parametrage to choose
 * between filtering by register closing time and by sale date. Failures show an error dialog and
 * return null.
 */
using BraleZo.Siteweb.Services;
using Dapper;
using Microsoft.Data.SqlClient;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using BraleZo.Siteweb.Classe.Divers;

namespace BraleZo.Siteweb.Classe.Caisses
{
    public class LigneVente
    {
        /// <summary>
        /// Returns every sale of the register, newest first, with Total_trans set on the last row
        /// of each run of consecutive rows that share a ticket.
        /// </summary>
        public static async Task<List<LigneVente>> RecupererVentesCaisse(int caisse, IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                // Client comes from the delivery note when v_bl is set, else from the invoice when
                // v_fac is set, else it is null; each subquery must return at most one row. Family
                // and user are inner joins, payment mode is a left join.
                string requete = @"select v.*, f.* , mr.*,u.* " +
                    " ,case when v_bl is not null then " +
                    " (select  pers_nom+' '+pers_prenom  from personne " +
                    " join client_credit on pers_id=cc_pers join bon_liv_vente on blv_id=v_bl and blv_cli=cc_id  " +
                    "  ) when v_fac is not null then (select  pers_nom+' '+pers_prenom  from personne " +
                    " join client_credit on pers_id=cc_pers join facture_vente on fv_fac_num=v_fac and fv_cli=cc_id  " +
                    "  )  " +
                    "  end as Client " +
                    " from vente as v " +
                    " join famille as f on v_famille=fam_id " + 
                    "join utilisateur  as u on util_id=v_util " +
                    "left join mode_reglement as mr on mr_id=v_modp " +
                    "  where v_caisse = @caisse  order by  v_date desc";

                // The anonymous member is named caisse, which is what binds it to @caisse.
                IEnumerable<LigneVente>? Ligne_v = await dataService.QueryAsync<LigneVente>(requete, m_cancellationToken , new {caisse}) ;
                if (Ligne_v != null)
                {
                    if (Ligne_v.Count() > 0)
                    {
                        // The running ticket and the last row start at the first line, so the
                        // first row can never close a group.
                        long ticket = Ligne_v.FirstOrDefault().V_ticket;
                        decimal totalticket = 0;
                        LigneVente lastv = Ligne_v.FirstOrDefault();
                        foreach (LigneVente v in Ligne_v)
                        {
                            // A change of ticket closes the previous run and puts its total on
                            // that run's last row. With tickets 7, 7, 5 and TTC 10, 4, 6, the
                            // third row stores 14 on the second row, then restarts the total at 6.
                            if (v.V_ticket != ticket)
                            {
                                lastv.Total_trans = totalticket;
                                totalticket = 0;
                            }
                            ticket = v.V_ticket;
                            totalticket += v.V_ttc;
                            lastv = v;
                        }
                        // Closes the final run, which no ticket change follows; in the example the
                        // third row gets 6. A ticket whose rows are split by another ticket in
                        // date order gets a separate subtotal for each run.
                        lastv.Total_trans = totalticket;
                    }
                    return Ligne_v.ToList();
                }
                else return null;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }
        /// <summary>
        /// Works as RecupererVentesCaisse, but only for sales tied to a delivery note or an
        /// invoice.
        /// </summary>
        public static async Task<List<LigneVente>> RecupererVentesCreditCaisse(int caisse, IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                string requete = @"select v.*, f.* , mr.*,u.* " +
                    " ,case when v_bl is not null then " +
                    " (select  pers_nom+' '+pers_prenom  from personne " +
                    " join client_credit on pers_id=cc_pers join bon_liv_vente on blv_id=v_bl and blv_cli=cc_id  " +
                    "  ) when v_fac is not null then (select  pers_nom+' '+pers_prenom  from personne " +
                    " join client_credit on pers_id=cc_pers join facture_vente on fv_fac_num=v_fac and fv_cli=cc_id  " +
                    "  )  " +
                    "  end as Client " +
                    " from vente as v " +
                    " join famille as f on v_famille=fam_id " +
                    "join utilisateur  as u on util_id=v_util " +
                    "left join mode_reglement as mr on mr_id=v_modp " +
                    "  where v_caisse = @caisse and (v_bl is not null or v_fac is not null)  order by  v_date desc";

                IEnumerable<LigneVente>? Ligne_v = await dataService.QueryAsync<LigneVente>(requete, m_cancellationToken, new { caisse });
                if (Ligne_v != null)
                {
                    if (Ligne_v.Count() > 0)
                    {
                        long ticket = Ligne_v.FirstOrDefault().V_ticket;
                        decimal totalticket = 0;
                        LigneVente lastv = Ligne_v.FirstOrDefault();
                        foreach (LigneVente v in Ligne_v)
                        {
                            if (v.V_ticket != ticket)
                            {
                                lastv.Total_trans = totalticket;
                                totalticket = 0;
                            }
                            ticket = v.V_ticket;
                            totalticket += v.V_ttc;
                            lastv = v;
                        }
                        lastv.Total_trans = totalticket;
                    }
                    return Ligne_v.ToList();
                }
                else return null;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }
        /// <summary>
        /// Returns the sales of the period ordered by register, then newest first, without ticket
        /// totals.
        /// </summary>
        public static async Task<List<LigneVente>> RecupererVentesPeriode(DateTime deb, DateTime fin, IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                string requete = @"select v.*, f.* , mr.*,u.* " +
                    " ,case when v_bl is not null then " +
                    " (select  pers_nom+' '+pers_prenom  from personne " +
                    " join client_credit on pers_id=cc_pers join bon_liv_vente on blv_id=v_bl and blv_cli=cc_id  " +
                    "  ) when v_fac is not null then (select  pers_nom+' '+pers_prenom  from personne " +
                    " join client_credit on pers_id=cc_pers join facture_vente on fv_fac_num=v_fac and fv_cli=cc_id  " +
                    "  )  " +
                    "  end as Client " +
                    " from vente as v " +
                    " join famille as f on v_famille=fam_id " +
                    "join utilisateur  as u on util_id=v_util " +
                    "left join mode_reglement as mr on mr_id=v_modp " ;
                // Filters either by registers closed in [deb, fin) or by sale date in [deb, fin),
                // depending on the setting; fin is excluded and used as given.
                if(Parametrage.m_parametrage.Param_caisse!="N")
                {
                    requete += " where v_caisse in (select cais_id from caisse where cais_fin>=@deb and cais_fin<@fin) ";
                }
                else
                {
                    requete += " where v_date>=@deb and v_date<@fin ";
                }
                requete += " order by  v_caisse,v_date desc";
                IEnumerable<LigneVente>? Ligne_v = await dataService.QueryAsync<LigneVente>(requete, m_cancellationToken , new { deb = deb, fin = fin });
                if (Ligne_v != null)
                {
                    return Ligne_v.ToList();
                }
                else return null;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }
        /// <summary>
        /// Returns the period's sales that have no payment mode and an imputation above 1000.
        /// Payment mode and client are not selected, so Mr_libelle and Client stay unset.
        /// </summary>
        public static async Task<List<LigneVente>> RecupererComptesSocietePeriode(DateTime deb, DateTime fin, IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                string requete = @"select v.*, f.* ,u.* " +
                    " from vente as v " +
                    " join famille as f on v_famille=fam_id " +
                    "join utilisateur  as u on util_id=v_util " +
                    "";
                // A missing settings object is treated like any value other than 'N'.
                if (Parametrage.m_parametrage == null || Parametrage.m_parametrage.Param_caisse != "N")
                {
                    requete += " where v_caisse in (select cais_id from caisse where cais_fin>=@deb and cais_fin<@fin) ";
                }
                else
                {
                    requete += " where v_date>=@deb and v_date<@fin ";
                }

                // This text is appended after either where clause, which is why it starts with
                // 'and'.
                requete += "and (v_modp is null and  v_imput is not null and v_imput>1000 ) order by  v_caisse,v_date desc";
                IEnumerable<LigneVente>? Ligne_v = await dataService.QueryAsync<LigneVente>(requete, m_cancellationToken, new { deb = deb, fin = fin });
                if (Ligne_v != null)
                {
                    return Ligne_v.ToList();
                }
                else return null;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }
        public int V_caisse { get; set; }
        public int V_sous_caisse { get; set; }
        public DateTime V_date { get; set; }

        public int V_art { get; set; }
        public int? V_ref { get; set; }
        public string V_libelle { get; set; }
        public string? V_divers { get; set; }

        public int V_famille { get; set; }
        public string Fam_libelle { get; set; }
        public decimal V_qte { get; set; }
        public decimal V_pruht { get; set; }
        public decimal V_ht { get; set; }
        public decimal V_tva { get; set; }
        /// <summary>
        /// TTC is derived from HT and VAT only: HT 10 and VAT 2 give 12. The empty setter lets
        /// mapping assign a value that has no effect.
        /// </summary>
        public decimal V_ttc { get { return V_ht + V_tva; } set { } }
        /// <summary>
        /// Null except on the last row of each ticket run, and only in the per-register loaders.
        /// </summary>
        public decimal? Total_trans { get; set; }
        public decimal V_remise { get; set; }

        public int? V_modp { get; set; }
        public string Mr_libelle { get; set; }
        public int? V_bl { get; set; }
        public int? V_fac { get; set; }
        public string Client { get; set; }
        public int V_util { get; set; }
        public string Util_login { get; set; }
        public string V_transf { get; set; }
        public int V_poste { get; set; }
        public int? V_imput { get; set; }
        public long V_ticket { get; set; }
        public int? Fam_poste_charge { get; set; }
        public int? Fam_poste_produit { get; set; }
    }
}
