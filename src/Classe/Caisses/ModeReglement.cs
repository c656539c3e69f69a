/*
 * Reads payment modes from mode_reglement, ordered by mr_ordre then mr_id, either filtered on each
 * call or through a cached list shared by the whole process. Errors show a dialog and return null.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using BraleZo.Siteweb.Services;

namespace BraleZo.Siteweb.Classe.Caisses
{
    public class ModeReglement
    {
        public static async Task<List<ModeReglement>> RecupererModeReglement(bool actif_uniqt,int niveau , IDataService dataService, IDialogService dialogService)
        {
            try
            {
                string requete = @"select * from mode_reglement ";
                // Active means mr_inactif is null or holds any value other than 'O'.
                if (actif_uniqt)
                {
                    requete += " where  ( mr_inactif is null or mr_inactif<>'O' ) ";
                }
                // The keyword of the level condition depends on the active filter: actif false and
                // niveau 2 give ' where mr_niveau>=@niveau'. A niveau of 0 or less adds nothing.
                if(niveau>0) requete += (actif_uniqt ? " and" : " where") + " mr_niveau>=@niveau ";
                requete += "  order by mr_ordre,mr_id";
                IEnumerable<ModeReglement> data = await dataService.QueryAsync<ModeReglement>(requete, new { niveau = niveau });
                return data.ToList();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }
        /// <summary>
        /// Static, so it is shared by all callers; callers receive this very instance, and any
        /// change to it is seen everywhere.
        /// </summary>
        public static List<ModeReglement> Liste_mode_reglement_static { get; set; }
        public static async Task<List<ModeReglement>> RecupererListeModeReglementStatic(bool force, IDataService dataService, IDialogService dialogService)
        {
            try
            {
                // Reloads when forced, unset or empty. A failing query leaves the previous list in
                // place.
                if (force || Liste_mode_reglement_static == null || Liste_mode_reglement_static.Count == 0)
                {
                    string requete = @"select * from mode_reglement ";
                    requete += "  order by mr_ordre,mr_id";
                    IEnumerable<ModeReglement> data = await dataService.QueryAsync<ModeReglement>(requete);

                    Liste_mode_reglement_static = data.ToList();
                }
                return Liste_mode_reglement_static;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }
        public int Mr_id { get; set; }
        public string Mr_libelle { get; set; }
        public int Mr_poste { get; set; }
        public string? Mr_code_tpe { get; set; }
        public string? Mr_inactif { get; set; }
        public int Mr_ordre { get; set; }
        public int Mr_niveau { get; set; }
    }
}
