/*
 * Loads payment lines from reglement joined to their payment mode, either for one register or for
 * a period, and gives each line the amount handed over by the customer. Failures show an error
 * dialog and return null.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Services;

namespace BraleZo.Siteweb.Classe.Caisses
{
    public class LigneReglement
    {
        /// <summary>
        /// Returns the payments of one register, newest first, with lines of the same date in
        /// regl_ordre order. The inner join drops any payment whose mode has no mode_reglement row.
        /// </summary>
        public static async Task<List<LigneReglement>> RecupererReglementssCaisse(int caisse, IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                string requete = @"select * from reglement " +
                " join mode_reglement on mr_id=regl_mode " +
                   "  where regl_caisse=@caisse  order by  regl_date desc , regl_ordre asc";

                IEnumerable<LigneReglement> data = await dataService.QueryAsync<LigneReglement>(requete, m_cancellationToken, new { caisse = caisse });
                if (data != null)
                {
                    return data.ToList();
                }
                else return null;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }
        public static async Task<List<LigneReglement>> RecupererReglementsPeriode(DateTime debut, DateTime fin, IDataService dataService, IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                string requete = @"select * from reglement " +
                " join mode_reglement on mr_id=regl_mode ";
                // With any setting other than 'N', the period selects registers by their closing
                // time cais_fin; with 'N' it filters payments by their own date. In both cases the
                // start is included, the end is excluded, and fin is used as given.
                if (Parametrage.m_parametrage.Param_caisse != "N")
                {
                    requete += " where regl_caisse in (select cais_id from caisse where cais_fin>=@deb and cais_fin<@fin) ";
                }
                else
                {
                    requete += " where regl_date>=@deb and regl_date<@fin ";
                }
                requete += " order by  regl_date desc , regl_ordre asc";
                IEnumerable<LigneReglement> data = await dataService.QueryAsync<LigneReglement>(requete, m_cancellationToken, new { deb = debut, fin = fin });
                if (data != null)
                {
                    return data.ToList();
                }
                else return null;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }
        public int Regl_caisse { get; set; }
        public int Regl_sous_caisse { get; set; }
        public int Regl_mode { get; set; }
        public string Mr_libelle { get; set; }
        public DateTime Regl_date { get; set; }
        public decimal Regl_montant { get; set; }
        public decimal Regl_rendu { get; set; }
        /// <summary>
        /// Amount handed over, derived as amount paid plus change given back: 18 paid with 2 back
        /// gives 20. The empty setter lets mapping assign a value that has no effect.
        /// </summary>
        public decimal Donne { get { return Regl_montant + Regl_rendu; } set { } }
        public int Regl_ordre { get; set; }
        public long Regl_ticket { get; set; }


    }
}
